using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace BraroRa.App.Controls;

/// <summary>
/// A masked text field with its own reveal toggle. App.axaml gives its template: the text box
/// <c>PART_Text</c> and the eye <c>PART_Reveal</c>.
/// </summary>
public class SecretBox : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<SecretBox, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<SecretBox, string?>(nameof(Watermark));

    public static readonly StyledProperty<bool> IsRevealedProperty =
        AvaloniaProperty.Register<SecretBox, bool>(nameof(IsRevealed));

    /// <summary>What a screen reader calls the reveal toggle.</summary>
    public static readonly StyledProperty<string?> RevealAutomationNameProperty =
        AvaloniaProperty.Register<SecretBox, string?>(nameof(RevealAutomationName));

    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public string? Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

    public bool IsRevealed { get => GetValue(IsRevealedProperty); set => SetValue(IsRevealedProperty, value); }

    public string? RevealAutomationName
    {
        get => GetValue(RevealAutomationNameProperty);
        set => SetValue(RevealAutomationNameProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // The text box masks itself again when it loses focus; the eye follows it so the two agree.
        if (e.NameScope.Find<TextBox>("PART_Text") is { } text)
            text.PropertyChanged += (_, a) =>
            {
                if (a.Property == TextBox.RevealPasswordProperty) IsRevealed = text.RevealPassword;
            };
    }
}
