using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Settings;
using BraroRa.Core.Vault;
using Avalonia.Threading;

namespace BraroRa.App.ViewModels;

public partial class UnlockedViewModel : ViewModelBase, IDisposable
{
    // Serialize engine setup (load a model, or switch back-ends) across the app.
    // Launch, vault switch and backend switch all share this process singleton, and
    // two concurrent load requests race on <see cref="IInferenceService"/>'s
    // busy-gated queue state, which can leave it hung.
    private static readonly SemaphoreSlim EngineInitGate = new(1, 1);

    private readonly INavigationService _navigation;
    private readonly IVaultSessionHost _host;
    private readonly IInferenceRouter _engine;
    private readonly IMemoryService _memory;
    private readonly IImageService _images;
    private readonly IDialogService _dialogs;
    private readonly IConversationGenerationService _generations;
    private NewConversationViewModel? _pendingNew;

    public UnlockedViewModel(INavigationService navigation, IVaultSessionHost host, IInferenceRouter engine, IMemoryService memory,
        IImageService images, IDialogService dialogs, IConversationGenerationService generations)
    {
        _navigation = navigation;
        _host = host;
        _engine = engine;
        _memory = memory;
        _images = images;
        _dialogs = dialogs;
        _generations = generations;

        // Subscribe first, then read the current state, so a change made between the two isn't
        // lost; Dispose unsubscribes.
        _engine.StateChanged += OnEngineStateChanged;
        UpdateModelStatus(_engine.State);

        Reload();
        ApplyVaultSettings();
        // Fire and forget: InitializeEngineAsync catches its own exceptions and reports them on
        // the status line.
        _ = InitializeEngineAsync();
        // ClaimOnce succeeds only for the first claim of a name, so the backfill runs once however
        // often this view model is built.
        if (_host.ClaimOnce(BackfillActivityName)) _ = _memory.EnsureEntitiesIndexedAsync(_host.SessionToken);

        // A vault can open with a model already loaded, in which case no state change will
        // fire; bring the embedding index into line with it here. Claimed rather than assumed,
        // so vault re-opens don't run it again.
        if (_engine.State == ModelLoadState.Loaded && _host.ClaimOnce(EmbeddingSyncActivityName))
            _ = _memory.SyncEmbeddingModelAsync(_host.SessionToken);
    }

    public string VaultName
    {
        get
        {
            var s = _host.Current;
            // Empty when no session is open.
            return s == null ? "" : Path.GetFileName(s.FilePath);
        }
    }

    public ObservableCollection<Conversation> Conversations { get; } = new();

    [ObservableProperty] private Conversation? _selectedConversation;
    [ObservableProperty] private ViewModelBase? _rightPane;
    [ObservableProperty] private string _modelStatus = "No model loaded";

    /// <summary>True while a model is loading or the engine setup is unresolved - drives
    /// the spinners so a slow load isn't mistaken for a hang.</summary>
    [ObservableProperty] private bool _isModelLoading;

    /// <summary>Set when the chosen model isn't on disk. Chat and the image studio grow a
    /// "Choose folder…" button on this rather than a popup: the folder is the model source,
    /// so saying which folder is the problem is exactly the information missing here, and it
    /// says it while the fix is one click away.</summary>
    [ObservableProperty] private string? _missingModelFileName;

    /// <summary>The conversation awaiting delete confirmation. The prompt is inline (in the
    /// sidebar row) rather than a modal: a second window can't be parented against a
    /// fullscreen main window, and an inline prompt keeps the context visible.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfirmingDelete))]
    private Conversation? _pendingDelete;

    public bool IsConfirmingDelete => PendingDelete != null;

    public string PendingDeleteTitle
    {
        get
        {
            var conversation = PendingDelete;
            // A blank title is shown as "Untitled conversation" so the question never quotes an
            // empty name.
            return conversation == null ? "" : $"Delete “{(string.IsNullOrWhiteSpace(conversation.Title) ? "Untitled conversation" : conversation.Title)}” for good?";
        }
    }

    partial void OnPendingDeleteChanged(Conversation? value) => OnPropertyChanged(nameof(PendingDeleteTitle));

