/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class CreateVaultView : UserControl
{
    public CreateVaultView()
    {
        // Builds the control tree, so named controls exist after this call.
        InitializeComponent();
    }
}
