using System.Reflection;

namespace BraroRa.App;

/// <summary>
/// Single source of truth for the build's product name and version. The version comes from the assembly's
/// informational version with any <c>+</c> build-metadata suffix removed. When that attribute is missing, it
/// falls back to the assembly version, so an unstamped local build still shows a version on About.
/// </summary>
internal static class AppInfo
{
    public const string Name = "BraroRa";

    /// <summary>Plain-numeric build version, e.g. <c>0.4.0</c> (no <c>+hash</c> build-metadata suffix).</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>Copyright line from the build assembly's <see cref="AssemblyCopyrightAttribute"/>.</summary>
    public static string Copyright { get; } = ReadCopyright();

    /// <summary>The About/Settings version string, e.g. "Version 0.4.0".</summary>
    public static string VersionDisplay => $"Version {Version}";

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // Only the text before the first plus is kept, so "0.4.0+abc123" shows as "0.4.0"; a
            // value with no plus passes through whole.
            return plus >= 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static string ReadCopyright()
    {
        var copyright = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        return !string.IsNullOrWhiteSpace(copyright) ? copyright : "© Example Author";
    }
}
