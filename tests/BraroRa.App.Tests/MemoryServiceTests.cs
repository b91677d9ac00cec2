/*
 * Exercises the memory service resolved from the App's own service registration against a live
 * passphrase vault that the base class opens, so every call goes through real storage. Each test
 * seeds conversations, messages or memories directly through the session's stores, then checks
 * what the service builds, finds, exports, imports, forgets or rebuilds. Four of the six tests
 * need no model. The rebuild test loads the tiny model first, and the verdict parser is checked as
 * a static method.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Retrieval;
using BraroRa.Core.Vault;

namespace BraroRa.App.Tests;

/// <summary>The memory layer through the App's registration, on real vaults in a temp folder.</summary>
public sealed class MemoryServiceTests : VaultTestBase
{
    /// <summary>
    /// Resolved in the constructor body, which runs after the base constructor has already opened
    /// the diary vault.
    /// </summary>
    private readonly IMemoryService _memory;

    public MemoryServiceTests() => _memory = _services.GetRequiredService<IMemoryService>();

    [AvaloniaFact]
    public async Task Pinned_memory_reaches_the_block_and_the_figures_stay_within_the_budget()
    {
        var day = Session.Conversations.Create("Day one", null, null);
        // Two pinned memories share the conversation: a short one that fits and a 400-character
        // one that cannot fit a 30-token budget.
        _memory.AddPinned("My sister is called Ana.", day.Id);
        _memory.AddPinned(new string('x', 400), day.Id);
        // A non-shared chat memory of the same conversation, unpinned, which the block is also
        // expected to carry.
        Session.Memories.Add(MemoryKind.ChatMemory, "Ana visits on Sunday", day.Id, false);

        // The budget is 30 tokens, so the long pinned memory is left out and the note below counts
        // it.
        var context = await _memory.BuildContextAsync(day.Id, "Who comes on Sunday?", [], 30, _ => long.MaxValue, CancellationToken.None);

        Assert.Contains("My sister is called Ana.", context.Block);
        Assert.Contains("Ana visits on Sunday", context.Block);
        // The reported token count may not be below the service's own count of the block text, nor
        // above the budget of 30.
        Assert.InRange(context.BlockTokens, MemoryService.Tokens(context.Block), 30);
        // PinnedTokens must equal MinimumBlockTokens for the same conversation and budget, so both
        // must count pinned text the same way.
        Assert.Equal(context.PinnedTokens, _memory.MinimumBlockTokens(day.Id, 30));
        Assert.Equal("1 pinned memory did not fit the memory budget.", context.PinnedNote);
    }

    [AvaloniaFact]
    public async Task Keyword_search_finds_memories_newer_first()
    {
        // Added oldest first, so the expected order below is the reverse of insertion.
        Session.Memories.Add(MemoryKind.Manual, "Walked in the park", null, true);
        Session.Memories.Add(MemoryKind.ChatMemory, "Bought bread", null, true);
        Session.Memories.Add(MemoryKind.ChatMemory, "Ducks at the park again", null, true);

        // Only the two texts containing "park" match; the bread memory must be absent.
        var found = await _memory.SearchAsync("park", 10, CancellationToken.None);

        // The third memory added comes before the first, since newer results rank first.
        Assert.Equal(["Ducks at the park again", "Walked in the park"], found.Select(r => r.Memory.Text));
        Assert.All(found, r => Assert.Equal(MemoryMatchKind.Keyword, r.MatchKind));
    }

    [AvaloniaFact]
    public async Task Export_then_import_into_another_vault_skips_duplicates_and_refuses_a_wrong_passphrase()
    {
        Session.Memories.Add(MemoryKind.Manual, "Likes tea", null, true);
        Session.Memories.Add(MemoryKind.ChatMemory, "Lives in Porto", 1, false);
        // The Identity memory is the one kept out of the archive, as the count of two and the
        // import below show.
        Session.Memories.Add(MemoryKind.Identity, "You are a diary.", null, true);
        var path = Path.Combine(_folder, "memories.archive");
        // Three memories exist but only two are written to the archive.
        Assert.Equal(2, (await _memory.ExportAsync(path, "archive pass".ToCharArray(), CancellationToken.None)).Exported);

        // Swaps the host to a fresh vault named two; the archive file stays in the test folder.
        _host.SetSession(NewVault("two"));
        var day = Session.Conversations.Create("Day one", null, null);
        // The same words as the exported tea memory with other spacing and case, so the import has
        // to treat it as a duplicate.
        Session.Memories.Add(MemoryKind.Manual, "likes  TEA", null, true);
        // A wrong passphrase must throw before anything is merged, leaving the real import below
        // to succeed.
        await Assert.ThrowsAsync<VaultAuthenticationException>(() =>
            _memory.ImportAsync(path, "wrong pass".ToCharArray(), day.Id, false, CancellationToken.None));
        var result = await _memory.ImportAsync(path, "archive pass".ToCharArray(), day.Id, false, CancellationToken.None);

        // One memory added and one duplicate skipped.
        Assert.Equal(new ArchiveImportResult(1, 1), result);
        var imported = Assert.Single(Session.Memories.GetAll(), m => m.Text == "Lives in Porto");
        // The imported memory takes the conversation id and shared flag passed to ImportAsync, not
        // the ones it was exported with.
        Assert.Equal((day.Id, false), (imported.ConversationId, imported.Shared));
    }

    [AvaloniaFact]
    public void Forgetting_a_conversation_removes_its_messages_and_memories_and_keeps_shared_ones()
    {
        var day = Session.Conversations.Create("Day one", null, null);
        var said = Session.Conversations.AddMessage(day.Id, MessageRole.User, "I met Rosa Parks Smith today.");
        // Indexing the turn records the entities named in the message, which the forget below must
        // also remove.
        _memory.IndexTurn(day.Id, said.Id, MessageRole.User, said.Content);
        Session.Memories.Add(MemoryKind.ChatMemory, "Met Rosa", day.Id, false, said.Id);
        // A shared memory of the same conversation; it must survive the forget, detached from the
        // conversation.
        var kept = Session.Memories.Add(MemoryKind.ChatMemory, "Likes walks", day.Id, true);
        var changes = 0;
        // Counts events so the test can require a single notification for the whole forget.
        _memory.MemoriesChanged += () => changes++;

        Assert.Equal((1, 1), _memory.CountForgettable(day.Id));
        _memory.ForgetConversation(day.Id);

        Assert.Empty(Session.Conversations.GetAll());
        Assert.Empty(Session.Conversations.GetMessages(day.Id));
        Assert.Empty(Session.Entities.GetForConversation(day.Id));
        // The kept memory is unchanged except that its ConversationId is cleared.
        Assert.Equal([kept with { ConversationId = null }], Session.Memories.GetAll());
        // One event for the whole forget, not one per removed item.
        Assert.Equal(1, changes);
    }

    [AvaloniaFact]
    public async Task With_the_tiny_model_the_rebuild_reports_progress_and_gibberish_stores_nothing()
    {
        // Loads the tiny model with a 1024-token context, so embeddings and the judge run on it.
        await LoadTinyModel(1024);
        var day = Session.Conversations.Create("Day one", null, null);
        Session.Memories.Add(MemoryKind.ChatMemory, "Ana visits on Sunday", day.Id, false);
        Session.Memories.Add(MemoryKind.Manual, "Likes tea", day.Id, false);
        var progress = new Reports();

        // Both memories are embedded, and the return value counts them.
        Assert.Equal(2, await _memory.RebuildSearchIndexAsync(progress, CancellationToken.None));
        // Progress starts with a report at zero and then reports once after each memory, so two
        // memories give three reports.
        Assert.Equal([new(0, 2), new(1, 2), new(2, 2)], progress);
        // Every stored vector carries the engine's current signature, which search later compares
        // against.
        Assert.All(Session.Memories.GetVectors(), v => Assert.Equal(Engine.EmbeddingSignature, v.Signature));

        Session.Conversations.AddMessage(day.Id, MessageRole.User, "My brother Tom moved to Lisbon.");
        Session.Conversations.AddMessage(day.Id, MessageRole.Assistant, "How exciting!");
        await _memory.DistillAsync(day.Id, CancellationToken.None);
        // Distilling the gibberish-producing model adds no memory, so the count stays at the two
        // seeded ones.
        Assert.Equal(2, Session.Memories.GetAll().Count);
        // The judge's gibberish is unreadable, so the ranked memory stays in the block.
        var context = await _memory.BuildContextAsync(day.Id, "Who visits on Sunday?", [], 200, _ => long.MaxValue, CancellationToken.None);
        // The memory reaches the block even though the judge's reply could not be read.
        Assert.Contains("Ana visits on Sunday", context.Block);
    }

    [Fact]
    public void Judge_reply_keeps_named_candidates_and_an_unreadable_one_is_told_apart_from_none()
    {
        // Text before the keyword is ignored and the keyword's case does not matter; 7 is dropped
        // because only three candidates exist.
        Assert.Equal([1, 3], MemoryService.ParseVerdict("Sure. KEEP: 1, 3, 7", 3).Keep);
        // An explicit "none" gives the None verdict.
        Assert.Equal(RelevanceVerdict.None, MemoryService.ParseVerdict("keep: none", 3));
        // A reply with the keyword but no readable list is Unreadable, kept distinct from None.
        Assert.Equal(RelevanceVerdict.Unreadable, MemoryService.ParseVerdict("q#]x7 KEEP zz", 3));
    }

    /// <summary>
    /// Collects every report in order, so the test can compare the whole sequence at once.
    /// </summary>
    private sealed class Reports : List<ReindexProgress>, IProgress<ReindexProgress>
    {
        public void Report(ReindexProgress value) => Add(value);
    }
}
