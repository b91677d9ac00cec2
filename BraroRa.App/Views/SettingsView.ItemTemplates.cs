/*
 * Supplies shared item templates that render a bound item as text in the settings view. Each
 * template ignores its arguments and builds a fresh control tree for each item it is applied to.
 * Each binding path names a property that is looked up on the item it is applied to. Because they
 * are typed to object, nothing restricts which item types these templates can be applied to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BraroRa.App.Views;

public partial class SettingsView : UserControl
{
    public static readonly FuncDataTemplate<object> DisplayNameTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("DisplayName")
    });

    /// <summary>
    /// Two-column row with the file name on the left and a smaller, dimmed fit summary on the
    /// right.
    /// </summary>
    public static readonly FuncDataTemplate<object> FileFitTemplate = new((_, _) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children =
        {
            new TextBlock
            {
                // Column 0 is the star column, so a long file name is trimmed with an ellipsis
                // rather than pushing the Auto-sized summary out of view.
                [Grid.ColumnProperty] = 0,
                [!TextBlock.TextProperty] = new Binding("FileName"),
                TextTrimming = TextTrimming.CharacterEllipsis
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("FitSummary"),
                Opacity = 0.6,
                FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            }
        }
    });

    public static readonly FuncDataTemplate<object> NameTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name")
    });

    public static readonly FuncDataTemplate<object> LabelTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Label")
    });

    public static readonly FuncDataTemplate<object> DisplayTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Display")
    });
}
