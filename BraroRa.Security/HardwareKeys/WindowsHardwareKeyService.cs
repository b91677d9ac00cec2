using System.Runtime.InteropServices;
using BraroRa.Core.Vault;

namespace BraroRa.Security.HardwareKeys;

/// <summary>
/// The hardware key, on Windows: a FIDO2 security key reached through the platform's own
/// WebAuthn API (<c>webauthn.dll</c>).
/// </summary>
/// <remarks>
/// <para>
/// The WebAuthn <c>hmac-secret</c> extension asks the key to HMAC a salt with a secret that
/// never leaves it. The salt is chosen at enrolment and kept with the credential; the result
/// is the 32-byte secret handed back to the vault.
/// </para>
/// <para>
/// Availability is decided at run time: on a machine without the API, or with a version of it
/// older than the one carrying hmac-secret salts, the service reports itself unavailable.
/// </para>
/// <para>
/// The calls block while the person touches the key, and Windows shows its own dialogs for
/// that (a PIN included, when the key has one). Native memory handed to or received from the
/// API is freed on the way out.
/// </para>
/// </remarks>
public sealed class WindowsHardwareKeyService : IHardwareKeyService
{
    /// <summary>
    /// The relying-party id the credentials are scoped to. The authenticator only checks it
    /// against an RP id hash computed from the same string.
    /// </summary>
    public const string RelyingPartyId = "brarora.local";

    private const string RelyingPartyName = "BraroRa";

    /// <summary>Two minutes: a person fetching a key takes a while.</summary>
    private const uint TimeoutMilliseconds = 120000;

    /// <summary>
    /// Read on every ceremony, so a window created after this service still parents the Windows
    /// dialog.
    /// </summary>
    private readonly Func<nint> _parentWindow;
    private readonly Lazy<string?> _unavailableReason;

    /// <param name="parentWindow">
    /// A window handle, consulted on each ceremony rather than captured at construction.
    /// Returning zero parents the dialog to the desktop.
    /// </param>
    public WindowsHardwareKeyService(Func<nint>? parentWindow = null)
    {
        _parentWindow = parentWindow ?? (() => nint.Zero);
        // Lazy, so the native library is first probed when availability is asked for or a ceremony
        // starts; the answer is then cached for this instance's lifetime.
        _unavailableReason = new Lazy<string?>(DetermineUnavailableReason);
    }

    public bool IsAvailable => _unavailableReason.Value is null;

    public string? UnavailableReason => _unavailableReason.Value;

    private static string? DetermineUnavailableReason()
    {
        // Checked before any P/Invoke, so on other platforms webauthn.dll is never loaded.
        if (!OperatingSystem.IsWindows())
        {
            return
                "This build talks to security keys through the Windows WebAuthn API, which "
                + "this machine does not have.";
        }

        // Versions older than the one carrying hmac-secret salts cannot return a secret,
        // so that is reported here rather than per ceremony.
        int api;
        try
        {
            // A missing DLL or export surfaces only here, as a load-time exception, and is turned
            // into a reason string instead of escaping.
            api = WebAuthnInterop.GetApiVersionNumber();
        }
        catch (DllNotFoundException)
        {
            return
                "This version of Windows does not provide the security-key API (webauthn.dll).";
        }
        catch (EntryPointNotFoundException)
        {
            return
                "This version of Windows does not provide the security-key API (webauthn.dll).";
        }

        // Below this version the assertion options cannot carry hmac-secret salts, so no secret
        // could be read.
        if (api < WebAuthnInterop.MinApiVersionForHmacSecret)
        {
            return
                $"Windows security-key API version {api} cannot derive a key from a security key; "
                + $"version {WebAuthnInterop.MinApiVersionForHmacSecret} or later is required. "
                + "Update Windows to use this feature.";
        }

        return null;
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
        // Checked before the salt is drawn and before any dialog is shown.
        cancellationToken.ThrowIfCancellationRequested();

        // The salt is random per enrolment and must be stored with the credential: the same
        // credential with a different salt yields a different secret.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(
            WebAuthnInterop.HmacSecretSaltSize);
        // Enrolment needs two touches: this ceremony creates the credential, and GetSecret below
        // reads the secret.
        var credentialId = MakeCredential(cancellationToken);

