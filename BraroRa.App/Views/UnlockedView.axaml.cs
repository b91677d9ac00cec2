using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class UnlockedView : UserControl
{
    public UnlockedView()
    {
        // Loads the markup, whose bindings are typed against UnlockedViewModel.
        InitializeComponent();
    }
}
