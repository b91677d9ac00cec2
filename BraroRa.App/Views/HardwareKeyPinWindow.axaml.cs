using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BraroRa.Core.Vault;

namespace BraroRa.App.Views;

/// <summary>
/// Modal that asks for the PIN of the security key holding this account's hardware
/// envelope, and returns it the way the rest of the app handles secrets: the caller gets a
/// char[] it can zero once the vault has been opened.
/// </summary>
public partial class HardwareKeyPinWindow : Window
{
    /// <summary>
    /// Stays null when the window is closed any way other than Continue, which callers read as a
    /// cancel.
    /// </summary>
    private char[]? _result;

    // Designer / parameterless window: the caller supplies the request explicitly.
    public HardwareKeyPinWindow() => InitializeComponent();

    public HardwareKeyPinWindow(HardwareKeyPinRequest request)
        : this()
    {
        this.FindControl<TextBlock>("KeyNameText")!.Text = $"Enter the PIN for {request.KeyProduct}.";

        if (request.IsRetry)
        {
            var retryText = this.FindControl<TextBlock>("RetryText")!;
            retryText.IsVisible = true;
            // A negative count gets the general warning with no number in it.
            retryText.Text = request.RetriesRemaining >= 0
                ? $"That PIN was wrong. {Attempts(request.RetriesRemaining)} left before the key locks itself " +
                  "and has to be reset — which erases the credential this vault needs."
                : "That PIN was wrong. The key allows only a few attempts before it locks itself.";
        }

        this.FindControl<Button>("OkButton")!.Click += (_, _) =>
        {
            // Empty or null text becomes an empty array, never null, so Continue with nothing
            // typed is still told apart from a cancel.
            _result = (this.FindControl<TextBox>("PinBox")!.Text ?? string.Empty).ToCharArray();
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            _result = null;
            Close();
        };
    }

    /// <summary>The entered PIN, or null if the prompt was cancelled.</summary>
    public char[]? Result => _result;

    /// <summary>
    /// For example, 1 gives "1 attempt is" and 3 gives "3 attempts are".
    /// </summary>
    private static string Attempts(int n) => n == 1 ? "1 attempt is" : $"{n} attempts are";

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
