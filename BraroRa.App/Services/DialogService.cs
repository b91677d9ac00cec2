using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraroRa.App.Views;
using BraroRa.Core.Vault;

namespace BraroRa.App.Services;

/// <summary>
/// File and folder pickers through the owner window's StorageProvider (on Linux that needs GTK 3),
/// and the security-key PIN prompt. Every picker returns null when dismissed or with no window yet.
/// </summary>
public sealed class DialogService : IDialogService
{
    private static readonly FilePickerFileType VaultFiles = new("BraroRa vault") { Patterns = ["*.vault"] };
    private static readonly FilePickerFileType ArchiveFiles = new("Memory archive") { Patterns = ["*.archive"] };

    private readonly Func<Window?> _owner;

    /// <param name="owner">Read at each call, as the main window appears only after the splash.</param>
    public DialogService(Func<Window?> owner) => _owner = owner;

    /// <summary>
    /// Shows the PIN window modally and waits for it; null when cancelled. Called from the worker
    /// thread that talks to the key (callers run Enroll/GetSecret off the UI thread).
    /// </summary>
    public char[]? PromptForHardwareKeyPin(HardwareKeyPinRequest request) =>
        Dispatcher.UIThread.InvokeAsync(() => ShowPinAsync(request)).GetAwaiter().GetResult();

    private async Task<char[]?> ShowPinAsync(HardwareKeyPinRequest request)
    {
        var window = new HardwareKeyPinWindow(request);
        if (_owner() is { IsVisible: true } owner)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return window.Result;
    }

    public Task<string?> PickNewVaultPathAsync(string suggestedBaseName) =>
        SaveAsync("Where to save the vault", suggestedBaseName, "vault", VaultFiles);

    public Task<string?> PickExistingVaultPathAsync() => OpenAsync("Choose a vault file", VaultFiles);

    public async Task<string?> PickFolderAsync(string title)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public Task<string?> PickArchiveSavePathAsync(string suggestedBaseName) =>
        SaveAsync("Export memories to", suggestedBaseName, "archive", ArchiveFiles);

    public Task<string?> PickArchiveOpenPathAsync() => OpenAsync("Choose a memory archive", ArchiveFiles);

    /// <summary>A backup is a copy of the vault, so it takes the vault's extension.</summary>
    public Task<string?> PickBackupSavePathAsync(string suggestedBaseName) =>
        SaveAsync("Back up the vault to", suggestedBaseName, "vault", VaultFiles);

    private async Task<string?> SaveAsync(string title, string baseName, string extension, FilePickerFileType type)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = baseName + "." + extension,
            DefaultExtension = extension,
            FileTypeChoices = [type],
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    private async Task<string?> OpenAsync(string title, FilePickerFileType type)
    {
        if (_owner()?.StorageProvider is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = [type, FilePickerFileTypes.All],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
