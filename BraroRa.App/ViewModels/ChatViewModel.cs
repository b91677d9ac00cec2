using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Settings;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// One conversation: its messages, the composer, the conversation and model settings panel and the
/// context meter. The reply itself runs in <see cref="IConversationGenerationService"/>, so leaving
/// the chat mid-reply loses nothing, and opening it again picks the reply up where it is.
/// </summary>
public sealed partial class ChatViewModel : ViewModelBase, IDisposable
{
    /// <summary>The meter bar's width in pixels; token counts are scaled to it.</summary>
    private const double MeterWidth = 300;
    /// <summary>Turns handed to the memory layer as the recent conversation.</summary>
    private const int RecentTurnCount = 6;
    /// <summary>The engine's defaults for what a profile does not record (the repeat penalty).</summary>
    private static readonly GenerationRequest Defaults = new(0, []);

    private readonly IVaultSessionHost _host;
    private readonly IInferenceRouter _engine;
    private readonly IMemoryService _memory;
    private readonly IConversationGenerationService _generations;
    private readonly Conversation _conversation;
    private IReadOnlyList<Persona> _personas = [];
    private ConversationGeneration? _generation;
    private ChatMessageViewModel? _reply;
    private int _system, _pinned, _summary, _retrieved, _history, _context;

    public ChatViewModel(IVaultSessionHost host, IInferenceRouter engine, IMemoryService memory,
        IConversationGenerationService generations, Conversation conversation)
    {
        _host = host;
        _engine = engine;
        _memory = memory;
        _generations = generations;
        _conversation = conversation;

        if (Session is { } session)
        {
            var remembered = _memory.GetAll().Select(m => m.Text).ToHashSet();
            foreach (var m in session.Conversations.GetMessages(conversation.Id).Where(m => m.Role != MessageRole.System))
                Messages.Add(Bubble(m, remembered.Contains(m.Content)));
            _personas = session.Personas.GetAll();
            LoadDrafts(session);
            RefreshMeter();
        }
        // A reply still running from an earlier visit carries on in this view.
        var running = generations.Current(conversation.Id);
        if (running.IsRunning) Attach(running);
        _engine.StateChanged += OnEngineStateChanged;
    }

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();

    public string Title => _conversation.Title;

    public string PersonaLine =>
        !string.IsNullOrWhiteSpace(_conversation.PersonaName) ? $"Persona: {_conversation.PersonaName}"
        : string.IsNullOrWhiteSpace(_conversation.Persona) ? "No persona" : "Persona: unnamed";

