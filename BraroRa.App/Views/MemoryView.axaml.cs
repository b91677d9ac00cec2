/*
 * Avalonia user control whose constructor builds its layout from the paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace BraroRa.App.Views;

public partial class MemoryView : UserControl
{
    public MemoryView()
    {
        InitializeComponent();
    }
}
