using System.Text.Json;
using BraroRa.Security;

namespace BraroRa.Storage;

/// <summary>
/// Seals a value for one cell: AES-GCM under the data key, with the cell's <see cref="BlobBinding"/> as
/// associated data, so a blob moved to another cell fails to open.
/// </summary>
internal static class VaultBlob
{
    public static byte[] Seal(SecureKey dek, byte[] plain, BlobBinding binding) =>
        AesGcmCipher.Encrypt(dek.Bytes, plain, binding.ToBytes());

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> when the blob is not this cell's.</summary>
    public static byte[] Open(SecureKey dek, byte[] blob, BlobBinding binding) =>
        AesGcmCipher.Decrypt(dek.Bytes, blob, binding.ToBytes());

    public static byte[] Encrypt<T>(SecureKey dek, T value, BlobBinding binding) =>
        Seal(dek, JsonSerializer.SerializeToUtf8Bytes(value), binding);

    public static T Decrypt<T>(SecureKey dek, byte[] blob, BlobBinding binding) =>
        JsonSerializer.Deserialize<T>(Open(dek, blob, binding))!;
}
