using BraroRa.Core.Vault;

namespace BraroRa.App.Services;

public interface IDialogService
{
    /// <summary>
    /// Returns a char array rather than a string, so the caller can clear the PIN after use; null
    /// when the prompt is cancelled.
    /// </summary>
    char[]? PromptForHardwareKeyPin(HardwareKeyPinRequest request);

    /// <summary>
    /// All pickers return a nullable path; callers must handle null.
    /// </summary>
    Task<string?> PickNewVaultPathAsync(string suggestedBaseName);
    Task<string?> PickExistingVaultPathAsync();

    /// <summary>A folder picker — for choosing the folder holding the model files.</summary>
    Task<string?> PickFolderAsync(string title);

    /// <summary>A save-file picker for an archive (to export to).</summary>
    Task<string?> PickArchiveSavePathAsync(string suggestedBaseName);

    /// <summary>An open-file picker for an archive (to import from).</summary>
    Task<string?> PickArchiveOpenPathAsync();

    /// <summary>A save-file picker for a backup copy of the vault (to back up to).</summary>
    Task<string?> PickBackupSavePathAsync(string suggestedBaseName);
}
