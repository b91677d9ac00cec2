using Avalonia.Controls;

namespace BraroRa.App.Views;

public partial class ChatView : UserControl {
    public ChatView() {
        // Loads the markup layout; named controls stay unset until this runs.
        InitializeComponent();
    }
}
