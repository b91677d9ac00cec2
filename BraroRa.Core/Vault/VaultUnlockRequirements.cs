namespace BraroRa.Core.Vault;

/// <summary>
/// What a host must supply to open a particular vault file — the answer to "which unlock dialog
/// do I show?" without the caller parsing the envelope itself.
/// </summary>
public readonly record struct VaultUnlockRequirements(UnlockMode Mode, bool NeedsPassphrase, bool NeedsHardwareKey);
