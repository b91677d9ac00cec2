namespace BraroRa.App;

/// <summary>
/// Where this copy of the app keeps its data. A normal install resolves to the per-user folder. A portable
/// copy keeps its files beside the executable, or in an overridden folder, so the whole thing can move as
/// one directory.
/// </summary>
internal static class PortableMode
{
    /// <summary>A marker file beside the binary that switches portable mode on without any shell support.</summary>
    private const string MarkerFileName = "BraroRa.portable";

    /// <summary>Set to <c>1</c> by the launcher scripts, which can say so without creating a file.</summary>
    private const string EnvFlag = "BRARORA_PORTABLE";

    /// <summary>
    /// Overrides where the portable data folder is, for when the executable folder cannot serve, such as a
    /// read-only location.
    /// </summary>
    private const string EnvPortableDir = "BRARORA_PORTABLE_DIR";

    /// <summary>True when data belongs beside the executable rather than in the user profile.</summary>
    public static bool IsPortable =>
        Environment.GetEnvironmentVariable(EnvFlag) == "1"
        || File.Exists(Path.Combine(AppContext.BaseDirectory, MarkerFileName));

    /// <summary>
    /// Every data store resolves through here. The per-user location is unchanged for a normal install, so an
    /// existing install keeps its identity. Portable mode falls back to the per-user location rather than
    /// refusing to start when the portable folder cannot be written.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            // IsPortable rereads the environment and marker file on each access, so a change made
            // while running takes effect on the next lookup.
            if (IsPortable)
            {
                string? portable = ResolvePortableDirectory();
                // A null here means the portable folder could not be written, so data goes to the
                // per-user folder instead of stopping startup.
                if (portable is not null)
                {
                    return portable;
                }
            }

            return PerUserDirectory();
        }
    }

    private static string PerUserDirectory()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRa");
        // Creating the folder on every access means callers can write into it straight away; it
        // does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Null when nothing writable could be reached; the caller falls back to the per-user location.</summary>
    private static string? ResolvePortableDirectory()
    {
        string? dir = Environment.GetEnvironmentVariable(EnvPortableDir);
        // An empty or whitespace override counts as unset, so the executable folder is used.
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = AppContext.BaseDirectory;
        }

        try
        {
            Directory.CreateDirectory(dir);

            // Probe by writing, because a directory that exists can still refuse a file -- a CD, a read-only mount,
            // an AppTranslocation path on macOS -- and the failure is far clearer at startup than mid-session.
            string probe = Path.Combine(dir, ".mts-write-probe");
            File.WriteAllText(probe, string.Empty);
            // The probe file is deleted at once, so a successful check leaves nothing behind in
            // the data folder.
            File.Delete(probe);
            return dir;
        }
        catch
        {
            // Any failure, whether creating, writing or deleting, counts as not writable,
            // including an override path that is invalid.
            return null;
        }
    }
}
