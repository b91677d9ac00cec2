namespace BraroRa.App.Views;

using Avalonia.Controls;

/// <summary>The image generation workspace (prompt box + result gallery).</summary>
public partial class ImageStudioView : UserControl
{
    /// <summary>
    /// Loads the markup; bindings resolve only once a DataContext is assigned externally.
    /// </summary>
    public ImageStudioView()
        => InitializeComponent();
}
