/*
 * Opens an existing vault in two phases. Select reads the chosen file's unlock requirements into
 * _requirements and sets the passphrase and security-key prompts. Unlock then builds VaultFactors
 * from them, opens the vault on a worker thread, gives the session to the host and continues
 * through the router. _requirements stays null until a readable file is chosen, which keeps Unlock
 * disabled. Failures become ErrorMessage text through Describe.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// Opens an existing vault: choose the file, learn what it needs, give the passphrase and/or the
/// key, then hand the session to the host and move on through the router.
/// </summary>
public partial class OpenVaultViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly IVaultManager _vaultManager;
    private readonly IVaultSessionHost _host;
    private readonly IHardwareKeyService _hardwareKeys;
    private readonly IVaultEntryRouter _router;
    /// <summary>
    /// Set only when ReadRequirements succeeds; UsesKey, CanUnlock and Describe all read it.
    /// </summary>
    private VaultUnlockRequirements? _requirements;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    [NotifyPropertyChangedFor(nameof(FileName))]
    private string? _filePath;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    private string _passphrase = "";

    [ObservableProperty]
    private bool _showPassphrase;

    [ObservableProperty]
    private bool _needsPassphrase;

    /// <summary>What the file asks of a security key; null when it needs none.</summary>
    [ObservableProperty]
    private string? _hardwarePrompt;

    [ObservableProperty]
    private string? _hardwareStatus;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlockCommand), nameof(ChooseFileCommand))]
    private bool _isBusy;

    public OpenVaultViewModel(INavigationService navigation, IDialogService dialogs, IVaultManager vaultManager,
        IVaultSessionHost host, IHardwareKeyService hardwareKeys, IVaultEntryRouter router)
    {
        _navigation = navigation;
        _dialogs = dialogs;
        _vaultManager = vaultManager;
        _host = host;
        _hardwareKeys = hardwareKeys;
        _router = router;
    }

    public string? FileName => FilePath is null ? null : Path.GetFileName(FilePath);

    /// <summary>A key-only vault with a backup passphrase opens with either, so the key is used only when nothing is typed.</summary>
    private bool UsesKey => _requirements is { NeedsHardwareKey: true } r
        && !(r.Mode == UnlockMode.HardwareKey && Passphrase.Length > 0);

    /// <summary>
    /// Example: a passphrase-only vault with an empty field cannot unlock; a key vault with a
    /// backup passphrase (Mode HardwareKey) can unlock with an empty field, and then UsesKey picks
    /// the key.
    /// </summary>
    private bool CanUnlock => !IsBusy && _requirements is { } r
        && (!r.NeedsPassphrase || Passphrase.Length > 0 || r.Mode == UnlockMode.HardwareKey);

    private bool CanChooseFile => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanChooseFile))]
    private async Task ChooseFileAsync()
    {
        var path = await _dialogs.PickExistingVaultPathAsync();
        if (path is null) return;
        Select(path);
    }

    /// <summary>Takes a vault file and reads what it needs to open.</summary>
    internal void Select(string path)
    {
        // Everything from the previous file is reset first, so a failed read leaves no stale
        // requirements or prompts.
        ErrorMessage = null;
        _requirements = null;
        NeedsPassphrase = false;
        HardwarePrompt = null;
        FilePath = path;
        try
        {
            var r = _vaultManager.ReadRequirements(path);
            _requirements = r;
            NeedsPassphrase = r.NeedsPassphrase;
            // No key needed gives no prompt; a key this computer cannot use gives the service's
            // reason or a fallback; otherwise the wording depends on whether a backup passphrase
            // is also accepted.
            HardwarePrompt = !r.NeedsHardwareKey ? null
                : !_hardwareKeys.IsAvailable ? _hardwareKeys.UnavailableReason ?? "This vault needs a security key, which this computer cannot use."
                : r.Mode == UnlockMode.HardwareKey && r.NeedsPassphrase
                    ? "This vault opens with your security key — or type its backup passphrase instead."
                    : "This vault needs your security key. Have it plugged in; you will be asked to touch it.";
        }
        catch (Exception e)
        {
            ErrorMessage = Describe(e);
        }
        // _requirements is a plain field that raises no change notification, so the command's
        // state is refreshed by hand.
        UnlockCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private async Task UnlockAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        // A char copy is made only when the vault takes a passphrase and one was typed; otherwise
        // none is passed.
        char[]? passphrase = NeedsPassphrase && Passphrase.Length > 0 ? Passphrase.ToCharArray() : null;
        // Read before the work starts, so the choice of factors matches what the user saw when
        // pressing Unlock.
        var useKey = UsesKey;
        try
        {
            if (useKey) HardwareStatus = "Touch your security key…";
            var factors = new VaultFactors
            {
                Passphrase = passphrase,
                HardwareSecret = useKey ? credential => _hardwareKeys.GetSecret(credential) : null,
            };
            var path = FilePath!;
            // OpenVault runs off the UI thread, since it may wait on key derivation or a key
            // touch; the path is copied to a local first.
            var session = await Task.Run(() => _vaultManager.OpenVault(path, factors));
            // The typed passphrase is cleared only after a successful open.
            Passphrase = "";
            _host.SetSession(session);
        }
        catch (Exception e)
        {
            ErrorMessage = Describe(e);
            // The return still runs the finally block, and it skips the router, so the screen
            // stays put with the error shown.
            return;
        }
        finally
        {
            if (passphrase is not null) Array.Clear(passphrase);
            HardwareStatus = null;
            IsBusy = false;
        }
        // Reached only on success, after the finally block, so IsBusy is already false when the
        // router moves on.
        _router.Continue();
    }

    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<WelcomeViewModel>();

    /// <summary>The vault's own exceptions already speak to a person; the rest are worded here.</summary>
    private string Describe(Exception e) => e switch
    {
        VaultAuthenticationException => _requirements is { NeedsHardwareKey: true, NeedsPassphrase: true }
            ? "That passphrase or security key did not open this vault."
            : _requirements is { NeedsHardwareKey: true }
                ? "That security key did not open this vault."
                : "That passphrase is not right for this vault.",
        VaultFileMissingException or VaultReadOnlyException or VaultUnreadableException
            or VaultUpgradeException or HardwareKeyUnavailableException => e.Message,
        _ => "The vault could not be opened.",
    };
}
