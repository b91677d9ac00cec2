/*
 * Holds one current view model as an observable property, resolving view models by type from the
 * service provider or taking a given instance. The outgoing one is disposed only when it
 * implements IDisposable and is not the incoming instance.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.ViewModels;

namespace BraroRa.App.Services;

/// <summary>
/// Simple navigation service for ViewModel switching.
/// </summary>
public partial class NavigationService : ObservableObject, INavigationService
{
    private readonly IServiceProvider _services;

    [ObservableProperty]
    private ViewModelBase? _currentViewModel;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    public void NavigateTo<TViewModel>() where TViewModel : ViewModelBase
    {
        NavigateTo(_services.GetRequiredService<TViewModel>());
    }

    public void NavigateTo(ViewModelBase viewModel)
    {
        // A failing Dispose is surfaced, not swallowed.
        if (!ReferenceEquals(CurrentViewModel, viewModel))
        {
            // Setting the same instance again skips this, so the live view model is never
            // disposed. If Dispose throws, the assignment below is skipped and the old view model
            // stays current.
            if (CurrentViewModel is IDisposable disposable)
                disposable.Dispose();
        }

        CurrentViewModel = viewModel;
    }
}
