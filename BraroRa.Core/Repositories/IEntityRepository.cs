/*
 * Per-conversation record of the entities a chat has discussed, each tied to a message.
 */
using BraroRa.Core.Domain;

namespace BraroRa.Core.Repositories;

public interface IEntityRepository
{
    void Observe(long conversationId, string key, string display, long messageId);

    void ClearForConversation(long conversationId);

    IReadOnlyList<DiscussedEntity> GetForConversation(long conversationId);
}
