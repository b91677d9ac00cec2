using System.Text;

namespace BraroRa.Storage;

/// <summary>
/// A blob's domain binding. A scheme tag and the three fields are turned into bytes for use as Additional
/// Authenticated Data. A ciphertext BLOB moved out of the row it belongs to and decrypted elsewhere then fails
/// its integrity check. It is not quietly accepted.
/// </summary>
internal readonly record struct BlobBinding(string Table, string Column, long RowId)
{
    /// <summary>
    /// Part of every tag, so changing it breaks all stored blobs.
    /// </summary>
    private const string Scheme = "mts-blob-v1";

    public static BlobBinding For(string table, string column, long rowId) => new(table, column, rowId);

    /// <summary>
    /// Example: table notes, column body, row 42 gives "mts-blob-v1|notes|body|42"; any differing
    /// byte makes decryption fail.
    /// </summary>
    public byte[] ToBytes() => Encoding.UTF8.GetBytes($"{Scheme}|{Table}|{Column}|{RowId}");
}
