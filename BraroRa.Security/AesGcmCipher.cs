/*
 * Encrypts with AES-GCM under a fresh random nonce and packs nonce, tag and ciphertext into one
 * array. Decrypt slices that same layout back apart, so both sides need only the key, the blob and
 * matching associated data.
 */
using System.Security.Cryptography;

namespace BraroRa.Security;

/// <summary>
/// AES-256-GCM helpers. Nonce (12 bytes) + tag (16 bytes) + ciphertext are concatenated so a blob is self-describing.
/// </summary>
public static class AesGcmCipher
{
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int KeySize = 32;

    public static byte[] Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        // The blob is 28 bytes longer than the plaintext: a 10-byte input gives 12 + 16 + 10 = 38
        // bytes.
        var blob = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);
        var cipher = blob.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, cipher, tag, associatedData);
        return blob;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> blob, ReadOnlySpan<byte> associatedData = default)
    {
        // Under 28 bytes there is no room for a nonce and tag. Exactly 28 means an empty
        // plaintext.
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Ciphertext blob is too short.");
        }

        var nonce = blob.Slice(0, NonceSize);
        var tag = blob.Slice(NonceSize, TagSize);
        var cipher = blob.Slice(NonceSize + TagSize);

        var plaintext = new byte[cipher.Length];
        using var aes = new AesGcm(key, TagSize);
        // Throws CryptographicException when the key, tag, ciphertext or associated data don't
        // match what was encrypted.
        aes.Decrypt(nonce, cipher, tag, plaintext, associatedData);
        return plaintext;
    }
}
