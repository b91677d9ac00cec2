using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BraroRa.App.ViewModels;

namespace BraroRa.App;

/// <summary>
/// App.axaml's data template: a view model is shown by the view of the same name in the Views
/// namespace (ViewModels.WelcomeViewModel → Views.WelcomeView).
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Not found: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
