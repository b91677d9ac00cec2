using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroRa.App.ViewModels;

/// <summary>The base of every screen's view model; the ViewLocator finds each one's view by name.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
