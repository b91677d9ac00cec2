using BraroRa.Core.Repositories;

namespace BraroRa.Core.Vault;

/// <summary>
/// An open vault: decrypted data, resident in memory, that the application
/// reads and writes freely while it is unlocked.
/// </summary>
public interface IVaultSession : IDisposable
{
    /// <summary>The vault file on disk.</summary>
    string FilePath { get; }

    /// <summary>True once the vault has been locked.</summary>
    bool IsLocked { get; }

    /// <summary>
    /// Each repository below works on the decrypted data held in memory while the vault is open.
    /// Once Lock has run, none of them is usable, so callers that keep a reference across a lock
    /// should check IsLocked first. Reading any of this data again means opening the vault again.
    /// </summary>
    IConversationRepository Conversations { get; }
    IPersonaRepository Personas { get; }
    ISettingsRepository Settings { get; }
    /// <summary>
    /// Memories, artifacts and entities live in the same vault file as conversations, so backups
    /// and integrity checks cover them as well.
    /// </summary>
    IMemoryRepository Memories { get; }
    IArtifactRepository Artifacts { get; }
    IEntityRepository Entities { get; }

    /// <summary>
    /// What the vault currently requires to unlock. Changed through
    /// <see cref="ChangeUnlockMode"/>.
    /// </summary>
    VaultUnlockRequirements UnlockRequirements { get; }

    /// <summary>Every enrolled hardware key.</summary>
    IReadOnlyList<HardwareKeyCredential> HardwareKeys { get; }

    /// <summary>
    /// Change the passphrase after verifying <paramref name="currentPassphrase"/>.
    /// </summary>
    void ChangePassphrase(char[] currentPassphrase, char[] newPassphrase, HardwareSecretResolver? hardwareSecret = null);

    /// <summary>
    /// Enroll another hardware key.
    /// <paramref name="existingHardwareKey"/> supplies the current hardware key
    /// when the passphrase alone does not open the vault.
    /// </summary>
    void EnrollHardwareKey(HardwareKeyEnrollment enrollment, char[]? passphrase = null, HardwareSecretResolver? existingHardwareKey = null);

    /// <summary>
    /// Remove the enrolled hardware key identified by <paramref name="credentialId"/>.
    /// </summary>
    void RemoveHardwareKey(byte[] credentialId);

    /// <summary>
    /// Change the unlock mode as <paramref name="change"/> names, using the
    /// factors in <paramref name="current"/>.
    /// </summary>
    void ChangeUnlockMode(UnlockModeChange change, VaultFactors current);

    /// <summary>
    /// Check the vault's integrity and report the result without changing anything.
    /// </summary>
    VaultIntegrityReport VerifyIntegrity(CancellationToken cancellation = default);

    /// <summary>
    /// Write a backup copy of this vault to <paramref name="destinationPath"/>.
    /// </summary>
    VaultBackupResult BackUpTo(string destinationPath, bool overwrite = false, CancellationToken cancellation = default);

    /// <summary>
    /// Lock the vault. After this no repository is usable; open the vault again
    /// to read any of it.
    /// </summary>
    void Lock();
}
