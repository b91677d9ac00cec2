using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Inference;
using BraroRa.Core.Settings;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// The one place that gets a GGUF model connected. A chosen model is only saved when it loads,
/// so a model that cannot load never becomes the recorded choice.
/// </summary>
public partial class ChooseModelViewModel : ViewModelBase, IDisposable
{
	private readonly INavigationService _navigation;
	private readonly IVaultSessionHost _host;
	private readonly IInferenceRouter _engine;
	private readonly IDialogService _dialogs;
	private readonly IModelSetupService _models;
	private readonly IVaultEntryRouter _router;

	public ObservableCollection<ModelOption> Models { get; } = [];

	/// <summary>True on the page a brand-new vault is opened on; false when a later change picks a model.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StepLabel), nameof(Introduction))]
	private bool _isFirstRun;

	[ObservableProperty] [NotifyCanExecuteChangedFor(nameof(UseModelCommand))] [NotifyPropertyChangedFor(nameof(Blocker), nameof(SelectedModelFit))]
	private ModelOption? _selectedModel;

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(Blocker))]
	private string? _modelFolder;

	[ObservableProperty] [NotifyCanExecuteChangedFor(nameof(UseModelCommand), nameof(PickModelFolderCommand))] [NotifyPropertyChangedFor(nameof(Blocker))]
	private bool _isBusy;

	[ObservableProperty]
	private string? _errorMessage;

	/// <summary>What the inference engine detected on this machine.</summary>
	[ObservableProperty]
	private string _hardwareSummary = "";

	/// <summary>Shown when some models in the folder are left out.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasExcludedModels))]
	private string _excludedModelNote = "";

	/// <summary>The engine's model load state.</summary>
	[ObservableProperty]
	private string _modelState = "";

	public string StepLabel => IsFirstRun ? "Step 2 of 2" : "";
	public string Introduction => IsFirstRun
		? "Your vault is created. One thing left: the model that talks with you."
		: "This vault has no model yet. Choose one to carry on.";

	public bool HasExcludedModels => !string.IsNullOrEmpty(ExcludedModelNote);

	public string SelectedModelFit => SelectedModel?.Fit.Hint ?? "";

	/// <summary>Why the button would not work right now, or null when it would.</summary>
	public string? Blocker
	{
		get
		{
			// While busy the list may be half rebuilt, so no blocker is shown.
			if (IsBusy) return null;
			if (string.IsNullOrWhiteSpace(ModelFolder)) return "Choose the folder your .gguf model file is in.";
			if (Models.Count == 0) return "No .gguf chat models in that folder.";
			if (SelectedModel is null) return "Choose which model to use.";
			return null;
		}
	}

	/// <summary>
	/// Each refresh is numbered, so one that finishes after a later one cannot empty its list or alter
	/// its selection and busy state.
	/// </summary>
	private int _refreshSequence;

	public ChooseModelViewModel(
		INavigationService navigation,
		IVaultSessionHost host,
		IInferenceRouter engine,
		IDialogService dialogs,
		IModelSetupService models,
		IVaultEntryRouter router)
	{
		_navigation = navigation;
		_host = host;
		_engine = engine;
		_dialogs = dialogs;
		_models = models;
		_router = router;

		var session = _host.Current;
		// Settings are only read from an unlocked session. Otherwise the folder stays empty and
		// Blocker asks for one.
		if (session is not null && !session.IsLocked)
		{
			var settings = session.Settings.Get();
			_engine.ConfigureNative(settings.CustomNativeLibraryPath);
			_modelFolder = settings.ModelFolder;
		}
		_hardwareSummary = _engine.DescribeHardware();
		_engine.StateChanged += OnEngineStateChanged;
		// The constructor cannot await. RefreshAsync reports failures through ErrorMessage.
		_ = RefreshAsync();
	}

	private async Task RefreshAsync()
	{
		var sequence = ++_refreshSequence;
		IsBusy = true;
		ErrorMessage = null;
		try
		{
			var folder = ModelFolder;
			// The folder is read before the background work starts, so changing ModelFolder
			// afterwards does not change which folder this refresh lists.
			var listing = await Task.Run(() => _models.List(folder));
			// A refresh that finished after a newer one started returns here, so it cannot
			// overwrite the newer listing or selection.
			if (sequence != _refreshSequence) return;
			var previousPath = SelectedModel?.Model.FullPath;
			Models.Clear();
			foreach (var option in listing.Models) Models.Add(option);
			ExcludedModelNote = listing.ExcludedNote;
			// The earlier pick is kept when its full path is still listed. Otherwise a single
			// model is picked for the user, and with two or more models nothing is picked.
			SelectedModel = Models.FirstOrDefault(m => m.Model.FullPath == previousPath)
				?? (Models.Count == 1 ? Models[0] : null);
			HardwareSummary = _engine.DescribeHardware();
		}
		catch (Exception ex)
		{
			if (sequence != _refreshSequence) return;
			ErrorMessage = $"Could not read that folder: {ex.Message}";
		}
		finally
		{
			// Only the newest refresh may rebind the controls; one that lost the race must not
			// clear busy while the winning refresh is still reading the folder.
			if (sequence == _refreshSequence)
			{
				IsBusy = false;
				// Blocker depends on Models.Count, which raises no change notice of its own, so it
				// is raised once the list is rebuilt.
				OnPropertyChanged(nameof(Blocker));
			}
		}
	}

	[RelayCommand(CanExecute = nameof(CanPickFolder))]
	private async Task PickModelFolderAsync()
	{
		ErrorMessage = null;
		var folder = await _dialogs.PickFolderAsync("Choose your model (GGUF) folder");
		// A cancelled or empty pick leaves the folder and the list as they were.
		if (string.IsNullOrWhiteSpace(folder)) return;
		ModelFolder = folder;
		_models.RememberFolder(folder);
		await RefreshAsync();
	}

	[RelayCommand(CanExecute = nameof(CanUseModel))]
	private async Task UseModelAsync()
	{
		var model = SelectedModel;
		if (model is null) return;
		ErrorMessage = null;
		IsBusy = true;
		_host.SuspendAutoLock();   // a long first load must not be cut short by the idle timer
		try
		{
			await _models.LoadAndPersistAsync(model, _host.SessionToken);
			// This only moves on once the model has loaded and been saved, so a failure keeps the
			// user here.
			_router.Continue();
		}
		catch (OperationCanceledException)
		{
			ErrorMessage = "The vault locked while the model was loading.";
		}
		catch (Exception ex)
		{
			ErrorMessage = $"Could not load that model: {ex.Message}";
		}
		finally
		{
			_host.ResumeAutoLock();
			IsBusy = false;
		}
	}

	/// <summary>Locks the vault, leaving this page.</summary>
	[RelayCommand]
	private void CloseVault() => _host.Lock(LockReason.Manual);

	private bool CanUseModel => !IsBusy && SelectedModel is not null;
	private bool CanPickFolder => !IsBusy;

	/// <summary>Keeps the engine's own state in sight, since loading a model can take a while.</summary>
	private void OnEngineStateChanged(ModelLoadState state) => Dispatcher.UIThread.Post(() =>
		ModelState = state switch
		{
			ModelLoadState.Loading => "Loading…",
			ModelLoadState.Loaded => $"Loaded on {(_engine.EffectiveGpuLayers > 0 ? $"GPU ({_engine.EffectiveGpuLayers} layers)" : "CPU")}",
			ModelLoadState.Failed => "Failed to load",
			ModelLoadState.Unloading => "Unloading…",
			_ => "",
		});

	/// <summary>
	/// Until the handler is removed, the engine holds a reference to this view model.
	/// </summary>
	public void Dispose() => _engine.StateChanged -= OnEngineStateChanged;
}
