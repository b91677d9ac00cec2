/*
 * Checks the pure rules behind the memory features without a vault or model: ranking in
 * MemorySearch, markdown block parsing, and building, serializing and merging memory archives.
 * Every test builds its records in memory and passes one fixed clock value, so memory ages and the
 * order of results are reproducible.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Retrieval;
using BraroRa.Core.Text;
using BraroRa.Core.Transfer;

namespace BraroRa.Core.Tests;

public class MemoryRulesTests
{
    /// <summary>
    /// A fixed clock passed to Rank and Build, so ages don't depend on when the test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Search_keeps_keyword_matches_and_ranks_the_newer_of_equal_scores_first()
    {
        var old = new Memory(1, MemoryKind.Manual, "Walking the dog every morning", Now.AddDays(-200));
        var recent = new Memory(2, MemoryKind.Manual, "The dog likes walking by the river", Now.AddDays(-1));
        var unrelated = new Memory(3, MemoryKind.Manual, "Bought new paint for the kitchen", Now);

        // No vectors, an empty signature and an empty query vector leave keyword matching as the
        // only way to match.
        var results = MemorySearch.Rank([old, recent, unrelated], [], "", [], "walking", 10, Now);

        // The memory one day old ranks before the one 200 days old; the kitchen memory has no
        // keyword and is left out.
        Assert.Equal([2L, 1L], results.Select(r => r.Memory.Id));
        Assert.All(results, r => Assert.Equal(MemoryMatchKind.Keyword, r.MatchKind));
    }

    [Fact]
    public void Search_takes_a_semantic_match_only_above_the_floor_and_under_the_same_signature()
    {
        var close = new Memory(1, MemoryKind.Manual, "unrelated words here", Now);
        var far = new Memory(2, MemoryKind.Manual, "other words there", Now);
        // Memory 1's vector equals the query, cosine 1; memory 2 gives 0.1 over about 1.005,
        // roughly 0.1, which falls below the floor.
        var vectors = new List<StoredVector> { new(1, "sig", new[] { 1f, 0f }), new(2, "sig", new[] { 0.1f, 1f }) };

        // Neither text contains "query", so the one result can only come from the semantic match.
        var results = MemorySearch.Rank([close, far], vectors, "sig", [1f, 0f], "query", 10, Now);
        Assert.Equal(MemoryMatchKind.Semantic, Assert.Single(results).MatchKind);
        // A signature other than the stored one makes every vector ignored, and nothing matches.
        Assert.Empty(MemorySearch.Rank([close, far], vectors, "other-signature", [1f, 0f], "query", 10, Now));
    }

    [Fact]
    public void Markdown_parses_headings_lists_quotes_code_and_rules()
    {
        var blocks = MarkdownBlocks.Parse("# Title\n\n- one\n- two\n\n> said\n\n```\ncode\n```\n\n---\n\nplain text");

        Assert.Equal(
            [MarkdownBlockKind.Heading, MarkdownBlockKind.List, MarkdownBlockKind.Quote, MarkdownBlockKind.Code,
             MarkdownBlockKind.Rule, MarkdownBlockKind.Paragraph],
            blocks.Select(b => b.Kind));
        // The list keeps both of its items in one block.
        Assert.Equal(2, blocks[1].Items!.Count);

        // A fenced code block indented under the first numbered item splits the list in two around
        // it.
        var step = MarkdownBlocks.Parse("1. Run it:\n   ```\n   make\n   ```\n2. Done");
        Assert.Equal(
            [MarkdownBlockKind.List, MarkdownBlockKind.Code, MarkdownBlockKind.List],
            step.Select(b => b.Kind));
        Assert.Equal("Run it:", Assert.Single(step[0].Items!).Text);
        Assert.Equal("make", step[1].Text.Trim());
        // The second list keeps its source number 2 instead of starting again at 1.
        Assert.Equal(2, Assert.Single(step[2].Items!).Number);
    }

    [Fact]
    public void Archive_travels_portable_kinds_and_merges_without_duplicates()
    {
        var memories = new[]
        {
            new Memory(1, MemoryKind.Manual, "Likes tea", Now),
            new Memory(2, MemoryKind.Identity, "You are a diary", Now),
            new Memory(3, MemoryKind.ChatMemory, "Has a cat", Now),
        };
        // Round-trips the archive through bytes; the Identity memory is the one left out, giving
        // two entries.
        var archive = PortableArchiveSerializer.Deserialize(
            PortableArchiveSerializer.SerializeToUtf8Bytes(MemoryArchive.Build(memories, Now)));
        Assert.Equal(2, archive.Memories.Count);

        // The merge ignores case and runs of spaces, so the tea memory counts as a duplicate and
        // only the cat memory is added.
        var merge = MemoryArchive.Merge([new Memory(9, MemoryKind.Manual, "likes   TEA", Now)], archive);
        Assert.Equal("Has a cat", Assert.Single(merge.ToAdd).Text);
        Assert.Equal(1, merge.DuplicatesSkipped);
    }
}
