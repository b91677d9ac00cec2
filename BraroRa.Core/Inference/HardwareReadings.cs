namespace BraroRa.Core.Inference;

/// <summary>One reading of a GPU's memory, in MiB. BudgetKnown: the driver reports its own headroom.</summary>
public record struct GpuDevice(int TotalMiB, int FreeMiB, bool BudgetKnown);

/// <summary>One reading of the host's memory.</summary>
public record struct HostMemory(long TotalBytes, long AvailableBytes);

/// <summary>
/// The shape of a model's network as its GGUF metadata states it: enough to size the KV cache.
/// </summary>
public sealed record ModelShape(int BlockCount, int EmbeddingLength, int HeadCount, int KvHeadCount)
{
    /// <summary>Keys and values for every block, in 16-bit floats, at this many tokens of context.</summary>
    public long KvCacheBytes(int contextTokens)
    {
        if (BlockCount <= 0 || EmbeddingLength <= 0 || contextTokens <= 0) return 0;
        long kvWidth = HeadCount > 0 && KvHeadCount > 0
            ? (long)EmbeddingLength * KvHeadCount / HeadCount
            : EmbeddingLength;
        return 2L * BlockCount * contextTokens * kvWidth * sizeof(short);
    }
}
