using System.Collections.Generic;

namespace BraroRa.Core.Domain
{
    /// <summary>
    /// An embedding paired with the signature it's valid for.
    ///
    /// The signature is a short, opaque string identifying how the embedding was produced, so vectors made
    /// under a different signature can be told apart.
    ///
    /// For a single-vector embedding <see cref="Chunks"/> has one element; for a multi-vector embedding it has
    /// one element per content chunk.
    /// </summary>
    public sealed record StoredVector(
        long MemoryId,
        string Signature,
        IReadOnlyList<float[]> Chunks)
    {
        /// <summary>Convenience constructor for the common single-chunk case.</summary>
        public StoredVector(long memoryId, string signature, float[] values)
            : this(memoryId, signature, new[] { values }) { }
    }
}
