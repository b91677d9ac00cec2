using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Threading;
using BraroRa.Core.Vault;

namespace BraroRa.App.Services;

/// <summary>
/// Owns the current <see cref="IVaultSession"/>, an idle timer and a vault-file drive watchdog, and locks
/// the session when it is idle past <see cref="IdleTimeout"/> or when the vault file stays unreachable.
/// </summary>
/// <remarks>
/// <see cref="SuspendAutoLock"/>/<see cref="ResumeAutoLock"/> pause the idle lock only: a suspended session
/// still locks when its drive goes missing.
/// </remarks>
public sealed class VaultSessionHost : IVaultSessionHost, IDisposable
{
    /// <summary>
    /// Two consecutive failed probes are needed, so with a 4 second interval a missing drive locks
    /// after about 8 seconds.
    /// </summary>
    private const int DriveMissesBeforeLock = 2;
    private static readonly TimeSpan DriveCheckInterval = TimeSpan.FromSeconds(4);

    private readonly DispatcherTimer _idleTimer;
    private readonly Timer _driveWatchdog;
    private IVaultSession? _current;
    private CancellationTokenSource? _sessionCts;
    private int _suspendCount;
    private int _driveMisses;
    private int _checkingDrive;
    private readonly object _lockGate = new();
    private readonly HashSet<string> _onceMarkers = new(StringComparer.Ordinal);

    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(5);

    public VaultSessionHost()
    {
        _idleTimer = new DispatcherTimer { Interval = IdleTimeout };
        _idleTimer.Tick += (_, _) => Lock(LockReason.Idle);
        _driveWatchdog = new Timer(_ => CheckDrive(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public IVaultSession? Current => _current;
    public bool IsOpen => _current is not null && !_current.IsLocked;

    /// <inheritdoc />
    public CancellationToken SessionToken
    {
        get
        {
            // With no session, or a source disposed by a concurrent lock, callers get an
            // already-cancelled token so work never runs unbound to a session.
            try { return _sessionCts?.Token ?? new CancellationToken(true); }
            catch (ObjectDisposedException) { return new CancellationToken(true); }
        }
    }

    /// <inheritdoc />
    public event Action<LockReason>? Locked;

    public void SetSession(IVaultSession session)
    {
        IVaultSession? old;
        CancellationTokenSource? oldCts;
        lock (_lockGate)
        {
            old = _current;
            oldCts = _sessionCts;
            // Each session gets a fresh token source; the old one is cancelled only after the
            // swap, outside the gate.
            _sessionCts = new CancellationTokenSource();
            _suspendCount = 0;
            _driveMisses = 0;
            _onceMarkers.Clear();
            _current = session;
        }
        // The previous session is locked outside the gate so its lock work cannot block other
        // callers of the gate.
        old?.Lock();
        oldCts?.Cancel();
        oldCts?.Dispose();
        // The interval is re-read here because IdleTimeout may have changed after construction.
        _idleTimer.Interval = IdleTimeout;
        _idleTimer.Stop();
        _idleTimer.Start();
        _driveWatchdog.Change(DriveCheckInterval, DriveCheckInterval);
    }

    public bool ClaimOnce(string key)
    {
        lock (_lockGate)
        {
            // Markers only exist for an open session; they are cleared on every session change and
            // lock, so a key can be claimed again per session.
            return _current is not null && _onceMarkers.Add(key);
        }
    }

    public void ReleaseOnce(string key)
    {
        lock (_lockGate) { _onceMarkers.Remove(key); }
    }

    public void ResetIdleTimer()
    {
        // While suspended the idle timer stays stopped; only the final ResumeAutoLock restarts it.
        if (_current is null || _suspendCount > 0) return;
        _idleTimer.Stop();
        _idleTimer.Interval = IdleTimeout;
        _idleTimer.Start();
    }

    public void SuspendAutoLock()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The suspend count is only touched on the UI thread, so off-thread calls are
            // re-posted there.
            Dispatcher.UIThread.Post(SuspendAutoLock);
            return;
        }
        _suspendCount++;
        _idleTimer.Stop();
    }

    public void ResumeAutoLock()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ResumeAutoLock);
            return;
        }
        // Extra resumes are ignored so the count never goes below zero.
        if (_suspendCount > 0) _suspendCount--;
        if (_suspendCount == 0) ResetIdleTimer();
    }

    public void Lock(LockReason reason = LockReason.Manual)
    {
        IVaultSession session;
        lock (_lockGate)
        {
            // A second lock, from a racing timer or watchdog, returns here, so Locked fires once
            // per session.
            if (_current is null) return;
            session = _current;
            _current = null;
            _suspendCount = 0;
            _driveMisses = 0;
            _onceMarkers.Clear();
        }
        try { _sessionCts?.Cancel(); } catch { /* disposed by a concurrent lock - nothing left to cancel */ }
        session.Lock();
        try { _idleTimer.Stop(); } catch { /* dispatcher shutting down - the session is locked already */ }
        try { _driveWatchdog.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* timer already disposed */ }
        // A throwing Locked handler must not undo or interrupt the lock.
        try { Locked?.Invoke(reason); } catch { }
    }

    /// <summary>
    /// Runs on the watchdog's thread-pool timer. Only one check runs at a time; the session locks after
    /// <see cref="DriveMissesBeforeLock"/> consecutive failed probes.
    /// </summary>
    private void CheckDrive()
    {
        // Timer callbacks can overlap when a probe is slow; a check already running makes this
        // tick skip.
        if (Interlocked.Exchange(ref _checkingDrive, 1) == 1) return;
        try
        {
            var session = _current;
            if (session is null) return; // locked while this tick queued

            bool reachable;
            try
            {
                reachable = (ProbeOverride ?? VaultFileReachability.IsReachable)(session.FilePath);
            }
            catch
            {
                reachable = false; // a throwing probe is an unreachable verdict, not a crash
            }

            if (reachable)
            {
                // Any successful probe resets the count, so misses must be consecutive to lock.
                _driveMisses = 0;
                return;
            }
            if (++_driveMisses < DriveMissesBeforeLock) return;
            // Lock() is a no-op if the session was already closed.
            Dispatcher.UIThread.Post(() => Lock(LockReason.DriveUnavailable));
        }
        finally
        {
            Interlocked.Exchange(ref _checkingDrive, 0);
        }
    }

    /// <summary>Test seam: the drive probe, overridable because no real vault path is guaranteed reachable on a test machine.</summary>
    internal Func<string, bool>? ProbeOverride { get; set; }

    /// <summary>Test seam: run one watchdog decision synchronously. Production decides on the background timer pool.</summary>
    internal void CheckDriveOnce() => CheckDrive();

    internal int DriveMissesForTest => _driveMisses;

    public void Dispose()
    {
        try { _idleTimer.Stop(); } catch { }
        _driveWatchdog.Dispose();
        _sessionCts?.Dispose();
    }
}
