using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;

namespace BraroRa.App.ViewModels;

/// <summary>
/// The one-screen migration: memories captured before conversation scoping have no conversation, so the
/// context matcher can never reach them. This surfaces them (provenance and all) with a
/// scope picker each. Skipping is first-class — "Later" leaves a memory as it is.
/// </summary>
public partial class AssignMemoriesViewModel : ViewModelBase
{
    private readonly IMemoryService _memory;
    private readonly INavigationService _navigation;

    public AssignMemoriesViewModel(IMemoryService memory, INavigationService navigation)
    {
        _memory = memory;
        _navigation = navigation;
        // Filling the lists in the constructor means the screen shows data on first bind, with no
        // separate load step.
        Reload();
    }

    public ObservableCollection<UnassignedMemoryViewModel> Items { get; } = new();

    /// <summary>One entry per conversation, shared by every row's picker.</summary>
    public ObservableCollection<ImportScopeOption> Scopes { get; } = new();

    /// <summary>
    /// Singular wording applies only at exactly one item; zero reads "0 memories ... have".
    /// </summary>
    public string Introduction =>
        $"{Items.Count} {(Items.Count == 1 ? "memory" : "memories")} from before conversation scoping " +
        $"{(Items.Count == 1 ? "has" : "have")} no conversation. " +
        $"{(Items.Count == 1 ? "It won't" : "They won't")} be recalled until you assign " +
        $"{(Items.Count == 1 ? "it" : "them")}.";

    /// <summary>
    /// Why the scope pickers are empty, and what to do about it. Without a conversation
    /// there is no honest way to assign a memory, so this says "create one", not "later".
    /// </summary>
    public string ScopeBlocker => Scopes.Count == 0
        ? "This vault has no conversations yet. Start one and come back, or choose " +
          "“all conversations”, or delete what you no longer want."
        : string.Empty;

    /// <summary>Advancing is never gated on assigning everything.</summary>
    public string ContinueLabel => Items.Count == 0 ? "Continue" : "Later";

    public bool HasItems => Items.Count > 0;

    [RelayCommand]
    private void Continue() => _navigation.NavigateTo<UnlockedViewModel>();

    private void Reload()
    {
        // Conversations first: a memory assigned in this very session should be there to pick.
        Scopes.Clear();
        // Most recently updated conversations come first, so the likeliest target tops every
        // picker.
        foreach (var conversation in _memory.ListConversations().OrderByDescending(c => c.UpdatedUtc))
            Scopes.Add(new ImportScopeOption(conversation.Id, conversation.Title));

        Items.Clear();
        // Every row gets the same Scopes collection and the three callbacks; a row never writes to
        // the service itself.
        foreach (var memory in _memory.GetUnassigned())
            Items.Add(new UnassignedMemoryViewModel(memory, Scopes, Assign, ShareEverywhere, Delete));

        // These properties are computed from the collection counts and are not raised by
        // collection changes, so each Reload must notify them or the text goes stale.
        OnPropertyChanged(nameof(Introduction));
        OnPropertyChanged(nameof(ScopeBlocker));
        OnPropertyChanged(nameof(ContinueLabel));
        OnPropertyChanged(nameof(HasItems));
    }

    private void Assign(UnassignedMemoryViewModel item, long conversationId)
    {
        _memory.SetMemoryConversation(item.Id, conversationId);
        // Reloading rather than removing the row keeps Items in step with whatever the service now
        // reports as unassigned, and recomputes the intro text and Continue label.
        Reload();
    }

    private void ShareEverywhere(UnassignedMemoryViewModel item)
    {
        // Sharing uses its own flag and sets no conversation id.
        _memory.SetMemoryShared(item.Id, true);
        Reload();
    }

    private void Delete(UnassignedMemoryViewModel item)
    {
        _memory.DeleteMemory(item.Id);
        Reload();
    }
}
