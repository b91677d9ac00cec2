/*
 * Keeps conversations and their messages in two sealed tables. Each conversation row seals a
 * ConversationRow that pairs the Conversation with its summary, so every rewrite of that row must
 * carry the stored summary forward. Messages keep conversation_id as a plain column so they can be
 * filtered and deleted by conversation without opening them.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Repositories;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>Conversations, each sealed with its summary, and their messages.</summary>
internal sealed class ConversationRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    : SealedRepository(connection, dek, isLocked), IConversationRepository
{
    private const string Conversations = "conversations";
    private const string Messages = "messages";

    /// <summary>
    /// The summary is sealed alongside each conversation but is dropped here; GetSummary reads it.
    /// </summary>
    public IReadOnlyList<Conversation> GetAll() => Load<ConversationRow>(Conversations).Select(r => r.Conversation).ToList();

    public Conversation Create(string title, string? persona, string? personaName)
    {
        // One timestamp is taken so that CreatedUtc and UpdatedUtc start out equal.
        var now = DateTimeOffset.UtcNow;
        // A new conversation seals a null summary.
        return Insert(Conversations, id => new ConversationRow(new Conversation
        {
            Id = id, Title = title, CreatedUtc = now, UpdatedUtc = now, Persona = persona, PersonaName = personaName,
        }, null)).Conversation;
    }

    /// <summary>
    /// Reads back the stored summary before resealing; sealing a null here would wipe the summary,
    /// because it lives in the same cell.
    /// </summary>
    public void Update(Conversation conversation) =>
        Update(Conversations, conversation.Id, new ConversationRow(conversation, GetSummary(conversation.Id)));

    /// <summary>
    /// The messages are deleted before their conversation, in a single command.
    /// </summary>
    public void Delete(long id) =>
        Execute("DELETE FROM messages WHERE conversation_id = @id; DELETE FROM conversations WHERE id = @id;", ("@id", id));

    /// <summary>
    /// Load opens rows in id order, so messages come back in the order they were added.
    /// </summary>
    public IReadOnlyList<Message> GetMessages(long conversationId) =>
        Load<Message>(Messages, "WHERE conversation_id = @c", ("@c", conversationId));

    /// <summary>Adds the message and marks its conversation as updated at that moment.</summary>
    public Message AddMessage(long conversationId, MessageRole role, string content, string? reasoning = null)
    {
        // conversation_id is written as a plain column so that GetMessages and Delete can filter
        // on it.
        var message = Insert(Messages, id => new Message(id, conversationId, role, content, DateTimeOffset.UtcNow)
            { Reasoning = reasoning }, ("conversation_id", conversationId));
        // If the conversation is not found, the message is still stored but no timestamp changes.
        if (Find<ConversationRow>(Conversations, conversationId) is { } row)
        {
            // Setting UpdatedUtc to the message's own time keeps the two exactly equal.
            row.Conversation.UpdatedUtc = message.CreatedUtc;
            Update(Conversations, conversationId, row);
        }
        return message;
    }

    public void DeleteMessage(long messageId) => Execute("DELETE FROM messages WHERE id = @id;", ("@id", messageId));

    /// <summary>
    /// Null both when the conversation does not exist and when it has no summary.
    /// </summary>
    public string? GetSummary(long conversationId) => Find<ConversationRow>(Conversations, conversationId)?.Summary;

    public void SetSummary(long conversationId, string? summary)
    {
        // An unknown id is ignored, and the rest of the row is kept through the with expression.
        if (Find<ConversationRow>(Conversations, conversationId) is { } row)
            Update(Conversations, conversationId, row with { Summary = summary });
    }

    private sealed record ConversationRow(Conversation Conversation, string? Summary);
}
