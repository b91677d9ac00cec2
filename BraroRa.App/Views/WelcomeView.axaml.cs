/*
 * Code-behind for the welcome view, which only loads its markup.
 */
using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView() => InitializeComponent();
}
