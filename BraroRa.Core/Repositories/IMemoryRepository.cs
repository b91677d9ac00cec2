using BraroRa.Core.Domain;

namespace BraroRa.Core.Repositories;

public interface IMemoryRepository
{
    IReadOnlyList<Memory> GetAll();

    Memory? Get(long id);

    Memory Add(MemoryKind kind, string text, long? conversationId, bool shared, long? sourceMessageId = null);

    void UpdateText(long id, string text);

    void SetShared(long id, bool shared);

    void SetConversation(long id, long? conversationId);

    /// <summary>Deletes the memory and its stored vectors.</summary>
    void Delete(long id);

    IReadOnlyList<StoredVector> GetVectors();

    /// <summary>Replaces any vector the memory had.</summary>
    void SaveVector(StoredVector vector);

    void ClearVectors();
}
