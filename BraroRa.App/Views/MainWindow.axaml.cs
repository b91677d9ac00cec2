using Avalonia.Controls;

namespace BraroRa.App.Views;

/// <summary>The one main window: it shows whichever screen the navigation service holds.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