    /// <summary>Counts what deleting this conversation forgets so the prompt says exactly
    /// that: its messages and the remembered items from it go, while memories shared with
    /// all conversations are kept and named as kept.</summary>
    [RelayCommand]
    private void ConfirmDeleteConversation(Conversation conversation)
    {
        // No prompt is raised for a null row or when no vault is open.
        if (conversation == null || !_host.IsOpen) return;
        var (fromThisChat, vaultWide) = _memory.CountForgettable(conversation.Id);
        // For 0, 1 and 3 items this reads "Its messages are deleted.", "..., along with 1
        // remembered item from it." and "..., along with 3 remembered items from it."
        var detail = new List<string> { "Its messages are deleted" + (fromThisChat == 0 ? "." : fromThisChat == 1 ? ", along with 1 remembered item from it." : $", along with {fromThisChat} remembered items from it.") };
        if (vaultWide > 0)
            detail.Add(vaultWide == 1 ? "1 memory you shared with all conversations is kept." : $"{vaultWide} memories you shared with all conversations are kept.");
        detail.Add("This can’t be undone.");
        PendingDeleteDetail = string.Join(" ", detail);
        PendingDelete = conversation;
    }

    [ObservableProperty] private string _pendingDeleteDetail = "";

    [RelayCommand]
    private void CancelDeleteConversation() => PendingDelete = null;

    [RelayCommand]
    private void DeletePendingConversation()
    {
        // Read and clear first: the inline prompt closes even when DeleteConversation returns
        // early on a locked or closed vault.
        var c = PendingDelete;
        PendingDelete = null;
        DeleteConversation(c);
    }

    partial void OnSelectedConversationChanged(Conversation? value)
    {
        // Null is only set by paths that install their own pane straight after, so clearing the
        // selection leaves the pane alone instead of disposing it twice.
        if (value == null) return;
        // Dropping the pending form here stops a later CreateConversation from saving a preset the
        // user walked away from.
        _pendingNew = null;
        (RightPane as IDisposable)?.Dispose();
        RightPane = new ChatViewModel(_host, _engine, _memory, _generations, value);
    }

    [RelayCommand]
    private async Task LocateModelAsync()
    {
        var session = _host.Current;
        if (session == null || session.IsLocked) return;
        var folder = await _dialogs.PickFolderAsync($"Where is {MissingModelFileName}?");
        if (string.IsNullOrWhiteSpace(folder)) return;

        // Saved before loading, because AutoLoadModelAsync reads the settings afresh.
        session.Settings.Save(session.Settings.Get().WithModelFolder(folder));
        // AutoLoadModelAsync rather than a bare LoadModelAsync: the folder is only the most
        // specific place a model can live, and whichever provider claims the name says where
        // it is now - which may not be the folder that was just saved at all.
        await AutoLoadModelAsync();
    }

    /// <summary>
    /// Posted so the bound status properties always change on the UI thread, whichever thread
    /// raises the event.
    /// </summary>
    private void OnEngineStateChanged(ModelLoadState state) =>
        Dispatcher.UIThread.Post(() =>
        {
            UpdateModelStatus(state);
            if (state == ModelLoadState.Loaded && _host.ClaimOnce(EmbeddingSyncActivityName))
                _ = _memory.SyncEmbeddingModelAsync(_host.SessionToken);
            // The service cancels the load it's superseding and raises Unloaded as that
            // cancelled load unwinds. If the swap-in then fails, nothing happens again - no
            // further change above, no user action - so a claimed record that isn't released
            // here outlives the load it described and only frees itself when the vault locks.
            else if (state is ModelLoadState.Unloaded or ModelLoadState.Failed)
                _host.ReleaseOnce(EmbeddingSyncActivityName);
        });

    /// <summary>Drives the spinners. <see cref="ModelLoadState.Unloading"/> counts: the load
    /// that was superseding this one is still unwinding, and the button should keep saying so.</summary>
    private void UpdateModelStatus(ModelLoadState state)
    {
        IsModelLoading = state is ModelLoadState.Loading or ModelLoadState.Unloading;
        ModelStatus = state switch
        {
            ModelLoadState.Loading => "Loading model…",
            ModelLoadState.Loaded => $"{_engine.ActiveModel?.FileName} · {(_engine.EffectiveGpuLayers > 0 ? $"GPU ({_engine.EffectiveGpuLayers} layers)" : "CPU")}",
            ModelLoadState.Failed => "Model failed to load (see Settings)",
            ModelLoadState.Unloading => "Unloading…",
            _ => "No model loaded"
        };
    }

    private bool CanStartNew => _host.IsOpen;

