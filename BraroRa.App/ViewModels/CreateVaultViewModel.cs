/*
 * Runs the create-vault screen. It collects a save path, an unlock mode, passphrases and optional
 * security keys, checks them through Blocker, then creates the vault and hands the new session to
 * the host. Each input property raises change notices for Blocker and ConfirmationHint and
 * re-queries CreateCommand, so the button and the message keep up with edits. CreateAsync enrolls
 * keys, copies passphrases into char arrays and creates the vault on a worker thread. It wipes
 * secrets in its finally block whether creation succeeds or fails, and only moves on to model
 * choice after a success.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Security;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

public partial class CreateVaultViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly IVaultManager _vaultManager;
    private readonly IVaultSessionHost _host;
    private readonly IHardwareKeyService _hardwareKeys;
    /// <summary>
    /// Called once after a successful create to get the model-choice screen that is navigated to.
    /// </summary>
    private readonly Func<ChooseModelViewModel> _chooseModel;

    /// <summary>The unlock modes offered on this computer. Hardware modes only appear when the
    /// host can talk to a key, so the user is never shown an option that cannot work.</summary>
    public ObservableCollection<UnlockModeChoice> Modes { get; } = new();

    /// <summary>
    /// Each input below notifies Blocker and ConfirmationHint and re-evaluates CreateCommand,
    /// because both are computed from these values; an input added without these attributes would
    /// leave the button and message stale.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private string? _filePath;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private string _passphrase = "";

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private string _confirmPassphrase = "";

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private bool _acknowledgedNoRecovery;

    /// <summary>
    /// IsBusy feeds CanCreate, so the Create button is disabled while a create is awaiting keys or
    /// the vault manager.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private bool _isBusy;

    /// <summary>
    /// ErrorMessage plays no part in CanCreate, so it needs no extra notifications.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// NeedsPassphrase, NeedsHardwareKey and CanOfferBackupPassphrase all derive from the mode, so
    /// each needs a notice when it changes.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    [NotifyPropertyChangedFor(nameof(NeedsPassphrase), nameof(NeedsHardwareKey), nameof(CanOfferBackupPassphrase))]
    private UnlockModeChoice _selectedMode;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private bool _enrollBackupKey;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    [NotifyPropertyChangedFor(nameof(BackupPassphraseWarning))]
    private bool _useBackupPassphrase;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyPropertyChangedFor(nameof(Blocker), nameof(ConfirmationHint))]
    private string _backupPassphrase = "";

    [ObservableProperty]
    private string? _hardwareStatus;

    public CreateVaultViewModel(
        INavigationService navigation,
        IDialogService dialogs,
        IVaultManager vaultManager,
        IVaultSessionHost host,
        IHardwareKeyService hardwareKeys,
        Func<ChooseModelViewModel> chooseModel)
    {
        _navigation = navigation;
        _dialogs = dialogs;
        _vaultManager = vaultManager;
        _host = host;
        _hardwareKeys = hardwareKeys;
        _chooseModel = chooseModel;

        // A chosen suggestion fills both fields with the same text, so the match check in Blocker
        // passes at once.
        Suggestion = new PassphraseSuggestion(phrase =>
        {
            Passphrase = phrase.Text;
            ConfirmPassphrase = phrase.Text;
        });

        // Passphrase is always what you reach for on a computer with no key.
        Modes.Add(new UnlockModeChoice(UnlockMode.Passphrase,
            "Passphrase only",
            "You type a passphrase to open the vault."));

        // Only offered where a key can actually be used. Hiding the option beats showing one
        // that fails to enroll the moment it is chosen.
        if (_hardwareKeys.IsAvailable)
        {
            Modes.Add(new UnlockModeChoice(UnlockMode.PassphraseAndHardwareKey,
                "Passphrase and security key",
                "Both are needed together. Someone who learns your passphrase still cannot open the vault."));
            Modes.Add(new UnlockModeChoice(UnlockMode.HardwareKey,
                "Security key only",
                "Touch your key to open the vault — nothing to type. Anyone holding the key can open it."));
        }

        // Assigning the backing field skips the generated setter, so OnSelectedModeChanged does
        // not run during construction; Modes[0] is always the passphrase choice because it is
        // added first with no condition.
        _selectedMode = Modes[0];
    }

    /// <summary>Why hardware keys are unavailable, for the notice shown when they are hidden.</summary>
    public string? HardwareKeyUnavailableReason =>
        _hardwareKeys.IsAvailable ? null : _hardwareKeys.UnavailableReason;

    public PassphraseSuggestion Suggestion { get; }

    /// <summary>
    /// Has no attribute of its own; OnFilePathChanged raises its notification.
    /// </summary>
    public string? FileName => FilePath is null ? null : Path.GetFileName(FilePath);

    public bool NeedsPassphrase =>
        SelectedMode.Mode is UnlockMode.Passphrase or UnlockMode.PassphraseAndHardwareKey;

    public bool NeedsHardwareKey =>
        SelectedMode.Mode is UnlockMode.HardwareKey or UnlockMode.PassphraseAndHardwareKey;

    /// <summary>A backup passphrase is only offered when the key would otherwise be the only way in.</summary>
    public bool CanOfferBackupPassphrase => SelectedMode.Mode == UnlockMode.HardwareKey;

    public string? BackupPassphraseWarning => UseBackupPassphrase
        ? "Anyone who learns this passphrase can open the vault without your key."
        : null;

    /// <summary>
    /// Why the vault cannot be created yet, or <c>null</c> when it can.
    /// </summary>
    public string? Blocker
    {
        get
        {
            // Checks run in a fixed order and the first failure wins, so only one message shows at
            // a time; with no path and the box unticked, the user sees "Choose where to save the
            // vault."
            if (string.IsNullOrEmpty(FilePath))
            {
                return "Choose where to save the vault.";
            }
            if (!AcknowledgedNoRecovery)
            {
                return "Tick the box to confirm there is no way to recover this vault.";
            }
            // Security-key-only mode skips both passphrase checks because no passphrase is
            // collected.
            if (NeedsPassphrase)
            {
                // Counts UTF-16 characters: seven characters are blocked, eight pass.
                if (Passphrase.Length < 8)
                {
                    return "The passphrase needs at least 8 characters.";
                }
                if (Passphrase != ConfirmPassphrase)
                {
                    return "The two passphrases are different.";
                }
            }
            // Applies in any mode, but OnSelectedModeChanged turns UseBackupPassphrase off outside
            // key-only mode, so in practice it only bites there.
            if (UseBackupPassphrase && BackupPassphrase.Length < 8)
            {
                return "The backup passphrase needs at least 8 characters.";
            }
            return null;
        }
    }

    /// <summary>
    /// Stays silent while the confirmation field is empty, so "Doesn't match" only appears once the
    /// user starts retyping.
    /// </summary>
    public string? ConfirmationHint =>
        NeedsPassphrase && ConfirmPassphrase.Length > 0 && Passphrase != ConfirmPassphrase
            ? "Doesn't match"
            : null;

    private bool CanCreate => !IsBusy && Blocker is null;

    [RelayCommand]
    private async Task ChooseLocationAsync()
    {
        ErrorMessage = null;

        // Returns null when the dialog is cancelled; the previously chosen path is then kept.
        var path = await _dialogs.PickNewVaultPathAsync("My Diary");
        if (path is not null)
        {
            FilePath = path;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        ErrorMessage = null;

        // Set before the first await so the command is disabled for the whole operation.
        IsBusy = true;
        HardwareKeyEnrollment? primary = null;
        HardwareKeyEnrollment? backup = null;
        char[]? passphraseChars = null;
        char[]? backupPassphraseChars = null;
        var created = false;

        try
        {
            // Enrolling waits for the user to insert and touch each key, so the status says
            // exactly what is expected instead of looking frozen.
            if (NeedsHardwareKey)
            {
                HardwareStatus = "Insert your security key and touch it…";
                // Enroll blocks until the key is touched, so it runs off the UI thread; the
                // default token means this screen offers no way to cancel it.
                primary = await Task.Run(() => _hardwareKeys.Enroll("Primary key", default));

                if (EnrollBackupKey)
                {
                    HardwareStatus = "Now insert your BACKUP key and touch it…";
                    // The backup key is enrolled only after the primary has succeeded; a failure
                    // in the primary skips it.
                    backup = await Task.Run(() => _hardwareKeys.Enroll("Backup key", default));
                }
            }
            // Cleared before vault creation so no touch prompt lingers while the file is written.
            HardwareStatus = null;

            // Char arrays, unlike strings, can be wiped in the finally block once the vault
            // manager is done with them.
            passphraseChars = NeedsPassphrase ? Passphrase.ToCharArray() : null;
            backupPassphraseChars = UseBackupPassphrase ? BackupPassphrase.ToCharArray() : null;

            var options = new VaultCreateOptions
            {
                Mode = SelectedMode.Mode,
                Passphrase = passphraseChars,
                HardwareKey = primary,
                BackupHardwareKey = backup,
                BackupPassphrase = backupPassphraseChars,
            };

            // Blocker has already guaranteed a non-empty path, which is why the null-forgiving
            // operator is used.
            var session = await Task.Run(() => _vaultManager.CreateVault(FilePath!, options));

            // Cleared only on success, so after a failure the user can correct and retry without
            // retyping.
            Passphrase = "";
            ConfirmPassphrase = "";
            BackupPassphrase = "";

            // Published before navigation so the rest of the app resolves its services against
            // the vault rather than against the welcome screen.
            _host.SetSession(session);
            // Navigation waits on this flag until the finally block has reset IsBusy and the
            // status.
            created = true;
        }
        catch (HardwareKeyUnavailableException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (VaultAuthenticationException)
        {
            // Native error text is never shown here: it can embed paths and local details.
            ErrorMessage = "The security key was cancelled or not recognized.";
        }
        catch (VaultReadOnlyException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (IOException)
        {
            // Every IOException is reported as an existing file, whatever its actual cause.
            ErrorMessage = "A file already exists at that location.";
        }
        catch (Exception)
        {
            // Any other failure gets a generic message and the exception details are not shown.
            ErrorMessage = "The vault could not be created.";
        }
        finally
        {
            // Root keys are secret-bearing; they have no further use once the vault exists.
            if (primary is not null)
            {
                // Runs on success and on failure, so enrolled secrets are wiped even when creation
                // throws.
                CryptographicOperations.ZeroMemory(primary.Secret);
            }
            if (backup is not null)
            {
                CryptographicOperations.ZeroMemory(backup.Secret);
            }

            if (passphraseChars is not null)
            {
                Array.Clear(passphraseChars);
            }
            if (backupPassphraseChars is not null)
            {
                Array.Clear(backupPassphraseChars);
            }

            // Reset on every path so the button and status never stay stuck after an error.
            HardwareStatus = null;
            IsBusy = false;
        }

        // On failure the user stays on this screen with ErrorMessage set.
        if (!created)
        {
            return;
        }

        // Straight from a successful setup flow into model choice — no stop at the empty
        // diary in between.
        var chooseModel = _chooseModel();
        // Tells the model-choice screen it is part of first-time setup.
        chooseModel.IsFirstRun = true;
        _navigation.NavigateTo(chooseModel);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaves without creating anything; entered values stay only in this view model.
        _navigation.NavigateTo<WelcomeViewModel>();
    }

    partial void OnFilePathChanged(string? value)
    {
        // FileName is computed from FilePath, so its notification is raised here by hand.
        OnPropertyChanged(nameof(FileName));
    }

    partial void OnPassphraseChanged(string value)
    {
        // Runs only when the passphrase changes; edits to ConfirmPassphrase alone do not rescore.
        Suggestion.Rescore(value, ConfirmPassphrase);
    }

    partial void OnSelectedModeChanged(UnlockModeChoice value)
    {
        // Leaving key-only mode turns the backup passphrase off, and OnUseBackupPassphraseChanged
        // then clears its text.
        if (!CanOfferBackupPassphrase)
        {
            UseBackupPassphrase = false;
        }
        // A backup key only makes sense when a key is enrolled, so passphrase-only mode resets it;
        // passphrase-and-key mode keeps the choice.
        if (SelectedMode.Mode == UnlockMode.Passphrase)
        {
            EnrollBackupKey = false;
        }
    }

    partial void OnUseBackupPassphraseChanged(bool value)
    {
        // Clearing the text means a half-typed backup passphrase is not kept after the option is
        // turned off and cannot come back if it is turned on again.
        if (!value)
        {
            BackupPassphrase = "";
        }
    }
}
