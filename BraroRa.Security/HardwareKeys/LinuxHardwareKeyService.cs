using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BraroRa.Core.Vault;

namespace BraroRa.Security.HardwareKeys;

/// <summary>
/// The hardware key, on Linux: a FIDO2 security key reached through libfido2, doing the same
/// ceremonies <see cref="WindowsHardwareKeyService"/> does over WebAuthn.
/// </summary>
/// <remarks>
/// Availability means libfido2 loads; a missing key is reported when a ceremony starts. Linux
/// has no dialogs of its own, so a key with a PIN is asked for it through the prompt given here.
/// </remarks>
public sealed class LinuxHardwareKeyService : IHardwareKeyService
{
    private const string RelyingPartyName = "BraroRa";

    private const int SaltSize = 32;

    /// <summary>Two minutes: a person fetching a key takes a while.</summary>
    private const int TimeoutMilliseconds = 120000;

    private readonly HardwareKeyPinPrompt? _pinPrompt;
    private readonly Lazy<string?> _unavailableReason;

    public LinuxHardwareKeyService(HardwareKeyPinPrompt? pinPrompt)
    {
        _pinPrompt = pinPrompt;
        // Lazy, so libfido2 is first loaded when availability is asked for or a ceremony starts.
        _unavailableReason = new Lazy<string?>(DetermineUnavailableReason);
    }

    public bool IsAvailable => _unavailableReason.Value is null;

    public string? UnavailableReason => _unavailableReason.Value;

    private static string? DetermineUnavailableReason()
    {
        try
        {
            Fido2Interop.EnsureInitialized();
            return null;
        }
        catch (DllNotFoundException)
        {
            return "Security keys need libfido2, which this machine does not have. "
                + "Install it (the libfido2-1 package on Debian and Ubuntu) to use this feature.";
        }
        catch (EntryPointNotFoundException)
        {
            return "The libfido2 on this machine is not one this app can use. Update it to use this feature.";
        }
    }

    private void RequireAvailable()
    {
        var reason = _unavailableReason.Value;
        if (reason is not null)
        {
            throw new HardwareKeyUnavailableException(reason);
        }
    }

    public HardwareKeyEnrollment Enroll(string keyLabel, CancellationToken cancellationToken = default)
    {
        RequireAvailable();
        cancellationToken.ThrowIfCancellationRequested();

        // Random per enrolment and stored with the credential, as on Windows.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var credential = new HardwareKeyCredential
        {
            CredentialId = RunCeremony(MakeCredential, enrolling: true, cancellationToken),
            RelyingPartyId = WindowsHardwareKeyService.RelyingPartyId,
            HmacSalt = salt,
            Label = keyLabel,
        };

        // A second ceremony reads the secret the new credential derives from its salt.
        return new HardwareKeyEnrollment
        {
            Credential = credential,
            Secret = GetSecret(credential, cancellationToken),
        };
    }

    public byte[] GetSecret(HardwareKeyCredential credential, CancellationToken cancellationToken = default)
    {
        RequireAvailable();
        cancellationToken.ThrowIfCancellationRequested();
        if (credential.HmacSalt.Length != SaltSize)
        {
            throw new ArgumentException($"A hmac-secret salt must be {SaltSize} bytes.", nameof(credential));
        }

        return RunCeremony((dev, pin) => GetAssertion(dev, pin, credential), enrolling: false, cancellationToken);
    }

