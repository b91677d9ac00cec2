namespace BraroRa.Core;

/// <summary>
/// How file paths compare on this machine — the rule that says whether two paths that differ only in
/// letter case are the same file. Case-insensitive where the file system is, and case-sensitive where it
/// is not, so that no two different files are ever treated as one.
///
/// Windows and macOS file systems are case-insensitive, so <c>Backup.vault</c> and <c>backup.vault</c>
/// are one file and their paths compare case-insensitively. Linux file systems are case-sensitive.
/// </summary>
public static class PathComparison
{
    /// <summary>The comparison rule for paths on this machine's own file system. Safe on every platform.</summary>
    public static StringComparison Rule => OperatingSystem.IsLinux()
        ? StringComparison.Ordinal
        : StringComparison.OrdinalIgnoreCase;

    /// <summary>Whether two paths name the same file according to this machine's file-system rule.</summary>
    public static bool Match(string a, string b) => string.Equals(a, b, Rule);
}
