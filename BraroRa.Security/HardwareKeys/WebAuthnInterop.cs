/*
 * Declares the native entry points and structs the Windows service uses for two WebAuthn
 * ceremonies. MakeCredential, with the hmac-secret extension switched on, yields a credential id.
 * GetAssertion, given a per-credential salt, yields the 32-byte derived secret. Callers fill these
 * structs with pointers to unmanaged blocks they own, read the returned struct with
 * PtrToStructure, copy out what they need, then release it with the matching Free function. The
 * structs are laid out sequentially, so field order and widths must match the native header
 * exactly.
 */
using System.Runtime.InteropServices;

namespace BraroRa.Security.HardwareKeys;

/// <summary>
/// The subset of the platform WebAuthn API (<c>webauthn.dll</c>) that
/// <see cref="WindowsHardwareKeyService"/> uses, declared after the SDK's <c>webauthn.h</c>.
/// </summary>
internal static class WebAuthnInterop
{
    private const string Dll = "webauthn.dll";

    /// <summary>
    /// Checked once, lazily, against GetApiVersionNumber; below it the service reports itself
    /// unavailable and never builds a version 6 options struct.
    /// </summary>
    internal const int MinApiVersionForHmacSecret = 6; // WEBAUTHN_API_VERSION_6

    internal const int GetAssertionOptionsVersion6 = 6; // WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_6
    internal const int MakeCredentialOptionsVersion3 = 3; // WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_3
    /// <summary>
    /// GetSecret treats an assertion whose dwVersion is below this as carrying no pHmacSecret,
    /// whatever the pointer holds.
    /// </summary>
    internal const int AssertionVersionWithHmacSecret = 3; // WEBAUTHN_ASSERTION_VERSION_3

    internal const string CredentialTypePublicKey = "public-key";
    internal const string HashAlgSha256 = "SHA-256";
    internal const string ExtensionHmacSecret = "hmac-secret";

    /// <summary>
    /// COSE algorithm ids, offered to MakeCredential in this order so ECDSA is preferred.
    /// </summary>
    internal const int CoseAlgorithmEcdsaP256WithSha256 = -7;
    internal const int CoseAlgorithmRsassaPkcs1V15WithSha256 = -257;

    /// <summary>
    /// Cross-platform attachment restricts both ceremonies to roaming security keys rather than an
    /// authenticator built into the machine.
    /// </summary>
    internal const uint AttachmentCrossPlatform = 2; // WEBAUTHN_AUTHENTICATOR_ATTACHMENT_CROSS_PLATFORM
    internal const uint UserVerificationRequired = 1; // WEBAUTHN_USER_VERIFICATION_REQUIREMENT_REQUIRED
    internal const uint AttestationNone = 1; // WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_NONE
    internal const uint LargeBlobOperationNone = 0; // WEBAUTHN_LARGE_BLOB_OPERATION_NONE

    /// <summary>Both the input and the derived output are one 32-byte block.</summary>
    internal const int HmacSecretSaltSize = 32;

    /// <summary>
    /// HRESULT values from the API. As hex literals these exceed int.MaxValue and are typed uint,
    /// so they need an unchecked cast to match the int the calls return. TranslateError maps the
    /// first three to a failed authentication and storage-full to an unusable key.
    /// </summary>
    internal const int NteNotFound = unchecked((int)0x80090011);
    internal const int NteUserCancelled = unchecked((int)0x80090036);
    internal const int ErrorCancelled = unchecked((int)0x800704C7);
    internal const int NteTokenKeysetStorageFull = unchecked((int)0x80090023);

    /// <summary>
    /// The only call made when probing availability; a missing DLL or export surfaces here as
    /// DllNotFoundException or EntryPointNotFoundException, which the service catches.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WebAuthNGetApiVersionNumber")]
    internal static extern int GetApiVersionNumber();

    /// <summary>
    /// Returns an HRESULT, zero on success; only then does credentialAttestation point to an
    /// API-owned CredentialAttestation, which must be released with FreeCredentialAttestation after
    /// the credential id is copied out.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WebAuthNAuthenticatorMakeCredential", CharSet = CharSet.Unicode)]
    internal static extern int MakeCredential(
        nint hWnd,
        ref RpEntityInformation rp,
        ref UserEntityInformation user,
        ref CoseCredentialParameters coseCredentialParameters,
        ref ClientData clientData,
        ref MakeCredentialOptions options,
        out nint credentialAttestation);

    /// <summary>
    /// rpId must be the same string the credential was made with; the service passes the one stored
    /// at enrolment. The returned assertion owns the memory pHmacSecret points into, so the secret
    /// is copied before FreeAssertion.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WebAuthNAuthenticatorGetAssertion", CharSet = CharSet.Unicode)]
    internal static extern int GetAssertion(
        nint hWnd,
        [MarshalAs(UnmanagedType.LPWStr)] string rpId,
        ref ClientData clientData,
        ref GetAssertionOptions options,
        out nint assertion);

    [DllImport(Dll, EntryPoint = "WebAuthNFreeCredentialAttestation")]
    internal static extern void FreeCredentialAttestation(nint credentialAttestation);

    [DllImport(Dll, EntryPoint = "WebAuthNFreeAssertion")]
    internal static extern void FreeAssertion(nint assertion);

    /// <summary>
    /// The returned string is static and owned by the API, so the pointer is read by the caller
    /// and never freed; callers guard against failure.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WebAuthNGetErrorName", CharSet = CharSet.Unicode)]
    internal static extern nint GetErrorName(int hr);