        var credential = new HardwareKeyCredential
        {
            CredentialId = credentialId,
            RelyingPartyId = RelyingPartyId,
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

    private byte[] MakeCredential(CancellationToken cancellationToken)
    {
        // Every block allocated here must outlive the native call and is freed in the finally
        // block, on success or failure alike.
        var arena = new NativeArena();
        var credentialHandle = nint.Zero;
        try
        {
            var rp = new WebAuthnInterop.RpEntityInformation
            {
                dwVersion = 1,
                pwszId = RelyingPartyId,
                pwszName = RelyingPartyName,
                pwszIcon = null,
            };

            // A fresh random user id per enrolment; the vault keeps the credential's id itself.
            var userId = arena.Bytes(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            var user = new WebAuthnInterop.UserEntityInformation
            {
                dwVersion = 1,
                cbId = 32,
                pbId = userId,
                pwszName = RelyingPartyName,
                pwszIcon = null,
                pwszDisplayName = RelyingPartyName,
            };

            // ECDSA P-256 with SHA-256 first, falling back to RS256.
            var parameters = new[]
            {
                // ECDSA with SHA-256, COSE's -7.
                new WebAuthnInterop.CoseCredentialParameter
                {
                    dwVersion = 1,
                    pwszCredentialType = WebAuthnInterop.CredentialTypePublicKey,
                    lAlg = WebAuthnInterop.CoseAlgorithmEcdsaP256WithSha256,
                },
                // RSASSA-PKCS1-v1_5 with SHA-256, COSE's -257.
                new WebAuthnInterop.CoseCredentialParameter
                {
                    dwVersion = 1,
                    pwszCredentialType = WebAuthnInterop.CredentialTypePublicKey,
                    lAlg = WebAuthnInterop.CoseAlgorithmRsassaPkcs1V15WithSha256,
                },
            };
            var coseCredentialParameters = new WebAuthnInterop.CoseCredentialParameters
            {
                cCredentialParameters = (uint)parameters.Length,
                pCredentialParameters = arena.Array(parameters),
            };

            var clientData = BuildClientData(arena, "webauthn.create");
            // The extension payload is a 4-byte value of 1, the boolean that turns hmac-secret on
            // for the new credential; cbExtension must match its size.
            var hmacSecretOn = arena.Int32(1);
            var extension = new WebAuthnInterop.Extension
            {
                pwszExtensionIdentifier = WebAuthnInterop.ExtensionHmacSecret,
                cbExtension = 4,
                pvExtension = hmacSecretOn,
            };

            // No exclude list, so enrolling the same key twice makes a second, independent
            // credential.
            var options = new WebAuthnInterop.MakeCredentialOptions
            {
                dwVersion = WebAuthnInterop.MakeCredentialOptionsVersion3,
                dwTimeoutMilliseconds = TimeoutMilliseconds,
                CredentialList = new WebAuthnInterop.Credentials(),
                Extensions = new WebAuthnInterop.Extensions
                {
                    cExtensions = 1,
                    pExtensions = arena.Array(new[] { extension }),
                },
                dwAuthenticatorAttachment = WebAuthnInterop.AttachmentCrossPlatform,
                bRequireResidentKey = 0,
                dwUserVerificationRequirement = WebAuthnInterop.UserVerificationRequired,
                dwAttestationConveyancePreference = WebAuthnInterop.AttestationNone,
                dwFlags = 0,
                pCancellationId = nint.Zero,
                pExcludeCredentialList = nint.Zero,
            };

            // Last cancellation check; once the native call starts it blocks until the person acts
            // or the timeout ends.
            cancellationToken.ThrowIfCancellationRequested();
            var hr = WebAuthnInterop.MakeCredential(
                _parentWindow(),
                ref rp,
                ref user,
                ref coseCredentialParameters,
                ref clientData,
                ref options,
                out credentialHandle);
            if (hr != 0)
            {
                throw TranslateError(hr, enrolling: true);
            }

            // A zero handle despite a success code is treated as a failure, so nothing is
            // dereferenced.
            if (credentialHandle == nint.Zero)
            {
                throw new HardwareKeyUnavailableException("The security key returned no credential.");
            }

            // Only the credential id is copied out; attestation and authenticator data are
            // dropped, since attestation was requested as none.
            var attestation = Marshal.PtrToStructure<WebAuthnInterop.CredentialAttestation>(credentialHandle);
            if (attestation.cbCredentialId == 0 || attestation.pbCredentialId == nint.Zero)
            {
                throw new HardwareKeyUnavailableException("The security key returned no credential id.");
            }

            var credentialId = new byte[attestation.cbCredentialId];
            // Copied into managed memory before the finally block frees the native attestation
            // that owns these bytes.
            Marshal.Copy(attestation.pbCredentialId, credentialId, 0, credentialId.Length);
            return credentialId;
        }
        finally
        {
            if (credentialHandle != nint.Zero)
            {
                WebAuthnInterop.FreeCredentialAttestation(credentialHandle);
            }

            arena.Dispose();
        }
    }

    public byte[] GetSecret(HardwareKeyCredential credential, CancellationToken cancellationToken = default)
    {
        RequireAvailable();
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before any dialog appears: a stored salt of the wrong length fails at once
        // instead of after a touch.
        if (credential.HmacSalt.Length != WebAuthnInterop.HmacSecretSaltSize)
        {
            throw new ArgumentException(
                $"A hmac-secret salt must be {WebAuthnInterop.HmacSecretSaltSize} bytes.",
                nameof(credential));
        }

        var arena = new NativeArena();
        var assertionHandle = nint.Zero;
        try
        {
            var clientData = BuildClientData(arena, "webauthn.get");

            var idPtr = arena.Bytes(credential.CredentialId);
            var allowed = new WebAuthnInterop.Credential
            {
                dwVersion = 1,
                cbId = (uint)credential.CredentialId.Length,
                pbId = idPtr,
                pwszCredentialType = WebAuthnInterop.CredentialTypePublicKey,
            };

            // The salt goes in as the first salt; no second salt is asked for.
            var saltPtr = arena.Bytes(credential.HmacSalt);
            var secretSalt = new WebAuthnInterop.HmacSecretSalt
            {
                cbFirst = (uint)credential.HmacSalt.Length,
                pbFirst = saltPtr,
                cbSecond = 0,
                pbSecond = nint.Zero,
            };
            // The id is copied into native memory again here rather than reusing idPtr; both
            // blocks belong to the same arena.
            var credWithSalt = new WebAuthnInterop.CredWithHmacSecretSalt
            {
                cbCredID = (uint)credential.CredentialId.Length,
                pbCredID = arena.Bytes(credential.CredentialId),
                pHmacSecretSalt = arena.Array(new[] { secretSalt }),
            };
            var hmacSecretSaltValues = new WebAuthnInterop.HmacSecretSaltValues
            {
                pGlobalHmacSalt = nint.Zero,
                cCredWithHmacSecretSaltList = 1,
                pCredWithHmacSecretSaltList = arena.Array(new[] { credWithSalt }),
            };

            // Extensions stays empty: with this options version the salts travel through
            // pHmacSecretSaltValues, not the generic extension list.
            var options = new WebAuthnInterop.GetAssertionOptions
            {
                // Version 6 is what carries the hmac-secret salts.
                dwVersion = WebAuthnInterop.GetAssertionOptionsVersion6,
                dwTimeoutMilliseconds = TimeoutMilliseconds,
                CredentialList = new WebAuthnInterop.Credentials
                {
                    cCredentials = 1,
                    pCredentials = arena.Array(new[] { allowed }),
                },
                Extensions = new WebAuthnInterop.Extensions(),
                dwAuthenticatorAttachment = WebAuthnInterop.AttachmentCrossPlatform,
                dwUserVerificationRequirement = WebAuthnInterop.UserVerificationRequired,
                dwFlags = 0,
                pwszU2fAppId = null,
                pbU2fAppId = nint.Zero,
                pCancellationId = nint.Zero,
                pAllowCredentialList = nint.Zero,
                dwCredLargeBlobOperation = WebAuthnInterop.LargeBlobOperationNone,
                cbCredLargeBlob = 0,
                pbCredLargeBlob = nint.Zero,
                pHmacSecretSaltValues = arena.Array(new[] { hmacSecretSaltValues }),
                bBrowserInPrivateMode = 0,
            };

            cancellationToken.ThrowIfCancellationRequested();
            var hr = WebAuthnInterop.GetAssertion(
                _parentWindow(),
                credential.RelyingPartyId,
                ref clientData,
                ref options,
                out assertionHandle);
            if (hr != 0)
            {
                throw TranslateError(hr, enrolling: false);
            }

            // A zero handle with a success code counts as a failed authentication, not as an
            // unusable key.
            if (assertionHandle == nint.Zero)
            {
                throw new VaultAuthenticationException();
            }

            var assertion = Marshal.PtrToStructure<WebAuthnInterop.Assertion>(assertionHandle);
            // Older assertion layouts end before pHmacSecret, so the version is checked before
            // that field is trusted.
            if (assertion.dwVersion < WebAuthnInterop.AssertionVersionWithHmacSecret
                || assertion.pHmacSecret == nint.Zero)
            {
                throw new HardwareKeyUnavailableException(
                    "This security key did not return a derived secret. The key must support the "
                    + "hmac-secret extension (most FIDO2 keys do; U2F-only keys do not).");
            }

            var derived = Marshal.PtrToStructure<WebAuthnInterop.HmacSecretSalt>(assertion.pHmacSecret);
            // Only the first output is read, matching the single salt sent; any length other than
            // 32 is rejected.
            if (derived.cbFirst != WebAuthnInterop.HmacSecretSaltSize || derived.pbFirst == nint.Zero)
            {
                throw new HardwareKeyUnavailableException(
                    $"The security key returned a {derived.cbFirst}-byte secret; expected "
                    + $"{WebAuthnInterop.HmacSecretSaltSize}.");
            }

            var secret = new byte[derived.cbFirst];
            // Copied out before FreeAssertion releases the native buffer that holds the secret.
            Marshal.Copy(derived.pbFirst, secret, 0, secret.Length);
            return secret;
        }
        finally
        {
            if (assertionHandle != nint.Zero)
            {
                WebAuthnInterop.FreeAssertion(assertionHandle);
            }

            arena.Dispose();
        }
    }

    /// <summary>
    /// The challenge is random and never checked afterwards; the JSON only has to be well formed
    /// for the platform to hash it.
    /// </summary>
    private static WebAuthnInterop.ClientData BuildClientData(NativeArena arena, string type)
    {
        // Written by hand so the member names are exactly the ones WebAuthn defines.
        var json = System.Text.Encoding.UTF8.GetBytes(
            $"{{\"type\":\"{type}\",\"challenge\":\"{Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))}\",\"origin\":\"https://{RelyingPartyId}\"}}");

        return new WebAuthnInterop.ClientData
        {
            dwVersion = 1,
            cbClientDataJSON = (uint)json.Length,
            pbClientDataJSON = arena.Bytes(json),
            pwszHashAlgId = WebAuthnInterop.HashAlgSha256,
        };
    }

    /// <summary>
    /// Base64 to base64url: padding trimmed, '+' to '-', '/' to '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Returns rather than throws, so callers write "throw TranslateError(...)" and the compiler
    /// sees every path ending.
    /// </summary>
    private static Exception TranslateError(int hr, bool enrolling)
    {
        // "Not found" and the cancellations count as a failed authentication; a full key and
        // everything else are reported as the key being unusable.
        return hr switch
        {
            WebAuthnInterop.NteNotFound
                or WebAuthnInterop.NteUserCancelled
                or WebAuthnInterop.ErrorCancelled
                => new VaultAuthenticationException(),
            WebAuthnInterop.NteTokenKeysetStorageFull
                => new HardwareKeyUnavailableException(
                    "This security key is full and cannot store another credential."),
            _ => new HardwareKeyUnavailableException(
                $"The security key operation failed ({SafeErrorName(hr)}, 0x{hr:X8}) "
                + (enrolling
                    ? "while enrolling the key."
                    : "while reading the key.")),
        };
    }

    private static string SafeErrorName(int hr)
    {
        // The name is only for the message; a failure looking it up must not replace the original
        // error.
        try
        {
            return Marshal.PtrToStringUni(WebAuthnInterop.GetErrorName(hr)) ?? "unknown error";
        }
        catch
        {
            return "unknown error";
        }
    }

    /// <summary>
    /// Unmanaged blocks the native calls read. Everything allocated here is freed when the
    /// ceremony is done with it, successful or not.
    /// </summary>
    private sealed class NativeArena : IDisposable
    {
        private readonly List<nint> _blocks = [];
        private readonly List<Action> _structures = [];

        public nint Bytes(byte[] value)
        {
            // AllocHGlobal memory is uninitialised, so each block is filled right after
            // allocation.
            var ptr = Marshal.AllocHGlobal(value.Length);
            // Recorded before it is filled, so the block is still freed if the copy throws.
            _blocks.Add(ptr);
            Marshal.Copy(value, 0, ptr, value.Length);
            return ptr;
        }

        /// <summary>
        /// Writes one 32-bit integer.
        /// </summary>
        public nint Int32(int value)
        {
            var ptr = Marshal.AllocHGlobal(4);
            _blocks.Add(ptr);
            Marshal.WriteInt32(ptr, value);
            return ptr;
        }

        public nint Array<T>(T[] items)
            where T : struct
        {
            // SizeOf gives the marshalled size, which for string fields is a pointer rather than
            // the managed layout.
            var size = Marshal.SizeOf<T>();
            var ptr = Marshal.AllocHGlobal(size * items.Length);
            _blocks.Add(ptr);
            for (var i = 0; i < items.Length; i++)
            {
                // fDeleteOld is false because the block is fresh; the native strings this marshals
                // for string fields are freed by Dispose, before the block itself.
                var at = ptr + (i * size);
                Marshal.StructureToPtr(items[i], at, false);
                _structures.Add(() => Marshal.DestroyStructure<T>(at));
            }

            return ptr;
        }

        public void Dispose()
        {
            foreach (var destroy in _structures)
            {
                destroy();
            }

            _structures.Clear();
            foreach (var ptr in _blocks)
            {
                Marshal.FreeHGlobal(ptr);
            }

            // Cleared so a second Dispose frees nothing twice.
            _blocks.Clear();
        }
    }
}
