namespace BraroRa.App.Services;

/// <summary>
/// The block that goes before a turn, with the tokens each section takes, as the chat's context
/// meter shows them. PinnedNote and MemoryNote explain what did not fit (empty when all did).
/// </summary>
public sealed record MemoryContext(string Block, int PinnedTokens, int SummaryTokens, int RetrievedTokens)
{
    public static MemoryContext Empty { get; } = new("", 0, 0, 0);

    public int BlockTokens => PinnedTokens + SummaryTokens + RetrievedTokens;
    public string PinnedNote { get; init; } = "";
    public string MemoryNote { get; init; } = "";
}

/// <summary>Whether the message was forgotten, and how many memories taken from it went with it.</summary>
public sealed record ForgetMessageResult(bool Forgotten, int MemoriesRemoved);

public sealed record ArchiveExportResult(int Exported);

public sealed record ArchiveImportResult(int Imported, int DuplicatesSkipped);

/// <summary>How far a search-index rebuild has come.</summary>
public readonly record struct ReindexProgress(int Done, int Total);
