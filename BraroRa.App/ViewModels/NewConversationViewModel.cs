using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.Core.Domain;

namespace BraroRa.App.ViewModels;

/// <summary>
/// The "who am I?" form for a new conversation: a title, and a persona typed or started from a
/// saved preset, which can itself be saved as a preset.
/// </summary>
public partial class NewConversationViewModel : ViewModelBase
{
    private readonly Action<string, string?, string?> _create;
    private readonly Action _cancel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Blocker))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand), nameof(CreateWithoutPersonaCommand))]
    private string _title = "";

    [ObservableProperty] private Persona? _selectedPreset;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Blocker)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _personaName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Blocker)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _personaText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Blocker)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool _saveAsPreset;

    /// <summary>The form starts on the default persona of the loaded model, when it still exists.</summary>
    public NewConversationViewModel(IReadOnlyList<Persona> personas, Action<string, string?, string?> create, Action cancel,
        long? defaultPersonaId)
    {
        Presets = personas;
        _create = create;
        _cancel = cancel;
        SelectedPreset = personas.FirstOrDefault(p => p.Id == defaultPersonaId);
    }

    public IReadOnlyList<Persona> Presets { get; }

    /// <summary>Read by the caller when it creates the conversation: save the persona as a preset.</summary>
    public bool WantsPresetSaved => SaveAsPreset && !string.IsNullOrWhiteSpace(PersonaText);

    public string PresetSaveName => PersonaName.Trim();

    /// <summary>Why Create cannot run yet, in plain words; null when it can.</summary>
    public string? Blocker =>
        string.IsNullOrWhiteSpace(Title) ? "Give this conversation a title."
        : SaveAsPreset && string.IsNullOrWhiteSpace(PersonaName) ? "Name the persona to save it as a preset."
        : SaveAsPreset && string.IsNullOrWhiteSpace(PersonaText) ? "Write the persona to save it as a preset."
        : null;

    private bool CanCreate => Blocker is null;

    private bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    partial void OnSelectedPresetChanged(Persona? value)
    {
        if (value is null) return;
        PersonaName = value.Name;
        PersonaText = value.Text;
    }

    /// <summary>A blank persona text starts the conversation without a persona.</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void Create()
    {
        var text = string.IsNullOrWhiteSpace(PersonaText) ? null : PersonaText.Trim();
        var name = text is null || string.IsNullOrWhiteSpace(PersonaName) ? null : PersonaName.Trim();
        _create(Title.Trim(), text, name);
    }

    [RelayCommand(CanExecute = nameof(HasTitle))]
    private void CreateWithoutPersona()
    {
        SaveAsPreset = false;
        _create(Title.Trim(), null, null);
    }

    [RelayCommand]
    private void Cancel() => _cancel();
}