    /// <summary>Creates an hmac-secret credential; returns the libfido2 code and the credential id.</summary>
    private static (int Code, byte[]? Result) MakeCredential(IntPtr dev, IntPtr pin)
    {
        var cred = Fido2Interop.fido_cred_new();
        try
        {
            // A fresh random user id per enrolment; the vault keeps the credential's id itself.
            var userId = RandomNumberGenerator.GetBytes(32);
            var code = First(
                () => Fido2Interop.fido_cred_set_type(cred, Fido2Interop.CoseEs256),
                () => Fido2Interop.fido_cred_set_clientdata_hash(cred, RandomNumberGenerator.GetBytes(32), 32),
                () => Fido2Interop.fido_cred_set_rp(cred, WindowsHardwareKeyService.RelyingPartyId, RelyingPartyName),
                () => Fido2Interop.fido_cred_set_user(cred, userId, (nuint)userId.Length, RelyingPartyName, RelyingPartyName, null!),
                () => Fido2Interop.fido_cred_set_extensions(cred, Fido2Interop.FidoExtHmacSecret),
                () => Fido2Interop.fido_dev_make_cred(dev, cred, pin));
            if (code != Fido2Interop.FidoOk)
            {
                return (code, null);
            }

            var length = (int)Fido2Interop.fido_cred_id_len(cred);
            var idPtr = Fido2Interop.fido_cred_id_ptr(cred);
            if (length == 0 || idPtr == IntPtr.Zero)
            {
                throw new HardwareKeyUnavailableException("The security key returned no credential id.");
            }

            var credentialId = new byte[length];
            Marshal.Copy(idPtr, credentialId, 0, length);
            return (code, credentialId);
        }
        finally
        {
            Fido2Interop.fido_cred_free(ref cred);
        }
    }

    /// <summary>Asks the key to HMAC the stored salt; returns the libfido2 code and the secret.</summary>
    private static (int Code, byte[]? Result) GetAssertion(IntPtr dev, IntPtr pin, HardwareKeyCredential credential)
    {
        var assert = Fido2Interop.fido_assert_new();
        try
        {
            var code = First(
                () => Fido2Interop.fido_assert_set_clientdata_hash(assert, RandomNumberGenerator.GetBytes(32), 32),
                () => Fido2Interop.fido_assert_set_rp(assert, credential.RelyingPartyId),
                () => Fido2Interop.fido_assert_allow_cred(assert, credential.CredentialId, (nuint)credential.CredentialId.Length),
                () => Fido2Interop.fido_assert_set_extensions(assert, Fido2Interop.FidoExtHmacSecret),
                () => Fido2Interop.fido_assert_set_hmac_salt(assert, credential.HmacSalt, (nuint)credential.HmacSalt.Length),
                () => Fido2Interop.fido_dev_get_assert(dev, assert, pin));
            if (code != Fido2Interop.FidoOk)
            {
                return (code, null);
            }

            var length = Fido2Interop.fido_assert_count(assert) == 0 ? 0 : (int)Fido2Interop.fido_assert_hmac_secret_len(assert, 0);
            var secretPtr = length == 0 ? IntPtr.Zero : Fido2Interop.fido_assert_hmac_secret_ptr(assert, 0);
            if (secretPtr == IntPtr.Zero)
            {
                throw new HardwareKeyUnavailableException(
                    "This security key did not return a derived secret. The key must support the "
                    + "hmac-secret extension (most FIDO2 keys do; U2F-only keys do not).");
            }

            if (length != SaltSize)
            {
                throw new HardwareKeyUnavailableException(
                    $"The security key returned a {length}-byte secret; expected {SaltSize}.");
            }

            var secret = new byte[length];
            // Copied out before fido_assert_free releases the buffer that holds it.
            Marshal.Copy(secretPtr, secret, 0, length);
            return (code, secret);
        }
        finally
        {
            Fido2Interop.fido_assert_free(ref assert);
        }
    }

    /// <summary>Runs the calls in order and stops at the first that does not return FIDO_OK.</summary>
    private static int First(params Func<int>[] calls)
    {
        foreach (var call in calls)
        {
            var code = call();
            if (code != Fido2Interop.FidoOk)
            {
                return code;
            }
        }

        return Fido2Interop.FidoOk;
    }