    [ObservableProperty] private bool _isPanelOpen;
    [ObservableProperty] private string? _deleteStatus;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _input = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(StopCommand), nameof(ReloadModelCommand))]
    private bool _isGenerating;

    private IVaultSession? Session => _host.Current is { IsLocked: false } session ? session : null;

    private string AssistantLabel => string.IsNullOrWhiteSpace(_conversation.PersonaName) ? "Diary" : _conversation.PersonaName;

    // ---- Sending ----

    private bool CanSend => !IsGenerating && !string.IsNullOrWhiteSpace(Input);

    /// <summary>
    /// Stores and indexes the user's message, builds the memory block for it, and starts the reply
    /// with the profile's sampling under this conversation's overrides.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        if (Session is not { } session) return;
        var text = Input.Trim();
        Input = "";
        DeleteStatus = null;
        IsGenerating = true;
        var history = session.Conversations.GetMessages(_conversation.Id).Where(m => m.Role != MessageRole.System).ToList();
        var message = session.Conversations.AddMessage(_conversation.Id, MessageRole.User, text);
        Messages.Add(Bubble(message, false));
        _memory.IndexTurn(_conversation.Id, message.Id, MessageRole.User, text);

        var profile = Profile(session.Settings.Get());
        var plan = Plan(profile, text);
        MemoryContext context;
        try
        {
            var recent = history.TakeLast(RecentTurnCount).Select(m => new ChatTurn(m.Role, m.Content)).ToList();
            context = await _memory.BuildContextAsync(_conversation.Id, text, recent, plan.Budget,
                block => Fit(history, plan.Room - block).FirstOrDefault()?.Id ?? long.MaxValue, _host.SessionToken);
        }
        catch (OperationCanceledException)
        {
            IsGenerating = false;
            return;
        }
        catch (Exception)
        {
            // A failing memory layer leaves the reply without memories rather than without a reply.
            context = MemoryContext.Empty;
        }
        var visible = Fit(history, plan.Room - context.BlockTokens);
        ShowMeter(plan.System, context, visible.Sum(m => MemoryService.Tokens(m.Content)) + MemoryService.Tokens(text), plan.Context);

        var turns = new List<ChatTurn> { new(MessageRole.System, SystemPrompt(context.Block)) };
        turns.AddRange(visible.Select(m => new ChatTurn(m.Role, m.Content)));
        turns.Add(new ChatTurn(MessageRole.User, text));
        var o = _conversation.Settings;
        var request = new GenerationRequest(_conversation.Id, turns)
        {
            Temperature = o?.Temperature ?? profile.Temperature,
            TopP = o?.TopP ?? profile.TopP,
            RepeatPenalty = o?.RepeatPenalty ?? Defaults.RepeatPenalty,
            MaxTokens = o?.MaxTokens ?? profile.MaxTokens,
        };
        Attach(_generations.Start(request));
    }

    private bool CanStop => IsGenerating;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop() => _generations.Stop(_conversation.Id);

    /// <summary>Shows the generation in a reply bubble from its text so far, then follows it.</summary>
    private void Attach(ConversationGeneration generation)
    {
        _generation = generation;
        IsGenerating = true;
        _reply = new ChatMessageViewModel(false, AssistantLabel, DateTimeOffset.Now) { ReasoningHeader = "Thinking…" };
        Messages.Add(_reply);
        generation.Delta += OnDelta;
        generation.Completed += OnCompleted;
        ShowSoFar();
        // It may have finished before the handlers were in place.
        if (!generation.IsRunning) Complete();
    }

    // The generation raises its events on the engine's thread; the bubble changes on the UI thread.
    private void OnDelta(string reasoning, string answer) => Dispatcher.UIThread.Post(ShowSoFar);

    private void OnCompleted() => Dispatcher.UIThread.Post(Complete);

    private void ShowSoFar()
    {
        if (_generation is null || _reply is null) return;
        (_reply.Reasoning, _reply.Answer) = _generation.TextSoFar;
    }

    /// <summary>Swaps the streamed bubble for the stored reply. Runs once per generation.</summary>
    private void Complete()
    {
        if (_generation is not { IsRunning: false } generation || _reply is null) return;
        Detach();
        if (generation.Saved is { } saved)
            _reply.Show(saved);
        else
        {
            _reply.ReasoningHeader = "Reasoning";
            _reply.Answer = _engine.State == ModelLoadState.Loaded ? "*No reply.*" : "*No reply: no model is loaded.*";
        }
        _reply = null;
        IsGenerating = false;
        RefreshMeter();
    }

    private void Detach()
    {
        if (_generation is null) return;
        _generation.Delta -= OnDelta;
        _generation.Completed -= OnCompleted;
        _generation = null;
    }

    // ---- Bubble commands ----

    /// <summary>Puts the bubble's moment into the input, where the memory layer can find it.</summary>
    [RelayCommand]
    private void ReferenceBubble(ChatMessageViewModel message) => Input = $"{Input.TrimEnd()} [{message.TimeLabel}] ".TrimStart();

    [RelayCommand]
    private void RememberBubble(ChatMessageViewModel message)
    {
        if (message.Remembered || !message.CanDelete || Session is null) return;
        _memory.AddPinned(message.Answer, _conversation.Id);
        message.Remembered = true;
        RefreshMeter();
    }

    /// <summary>Only one bubble asks at a time.</summary>
    [RelayCommand]
    private void ConfirmDeleteBubble(ChatMessageViewModel message)
    {
        foreach (var m in Messages) m.IsConfirmingDelete = false;
        message.IsConfirmingDelete = true;
    }

    [RelayCommand]
    private void CancelDeleteBubble(ChatMessageViewModel message) => message.IsConfirmingDelete = false;

    /// <summary>Forgets the message through the memory layer, with the memories taken from it.</summary>
    [RelayCommand]
    private async Task DeleteBubbleAsync(ChatMessageViewModel message)
    {
        message.IsConfirmingDelete = false;
        if (!message.CanDelete || Session is null) return;
        var result = await _memory.ForgetMessageAsync(_conversation.Id, message.Id, _host.SessionToken);
        if (!result.Forgotten)
        {
            DeleteStatus = "That entry could not be deleted.";
            return;
        }
        Messages.Remove(message);
        DeleteStatus = result.MemoriesRemoved switch
        {
            0 => "Entry deleted.",
            1 => "Entry deleted, with the 1 memory taken from it.",
            var n => $"Entry deleted, with the {n} memories taken from it.",
        };
        RefreshMeter();
    }

    // ---- Conversation and model settings ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PanelBlocker)), NotifyCanExecuteChangedFor(nameof(SavePanelCommand))]
    private string _draftTitle = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SavedPersonaLabel))]
    private string _draftPersonaName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SavedPersonaLabel))]
    private string _draftPrompt = "";

    [ObservableProperty] private decimal? _draftTemperature;
    [ObservableProperty] private decimal? _draftTopP;
    [ObservableProperty] private decimal? _draftRepeatPenalty;
    [ObservableProperty] private decimal? _draftMaxTokens;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReloadNote))] private int _draftContextSize;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReloadNote))] private bool _draftGpuAuto;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReloadNote))] private int _draftGpuLayers;
    [ObservableProperty] private string? _panelStatus;

    /// <summary>How the model would sit between the graphics card and RAM with the drafts.</summary>
    public ModelSplitMeter Split { get; } = new();

    public string? PanelBlocker => string.IsNullOrWhiteSpace(DraftTitle) ? "A conversation needs a title." : null;

    /// <summary>Said while the loaded model runs with another window or offload than the drafts.</summary>
    public string? ReloadNote =>
        _engine.State == ModelLoadState.Loaded
        && (DraftContextSize != _engine.ActiveContextSize || (!DraftGpuAuto && DraftGpuLayers != _engine.EffectiveGpuLayers))
            ? "Reload the model for the new context window and GPU layers to take effect."
            : null;

    private Persona? SavedPersona => _personas.FirstOrDefault(p => p.Name == DraftPersonaName.Trim());

    /// <summary>Offered when a saved persona of this name holds another text than the prompt here.</summary>
    public string? SavedPersonaLabel =>
        SavedPersona is { } p && !string.IsNullOrWhiteSpace(DraftPrompt) && p.Text != DraftPrompt.Trim()
            ? $"Update the saved persona “{p.Name}” with this prompt"
            : null;

    partial void OnDraftContextSizeChanged(int value) => Split.Update(value, DraftGpuAuto, DraftGpuLayers);
    partial void OnDraftGpuAutoChanged(bool value) => Split.Update(DraftContextSize, value, DraftGpuLayers);
    partial void OnDraftGpuLayersChanged(int value) => Split.Update(DraftContextSize, DraftGpuAuto, value);

    /// <summary>The drafts start on what applies now: this conversation's overrides over the profile.</summary>
    private void LoadDrafts(IVaultSession session)
    {
        var p = Profile(session.Settings.Get());
        var o = _conversation.Settings;
        DraftTitle = _conversation.Title;
        DraftPersonaName = _conversation.PersonaName ?? "";
        DraftPrompt = _conversation.Persona ?? "";
        DraftTemperature = (decimal)(o?.Temperature ?? p.Temperature);
        DraftTopP = (decimal)(o?.TopP ?? p.TopP);
        DraftRepeatPenalty = (decimal)(o?.RepeatPenalty ?? Defaults.RepeatPenalty);
        DraftMaxTokens = o?.MaxTokens ?? p.MaxTokens;
        var gpu = o?.GpuLayerCount ?? p.GpuLayerCount;
        DraftGpuAuto = gpu < 0;
        DraftGpuLayers = Math.Max(0, gpu);
        DraftContextSize = o?.ContextSize ?? p.ContextSize;
        Split.Refresh(_engine.ActiveModel is { } model ? _engine.EstimateGpuFit(model) : null, DraftContextSize, DraftGpuAuto, DraftGpuLayers);
    }

    private bool CanSavePanel => PanelBlocker is null;

    /// <summary>
    /// Saves the title, the persona and, as overrides for this conversation only, every draft that
    /// differs from the model's profile.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSavePanel))]
    private void SavePanel()
    {
        if (Session is not { } session) return;
        var p = Profile(session.Settings.Get());
        var gpu = DraftGpuAuto ? -1 : DraftGpuLayers;
        var overrides = new ConversationSettings
        {
            Temperature = Differs((float?)DraftTemperature, p.Temperature),
            TopP = Differs((float?)DraftTopP, p.TopP),
            RepeatPenalty = Differs((float?)DraftRepeatPenalty, Defaults.RepeatPenalty),
            MaxTokens = Differs((int?)DraftMaxTokens, p.MaxTokens),
            ContextSize = Differs(DraftContextSize, p.ContextSize),
            // Any negative count is automatic, so automatic over an automatic profile is no override.
            GpuLayerCount = gpu < 0 && p.GpuLayerCount < 0 ? null : Differs(gpu, p.GpuLayerCount),
        };
        _conversation.Title = DraftTitle.Trim();
        _conversation.PersonaName = string.IsNullOrWhiteSpace(DraftPersonaName) ? null : DraftPersonaName.Trim();
        _conversation.Persona = string.IsNullOrWhiteSpace(DraftPrompt) ? null : DraftPrompt.Trim();
        _conversation.Settings = overrides.IsEmpty ? null : overrides;
        session.Conversations.Update(_conversation);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PersonaLine));
        PanelStatus = "Saved for this conversation.";
        RefreshMeter();
    }

    private bool CanReload => !IsGenerating;

    /// <summary>Saves the panel, then loads the model again with this conversation's window and offload.</summary>
    [RelayCommand(CanExecute = nameof(CanReload))]
    private async Task ReloadModelAsync()
    {
        if (!CanSavePanel) return;
        SavePanel();
        if (Session is not { } session || _engine.ActiveModel is not { } model)
        {
            PanelStatus = "No model is loaded to reload.";
            return;
        }
        var settings = session.Settings.Get();
        PanelStatus = "Reloading the model…";
        try
        {
            await _engine.LoadAsync(model, settings.ProfileFor(model.FileName)
                .ToLoadParams(settings.CustomNativeLibraryPath, _conversation.Settings), _host.SessionToken);
            PanelStatus = $"Reloaded with a {_engine.ActiveContextSize:n0}-token context window.";
        }
        catch (Exception e)
        {
            PanelStatus = "The model could not be reloaded: " + e.Message;
        }
        OnPropertyChanged(nameof(ReloadNote));
        RefreshMeter();
    }

    [RelayCommand]
    private void UpdateSavedPersona()
    {
        if (Session is not { } session || SavedPersona is not { } p) return;
        session.Personas.Update(p.Id, p.Name, DraftPrompt.Trim());
        _personas = session.Personas.GetAll();
        OnPropertyChanged(nameof(SavedPersonaLabel));
        PanelStatus = $"The saved persona “{p.Name}” now holds this prompt.";
    }

    private static T? Differs<T>(T? value, T profile) where T : struct => value is { } v && !v.Equals(profile) ? v : null;

    // ---- Context meter ----

    public int SystemTokens => _system;
    public int PinnedTokens => _pinned;
    public int SummaryTokens => _summary;
    public int RetrievedTokens => _retrieved;
    public int HistoryTokens => _history;
    public int FreeTokens => Math.Max(0, _context - Used);
    public double SystemBarWidth => Bar(_system);
    public double PinnedBarWidth => Bar(_pinned);
    public double SummaryBarWidth => Bar(_summary);
    public double RetrievedBarWidth => Bar(_retrieved);
    public double HistoryBarWidth => Bar(_history);
    public string PinnedNote { get; private set; } = "";
    public string MemoryNote { get; private set; } = "";
    public string MeterTotal => $"{Used:n0} of {_context:n0} tokens in use";

    private int Used => _system + _pinned + _summary + _retrieved + _history;

    private double Bar(int tokens) => _context <= 0 ? 0 : MeterWidth * tokens / _context;

    /// <summary>What the next turn would hold now, from the memory layer's preview.</summary>
    private void RefreshMeter()
    {
        if (Session is not { } session) return;
        var plan = Plan(Profile(session.Settings.Get()), "");
        var context = _memory.PreviewContext(_conversation.Id, plan.Budget);
        var history = session.Conversations.GetMessages(_conversation.Id).Where(m => m.Role != MessageRole.System).ToList();
        ShowMeter(plan.System, context, Fit(history, plan.Room - context.BlockTokens).Sum(m => MemoryService.Tokens(m.Content)), plan.Context);
    }

    private void ShowMeter(int system, MemoryContext context, int history, int contextSize)
    {
        (_system, _pinned, _summary, _retrieved, _history, _context) =
            (system, context.PinnedTokens, context.SummaryTokens, context.RetrievedTokens, history, contextSize);
        (PinnedNote, MemoryNote) = (context.PinnedNote, context.MemoryNote);
        foreach (var name in new[]
                 {
                     nameof(SystemTokens), nameof(PinnedTokens), nameof(SummaryTokens), nameof(RetrievedTokens),
                     nameof(HistoryTokens), nameof(FreeTokens), nameof(SystemBarWidth), nameof(PinnedBarWidth),
                     nameof(SummaryBarWidth), nameof(RetrievedBarWidth), nameof(HistoryBarWidth), nameof(PinnedNote),
                     nameof(MemoryNote), nameof(MeterTotal),
                 })
            OnPropertyChanged(name);
    }

    // ---- The prompt ----

    private ModelProfile Profile(VaultSettings settings) =>
        settings.ProfileFor(_engine.ActiveModel?.FileName ?? settings.ActiveModelFileName ?? "");

    /// <summary>
    /// The window, the system prompt's size, the room left for memories and history once the reply
    /// and the user's text are set aside, and the memories' share of it (a third).
    /// </summary>
    private (int Context, int System, int Room, int Budget) Plan(ModelProfile profile, string userText)
    {
        var context = _engine.State == ModelLoadState.Loaded && _engine.ActiveContextSize > 0
            ? _engine.ActiveContextSize
            : _conversation.Settings?.ContextSize ?? profile.ContextSize;
        var reply = Math.Min(_conversation.Settings?.MaxTokens ?? profile.MaxTokens, context / 4);
        var system = MemoryService.Tokens(SystemPrompt(""));
        var room = Math.Max(0, context - reply - system - MemoryService.Tokens(userText));
        return (context, system, room, room / 3);
    }

    /// <summary>The persona, today's date and time, then the memory block.</summary>
    private string SystemPrompt(string block)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_conversation.Persona)) parts.Add(_conversation.Persona.Trim());
        parts.Add($"It is now {DateTimeOffset.Now.ToString("dddd yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}.");
        if (!string.IsNullOrWhiteSpace(block)) parts.Add(block);
        return string.Join("\n\n", parts);
    }

    /// <summary>The newest messages that fit in the given tokens, oldest first.</summary>
    private static List<Message> Fit(IReadOnlyList<Message> history, int tokens)
    {
        var start = history.Count;
        for (var used = 0; start > 0 && (used += MemoryService.Tokens(history[start - 1].Content)) <= tokens; start--)
        {
        }
        return history.Skip(start).ToList();
    }

    private ChatMessageViewModel Bubble(Message m, bool remembered)
    {
        var bubble = new ChatMessageViewModel(m.Role == MessageRole.User, m.Role == MessageRole.User ? "You" : AssistantLabel,
            m.CreatedUtc) { Remembered = remembered };
        bubble.Show(m);
        return bubble;
    }

    private void OnEngineStateChanged(ModelLoadState state) =>
        Dispatcher.UIThread.Post(() =>
        {
            if (state != ModelLoadState.Loaded) return;
            Split.Refresh(_engine.ActiveModel is { } model ? _engine.EstimateGpuFit(model) : null, DraftContextSize, DraftGpuAuto, DraftGpuLayers);
            OnPropertyChanged(nameof(ReloadNote));
            RefreshMeter();
        });

    /// <summary>Leaves a running reply to the service; this view only stops following it.</summary>
    public void Dispose()
    {
        _engine.StateChanged -= OnEngineStateChanged;
        Detach();
    }
}

