namespace BraroRa.Core.Transfer;

/// <summary>
/// What merging an archive into a store would add. Duplicate identities are skipped and
/// counted rather than overwritten.
/// </summary>
public sealed record ArchiveMergeResult(IReadOnlyList<PortableMemory> ToAdd, int DuplicatesSkipped);