    /// <summary>
    /// Opens the first key found, asks for its PIN when it has one, and runs the ceremony; a
    /// wrong PIN asks again until the key accepts one, locks, or the person cancels.
    /// </summary>
    private byte[] RunCeremony(Func<IntPtr, IntPtr, (int Code, byte[]? Result)> ceremony, bool enrolling,
        CancellationToken cancellationToken)
    {
        var devlist = Fido2Interop.fido_dev_info_new(1);
        var dev = IntPtr.Zero;
        try
        {
            if (Fido2Interop.fido_dev_info_manifest(devlist, 1, out var found) != Fido2Interop.FidoOk || found == 0)
            {
                throw new HardwareKeyUnavailableException("No security key was found. Plug one in and try again.");
            }

            var info = Fido2Interop.fido_dev_info_ptr(devlist, 0);
            var product = Marshal.PtrToStringUTF8(Fido2Interop.fido_dev_info_product_string(info));
            dev = Fido2Interop.fido_dev_new();
            var code = Fido2Interop.fido_dev_open(dev, Marshal.PtrToStringUTF8(Fido2Interop.fido_dev_info_path(info))!);
            if (code != Fido2Interop.FidoOk)
            {
                throw TranslateError(code, enrolling);
            }

            Fido2Interop.fido_dev_set_timeout(dev, TimeoutMilliseconds);
            var isRetry = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pin = Fido2Interop.fido_dev_has_pin(dev)
                    ? AskPin(dev, string.IsNullOrWhiteSpace(product) ? "your security key" : product, isRetry)
                    : null;
                // libfido2 takes the PIN as zero-terminated UTF-8; every copy is zeroed after the call.
                var pinBytes = pin is null ? null : new byte[Encoding.UTF8.GetByteCount(pin) + 1];
                var pinPtr = pinBytes is null ? IntPtr.Zero : Marshal.AllocHGlobal(pinBytes.Length);
                (int Code, byte[]? Result) outcome;
                try
                {
                    if (pin is not null)
                    {
                        Encoding.UTF8.GetBytes(pin, 0, pin.Length, pinBytes!, 0);
                        Marshal.Copy(pinBytes!, 0, pinPtr, pinBytes!.Length);
                    }

                    outcome = ceremony(dev, pinPtr);
                }
                finally
                {
                    if (pin is not null)
                    {
                        Array.Clear(pin);
                        CryptographicOperations.ZeroMemory(pinBytes);
                        Marshal.Copy(pinBytes!, 0, pinPtr, pinBytes!.Length);
                        Marshal.FreeHGlobal(pinPtr);
                    }
                }

                if (outcome.Code == Fido2Interop.FidoErrPinInvalid)
                {
                    isRetry = true;
                    continue;
                }

                if (outcome.Code != Fido2Interop.FidoOk)
                {
                    throw TranslateError(outcome.Code, enrolling);
                }

                return outcome.Result!;
            }
        }
        finally
        {
            if (dev != IntPtr.Zero)
            {
                Fido2Interop.fido_dev_close(dev);
                Fido2Interop.fido_dev_free(ref dev);
            }

            Fido2Interop.fido_dev_info_free(ref devlist, 1);
        }
    }

    /// <summary>A cancelled prompt, or no prompt at all, counts as a failed authentication.</summary>
    private char[] AskPin(IntPtr dev, string product, bool isRetry)
    {
        // A key that cannot say how many tries are left gets -1, which the prompt words without a number.
        var retries = Fido2Interop.fido_dev_get_retry_count(dev, out var left) == Fido2Interop.FidoOk ? left : -1;
        return _pinPrompt?.Invoke(new HardwareKeyPinRequest(product, retries, isRetry))
            ?? throw new VaultAuthenticationException();
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw TranslateError(...)" and the compiler
    /// sees every path ending.
    /// </summary>
    private static Exception TranslateError(int code, bool enrolling) => code switch
    {
        // A key that does not hold the credential, a refused touch or a timeout: not recognised.
        Fido2Interop.FidoErrNoCredentials
            or Fido2Interop.FidoErrInvalidCredential
            or Fido2Interop.FidoErrOperationDenied
            or Fido2Interop.FidoErrNotAllowed
            or Fido2Interop.FidoErrKeepaliveCancel
            or Fido2Interop.FidoErrUserActionTimeout
            or Fido2Interop.FidoErrActionTimeout
            => new VaultAuthenticationException(),
        Fido2Interop.FidoErrKeyStoreFull
            => new HardwareKeyUnavailableException("This security key is full and cannot store another credential."),
        Fido2Interop.FidoErrPinBlocked
            => new HardwareKeyUnavailableException(
                "This security key's PIN is blocked after too many wrong tries. The key has to be reset before it can be used again."),
        Fido2Interop.FidoErrPinAuthBlocked
            => new HardwareKeyUnavailableException(
                "This security key refuses PINs after several wrong tries. Unplug it, plug it back in and try again."),
        _ => new HardwareKeyUnavailableException(
            $"The security key operation failed ({Fido2Interop.ErrorName(code)}) "
            + (enrolling ? "while enrolling the key." : "while reading the key.")),
    };
}
