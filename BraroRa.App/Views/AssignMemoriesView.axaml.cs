using Avalonia.Controls;

namespace BraroRa.App.Views;

/// <summary>The screen of <see cref="ViewModels.AssignMemoriesViewModel"/>: give old memories a conversation.</summary>
public partial class AssignMemoriesView : UserControl
{
    public AssignMemoriesView() => InitializeComponent();
}
