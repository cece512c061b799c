/*
 * Builds the label editor's element tree in code: every layout field declared in
 * LabelEditorView.Fields.cs is assigned here, so there is no XAML copy of these controls. Rows from top
 * to bottom: caption strip, info bars, step line, variant tiles, body (preview and side panel),
 * footer with the question strip over it. The move and size buttons carry the Tags their shared
 * handlers read. ApplyLayout later moves the panel and the footer's right block for the window
 * width; InitializeComponent ends with HookLayoutEvents.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace pridevio.Windows.LabelEditor;

public sealed partial class LabelEditorView
{
    /// <summary>
    /// Containers are built after their children so each Children initializer can list controls
    /// that already exist; Content is set and HookLayoutEvents runs only at the end, once every
    /// field is assigned.
    /// </summary>
    private void InitializeComponent()
    {
        // ----- caption: the window's title bar area, its height comes from SetCaptionHeight
        CaptionRow = new RowDefinition { Height = new GridLength(32) };
        LabelEditorTitleText = new TextBlock
        {
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Style = ResourceStyle("CaptionTextBlockStyle"),
        };
        CaptionStrip = new Border { Background = ThemeBrush("ApplicationPageBackgroundThemeBrush"), Child = LabelEditorTitleText };

        // ----- info bars: scanner input, printer changed, notices
        ScannerCloseButton = new Button();
        ScannerBar = new InfoBar { Severity = InfoBarSeverity.Warning, ActionButton = ScannerCloseButton };
        ResetShiftButton = new Button();
        PrinterBar = new InfoBar { Severity = InfoBarSeverity.Informational, ActionButton = ResetShiftButton };
        NoticeBar = new InfoBar { Severity = InfoBarSeverity.Informational };
        foreach (var bar in new[] { ScannerBar, PrinterBar, NoticeBar })
        {
            bar.IsOpen = false;
            bar.Visibility = Visibility.Collapsed;
        }
        BarsPanel = new StackPanel { Spacing = 4, Margin = new Thickness(16, 0, 16, 0), Children = { ScannerBar, PrinterBar, NoticeBar } };

        // ----- step line with the help flyout
        StepText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Style = ResourceStyle("BodyStrongTextBlockStyle") };
        HelpTitleText = new TextBlock { Style = ResourceStyle("BodyStrongTextBlockStyle") };
        Help1Text = HelpLine();
        Help2Text = HelpLine();
        Help3Text = HelpLine();
        Help4Text = HelpLine();
        HelpButton = new Button
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new FontIcon { Glyph = "\uE897", FontSize = 14 },
            Flyout = new Flyout
            {
                Content = new StackPanel
                {
                    MaxWidth = 360,
                    Spacing = 8,
                    Children = { HelpTitleText, Help1Text, Help2Text, Help3Text, Help4Text },
                },
            },
        };
        StepRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 8, 16, 0), Children = { StepText, HelpButton } };

        // ----- variant tiles (buttons with int Tags are added by UpdateTiles)
        VariantsHeaderText = new TextBlock { Style = ResourceStyle("CaptionTextBlockStyle"), Foreground = ThemeBrush("TextFillColorSecondaryBrush") };
        TilesSearchingText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrush("TextFillColorSecondaryBrush") };
        TilesSearching = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            Children = { new ProgressRing { IsActive = true, Width = 16, Height = 16 }, TilesSearchingText },
        };
        TilesPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        TilesScroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 12),
            Content = TilesPanel,
        };
        TilesArea = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(16, 8, 16, 0),
            Visibility = Visibility.Collapsed,
            Children = { VariantsHeaderText, TilesSearching, TilesScroll },
        };

        // ----- preview card: element choice, the editor surface, notes
        ElementBar = new SelectorBar();
        ElementBarScroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = ElementBar,
        };
        LabelEditorCanvas = new EditorSurface
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        CanvasBorder = new Border { Margin = new Thickness(0, 8, 0, 0), Child = LabelEditorCanvas };
        NoteText = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Style = ResourceStyle("CaptionTextBlockStyle"),
            Foreground = ThemeBrush("TextFillColorSecondaryBrush"),
        };
        CanvasArea = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        Place(CanvasArea, ElementBarScroll, 0, 0);
        Place(CanvasArea, CanvasBorder, 1, 0);
        Place(CanvasArea, NoteText, 2, 0);
        CanvasCard = Card(CanvasArea);
        CanvasCard.Padding = new Thickness(12);

        // ----- side panel: scope, position and size controls, all-variants, reset, messages
        ScopeTitleText = new TextBlock { Style = ResourceStyle("BodyStrongTextBlockStyle") };
        ScopeText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Foreground = ThemeBrush("TextFillColorSecondaryBrush") };

        PositionLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        MoveLeftButton = StepButton("\uE76B", "left");
        MoveUpButton = StepButton("\uE70E", "up");
        MoveDownButton = StepButton("\uE70D", "down");
        MoveRightButton = StepButton("\uE76C", "right");
        PositionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { MoveLeftButton, MoveUpButton, MoveDownButton, MoveRightButton } };
        ShiftValue = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("TextFillColorSecondaryBrush") };

        SizeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SmallerButton = StepButton("\uE738", "-1");
        LargerButton = StepButton("\uE710", "+1");
        SizeValue = new TextBlock { MinWidth = 56, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        SizeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { SmallerButton, SizeValue, LargerButton } };

        ControlsGrid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
            Children = { PositionLabel, PositionButtons, ShiftValue, SizeLabel, SizeButtons },
        };

        AllVariantsCheck = new CheckBox();
        ResetButton = new Button();

        WarningIcon = new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 16,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = ThemeBrush("SystemFillColorCautionBrush"),
        };
        LabelEditorWarningText = MessageLine();
        WideNumberText = MessageLine();
        ShowWideLink = new HyperlinkButton { Padding = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        OtherStopText = MessageLine();
        ShowOtherLink = new HyperlinkButton { Padding = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        MessagePanel = new Grid
        {
            RowSpacing = 4,
            Visibility = Visibility.Collapsed,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        Place(MessagePanel, WarningIcon, 0, 0);
        Grid.SetRowSpan(WarningIcon, 3);
        Place(MessagePanel, LabelEditorWarningText, 0, 1);
        Grid.SetColumnSpan(LabelEditorWarningText, 2);
        Place(MessagePanel, WideNumberText, 1, 1);
        Place(MessagePanel, ShowWideLink, 1, 2);
        Place(MessagePanel, OtherStopText, 2, 1);
        Place(MessagePanel, ShowOtherLink, 2, 2);

        // MessagePanel starts inside the panel (wide layout); PlaceMessage moves it to MessageHost.
        PanelStack = new StackPanel
        {
            Spacing = 12,
            Children = { ScopeTitleText, ScopeText, ControlsGrid, AllVariantsCheck, ResetButton, MessagePanel },
        };
        PanelCard = Card(PanelStack);
        PanelCard.Padding = new Thickness(16);
        PanelScroll = new ScrollViewer
        {
            VerticalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = PanelCard,
        };
        MessageHost = new Border();
        PanelScrollRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        PanelArea = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, PanelScrollRow },
        };
        Place(PanelArea, MessageHost, 0, 0);
        Place(PanelArea, PanelScroll, 1, 0);

        // ----- body: preview left and panel right; ApplyLayout puts the panel below when narrow
        CanvasColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        PanelColumn = new ColumnDefinition { Width = new GridLength(280) };
        CanvasRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        PanelRow = new RowDefinition { Height = new GridLength(0) };
        BodyGrid = new Grid
        {
            Padding = new Thickness(16, 12, 16, 12),
            ColumnSpacing = 12,
            RowSpacing = 8,
            ColumnDefinitions = { CanvasColumn, PanelColumn },
            RowDefinitions = { CanvasRow, PanelRow },
        };
        Place(BodyGrid, CanvasCard, 0, 0);
        Place(BodyGrid, PanelArea, 0, 1);

        // ----- footer: undo/redo/more, status, test print/save/cancel
        UndoButton = IconButton("\uE7A7");
        RedoButton = IconButton("\uE7A6");
        MoreMenu = new MenuFlyout();
        LabelEditorMoreButton = IconButton("\uE712");
        LabelEditorMoreButton.Flyout = MoreMenu;
        BottomLeft = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { UndoButton, RedoButton, LabelEditorMoreButton } };
        StatusText = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = Visibility.Collapsed,
        };
        TestPrintText = new TextBlock();
        LabelEditorTestPrintButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { new FontIcon { Glyph = "\uE749", FontSize = 14 }, TestPrintText },
            },
        };
        LabelEditorApplyButton = new Button();
        LabelEditorCancelButton = new Button();
        BottomRight = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { LabelEditorTestPrintButton, LabelEditorApplyButton, LabelEditorCancelButton },
        };
        BottomBar = new Grid
        {
            RowSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
        };
        Place(BottomBar, BottomLeft, 0, 0);
        Place(BottomBar, StatusText, 0, 1);
        Place(BottomBar, BottomRight, 0, 3);

        QuestionText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Style = ResourceStyle("BodyStrongTextBlockStyle") };
        QuestionYesButton = new Button { Style = ResourceStyle("AccentButtonStyle") };
        QuestionNoButton = new Button();
        QuestionBackButton = new Button();
        QuestionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { QuestionYesButton, QuestionNoButton, QuestionBackButton } };
        QuestionBar = new Grid
        {
            ColumnSpacing = 12,
            Visibility = Visibility.Collapsed,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Place(QuestionBar, QuestionText, 0, 0);
        Place(QuestionBar, QuestionButtons, 0, 1);

        BottomArea = new Grid
        {
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = ThemeBrush("DividerStrokeColorDefaultBrush"),
            Children = { BottomBar, QuestionBar },
        };

        // ----- root
        LabelEditorRoot = new Grid
        {
            Background = ThemeBrush("ApplicationPageBackgroundThemeBrush"),
            RowDefinitions =
            {
                CaptionRow,
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        Place(LabelEditorRoot, CaptionStrip, 0, 0);
        Place(LabelEditorRoot, BarsPanel, 1, 0);
        Place(LabelEditorRoot, StepRow, 2, 0);
        Place(LabelEditorRoot, TilesArea, 3, 0);
        Place(LabelEditorRoot, BodyGrid, 4, 0);
        Place(LabelEditorRoot, BottomArea, 5, 0);

        Content = LabelEditorRoot;
        HookLayoutEvents();
    }

    /// <summary>
    /// The attached row and column are set before the element is added. Children added later draw
    /// on top where cells overlap.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// No padding is set here; each caller sets its own (12 for the preview card, 16 for the panel
    /// card).
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Background = ThemeBrush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = ThemeBrush("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Child = child,
    };

    /// <summary>
    /// The string tag is what the shared move and size handlers read. Held down, the button repeats
    /// Click after 400 ms, then every 80 ms, about 12 times a second.
    /// </summary>
    private static RepeatButton StepButton(string glyph, string tag) => new()
    {
        Width = 40,
        Height = 32,
        Padding = new Thickness(0),
        Tag = tag,
        Delay = 400,
        Interval = 80,
        Content = new FontIcon { Glyph = glyph, FontSize = 14 },
    };

    private static Button IconButton(string glyph) => new()
    {
        Width = 40,
        Height = 32,
        Padding = new Thickness(0),
        Content = new FontIcon { Glyph = glyph, FontSize = 14 },
    };

    private static TextBlock HelpLine() => new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Message lines start collapsed, so the message grid's rows take no height until a line is
    /// shown.
    /// </summary>
    private static TextBlock MessageLine() => new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    /// <summary>A missing style resource leaves the control with its default style.</summary>
    private static Style? ResourceStyle(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Style : null;
}
