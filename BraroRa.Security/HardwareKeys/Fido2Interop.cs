/*
 * Declares the libfido2 entry points and constants that the hardware-key code calls, and routes
 * their loading through a resolver registered in the static constructor. Every DllImport names
 * Library, so Resolve intercepts each binding and tries the names in Candidates in order.
 * EnsureInitialized has to run before device work so that fido_init is called once per process,
 * and ErrorName turns any returned status into text. Native objects follow a new, set, operate,
 * free pattern: handles come back as IntPtr and are released through the free functions that take
 * the handle by ref.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace BraroRa.Security.HardwareKeys;

/// <summary>
/// Minimal P/Invoke surface for libfido2. The shared library is resolved
/// through a custom import resolver that tries each candidate library name in turn.
/// </summary>
internal static class Fido2Interop
{
    private const string Library = "libfido2.so.1";

    /// <summary>
    /// Resolve tries these in order and the first that loads wins, so the versioned soname is
    /// preferred over the unversioned name.
    /// </summary>
    private static readonly string[] Candidates =
    {
        Library,
        "libfido2.so",
    };

    private const int FidoDebug = 0x01;
    /// <summary>
    /// Passed to fido_init so that libfido2 does not fall back to the legacy U2F protocol, which
    /// leaves authenticators that speak only U2F unusable.
    /// </summary>
    private const int FidoDisableU2fFallback = 0x02;

    /// <summary>
    /// Values of libfido2's fido_opt_t: Omit leaves the option out of the request so the
    /// authenticator uses its default, while False and True send it explicitly. These are used with
    /// the set_rk, set_uv and set_up calls.
    /// </summary>
    internal const int FidoOptOmit = 0;
    internal const int FidoOptFalse = 1;
    internal const int FidoOptTrue = 2;

    /// COSE algorithm identifier for ES256 (ECDSA with P-256 and SHA-256).
    internal const int CoseEs256 = -7;

    /// FIDO2 extension flags enabling hmac-secret support.
    internal const int FidoExtHmacSecret = 0x01;

    /// <summary>
    /// Positive codes are CTAP2 status bytes relayed from the authenticator, while the negative
    /// block below holds errors raised by libfido2 itself, such as transport failures.
    /// </summary>
    internal const int FidoOk = 0x00;
    internal const int FidoErrUnsupportedExtension = 0x16;
    internal const int FidoErrCredentialExcluded = 0x19;
    internal const int FidoErrInvalidCredential = 0x22;
    internal const int FidoErrUnsupportedAlgorithm = 0x26;
    internal const int FidoErrOperationDenied = 0x27;
    internal const int FidoErrKeyStoreFull = 0x28;
    internal const int FidoErrUnsupportedOption = 0x2b;
    internal const int FidoErrInvalidOption = 0x2c;
    internal const int FidoErrKeepaliveCancel = 0x2d;
    internal const int FidoErrNoCredentials = 0x2e;
    internal const int FidoErrUserActionTimeout = 0x2f;
    internal const int FidoErrNotAllowed = 0x30;
    internal const int FidoErrPinInvalid = 0x31;
    internal const int FidoErrPinBlocked = 0x32;
    internal const int FidoErrPinAuthInvalid = 0x33;
    internal const int FidoErrPinAuthBlocked = 0x34;
    internal const int FidoErrPinNotSet = 0x35;
    internal const int FidoErrPinRequired = 0x36;
    internal const int FidoErrPinPolicyViolation = 0x37;
    internal const int FidoErrActionTimeout = 0x3a;
    internal const int FidoErrUpRequired = 0x3b;
    internal const int FidoErrUvBlocked = 0x3c;
    internal const int FidoErrUvInvalid = 0x3f;

    internal const int FidoErrTx = -1;
    internal const int FidoErrRx = -2;
    internal const int FidoErrInvalidParam = -5;
    internal const int FidoErrInvalidArgument = -7;
    internal const int FidoErrUserPresenceRequired = -8;
    internal const int FidoErrInternal = -9;
    internal const int FidoErrNotFound = -10;

    /// <summary>
    /// Guards the one-time fido_init call. _initialized is read without the lock on the fast path
    /// and written through Volatile, so other threads see true only after fido_init has returned.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _initialized;

    static Fido2Interop()
    {
        // Runs before any member of this class is first used, so the resolver is in place before
        // the first P/Invoke binds. It covers every DllImport in the assembly, which is why
        // Resolve filters by name, and a second registration for the same assembly would throw
        // InvalidOperationException.
        NativeLibrary.SetDllImportResolver(typeof(Fido2Interop).Assembly, Resolve);
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero hands the request back to the runtime's default probing, so other
        // native libraries used by the assembly load as usual.
        if (!string.Equals(libraryName, Library, StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        foreach (var candidate in Candidates)
        {
            if (NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }

        // No candidate loaded, so default probing then runs for Library. If that also fails, the
        // call that triggered binding throws DllNotFoundException.
        return IntPtr.Zero;
    }

    internal static void EnsureInitialized()
    {
        // Fast path once initialised, which takes no lock.
        if (Volatile.Read(ref _initialized))
        {
            return;
        }

        lock (InitLock)
        {
            // Checked again under the lock because another thread may have finished initialisation
            // between the first check and acquiring the lock.
            if (_initialized)
            {
                return;
            }

            fido_init(FidoDisableU2fFallback);
            // Set only after fido_init returns. If the call throws, the flag stays false and the
            // next caller retries.
            Volatile.Write(ref _initialized, true);
        }
    }

    internal static string ErrorName(int code)
    {
        try
        {
            // fido_strerr returns a static string owned by libfido2, so it is copied and never
            // freed. A null pointer falls through to the numeric form.
            return Marshal.PtrToStringUTF8(fido_strerr(code)) ?? $"FIDO error {code}";
        }
        catch
        {
            // Also reached when the library or entry point cannot be loaded, so a message is still
            // produced. For example, code 0x31 with libfido2 missing gives "FIDO error 49".
            return $"FIDO error {code}";
        }
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern void fido_init(int flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_info_new(nuint n);

    /// <summary>
    /// The ref parameter lets libfido2 set the caller's handle to null after freeing. n must match
    /// the count passed to fido_dev_info_new.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void fido_dev_info_free(ref IntPtr devlist, nuint n);

    /// <summary>
    /// ilen is the capacity allocated with fido_dev_info_new, and olen receives how many devices
    /// were filled in. Only indexes below olen are valid for fido_dev_info_ptr.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_info_manifest(IntPtr devlist, nuint ilen, out nuint olen);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_info_ptr(IntPtr devlist, nuint i);

    /// <summary>
    /// The path, product and manufacturer pointers belong to the info list and must be copied into
    /// managed strings before fido_dev_info_free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_info_path(IntPtr di);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_info_product_string(IntPtr di);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_info_manufacturer_string(IntPtr di);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_dev_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void fido_dev_free(ref IntPtr dev);

    /// <summary>
    /// path is marshalled as a NUL-terminated UTF-8 string.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_open(IntPtr dev,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_close(IntPtr dev);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_cancel(IntPtr dev);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_set_timeout(IntPtr dev, int ms);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_get_retry_count(IntPtr dev, out int retries);

    /// <summary>
    /// C bool is one byte, and I1 marshals it as such. The default four-byte Win32 BOOL would read
    /// bytes the native side never set.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool fido_dev_has_pin(IntPtr dev);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool fido_dev_has_uv(IntPtr dev);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool fido_dev_is_fido2(IntPtr dev);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_cred_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void fido_cred_free(ref IntPtr cred);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_type(IntPtr cred, int cose_alg);

    /// <summary>
    /// len is passed separately and must equal hash.Length. The array is pinned only for the
    /// duration of the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_clientdata_hash(IntPtr cred, byte[] hash, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_rp(IntPtr cred,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_user(IntPtr cred, byte[] user_id, nuint user_id_len,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string display_name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string icon);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_extensions(IntPtr cred, int flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_rk(IntPtr cred, int opt);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_cred_set_uv(IntPtr cred, int opt);

    /// <summary>
    /// Pointer into the credential object, valid until fido_cred_free. Pair it with
    /// fido_cred_id_len to copy the credential ID out.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_cred_id_ptr(IntPtr cred);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern nuint fido_cred_id_len(IntPtr cred);

    /// <summary>
    /// pin is a raw pointer, so the caller can pass IntPtr.Zero when no PIN is used or supply its
    /// own NUL-terminated UTF-8 buffer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_make_cred(IntPtr dev, IntPtr cred, IntPtr pin);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_assert_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void fido_assert_free(ref IntPtr assert);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_clientdata_hash(IntPtr assert, byte[] hash, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_rp(IntPtr assert,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_allow_cred(IntPtr assert, byte[] cred_id, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_extensions(IntPtr assert, int flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_hmac_salt(IntPtr assert, byte[] salt, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_up(IntPtr assert, int opt);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_assert_set_uv(IntPtr assert, int opt);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern nuint fido_assert_count(IntPtr assert);

    /// <summary>
    /// idx must be below fido_assert_count. Together, ptr and len give the hmac-secret output,
    /// which lives inside the assertion and must be copied before fido_assert_free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_assert_hmac_secret_ptr(IntPtr assert, nuint idx);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern nuint fido_assert_hmac_secret_len(IntPtr assert, nuint idx);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int fido_dev_get_assert(IntPtr dev, IntPtr assert, IntPtr pin);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr fido_strerr(int n);
}
