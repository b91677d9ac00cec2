using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using BraroRa.Core.Vault;

namespace BraroRa.Security;

/// <summary>
/// Master-key setup and recovery. One random 256-bit data key (DEK) encrypts data; it is wrapped in one
/// slot per way of unlocking.
///
/// Slots (format v3): a passphrase slot derives a key from the passphrase with Argon2id; a hardware-key
/// slot derives one from a per-vault secret that a hardware key returns, combined with HKDF. A vault may
/// carry up to 32 slots so it can hold a passphrase, more than one hardware key (a backup), or a
/// combined passphrase + hardware-key slot.
/// </summary>
public static class VaultCryptography
{
    private const int SaltSize = 16;

    /// <summary>
    /// Distinct info strings keep hardware-only and combined KEKs apart even for the same secret
    /// and salt.
    /// </summary>
    private static readonly byte[] HardwareInfo = Encoding.UTF8.GetBytes("mts-hardware-kek-v1");

    private static readonly byte[] CombinedInfo = Encoding.UTF8.GetBytes("mts-passphrase-hardware-kek-v1");

    /// <summary>Length of the random per-vault secret a hardware key contributes.</summary>
    public const int HardwareSecretSize = 32;

    /// <summary>
    /// Creates a vault that unlocks with a passphrase, recording the given unlock mode.
    /// </summary>
    public static (VaultHeader header, SecureKey dek) CreatePassphraseVault(char[] passphrase, UnlockMode mode)
    {
        // On success the caller owns the returned key and must dispose it.
        var dek = SecureKey.Random(AesGcmCipher.KeySize);
        try
        {
            var slot = CreatePassphraseSlot(passphrase, dek.Bytes, Argon2Parameters.Default);
            var header = new VaultHeader
            {
                FormatVersion = VaultHeader.CurrentFormatVersion,
                CipherAlgorithm = CryptoAlgorithms.Cipher_Aes256Gcm_v1,
                Mode = mode,
                Slots = new List<KeySlot> { slot },
            };
            return (header, dek);
        }
        catch
        {
            // The key is wiped if slot creation fails, since the caller never receives it.
            dek.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates a new vault: a random data key wrapped in the slot(s) the unlock mode calls for — a
    /// passphrase slot, a hardware-key slot, or both for <see cref="UnlockMode.PassphraseAndHardwareKey"/>.
    /// An optional backup enrollment (of the same kind) can be added so the vault survives losing the
    /// primary. The returned <see cref="SecureKey"/> is the unlocked data key. Key material never reaches
    /// the header.
    /// </summary>
    public static (VaultHeader header, SecureKey dek) CreateVault(VaultCreateOptions options)
    {
        // Runs first so the null-forgiving reads of passphrase and hardware key below rely on it.
        options.Validate();

        var dek = SecureKey.Random(AesGcmCipher.KeySize);
        try
        {
            var slots = new List<KeySlot>();

            switch (options.Mode)
            {
                case UnlockMode.Passphrase:
                    slots.Add(CreatePassphraseSlot(options.Passphrase!, dek.Bytes, Argon2Parameters.Default));
                    break;
                case UnlockMode.HardwareKey:
                    slots.Add(CreateHardwareKeySlot(options.HardwareKey!, dek.Bytes));
                    break;
                case UnlockMode.PassphraseAndHardwareKey:
                    slots.Add(CreateCombinedSlot(options.Passphrase!, options.HardwareKey!, dek.Bytes, Argon2Parameters.Default));
                    break;
            }

            // A backup hardware key follows the primary's kind: combined mode reuses the primary
            // passphrase with the backup device.
            if (options.BackupHardwareKey is { } backup)
            {
                slots.Add(options.Mode == UnlockMode.PassphraseAndHardwareKey
                    ? CreateCombinedSlot(options.Passphrase!, backup, dek.Bytes, Argon2Parameters.Default)
                    : CreateHardwareKeySlot(backup, dek.Bytes));
            }

            // A backup passphrase always gets a passphrase-only slot, whatever the mode.
            if (options.BackupPassphrase is { } backupPassphrase)
            {
                slots.Add(CreatePassphraseSlot(backupPassphrase, dek.Bytes, Argon2Parameters.Default));
            }

            var header = new VaultHeader
            {
                FormatVersion = VaultHeader.CurrentFormatVersion,
                CipherAlgorithm = CryptoAlgorithms.Cipher_Aes256Gcm_v1,
                Mode = options.Mode,
                Slots = slots,
            };
            return (header, dek);
        }
        catch
        {
            dek.Dispose();
            throw;
        }
    }

    /// <summary>Builds a passphrase slot wrapping <paramref name="dek"/> with a fresh salt.</summary>
    public static KeySlot CreatePassphraseSlot(char[] passphrase, ReadOnlySpan<byte> dek, Argon2Parameters kdf)
    {
        // Each slot gets its own salt, so two slots with the same passphrase still derive
        // different KEKs.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var kek = DeriveKek(passphrase, salt, kdf);

        return new KeySlot
        {
            Type = KeySlot.TypePassphrase,
            KdfAlgorithm = CryptoAlgorithms.Kdf_Argon2id_v1,
            KdfSalt = salt,
            Kdf = kdf,
            WrappedDek = AesGcmCipher.Encrypt(kek.Bytes, dek),
        };
    }

    /// <summary>
    /// Builds a hardware-key slot wrapping <paramref name="dek"/>. The KEK is derived via HKDF from the
    /// enrollment's device secret alone, so unlocking needs no passphrase.
    /// </summary>
    public static KeySlot CreateHardwareKeySlot(HardwareKeyEnrollment enrollment, ReadOnlySpan<byte> dek)
    {
        // Rejects any secret not exactly 32 bytes before deriving, matching the length check at
        // unlock.
        RequireHardwareSecret(enrollment.Secret);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var kek = DeriveHardwareKek(enrollment.Secret, salt);

        return new KeySlot
        {
            Type = KeySlot.TypeHardwareKey,
            KdfAlgorithm = CryptoAlgorithms.Kdf_HardwareHkdfSha256_v1,
            KdfSalt = salt,
            Kdf = null,
            Hardware = enrollment.Credential,
            WrappedDek = AesGcmCipher.Encrypt(kek.Bytes, dek),
        };
    }

    /// <summary>
    /// Builds a combined slot: its KEK is derived from both the passphrase (Argon2id) and the device secret
    /// (HKDF), so both are required — a stolen passphrase alone, or a stolen hardware key alone, cannot
    /// unwrap it.
    /// </summary>
    public static KeySlot CreateCombinedSlot(char[] passphrase, HardwareKeyEnrollment enrollment, ReadOnlySpan<byte> dek, Argon2Parameters kdf)
    {
        RequireHardwareSecret(enrollment.Secret);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var kek = DeriveCombinedKek(passphrase, enrollment.Secret, salt, kdf);

        return new KeySlot
        {
            Type = KeySlot.TypePassphraseAndHardwareKey,
            KdfAlgorithm = CryptoAlgorithms.Kdf_Argon2idAndHardwareHkdfSha256_v1,
            KdfSalt = salt,
            Kdf = kdf,
            Hardware = enrollment.Credential,
            WrappedDek = AesGcmCipher.Encrypt(kek.Bytes, dek),
        };
    }

    /// <summary>
    /// Derives the KEK for <paramref name="header"/> from <paramref name="passphrase"/> and unwraps the data
    /// key. Used for header-compatible passphrase files; throws
    /// <see cref="VaultAuthenticationException"/> when no slot yields a key, which almost always means a
    /// wrong passphrase.
    /// </summary>
    public static SecureKey UnwrapDek(VaultHeader header, char[] passphrase)
    {
        return UnwrapDek(header, VaultFactors.FromPassphrase(passphrase));
    }

    /// <summary>
    /// Tries each compatible slot until one unwraps the data key; AES-GCM authentication tells a matching
    /// slot from a wrong factor. Passphrase slots require <see cref="VaultFactors.Passphrase"/>; hardware-key
    /// slots require <see cref="VaultFactors.HardwareSecret"/>. Throws
    /// <see cref="VaultAuthenticationException"/> when no slot matches.
    /// </summary>
    public static SecureKey UnwrapDek(VaultHeader header, VaultFactors factors)
        => TryUnwrapDek(header, factors)
           ?? throw new VaultAuthenticationException();

    /// <summary>
    /// Like <see cref="UnwrapDek(VaultHeader, VaultFactors)"/> but returns null when no slot yields the
    /// data key.
    /// </summary>
    public static SecureKey? TryUnwrapDek(VaultHeader header, VaultFactors factors)
    {
        // Slots are tried in header order; the first that authenticates wins.
        foreach (var slot in header.Slots)
        {
            // Slots of unknown type are skipped rather than failing the unlock.
            if (!slot.UsesPassphrase && !slot.UsesHardwareKey)
            {
                continue;
            }

            if (slot.UsesPassphrase && factors.Passphrase is null)
            {
                continue; // needs a passphrase but none was offered
            }

            if (slot.UsesHardwareKey && factors.HardwareSecret is null)
            {
                continue; // this vault carries a hardware-key slot and we have no responder
            }

            // These guards make the null-forgiving reads in TryDeriveKek hold.
            if (slot.UsesHardwareKey && slot.Hardware is null)
            {
                continue; // hardware marked but no credential
            }

            if (slot.UsesPassphrase && slot.Kdf is null)
            {
                continue; // passphrase-bearing slot but no KDF parameters
            }

            // Argon2id runs for every passphrase-bearing slot tried, so many such slots slow a
            // failed unlock.
            using var kek = TryDeriveKek(slot, factors);
            if (kek is null)
            {
                continue;
            }

            byte[]? dekBytes = null;
            try
            {
                dekBytes = AesGcmCipher.Decrypt(kek.Bytes, slot.WrappedDek);
                // The result is copied into pinned memory, and the heap copy is wiped in finally
                // on every path.
                return SecureKey.CopyFrom(dekBytes);
            }
            catch (CryptographicException)
            {
                // Wrong factor for this slot; try the next one.
                continue;
            }
            finally
            {
                if (dekBytes is not null)
                {
                    CryptographicOperations.ZeroMemory(dekBytes);
                }
            }
        }

        // Null covers both no compatible slot and every compatible slot failing.
        return null;
    }

    /// <summary>
    /// Derives the KEK for a slot from the supplied factors: a passphrase slot uses Argon2id over the
    /// passphrase, a hardware-key slot uses HKDF over the device secret, and a combined slot mixes both.
    /// Returns null when a needed factor is missing or incompatible.
    /// </summary>
    private static SecureKey? TryDeriveKek(KeySlot slot, VaultFactors factors)
    {
        if (!slot.UsesHardwareKey)
        {
            // Reached only for passphrase slots, whose passphrase and KDF were checked by the
            // caller.
            return DeriveKek(factors.Passphrase!, slot.KdfSalt, slot.Kdf!);
        }

        byte[]? deviceSecret = null;
        try
        {
            // The responder is called once per hardware slot, with that slot's credential.
            deviceSecret = factors.HardwareSecret!(slot.Hardware!);
            // A missing or wrong-length response counts as this slot not matching instead of an
            // error.
            if (deviceSecret is null || deviceSecret.Length != HardwareSecretSize)
            {
                return null;
            }

            return slot.Type switch
            {
                KeySlot.TypeHardwareKey => DeriveHardwareKek(deviceSecret, slot.KdfSalt),
                _ => DeriveCombinedKek(factors.Passphrase!, deviceSecret, slot.KdfSalt, slot.Kdf!),
            };
        }
        catch (VaultAuthenticationException)
        {
            return null;
        }
        finally
        {
            if (deviceSecret is not null)
            {
                CryptographicOperations.ZeroMemory(deviceSecret);
            }
        }
    }

    private static SecureKey DeriveKek(char[] passphrase, byte[] salt, Argon2Parameters p)
    {
        // The passphrase is encoded as UTF-8; its byte copy is wiped in finally even if derivation
        // throws.
        var passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        byte[]? kekBytes = null;
        try
        {
            using var kdf = new Argon2id(passphraseBytes)
            {
                Salt = salt,
                DegreeOfParallelism = p.Parallelism,
                Iterations = p.Iterations,
                MemorySize = p.MemoryKiB,
            };
            kekBytes = kdf.GetBytes(AesGcmCipher.KeySize);
            return SecureKey.CopyFrom(kekBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passphraseBytes);
            if (kekBytes is not null)
            {
                CryptographicOperations.ZeroMemory(kekBytes);
            }
        }
    }

    /// <summary>KEK for a hardware-key slot: HKDF(device secret, salt, info=hardware).</summary>
    private static SecureKey DeriveHardwareKek(ReadOnlySpan<byte> hardwareSecret, byte[] salt)
    {
        var kek = new byte[AesGcmCipher.KeySize];
        try
        {
            HKDF.DeriveKey(HashAlgorithmName.SHA256, hardwareSecret, kek, salt, HardwareInfo);
            return SecureKey.CopyFrom(kek);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>
    /// KEK for a combined slot: HKDF over (passphrase-derived Argon2id key || device secret), with its own
    /// info string so it never equals a hardware-only KEK for the same secret.
    /// </summary>
    private static SecureKey DeriveCombinedKek(char[] passphrase, ReadOnlySpan<byte> hardwareSecret, byte[] salt, Argon2Parameters p)
    {
        // The same salt feeds both Argon2id and HKDF here.
        using var passphraseKek = DeriveKek(passphrase, salt, p);

        // Input is the 32-byte passphrase KEK followed by the 32-byte device secret, 64 bytes in
        // all.
        var inputKeyMaterial = new byte[passphraseKek.Length + hardwareSecret.Length];
        var kek = new byte[AesGcmCipher.KeySize];
        try
        {
            passphraseKek.Bytes.CopyTo(inputKeyMaterial);
            hardwareSecret.CopyTo(inputKeyMaterial.AsSpan(passphraseKek.Length));

            HKDF.DeriveKey(HashAlgorithmName.SHA256, inputKeyMaterial, kek, salt, CombinedInfo);
            return SecureKey.CopyFrom(kek);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(inputKeyMaterial);
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    private static void RequireHardwareSecret(byte[] secret)
    {
        if (secret.Length != HardwareSecretSize)
        {
            throw new ArgumentException($"A hardware key secret must be {HardwareSecretSize} bytes, got {secret.Length}.", nameof(secret));
        }
    }
}
