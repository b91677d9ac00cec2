namespace BraroRa.Security;

/// <summary>Stable algorithm identifiers.</summary>
public static class CryptoAlgorithms
{
    /// <summary>
    /// These strings are stored with vault data, so a value must never change; a new scheme takes a
    /// new constant.
    /// </summary>
    public const string Kdf_Argon2id_v1 = "argon2id-v1";
    public const string Cipher_Aes256Gcm_v1 = "aes-256-gcm-v1";
    /// <summary>HKDF-SHA256 derivation from a hardware key's response.</summary>
    public const string Kdf_HardwareHkdfSha256_v1 = "hardware-hkdf-sha256-v1";
    /// <summary>Argon2id folded together with a hardware key's response.</summary>
    public const string Kdf_Argon2idAndHardwareHkdfSha256_v1 = "argon2id-and-hardware-hkdf-sha256-v1";
}
