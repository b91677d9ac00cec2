/*
 * Carries the inputs for creating a vault, changing how it unlocks, and opening it. The two
 * Validate methods throw ArgumentException when the supplied factors contradict the chosen
 * UnlockMode, checking only whether each value is null, never its contents, so an empty passphrase
 * array passes.
 */
namespace BraroRa.Core.Vault;

/// <summary>A request to change how an existing vault opens.</summary>
public sealed class UnlockModeChange
{
    public required UnlockMode Target { get; init; }

    public char[]? NewPassphrase { get; init; }

    public HardwareKeyEnrollment? NewHardwareKey { get; init; }

    public bool KeepPassphraseAsBackup { get; init; }

    /// <summary>Throws <see cref="ArgumentException"/> when the requested combination makes no sense for <see cref="Target"/>.</summary>
    public void Validate()
    {
        switch (Target)
        {
            // A Passphrase target does not require NewPassphrase; null passes here.
            case UnlockMode.Passphrase:
                if (NewHardwareKey != null)
                    throw new ArgumentException("A passphrase-only vault cannot enroll a hardware key.");
                if (KeepPassphraseAsBackup)
                    throw new ArgumentException("A passphrase-only vault opens with its passphrase; there is nothing to keep it as a backup to.");
                break;
            case UnlockMode.HardwareKey:
                // For example, Target HardwareKey with NewPassphrase set and
                // KeepPassphraseAsBackup false throws; with the flag true the passphrase is
                // accepted as the backup way in.
                if (NewPassphrase != null && !KeepPassphraseAsBackup)
                    throw new ArgumentException("A key-only vault has no passphrase to set unless you keep one as a backup way in.");
                break;
            case UnlockMode.PassphraseAndHardwareKey:
                // Neither a new passphrase nor a new key is required here; only the backup flag is
                // rejected.
                if (KeepPassphraseAsBackup)
                    throw new ArgumentException("A backup passphrase would defeat two-factor unlock; enroll a backup hardware key instead.");
                break;
            default:
                // Reached by an UnlockMode value cast from an integer outside the declared
                // members.
                throw new ArgumentException($"Unknown unlock mode: {Target}.");
        }
    }
}

/// <summary>A hardware key being enrolled: its credential and the secret it yields.</summary>
public sealed class HardwareKeyEnrollment
{
    public required HardwareKeyCredential Credential { get; init; }

    public required byte[] Secret { get; init; }
}

/// <summary>What a new vault is created with.</summary>
public sealed class VaultCreateOptions
{
    public char[]? Passphrase { get; init; }

    public UnlockMode Mode { get; init; }

    public HardwareKeyEnrollment? HardwareKey { get; init; }

    public HardwareKeyEnrollment? BackupHardwareKey { get; init; }

    public char[]? BackupPassphrase { get; init; }

    /// <summary>Throws <see cref="ArgumentException"/> when the options do not fit <see cref="Mode"/>.</summary>
    public void Validate()
    {
        switch (Mode)
        {
            // BackupPassphrase is not checked in this mode, so it passes.
            case UnlockMode.Passphrase:
                if (Passphrase == null)
                    throw new ArgumentException("A passphrase is required.");
                if (HardwareKey != null)
                    throw new ArgumentException("A passphrase-only vault cannot enroll a hardware key.");
                break;
            case UnlockMode.HardwareKey:
                if (HardwareKey == null)
                    throw new ArgumentException("A hardware key is required.");
                // For key-only vaults a passphrase belongs in BackupPassphrase; only the
                // two-factor mode rejects that field.
                if (Passphrase != null)
                    throw new ArgumentException("A key-only vault takes no passphrase; use BackupPassphrase.");
                break;
            case UnlockMode.PassphraseAndHardwareKey:
                if (Passphrase == null)
                    throw new ArgumentException("A passphrase is required.");
                if (HardwareKey == null)
                    throw new ArgumentException("A hardware key is required.");
                if (BackupPassphrase != null)
                    throw new ArgumentException("A backup passphrase would defeat two-factor unlock; enroll a backup hardware key instead.");
                break;
            default:
                throw new ArgumentException($"Unknown unlock mode: {Mode}.");
        }

        // Runs only after the switch accepted Mode, so a backup key is allowed with HardwareKey
        // and PassphraseAndHardwareKey but not Passphrase.
        if (BackupHardwareKey != null && Mode == UnlockMode.Passphrase)
            throw new ArgumentException("A passphrase-only vault cannot enroll a hardware key.");
    }
}

/// <summary>The factors offered to open a vault.</summary>
public sealed class VaultFactors
{
    public char[]? Passphrase { get; init; }

    /// <summary>
    /// The hardware factor is a resolver rather than secret bytes; FromPassphrase leaves it null.
    /// </summary>
    public HardwareSecretResolver? HardwareSecret { get; init; }

    public static VaultFactors FromPassphrase(char[] passphrase) => new() { Passphrase = passphrase };
}
