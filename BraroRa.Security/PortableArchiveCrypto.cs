using System.Buffers.Binary;
using System.IO;
using System.Text;
using BraroRa.Core.Vault;

namespace BraroRa.Security;

/// <summary>
/// Encryption for the portable archive file: a versioned, self-describing header (the same structured
/// format the vault uses) followed by the encrypted payload.
///
///   "MTSAFEA1" | header length (4 bytes LE) | header JSON (UTF-8) | AES-GCM payload
///
/// The payload's key is independent of vault master keys. A fresh random key is wrapped in a single
/// passphrase slot (format v3), so a wrong passphrase raises <see cref="VaultAuthenticationException"/>
/// while a damaged archive raises <see cref="InvalidDataException"/>, and the UI can distinguish a wrong
/// passphrase from structural corruption on this file type as well.
/// </summary>
public static class PortableArchiveCrypto
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MTSAFEA1");

    public static byte[] Seal(ReadOnlySpan<byte> payload, char[] passphrase)
    {
        using var dek = SecureKey.Random(AesGcmCipher.KeySize);
        var passphraseSlot = VaultCryptography.CreatePassphraseSlot(passphrase, dek.Bytes, Argon2Parameters.Default);

        var header = new VaultHeader
        {
            FormatVersion = VaultHeader.CurrentFormatVersion,
            CipherAlgorithm = CryptoAlgorithms.Cipher_Aes256Gcm_v1,
            Mode = UnlockMode.Passphrase,
            Slots = new List<KeySlot> { passphraseSlot },
        };
        var headerBytes = Encoding.UTF8.GetBytes(VaultHeaderSerializer.Serialize(header));
        // The header bytes are bound as associated data, so editing the header after sealing makes
        // decryption fail.
        var cipherBlob = AesGcmCipher.Encrypt(dek.Bytes, payload, PayloadBinding(headerBytes));

        // Total size is 8 magic bytes, 4 length bytes, the header and the blob, written in that
        // order.
        var file = new byte[Magic.Length + 4 + headerBytes.Length + cipherBlob.Length];
        var destination = file.AsSpan();
        Magic.CopyTo(destination);
        BinaryPrimitives.WriteInt32LittleEndian(destination[Magic.Length..], headerBytes.Length);
        headerBytes.CopyTo(destination[(Magic.Length + 4)..]);
        cipherBlob.CopyTo(destination[(Magic.Length + 4 + headerBytes.Length)..]);
        return file;
    }

    public static byte[] Open(ReadOnlySpan<byte> file, char[] passphrase)
    {
        // Needs at least the 12 fixed bytes before the length field can be read.
        if (file.Length < Magic.Length + 4 || !file[..Magic.Length].SequenceEqual(Magic))
        {
            throw new InvalidDataException("This is not a Thought Safe archive file.");
        }

        var headerLength = BinaryPrimitives.ReadInt32LittleEndian(file[Magic.Length..]);
        var headerStart = Magic.Length + 4;
        // Widened to long so a large length cannot overflow the bounds check; negative lengths are
        // rejected too.
        if (headerLength < 0 || (long)headerStart + headerLength > file.Length)
        {
            throw new InvalidDataException("The archive file is corrupt (bad header length).");
        }

        VaultHeader header;
        try
        {
            header = VaultHeaderSerializer.Deserialize(Encoding.UTF8.GetString(file.Slice(headerStart, headerLength)));
        }
        catch (Exception ex) when (ex is not VaultAuthenticationException)
        {
            throw new InvalidDataException("The archive file is corrupt (unreadable header).", ex);
        }

        var cipherBlob = file[(headerStart + headerLength)..].ToArray();

        try
        {
            using var dek = VaultCryptography.UnwrapDek(header, passphrase);
            // Only formats 2 and up bind the header; older files were sealed with empty associated
            // data.
            var binding = header.FormatVersion >= 2
                ? PayloadBinding(file.Slice(headerStart, headerLength))
                : Array.Empty<byte>();
            return AesGcmCipher.Decrypt(dek.Bytes, cipherBlob, binding);
        }
        catch (Exception ex) when (ex is not VaultAuthenticationException and not InvalidDataException)
        {
            throw new InvalidDataException(
                "The archive file is corrupt or has been tampered with.", ex);
        }
    }

    /// <summary>
    /// Associated data is the magic followed by the header JSON bytes.
    /// </summary>
    private static byte[] PayloadBinding(ReadOnlySpan<byte> headerJson)
    {
        var binding = new byte[Magic.Length + headerJson.Length];
        Magic.CopyTo(binding);
        headerJson.CopyTo(binding.AsSpan(Magic.Length));
        return binding;
    }
}
