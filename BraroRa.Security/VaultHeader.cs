using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraroRa.Core.Vault;

namespace BraroRa.Security;

/// <summary>
/// One way of unwrapping a vault's data key: a passphrase, a hardware key, or both combined. A vault
/// carries one or more slots.
/// </summary>
public sealed class KeySlot
{
    /// <summary>Unlocked with a passphrase only (Argon2id-derived KEK), the original slot kind.</summary>
    public const string TypePassphrase = "passphrase";

    /// <summary>Unlocked with a hardware key only (HKDF-derived KEK from the hardware's secret).</summary>
    public const string TypeHardwareKey = "hardware-key";

    /// <summary>Unlocked with a passphrase and a hardware key together (KEK mixes both factors).</summary>
    public const string TypePassphraseAndHardwareKey = "passphrase+hardware-key";

    public required string Type { get; init; }
    public required string KdfAlgorithm { get; init; }

    /// <summary>Salt for the slot's key derivation (Argon2id and/or HKDF).</summary>
    public required byte[] KdfSalt { get; init; }

    /// <summary>Argon2id parameters for this slot, when it uses a passphrase; otherwise null.</summary>
    public Argon2Parameters? Kdf { get; init; }

    /// <summary>Enrolled hardware key identity, when this slot uses one; otherwise null.</summary>
    public HardwareKeyCredential? Hardware { get; init; }

    /// <summary>The wrapped data key for this slot.</summary>
    public required byte[] WrappedDek { get; init; }

    /// <summary>
    /// Derived from Type and not stored, so the JSON holds only Type.
    /// </summary>
    [JsonIgnore]
    public bool UsesPassphrase => Type is TypePassphrase or TypePassphraseAndHardwareKey;

    [JsonIgnore]
    public bool UsesHardwareKey => Type is TypeHardwareKey or TypePassphraseAndHardwareKey;
}

public sealed class VaultHeader
{
    /// <summary>Format 3 adds multi-slot headers (<see cref="Slots"/>) and hardware ("with a key") unlock.</summary>
    public const int CurrentFormatVersion = 3;

    /// <summary>
    /// Defaults to the current version when the JSON omits the field.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>The cipher used for data keys, independent of how a vault is unlocked.</summary>
    public required string CipherAlgorithm { get; init; }

    /// <summary>The unlock mode the vault was created with.</summary>
    public required UnlockMode Mode { get; init; }

    /// <summary>
    /// The key-wrapping slots. A vault has at least one; the data key unlocks if any slot matches.
    /// </summary>
    public required List<KeySlot> Slots { get; init; }
}

public static class VaultHeaderSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(VaultHeader header) => JsonSerializer.Serialize(header, Options);

    public static VaultHeader Deserialize(string json)
    {
        // A JSON null literal gives null, reported with the same message as other read failures.
        var header = JsonSerializer.Deserialize<VaultHeader>(json, Options)
            ?? throw new InvalidOperationException("Vault header could not be read.");

        Validate(header);
        return header;
    }

    private static void Validate(VaultHeader header)
    {
        // Accepts 1 to 32 slots; an empty list could never unlock.
        if (header.Slots is null || header.Slots.Count is > 32 or 0)
        {
            // Every failure uses one message, so the caller cannot tell which check failed.
            throw new InvalidOperationException("Vault header could not be read.");
        }

        Require(header.CipherAlgorithm == CryptoAlgorithms.Cipher_Aes256Gcm_v1);

        foreach (var slot in header.Slots)
        {
            // Type and KDF name are checked independently, so their pairing is not enforced here.
            Require(slot.Type is KeySlot.TypePassphrase or KeySlot.TypeHardwareKey or KeySlot.TypePassphraseAndHardwareKey);
            Require(slot.KdfAlgorithm is CryptoAlgorithms.Kdf_Argon2id_v1 or CryptoAlgorithms.Kdf_HardwareHkdfSha256_v1
                or CryptoAlgorithms.Kdf_Argon2idAndHardwareHkdfSha256_v1);
            Require(slot.KdfSalt is { Length: >= 8 and <= 64 });
            // 28 is the smallest valid AES-GCM blob: 12-byte nonce plus 16-byte tag.
            Require(slot.WrappedDek is { Length: >= AesGcmCipher.NonceSize + AesGcmCipher.TagSize and <= 4096 });

            // Null KDF and hardware fields pass; unwrapping skips slots whose type needs them.
            if (slot.Kdf is { } kdf)
            {
                // Upper bound is 4 GiB expressed in KiB, capping the memory a header can demand.
                Require(kdf.MemoryKiB is >= 8 and <= 4194304);
                Require(kdf.Iterations is >= 1 and <= 64);
                Require(kdf.Parallelism is >= 1 and <= 64);
            }

            if (slot.Hardware is { } hw)
            {
                Require(hw.CredentialId is { Length: > 0 and <= 1024 });
                Require(hw.HmacSalt is { Length: > 0 and <= 64 });
                Require(hw.RelyingPartyId is { Length: > 0 and <= 256 });
                // Label is read without a null check.
                Require(hw.Label.Length <= 256);
            }
        }
    }

    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException("Vault header could not be read.");
        }
    }
}
