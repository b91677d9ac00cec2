/*
 * Checks whether a vault path names an existing file and whether that file or its folder can be
 * written, by attempting the operations rather than reading permissions. Check probes the folder
 * before the file, so a folder block is reported even when the file is blocked too.
 */
namespace BraroRa.Core.Vault;

/// <summary>Whether a vault file can be found at its path.</summary>
public static class VaultFileReachability
{
    public static bool IsReachable(string filePath)
    {
        // A null, empty or whitespace path is unreachable without touching the disk.
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        try
        {
            return File.Exists(filePath);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Whether a vault file, or the folder holding it, can be written.</summary>
public static class VaultWriteAccess
{
    public static VaultWriteBlock Check(string filePath)
    {
        // A blank path, or one Path.GetFullPath rejects below, reports no block rather than one.
        if (string.IsNullOrWhiteSpace(filePath))
            return VaultWriteBlock.None;

        string folder;
        try
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "";
        }
        catch
        {
            return VaultWriteBlock.None;
        }

        // A folder that does not exist is not reported as blocked; the folder must be present for
        // the probe to mean anything.
        if (folder.Length > 0 && Directory.Exists(folder) && !CanAddFileTo(folder))
            return VaultWriteBlock.Folder;

        if (File.Exists(filePath) && !CanOpenForWriting(filePath))
            return VaultWriteBlock.File;

        return VaultWriteBlock.None;
    }

    private static bool CanAddFileTo(string folder)
    {
        // The random dot-prefixed name avoids existing files, and CreateNew fails rather than
        // overwrite one.
        string probePath = Path.Combine(folder, "." + Path.GetRandomFileName());
        try
        {
            // DeleteOnClose removes the probe on dispose; the Delete calls below are a second
            // attempt whose errors are ignored.
            using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            try
            {
                File.Delete(probePath);
            }
            catch
            {
            }
            return true;
        }
        catch
        {
            try
            {
                File.Delete(probePath);
            }
            catch
            {
            }
            return false;
        }
    }

    private static bool CanOpenForWriting(string filePath)
    {
        try
        {
            // FileMode.Open never creates or truncates, and the stream is closed at once.
            using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }
}
