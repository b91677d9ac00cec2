/*
 * Builds, in code, the control tree for one chat transcript bubble and the plain stack that holds
 * the bubbles. Display values bind by name to the bubble's own data context. Every button instead
 * binds to a command on the data context of the nearest enclosing ListBox and passes its own item
 * as the parameter, so a single set of list-level commands serves all bubbles. Deleting takes two
 * steps, driven by the item's IsConfirmingDelete flag, which switches between the actions row and
 * the confirmation row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BraroRa.App.Controls;

namespace BraroRa.App.Views;

public partial class ChatView : UserControl
{
    /// <summary>A plain stack: every bubble is measured, so the list's extent is exact for auto-scroll.</summary>
    private static Panel BuildMessagesPanel() => new StackPanel();

    /// <summary>
    /// Each call returns a new tree with nothing shared between calls. No item data is copied in;
    /// everything arrives through bindings once the data context is set.
    /// </summary>
    private static Control BuildMessageItem() => MessageBubbleTemplate.Build();

    /// <summary>
    /// One transcript bubble: the role and time row, the collapsible reasoning,
    /// the markdown answer, and the remember / delete actions with their confirmation row.
    /// </summary>
    private static class MessageBubbleTemplate
    {
        /// <summary>
        /// Stacks five rows (header, reasoning, answer, actions, confirmation) inside a rounded
        /// border capped at 620 units wide. Visibility bindings decide which of the rows actually
        /// appear.
        /// </summary>
        public static Control Build()
        {
            var bubble = new Border
            {
                Classes = { "bubble" },
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                MaxWidth = 620,
            };
            // Adds the "user" style class while IsUser is true and removes it when false, so
            // styles can set user bubbles apart. The anchor argument is left null.
            bubble.BindClass("user", new Binding("IsUser"), null!);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // The role label sits beside a timestamp drawn as a borderless,
                        // transparent button. Clicking the time runs ReferenceBubbleCommand. The
                        // empty Binding() passes the bubble's data context itself, not one of its
                        // properties.
                        [!TextBlock.TextProperty] = new Binding("RoleLabel"),
                        FontSize = 10,
                        Opacity = 0.5,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new Button
                    {
                        Classes = { "stamp" },
                        [!ContentControl.ContentProperty] = new Binding("TimeLabel"),
                        Padding = new Thickness(0),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        FontSize = 10,
                        Opacity = 0.45,
                        VerticalAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "Reference this entry in your next message",
                        [AutomationProperties.NameProperty] = "Reference this entry",
                        [!Button.CommandProperty] = ListBoxCommand("ReferenceBubbleCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                    },
                },
            };

            // Shown only when ShowReasoningToggle is true. IsReasoningExpanded binds TwoWay, so
            // when the user opens or closes the section, the new state is written back to the item
            // instead of living only in the control.
            var reasoning = new Expander
            {
                Classes = { "reasoning" },
                [!Visual.IsVisibleProperty] = new Binding("ShowReasoningToggle"),
                [!Expander.IsExpandedProperty] = new Binding("IsReasoningExpanded") { Mode = BindingMode.TwoWay },
                Header = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ReasoningHeader"),
                    FontSize = 11,
                    Opacity = 0.7,
                },
                Content = new SelectableTextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Reasoning"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.6,
                },
            };

            // The Answer string goes to the markdown presenter for rendering rather than being
            // shown as raw text.
            var answer = new MarkdownPresenter
            {
                [!MarkdownPresenter.MarkdownProperty] = new Binding("Answer"),
            };

            // BoolConverters.Not shows this row only while IsConfirmingDelete is false. The
            // confirmation row below binds the same flag without inversion, so exactly one of the
            // two rows is visible at a time.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                [!Visual.IsVisibleProperty] = new Binding("IsConfirmingDelete") { Converter = BoolConverters.Not },
                Children =
                {
                    new Button
                    {
                        // The Remember button and the "Pinned to memory" label bind to opposite
                        // values of Remembered. When Remembered turns true, the button is replaced
                        // by the label. The Delete button appears only when CanDelete is true, and
                        // it only starts the confirmation step through ConfirmDeleteBubbleCommand.
                        Classes = { "remember" },
                        Content = "＋ Remember this",
                        [AutomationProperties.NameProperty] = "Remember this message",
                        [!Button.CommandProperty] = ListBoxCommand("RememberBubbleCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                        [!Visual.IsVisibleProperty] = new Binding("Remembered") { Converter = BoolConverters.Not },
                    },
                    new TextBlock
                    {
                        Text = "✓ Pinned to memory",
                        FontSize = 10,
                        Opacity = 0.55,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("Remembered"),
                    },
                    new Button
                    {
                        Classes = { "remember" },
                        Content = "🗑 Delete",
                        [!Visual.IsVisibleProperty] = new Binding("CanDelete"),
                        [AutomationProperties.NameProperty] = "Delete this entry",
                        [!Button.CommandProperty] = ListBoxCommand("ConfirmDeleteBubbleCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                    },
                },
            };

            // This is the second step of deletion. "Delete" runs DeleteBubbleCommand and "Keep it"
            // runs CancelDeleteBubbleCommand, each passing this bubble's item.
            var confirmDelete = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                [!Visual.IsVisibleProperty] = new Binding("IsConfirmingDelete"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Delete this entry for good?",
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = WarningOrange,
                    },
                    new Button
                    {
                        Content = "Delete",
                        FontSize = 11,
                        [AutomationProperties.NameProperty] = "Confirm deleting this entry",
                        [!Button.CommandProperty] = ListBoxCommand("DeleteBubbleCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                    },
                    new Button
                    {
                        Content = "Keep it",
                        FontSize = 11,
                        [AutomationProperties.NameProperty] = "Keep this entry",
                        [!Button.CommandProperty] = ListBoxCommand("CancelDeleteBubbleCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                    },
                },
            };

            // The order of the children here is the top-to-bottom order inside the bubble.
            bubble.Child = new StackPanel
            {
                Spacing = 4,
                Children = { header, reasoning, answer, actions, confirmDelete },
            };
            return bubble;
        }

        /// <summary>Binds to a command on the data context of the enclosing ListBox.</summary>
        private static Binding ListBoxCommand(string commandName) =>
            new($"DataContext.{commandName}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
            };
    }
}