    [RelayCommand(CanExecute = nameof(CanStartNew))]
    private void StartNewConversation()
    {
        var session = _host.Current;
        if (session == null || session.IsLocked) return;

        var settings = session.Settings.Get();
        if (!settings.PromptForPersonaOnNewConversation)
        {
            // The count is only a starting guess: with three conversations and "Conversation 4"
            // already taken, n starts at 4 and the new one becomes "Conversation 5".
            var n = Conversations.Count + 1;
            while (Conversations.Any(c => c.Title == $"Conversation {n}")) n++;
            CreateConversation($"Conversation {n}", null, null);
            return;
        }

        // The preselected persona comes from the profile of the model that is actually loaded.
        var fileName = _engine.ActiveModel?.FileName;
        var defaultPersonaId = fileName == null ? null : settings.ProfileFor(fileName).DefaultPersonaId;
        _pendingNew = new NewConversationViewModel(session.Personas.GetAll(), CreateConversation, CancelNew, defaultPersonaId);
        // Cleared before the form is shown so no sidebar row stays highlighted; the change handler
        // ignores null, so it won't replace the form with a chat.
        SelectedConversation = null;
        (RightPane as IDisposable)?.Dispose();
        RightPane = _pendingNew;
    }

    private void CreateConversation(string title, string? persona, string? personaName)
    {
        var session = _host.Current;
        if (session == null || session.IsLocked) return;

        // A preset is written only when the form asked for one and there is persona text to store.
        if (_pendingNew is { WantsPresetSaved: true } && !string.IsNullOrWhiteSpace(persona))
            session.Personas.Create(_pendingNew.PresetSaveName, persona!);

        var convo = session.Conversations.Create(title, persona, personaName);
        _pendingNew = null;
        Conversations.Add(convo);
        SelectedConversation = convo;
    }

    private void CancelNew()
    {
        _pendingNew = null;
        RightPane = null;
    }

    [RelayCommand]
    private void DeleteConversation(Conversation conversation)
    {
        if (conversation == null) return;
        var session = _host.Current;
        if (session == null || session.IsLocked) return;

        // The delete command can also be run straight from a row, so a prompt still open for this
        // same conversation is dismissed rather than left pointing at a deleted item.
        if (PendingDelete?.Id == conversation.Id) PendingDelete = null;
        // Captured before anything changes, and compared by Id rather than by reference, so the
        // pane is torn down for the row that was deleted whatever the removal below does to the
        // selection.
        var wasSelected = SelectedConversation?.Id == conversation.Id;
        // Before the cascade: once the conversation is deleted there is nothing left for
        // `ForgetConversation` to read.
        _memory.ForgetConversation(conversation.Id);
        session.Conversations.Delete(conversation.Id);
        Conversations.Remove(conversation);
        if (wasSelected)
        {
            SelectedConversation = null;
            (RightPane as IDisposable)?.Dispose();
            RightPane = null;
        }
    }

    private bool CanOpenMemory => _host.IsOpen;

    [RelayCommand(CanExecute = nameof(CanOpenMemory))]
    private void OpenMemory()
    {
        _pendingNew = null;
        SelectedConversation = null;
        (RightPane as IDisposable)?.Dispose();
        RightPane = new MemoryViewModel(_memory, _dialogs);
    }

    private bool CanOpenPersonas => _host.IsOpen;

    [RelayCommand(CanExecute = nameof(CanOpenPersonas))]
    private void OpenPersonas()
    {
        _pendingNew = null;
        SelectedConversation = null;
        (RightPane as IDisposable)?.Dispose();
        RightPane = new PersonaManagerViewModel(_host);
    }

    /// <summary>The sidebar's link to the image studio. Off while images are: with no backend
    /// shipped the link would open a generator that can only say so.</summary>
    public bool ShowImages => false;

    private bool CanOpenImages => false;

    [RelayCommand(CanExecute = nameof(CanOpenImages))]
    private void OpenImages()
    {
        // Restore whatever module this vault last chose before handing over to its studio: the
        // studio works with the current one, and landing on a module the machine doesn't have
        // would only defer telling the user until they tried to generate.
        var restoredMissing = false;
        var session = _host.Current;
        if (session != null && !session.IsLocked)
        {
            var preferred = session.Settings.Get().ActiveImageModuleId;
            if (!string.IsNullOrWhiteSpace(preferred) && preferred != _images.ActiveModuleId)
                restoredMissing = !_images.SelectModule(preferred);
        }

        _pendingNew = null;
        SelectedConversation = null;
        (RightPane as IDisposable)?.Dispose();
        var studio = new ImageStudioViewModel(_images);
        if (restoredMissing)
            studio.Status = $"This vault's saved image module isn't available; using {_images.ActiveModule.DisplayName}.";
        RightPane = studio;
    }

