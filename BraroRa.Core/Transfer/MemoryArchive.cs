using BraroRa.Core.Domain;

namespace BraroRa.Core.Transfer;

/// <summary>
/// Builds and reconciles portable archives: which memories travel (user *notes*, never the preset
/// identity/instruction defaults), de-duplicated against what's already on this device so a merge is
/// safe to run twice.
/// </summary>
public static class MemoryArchive
{
    /// <summary>User-authored memories travel; the bundled presets (<see cref="MemoryKind.Identity"/>
    /// and <see cref="MemoryKind.Instructions"/>) are reproducible from the preset catalogue and are
    /// never exported or importable through this path.</summary>
    public static bool IsPortable(MemoryKind kind) =>
        kind is MemoryKind.Manual or MemoryKind.ChatMemory;

    /// <summary>
    /// Blank or whitespace-only texts are dropped here, so an export never carries an entry that
    /// Merge would only count as skipped.
    /// </summary>
    public static PortableArchive Build(IReadOnlyList<Memory> memories, DateTimeOffset exportedUtc)
    {
        var portable = memories
            .Where(m => IsPortable(m.Kind) && !string.IsNullOrWhiteSpace(m.Text))
            .Select(m => new PortableMemory(m.Kind, m.Text, m.CreatedUtc))
            .ToList();
        return new PortableArchive(PortableArchive.CurrentVersion, exportedUtc, portable);
    }

    /// <summary>
    /// Reconciles an incoming archive with an existing store. Duplicates are judged on normalised text
    /// (case- and whitespace-insensitive) — a memory exported and merged a second time contributes
    /// nothing, and so does one that's already here with different casing or spacing. Comparison is
    /// across <b>all</b> portable kinds, so a manual note and a chat memory that say the same thing
    /// aren't stored twice. Anything that isn't a portable kind (e.g. a carried preset kind) and any
    /// blank entry is counted and skipped rather than silently landing in the store.
    /// </summary>
    public static ArchiveMergeResult Merge(IReadOnlyList<Memory> existing, PortableArchive archive)
    {
        // Ordinal comparison is enough because Normalize already lower-cases with the invariant
        // culture.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in existing)
        {
            // Every existing entry is seeded, presets included, so an incoming note that repeats a
            // preset's text is also skipped.
            seen.Add(Normalize(m.Text));
        }

        var accepted = new List<PortableMemory>();
        var skipped = 0;
        foreach (var m in archive.Memories)
        {
            if (!IsPortable(m.Kind) || string.IsNullOrWhiteSpace(m.Text))
            {
                skipped++;
                continue;
            }
            // Accepted text joins the same set, so duplicates inside one archive collapse too:
            // "Likes tea" and "likes  TEA" give one accepted and one skipped.
            if (!seen.Add(Normalize(m.Text)))
            {
                skipped++;
                continue;
            }
            accepted.Add(m);
        }

        // Accepted entries keep archive order. The skipped count covers non-portable, blank and
        // duplicate entries alike.
        return new ArchiveMergeResult(accepted, skipped);
    }

    internal static string Normalize(string text)
    {
        // Whitespace runs collapse to single spaces, so the same words at different indentation or with
        // doubled spaces are recognised as the same memory.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Splitting on a null separator splits on all whitespace, so "  Likes\tTea  now" becomes
        // "likes tea now".
        return string.Join(' ', parts).ToLowerInvariant();
    }
}
