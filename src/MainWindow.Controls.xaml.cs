/*
 * Declares the window's controls as fields and connects their events to handler methods of this
 * class. Every field is initialised with new() when the window object is constructed, so none of
 * them is null when HookLayoutEvents runs, and each subscription binds to that particular
 * instance. HookLayoutEvents is the one place where clicks, toggles, text edits, layout resizes
 * and notice closures are routed to handlers. Several controls share a handler, and such a handler
 * can tell them apart only through its sender argument. Control values set before the hook runs
 * raise no handler, while values set afterwards do.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Field initialisers run before any constructor body, so each control exists as an object
    /// before anything can use it. If a field were later given a different instance, the handlers
    /// attached in HookLayoutEvents would stay on the old object.
    /// </summary>
    private Grid MainGrid = new();
    /// <summary>
    /// Of the two state groups, only WindowWidthStates has CurrentStateChanged subscribed below, so
    /// a change of state within HeaderWidthStates raises no handler hooked here.
    /// </summary>
    private VisualStateGroup WindowWidthStates = new();
    private VisualStateGroup HeaderWidthStates = new();
    private VisualState HeaderTight = new();
    private VisualState HeaderMid = new();
    private VisualState HeaderWide = new();
    private VisualState Small = new();
    private VisualState Medium = new();
    private VisualState Large = new();
    private Border ControlCard = new();
    private ScrollViewer MainScrollViewer = new();
    private Border FooterBorder = new();
    private Grid FooterGrid = new();
    private ColumnDefinition FooterSupportColumn = new();
    private ColumnDefinition FooterSpacerColumn = new();
    private ColumnDefinition FooterLicenseColumn = new();
    private RowDefinition FooterSecondRow = new();
    private Grid FooterSupportSection = new();
    private Grid FooterLicenseSection = new();
    private InfoBadge LicenseStatusBadge = new();
    private StackPanel LicenseTextPanel = new();
    private Button ActivateLicenseButton = new();
    private TextBlock LicenseManageButtonText = new();
    private TextBlock LicenseStatusText = new();
    private TextBlock LicenseExpiryText = new();
    private StackPanel SupportTextPanel = new();
    private Button FeedbackButton = new();
    private TextBlock ContactLinkText = new();
    private TextBlock HelpSubtitleText = new();
    private TextBlock ReportIssueText = new();
    private StackPanel MainStackPanel = new();
    private Border StatusErrorBar = new();
    /// <summary>
    /// Of the four InfoBar notices, only ExtraSourceHintBar and RatePromptBar have Closed
    /// subscribed below.
    /// </summary>
    private InfoBar PrintPauseNoticeBar = new();
    private InfoBar TrialReminderBar = new();
    private InfoBar ExtraSourceHintBar = new();
    private InfoBar RatePromptBar = new();
    private Grid ContentGrid = new();
    private Border CaptureCard = new();
    private Border PrinterCard = new();
    private Border LabelSizeCard = new();
    private Border HotkeysCard = new();
    private TextBlock HotkeysReplacedText = new();
    private TextBlock HotkeysSummaryText = new();
    private TextBlock StartStopHotkeyText = new();
    private TextBlock ReprintHotkeyText = new();
    private Button ConfigureStartStopHotKeyButton = new();
    private Button ConfigureReprintHotKeyButton = new();
    private Grid PrintPauseRow = new();
    private TextBlock PrintPauseRowText = new();
    private TextBlock PrintPauseRowCaption = new();
    private Button ConfigureHotkeysButton = new();
    private Button PrintPauseCodesButton = new();
    private TextBlock PrintPauseCodesButtonText = new();
    private TextBlock ConfigureHotkeysButtonText = new();
    private Button HotkeyStartStopField = new();
    private Button HotkeyReprintField = new();
    private TextBlock HotkeyReprintFieldText = new();
    private ItemsControl HotkeyReprintCaps = new();
    private TextBlock HotkeyStartStopFieldText = new();
    private ItemsControl HotkeyStartStopCaps = new();
    private TextBlock HotKeysTitle = new();
    private Button HotkeysHelpButton = new();
    private TextBlock HotkeysTipPauseCodesText = new();
    private Run HotkeysTipPauseCodesRun = new();
    private Run HotkeysTipPauseCodesTitleRun = new();
    private TextBlock OrientationLabel = new();
    private Grid CustomSizeGrid = new();
    private Grid LabelAppearancePanel = new();
    private Grid AcceptanceTimeRow = new();
    private Grid PrintOzonQrRow = new();
    private Grid IgnoreHyphenRow = new();
    private Grid PrintRangeRow = new();
    private Grid TsplDensityRow = new();
    private Grid LabelEditorRow = new();
    private Grid ShelfReminderRow = new();
    private Button ShelfReminderButton = new();
    private TextBlock ShelfReminderButtonText = new();
    private TextBlock ShelfReminderText = new();
    private TextBlock ShelfReminderExample = new();
    private Button LabelEditorButton = new();
    private TextBlock LabelEditorButtonText = new();
    private TextBlock LabelEditorLabel = new();
    private TextBlock LabelEditorHint = new();
    private TextBlock LabelEditorPrinterHint = new();
    private ComboBox TsplDensityComboBox = new();
    private TextBlock TsplDensityLabel = new();
    private TextBlock TsplDensityHint = new();
    private TextBlock PrintRangeFromText = new();
    private TextBox MinPrintNumberBox = new();
    private TextBlock PrintRangeToText = new();
    private TextBox MaxPrintNumberBox = new();
    private TextBlock PrintRangeLabel = new();
    private TextBlock PrintRangeHint = new();
    private TextBlock IgnoreHyphenState = new();
    private ToggleSwitch IgnoreHyphenToggle = new();
    private TextBlock IgnoreHyphenText = new();
    private TextBlock IgnoreHyphenExample = new();
    private TextBlock PrintOzonQrState = new();
    private ToggleSwitch PrintOzonQrToggle = new();
    private TextBlock PrintOzonQrText = new();
    private TextBlock PrintOzonQrExample = new();
    private TextBlock AcceptanceTimeState = new();
    private ToggleSwitch AcceptanceTimeToggle = new();
    private TextBlock AcceptanceTimeLabel = new();
    private TextBlock AcceptanceTimeHint = new();
    private TextBlock CustomWidthLabel = new();
    private TextBox WidthNumberBox = new();
    private TextBlock CustomHeightLabel = new();
    private TextBox HeightNumberBox = new();
    private ComboBox SizePresetComboBox = new();
    private ComboBox OrientationComboBox = new();
    private ComboBox Rotate180ComboBox = new();
    private FontIcon LabelSizeStatusIcon = new();
    private TextBlock LabelSizeTitle = new();
    private Button LabelSizeHelpButton = new();
    private TextBlock TsplDensityTipText = new();
    private TextBlock LabelEditorTipText = new();
    private Run QrExtensionNoteRun = new();
    private TextBlock PrintSpeedModeLabel = new();
    private Button PrinterSettingsButton = new();
    private Button TestPrintButton = new();
    private TextBlock TestPrintButtonTextBlock = new();
    private TextBlock PrinterSettingsButtonTextBlock = new();
    private ComboBox PrinterComboBox = new();
    private ComboBox PrintSpeedModeComboBox = new();
    private TextBlock PrintSpeedModeStatusText = new();
    private TextBlock PrinterStatusText = new();
    private FontIcon PrinterStatusIcon = new();
    private TextBlock PrinterTitle = new();
    private Button PrinterHelpButton = new();
    private Grid CaptureAreaButtonsGrid = new();
    private Button SelectAreaButton = new();
    private Button PreviewCaptureButton = new();
    private TextBlock PreviewCaptureButtonTextBlock = new();
    private FontIcon SelectAreaButtonIcon = new();
    private TextBlock SelectAreaButtonTextBlock = new();
    private TextBlock CaptureAreaStatusText = new();
    private FontIcon CaptureAreaStatusIcon = new();
    private TextBlock CaptureAreaTitle = new();
    private Button CaptureAreaHelpButton = new();
    private Button RatePromptButton = new();
    private TextBlock RatePromptButtonText = new();
    private Button ExtraSourceHintButton = new();
    private TextBlock ExtraSourceHintButtonText = new();
    private Button TrialReminderPayButton = new();
    private TextBlock TrialReminderPayButtonText = new();
    private FontIcon StatusErrorIcon = new();
    private TextBlock StatusErrorText = new();
    private Button InstallOzonExtensionButton = new();
    private TextBlock InstallOzonExtensionButtonText = new();
    private Grid ControlGrid = new();
    private FontIcon CaptureStatusIcon = new();
    private TextBlock ManagementTitle = new();
    private Border PrintPauseBar = new();
    private TextBlock StatusTextBlock = new();
    private TextBlock ExtraStatusText = new();
    private Button StartStopButton = new();
    private Grid HeaderProfilePanel = new();
    private Grid ExtraSourcesRow = new();
    private TextBlock ExtraSourcesSummary = new();
    private Grid AvitoQuickBlock = new();
    private Button ExtraSourcesButton = new();
    private InfoBadge ExtraSourcesBadge = new();
    private TextBlock ExtraSourcesButtonLabel = new();
    private TextBlock ExtraSourcesButtonText = new();
    private Flyout ExtraSourcesFlyout = new();
    private StackPanel ExtraSourcesPanel = new();
    private TextBlock ExtraSourcesTitle = new();
    private TextBlock ExtraSourcesHint = new();
    private Grid ExtraSourceAvitoRow = new();
    private Grid ExtraSourceOzonRow = new();
    private Grid ExtraSourceYandexRow = new();
    private TextBlock ExtraSourcesNote = new();
    private TextBlock ExtraSourceYandexText = new();
    private TextBlock ExtraSourceYandexState = new();
    private ToggleSwitch ExtraSourceYandexToggle = new();
    private TextBlock ExtraSourceOzonText = new();
    private TextBlock ExtraSourceOzonState = new();
    private ToggleSwitch ExtraSourceOzonToggle = new();
    private TextBlock ExtraSourceAvitoText = new();
    private TextBlock ExtraSourceAvitoState = new();
    private ToggleSwitch ExtraSourceAvitoToggle = new();
    private Border AvitoQuickHover = new();
    private TextBlock AvitoQuickText = new();
    private ToggleSwitch AvitoQuickToggle = new();
    private ComboBox ProfileComboBox = new();
    private FontIcon ProfileIcon = new();
    private TextBlock ProfileCardTitle = new();
    private FontIcon StartStopIcon = new();
    private TextBlock StartStopText = new();
    private Button PrintPauseStartButton = new();
    private TextBlock PrintPauseStartButtonText = new();
    private TextBlock PrintPauseBarTitle = new();
    private TextBlock PrintPauseBarText = new();
    private Grid HeaderGrid = new();
    private ColumnDefinition TitleBarRightInsetColumn = new();
    private Border TitleBarDragRegion = new();
    private HyperlinkButton WebsiteLink = new();
    private Grid HeaderActionsPanel = new();
    private ColumnDefinition UpdateColumn = new();
    private ColumnDefinition VersionColumn = new();
    private ColumnDefinition LanguageColumn = new();
    private ComboBox LanguageSelector = new();
    private Image LogoImage = new();
    private TextBlock WelcomeTextBlock = new();
    private TextBlock VersionText = new();
    private TextBlock AppTitleText = new();
    private HyperlinkButton CheckUpdateLink = new();

    /// <summary>
    /// Each call adds one delegate per event, because C# event subscription appends to the
    /// invocation list. A second call would therefore make every handler run twice for each event.
    /// The method's only effect is on the controls' invocation lists.
    /// </summary>
    private void HookLayoutEvents()
    {
        // Raised each time the group moves to another state, for example from Small to Medium; the
        // event arguments carry both the old and the new state.
        WindowWidthStates.CurrentStateChanged += WindowWidthStates_CurrentStateChanged;
        // SizeChanged is raised after layout whenever the rendered size changes, including the
        // first layout from zero size, so this handler also runs once when the window is first
        // shown.
        ControlCard.SizeChanged += ControlCard_SizeChanged;
        ActivateLicenseButton.Click += ActivateLicenseButton_Click;
        FeedbackButton.Click += FeedbackButton_Click;
        // InfoBar.Closed is raised after the bar has closed, whether through its close button or
        // through IsOpen being set to false in code; the event arguments report which of the two
        // it was.
        ExtraSourceHintBar.Closed += ExtraSourceHintBar_Closed;
        RatePromptBar.Closed += RatePromptBar_Closed;
        // RatePromptBar has both a close handler and a size handler. The size handler runs
        // whenever the bar's rendered size changes, for example when its text wraps differently at
        // another window width.
        RatePromptBar.SizeChanged += RatePromptBar_SizeChanged;
        // ContentPart_SizeChanged is attached only to ContentGrid, so its sender here is always
        // ContentGrid.
        ContentGrid.SizeChanged += ContentPart_SizeChanged;
        ConfigureStartStopHotKeyButton.Click += ConfigureStartStopHotKeyButton_Click;
        ConfigureReprintHotKeyButton.Click += ConfigureReprintHotKeyButton_Click;
        ConfigureHotkeysButton.Click += ConfigureHotkeysButton_Click;
        PrintPauseCodesButton.Click += PrintPauseCodesButton_Click;
        // Clicking either hotkey display field runs the same handler as ConfigureHotkeysButton,
        // with the clicked field as sender. ConfigureStartStopHotKeyButton and
        // ConfigureReprintHotKeyButton each have their own handler above.
        HotkeyStartStopField.Click += ConfigureHotkeysButton_Click;
        HotkeyReprintField.Click += ConfigureHotkeysButton_Click;
        ShelfReminderButton.Click += ShelfReminderButton_Click;
        LabelEditorButton.Click += LabelEditorButton_Click;
        // ComboBox.SelectionChanged is also raised when SelectedIndex or SelectedItem is set from
        // code, so filling or restoring a selection after this hook runs this handler and the
        // other selection handlers below.
        TsplDensityComboBox.SelectionChanged += TsplDensityComboBox_SelectionChanged;
        // BeforeTextChanging is raised before the new text is shown, and setting Cancel on its
        // arguments rejects the edit. The filter handler can therefore block input before it ever
        // reaches the box's Text. Both range boxes share this handler, as they share the two
        // handlers below.
        MinPrintNumberBox.BeforeTextChanging += PrintFilterBox_BeforeTextChanging;
        // A typed value can be acted on both when focus leaves the box and on key presses; the
        // KeyDown arguments give the pressed key in Key.
        MinPrintNumberBox.LostFocus += PrintRangeBox_LostFocus;
        MinPrintNumberBox.KeyDown += PrintRangeBox_KeyDown;
        MaxPrintNumberBox.BeforeTextChanging += PrintFilterBox_BeforeTextChanging;
        MaxPrintNumberBox.LostFocus += PrintRangeBox_LostFocus;
        MaxPrintNumberBox.KeyDown += PrintRangeBox_KeyDown;
        // ToggleSwitch.Toggled is raised whenever IsOn changes, including when code sets it.
        // Restoring a saved state after this hook therefore also runs these handlers.
        IgnoreHyphenToggle.Toggled += IgnoreHyphenToggle_Toggled;
        PrintOzonQrToggle.Toggled += PrintOzonQrToggle_Toggled;
        AcceptanceTimeToggle.Toggled += AcceptanceTimeToggle_Toggled;
        SizePresetComboBox.SelectionChanged += SizePresetComboBox_SelectionChanged;
        OrientationComboBox.SelectionChanged += OrientationComboBox_SelectionChanged;
        Rotate180ComboBox.SelectionChanged += Rotate180ComboBox_SelectionChanged;
        PrinterSettingsButton.Click += PrinterSettingsButton_Click;
        TestPrintButton.Click += TestPrintButton_Click;
        PrinterComboBox.SelectionChanged += PrinterComboBox_SelectionChanged;
        PrintSpeedModeComboBox.SelectionChanged += PrintSpeedModeComboBox_SelectionChanged;
        SelectAreaButton.Click += SelectAreaButton_Click;
        PreviewCaptureButton.Click += PreviewCaptureButton_Click;
        RatePromptButton.Click += RatePromptButton_Click;
        ExtraSourceHintButton.Click += ExtraSourceHintButton_Click;
        TrialReminderPayButton.Click += TrialReminderPayButton_Click;
        InstallOzonExtensionButton.Click += InstallOzonExtensionButton_Click;
        StartStopButton.Click += StartStopButton_Click;
        // PointerEntered and the three exit-type events below together follow the pointer over
        // AvitoQuickBlock; Tapped on the block has its own handler.
        AvitoQuickBlock.PointerEntered += AvitoQuickBlock_PointerEntered;
        AvitoQuickBlock.PointerExited += AvitoQuickBlock_PointerExited;
        // The pointer can stop being over the block without a PointerExited, for example when
        // touch input is cancelled or pointer capture moves elsewhere. Routing PointerCanceled and
        // PointerCaptureLost to the exit handler means a state set on entry is undone in those
        // cases as well.
        AvitoQuickBlock.PointerCanceled += AvitoQuickBlock_PointerExited;
        AvitoQuickBlock.PointerCaptureLost += AvitoQuickBlock_PointerExited;
        AvitoQuickBlock.Tapped += AvitoQuickBlock_Tapped;
        // The three flyout toggles and AvitoQuickToggle share one handler, so AvitoQuickToggle
        // raises the same handler as ExtraSourceAvitoToggle, and only the sender tells them apart.
        // If the handler sets IsOn on another of these toggles, that raises Toggled again and
        // re-enters the same handler.
        ExtraSourceYandexToggle.Toggled += ExtraSourceToggle_Toggled;
        ExtraSourceOzonToggle.Toggled += ExtraSourceToggle_Toggled;
        ExtraSourceAvitoToggle.Toggled += ExtraSourceToggle_Toggled;
        AvitoQuickToggle.Toggled += ExtraSourceToggle_Toggled;
        // The arguments list the added and removed items, and either list can be empty. This event
        // is also raised when the selection is set from code.
        ProfileComboBox.SelectionChanged += ProfileComboBox_SelectionChanged;
        PrintPauseStartButton.Click += PrintPauseStartButton_Click;
        // The link's Click goes to a handler with a button's name; HyperlinkButton derives from
        // Button, so the same Click signature applies.
        CheckUpdateLink.Click += CheckUpdateButton_Click;
    }
}
