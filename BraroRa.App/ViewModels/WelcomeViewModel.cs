using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;

namespace BraroRa.App.ViewModels;

/// <summary>The start screen: create a vault, open one, or learn how the app works.</summary>
public partial class WelcomeViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;

    /// <summary>Why the vault was locked, when that is worth saying; null shows nothing.</summary>
    [ObservableProperty]
    private string? _notice;

    public WelcomeViewModel(INavigationService navigation) => _navigation = navigation;

    public string VersionDisplay => AppInfo.VersionDisplay;

    public string Copyright => AppInfo.Copyright;

    [RelayCommand]
    private void CreateVault() => _navigation.NavigateTo<CreateVaultViewModel>();

    [RelayCommand]
    private void OpenVault() => _navigation.NavigateTo<OpenVaultViewModel>();

    [RelayCommand]
    private void LearnHow() => _navigation.NavigateTo<OnboardingViewModel>();
}
