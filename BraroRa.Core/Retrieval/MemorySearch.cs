/*
 * Ranks memories for a query by combining keyword overlap with the best cosine similarity among
 * each memory's stored chunks. The query is tokenised once, and vectors are indexed by memory id
 * if they carry the caller's signature. Each memory keeps whichever of its two scores qualifies,
 * and weak ones are dropped. Survivors are sorted by recency-adjusted score, then by newest, and
 * cut to the limit.
 */
using BraroRa.Core.Domain;

namespace BraroRa.Core.Retrieval;

public static class MemorySearch
{
    /// <summary>
    /// A semantic score below this value never ranks a memory, though a keyword hit can still keep
    /// it.
    /// </summary>
    private const double SemanticFloor = 0.35;

    public static IReadOnlyList<MemorySearchResult> Rank(
        IReadOnlyList<Memory> memories,
        IReadOnlyList<StoredVector> vectors,
        string signature,
        float[] queryVector,
        string queryText,
        int limit,
        DateTimeOffset? now = null)
    {
        if (limit <= 0 || memories.Count == 0) return Array.Empty<MemorySearchResult>();

        var queryWords = Tokenize(queryText);
        // Without a query vector or signature, ranking falls back to keywords only.
        var useSemantic = queryVector != null && queryVector.Length > 0 && !string.IsNullOrEmpty(signature);

        var vectorById = new Dictionary<long, IReadOnlyList<float[]>>();
        if (useSemantic)
        {
            foreach (var v in vectors)
            {
                if (v.Signature != signature) continue;
                // If several vectors share a memory id, the last one in the list replaces the
                // earlier ones.
                vectorById[v.MemoryId] = v.Chunks;
            }
        }

        var candidates = new List<MemorySearchResult>();
        foreach (var m in memories)
        {
            var keyword = KeywordScore(queryWords, m.Text);
            double? semantic = null;
            if (useSemantic && vectorById.TryGetValue(m.Id, out var chunks))
            {
                var chunkCos = MemoryMath.BestCosine(queryVector!, chunks);
                // A cosine of zero or below, including the -1 error value, counts as no semantic
                // score.
                if (chunkCos > 0)
                    semantic = chunkCos;
            }

            // For example, keyword 0 with cosine 0.30 is dropped, while keyword 0 with cosine 0.40
            // is kept.
            if (keyword <= 0 && (semantic is null || semantic < SemanticFloor))
                continue;

            // Semantic wins only when it clears the floor and is at least the keyword score; with
            // keyword 0.5 and cosine 0.4, the result is Keyword with a score of 0.5.
            if (semantic is { } sem && sem >= SemanticFloor && sem >= keyword)
                candidates.Add(new MemorySearchResult(m, sem, MemoryMatchKind.Semantic));
            else
                candidates.Add(new MemorySearchResult(m, keyword, MemoryMatchKind.Keyword));
        }

        // A caller can pass a fixed now so the recency-weighted order is reproducible.
        var effectiveNow = now ?? DateTimeOffset.Now;
        // Ties on adjusted score are broken by the newer CreatedUtc.
        return candidates
            .OrderByDescending(r => RecencyBias.Apply(r.Score, r.Memory.CreatedUtc, effectiveNow))
            .ThenByDescending(r => r.Memory.CreatedUtc)
            .Take(limit)
            .ToList();
    }

    private static double KeywordScore(IReadOnlyCollection<string> queryWords, string text)
    {
        if (queryWords.Count == 0) return 0;
        var words = Tokenize(text);
        // The score is the fraction of distinct query words found in the text; 2 of 4 gives 0.5.
        var hits = queryWords.Count(words.Contains);
        return (double)hits / queryWords.Count;
    }

    /// <summary>
    /// Punctuation inside each word is removed and words shorter than 4 characters are dropped, so
    /// "data," becomes "data" and "cat" is ignored. A query made only of short words therefore
    /// scores 0 on keywords.
    /// </summary>
    private static HashSet<string> Tokenize(string text) =>
        new(text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length >= 4),
            StringComparer.OrdinalIgnoreCase);
}
