using System.Text;

namespace BraroRa.Inference;

/// <summary>Reads the key-value metadata at the head of a GGUF file without loading the model; arrays are skipped.</summary>
internal static class GgufMetadata
{
    /// <summary>The file's scalar and string values by key; empty when the file cannot be read as GGUF.</summary>
    public static Dictionary<string, object> Read(string path)
    {
        var meta = new Dictionary<string, object>();
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.ReadUInt32() != 0x46554747) return meta; // "GGUF"
            r.ReadUInt32();
            r.ReadUInt64();
            var count = r.ReadUInt64();
            for (ulong i = 0; i < count; i++)
            {
                var key = Str(r);
                if (Value(r, r.ReadUInt32()) is { } value) meta[key] = value;
            }
        }
        catch (Exception)
        {
            // A damaged file has no metadata to tell; loading it reports the fault.
            meta.Clear();
        }
        return meta;
    }

    /// <summary>An integer value under the architecture's own prefix, e.g. "llama.block_count"; 0 when absent.</summary>
    public static int Int(Dictionary<string, object> meta, string key) =>
        meta.TryGetValue($"{meta.GetValueOrDefault("general.architecture")}.{key}", out var v) && v is not string ? Convert.ToInt32(v) : 0;

    private static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(checked((int)r.ReadUInt64())));

    private static object? Value(BinaryReader r, uint type) => type switch
    {
        0 => r.ReadByte(), 1 => r.ReadSByte(), 2 => r.ReadUInt16(), 3 => r.ReadInt16(),
        4 => r.ReadUInt32(), 5 => r.ReadInt32(), 6 => r.ReadSingle(), 7 => r.ReadBoolean(), 8 => Str(r),
        9 => SkipArray(r), 10 => r.ReadUInt64(), 11 => r.ReadInt64(), 12 => r.ReadDouble(),
        _ => throw new InvalidDataException($"Unknown GGUF value type {type}."),
    };

    private static object? SkipArray(BinaryReader r)
    {
        var type = r.ReadUInt32();
        var count = r.ReadUInt64();
        for (ulong i = 0; i < count; i++) Value(r, type);
        return null;
    }
}
