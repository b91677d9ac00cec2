using System.Text.RegularExpressions;

namespace BraroRa.App;

/// <summary>
/// The local defect record. Every fault that would otherwise end the app is appended to <c>crash.log</c> in the user
/// data folder.
///
/// The log's content is deliberately narrow: the exception type, a trimmed message, and the stack trace, which names
/// the method and file so the defect can be located. Both the message and the stack trace are scrubbed of path-like
/// text and the user's account name before they are written.
/// </summary>
internal static partial class CrashLog
{
    /// <summary>File name under the data folder, exposed so the About screen can point at it.</summary>
    public const string FileName = "crash.log";

    private const string Redacted = "<redacted>";
    private const int MaxMessageLength = 400;
    private const int MaxStackLength = 4000;

    public static void Write(Exception ex, string source)
    {
        // Absent desktop services are judged before any file work, so these faults never create or
        // touch the log.
        if (IsAbsentDesktopService(ex))
        {
            return;
        }

        try
        {
            File.AppendAllText(
                Path.Combine(PortableMode.DataDirectory, FileName),
                Format(ex, source) + Environment.NewLine);
        }
        catch
        {
            // Nowhere local left to write -- the process is already faulted.
        }
    }

    /// <summary>
    /// True when every exception involved names a D-Bus service that the desktop does not run
    /// (<c>org.freedesktop.DBus.Error.ServiceUnknown</c> or <c>org.freedesktop.DBus.Error.NameHasNoOwner</c>).
    /// A wrapper that also holds a second, unrelated fault is refused, so a genuine fault still gets through.
    /// </summary>
    public static bool IsAbsentDesktopService(Exception ex)
    {
        if (ex is null)
        {
            return false;
        }

        // Flatten before testing, so a faulted task and its wrapper are judged as one.
        IEnumerable<Exception> involved = ex is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions.AsEnumerable()
            : [ex];

        bool any = false;
        foreach (Exception item in involved)
        {
            any = true;
            if (!NamesAnAbsentService(item))
            {
                // One exception that names no absent service is enough to log the whole fault.
                return false;
            }
        }

        // An aggregate with no inner exceptions leaves any false, so an empty wrapper is logged
        // rather than skipped.
        return any;
    }

    private static bool NamesAnAbsentService(Exception item)
    {
        // Case-sensitive, because D-Bus error names are case-sensitive identifiers.
        string detail = item.GetType().FullName + ": " + item.Message;
        // The type name is included, so an error name carried only in the exception type still
        // matches.
        return detail.Contains("org.freedesktop.DBus.Error.ServiceUnknown", StringComparison.Ordinal)
            || detail.Contains("org.freedesktop.DBus.Error.NameHasNoOwner", StringComparison.Ordinal);
    }

    /// <summary>The line written for one handled exception -- time, source, type, message, stack.</summary>
    public static string Format(Exception ex, string source)
    {
        // The message uses the default length limit and the stack trace the larger one; a null
        // stack trace becomes an empty line.
        return $"[{DateTimeOffset.Now:o}] ({source}) {ex.GetType().FullName}: {Sanitize(ex.Message)}" +
               Environment.NewLine + Sanitize(ex.StackTrace, MaxStackLength) +
               Environment.NewLine;
    }

    /// <summary>
    /// An exception message carries whatever the code that made it was handed -- a file name, a path, or an exception raised
    /// around the secure store. So anything path-like and anything naming the user's own account is replaced before the
    /// line is written, and the result is trimmed to <paramref name="maxLength"/>.
    /// </summary>
    public static string Sanitize(string? text, int maxLength = MaxMessageLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Paths are replaced before the account name, so a name inside a path goes with the whole
        // path token.
        string scrubbed = PathLike().Replace(text, Redacted);

        // The account the app runs under might appear outside a path, so it is removed wherever it stands.
        string user = Environment.UserName;
        // Names of one or two characters are skipped, since replacing them everywhere would blank
        // ordinary letters across the text.
        if (!string.IsNullOrWhiteSpace(user) && user.Length > 2)
        {
            scrubbed = scrubbed.Replace(user, Redacted, StringComparison.OrdinalIgnoreCase);
        }

        if (scrubbed.Length <= maxLength)
        {
            return scrubbed;
        }

        int cut = maxLength;
        // Stepping back over a high surrogate keeps a surrogate pair from being split, so the cut
        // text is still valid UTF-16.
        if (char.IsHighSurrogate(scrubbed[cut - 1]))
        {
            cut--;
        }

        // The marker is added after the cut, so the result may run slightly past maxLength.
        return scrubbed[..cut] + "… " + Redacted;
    }

    /// <summary>
    /// A rooted path. The marker is required -- a drive colon, a UNC prefix, or a slash that opens the token -- so prose that
    /// only mentions a folder, or a stack method name, is left intact.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z]:[\\/]|\\\\|(?<=\s|^)/)[^\s""'<>|]*")]
    private static partial Regex PathLike();
}
