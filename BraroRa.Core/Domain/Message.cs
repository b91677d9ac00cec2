namespace BraroRa.Core.Domain;

public enum MessageRole
{
    System,
    User,
    Assistant,
}

/// <summary>One stored message of a conversation. Reasoning is the model's thinking, kept apart from the answer.</summary>
public sealed record Message(long Id, long ConversationId, MessageRole Role, string Content, DateTimeOffset CreatedUtc)
{
    public string? Reasoning { get; init; }
}
