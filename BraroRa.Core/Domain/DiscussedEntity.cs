namespace BraroRa.Core.Domain
{
    /// <summary>
    /// A frequently (or recently) mentioned named anchor (person / project / place) within a conversation.
    /// </summary>
    /// <param name="Key">Dedupe key for the entity.</param>
    /// <param name="Display">Human-readable name as it most recently appeared.</param>
    /// <param name="Count">How many messages in the conversation mention this entity.</param>
    /// <param name="LastMessageId">Most recent message this entity was seen in.</param>
    public sealed record DiscussedEntity(
        long Id,
        long ConversationId,
        string Key,
        string Display,
        int Count,
        long LastMessageId);
}
