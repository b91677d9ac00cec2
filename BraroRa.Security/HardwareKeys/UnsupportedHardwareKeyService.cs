/*
 * Reports hardware keys as unavailable and throws a HardwareKeyUnavailableException carrying the
 * given reason from both Enroll and GetSecret, so callers should check IsAvailable first.
 */
using BraroRa.Core.Vault;

namespace BraroRa.Security.HardwareKeys;

/// <summary>Where security keys cannot be used: says why, and refuses every ceremony.</summary>
public sealed class UnsupportedHardwareKeyService : IHardwareKeyService
{
    /// <summary>
    /// The reason is kept as given and becomes the message of every exception this class throws.
    /// </summary>
    public UnsupportedHardwareKeyService(string reason) => UnavailableReason = reason;

    public bool IsAvailable => false;

    public string? UnavailableReason { get; }

    public HardwareKeyEnrollment Enroll(string keyLabel, CancellationToken cancellationToken = default) =>
        throw new HardwareKeyUnavailableException(UnavailableReason!);

    public byte[] GetSecret(HardwareKeyCredential credential, CancellationToken cancellationToken = default) =>
        throw new HardwareKeyUnavailableException(UnavailableReason!);
}
