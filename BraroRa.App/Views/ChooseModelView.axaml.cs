/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class ChooseModelView : UserControl
{
    public ChooseModelView()
    {
        InitializeComponent();
    }
}