    [RelayCommand]
    private void OpenSettings() => _navigation.NavigateTo<SettingsViewModel>();

    [RelayCommand]
    private void LockNow() => _host.Lock(LockReason.Manual);

    private void Reload()
    {
        Conversations.Clear();
        var session = _host.Current;
        if (session == null || session.IsLocked) return;
        foreach (var c in session.Conversations.GetAll())
            Conversations.Add(c);
    }

    private void ApplyVaultSettings()
    {
        var session = _host.Current;
        if (session == null || session.IsLocked) return;
        var idleMinutes = session.Settings.Get().IdleTimeoutMinutes;
        // Clamped to at least a minute: a stored 0 or a negative value gives a one-minute timeout.
        _host.IdleTimeout = TimeSpan.FromMinutes(Math.Max(1, idleMinutes));
        // Restarts the countdown so the new timeout is measured from now.
        _host.ResetIdleTimer();
    }

    private async Task InitializeEngineAsync()
    {
        // Skip if another setup is already in flight rather than queueing behind it: a
        // second setup after the first finished would be redundant, and queued behind
        // the first it would just run when nothing has changed.
        if (!await EngineInitGate.WaitAsync(0))
            return;
        try
        {
            var session = _host.Current;
            if (session == null || session.IsLocked) return;

            // Applied before the back-end is chosen and before any load, so both use this vault's
            // native library path.
            _engine.ConfigureNative(session.Settings.Get().CustomNativeLibraryPath);

            // Restore this vault's chosen back-end, then bring it up if it needs a model.
            var preferred = session.Settings.Get().ActiveBackendId;
            // Selecting the back-end that is already active would only repeat work, so it is
            // skipped.
            if (!string.IsNullOrWhiteSpace(preferred) && preferred != _engine.ActiveBackendId)
                await _engine.SelectBackendAsync(preferred, _host.SessionToken);

            // Only GGUF back-ends are given a model file from this vault; other back-ends
            // are left as selected.
            if (_engine.ActiveBackend.Kind == BackendKind.Gguf)
                await AutoLoadModelAsync();
        }
        catch (OperationCanceledException)
        {
            // The engine lost its load to a newer request - expected while a vault switch
            // settles. Any genuine problem surfaces through the engine's Failed state.
        }
        catch (Exception ex)
        {
            ModelStatus = $"Engine setup failed: {ex.Message}";
            // A failure here raises no engine state change, so the spinner is cleared by hand.
            IsModelLoading = false;
        }
        finally
        {
            // Only reached after the gate was taken, because the early return above sits outside
            // the try.
            EngineInitGate.Release();
        }
    }

    /// <summary>Loads the vault's remembered model if it isn't already loaded.</summary>
    private async Task AutoLoadModelAsync()
    {
        var session = _host.Current;
        if (session == null || session.IsLocked) return;
        var settings = session.Settings.Get();
        if (string.IsNullOrWhiteSpace(settings.ActiveModelFileName)) return;
        // Decided by the *engine*, never by the view model's holding reference. Any action
        // that unloads the engine's model leaves this stale, and reading it then is what
        // produces the seeming contradiction of a "Loaded" engine next to Unload and
        // Download inactive.
        if (_engine.State == ModelLoadState.Loaded && _engine.ActiveModel?.FileName == settings.ActiveModelFileName
            && LoadedAsConfigured(settings))
            return;
        var path = ResolveModelPath(session.FilePath, settings);
        // No model path means no load attempt; the missing name drives the "Choose folder…" button
        // instead.
        if (path == null)
        {
            MissingModelFileName = settings.ActiveModelFileName;
            ModelStatus = $"Can't find {settings.ActiveModelFileName} on this machine";
            return;
        }
        // Cleared once the file is found, so the button goes away.
        MissingModelFileName = null;
        // Runs before the load, so the folder is remembered even if the load then fails.
        RememberModelFolder(session, settings, path, settings.ActiveModelFileName);

        try
        {
            // The file can vanish between locating it and here; that throw lands in the catch
            // below with the rest.
            var size = new FileInfo(path).Length;
            var model = new ModelInfo(settings.ActiveModelFileName, path, size);
            var profile = settings.ProfileFor(settings.ActiveModelFileName);
            // Pass only the native path override — the load params carry the rest.
            await _engine.LoadAsync(model, profile.ToLoadParams(settings.CustomNativeLibraryPath, null), _host.SessionToken);
            // Only reached when LoadAsync returned; a failed or cancelled load records no size.
            RememberModelSize(session, settings.ActiveModelFileName, size);
        }
        catch (Exception ex)
        {
            // Leave the model unloaded. A throw before the engine changed state (the file gone
            // since it was located) raises nothing, so the status line is told here; a cancelled
            // load stays quiet.
            if (ex is not OperationCanceledException && _engine.State != ModelLoadState.Failed)
                ModelStatus = $"Couldn't load {settings.ActiveModelFileName}: {ex.Message}";
        }
    }

