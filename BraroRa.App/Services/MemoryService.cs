using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Retrieval;
using BraroRa.Core.Transfer;
using BraroRa.Core.Vault;
using BraroRa.Security;

namespace BraroRa.App.Services;

/// <summary>
/// The memory layer over the open vault and the engine. Token figures are estimates of four
/// characters a token. Vault work runs on the calling thread; only the engine is awaited.
/// </summary>
public sealed class MemoryService : IMemoryService
{
    /// <summary>
    /// RetrieveLimit caps the ranked hits shown to the judge; LinkLimit caps the messages quoted
    /// around a named moment.
    /// </summary>
    private const int RetrieveLimit = 8;
    private const int LinkLimit = 4;

    private const string DistillInstruction =
        "From the exchange below, list the lasting facts the person states about themselves or their life " +
        "(names, preferences, plans, relationships). Answer only with a JSON array of short strings, or [] when there are none.";

    private const string SummaryInstruction =
        "Summarise this conversation in a few sentences, keeping names, facts and open questions. Answer with the summary only.";

    private const string JudgeInstruction =
        "Decide which numbered memories help answer the person's message. Answer only with KEEP: and the numbers, " +
        "comma separated (for example KEEP: 1, 3), or KEEP: none.";

    /// <summary>
    /// An unclosed think tag runs to the end of the reply, so a reply cut off mid-thought leaves
    /// nothing of it.
    /// </summary>
    private static readonly Regex ThinkBlock = new(@"<think>[\s\S]*?(?:</think>|$)", RegexOptions.Compiled);
    /// <summary>
    /// At most four digits a number keeps int.Parse in ParseVerdict from overflowing.
    /// </summary>
    private static readonly Regex KeepLine = new(@"KEEP:\s*(none\b|\d{1,4}(?:\s*,\s*\d{1,4})*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IVaultSessionHost _host;
    private readonly IInferenceRouter _engine;

    /// <summary>The last user turn's embedding, started by <see cref="IndexTurn"/> and read as the next query vector.</summary>
    private (string Text, Task<float[]>? Vector) _turnVector;

    public MemoryService(IVaultSessionHost host, IInferenceRouter engine)
    {
        _host = host;
        _engine = engine;
    }

    public event Action? MemoriesChanged;

    /// <summary>
    /// Read at each use, so work resumed after an await throws once the vault has locked instead of
    /// writing to it.
    /// </summary>
    private IVaultSession Session =>
        _host.Current is { IsLocked: false } session ? session : throw new InvalidOperationException("No vault is open.");

    private bool ModelReady => _engine.State == ModelLoadState.Loaded;

    // --- the block before a turn ---

    public async Task<MemoryContext> BuildContextAsync(long conversationId, string userText, IReadOnlyList<ChatTurn> recentTurns,
        int memoryBudgetTokens, Func<int, long> oldestVisibleForBlockTokens, CancellationToken ct)
    {
        var s = Session;
        var fixedPart = FixedPart(s, conversationId, memoryBudgetTokens, out var all);
        // At least zero for a non-negative budget, since both fixed sections were fitted inside
        // it.
        var remaining = memoryBudgetTokens - fixedPart.BlockTokens;
        // With the block at its largest the visible history is at its smallest: what is still shown
        // then is surely in view and need not be repeated.
        var oldestVisible = oldestVisibleForBlockTokens(memoryBudgetTokens);

        var recall = s.Settings.Get().RecallAcrossConversations;
        // Pinned kinds are already in the fixed part, so only chat memories are ranked. This
        // conversation's memories taken from a still-visible message are left out, with message
        // ids compared as if they rise over time.
        var candidates = all.Where(m => m.Kind == MemoryKind.ChatMemory
                && (m.Shared || recall || m.ConversationId == conversationId)
                && !(m.ConversationId == conversationId && m.SourceMessageId >= oldestVisible))
            .ToList();
        // No candidates or a blank message skips the embedding call.
        var hits = candidates.Count == 0 || string.IsNullOrWhiteSpace(userText)
            ? []
            : MemorySearch.Rank(candidates, s.Memories.GetVectors(), _engine.EmbeddingSignature ?? "",
                await QueryVectorAsync(userText, ct), userText, RetrieveLimit);
        if (hits.Count > 0 && ModelReady)
        {
            // The judge sees hits numbered from one and may answer in at most 24 tokens;
            // ParseVerdict keeps only numbers up to hits.Count, so n - 1 is always a valid index.
            var verdict = ParseVerdict(await AskAsync(conversationId, JudgeInstruction, JudgeInput(userText, recentTurns, hits), 24, ct), hits.Count);
            // An unreadable reply keeps the ranking as it was; only a read reply narrows it.
            if (verdict.Understood) hits = verdict.Keep.Select(n => hits[n - 1]).ToList();
        }

        var links = new List<string>();
        var label = "";
        if (ExplicitTimestampReference.TryDetect(userText, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), out var moment))
        {
            label = moment.Label;
            // Only messages older than the oldest visible one are quoted: the four nearest the
            // moment, then put back in time order.
            links = s.Conversations.GetMessages(conversationId)
                .Where(m => m.Id < oldestVisible)
                .OrderBy(m => Math.Abs((m.CreatedUtc - moment.Local).Ticks)).Take(LinkLimit)
                .OrderBy(m => m.CreatedUtc)
                .Select(m => $"[{m.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}] {m.Role}: {m.Content}")
                .ToList();
        }

        // Links take a split of what the fixed part left; with no links, remembered items get all
        // of it.
        var (related, linkBudget) = links.Count > 0 ? InjectionBudget.SplitRemaining(remaining) : (remaining, 0);
        var cap = InjectionBudget.PerHitCap(related, hits.Count);
        // Each memory is clipped to five tokens under the per-hit cap: with a cap of 50 it keeps
        // 179 characters and an ellipsis.
        var (hitText, hitsLeft) = Fit("Remembered:", hits.Select(h => "- " + Clip(h.Memory.Text, cap - 5)).ToList(), related);
        // Budget the remembered items did not use passes on to the links.
        linkBudget += related - Tokens(hitText);
        var linkCap = InjectionBudget.PerHitCap(linkBudget, links.Count);
        var (linkText, _) = Fit($"Around {label}:", links.Select(l => Clip(l, linkCap - 8)).ToList(), linkBudget);

        // Only remembered items are counted in the note; links that did not fit go unmentioned.
        return fixedPart with
        {
            Block = fixedPart.Block + hitText + linkText,
            RetrievedTokens = Tokens(hitText) + Tokens(linkText),
            MemoryNote = hitsLeft == 0 ? "" : $"{Items(hitsLeft, "remembered item")} did not fit the memory budget.",
        };
    }

