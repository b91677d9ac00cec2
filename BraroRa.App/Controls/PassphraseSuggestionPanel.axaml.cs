using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BraroRa.App.Controls;

/// <summary>
/// Shared, mode-agnostic view for suggested-passphrase mode: suggest button, word-count
/// control, and strength breakdown.
/// </summary>
public partial class PassphraseSuggestionPanel : UserControl
{
    public PassphraseSuggestionPanel()
    {
        // Loads the markup; its reflection bindings resolve against whichever DataContext the host
        // assigns.
        InitializeComponent();
    }
}
