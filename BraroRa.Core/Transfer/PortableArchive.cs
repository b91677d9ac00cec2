/*
 * Records for a portable export of memories, each with its kind, text and creation time, under an
 * archive stamped with a format version and export time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BraroRa.Core.Domain;

namespace BraroRa.Core.Transfer;

public sealed record PortableMemory(MemoryKind Kind, string Text, DateTimeOffset CreatedUtc);

public sealed record PortableArchive(
    int Version,
    DateTimeOffset ExportedUtc,
    IReadOnlyList<PortableMemory> Memories)
{
    public const int CurrentVersion = 1;
}
