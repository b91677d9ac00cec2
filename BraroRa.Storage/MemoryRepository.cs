/*
 * Stores memories, each sealed whole, in memories, and their embeddings in vectors, which holds
 * one sealed VectorRow per memory under a plain memory_id. Edits read the memory, change one field
 * and reseal the whole row through Change. Deleting a memory removes its vector row first.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Repositories;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>Memories, each sealed whole, and their stored vectors, one row per memory.</summary>
internal sealed class MemoryRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    : SealedRepository(connection, dek, isLocked), IMemoryRepository
{
    private const string Memories = "memories";
    private const string Vectors = "vectors";

    public IReadOnlyList<Memory> GetAll() => Load<Memory>(Memories);

    /// <summary>
    /// Null when no row has this id.
    /// </summary>
    public Memory? Get(long id) => Find<Memory>(Memories, id);

    public Memory Add(MemoryKind kind, string text, long? conversationId, bool shared, long? sourceMessageId = null) =>
        Insert(Memories, id => new Memory(id, kind, text, DateTimeOffset.UtcNow)
            { ConversationId = conversationId, Shared = shared, SourceMessageId = sourceMessageId });

    /// <summary>
    /// UpdateText, SetShared and SetConversation all go through Change, so each of them does
    /// nothing for an unknown id.
    /// </summary>
    public void UpdateText(long id, string text) => Change(id, m => m with { Text = text });

    public void SetShared(long id, bool shared) => Change(id, m => m with { Shared = shared });

    public void SetConversation(long id, long? conversationId) => Change(id, m => m with { ConversationId = conversationId });

    public void Delete(long id) =>
        Execute("DELETE FROM vectors WHERE memory_id = @id; DELETE FROM memories WHERE id = @id;", ("@id", id));

    /// <summary>
    /// Unpacks each sealed VectorRow into a StoredVector, in id order.
    /// </summary>
    public IReadOnlyList<StoredVector> GetVectors() =>
        Load<VectorRow>(Vectors).Select(v => new StoredVector(v.MemoryId, v.Signature, v.Chunks)).ToList();

    public void SaveVector(StoredVector vector)
    {
        // Deleting first keeps at most one vector row per memory; saving again for the same memory
        // replaces the old row.
        Execute("DELETE FROM vectors WHERE memory_id = @m;", ("@m", vector.MemoryId));
        // Chunks is copied into a List to match VectorRow's shape.
        Insert(Vectors, _ => new VectorRow(vector.MemoryId, vector.Signature, vector.Chunks.ToList()),
            ("memory_id", vector.MemoryId));
    }

    /// <summary>
    /// Drops every stored vector but leaves the memories themselves in place.
    /// </summary>
    public void ClearVectors() => Execute("DELETE FROM vectors;");

    /// <summary>
    /// Read, change, reseal; a missing memory is left alone.
    /// </summary>
    private void Change(long id, Func<Memory, Memory> change)
    {
        if (Get(id) is { } memory)
            Update(Memories, id, change(memory));
    }

    /// <summary>StoredVector has two constructors, which JSON cannot choose between; this is its sealed form.</summary>
    private sealed record VectorRow(long MemoryId, string Signature, List<float[]> Chunks);
}