/// <summary>One bubble: a stored message, or the reply while it streams.</summary>
public sealed partial class ChatMessageViewModel : ObservableObject
{
    public ChatMessageViewModel(bool isUser, string roleLabel, DateTimeOffset created)
    {
        IsUser = isUser;
        RoleLabel = roleLabel;
        _timeLabel = Stamp(created);
    }

    /// <summary>The stored message's id; 0 until the message is stored.</summary>
    public long Id { get; private set; }
    public bool IsUser { get; }
    public string RoleLabel { get; }

    /// <summary>Local time in the form the memory layer reads back from a message: yyyy-MM-dd HH:mm.</summary>
    [ObservableProperty] private string _timeLabel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowReasoningToggle))]
    private string _reasoning = "";

    [ObservableProperty] private string _answer = "";
    [ObservableProperty] private bool _isReasoningExpanded;
    [ObservableProperty] private string _reasoningHeader = "Reasoning";
    [ObservableProperty] private bool _isConfirmingDelete;
    [ObservableProperty] private bool _remembered;

    /// <summary>Only stored messages can be deleted (or remembered).</summary>
    [ObservableProperty] private bool _canDelete;

    public bool ShowReasoningToggle => Reasoning.Length > 0;

    internal void Show(Message message)
    {
        Id = message.Id;
        TimeLabel = Stamp(message.CreatedUtc);
        Reasoning = message.Reasoning ?? "";
        Answer = message.Content;
        ReasoningHeader = "Reasoning";
        CanDelete = true;
    }

    private static string Stamp(DateTimeOffset time) =>
        time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
