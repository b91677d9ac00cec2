/*
 * Steps through a fixed set of explanatory texts, using Step as an index into Steps. Each change
 * to Step raises the computed indicator, heading, body and first/last flags, and re-checks
 * Previous and Next. Those commands are disabled at the ends, which keeps Step within the array.
 * CreateVault and Cancel leave the screen through the navigation service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;

namespace BraroRa.App.ViewModels;

/// <summary>"New here?": a few steps that explain the app, ending in creating a vault.</summary>
public partial class OnboardingViewModel : ViewModelBase
{
    /// <summary>
    /// Array order is screen order; adding an entry lengthens the indicator and moves IsLastStep on
    /// its own.
    /// </summary>
    private static readonly (string Heading, string Body)[] Steps =
    [
        ("A diary you can talk with",
            "BraroRa is a private diary. You write, and a language model running on this computer talks it through with you. Nothing leaves the machine."),
        ("Everything lives in one vault",
            "Your conversations and what the diary remembers are kept in a single encrypted vault file. You choose where it goes, and you can move it like any other file."),
        ("Only you can open it",
            "The vault opens with a passphrase, a security key, or both. There is no reset and no backdoor: lose what opens it, and the vault is gone for good."),
        ("Bring your own model",
            "The app never downloads anything. After creating the vault you point it at a folder holding a .gguf chat model you fetched yourself."),
    ];

    private readonly INavigationService _navigation;

    /// <summary>
    /// Nothing here clamps Step; only the CanExecute checks of Previous and Next keep it in range.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepIndicator), nameof(Heading), nameof(Body), nameof(IsFirstStep), nameof(IsLastStep))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand), nameof(NextCommand))]
    private int _step;

    public OnboardingViewModel(INavigationService navigation) => _navigation = navigation;

    /// <summary>
    /// Step 0 of four entries shows "1 of 4".
    /// </summary>
    public string StepIndicator => $"{Step + 1} of {Steps.Length}";
    public string Heading => Steps[Step].Heading;
    public string Body => Steps[Step].Body;
    public bool IsFirstStep => Step == 0;
    public bool IsLastStep => Step == Steps.Length - 1;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Previous() => Step--;

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    private void Next() => Step++;

    private bool CanGoBack => !IsFirstStep;
    private bool CanGoOn => !IsLastStep;

    [RelayCommand]
    private void CreateVault() => _navigation.NavigateTo<CreateVaultViewModel>();

    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<WelcomeViewModel>();
}
