using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class OpenVaultView : UserControl
{
    public OpenVaultView()
    {
        InitializeComponent();
    }
}
