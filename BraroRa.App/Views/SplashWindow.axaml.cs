using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BraroRa.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        // Lookups must follow InitializeComponent, since the named TextBlocks exist only after the
        // XAML loads.
        this.FindControl<TextBlock>("VersionText")!.Text = AppInfo.VersionDisplay;
        this.FindControl<TextBlock>("CopyrightText")!.Text = AppInfo.Copyright;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "Avalonia XAML loader requires reflection. This is a known limitation."
    )]
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
