using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraroRa.Core.Transfer;

/// <summary>
/// Reads and writes the public archive format as UTF-8 JSON. System.Text.Json is trimming- and
/// AOT-safe, so this round-trips the same on desktop, Android and iOS.
/// </summary>
public static class PortableArchiveSerializer
{
    /// <summary>
    /// One shared options instance is reused for every call, because System.Text.Json caches type
    /// metadata per options instance. Enums are written by name, not number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] SerializeToUtf8Bytes(PortableArchive archive) =>
        JsonSerializer.SerializeToUtf8Bytes(archive, Options);

    /// <summary>
    /// A payload that is literally JSON null ends up here as InvalidOperationException. Malformed
    /// JSON throws JsonException from the serializer instead.
    /// </summary>
    public static PortableArchive Deserialize(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize<PortableArchive>(utf8Json, Options)
        ?? throw new InvalidOperationException("The archive payload could not be read.");
}
