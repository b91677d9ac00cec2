namespace BraroRa.Core.Domain;

/// <summary>What a memory is: a note the person wrote, a fact kept from a chat, or a preset.</summary>
public enum MemoryKind
{
    Manual,
    ChatMemory,
    Identity,
    Instructions,
}

/// <summary>
/// One remembered item. It belongs to the conversation it came from, or to none; a shared memory is
/// brought into every conversation.
/// </summary>
public sealed record Memory(long Id, MemoryKind Kind, string Text, DateTimeOffset CreatedUtc)
{
    public long? ConversationId { get; init; }

    public bool Shared { get; init; }

    /// <summary>The message this memory was taken from, when it was remembered from a chat.</summary>
    public long? SourceMessageId { get; init; }
}
