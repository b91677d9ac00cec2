/*
 * Builds the chat view entirely in code. InitializeComponent adds class-based styles and lays out
 * a three-row grid: a header, a bordered message list and a composer row. It then stores the three
 * named controls in fields and registers them in a NameScope so lookups by name resolve to them.
 * The static helper builders return new, detached control trees: the settings panel body, the
 * GPU/RAM split bar, the context meter bar and its legend. Every displayed value is bound by path
 * string to the inherited DataContext, and paths starting with "Split." resolve against a nested
 * object on it. Send and Stop both bind visibility to IsGenerating, one through
 * BoolConverters.Not, so exactly one of them shows at a time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace BraroRa.App.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Immutable brushes can be static and shared by every instance of the view. This one is the
    /// track behind both stacked bars, the default bubble background, and the fill of the Free
    /// legend swatch.
    /// </summary>
    private static readonly IBrush Faint = new ImmutableSolidColorBrush(0x18808080);
    /// <summary>
    /// Applied only to Borders carrying both "bubble" and "user" classes; that more specific style
    /// also flips alignment to the right.
    /// </summary>
    private static readonly IBrush UserTint = new ImmutableSolidColorBrush(0x332F81F7);
    /// <summary>
    /// Background of the rounded panel built by BuildModelSplit.
    /// </summary>
    private static readonly IBrush SplitBackground = new ImmutableSolidColorBrush(0x12808080);
    /// <summary>
    /// Outline of the rounded border around the message list.
    /// </summary>
    private static readonly IBrush ListBorder = new ImmutableSolidColorBrush(0x20808080);
    /// <summary>
    /// Outlines the Free legend swatch, whose fill is the same Faint brush as the bar track.
    /// </summary>
    private static readonly IBrush FreeBorder = new ImmutableSolidColorBrush(0x40808080);
    /// <summary>
    /// Used for two meanings: the GPU segment of the split bar and the History segment of the
    /// context meter and its legend.
    /// </summary>
    private static readonly IBrush GpuGreen = new ImmutableSolidColorBrush(0xFF3FB950);
    /// <summary>
    /// Also used twice: the CPU/RAM segment of the split bar and the system prompt (Persona)
    /// segment of the meter.
    /// </summary>
    private static readonly IBrush CpuGray = new ImmutableSolidColorBrush(0xFF9E9E9E);
    /// <summary>
    /// Pinned segment and swatch of the context meter.
    /// </summary>
    private static readonly IBrush PinnedAmber = new ImmutableSolidColorBrush(0xFFF0A030);
    /// <summary>
    /// Summary segment and swatch of the context meter.
    /// </summary>
    private static readonly IBrush SummaryPurple = new ImmutableSolidColorBrush(0xFFA371F7);
    /// <summary>
    /// Memories (retrieved) segment and swatch of the context meter.
    /// </summary>
    private static readonly IBrush RetrievedBlue = new ImmutableSolidColorBrush(0xFF2F81F7);
    /// <summary>
    /// Text colour for the over-budget note in the split panel and the pinned note in the meter
    /// legend; never a bar segment.
    /// </summary>
    private static readonly IBrush WarningOrange = new ImmutableSolidColorBrush(0xFFE67E22);

    /// <summary>The named controls the constructor wires up; assigned as they are built.</summary>
    private ScrollViewer PanelScroll = null!;
    /// <summary>
    /// Assigned near the end of InitializeComponent. The null-forgiving initializer means reading
    /// it before that call returns null rather than failing at compile time.
    /// </summary>
    private ListBox MessageList = null!;
    /// <summary>
    /// Same lifetime as MessageList. Its text is bound two-way to Input and pushed on every
    /// keystroke, and its height can grow between 38 and PanelFloor as text wraps.
    /// </summary>
    private TextBox InputBox = null!;

    /// <summary>Builds the view: the header with the settings panel and the
    /// context meter, the message list, and the composer row.</summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("bubble"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Border.BackgroundProperty, Faint),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("bubble").Class("user"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Border.BackgroundProperty, UserTint),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("remember"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Visual.OpacityProperty, 0.55),
            },
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Class("reasoning"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        });

        var panelScroll = new ScrollViewer
        {
            Name = "PanelScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = BuildSettings(),
        };

        var header = new StackPanel
        {
            [Grid.RowProperty] = 0,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PersonaLine"),
                    Opacity = 0.6,
                    FontSize = 11,
                },
                new Expander
                {
                    Classes = { "reasoning" },
                    [!Expander.IsExpandedProperty] = new Binding("IsPanelOpen") { Mode = BindingMode.TwoWay },
                    Margin = new Thickness(0, 4, 0, 0),
                    [AutomationProperties.NameProperty] = "Conversation and model settings",
                    Header = new TextBlock { Text = "Conversation & model settings", FontSize = 11, Opacity = 0.7 },
                    Content = panelScroll,
                },
                BuildMeterBar(),
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("MeterTotal"),
                    Opacity = 0.6,
                    FontSize = 10,
                },
                BuildMeterKey(),
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("DeleteStatus"),
                    [!Visual.IsVisibleProperty] = new Binding("DeleteStatus") { Converter = ObjectConverters.IsNotNull },
                    Opacity = 0.75,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                },
            },
        };

        var messageList = new ListBox
        {
            Name = "MessageList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Messages"),
            Background = Brushes.Transparent,
            Padding = new Thickness(12),
            [AutomationProperties.NameProperty] = "Conversation messages",
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildMessagesPanel()),
            Styles =
            {
                new Style(x => x.OfType<ListBoxItem>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                        new Setter(Layoutable.MarginProperty, new Thickness(0)),
                        new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                        new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    },
                },
                new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
                {
                    Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
                },
                new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
                {
                    Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
                },
            },
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMessageItem()),
        };

        var inputBox = new TextBox
        {
            [Grid.ColumnProperty] = 0,
            Name = "InputBox",
            Watermark = "Write to your diary…",
            AcceptsReturn = true,
            MinHeight = 38,
            MaxHeight = PanelFloor,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            [AutomationProperties.NameProperty] = "Write to your diary",
            [!TextBox.TextProperty] = new Binding("Input")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            },
        };

        var composer = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                inputBox,
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "Send",
                    Classes = { "accent" },
                    Margin = new Thickness(8, 0, 0, 0),
                    [!Button.CommandProperty] = new Binding("SendCommand"),
                    [AutomationProperties.NameProperty] = "Send message",
                    [!Visual.IsVisibleProperty] = new Binding("IsGenerating") { Converter = BoolConverters.Not },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Content = "Stop",
                    Margin = new Thickness(8, 0, 0, 0),
                    [!Button.CommandProperty] = new Binding("StopCommand"),
                    [AutomationProperties.NameProperty] = "Stop generating",
                    [!Visual.IsVisibleProperty] = new Binding("IsGenerating"),
                },
            },
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16),
            Children =
            {
                header,
                new Border
                {
                    [Grid.RowProperty] = 1,
                    BorderBrush = ListBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = messageList,
                },
                composer,
            },
        };

        PanelScroll = panelScroll;
        MessageList = messageList;
        InputBox = inputBox;
        var names = new NameScope();
        names.Register("PanelScroll", panelScroll);
        names.Register("MessageList", messageList);
        names.Register("InputBox", inputBox);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>The body of the conversation and model settings panel.</summary>
    private static StackPanel BuildSettings()
    {
        // Static, so it cannot reach instance fields; every value flows through bindings against
        // the DataContext inherited via the ScrollViewer. Edits land on properties named Draft*,
        // and the Save and Reload model buttons at the bottom are bound to separate commands. Only
        // the title box is set to push on every keystroke; the persona and prompt boxes leave the
        // trigger at its default. MaxWidth 536 and left alignment keep the fields from stretching
        // across a wide window. Section headings pass a top offset of 0 for the first and 4 for
        // later ones.
        return new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 8, 16, 4),
            MaxWidth = 536,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                SectionHeading("This conversation", 0),
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        FieldLabel("Title"),
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("DraftTitle")
                            {
                                Mode = BindingMode.TwoWay,
                                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                            },
                            [AutomationProperties.NameProperty] = "Conversation title",
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        FieldLabel("Persona name"),
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("DraftPersonaName") { Mode = BindingMode.TwoWay },
                            Watermark = "Optional — leave blank for no persona label",
                            [AutomationProperties.NameProperty] = "Persona name",
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        FieldLabel("System prompt"),
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("DraftPrompt") { Mode = BindingMode.TwoWay },
                            AcceptsReturn = true,
                            TextWrapping = TextWrapping.Wrap,
                            Height = 90,
                            Watermark = "What the AI should be in this conversation",
                            [AutomationProperties.NameProperty] = "System prompt",
                        },
                        new TextBlock
                        {
                            Text = "Takes effect on the next reply. Replies already written are left as they were.",
                            FontSize = 10,
                            Opacity = 0.5,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
                SectionHeading("Sampling", 4),
                NumberRow("Temperature", "DraftTemperature", 0m, 2m, 0.05m, "0.00", "Temperature"),
                NumberRow("Top-p", "DraftTopP", 0m, 1m, 0.05m, "0.00", "Top-p"),
                NumberRow("Repeat penalty", "DraftRepeatPenalty", 1m, 2m, 0.05m, "0.00", "Repeat penalty", "1.0 turns it off"),
                NumberRow("Longest reply", "DraftMaxTokens", 16m, 16384m, 128m, null, "Longest reply in tokens", "tokens"),
                SectionHeading("Model memory", 4),
                new TextBlock
                {
                    Text = "These two are set when the model loads, and only one model is loaded at a time — so they apply on the next reload rather than the next reply.",
                    FontSize = 10,
                    Opacity = 0.5,
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new StackPanel
                        {
                            // Readout row above the context slider. The slider snaps in steps of
                            // 256 starting at 256, so dragging to 5000 lands on 5120. The readout
                            // formats with group separators, so 8192 shows as "8,192 tokens" under
                            // a culture that uses commas.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The fixed width of 110 matches the GPU layers label and the
                                    // labels in NumberRow, so every control column in the panel
                                    // starts at the same x.
                                    Text = "Context window",
                                    FontSize = 11,
                                    Width = 110,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("DraftContextSize") { StringFormat = "{0:n0} tokens" },
                                    FontSize = 11,
                                    Opacity = 0.75,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                        new Slider
                        {
                            Minimum = 256,
                            // Maximum is bound before Value, so the value is not clamped to the
                            // default maximum on its way in and written back.
                            [!Slider.MaximumProperty] = new Binding("Split.ContextMaximum"),
                            [!Slider.ValueProperty] = new Binding("DraftContextSize") { Mode = BindingMode.TwoWay },
                            TickFrequency = 256,
                            IsSnapToTickEnabled = true,
                            [AutomationProperties.NameProperty] = "Context window in tokens",
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Split.ContextCeilingNote"),
                            FontSize = 10,
                            Opacity = 0.55,
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("Split.ContextCeilingNote") { Converter = ObjectConverters.IsNotNull },
                        },
                    },
                },
                new CheckBox
                {
                    Content = "Let the app choose how much runs on the GPU",
                    FontSize = 11,
                    [!CheckBox.IsCheckedProperty] = new Binding("DraftGpuAuto") { Mode = BindingMode.TwoWay },
                },
                new StackPanel
                {
                    Spacing = 2,
                    [!Visual.IsVisibleProperty] = new Binding("!DraftGpuAuto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This whole block is shown only while DraftGpuAuto is false. The "!"
                            // prefix in the binding path negates the value, so ticking the
                            // checkbox above hides the manual layer slider.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The slider below runs from 0 up to Split.GpuLayerMaximum in
                                    // whole-layer steps. As with the context slider, Maximum is
                                    // bound before Value, and the readout shows the snapped count
                                    // with group separators.
                                    Text = "GPU layers",
                                    FontSize = 11,
                                    Width = 110,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("DraftGpuLayers") { StringFormat = "{0:n0}" },
                                    FontSize = 11,
                                    Opacity = 0.75,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                        new Slider
                        {
                            Minimum = 0,
                            [!Slider.MaximumProperty] = new Binding("Split.GpuLayerMaximum"),
                            [!Slider.ValueProperty] = new Binding("DraftGpuLayers") { Mode = BindingMode.TwoWay },
                            TickFrequency = 1,
                            IsSnapToTickEnabled = true,
                            [AutomationProperties.NameProperty] = "Layers to run on the GPU",
                        },
                    },
                },
                BuildModelSplit(),
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ReloadNote"),
                    FontSize = 10,
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding("ReloadNote") { Converter = ObjectConverters.IsNotNull },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            // Save carries the "accent" class. The rows that follow use different
                            // visibility rules: the saved-persona button and PanelBlocker appear
                            // whenever their property is non-null, even when it is an empty
                            // string, while PanelStatus is hidden for both null and empty.
                            Content = "Save",
                            Classes = { "accent" },
                            FontSize = 11,
                            Padding = new Thickness(10, 3, 10, 3),
                            [!Button.CommandProperty] = new Binding("SavePanelCommand"),
                            [AutomationProperties.NameProperty] = "Save these conversation settings",
                        },
                        new Button
                        {
                            Content = "Reload model",
                            FontSize = 11,
                            Padding = new Thickness(10, 3, 10, 3),
                            [!Button.CommandProperty] = new Binding("ReloadModelCommand"),
                            [AutomationProperties.NameProperty] = "Reload the model with this window and offload",
                        },
                    },
                },
                new Button
                {
                    [!ContentControl.ContentProperty] = new Binding("SavedPersonaLabel"),
                    FontSize = 11,
                    Padding = new Thickness(10, 3, 10, 3),
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!Button.CommandProperty] = new Binding("UpdateSavedPersonaCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("SavedPersonaLabel") { Converter = ObjectConverters.IsNotNull },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PanelBlocker"),
                    FontSize = 11,
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding("PanelBlocker") { Converter = ObjectConverters.IsNotNull },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PanelStatus"),
                    FontSize = 11,
                    Opacity = 0.6,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding("PanelStatus") { Converter = StringConverters.IsNotNullOrEmpty },
                },
            },
        };
    }

    /// <summary>How the model is split between the graphics card and system RAM.</summary>
    private static Border BuildModelSplit()
    {
        // Every binding inside uses the "Split." prefix. The 300-pixel bar places the GPU and CPU
        // segments side by side with widths taken from the view model, and ClipToBounds trims any
        // overflow and rounds the segment corners to the track. The bar appears only while
        // Split.HasSplit is true. Each legend line hides itself when its text is null or empty,
        // and the orange note appears only when non-null.
        return new Border
        {
            Background = SplitBackground,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 2, 0, 0),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        // Headline above the bar; shown unconditionally, even when the bar and
                        // lines below are hidden.
                        [!TextBlock.TextProperty] = new Binding("Split.Headline"),
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new Border
                    {
                        Height = 8,
                        Width = 300,
                        CornerRadius = new CornerRadius(4),
                        Background = Faint,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        ClipToBounds = true,
                        Margin = new Thickness(0, 2, 0, 2),
                        [!Visual.IsVisibleProperty] = new Binding("Split.HasSplit"),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children =
                            {
                                Segment("Split.GpuBarWidth", GpuGreen),
                                Segment("Split.CpuBarWidth", CpuGray),
                            },
                        },
                    },
                    SplitLine("Green: the part of the model loaded onto the graphics card (fast).", "Split.GpuLine", GpuGreen),
                    SplitLine("Gray: the part of the model left in system RAM and run on the CPU (slower).", "Split.RamLine", CpuGray),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Split.OverBudgetNote"),
                        FontSize = 10,
                        Foreground = WarningOrange,
                        TextWrapping = TextWrapping.Wrap,
                        [!Visual.IsVisibleProperty] = new Binding("Split.OverBudgetNote") { Converter = ObjectConverters.IsNotNull },
                    },
                },
            },
        };
    }

    /// <summary>The bar showing what fills the context window.</summary>
    private static Border BuildMeterBar()
    {
        // Five segments fill the 300-pixel track in a fixed order: system, pinned, summary,
        // retrieved, history. Any width they leave uncovered shows the Faint track, which the
        // legend labels Free. For example, widths 30, 15, 0, 45 and 90 cover 180 pixels and leave
        // 120 faint. The segment colours and their order match the legend built by BuildMeterKey.
        return new Border
        {
            Height = 8,
            Width = 300,
            CornerRadius = new CornerRadius(4),
            Background = Faint,
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true,
            Margin = new Thickness(0, 4, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Segment("SystemBarWidth", CpuGray),
                    Segment("PinnedBarWidth", PinnedAmber),
                    Segment("SummaryBarWidth", SummaryPurple),
                    Segment("RetrievedBarWidth", RetrievedBlue),
                    Segment("HistoryBarWidth", GpuGreen),
                },
            },
        };
    }

    /// <summary>The legend under the meter bar, one entry per part of the context.</summary>
    private static WrapPanel BuildMeterKey()
    {
        // Built separately from the other entries so a note can be appended to its StackPanel
        // before the panel is placed in the WrapPanel.
        var pinned = KeyItem(
            "Facts you pinned with “Remember this” — always kept in mind.",
            new Border { Background = PinnedAmber },
            "PinnedTokens",
            "Pinned {0:n0}");
        // The local Opacity of 1 takes precedence over the 0.65 that the legend style sets on
        // every direct TextBlock child, so this warning stays fully opaque while keeping the
        // 10-point size.
        pinned.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("PinnedNote"),
            Foreground = WarningOrange,
            Opacity = 1,
            [!Visual.IsVisibleProperty] = new Binding("PinnedNote") { Converter = StringConverters.IsNotNullOrEmpty },
        });

        // Also built ahead of time to receive an extra note, like the pinned entry.
        var memories = KeyItem(
            "Memories and past diary entries recalled because they looked relevant to this turn.",
            new Border { Background = RetrievedBlue },
            "RetrievedTokens",
            "Memories {0:n0}");
        // No local overrides, so this note takes the legend's 10-point, 0.65-opacity style. It is
        // hidden when MemoryNote is null or empty.
        memories.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("MemoryNote"),
            [!Visual.IsVisibleProperty] = new Binding("MemoryNote") { Converter = StringConverters.IsNotNullOrEmpty },
        });

        // The WrapPanel moves entries onto new lines when 300 pixels of header width is not
        // enough. Its styles apply only to StackPanels with class "key" and to their direct Border
        // and TextBlock children, which is what sizes every KeyItem swatch to 8×8. The child order
        // Persona, Pinned, Summary, Memories, History, Free follows the bar's segment order, with
        // Free last.
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Styles =
            {
                new Style(x => x.OfType<StackPanel>().Class("key"))
                {
                    // A transparent background, unlike a null one, makes the whole entry,
                    // including the gap between swatch and text, respond to the pointer, so the
                    // tooltip opens anywhere over it.
                    Setters =
                    {
                        new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                        new Setter(StackPanel.SpacingProperty, 4d),
                        new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 12, 1)),
                        new Setter(Panel.BackgroundProperty, Brushes.Transparent),
                    },
                },
                new Style(x => x.OfType<StackPanel>().Class("key").Child().OfType<Border>())
                {
                    Setters =
                    {
                        new Setter(Layoutable.WidthProperty, 8d),
                        new Setter(Layoutable.HeightProperty, 8d),
                        new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    },
                },
                new Style(x => x.OfType<StackPanel>().Class("key").Child().OfType<TextBlock>())
                {
                    Setters =
                    {
                        new Setter(TextBlock.FontSizeProperty, 10d),
                        new Setter(Visual.OpacityProperty, 0.65),
                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    },
                },
            },
            Children =
            {
                KeyItem(
                    "The system prompt: who the AI is told to be in this conversation, plus the standing instructions sent with every turn (today's date and time).",
                    new Border { Background = CpuGray },
                    "SystemTokens",
                    "Persona {0:n0}"),
                pinned,
                KeyItem(
                    "A running summary of the earlier part of this conversation that no longer fits word for word.",
                    new Border { Background = SummaryPurple },
                    "SummaryTokens",
                    "Summary {0:n0}"),
                memories,
                KeyItem(
                    "The recent messages of this conversation that fit in the window word for word.",
                    new Border { Background = GpuGreen },
                    "HistoryTokens",
                    "History {0:n0}"),
                KeyItem(
                    "Room left in the model's context window.",
                    new Border { Background = Faint, BorderBrush = FreeBorder, BorderThickness = new Thickness(1) },
                    "FreeTokens",
                    "Free {0:n0}"),
            },
        };
    }

    /// <summary>
    /// The top margin adds to the parent panel's 10-pixel spacing. BuildSettings passes 0 for the
    /// first heading and 4 for later ones, giving 14 pixels above each later section.
    /// </summary>
    private static TextBlock SectionHeading(string text, double top)
    {
        // Semibold, 12-point and 0.8 opacity set headings apart from the 11-point, 0.6-opacity
        // field labels.
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.8,
            FontSize = 12,
            Margin = new Thickness(0, top, 0, 0),
        };
    }

    /// <summary>
    /// Small dimmed caption placed above a text box inside a 4-pixel-spaced StackPanel.
    /// </summary>
    private static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Text = text, FontSize = 11, Opacity = 0.6 };
    }

    /// <summary>
    /// Builds one labelled numeric field bound to path. The binding sets no mode, so it follows the
    /// NumericUpDown value property's default. Minimum, maximum and increment come straight from
    /// the caller; for example, Temperature allows 0 to 2 in steps of 0.05, and Longest reply
    /// allows 16 to 16384 in steps of 128.
    /// </summary>
    private static StackPanel NumberRow(string label, string path, decimal minimum, decimal maximum,
        decimal increment, string? format, string automationName, string? unit = null)
    {
        // The 150-pixel width is shared by all four sampling rows, so their spinners line up under
        // one another.
        var number = new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding(path),
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            Width = 150,
            [AutomationProperties.NameProperty] = automationName,
        };
        // Only a non-null format overrides the control's default display. "0.00" shows 0.7 as
        // "0.70", while Longest reply passes null and keeps the control's own formatting.
        if (format is not null)
            number.FormatString = format;

        // Label width 110 matches the other labelled rows in the panel.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Width = 110,
                    FontSize = 11,
                },
                number,
            },
        };
        // Optional trailing text after the spinner, such as "tokens" or the hint that 1.0 turns
        // the repeat penalty off.
        if (unit is not null)
        {
            row.Children.Add(new TextBlock
            {
                Text = unit,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.5,
                FontSize = 10,
            });
        }
        return row;
    }

    /// <summary>
    /// Only the width is bound. Inside the horizontal StackPanels used here, a child takes the
    /// panel's full height, so each segment fills the 8-pixel track without a height of its own.
    /// </summary>
    private static Border Segment(string widthPath, IBrush brush)
    {
        return new Border
        {
            [!Layoutable.WidthProperty] = new Binding(widthPath),
            Background = brush,
        };
    }

    /// <summary>
    /// The whole row hides itself when the bound text is null or empty, and the tooltip covers
    /// swatch and text alike. The swatch sits in an Auto column so wrapped text in the star column
    /// keeps its left edge.
    /// </summary>
    private static Grid SplitLine(string tip, string path, IBrush swatch)
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            [ToolTip.TipProperty] = tip,
            [!Visual.IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty },
            Children =
            {
                new Border
                {
                    // Top alignment plus a 3-pixel top margin keeps the swatch level with the
                    // first line of text when the text wraps onto several lines.
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(2),
                    Background = swatch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 6, 0),
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding(path),
                    FontSize = 10,
                    Opacity = 0.65,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
    }

    /// <summary>
    /// The caller supplies the swatch Border, which lets the Free entry add an outline. Its size
    /// and corner radius come from the styles in BuildMeterKey, so outside that panel the swatch
    /// would have no fixed size. The value is formatted by StringFormat: with "Pinned {0:n0}", 1234
    /// shows as "Pinned 1,234" under a culture that uses commas.
    /// </summary>
    private static StackPanel KeyItem(string tip, Border swatch, string path, string format)
    {
        // The returned panel is not sealed, so callers can append extra children, as the pinned
        // and memories entries do.
        return new StackPanel
        {
            Classes = { "key" },
            [ToolTip.TipProperty] = tip,
            Children =
            {
                swatch,
                new TextBlock { [!TextBlock.TextProperty] = new Binding(path) { StringFormat = format } },
            },
        };
    }
}
