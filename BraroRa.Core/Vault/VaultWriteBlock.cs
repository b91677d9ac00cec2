namespace BraroRa.Core.Vault;

/// <summary>
/// What stops a vault file from being written to.
/// </summary>
public enum VaultWriteBlock
{
    /// <summary>Writable.</summary>
    None,
    /// <summary>The folder itself refuses the write.</summary>
    Folder,
    /// <summary>The file itself refuses the write.</summary>
    File,
}
