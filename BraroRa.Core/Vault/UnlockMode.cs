namespace BraroRa.Core.Vault;

/// <summary>
/// What the vault currently requires to open.
/// </summary>
public enum UnlockMode
{
    /// <summary>The vault opens with the passphrase.</summary>
    Passphrase,

    /// <summary>The vault opens with a hardware key.</summary>
    HardwareKey,

    /// <summary>The vault needs both the passphrase and a hardware key.</summary>
    PassphraseAndHardwareKey,
}
