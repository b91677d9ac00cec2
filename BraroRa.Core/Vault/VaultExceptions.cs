namespace BraroRa.Core.Vault;

/// <summary>The hardware key needed to open the vault could not be used.</summary>
public sealed class HardwareKeyUnavailableException : Exception
{
    public HardwareKeyUnavailableException(string message) : base(message)
    {
    }
}

/// <summary>The factors given did not open the vault.</summary>
public sealed class VaultAuthenticationException : Exception
{
    public VaultAuthenticationException() : base("Did not unlock.")
    {
    }
}

/// <summary>The vault file is no longer where it was.</summary>
public sealed class VaultFileMissingException : FileNotFoundException
{
    public VaultFileMissingException(string filePath)
        : base("The vault file isn't there any more. It may have been moved or renamed, or the drive holding it removed. Choose the file again.", filePath)
    {
    }
}

/// <summary>The vault, or the place it would go, cannot be written.</summary>
public sealed class VaultReadOnlyException : Exception
{
    private const string CopyItSomewhereWritable = "Copy it somewhere writable and open it from there.";

    public VaultReadOnlyException(string message) : base(message)
    {
    }

    /// <summary>Throws when an existing vault could not save what is written in it.</summary>
    public static void ThrowIfCannotOpen(string filePath)
    {
        // Folder is reported before File because Check tests the folder first, so a read-only file
        // in a read-only folder gets the folder message.
        switch (VaultWriteAccess.Check(filePath))
        {
            // The messages differ from the create path: here the vault already exists, so the
            // advice is to copy it elsewhere rather than pick a new name.
            case VaultWriteBlock.Folder:
                throw new VaultReadOnlyException(
                    "This vault is on a disk or in a folder that cannot be written to, so nothing you wrote in it could be saved. " +
                    "If the disk is mounted read-only, mount it with write access. " + CopyItSomewhereWritable);
            // VaultWriteBlock.None, and any other value, falls through without a default and
            // returns normally, meaning the vault can be written.
            case VaultWriteBlock.File:
                throw new VaultReadOnlyException(
                    "This vault file is read-only, so nothing you wrote in it could be saved. " +
                    "Give the file permission to be written to. " + CopyItSomewhereWritable);
        }
    }

    /// <summary>Throws when a new vault could not be saved at the chosen location.</summary>
    public static void ThrowIfCannotCreate(string filePath)
    {
        // A blank path, or one that cannot be resolved, yields None, so this check never rejects a
        // malformed path; that has to be caught elsewhere.
        switch (VaultWriteAccess.Check(filePath))
        {
            case VaultWriteBlock.Folder:
                throw new VaultReadOnlyException(
                    "That folder cannot be written to, so a vault created there could not save anything. " +
                    "Choose somewhere you can write to — if the disk is mounted read-only, mount it with write access first.");
            case VaultWriteBlock.File:
                throw new VaultReadOnlyException(
                    "A read-only file is already at that location, so a vault could not be saved there. Choose another name or location.");
        }
    }
}

/// <summary>The vault file exists but could not be read.</summary>
public sealed class VaultUnreadableException : Exception
{
    public VaultUnreadableException(Exception inner)
        : base("The vault file could not be read. Another program may have it open, or the disk may be failing. Close anything else using the file and try again.", inner)
    {
    }
}
