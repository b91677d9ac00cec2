/*
 * Backs the settings screen for the vault that is currently open. It covers the idle lock, the
 * passphrase, the unlock mode and enrolled security keys, plus the inference engine, per-model
 * profiles, memory options, backups and integrity checks. Most property change hooks write
 * straight into the unlocked session's settings through UpdateSettings. The _loading and
 * _loadingProfile flags stop those writes while the constructor, a backend rollback or
 * PopulateProfileEditor fill fields. Vault-changing commands re-check for an unlocked session,
 * raise a busy flag that disables related commands, and do the work inside Task.Run. They wipe
 * passphrase char arrays and new key secrets in finally, and engine state changes are posted to
 * the UI thread until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Security;
using BraroRa.Core.Settings;
using BraroRa.Core.Text;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDisposable
{
    private readonly INavigationService _navigation;
    /// <summary>
    /// Source of the current session, its cancellation token, the idle timer and auto-lock
    /// suspension; most members act only when _host.Current is an unlocked session.
    /// </summary>
    private readonly IVaultSessionHost _host;
    private readonly IInferenceRouter _engine;
    private readonly IDialogService _dialog;
    private readonly IHardwareKeyService _hardwareKeys;
    private readonly IMemoryService _memory;
    private readonly IModelSetupService _models;
    /// <summary>
    /// True while the constructor or the backend rollback assigns properties. UpdateSettings and
    /// PersistProfile skip writing, and OnSelectedBackendChanged starts no switch, so loaded values
    /// are not saved back or acted on.
    /// </summary>
    private bool _loading;

    // ---- Security ----
    [ObservableProperty] private string? _message;
    /// <summary>
    /// Changing this runs OnIdleMinutesChanged, which applies the timeout to the host and stores
    /// it.
    /// </summary>
    [ObservableProperty] private int _idleMinutes;

    public string VersionDisplay => AppInfo.VersionDisplay;
    public string Copyright => AppInfo.Copyright;

    /// <summary>
    /// Each of the three passphrase fields re-queries ChangePassphraseCommand, so CanChange is
    /// re-evaluated as the user types.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangePassphraseCommand))]
    private string _currentPassphrase = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangePassphraseCommand))]
    private string _newPassphrase = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangePassphraseCommand))]
    private string _confirmNewPassphrase = "";

    /// <summary>
    /// Rescores against the new text and whatever the confirmation holds now; editing only the
    /// confirmation does not call this hook.
    /// </summary>
    partial void OnNewPassphraseChanged(string value) => ChangeSuggestion.Rescore(value, ConfirmNewPassphrase);

    partial void OnIdleMinutesChanged(int value)
    {
        // Values below one become one, so 0 or -5 gives a one-minute timeout. The field itself
        // keeps what was entered; only the applied and saved value is floored.
        var minutes = Math.Max(1, value);
        _host.IdleTimeout = TimeSpan.FromMinutes(minutes);
        // Restarts the timer so the new length counts from now rather than from the last activity.
        _host.ResetIdleTimer();
        UpdateSettings(s => s with { IdleTimeoutMinutes = minutes });
    }

    // ---- Engine & model ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GgufBackendActive))]
    private InferenceBackendDescriptor? _selectedBackend;

    /// <summary>
    /// True while SwitchBackendAsync runs; OnSelectedBackendChanged checks it so a selection made
    /// during a switch starts no second one.
    /// </summary>
    [ObservableProperty] private bool _backendSwitching;

    public ObservableCollection<InferenceBackendDescriptor> Backends { get; } = new();
    public bool GgufBackendActive => SelectedBackend?.Kind == BackendKind.Gguf;
    /// <summary>
    /// Read once by the view; Backends is filled in the constructor and not changed afterwards
    /// here.
    /// </summary>
    public bool CanChooseBackend => Backends.Count > 1;

    /// <summary>
    /// Changing the model re-queries LoadModelCommand and refreshes the fit hint.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoadModelCommand))]
    [NotifyPropertyChangedFor(nameof(SelectedModelFit))]
    private ModelOption? _selectedModel;

    /// <summary>
    /// Assigned in the constructor from the saved settings, so it is never null once construction
    /// ends.
    /// </summary>
    [ObservableProperty] private string _modelFolder = null!;
    [ObservableProperty] private string _modelState = "No model loaded";
    [ObservableProperty] private string _hardwareSummary = "";

    /// <summary>
    /// Toggling automatic GPU layers also shows or hides the manual layer count.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ManualGpuVisible))]
    private bool _autoGpu;
    [ObservableProperty] private int _manualGpuLayers;
    [ObservableProperty] private int _contextSize;
    [ObservableProperty] private float _temperature;
    [ObservableProperty] private float _topP;
    [ObservableProperty] private int _maxTokens;
    [ObservableProperty] private PromptTemplateFormat _selectedTemplate;
    [ObservableProperty] private Persona? _defaultPersona;
    /// <summary>
    /// Set by RefreshModels from the listing; HasExcludedModels follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExcludedModels))]
    private string _excludedModelNote = "";
    /// <summary>
    /// True while PopulateProfileEditor copies a saved profile into the editor, so each setter's
    /// PersistProfile call returns instead of saving a half-filled profile.
    /// </summary>
    private bool _loadingProfile;

    public ObservableCollection<ModelOption> Models { get; } = new();
    public ObservableCollection<Persona> Personas { get; } = new();

    /// <summary>
    /// Every PromptTemplateFormat value, for the template picker.
    /// </summary>
    public Array TemplateFormats { get; } = Enum.GetValues(typeof(PromptTemplateFormat));

    /// <summary>
    /// A read-out of how the loaded model is divided between the graphics card and the computer's own memory.
    /// </summary>
    public ModelSplitMeter Split { get; } = new();

    /// <summary>How well the selected model fits this machine, in a sentence.</summary>
    public string SelectedModelFit => SelectedModel?.Fit.Hint ?? "";

    /// <summary>True if <see cref="ExcludedModelNote"/> has anything in it to show.</summary>
    public bool HasExcludedModels => !string.IsNullOrEmpty(ExcludedModelNote);

    /// <summary>
    /// True when the user has chosen a number of layers rather than leaving that to the automatic choice.
    /// Shown only then, so the knob is there when wanted and out of the way when it isn't.
    /// </summary>
    public bool ManualGpuVisible => !AutoGpu;

    /// <summary>
    /// Encodes the GPU choice as PopulateProfileEditor decodes it. Automatic becomes -1, and a
    /// manual count is floored at 0: AutoGpu false with ManualGpuLayers -3 saves 0, and with 24
    /// saves 24.
    /// </summary>
    private int EffectiveGpuSetting => AutoGpu ? -1 : Math.Max(0, ManualGpuLayers);

    partial void OnSelectedBackendChanged(InferenceBackendDescriptor? value)
    {
        // Re-selecting the already active backend is ignored, which is also what keeps the
        // rollback below from starting another switch.
        if (_loading || BackendSwitching || value == null || value.Id == _engine.ActiveBackendId) return;
        // Not awaited; SwitchBackendAsync catches its own exceptions and reports them through
        // Message.
        _ = SwitchBackendAsync(value);
    }

    private async Task SwitchBackendAsync(InferenceBackendDescriptor backend)
    {
        BackendSwitching = true;
        try
        {
            // Runs before anything is saved, so a backend that fails to start is never recorded as
            // active.
            await _engine.SelectBackendAsync(backend.Id, _host.SessionToken);
            UpdateSettings(s => s with { ActiveBackendId = backend.Id });
            HardwareSummary = _engine.DescribeHardware();
            // The model list is rebuilt and the saved active model re-selected; setting
            // SelectedModel runs OnSelectedModelChanged, which reloads that model's profile and
            // the split meter.
            RefreshModels();
            SelectedModel = Models.FirstOrDefault(m => m.Model.FileName == CurrentSettings().ActiveModelFileName);
            // Shows the engine state straight away instead of waiting for the next StateChanged
            // event.
            UpdateModelState(_engine.State);
        }
        catch (Exception e)
        {
            Message = "Couldn't switch engine: " + e.Message;
            // Puts the selection back to the backend still active, with _loading set so the change
            // hook neither switches again nor saves.
            _loading = true;
            try
            {
                SelectedBackend = Backends.FirstOrDefault(b => b.Id == _engine.ActiveBackendId);
            }
            finally
            {
                _loading = false;
            }
        }
        finally
        {
            // Cleared in finally so a failed switch does not leave backend selection blocked.
            BackendSwitching = false;
        }
    }

    partial void OnSelectedModelChanged(ModelOption? value)
    {
        // A null selection leaves the editor's values as they were; PopulateProfileEditor returns
        // at once.
        PopulateProfileEditor(value, CurrentSettings());
        // Refresh is given the new model's fit along with the values just loaded, whereas the knob
        // hooks below call Update with the knobs only.
        Split.Refresh(value?.Fit, ContextSize, AutoGpu, ManualGpuLayers);
    }

    partial void OnAutoGpuChanged(bool value)
    {
        // The meter updates even while a profile is being loaded; only the save is held back by
        // _loadingProfile.
        UpdateSplit();
        PersistProfile();
    }

    partial void OnManualGpuLayersChanged(int value)
    {
        UpdateSplit();
        PersistProfile();
    }

    partial void OnContextSizeChanged(int value)
    {
        // A larger context changes how the model divides between GPU and system memory, so the
        // meter is updated before saving.
        UpdateSplit();
        PersistProfile();
    }

    /// <summary>
    /// The remaining profile fields have no effect on the split and are just saved.
    /// </summary>
    partial void OnTemperatureChanged(float value) => PersistProfile();
    partial void OnTopPChanged(float value) => PersistProfile();
    partial void OnMaxTokensChanged(int value) => PersistProfile();
    partial void OnSelectedTemplateChanged(PromptTemplateFormat value) => PersistProfile();
    partial void OnDefaultPersonaChanged(Persona? value) => PersistProfile();

    // ---- Automatic memory ----
    [ObservableProperty] private bool _promptForPersona;
    [ObservableProperty] private bool _autoRememberFacts;
    [ObservableProperty] private bool _recallAcrossConversations;

    /// <summary>
    /// These three memory options are saved the moment they change, and are not tied to any model.
    /// </summary>
    partial void OnPromptForPersonaChanged(bool value) =>
        UpdateSettings(s => s with { PromptForPersonaOnNewConversation = value });

    partial void OnAutoRememberFactsChanged(bool value) =>
        UpdateSettings(s => s with { AutoRememberFacts = value });

    partial void OnRecallAcrossConversationsChanged(bool value) =>
        UpdateSettings(s => s with { RecallAcrossConversations = value });

    /// <summary>
    /// Describes what semantic memory can do with the current engine state; set by
    /// UpdateModelState.
    /// </summary>
    [ObservableProperty]
    private string _memoryStatus = "";

    /// <summary>
    /// Flipping this re-queries RebuildSearchIndexCommand, so the button is disabled while a
    /// rebuild runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RebuildSearchIndexCommand))]
    private bool _isRebuildingIndex;

    [ObservableProperty]
    private string _rebuildStatus = "";

    // ---- Keys & access ----
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EnrollHardwareKeyCommand),
        nameof(RemoveHardwareKeyCommand), nameof(ChangePassphraseCommand),
        nameof(ChangeUnlockModeCommand))]
    private bool _isHardwareBusy;

    /// <summary>
    /// Mirror of the unlocked session's enrolled credentials, refilled by RefreshHardwareKeys; its
    /// Count feeds the summary, effect and blocker text.
    /// </summary>
    public ObservableCollection<HardwareKeyCredential> HardwareKeys { get; } = new();

    /// <summary>
    /// Both a selection and the acknowledgement box must be set before a key can be removed.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveHardwareKeyCommand))]
    private HardwareKeyCredential? _selectedHardwareKey;
    [ObservableProperty] private string? _hardwareStatus;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveHardwareKeyCommand))]
    private bool _acknowledgedKeyRemoval;

    /// <summary>
    /// Picking a target updates every sentence describing the change and re-queries the command.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeEffect),
        nameof(UnlockChangeBlocker), nameof(UnlockChangeWantsPassphrase),
        nameof(UnlockChangeOffersBackupPassphrase))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private UnlockModeOption? _selectedUnlockTarget;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeEffect),
        nameof(UnlockChangeBlocker), nameof(UnlockChangeWantsPassphrase))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private bool _keepPassphraseAsBackup;
    /// <summary>
    /// The acknowledgement box is the last check in UnlockChangeBlocker.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeBlocker))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private bool _acknowledgedUnlockChange;
    /// <summary>
    /// Each suggestion helper writes a generated phrase into both its new and confirmation fields;
    /// the callbacks are set up in the constructor.
    /// </summary>
    public PassphraseSuggestion ChangeSuggestion { get; }
    public PassphraseSuggestion UnlockChangeSuggestion { get; }
    /// <summary>
    /// False while locked, and false for a passphrase-only vault, where there are no keys to
    /// manage.
    /// </summary>
    public bool CanManageHardwareKeys => _host.Current is { IsLocked: false } session
        && session.UnlockRequirements.Mode != UnlockMode.Passphrase;

    public bool HasPassphrase => _host.Current is { IsLocked: false } session
        && session.UnlockRequirements.NeedsPassphrase;

    /// <summary>
    /// True only with no passphrase and exactly one key: a key-only vault with one key gives true,
    /// and with two keys or a backup passphrase gives false.
    /// </summary>
    public bool HardwareKeyIsOnlyWayIn => _host.Current is { IsLocked: false } session
        && !session.UnlockRequirements.NeedsPassphrase && HardwareKeys.Count == 1;

    /// <summary>
    /// Rebuilds HardwareKeys from the session, leaving it empty while locked or closed.
    /// </summary>
    private void RefreshHardwareKeys()
    {
        HardwareKeys.Clear();
        if (_host.Current is { IsLocked: false } session)
            foreach (var credential in session.HardwareKeys)
                HardwareKeys.Add(credential);
        // These computed properties read the session and HardwareKeys without notifications of
        // their own, so each refresh raises them by hand.
        OnPropertyChanged(nameof(CanManageHardwareKeys));
        OnPropertyChanged(nameof(HasPassphrase));
        OnPropertyChanged(nameof(HardwareKeyIsOnlyWayIn));
        OnPropertyChanged(nameof(CurrentUnlockSummary));
        OnPropertyChanged(nameof(UnlockChangeEffect));
        OnPropertyChanged(nameof(UnlockChangeBlocker));
        // CanChangeUnlockMode reads UnlockChangeBlocker, which just changed, so the command is
        // re-queried too.
        ChangeUnlockModeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The ways of opening this vault, named for what they mean rather than for the
    /// <see cref="UnlockMode"/> values behind them.
    /// </summary>
    public IReadOnlyList<UnlockModeOption> UnlockTargets { get; } =
    [
        new(UnlockMode.Passphrase, "A passphrase on its own"),
        new(UnlockMode.HardwareKey, "A security key on its own"),
        new(UnlockMode.PassphraseAndHardwareKey, "A passphrase and a security key together"),
    ];

    /// <summary>
    /// Each unlock-change passphrase field updates the blocker sentence and, through it, the
    /// command.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeBlocker))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private string _unlockChangeCurrentPassphrase = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeBlocker))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private string _unlockChangeNewPassphrase = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnlockChangeBlocker))]
    [NotifyCanExecuteChangedFor(nameof(ChangeUnlockModeCommand))]
    private string _unlockChangeConfirmPassphrase = "";

    /// <summary>
    /// Same as OnNewPassphraseChanged, for the unlock-change fields.
    /// </summary>
    partial void OnUnlockChangeNewPassphraseChanged(string value) =>
        UnlockChangeSuggestion.Rescore(value, UnlockChangeConfirmPassphrase);

    /// <summary>
    /// Stores the services, builds both suggestion helpers, then loads every setting with _loading
    /// set. Several backing fields are assigned directly so their change hooks do not run at all.
    /// The engine event is subscribed last, after the current state has been shown.
    /// </summary>
    public SettingsViewModel(INavigationService navigation, IVaultSessionHost host, IInferenceRouter engine,
        IDialogService dialog, IHardwareKeyService hardwareKeys, IMemoryService memory, IModelSetupService models)
    {
        _navigation = navigation;
        _host = host;
        _engine = engine;
        _dialog = dialog;
        _hardwareKeys = hardwareKeys;
        _memory = memory;
        _models = models;
        // Setting NewPassphrase here runs OnNewPassphraseChanged, so a suggested phrase is scored
        // like a typed one.
        ChangeSuggestion = new PassphraseSuggestion(phrase =>
        {
            NewPassphrase = phrase.Text;
            ConfirmNewPassphrase = phrase.Text;
        });
        UnlockChangeSuggestion = new PassphraseSuggestion(phrase =>
        {
            UnlockChangeNewPassphrase = phrase.Text;
            UnlockChangeConfirmPassphrase = phrase.Text;
        });
        RefreshHardwareKeys();

        _loading = true;
        var s = CurrentSettings();
        // Taken from the host's live timeout, floored to whole minutes with a minimum of one. For
        // example, 90 seconds gives 1 and 30 seconds gives 0, which becomes 1.
        _idleMinutes = Math.Max(1, (int)host.IdleTimeout.TotalMinutes);
        // RefreshModels below lists this folder, so it must be set first.
        _modelFolder = s.ModelFolder;
        _promptForPersona = s.PromptForPersonaOnNewConversation;
        _autoRememberFacts = s.AutoRememberFacts;
        _recallAcrossConversations = s.RecallAcrossConversations;
        _hardwareSummary = _engine.DescribeHardware();

        foreach (var backend in _engine.Backends) Backends.Add(backend);
        // Assigned to the field so OnSelectedBackendChanged does not run during construction.
        _selectedBackend = _engine.Backends.FirstOrDefault(b => b.Id == _engine.ActiveBackendId);

        RefreshModels();
        // Personas are loaded before the profile so PopulateProfileEditor can find the default
        // persona by id.
        LoadPersonas();
        // Assigned to the field, so OnSelectedModelChanged does not fire; the two calls below do
        // its work explicitly.
        _selectedModel = Models.FirstOrDefault(m => m.Model.FileName == s.ActiveModelFileName);
        PopulateProfileEditor(_selectedModel, s);
        Split.Refresh(_selectedModel?.Fit, ContextSize, AutoGpu, ManualGpuLayers);
        _loading = false;

        // Called after _loading is cleared; it only sets display text and re-queries the rebuild
        // command.
        UpdateModelState(_engine.State);
        // Dispose removes this handler.
        _engine.StateChanged += OnEngineStateChanged;
    }

    /// <summary>
    /// Also depends on the engine having embeddings, which is why UpdateModelState re-queries the
    /// command on every state change.
    /// </summary>
    private bool CanRebuildSearchIndex => !IsRebuildingIndex && _engine.EmbeddingsAvailable;

    [RelayCommand(CanExecute = nameof(CanRebuildSearchIndex))]
    private async Task RebuildSearchIndex()
    {
        IsRebuildingIndex = true;
        RebuildStatus = "Rebuilding…";
        try
        {
            // Progress posts its reports, so the last one can arrive after the result below; once
            // the rebuild is over it is dropped.
            var progress = new Progress<ReindexProgress>(p =>
            {
                // A report with Total 0 shows "Nothing to rebuild."; Done 3 of Total 10 shows
                // "Rebuilding… 3 of 10".
                if (IsRebuildingIndex) RebuildStatus = p.Total == 0 ? "Nothing to rebuild." : $"Rebuilding… {p.Done} of {p.Total}";
            });
            // Cancelled through the session token, for example when the vault locks, which lands
            // in the OperationCanceledException branch.
            int rebuilt = await _memory.RebuildSearchIndexAsync(progress, _host.SessionToken);
            // 0 gets its own sentence; 1 gives "Rebuilt 1 memory." and 5 gives "Rebuilt 5
            // memories."
            RebuildStatus = rebuilt == 0
                ? "Nothing to rebuild — no memories are stored yet."
                : $"Rebuilt {rebuilt} {(rebuilt == 1 ? "memory" : "memories")}.";
        }
        catch (OperationCanceledException)
        {
            RebuildStatus = "Rebuild stopped.";
        }
        catch (Exception e)
        {
            RebuildStatus = "Rebuild failed: " + e.Message;
        }
        finally
        {
            // Cleared in finally, so every outcome re-enables the command and stops later progress
            // reports from overwriting the status.
            IsRebuildingIndex = false;
        }
    }

    // ---- The settings a change takes effect on ----

    /// <summary>Settings of the open vault; defaults while no vault is open or it is locked.</summary>
    private VaultSettings CurrentSettings() => _host.Current is { IsLocked: false } session
        ? session.Settings.Get() : new VaultSettings();

    /// <summary>Saves a settings change the instant control changes, which is what most of these do.</summary>
    private void UpdateSettings(Func<VaultSettings, VaultSettings> mutate)
    {
        // While loading, locked or closed, the change is dropped without notice, though the
        // on-screen value stays as set.
        if (_loading || _host.Current is not { IsLocked: false } session) return;
        // Read-modify-write: the mutation starts from the stored settings, so only the fields it
        // names differ.
        session.Settings.Save(mutate(session.Settings.Get()));
    }

    private void UpdateSplit() => Split.Update(ContextSize, AutoGpu, ManualGpuLayers);

    /// <summary>
    /// Copies the saved profile for the model's file name into the editor with _loadingProfile set,
    /// so none of the setters save.
    /// </summary>
    private void PopulateProfileEditor(ModelOption? model, VaultSettings settings)
    {
        if (model == null) return;
        _loadingProfile = true;
        var p = settings.ProfileFor(model.Model.FileName);
        // A negative stored count means automatic. For example, -1 sets AutoGpu with a manual
        // value of 0, and 20 gives manual mode with 20 layers.
        AutoGpu = p.GpuLayerCount < 0;
        ManualGpuLayers = Math.Max(0, p.GpuLayerCount);
        ContextSize = p.ContextSize;
        Temperature = p.Temperature;
        TopP = p.TopP;
        MaxTokens = p.MaxTokens;
        SelectedTemplate = p.Template;
        // No persona with the stored id, or no id at all, leaves DefaultPersona null.
        DefaultPersona = Personas.FirstOrDefault(x => x.Id == p.DefaultPersonaId);
        _loadingProfile = false;
    }

    private void PersistProfile()
    {
        // Nothing is saved without a selected model, since profiles are stored per model file
        // name.
        if (_loading || _loadingProfile || SelectedModel is not { } m) return;
        // Starts from the stored profile, so fields this editor does not show keep their values.
        // The context is floored at 256, so 100 saves as 256. MaxTokens is clamped to 16–16384, so
        // 50000 saves as 16384. Temperature and TopP are saved as entered, and the editor keeps
        // showing the unclamped numbers.
        UpdateSettings(s => s.WithProfile(s.ProfileFor(m.Model.FileName) with
        {
            ContextSize = Math.Max(256, ContextSize),
            GpuLayerCount = EffectiveGpuSetting,
            Temperature = Temperature, TopP = TopP,
            MaxTokens = Math.Clamp(MaxTokens, 16, 16384),
            Template = SelectedTemplate,
            DefaultPersonaId = DefaultPersona?.Id,
        }));
    }

    /// <summary>
    /// Leaves the list empty while the vault is locked or closed.
    /// </summary>
    private void LoadPersonas()
    {
        Personas.Clear();
        if (_host.Current is { IsLocked: false } session)
            foreach (var persona in session.Personas.GetAll())
                Personas.Add(persona);
    }

    /// <summary>
    /// Replaces the list with what the model service finds in ModelFolder; the service's note on
    /// excluded files goes to ExcludedModelNote.
    /// </summary>
    private void RefreshModels()
    {
        Models.Clear();
        var listing = _models.List(ModelFolder);
        foreach (var option in listing.Models) Models.Add(option);
        ExcludedModelNote = listing.ExcludedNote;
    }

    [RelayCommand]
    private async Task PickModelFolder()
    {
        var folder = await _dialog.PickFolderAsync("Choose your model (GGUF) folder");
        // A cancelled or blank choice leaves the folder and list as they were.
        if (string.IsNullOrWhiteSpace(folder)) return;
        ModelFolder = folder;
        // Handed to the model service so the choice is kept beyond this screen.
        _models.RememberFolder(folder);
        RefreshModels();
    }

    private bool CanLoadModel => SelectedModel != null;

    [RelayCommand(CanExecute = nameof(CanLoadModel))]
    private async Task LoadModel()
    {
        if (SelectedModel is not { } option) return;
        Message = null;
        try
        {
            // The service both loads the model and records it; progress reaches ModelState through
            // StateChanged, not from here.
            await _models.LoadAndPersistAsync(option, _host.SessionToken);
        }
        catch (Exception e)
        {
            Message = "Could not load model: " + e.Message;
        }
    }

    [RelayCommand]
    private async Task UnloadModel()
    {
        // The saved active model is cleared only after the unload has completed without throwing.
        await _engine.UnloadAsync();
        UpdateSettings(s => s with { ActiveModelFileName = null });
    }

    /// <summary>
    /// Posting to the UI thread keeps the property updates there, whichever thread raises the
    /// event.
    /// </summary>
    private void OnEngineStateChanged(ModelLoadState state) =>
        Dispatcher.UIThread.Post(() => UpdateModelState(state));

    private void UpdateModelState(ModelLoadState state)
    {
        // Loaded with 0 effective GPU layers reads "Loaded on CPU", and with 32 reads "Loaded on
        // GPU (32 layers)"; states not listed read "No model loaded".
        ModelState = state switch
        {
            ModelLoadState.Loading => "Loading…",
            ModelLoadState.Loaded => "Loaded on " + (_engine.EffectiveGpuLayers > 0
                ? $"GPU ({_engine.EffectiveGpuLayers} layers)" : "CPU"),
            ModelLoadState.Failed => "Failed to load",
            ModelLoadState.Unloading => "Unloading…",
            _ => "No model loaded",
        };
        // Whether embeddings are available can change with the load state, so the rebuild
        // command's CanExecute is re-checked.
        RebuildSearchIndexCommand.NotifyCanExecuteChanged();
        // With embeddings, the message names their signature. With a loaded model but no
        // embeddings, it explains the limited mode. Otherwise it says a model is needed; keyword
        // matching is mentioned as the fallback in both of the latter.
        MemoryStatus = _engine.EmbeddingsAvailable
            ? "Semantic memory on · embedding with " + _engine.EmbeddingSignature
            : state == ModelLoadState.Loaded
                ? "Semantic memory limited (model is on GPU) — add a small embedding GGUF to your folder for full recall; keyword matching is used meanwhile."
                : "Semantic memory needs a loaded model (keyword matching is used meanwhile).";
    }

    // ---- Change passphrase ----
    private bool CanChange => _host.IsOpen && HasPassphrase && !IsHardwareBusy
        && CurrentPassphrase.Length > 0
        && NewPassphrase.Length >= 8
        && NewPassphrase == ConfirmNewPassphrase;

    /// <summary>
    /// The toolkit drops the Async suffix, so this generates ChangePassphraseCommand, the name the
    /// notifications above refer to.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task ChangePassphraseAsync()
    {
        Message = null;
        // Re-checked because the vault may have locked after CanChange was last evaluated.
        if (_host.Current is not { IsLocked: false } session) return;
        // Disables the other key and unlock commands until this finishes.
        IsHardwareBusy = true;
        char[]? current = null, next = null;
        try
        {
            // On a two-factor vault the key has to be touched as well, so say so before the work starts.
            bool twoFactor = session.UnlockRequirements.Mode == UnlockMode.PassphraseAndHardwareKey;
            if (twoFactor) HardwareStatus = "Touch your security key to confirm…";

            // Copied to arrays so finally can wipe them; the bound strings are emptied only on
            // success.
            current = CurrentPassphrase.ToCharArray();
            next = NewPassphrase.ToCharArray();
            // Only a two-factor vault is given a resolver; otherwise the session is called with
            // null for it.
            HardwareSecretResolver? resolver = twoFactor
                ? cred => _hardwareKeys.GetSecret(cred) : null;
            // Run off the UI thread because waiting for a key touch and rewrapping the vault would
            // otherwise freeze the window.
            await Task.Run(() => session.ChangePassphrase(current, next, resolver));
            CurrentPassphrase = "";
            NewPassphrase = "";
            ConfirmNewPassphrase = "";
            ChangeSuggestion.Clear();
            Message = "Passphrase changed.";
        }
        catch (VaultAuthenticationException)
        {
            // One message covers both factors, since the same exception is caught for either.
            Message = "The current passphrase is incorrect, or the key was not recognized.";
        }
        catch (HardwareKeyUnavailableException e)
        {
            Message = e.Message;
        }
        finally
        {
            // Runs on every path, including failures and the early two-factor message.
            if (current != null) Array.Clear(current);
            if (next != null) Array.Clear(next);
            HardwareStatus = null;
            IsHardwareBusy = false;
        }
    }

    // ---- Hardware keys ----
    private bool CanEnrollHardwareKey => CanManageHardwareKeys && !IsHardwareBusy && _hardwareKeys.IsAvailable;

    [RelayCommand(CanExecute = nameof(CanEnrollHardwareKey))]
    private async Task EnrollHardwareKeyAsync()
    {
        Message = null;
        if (_host.Current is not { IsLocked: false } session) return;
        IsHardwareBusy = true;
        HardwareKeyEnrollment? enrollment = null;
        char[]? passphrase = null;
        try
        {
            bool twoFactor = session.UnlockRequirements.Mode == UnlockMode.PassphraseAndHardwareKey;
            // The passphrase comes from the change-passphrase section's current field and is
            // checked for before any key is asked for; returning here still runs finally.
            if (twoFactor && CurrentPassphrase.Length == 0)
            {
                Message = "Enter this vault's passphrase above first — a new key has to be bound to it.";
                return;
            }

            HardwareStatus = twoFactor
                ? "Insert the NEW key and touch it…"
                : "Insert the new key and touch it…";
            // The first touch creates the credential and its secret on the new key.
            enrollment = await Task.Run(() => _hardwareKeys.Enroll("Security key"));

            // A non-null local for the lambdas below to capture instead of the nullable outer
            // variable.
            var toEnrol = enrollment;
            if (twoFactor)
            {
                // Binding a new key to a two-factor vault has to be confirmed with a key already enrolled,
                // so someone holding only the passphrase cannot add a key of their own.
                HardwareStatus = "Now touch an ALREADY-ENROLLED key to confirm your passphrase…";
                passphrase = CurrentPassphrase.ToCharArray();
                HardwareSecretResolver resolver = cred => _hardwareKeys.GetSecret(cred);
                // The session checks the passphrase together with an enrolled key's secret before
                // binding the new key.
                await Task.Run(() => session.EnrollHardwareKey(toEnrol, passphrase, resolver));
            }
            else
            {
                // Single-factor vaults bind the new key with no passphrase and no resolver.
                await Task.Run(() => session.EnrollHardwareKey(toEnrol, null, null));
            }
            // Emptied in both branches, even where no passphrase was used.
            CurrentPassphrase = "";
            // Refreshes the list and the computed unlock text to include the new key.
            RefreshHardwareKeys();
            Message = "Security key enrolled.";
        }
        catch (VaultAuthenticationException)
        {
            Message = "The passphrase or key was not accepted, so nothing was changed.";
        }
        catch (HardwareKeyUnavailableException e)
        {
            Message = e.Message;
        }
        catch (InvalidOperationException e)
        {
            Message = e.Message;
        }
        catch (ArgumentException e)
        {
            Message = e.Message;
        }
        finally
        {
            // The new key's secret is zeroed once the session has it, and also when binding failed
            // after enrolment.
            if (enrollment != null) CryptographicOperations.ZeroMemory(enrollment.Secret);
            if (passphrase != null) Array.Clear(passphrase);
            HardwareStatus = null;
            IsHardwareBusy = false;
        }
    }

    /// <summary>
    /// Requires a selected key and the acknowledgement box, besides an unlocked key-managing vault
    /// and no other key work in progress.
    /// </summary>
    private bool CanRemoveHardwareKey => CanManageHardwareKeys && !IsHardwareBusy
        && SelectedHardwareKey != null && AcknowledgedKeyRemoval;

    /// <summary>
    /// Synchronous, with no key touch; the session may refuse by throwing
    /// InvalidOperationException, whose message is shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveHardwareKey))]
    private void RemoveHardwareKey()
    {
        Message = null;
        if (_host.Current is not { IsLocked: false } session) return;
        if (SelectedHardwareKey is not { } credential) return;
        try
        {
            session.RemoveHardwareKey(credential.CredentialId);
            // Selection and acknowledgement are reset so removing another key needs both again.
            SelectedHardwareKey = null;
            AcknowledgedKeyRemoval = false;
            RefreshHardwareKeys();
            Message = "Security key removed.";
        }
        catch (InvalidOperationException e)
        {
            Message = e.Message;
        }
    }

    /// <summary>
    /// How this vault opens now, in a sentence; empty while no vault is open or it is locked.
    /// </summary>
    public string CurrentUnlockSummary
    {
        get
        {
            if (_host.Current is not { IsLocked: false } session) return "";
            // For example, a key-only vault with 3 keys and a backup passphrase reads "Any of your
            // 3 security keys opens this vault. A backup passphrase also opens it on its own."
            int keys = HardwareKeys.Count;
            var now = session.UnlockRequirements.Mode switch
            {
                UnlockMode.HardwareKey => keys == 1
                    ? "Your security key opens this vault."
                    : $"Any of your {keys} security keys opens this vault.",
                UnlockMode.PassphraseAndHardwareKey => keys == 1
                    ? "Your passphrase and your security key are both needed to open this vault."
                    : $"Your passphrase and any one of your {keys} security keys are both needed to open this vault.",
                _ => "Your passphrase opens this vault.",
            };
            // A key-only mode that still needs a passphrase means the passphrase is kept as a
            // backup, so a sentence about it is added.
            return session.UnlockRequirements is { Mode: UnlockMode.HardwareKey, NeedsPassphrase: true }
                ? now + " A backup passphrase also opens it on its own."
                : now;
        }
    }

    /// <summary>
    /// True when the selected way of opening the vault includes a passphrase, which is what decides
    /// whether one has to be chosen even if the key in question already has one.
    /// </summary>
    public bool UnlockChangeWantsPassphrase => SelectedUnlockTarget?.Mode is UnlockMode.Passphrase or UnlockMode.PassphraseAndHardwareKey
        || (SelectedUnlockTarget?.Mode == UnlockMode.HardwareKey && KeepPassphraseAsBackup);

    /// <summary>True when the selected way of opening the vault can keep the passphrase as a backup.</summary>
    public bool UnlockChangeOffersBackupPassphrase => SelectedUnlockTarget?.Mode == UnlockMode.HardwareKey;

    /// <summary>
    /// Everything the selected change will mean, said before it is made rather than after.
    /// </summary>
    public string? UnlockChangeEffect
    {
        get
        {
            if (_host.Current is not { IsLocked: false } session) return null;
            if (SelectedUnlockTarget is not { } target) return null;

            // Counts keys as enrolled now, before the change. For example, choosing Passphrase
            // with 2 keys adds "Your 2 security keys will stop opening it…" and no touch sentence.
            int hardwareKeys = HardwareKeys.Count;
            var effect = new List<string>();
            switch (target.Mode)
            {
                case UnlockMode.Passphrase:
                    effect.Add("Only the passphrase will open this vault.");
                    if (hardwareKeys > 0)
                        effect.Add($"Your {(hardwareKeys == 1 ? "security key" : $"{hardwareKeys} security keys")} will stop opening it, and cannot be put back without setting it up again.");
                    break;
                case UnlockMode.HardwareKey:
                    if (KeepPassphraseAsBackup)
                    {
                        effect.Add("Your security key will open this vault, and so will the passphrase on its own.");
                        effect.Add("Anyone who learns that passphrase opens the vault without touching the key — which is the trade you are making for being able to survive losing it.");
                    }
                    else
                    {
                        effect.Add("Only the security key will open this vault.");
                        // Mentions the passphrase stopping only if the vault has one today.
                        if (session.UnlockRequirements.NeedsPassphrase)
                            effect.Add("The passphrase will stop working.");
                        effect.Add("Lose the key with no other key enrolled and the vault is gone — there is no recovery.");
                    }
                    break;
                case UnlockMode.PassphraseAndHardwareKey:
                    effect.Add("The passphrase and a security key will both be needed. Neither will open this vault alone.");
                    if (session.UnlockRequirements is { Mode: UnlockMode.HardwareKey, NeedsPassphrase: true })
                        effect.Add("The backup passphrase will stop opening it on its own.");
                    break;
            }

            // The touch sentence appears only when keys are already enrolled and the target still
            // uses a key; a vault with none enrolls a fresh one instead.
            bool touches = hardwareKeys > 0 && target.Mode is UnlockMode.HardwareKey or UnlockMode.PassphraseAndHardwareKey;
            if (touches)
                effect.Add(hardwareKeys == 1
                    ? "You will be asked to touch your enrolled key."
                    : $"You will be asked to touch each of your {hardwareKeys} enrolled keys — all of them have to be here, or nothing is changed.");
            // Sentences are joined with single spaces into one paragraph.
            return string.Join(" ", effect);
        }
    }

    /// <summary>
    /// Why the change cannot be made yet, in a sentence; null once it can, which is what enables the
    /// command.
    /// </summary>
    public string? UnlockChangeBlocker
    {
        // The checks run in order and the first that applies is shown, so the user fixes one thing
        // at a time.
        get
        {
            if (_host.Current is not { IsLocked: false } session) return null;
            if (SelectedUnlockTarget is not { } target) return "Choose how you want this vault to open.";

            bool keyIsAnOption = target.Mode is UnlockMode.HardwareKey or UnlockMode.PassphraseAndHardwareKey;
            bool changingPassphrase = UnlockChangeNewPassphrase.Length > 0;
            // For key-only targets, "same way" also means the same choice about a backup
            // passphrase. A key-only vault with a backup, targeted again with the box ticked,
            // counts as unchanged. Typing a new passphrase lets the same mode through as a
            // passphrase change.
            if (target.Mode == session.UnlockRequirements.Mode
                && (target.Mode != UnlockMode.HardwareKey || KeepPassphraseAsBackup == session.UnlockRequirements.NeedsPassphrase))
                if (!changingPassphrase)
                    return "This vault already opens that way.";

            // Whenever the vault has a passphrase, it must be entered to prove the current
            // factors.
            if (session.UnlockRequirements.NeedsPassphrase && UnlockChangeCurrentPassphrase.Length == 0)
                return "Enter this vault's current passphrase, so it can be proved you can already open it.";
            // Going from no passphrase to a mode that wants one needs a new one of at least 8
            // characters.
            if (UnlockChangeWantsPassphrase && !session.UnlockRequirements.NeedsPassphrase && UnlockChangeNewPassphrase.Length < 8)
                return "Choose a passphrase of at least 8 characters — this vault has none to carry over.";
            if (changingPassphrase && UnlockChangeNewPassphrase.Length < 8)
                return "The new passphrase needs at least 8 characters.";
            if (changingPassphrase && UnlockChangeNewPassphrase != UnlockChangeConfirmPassphrase)
                return "The new passphrase and its confirmation are different.";
            // A key mode with no keys enrolled needs a working key service, because the command
            // enrolls one; otherwise the service's reason is shown.
            if (keyIsAnOption && HardwareKeys.Count == 0 && !_hardwareKeys.IsAvailable)
                return _hardwareKeys.UnavailableReason;
            // The acknowledgement is checked last, after every input is valid.
            if (!AcknowledgedUnlockChange)
                return "Tick the box to confirm you have read what stops opening this vault.";
            return null;
        }
    }

    /// <summary>
    /// The command is enabled exactly when no blocker sentence is produced and no other key work is
    /// running.
    /// </summary>
    private bool CanChangeUnlockMode => !IsHardwareBusy && UnlockChangeBlocker == null;

    /// <summary>
    /// Rewraps the vault for the chosen way of opening it, proved with the current factors. Every
    /// enrolled key is touched so it stays enrolled; a key mode on a vault with none enrolls one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeUnlockMode))]
    private async Task ChangeUnlockModeAsync()
    {
        Message = null;
        if (_host.Current is not { IsLocked: false } session || SelectedUnlockTarget is not { } target) return;
        IsHardwareBusy = true;
        HardwareKeyEnrollment? enrollment = null;
        char[]? current = null, next = null;
        try
        {
            // A key mode on a vault with no keys first enrolls one, before asking for any proof.
            if (target.Mode != UnlockMode.Passphrase && HardwareKeys.Count == 0)
            {
                HardwareStatus = "Insert the new key and touch it…";
                enrollment = await Task.Run(() => _hardwareKeys.Enroll("Security key"));
            }
            // The current passphrase is sent only when the vault needs one today.
            if (session.UnlockRequirements.NeedsPassphrase) current = UnlockChangeCurrentPassphrase.ToCharArray();
            // Left null when the target wants no passphrase or none was typed.
            if (UnlockChangeWantsPassphrase && UnlockChangeNewPassphrase.Length > 0) next = UnlockChangeNewPassphrase.ToCharArray();
            HardwareSecretResolver? resolver = null;
            // Uses the count before the change, so the resolver is supplied whenever existing keys
            // must be touched to prove the factors.
            if (HardwareKeys.Count > 0)
            {
                HardwareStatus = "Touch your security key to confirm…";
                resolver = cred => _hardwareKeys.GetSecret(cred);
            }
            // The backup choice is forced off for every target but key-only, since the checkbox
            // means nothing for the others.
            var change = new UnlockModeChange
            {
                Target = target.Mode,
                NewPassphrase = next,
                NewHardwareKey = enrollment,
                KeepPassphraseAsBackup = target.Mode == UnlockMode.HardwareKey && KeepPassphraseAsBackup,
            };
            // The target, the new factors and proof of the current ones go to the session in one
            // call, off the UI thread.
            await Task.Run(() => session.ChangeUnlockMode(change, new VaultFactors { Passphrase = current, HardwareSecret = resolver }));
            UnlockChangeCurrentPassphrase = "";
            UnlockChangeNewPassphrase = "";
            UnlockChangeConfirmPassphrase = "";
            UnlockChangeSuggestion.Clear();
            AcknowledgedUnlockChange = false;
            // Refreshing first lets the summary below reflect the new mode and any new key.
            RefreshHardwareKeys();
            Message = "Changed. " + CurrentUnlockSummary;
        }
        catch (VaultAuthenticationException)
        {
            Message = "The passphrase or key was not accepted, so nothing was changed.";
        }
        catch (Exception e) when (e is HardwareKeyUnavailableException or InvalidOperationException or ArgumentException)
        {
            Message = e.Message;
        }
        finally
        {
            // Every secret and passphrase copy is wiped whether the change succeeded or not.
            if (enrollment != null) CryptographicOperations.ZeroMemory(enrollment.Secret);
            if (current != null) Array.Clear(current);
            if (next != null) Array.Clear(next);
            HardwareStatus = null;
            IsHardwareBusy = false;
        }
    }

    // ---- Backup & integrity ----
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackUpNowCommand), nameof(VerifyIntegrityCommand))]
    private bool _isDurabilityBusy;
    [ObservableProperty] private string? _backupStatus;
    [ObservableProperty] private string? _integrityStatus;

    /// <summary>
    /// Shows the path whenever a session exists, locked or not, and is empty otherwise.
    /// </summary>
    public string VaultLocation => _host.Current?.FilePath ?? "";

    /// <summary>
    /// Backup and verification share one busy flag, so only one of them runs at a time.
    /// </summary>
    private bool CanRunDurabilityTask => !IsDurabilityBusy && _host.Current is { IsLocked: false };

    [RelayCommand(CanExecute = nameof(CanRunDurabilityTask))]
    private async Task BackUpNowAsync()
    {
        BackupStatus = null;
        if (_host.Current is not { IsLocked: false } session) return;
        // Offered under a name that already says when the copy was taken, because a backup is used
        // under exactly the circumstances that make the name of what you lost hard to answer.
        var suggested = Path.GetFileNameWithoutExtension(session.FilePath) + "-backup-"
            + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Dismissing the save dialog returns before anything is marked busy or suspended.
        if (await _dialog.PickBackupSavePathAsync(suggested) is not { } destination) return;

        IsDurabilityBusy = true;
        BackupStatus = "Copying and checking…";
        // Auto-lock is held off during the copy and re-enabled in finally, so a long copy is not
        // cut short by the idle lock.
        _host.SuspendAutoLock();
        try
        {
            // The result's Verification says whether the vault read back intact.
            var result = await Task.Run(() => session.BackUpTo(destination, true));
            // An intact copy gets a confirmation; a damaged vault still gets copied, and the
            // message says the damage came along and then describes it.
            BackupStatus = result.Verification.IsIntact
                ? $"Backed up {ByteSize.Describe(result.Bytes)} to {result.Path}, and read it back to confirm it opens. "
                    + "It is a vault in its own right — it needs the same passphrase or key, and nothing else."
                : $"Backed up {ByteSize.Describe(result.Bytes)} to {result.Path}, but this vault is already damaged and the "
                    + "backup copies that damage — it saves what is left, not what was lost. " + DescribeIntegrity(result.Verification);
        }
        catch (Exception e)
        {
            BackupStatus = "Not backed up: " + e.Message;
        }
        finally
        {
            _host.ResumeAutoLock();
            IsDurabilityBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunDurabilityTask))]
    private async Task VerifyIntegrityAsync()
    {
        IntegrityStatus = null;
        if (_host.Current is not { IsLocked: false } session) return;
        IsDurabilityBusy = true;
        IntegrityStatus = "Checking every entry…";
        // Paired with ResumeAutoLock in finally, as in BackUpNowAsync.
        _host.SuspendAutoLock();
        try
        {
            // Takes the session token, so locking the vault cancels the check, which is then
            // reported as stopped.
            var report = await Task.Run(() => session.VerifyIntegrity(_host.SessionToken));
            IntegrityStatus = DescribeIntegrity(report);
        }
        catch (OperationCanceledException)
        {
            IntegrityStatus = "The check stopped when the vault locked.";
        }
        catch (Exception e)
        {
            IntegrityStatus = "The check could not finish: " + e.Message;
        }
        finally
        {
            _host.ResumeAutoLock();
            IsDurabilityBusy = false;
        }
    }

    /// <summary>
    /// An intact report of 12 records gives "All 12 entries are intact." Otherwise each damage kind
    /// found adds a sentence. For example, 2 record faults plus a header fault give the 2-entries
    /// sentence, the header sentence and the closing advice.
    /// </summary>
    private static string DescribeIntegrity(VaultIntegrityReport report)
    {
        if (report.IsIntact) return $"All {report.RecordsChecked} {Plural(report.RecordsChecked, "entry", "entries")} are intact.";

        // Only record-level faults are counted; container and header faults are reported once
        // each, however many there are.
        int broken = report.Faults.Count(f => f.Kind == VaultFaultKind.Record);
        var parts = new List<string>();
        if (broken > 0) parts.Add($"{broken} {Plural(broken, "entry has", "entries have")} been damaged and cannot be recovered from this file.");
        if (report.Faults.Any(f => f.Kind == VaultFaultKind.Container)) parts.Add("The file's own structure is damaged.");
        if (report.Faults.Any(f => f.Kind == VaultFaultKind.Header)) parts.Add("The vault's header is damaged; it is currently opening from its spare copy.");
        parts.Add("This usually means a failing drive. Restore from your most recent backup, and check it too.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Picks the singular for exactly 1 and the plural for any other count, including 0.
    /// </summary>
    private static string Plural(int n, string one, string many) => n == 1 ? one : many;

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<UnlockedViewModel>();
    public void Dispose()
    {
        // The engine event holds a reference to this view model, so unsubscribing stops state
        // updates after the screen is gone.
        _engine.StateChanged -= OnEngineStateChanged;
    }
}
