using Avalonia.Controls;

namespace BraroRa.App.Views;

/// <summary>
/// The "who am I?" form for a new conversation: a title, an optional persona (typed or started
/// from a saved preset) and the create / skip / cancel actions. All state and commands live in
/// the bound view model, so the code-behind only loads the layout.
/// </summary>
public partial class NewConversationView : UserControl
{
    /// <summary>
    /// Without this call the XAML layout is never loaded and the view stays empty.
    /// </summary>
    public NewConversationView() => InitializeComponent();
}
