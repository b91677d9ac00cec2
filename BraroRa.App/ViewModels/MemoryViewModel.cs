/*
 * Lists the stored memories as editable rows and keeps the list current. The constructor loads it
 * through Reload and then subscribes to MemoriesChanged. That event and every change to the search
 * query both go through ShowAsync, which reloads the full list when the query is blank and
 * otherwise searches, cancelling any search still running. Fill builds MemoryItemViewModel rows
 * and labels them with the conversation titles that the last Reload cached. Pinning, export and
 * import call the memory service, and export and import share RunArchiveAsync, which owns the busy
 * flag, the passphrase copy and the error wording.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Retrieval;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// The memory screen: every remembered item with its kind and scope, a search over them, pinning a
/// new fact, and moving notes out to and in from an encrypted archive. Follows MemoriesChanged
/// until disposed.
/// </summary>
public partial class MemoryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Caps search results only; the full list in Reload has no limit.
    /// </summary>
    private const int SearchLimit = 50;
    private readonly IMemoryService _memory;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Maps conversation id to title; Reload fills it and Fill reads it for each row's scope label,
    /// so a memory whose conversation is absent gets a null title.
    /// </summary>
    private readonly Dictionary<long, string> _titles = new();
    /// <summary>
    /// The token source of the latest search; each searching ShowAsync replaces it, and the next
    /// ShowAsync or Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _search;

    public MemoryViewModel(IMemoryService memory, IDialogService dialogs)
    {
        _memory = memory;
        _dialogs = dialogs;
        Reload();
        // The subscription lasts until Dispose removes it; until then the service's event holds a
        // reference to this view model.
        _memory.MemoriesChanged += OnMemoriesChanged;
    }

    public ObservableCollection<MemoryItemViewModel> Items { get; } = new();
    public ObservableCollection<ImportScopeOption> PinScopes { get; } = new();
    /// <summary>The same conversations as <see cref="PinScopes"/>, chosen apart from them.</summary>
    public ObservableCollection<ImportScopeOption> ImportScopes { get; } = new();

    /// <summary>
    /// Besides IsSearching, a change here triggers OnSearchQueryChanged, which runs ShowAsync.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearching))]
    private string _searchQuery = "";
    /// <summary>
    /// Both the text and the scope feed CanAddPinned, so either change re-evaluates the Add
    /// command.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddPinnedCommand))]
    private string _newPinned = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddPinnedCommand))]
    private ImportScopeOption? _selectedPinScope;
    [ObservableProperty] private ImportScopeOption? _selectedImportScope;
    [ObservableProperty] private bool _importShared;
    [ObservableProperty] private bool _showArchivePanel;
    [ObservableProperty] private string _archivePassphrase = "";
    [ObservableProperty] private string _archiveConfirm = "";
    /// <summary>
    /// While an archive job runs, both Export and Import are disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCommand), nameof(ImportCommand))]
    private bool _archiveBusy;
    [ObservableProperty] private string? _archiveMessage;
    [ObservableProperty] private string? _emptyHint;

    /// <summary>
    /// A whitespace-only query counts as no query, so "  " shows the full list.
    /// </summary>
    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchQuery);
    public bool HasConversations => PinScopes.Count > 0;

    /// <summary>Why nothing can be pinned or imported yet; empty once a conversation exists.</summary>
    public string ScopeBlocker => HasConversations ? ""
        : "Every memory belongs to a conversation. Start one first, then come back to pin or import.";

    partial void OnSearchQueryChanged(string value) => _ = ShowAsync();

    private void OnMemoriesChanged()
    {
        // The event may arrive off the UI thread, and the bound collections must be changed on it,
        // so the call is posted there when needed.
        if (Dispatcher.UIThread.CheckAccess()) _ = ShowAsync();
        else Dispatcher.UIThread.Post(() => _ = ShowAsync());
    }

    private void Reload()
    {
        // The previous choices are kept by conversation id across reloads.
        long? pin = SelectedPinScope?.ConversationId, import = SelectedImportScope?.ConversationId;
        PinScopes.Clear();
        ImportScopes.Clear();
        _titles.Clear();
        foreach (var conversation in _memory.ListConversations().OrderByDescending(c => c.UpdatedUtc))
        {
            _titles[conversation.Id] = conversation.Title;
            PinScopes.Add(new ImportScopeOption(conversation.Id, conversation.Title));
            ImportScopes.Add(new ImportScopeOption(conversation.Id, conversation.Title));
        }
        // Example: if conversation 7 was selected and is still listed, it stays selected;
        // otherwise the first entry, the most recently updated conversation, is chosen, or null
        // when there are none.
        SelectedPinScope = PinScopes.FirstOrDefault(s => s.ConversationId == pin) ?? PinScopes.FirstOrDefault();
        SelectedImportScope = ImportScopes.FirstOrDefault(s => s.ConversationId == import) ?? ImportScopes.FirstOrDefault();
        // These two properties are computed from PinScopes, so their change is raised by hand
        // after the refill.
        OnPropertyChanged(nameof(HasConversations));
        OnPropertyChanged(nameof(ScopeBlocker));
        // The full list is shown newest first, with no match kind, so its rows show no match
        // reason.
        Fill(_memory.GetAll().OrderByDescending(m => m.CreatedUtc).Select(m => (m, (MemoryMatchKind?)null)));
    }

    /// <summary>Shows the whole list, or the search results while a query is typed; a later query wins.</summary>
    private async Task ShowAsync()
    {
        // Cancels first, even for a blank query, so a late search result cannot overwrite the
        // reloaded full list.
        _search?.Cancel();
        if (!IsSearching)
        {
            Reload();
            return;
        }
        // The local cts keeps this search's own token for the check below, even after a later call
        // replaces _search.
        var cts = _search = new CancellationTokenSource();
        try
        {
            var results = await _memory.SearchAsync(SearchQuery.Trim(), SearchLimit, cts.Token);
            // A later query may cancel this search after SearchAsync has already returned; its
            // results are then dropped.
            if (cts.IsCancellationRequested) return;
            Fill(results.Select(r => (r.Memory, (MemoryMatchKind?)r.MatchKind)));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Fill(IEnumerable<(Memory Memory, MemoryMatchKind? Match)> rows)
    {
        Items.Clear();
        foreach (var (memory, match) in rows)
            Items.Add(new MemoryItemViewModel(memory, match,
                memory.ConversationId is { } id ? _titles.GetValueOrDefault(id) : null, _memory));
        // Null when rows exist; otherwise the wording depends on whether a search produced nothing
        // or nothing is stored at all.
        EmptyHint = Items.Count > 0 ? null
            : IsSearching ? $"Nothing remembered matches “{SearchQuery.Trim()}”."
            : "Nothing is remembered yet. Pin a fact above, or ask the AI to remember something in a chat.";
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = "";

    private bool CanAddPinned => !string.IsNullOrWhiteSpace(NewPinned) && SelectedPinScope != null;

    [RelayCommand(CanExecute = nameof(CanAddPinned))]
    private void AddPinned()
    {
        // Repeats the CanExecute test, so a direct call with blank text or no scope does nothing.
        if (!CanAddPinned) return;
        _memory.AddPinned(NewPinned.Trim(), SelectedPinScope!.ConversationId);
        // Emptying the field also disables the command again.
        NewPinned = "";
    }

    [RelayCommand(CanExecute = nameof(CanRunArchive))]
    private async Task ExportAsync()
    {
        ArchiveMessage = null;
        // Checks run in order: at least 8 characters, a matching confirmation, then the save
        // dialog. For example, "1234567" stops at the first check, and a cancelled dialog returns
        // null, so nothing runs.
        if (ArchivePassphrase.Length < 8)
            ArchiveMessage = "The archive passphrase needs at least 8 characters.";
        else if (ArchivePassphrase != ArchiveConfirm)
            ArchiveMessage = "The passphrase and its confirmation are different.";
        else if (await _dialogs.PickArchiveSavePathAsync($"memories-{DateTime.Now:yyyy-MM-dd}") is { } path)
            await RunArchiveAsync(async passphrase =>
            {
                var result = await _memory.ExportAsync(path, passphrase, CancellationToken.None);
                return $"Exported {Count(result.Exported)} to {Path.GetFileName(path)}.";
            });
    }

    [RelayCommand(CanExecute = nameof(CanRunArchive))]
    private async Task ImportAsync()
    {
        ArchiveMessage = null;
        // With no conversations SelectedImportScope is null, and the message reuses ScopeBlocker;
        // any non-empty passphrase goes on, since the length rule applies only to export.
        if (SelectedImportScope is not { } scope)
            ArchiveMessage = ScopeBlocker;
        else if (ArchivePassphrase.Length == 0)
            ArchiveMessage = "Enter the passphrase the archive was exported with.";
        else if (await _dialogs.PickArchiveOpenPathAsync() is { } path)
            await RunArchiveAsync(async passphrase =>
            {
                var result = await _memory.ImportAsync(path, passphrase, scope.ConversationId, ImportShared, CancellationToken.None);
                // Example: 4 imported and 2 duplicates gives "Imported 4 memories into “Work”; 2
                // memories already here, skipped."
                return $"Imported {Count(result.Imported)} into “{scope.Display}”"
                    + (result.DuplicatesSkipped > 0 ? $"; {Count(result.DuplicatesSkipped)} already here, skipped." : ".");
            });
    }

    private bool CanRunArchive => !ArchiveBusy;

    private async Task RunArchiveAsync(Func<char[], Task<string>> work)
    {
        // Set before any work, so both archive commands are disabled for the whole job.
        ArchiveBusy = true;
        // A char copy of the passphrase, wiped once the archive is done with it.
        var passphrase = ArchivePassphrase.ToCharArray();
        try
        {
            ArchiveMessage = await work(passphrase);
            // The fields are emptied only on success; after a failure they keep their text for
            // another try.
            ArchivePassphrase = ArchiveConfirm = "";
        }
        catch (VaultAuthenticationException)
        {
            // An authentication failure from the vault layer gets this fixed message.
            ArchiveMessage = "Wrong passphrase for this archive: nothing was imported.";
        }
        catch (InvalidDataException e)
        {
            ArchiveMessage = "The archive is damaged and cannot be read. " + e.Message;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these exception types are reworded; any other exception leaves this method.
            ArchiveMessage = "That did not work: " + e.Message;
        }
        finally
        {
            // Runs on success and on every failure, so the char copy is always zeroed and the busy
            // flag reset.
            Array.Clear(passphrase);
            ArchiveBusy = false;
        }
    }

    /// <summary>
    /// 1 gives "1 memory", and 3 or 0 give "3 memories" or "0 memories".
    /// </summary>
    private static string Count(int n) => n == 1 ? "1 memory" : $"{n} memories";

    public void Dispose()
    {
        _memory.MemoriesChanged -= OnMemoriesChanged;
        // Stops any search still in flight, so it cannot refill Items after disposal.
        _search?.Cancel();
    }
}

/// <summary>One remembered item: its text to edit, whether all conversations recall it, and a confirmed delete.</summary>
public partial class MemoryItemViewModel : ObservableObject
{
    private readonly IMemoryService _memory;

    public MemoryItemViewModel(Memory memory, MemoryMatchKind? match, string? conversationTitle, IMemoryService service)
    {
        _memory = service;
        Id = memory.Id;
        // Kinds without a label here show their enum name.
        KindLabel = memory.Kind switch
        {
            MemoryKind.Manual => "Pinned",
            MemoryKind.ChatMemory => "From chat",
            _ => memory.Kind.ToString(),
        };
        // A null match, as in the full list, gives "", so HasMatchReason is false.
        MatchReason = match switch
        {
            MemoryMatchKind.Semantic => "similar meaning",
            MemoryMatchKind.Keyword => "same words",
            _ => "",
        };
        // The backing fields are set directly, so OnSharedChanged does not run during construction
        // and write the value back to the service.
        _editText = memory.Text;
        _shared = memory.Shared;
        HasConversation = memory.ConversationId != null;
        // A memory with no conversation title, including one with no conversation, gets the plain
        // label.
        ScopeLabel = conversationTitle is null ? "All conversations" : $"All conversations (kept in “{conversationTitle}”)";
    }

    public long Id { get; }
    public string KindLabel { get; }
    public string MatchReason { get; }
    public bool HasMatchReason => MatchReason.Length > 0;
    public string ScopeLabel { get; }
    private bool HasConversation { get; }

    /// <summary>
    /// A memory with no conversation is reachable only while shared, so it can be shared here but
    /// not unshared; the assign screen gives it a conversation.
    /// </summary>
    public bool CanShare => HasConversation || !Shared;

    [ObservableProperty] private string _editText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanShare))] private bool _shared;
    [ObservableProperty] private bool _isConfirmingDelete;

    /// <summary>
    /// Every toggle is written to the service at once; there is no separate save.
    /// </summary>
    partial void OnSharedChanged(bool value) => _memory.SetMemoryShared(Id, value);

    [RelayCommand]
    private void Save()
    {
        // Blank text is ignored rather than saved, and surrounding spaces are trimmed.
        if (!string.IsNullOrWhiteSpace(EditText)) _memory.UpdateMemory(Id, EditText.Trim());
    }

    [RelayCommand]
    private void ConfirmDelete() => IsConfirmingDelete = true;

    [RelayCommand]
    private void CancelDelete() => IsConfirmingDelete = false;

    /// <summary>
    /// Only asks the service to delete; this row does not remove itself from any list.
    /// </summary>
    [RelayCommand]
    private void Delete() => _memory.DeleteMemory(Id);
}
