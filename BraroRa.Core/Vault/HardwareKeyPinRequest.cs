namespace BraroRa.Core.Vault;

/// <summary>
/// Asks the host for the device's FIDO2 <b>PIN</b> — a UI prompt, never a boundary.
///
/// <para>
/// <b>This is not the vault's passphrase.</b> It is the authenticator's own credential.
/// </para>
///
/// <para>
/// The core passes no message — the wording is host policy. <c>RetriesRemaining</c> is surfaced
/// so the user can see how many attempts are left before the key locks.
/// </para>
/// </summary>
/// <param name="KeyProduct">Product name of the key, shown in the prompt.</param>
/// <param name="RetriesRemaining">Attempts left <i>on this key</i> before it locks.</param>
/// <param name="IsRetry">True when the previous PIN was rejected.</param>
public sealed record HardwareKeyPinRequest(string KeyProduct, int RetriesRemaining, bool IsRetry);
