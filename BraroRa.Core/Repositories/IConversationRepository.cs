using BraroRa.Core.Domain;

namespace BraroRa.Core.Repositories;

public interface IConversationRepository
{
    IReadOnlyList<Conversation> GetAll();

    Conversation Create(string title, string? persona, string? personaName);

    /// <summary>Saves the title, persona name and settings of an existing conversation.</summary>
    void Update(Conversation conversation);

    /// <summary>Deletes the conversation with its messages.</summary>
    void Delete(long id);

    IReadOnlyList<Message> GetMessages(long conversationId);

    Message AddMessage(long conversationId, MessageRole role, string content, string? reasoning = null);

    void DeleteMessage(long messageId);

    string? GetSummary(long conversationId);

    void SetSummary(long conversationId, string? summary);
}
