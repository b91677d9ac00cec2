/*
 * Contract for switching the current view model, either by its type or by passing an instance.
 */
using BraroRa.App.ViewModels;

namespace BraroRa.App.Services;

public interface INavigationService
{
    ViewModelBase? CurrentViewModel { get; }
    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;
    void NavigateTo(ViewModelBase viewModel);
}
