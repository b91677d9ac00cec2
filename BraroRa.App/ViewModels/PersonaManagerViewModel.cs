using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// Personas: reusable write-ups of who the assistant should be. They live in the vault and can be
/// added, edited and deleted here. Editing one updates the vault only — a conversation already
/// started keeps the text it was given.
/// </summary>
public partial class PersonaManagerViewModel : ViewModelBase
{
    private readonly IVaultSessionHost _host;

    public ObservableCollection<PersonaItemViewModel> Items { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddBlocker)), NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddBlocker)), NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newText = "";
    [ObservableProperty] private string _status = "";

    public PersonaManagerViewModel(IVaultSessionHost host)
    {
        _host = host;
        Reload();
    }

    public string EmptyHint => Items.Count == 0
        ? "No saved personas yet. A persona is the character the AI takes on — write one here and it will be offered every time you start a conversation."
        : "";

    /// <summary>
    /// Says, in plain words, precisely what is missing (name vs text) while the Add command
    /// cannot run. Empty-empty is the untouched, initial state, so that stays quiet: nothing
    /// reads as an error before anyone has typed anything.
    /// </summary>
    public string? AddBlocker
        => string.IsNullOrWhiteSpace(NewName) && string.IsNullOrWhiteSpace(NewText) ? null
            : string.IsNullOrWhiteSpace(NewName) ? "Name this persona so you can find it again."
            : string.IsNullOrWhiteSpace(NewText) ? "Write what this persona should be."
            : null;

    /// <summary>
    /// This is the same blank test as AddBlocker: both fields must hold non-whitespace text.
    /// </summary>
    private bool CanAdd => !string.IsNullOrWhiteSpace(NewName) && !string.IsNullOrWhiteSpace(NewText);

    private void Reload()
    {
        Items.Clear();
        var session = _host.Current;
        // With no session, or a locked one, the list stays empty and the empty hint shows.
        if (session is not null && !session.IsLocked)
        {
            foreach (var p in session.Personas.GetAll())
                Items.Add(new PersonaItemViewModel(p, SaveItem, ArmDelete, DeleteItem));
        }
        // Changes to Items do not notify EmptyHint, so it is raised here after each rebuild.
        OnPropertyChanged(nameof(EmptyHint));
    }

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        var session = _host.Current;
        if (session is null || session.IsLocked)
            return;

        // The stored name and text are trimmed, so "  Ada " is saved and announced as "Ada".
        var name = NewName.Trim();
        session.Personas.Create(name, NewText.Trim());
        // Emptying both fields returns AddBlocker to null and disables Add again.
        NewName = "";
        NewText = "";
        // Reload rebuilds every row from the vault, so unsaved edits in other rows and any armed
        // delete are dropped.
        Reload();
        Status = $"Saved “{name}”.";
    }

    private void SaveItem(PersonaItemViewModel item)
    {
        var session = _host.Current;
        if (session is null || session.IsLocked)
            return;

        // A blank field saves nothing and leaves the row's edits in place so they can be
        // corrected.
        if (string.IsNullOrWhiteSpace(item.EditName))
        {
            Status = "A persona needs a name.";
            return;
        }
        if (string.IsNullOrWhiteSpace(item.EditText))
        {
            Status = "A persona needs some text — delete it instead if you no longer want it.";
            return;
        }

        var name = item.EditName.Trim();
        session.Personas.Update(item.Id, name, item.EditText.Trim());
        Reload();
        Status = $"Updated “{name}”. Conversations already started keep the text they were given.";
    }

    private void ArmDelete(PersonaItemViewModel item)
    {
        // Only one row may show the confirmation at a time; arming a row disarms all the others.
        foreach (var other in Items)
            other.IsConfirmingDelete = false;
        item.IsConfirmingDelete = true;
    }

    private void DeleteItem(PersonaItemViewModel item)
    {
        var session = _host.Current;
        if (session is null || session.IsLocked)
            return;
        session.Personas.Delete(item.Id);
        // A preset must not keep naming a persona that no longer exists, so deleting a persona
        // clears it from any preset that named it as its default.
        ClearDefaultPersona(session, item.Id);
        Reload();
        // By now Reload has replaced every row, so this item is detached from Items; its fields
        // are still readable and supply the name shown.
        Status = $"Deleted “{item.EditName.Trim()}”. Conversations that used it are untouched.";
    }

    /// <summary>
    /// Removes the deleted persona from any model profile that defaulted to it. When no profile
    /// named this persona the settings are left exactly as they were — nothing is re-saved.
    /// </summary>
    private static void ClearDefaultPersona(IVaultSession session, long personaId)
    {
        var settings = session.Settings.Get();
        var profiles = settings.ModelProfiles;
        if (profiles is null
            || !profiles.Any(p => p.DefaultPersonaId == personaId))
        {
            return;
        }

        // The copy changes only the profiles that defaulted to this persona; the rest keep their
        // place and values.
        session.Settings.Save(settings with
        {
            ModelProfiles = profiles.Select(p => p.DefaultPersonaId == personaId
                ? p with { DefaultPersonaId = null }
                : p).ToList(),
        });
    }
}

/// <summary>
/// One row in the persona manager: a name, the text it carries, and its own edit/delete state.
/// The two-step delete (Delete → "Delete?" → Cancel/"Yes, delete") asks for an explicit second
/// press before anything is removed.
/// </summary>
public partial class PersonaItemViewModel : ObservableObject
{
    private readonly Action<PersonaItemViewModel> _save;
    private readonly Action<PersonaItemViewModel> _armDelete;
    private readonly Action<PersonaItemViewModel> _delete;

    public long Id { get; }
    public string CreatedLabel { get; }

    [ObservableProperty] private string _editName;
    [ObservableProperty] private string _editText;
    [ObservableProperty] private bool _isConfirmingDelete;

    public PersonaItemViewModel(Persona persona, Action<PersonaItemViewModel> save,
        Action<PersonaItemViewModel> armDelete, Action<PersonaItemViewModel> delete)
    {
        Id = persona.Id;
        _editName = persona.Name;
        _editText = persona.Text;
        // Invariant culture keeps the year-month-day form the same under any UI language.
        CreatedLabel = persona.CreatedUtc.ToLocalTime()
            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        _save = save;
        _armDelete = armDelete;
        _delete = delete;
    }

    [RelayCommand] private void Save() => _save(this);
    [RelayCommand] private void ConfirmDelete() => _armDelete(this);
    [RelayCommand] private void CancelDelete() => IsConfirmingDelete = false;
    [RelayCommand] private void Delete() => _delete(this);
}