    /// <summary>Whether the loaded engine already reflects the vault's configured settings -
    /// profile and template both. A model switch re-applies the profile by copying it into
    /// the engine, so the template the user changed is exactly what the next boot has to
    /// restore; checking only the filename would skip that reload and quietly keep whatever
    /// single-turn contract was loaded last.</summary>
    private bool LoadedAsConfigured(VaultSettings settings)
    {
        var profile = settings.ProfileFor(settings.ActiveModelFileName);
        // A context size of 0 is not compared, and neither is a negative GPU layer count in the
        // profile; any other difference forces a reload.
        if (_engine.ActiveContextSize > 0 && _engine.ActiveContextSize != profile.ContextSize) return false;
        if (profile.GpuLayerCount >= 0 && _engine.EffectiveGpuLayers != profile.GpuLayerCount) return false;
        return _engine.ActiveTemplate == profile.Template;
    }

    /// <summary>Where this vault's model is, if it's anywhere - the remembered folder when it
    /// is still the right answer, otherwise whatever the home folder and the two constant
    /// paths say. <see cref="ModelLocator"/> is the single place that order is decided.</summary>
    private static string? ResolveModelPath(string vaultFilePath, VaultSettings settings)
    {
        var search = settings.DescribeModelSearch(vaultFilePath, AppContext.BaseDirectory,
            PortableMode.IsPortable ? AppContext.BaseDirectory : null);
        // A null search means no location applies, and the model reads as absent.
        return search is null ? null : ModelLocator.Locate(search, SizeOf);
    }

    private static long? SizeOf(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A missing file and an unreadable path both give null, so both count as not found.
            return file.Exists ? file.Length : null;
        }
        catch
        {
            // An unreadable path reads as an absent model; the status line says which one.
            return null;
        }
    }

    /// <summary>Records the folder the model just loaded was found in, unless the vault
    /// already remembers that folder.</summary>
    private static void RememberModelFolder(IVaultSession session, VaultSettings settings, string modelPath, string modelName)
    {
        var folder = ModelLocator.RootOf(modelPath, modelName);
        // No write when the root can't be worked out or matches the folder already saved.
        if (folder is null || PathComparison.Match(folder, settings.ModelFolder)) return;
        session.Settings.Save(settings.WithModelFolder(folder));
    }

    /// <summary>Records a model's size against its profile once, so the settings page can
    /// say approximately without re-stating the file every time it opens.</summary>
    private static void RememberModelSize(IVaultSession session, string fileName, long size)
    {
        var settings = session.Settings.Get();
        var profile = settings.ProfileFor(fileName);
        // Only worth a write when the value is new.
        if (profile.FileSizeBytes == size) return;
        session.Settings.Save(settings.WithProfile(profile with { FileSizeBytes = size }));
    }

    /// <summary>Activity name for the one-shot system backfill. Held on the host so a
    /// vault-switch back to this vault sees the claim.</summary>
    private const string BackfillActivityName = "entities-backfill";

    /// <summary>Activity name for syncing the embedding index with the loaded chat model.
    /// Claimed on the service's first load rather than assumed: a vault can open with a
    /// model already loaded, and then no state change ever fires.</summary>
    private const string EmbeddingSyncActivityName = "embedding-sync";

    public void Dispose()
    {
        // Without this the engine's event would keep calling into a disposed view model.
        _engine.StateChanged -= OnEngineStateChanged;
        (RightPane as IDisposable)?.Dispose();
    }
}
