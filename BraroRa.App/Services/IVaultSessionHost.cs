using BraroRa.Core.Vault;

namespace BraroRa.App.Services;

/// <summary>
/// Locked handlers receive this value, so they can tell which kind of lock happened.
/// </summary>
public enum LockReason
{
    Manual,
    Idle,
    DriveUnavailable
}

/// <summary>
/// Owns the open vault and its auto-lock timer. Locking fires <see cref="Locked"/>.
/// </summary>
public interface IVaultSessionHost
{
    IVaultSession? Current { get; }
    bool IsOpen { get; }

    TimeSpan IdleTimeout { get; set; }

    /// <summary>
    /// A token meant to signal that the current vault has been locked, so that
    /// long operations can stop rather than run on against a closed vault.
    /// </summary>
    CancellationToken SessionToken { get; }

    void SetSession(IVaultSession session);
    /// <summary>
    /// Without an argument, the lock is reported as Manual.
    /// </summary>
    void Lock(LockReason reason = LockReason.Manual);

    /// <summary>
    ///   Resets the inactivity timer.
    /// </summary>
    void ResetIdleTimer();

    /// <summary>
    ///   Stops the idle countdown while a long-running operation is in
    ///   progress. Each <see cref="SuspendAutoLock"/> is meant to be balanced
    ///   by a matching <see cref="ResumeAutoLock"/>.
    /// </summary>
    void SuspendAutoLock();
    /// <summary>
    /// Call once for each SuspendAutoLock made earlier.
    /// </summary>
    void ResumeAutoLock();

    /// <summary>
    ///   Claims a key so that a step runs at most once.
    ///   Returns false if the key was already claimed.
    /// </summary>
    bool ClaimOnce(string key);

    /// <summary>
    /// Undoes a claim, so the same key can be claimed again.
    /// </summary>
    void ReleaseOnce(string key);

    event Action<LockReason>? Locked;
}
