namespace BraroRa.Core.Vault;

/// <summary>
/// Everything the vault stores about one registered hardware key, so the unlock step can
/// locate the right key without asking the user to say which one it is.
/// </summary>
public sealed class HardwareKeyCredential
{
    /// <summary>
    /// The authenticator's handle for its key, sent back verbatim when asking the device to use it.
    /// </summary>
    public required byte[] CredentialId { get; init; }

    /// <summary>
    /// The relying-party ID the key was registered under, replayed verbatim at unlock.
    /// </summary>
    public required string RelyingPartyId { get; init; }

    /// <summary>
    /// The unlock salt handed to the device's HMAC extension.
    /// </summary>
    public required byte[] HmacSalt { get; init; }

    /// <summary>Human label shown in the unlock UI, e.g. "YubiKey 5C". Authored by the user.</summary>
    public string Label { get; init; } = string.Empty;
}
