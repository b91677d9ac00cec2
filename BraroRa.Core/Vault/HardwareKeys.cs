namespace BraroRa.Core.Vault;

/// <summary>Asks the enrolled key for its 32-byte secret for this credential.</summary>
public delegate byte[] HardwareSecretResolver(HardwareKeyCredential credential);

/// <summary>Asks the person for the key's PIN; null when they cancel.</summary>
public delegate char[]? HardwareKeyPinPrompt(HardwareKeyPinRequest request);

/// <summary>Security keys on this platform: enrolling one and asking it for a vault's secret.</summary>
public interface IHardwareKeyService
{
    bool IsAvailable { get; }

    string? UnavailableReason { get; }

    HardwareKeyEnrollment Enroll(string keyLabel, CancellationToken cancellationToken = default);

    byte[] GetSecret(HardwareKeyCredential credential, CancellationToken cancellationToken = default);
}

/// <summary>Creates and opens vault files.</summary>
public interface IVaultManager
{
    IVaultSession CreateVault(string filePath, VaultCreateOptions options);

    /// <summary>What the file needs to open, read without any factor.</summary>
    VaultUnlockRequirements ReadRequirements(string filePath);

    IVaultSession OpenVault(string filePath, VaultFactors factors);
}