    public int MinimumBlockTokens(long conversationId, int memoryBudgetTokens) =>
        FixedPart(Session, conversationId, memoryBudgetTokens, out _).BlockTokens;

    public MemoryContext PreviewContext(long conversationId, int memoryBudgetTokens) =>
        FixedPart(Session, conversationId, memoryBudgetTokens, out _);

    /// <summary>The part every turn carries: pinned memories first, then the summary and the names discussed.</summary>
    private static MemoryContext FixedPart(IVaultSession s, long conversationId, int budget, out IReadOnlyList<Memory> all)
    {
        all = s.Memories.GetAll();
        // Every kind but chat memory counts as pinned; pinned memories are fitted first, oldest
        // first, so they win the budget over the summary.
        var pinned = all.Where(m => m.Kind != MemoryKind.ChatMemory && (m.Shared || m.ConversationId == conversationId))
            .OrderBy(m => m.CreatedUtc).Select(m => "- " + m.Text).ToList();
        var (pinnedText, pinnedLeft) = Fit("Pinned memories:", pinned, budget);
        var rest = budget - Tokens(pinnedText);

        var entities = s.Entities.GetForConversation(conversationId).Take(8).Select(e => e.Display).ToList();
        var summaryLines = new List<string>();
        // The summary is pre-clipped to its share so it is shortened rather than dropped whole by
        // Fit.
        if (s.Conversations.GetSummary(conversationId) is { Length: > 0 } summary) summaryLines.Add(Clip(summary, rest - 12));
        if (entities.Count > 0) summaryLines.Add("Discussed: " + string.Join(", ", entities));
        var (summaryText, _) = Fit("This conversation so far:", summaryLines, rest);

        return new MemoryContext(pinnedText + summaryText, Tokens(pinnedText), Tokens(summaryText), 0)
        {
            PinnedNote = pinnedLeft == 0 ? "" : $"{Items(pinnedLeft, "pinned memory", "pinned memories")} did not fit the memory budget.",
        };
    }