    /// <summary>
    /// Only read back from native memory; pHmacSecret sits last, so every field before it must keep
    /// the native order and width for its offset to be right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Assertion
    {
        public uint dwVersion;
        public uint cbAuthenticatorData;
        public nint pbAuthenticatorData;
        public uint cbSignature;
        public nint pbSignature;
        public Credential Credential;
        public uint cbUserId;
        public nint pbUserId;
        public Extensions Extensions;
        public uint cbCredLargeBlob;
        public nint pbCredLargeBlob;
        public uint dwCredLargeBlobStatus;
        public nint pHmacSecret; // WEBAUTHN_HMAC_SECRET_SALT*
    }

    /// <summary>
    /// pbClientDataJSON points to cbClientDataJSON bytes of UTF-8 JSON; pwszHashAlgId names the
    /// hash applied to them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ClientData
    {
        public uint dwVersion;
        public uint cbClientDataJSON;
        public nint pbClientDataJSON;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszHashAlgId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CoseCredentialParameter
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszCredentialType;
        public int lAlg;
    }

    /// <summary>
    /// A count plus a pointer to that many CoseCredentialParameter structs laid out back to back;
    /// Credentials and Extensions follow the same pattern.
    /// </summary>
    internal struct CoseCredentialParameters
    {
        public uint cCredentialParameters;
        public nint pCredentialParameters; // WEBAUTHN_COSE_CREDENTIAL_PARAMETER*
    }

    /// <summary>WEBAUTHN_CRED_WITH_HMAC_SECRET_SALT: one credential the salt list applies to.</summary>
    internal struct CredWithHmacSecretSalt
    {
        /// <summary>
        /// The service sets this id to the same bytes as the single entry in CredentialList, so the
        /// salt applies to that credential.
        /// </summary>
        public uint cbCredID;
        public nint pbCredID;
        public nint pHmacSecretSalt; // WEBAUTHN_HMAC_SECRET_SALT*
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Credential
    {
        public uint dwVersion;
        public uint cbId;
        public nint pbId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszCredentialType;
    }

    /// <summary>
    /// Only cbCredentialId and pbCredentialId are read, but the fields ahead of them fix their
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CredentialAttestation
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszFormatType;
        public uint cbAuthenticatorData;
        public nint pbAuthenticatorData;
        public uint cbAttestation;
        public nint pbAttestation;
        public uint dwAttestationDecodeType;
        public nint pvAttestationDecode;
        public uint cbAttestationObject;
        public nint pbAttestationObject;
        public uint cbCredentialId;
        public nint pbCredentialId;
        public Extensions Extensions;
        public uint dwUsedTransport;
    }

    internal struct Credentials
    {
        public uint cCredentials;
        public nint pCredentials; // WEBAUTHN_CREDENTIAL*
    }

    /// <summary>
    /// pvExtension points to cbExtension bytes; for hmac-secret at creation the service passes a
    /// 4-byte integer set to 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Extension
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszExtensionIdentifier;
        public uint cbExtension;
        public nint pvExtension;
    }

    internal struct Extensions
    {
        public uint cExtensions;
        public nint pExtensions; // WEBAUTHN_EXTENSION*
    }

    /// <summary>WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS, version 6.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct GetAssertionOptions
    {
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public uint dwAuthenticatorAttachment;
        public uint dwUserVerificationRequirement;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszU2fAppId;
        public nint pbU2fAppId;
        public nint pCancellationId;
        public nint pAllowCredentialList;
        public uint dwCredLargeBlobOperation;
        public uint cbCredLargeBlob;
        public nint pbCredLargeBlob;
        public nint pHmacSecretSaltValues; // WEBAUTHN_HMAC_SECRET_SALT_VALUES*
        /// <summary>
        /// A Win32 BOOL held as int; zero means false.
        /// </summary>
        public int bBrowserInPrivateMode;
    }

    /// <summary>
    /// WEBAUTHN_HMAC_SECRET_SALT: the salt(s) to evaluate, and — on return, inside
    /// <see cref="Assertion"/> — the secret the authenticator derived from them.
    /// </summary>
    internal struct HmacSecretSalt
    {
        /// <summary>
        /// Each length pairs with the pointer after it. Only the first salt is used here: 32 bytes
        /// go in, and on return 32 derived bytes come back, which GetSecret checks before copying.
        /// </summary>
        public uint cbFirst;
        public nint pbFirst;
        public uint cbSecond;
        public nint pbSecond;
    }

    /// <summary>WEBAUTHN_HMAC_SECRET_SALT_VALUES: a global salt and/or per-credential salts.</summary>
    internal struct HmacSecretSaltValues
    {
        /// <summary>
        /// The service leaves the global salt null and supplies a one-entry per-credential list.
        /// </summary>
        public nint pGlobalHmacSalt; // WEBAUTHN_HMAC_SECRET_SALT*
        public uint cCredWithHmacSecretSaltList;
        public nint pCredWithHmacSecretSaltList;
    }

    /// <summary>WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS, version 3.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MakeCredentialOptions
    {
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public uint dwAuthenticatorAttachment;
        /// <summary>
        /// Zero requests a credential that need not be discoverable on the key, so it is reached
        /// later through the credential id the vault keeps.
        /// </summary>
        public int bRequireResidentKey;
        public uint dwUserVerificationRequirement;
        public uint dwAttestationConveyancePreference;
        public uint dwFlags;
        public nint pCancellationId;
        public nint pExcludeCredentialList;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct RpEntityInformation
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct UserEntityInformation
    {
        /// <summary>
        /// The service fills pbId with 32 fresh random bytes per enrolment and uses the app name
        /// for both name fields.
        /// </summary>
        public uint dwVersion;
        public uint cbId;
        public nint pbId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszIcon;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszDisplayName;
    }
}
