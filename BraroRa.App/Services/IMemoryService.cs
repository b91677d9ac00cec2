using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Retrieval;

namespace BraroRa.App.Services;

/// <summary>
/// The memory layer: builds each turn's memory + conversation-context block,
/// forgets on command, distils on demand, and moves things between memory scopes. Sits
/// between the chat UI and the <c>IVaultSession</c>.
/// </summary>
public interface IMemoryService
{
    /// <summary>
    /// Both the budget and the callback's argument are token counts; the callback maps a block size
    /// to a long.
    /// </summary>
    Task<MemoryContext> BuildContextAsync(
        long conversationId,
        string userText,
        IReadOnlyList<ChatTurn> recentTurns,
        int memoryBudgetTokens,
        Func<int, long> oldestVisibleForBlockTokens,
        CancellationToken ct);

    int MinimumBlockTokens(long conversationId, int memoryBudgetTokens);

    MemoryContext PreviewContext(long conversationId, int memoryBudgetTokens);

    Task<ForgetMessageResult> ForgetMessageAsync(long conversationId, long messageId, CancellationToken ct);

    /// <summary>
    ///   Forgets every message in the conversation and removes the
    ///   conversation from the vault.
    /// </summary>
    void ForgetConversation(long conversationId);

    /// <summary>
    ///   How many remembered items from the conversation <see cref="ForgetConversation"/> would
    ///   discard, and how many memories shared with all conversations it keeps.
    /// </summary>
    (int FromThisConversation, int SharedKept) CountForgettable(long conversationId);

    void IndexTurn(long conversationId, long messageId, MessageRole role, string text);

    Task EnsureEntitiesIndexedAsync(CancellationToken ct);

    Task DistillAsync(long conversationId, CancellationToken ct);

    /// <summary>
    ///   Builds or updates the conversation's summary.
    /// </summary>
    Task UpdateConversationSummaryAsync(long conversationId, CancellationToken ct);

    Task SyncEmbeddingModelAsync(CancellationToken ct);

    /// <summary>
    /// progress is nullable and may be omitted; the result is an int count.
    /// </summary>
    Task<int> RebuildSearchIndexAsync(IProgress<ReindexProgress>? progress, CancellationToken ct);

    Task<IReadOnlyList<MemorySearchResult>> SearchAsync(string query, int limit, CancellationToken ct);

    /// <summary>
    /// The passphrase is a char array so the caller can clear it after the call.
    /// </summary>
    Task<ArchiveExportResult> ExportAsync(string path, char[] passphrase, CancellationToken ct);

    /// <summary>
    /// Takes its passphrase the same way as ExportAsync, plus a target conversation id and a shared
    /// flag.
    /// </summary>
    Task<ArchiveImportResult> ImportAsync(
        string path,
        char[] passphrase,
        long scopeToConversationId,
        bool shared,
        CancellationToken ct);

    // --- memory management ---
    IReadOnlyList<Conversation> ListConversations();
    /// <summary>
    /// Pinned memories record the conversation they came from.
    /// </summary>
    Memory AddPinned(string text, long sourceConversationId);
    void SetMemoryShared(long id, bool shared);
    void SetMemoryConversation(long id, long conversationId);
    int CountUnassignedMemories();
    IReadOnlyList<Memory> GetUnassigned();
    IReadOnlyList<Memory> GetAll();
    void UpdateMemory(long id, string text);
    void DeleteMemory(long id);

    /// <summary>
    /// Carries no details; listeners re-read whichever memory list they show.
    /// </summary>
    event Action? MemoriesChanged;
}