    /// <summary>A titled section of the lines that fit the budget, in order; a line too long is left out and counted.</summary>
    private static (string Text, int Left) Fit(string title, IReadOnlyList<string> lines, int budget)
    {
        var text = new StringBuilder();
        var taken = 0;
        foreach (var line in lines)
        {
            // The line's newline and the blank line closing the section are counted up front.
            var head = text.Length == 0 ? title + "\n" : "";
            // A line that does not fit is skipped rather than ending the loop, so a later shorter
            // line may still go in. The title is counted only with the first line taken.
            if (Tokens(text.Length + head.Length + line.Length + 2) > budget) continue;
            text.Append(head).Append(line).Append('\n');
            taken++;
        }
        // An empty section gets no closing blank line and costs no tokens.
        if (text.Length > 0) text.Append('\n');
        return (text.ToString(), lines.Count - taken);
    }

    /// <summary>
    /// Rounds up: one to four characters is one token, five is two.
    /// </summary>
    private static int Tokens(int chars) => (chars + 3) / 4;

    internal static int Tokens(string text) => Tokens(text.Length);

    /// <summary>
    /// Keeps at most tokens × 4 characters, cutting to one fewer plus an ellipsis; an allowance of
    /// zero or less gives the empty string.
    /// </summary>
    private static string Clip(string text, int tokens) =>
        tokens <= 0 ? "" : text.Length <= tokens * 4 ? text : text[..(tokens * 4 - 1)] + "…";

    private static string Items(int n, string one, string? many = null) => n == 1 ? $"1 {one}" : $"{n} {many ?? one + "s"}";

    private static string JudgeInput(string userText, IReadOnlyList<ChatTurn> recentTurns, IReadOnlyList<MemorySearchResult> hits)
    {
        var text = new StringBuilder();
        // Only the last two turns, each clipped to 100 tokens, give the judge context.
        foreach (var turn in recentTurns.TakeLast(2)) text.Append(turn.Role).Append(": ").AppendLine(Clip(turn.Text, 100));
        text.Append("Message: ").AppendLine(userText).AppendLine().AppendLine("Memories:");
        for (var i = 0; i < hits.Count; i++) text.Append(i + 1).Append(". ").AppendLine(hits[i].Memory.Text);
        return text.ToString();
    }

    /// <summary>
    /// Reads the judge's reply: "KEEP: 1, 3" keeps those candidates, "KEEP: none" keeps none, and
    /// anything else, or only numbers that name no candidate, is unreadable.
    /// </summary>
    internal static RelevanceVerdict ParseVerdict(string reply, int candidates)
    {
        var match = KeepLine.Match(reply);
        if (!match.Success) return RelevanceVerdict.Unreadable;
        // The group captures only "none" or digits, so a leading n means none, in any case.
        if (char.ToLowerInvariant(match.Groups[1].Value[0]) == 'n') return RelevanceVerdict.None;
        // Numbers naming no candidate are dropped and repeats removed; when nothing remains the
        // reply counts as unreadable, not as keeping none.
        var keep = match.Groups[1].Value.Split(',').Select(n => int.Parse(n.Trim())).Where(n => n >= 1 && n <= candidates).Distinct().ToList();
        return keep.Count == 0 ? RelevanceVerdict.Unreadable : new RelevanceVerdict(true, keep);
    }

    /// <summary>The facts in a distiller reply: a JSON array of strings, or none when the reply holds no such array.</summary>
    internal static IReadOnlyList<string> ParseFacts(string reply)
    {
        // From the first '[' to the last ']', so prose around the array is ignored.
        var (start, end) = (reply.IndexOf('['), reply.LastIndexOf(']'));
        if (start < 0 || end < start) return [];
        try
        {
            // Null and blank entries are dropped; a JSON null in place of the array gives no
            // facts.
            return (JsonSerializer.Deserialize<string?[]>(reply[start..(end + 1)]) ?? [])
                .Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!.Trim()).ToList();
        }
        catch (JsonException)
        {
            // A bracketed span that is not an array of strings, such as one of numbers, gives no
            // facts.
            return [];
        }
    }

    /// <summary>Asks the loaded model one question and returns its answer without any thinking block.</summary>
    private async Task<string> AskAsync(long conversationId, string instruction, string input, int maxTokens, CancellationToken ct)
    {
        var request = new GenerationRequest(conversationId,
            [new ChatTurn(MessageRole.System, instruction), new ChatTurn(MessageRole.User, input)])
        {
            Temperature = 0.2f,
            MaxTokens = maxTokens,
        };
        var reply = new StringBuilder();
        await foreach (var piece in _engine.GenerateAsync(request, ct)) reply.Append(piece);
        return ThinkBlock.Replace(reply.ToString(), "").Trim();
    }

    /// <summary>Half the loaded context, in characters, for what a question quotes.</summary>
    private int InputChars => Math.Max(1000, _engine.ActiveContextSize * 2);

    // --- forgetting ---

    public Task<ForgetMessageResult> ForgetMessageAsync(long conversationId, long messageId, CancellationToken ct)
    {
        var s = Session;
        var messages = s.Conversations.GetMessages(conversationId);
        // A message id from another conversation is not forgotten here.
        if (messages.All(m => m.Id != messageId)) return Task.FromResult(new ForgetMessageResult(false, 0));
        // Memories taken from the message go whatever their conversation or shared flag.
        var taken = s.Memories.GetAll().Where(m => m.SourceMessageId == messageId).ToList();
        foreach (var memory in taken) s.Memories.Delete(memory.Id);
        s.Conversations.DeleteMessage(messageId);
        // Names seen only in that message go with it, and a summary that may tell of it is dropped
        // for the next summary update to write anew.
        s.Entities.ClearForConversation(conversationId);
        // Reindexed from the list read before the delete, leaving the forgotten message out.
        foreach (var m in messages.Where(m => m.Id != messageId)) IndexEntities(s, conversationId, m.Id, m.Content);
        s.Conversations.SetSummary(conversationId, null);
        if (taken.Count > 0) MemoriesChanged?.Invoke();
        return Task.FromResult(new ForgetMessageResult(true, taken.Count));
    }

    public void ForgetConversation(long conversationId)
    {
        var s = Session;
        // Shared memories are kept, no longer tied to a conversation that is gone.
        foreach (var memory in s.Memories.GetAll().Where(m => m.ConversationId == conversationId))
        {
            if (memory.Shared) s.Memories.SetConversation(memory.Id, null);
            else s.Memories.Delete(memory.Id);
        }
        s.Entities.ClearForConversation(conversationId);
        s.Conversations.Delete(conversationId);
        // Raised even when the conversation held no memories.
        MemoriesChanged?.Invoke();
    }

    public (int FromThisConversation, int SharedKept) CountForgettable(long conversationId)
    {
        var all = Session.Memories.GetAll();
        // SharedKept counts every shared memory in the vault, whichever conversation it came from.
        return (all.Count(m => m.ConversationId == conversationId && !m.Shared), all.Count(m => m.Shared));
    }

    // --- indexing ---

    public void IndexTurn(long conversationId, long messageId, MessageRole role, string text)
    {
        IndexEntities(Session, conversationId, messageId, text);
        // Started without awaiting under the session token, so it outlives this turn; only the
        // latest user turn's vector is held.
        if (role == MessageRole.User && _engine.EmbeddingsAvailable)
            _turnVector = (text, _engine.EmbedAsync(text, _host.SessionToken));
    }

    private static void IndexEntities(IVaultSession s, long conversationId, long messageId, string text)
    {
        // Tickers come first, so when normalised names clash case-insensitively the ticker's
        // display form wins.
        foreach (var (key, display) in EntityExtractor.ExtractTickers(text).Concat(EntityExtractor.ExtractPhrases(text))
                     .DistinctBy(e => e.EntityNorm, StringComparer.OrdinalIgnoreCase))
            s.Entities.Observe(conversationId, key, display, messageId);
    }

    public async Task EnsureEntitiesIndexedAsync(CancellationToken ct)
    {
        foreach (var conversation in Session.Conversations.GetAll())
        {
            // One conversation a step, so the caller's thread is never held long.
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            // Read each step, so a vault that locks between steps stops the loop with an
            // exception.
            var s = Session;
            if (s.Entities.GetForConversation(conversation.Id).Count > 0) continue;
            foreach (var m in s.Conversations.GetMessages(conversation.Id)) IndexEntities(s, conversation.Id, m.Id, m.Content);
        }
    }

    public Task SyncEmbeddingModelAsync(CancellationToken ct)
    {
        if (!_engine.EmbeddingsAvailable || _engine.EmbeddingSignature is not { } signature) return Task.CompletedTask;
        var s = Session;
        // Memories with no vector, or one under another signature, are embedded again.
        var current = s.Memories.GetVectors().Where(v => v.Signature == signature).Select(v => v.MemoryId).ToHashSet();
        return EmbedAsync(s.Memories.GetAll().Where(m => !current.Contains(m.Id)).ToList(), null, ct);
    }

    public async Task<int> RebuildSearchIndexAsync(IProgress<ReindexProgress>? progress, CancellationToken ct)
    {
        if (!_engine.EmbeddingsAvailable) throw new InvalidOperationException("The loaded model cannot embed text.");
        var s = Session;
        var all = s.Memories.GetAll();
        // Vectors are cleared before embedding; a cancelled rebuild leaves the rest without
        // vectors until SyncEmbeddingModelAsync embeds them.
        s.Memories.ClearVectors();
        return await EmbedAsync(all, progress, ct);
    }

    /// <summary>Stores each memory's vector under the engine's current signature.</summary>
    private async Task<int> EmbedAsync(IReadOnlyList<Memory> memories, IProgress<ReindexProgress>? progress, CancellationToken ct)
    {
        // The signature is read once so every vector of this run carries the same one.
        if (!_engine.EmbeddingsAvailable || _engine.EmbeddingSignature is not { } signature) return 0;
        progress?.Report(new ReindexProgress(0, memories.Count));
        for (var i = 0; i < memories.Count; i++)
        {
            var vector = await _engine.EmbedAsync(memories[i].Text, ct);
            // Session is read per vector, so a vault locking mid-run throws instead of saving.
            Session.Memories.SaveVector(new StoredVector(memories[i].Id, signature, vector));
            progress?.Report(new ReindexProgress(i + 1, memories.Count));
        }
        return memories.Count;
    }

    private Task<float[]> QueryVectorAsync(string text, CancellationToken ct)
    {
        if (!_engine.EmbeddingsAvailable) return Task.FromResult(Array.Empty<float>());
        var turn = _turnVector;
        // The cached vector is reused only for exactly the same text; otherwise the text is
        // embedded now.
        return turn.Text == text && turn.Vector is { } vector ? vector : _engine.EmbedAsync(text, ct);
    }

    // --- the model's own memory work ---

    public async Task DistillAsync(long conversationId, CancellationToken ct)
    {
        var s = Session;
        var settings = s.Settings.Get();
        if (!settings.AutoRememberFacts || !ModelReady) return;
        var messages = s.Conversations.GetMessages(conversationId);
        if (messages.LastOrDefault(m => m.Role == MessageRole.User) is not { } said) return;
        // The answer is used only when it follows the last user message.
        var answer = messages.LastOrDefault(m => m.Role == MessageRole.Assistant && m.Id > said.Id);
        var exchange = $"Person: {said.Content}" + (answer is null ? "" : $"\nAssistant: {answer.Content}");
        // Only the tail is quoted: with InputChars at 8192, a 10000-character exchange loses its
        // first 1808 characters.
        var facts = ParseFacts(await AskAsync(conversationId, DistillInstruction, exchange[^Math.Min(exchange.Length, InputChars)..], 200, ct));
        if (facts.Count == 0) return;

        // Merged like an archive, so a fact already remembered is not stored twice.
        s = Session;
        var now = DateTimeOffset.UtcNow;
        var merge = MemoryArchive.Merge(s.Memories.GetAll(), new PortableArchive(PortableArchive.CurrentVersion, now,
            facts.Select(f => new PortableMemory(MemoryKind.ChatMemory, f, now)).ToList()));
        // Each fact records the user message it came from, so forgetting that message removes it
        // too.
        var added = merge.ToAdd.Select(f => s.Memories.Add(MemoryKind.ChatMemory, f.Text, conversationId, settings.MemoriesAllScoped, said.Id)).ToList();
        if (added.Count == 0) return;
        MemoriesChanged?.Invoke();
        await EmbedAsync(added, null, ct);
    }

    public async Task UpdateConversationSummaryAsync(long conversationId, CancellationToken ct)
    {
        if (!ModelReady) return;
        var s = Session;
        var messages = s.Conversations.GetMessages(conversationId);
        if (messages.Count == 0) return;
        var earlier = s.Conversations.GetSummary(conversationId);
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(earlier)) text.Append("Summary so far: ").AppendLine(earlier).AppendLine();
        var quoted = string.Join("\n", messages.Select(m => $"{m.Role}: {m.Content}"));
        // Only the newest InputChars characters of the conversation are quoted.
        text.Append(quoted[^Math.Min(quoted.Length, InputChars)..]);
        var summary = await AskAsync(conversationId, SummaryInstruction, text.ToString(), 300, ct);
        // An empty reply keeps the earlier summary.
        if (summary.Length > 0) Session.Conversations.SetSummary(conversationId, summary);
    }

    // --- search and archives ---

    public async Task<IReadOnlyList<MemorySearchResult>> SearchAsync(string query, int limit, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        var vector = await QueryVectorAsync(query, ct);
        var s = Session;
        return MemorySearch.Rank(s.Memories.GetAll(), s.Memories.GetVectors(), _engine.EmbeddingSignature ?? "", vector, query, limit);
    }

    public async Task<ArchiveExportResult> ExportAsync(string path, char[] passphrase, CancellationToken ct)
    {
        var archive = MemoryArchive.Build(Session.Memories.GetAll(), DateTimeOffset.UtcNow);
        // Sealing runs on the thread pool; the token only stops it before it starts.
        var file = await Task.Run(() => PortableArchiveCrypto.Seal(PortableArchiveSerializer.SerializeToUtf8Bytes(archive), passphrase), ct);
        await File.WriteAllBytesAsync(path, file, ct);
        return new ArchiveExportResult(archive.Memories.Count);
    }

    /// <summary>A wrong passphrase throws <see cref="VaultAuthenticationException"/>, a damaged file <see cref="InvalidDataException"/>.</summary>
    public async Task<ArchiveImportResult> ImportAsync(string path, char[] passphrase, long scopeToConversationId, bool shared, CancellationToken ct)
    {
        var file = await File.ReadAllBytesAsync(path, ct);
        var archive = await Task.Run(() => PortableArchiveSerializer.Deserialize(PortableArchiveCrypto.Open(file, passphrase)), ct);
        var s = Session;
        var merge = MemoryArchive.Merge(s.Memories.GetAll(), archive);
        // Shared memories are tied to no conversation, and so are ids of zero or less.
        long? scope = shared || scopeToConversationId <= 0 ? null : scopeToConversationId;
        var added = merge.ToAdd.Select(m => s.Memories.Add(m.Kind, m.Text, scope, shared)).ToList();
        if (added.Count > 0) MemoriesChanged?.Invoke();
        await EmbedAsync(added, null, ct);
        return new ArchiveImportResult(added.Count, merge.DuplicatesSkipped);
    }

    // --- memory management ---

    public IReadOnlyList<Conversation> ListConversations() => Session.Conversations.GetAll();

    public Memory AddPinned(string text, long sourceConversationId)
    {
        // Created unshared, as a Manual memory tied to its source conversation.
        var memory = Session.Memories.Add(MemoryKind.Manual, text.Trim(), sourceConversationId, false);
        Changed(memory.Id);
        return memory;
    }

    public void SetMemoryShared(long id, bool shared)
    {
        Session.Memories.SetShared(id, shared);
        Changed();
    }

    public void SetMemoryConversation(long id, long conversationId)
    {
        Session.Memories.SetConversation(id, conversationId);
        Changed();
    }

    public int CountUnassignedMemories() => GetUnassigned().Count;

    /// <summary>Memories tied to no conversation and not shared: nothing brings them into a chat.</summary>
    public IReadOnlyList<Memory> GetUnassigned() => GetAll().Where(m => m.ConversationId is null && !m.Shared).ToList();

    public IReadOnlyList<Memory> GetAll() => Session.Memories.GetAll();

    public void UpdateMemory(long id, string text)
    {
        Session.Memories.UpdateText(id, text.Trim());
        Changed(id);
    }

    public void DeleteMemory(long id)
    {
        Session.Memories.Delete(id);
        Changed();
    }

    /// <summary>Tells listeners, and gives a new or edited memory its vector in the background.</summary>
    private void Changed(long? embedId = null)
    {
        MemoriesChanged?.Invoke();
        // Not awaited, so the caller returns before the vector is stored; a memory already gone by
        // then gets none.
        if (embedId is { } id && Session.Memories.Get(id) is { } memory) _ = EmbedAsync([memory], null, _host.SessionToken);
    }
}
