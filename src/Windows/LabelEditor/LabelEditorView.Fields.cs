/*
 * Holds the label editor's layout elements as fields, wires their events to handlers, gives
 * elements a shared accessible name and tooltip, keeps the state of one pointer drag, and runs a
 * test print of the current draft. HookLayoutEvents connects buttons, menus, the element bar and
 * info bars to their handlers. Gesture keeps the start and current values of a drag between
 * pointer events. TestPrintAsync reads the session's draft and revision, sends the print job, and
 * records a successful test against the revision that was actually printed.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using pridevio.Models;
using pridevio.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace pridevio.Windows.LabelEditor;

/// <summary>Single-element editor for a set's element surface.</summary>
public sealed partial class LabelEditorView : UserControl
{
    /// <summary>
    /// The value stored in Gesture.Kind; its four values pair a frame or an element with either a
    /// plain kind or a Size kind.
    /// </summary>
    private enum GestureKind
    {
        Frame,
        Element,
        FrameSize,
        ElementSize
    }

    private enum QuestionKind
    {
        None,
        Save
    }

    /// <summary>
    /// These are plain fields, not generated ones, so every element that HookLayoutEvents touches
    /// must be assigned before it runs, or that call throws NullReferenceException.
    /// </summary>
    private Grid LabelEditorRoot;
    private RowDefinition CaptionRow;
    private Border CaptionStrip;
    private StackPanel BarsPanel;
    private StackPanel StepRow;
    private StackPanel TilesArea;
    private Grid BodyGrid;
    private Grid BottomArea;
    private Grid BottomBar;
    private Grid QuestionBar;
    private TextBlock QuestionText;
    private StackPanel QuestionButtons;
    private Button QuestionYesButton;
    private Button QuestionNoButton;
    private Button QuestionBackButton;
    private StackPanel BottomLeft;
    private TextBlock StatusText;
    private Button LabelEditorTestPrintButton;
    private StackPanel BottomRight;
    private Button LabelEditorApplyButton;
    private Button LabelEditorCancelButton;
    private TextBlock TestPrintText;
    private Button UndoButton;
    private Button RedoButton;
    private Button LabelEditorMoreButton;
    private MenuFlyout MoreMenu;
    private ColumnDefinition CanvasColumn;
    private ColumnDefinition PanelColumn;
    private RowDefinition CanvasRow;
    private RowDefinition PanelRow;
    private Border CanvasCard;
    private Grid PanelArea;
    private RowDefinition PanelScrollRow;
    private ScrollViewer PanelScroll;
    private Border MessageHost;
    private Border PanelCard;
    private StackPanel PanelStack;
    private Grid ControlsGrid;
    private CheckBox AllVariantsCheck;
    private Grid MessagePanel;
    private FontIcon WarningIcon;
    private TextBlock LabelEditorWarningText;
    private TextBlock WideNumberText;
    private HyperlinkButton ShowWideLink;
    private TextBlock OtherStopText;
    private HyperlinkButton ShowOtherLink;
    private TextBlock PositionLabel;
    private StackPanel PositionButtons;
    private TextBlock ShiftValue;
    private TextBlock SizeLabel;
    private StackPanel SizeButtons;
    private RepeatButton SmallerButton;
    private TextBlock SizeValue;
    private RepeatButton LargerButton;
    private RepeatButton MoveUpButton;
    private RepeatButton MoveDownButton;
    private RepeatButton MoveLeftButton;
    private RepeatButton MoveRightButton;
    private TextBlock ScopeText;
    private TextBlock ScopeTitleText;
    private Button ResetButton;
    private Grid CanvasArea;
    private ScrollViewer ElementBarScroll;
    private Border CanvasBorder;
    private TextBlock NoteText;
    private EditorSurface LabelEditorCanvas;
    private SelectorBar ElementBar;
    private TextBlock VariantsHeaderText;
    private StackPanel TilesSearching;
    private ScrollViewer TilesScroll;
    private StackPanel TilesPanel;
    private TextBlock TilesSearchingText;
    private TextBlock StepText;
    private Button HelpButton;
    private TextBlock HelpTitleText;
    private TextBlock Help1Text;
    private TextBlock Help2Text;
    private TextBlock Help3Text;
    private TextBlock Help4Text;
    private InfoBar ScannerBar;
    private InfoBar PrinterBar;
    private InfoBar NoticeBar;
    private Button ResetShiftButton;
    private Button ScannerCloseButton;
    private TextBlock LabelEditorTitleText;

    /// <summary>
    /// Each call adds another subscription, so calling it twice makes every handler run twice.
    /// Checked and Unchecked share one handler, so any toggle reaches it. The four move buttons
    /// share MoveButton_Click and the two size buttons share SizeButton_Click, so those handlers
    /// must tell the buttons apart by sender. The Preview key events tunnel, so the root sees keys
    /// before its children do.
    /// </summary>
    private void HookLayoutEvents()
    {
        LabelEditorRoot.PreviewKeyDown += Root_PreviewKeyDown;
        LabelEditorRoot.PreviewKeyUp += Root_PreviewKeyUp;
        LabelEditorRoot.SizeChanged += Root_SizeChanged;
        QuestionYesButton.Click += QuestionYesButton_Click;
        QuestionNoButton.Click += QuestionNoButton_Click;
        QuestionBackButton.Click += QuestionBackButton_Click;
        LabelEditorTestPrintButton.Click += TestPrintButton_Click;
        LabelEditorApplyButton.Click += SaveButton_Click;
        LabelEditorCancelButton.Click += CancelButton_Click;
        UndoButton.Click += UndoButton_Click;
        RedoButton.Click += RedoButton_Click;
        MoreMenu.Opening += MoreMenu_Opening;
        AllVariantsCheck.Checked += AllVariantsCheck_Changed;
        AllVariantsCheck.Unchecked += AllVariantsCheck_Changed;
        ShowWideLink.Click += ShowWideLink_Click;
        ShowOtherLink.Click += ShowOtherLink_Click;
        SmallerButton.Click += SizeButton_Click;
        LargerButton.Click += SizeButton_Click;
        MoveUpButton.Click += MoveButton_Click;
        MoveDownButton.Click += MoveButton_Click;
        MoveLeftButton.Click += MoveButton_Click;
        MoveRightButton.Click += MoveButton_Click;
        ResetButton.Click += ResetButton_Click;
        ElementBar.SelectionChanged += ElementBar_SelectionChanged;
        PrinterBar.CloseButtonClick += PrinterBar_CloseButtonClick;
        NoticeBar.CloseButtonClick += NoticeBar_CloseButtonClick;
        ResetShiftButton.Click += ResetShiftButton_Click;
        ScannerCloseButton.Click += ScannerCloseButton_Click;
    }

    /// <summary>
    /// One string, taken from T for the key, becomes both the screen-reader name and the tooltip,
    /// so the two always match.
    /// </summary>
    internal static void SetNameAndTip(FrameworkElement element, string key)
    {
        string text = T(key);
        AutomationProperties.SetName(element, text);
        ToolTipService.SetToolTip(element, text);
    }

    /// <summary>
    /// Mutable state for one drag. The 0-suffixed fields (X0, Y0, Dx0, Dy0, Size0) sit beside their
    /// unsuffixed partners, which lets one set hold the start and the other the current values.
    /// PointerId and the reference fields are nullable and may stay unset.
    /// </summary>
    private sealed class Gesture
    {
        public GestureKind Kind;
        public LabelElement? Element;
        public string? Corner;
        public double X0;
        public double Y0;
        public double X;
        public double Y;
        public bool Started;
        public string? ClickHit;
        public LabelVariantKey Variant;
        public int Dx0, Dy0, Size0;
        public int Dx, Dy, Size;
        public int StartDotsX;
        public int StartDotsY;
        public int ShownDotsX;
        public int ShownDotsY;
        public string? StopClamp;
        public byte[]? Base;
        public int W, H;
        public PrintService.LabelPreviewResult? Start;
        public byte[]? Hidden;
        public byte[]? Only;
        public double CenterXEpx;
        public double CenterYEpx;
        public double ModuleMm;
        public LabelSet? Before;
        public uint? PointerId;
    }

    /// <summary>
    /// Returns without a message when there is no context or session, while saving, or when there
    /// is no sample. A licence problem is reported as a failed test, and nothing is sent.
    /// </summary>
    private async Task TestPrintAsync()
    {
        if (_ctx is null || _session is null || _saving) return;
        var sample = CurrentSample;
        if (sample is null) return;
        var sampleValue = sample.Value;
        if (_ctx.LicenseProblem() is { } licenseProblem)
        {
            SetStatus(F("LabelEditor_TestFailed", licenseProblem), true);
            return;
        }
        // The QR payload is sent only when the sample asks for a QR code and the current tile's
        // variant has one. A null tile gives null, and null == true is false.
        bool applyQr = sampleValue.Qr && CurrentTile?.Variant.HasQr == true;
        // Draft and revision are taken before the await, so edits made during printing don't
        // change what counts as tested. Example: the draft is printed at revision 4 and the user
        // edits to revision 5 before the result arrives. On success _testedRevision becomes 4 and
        // _testedDraft is the captured revision-4 draft. If the revision is still 4, the current
        // draft is stored instead.
        var drafted = _session.Draft;
        int draftedRevision = _session.Revision;
        LogEditor("test", drafted);
        // Clears any earlier status before the job is sent, so an old message isn't shown during
        // printing.
        SetStatus(null, false);
        var result = await _ctx.Print.PrintEditorTest(sampleValue.Number,
            applyQr ? "NUMBERRIES:TEST" : null,
            drafted, _session.SetKey, _acceptedAt);
        // If the editor's lifetime was cancelled during the await, it returns before changing any
        // state or status.
        if (_life.IsCancellationRequested) return;
        // A failure keeps the earlier success: that physical label and this failed job remain
        // separate facts.
        if (result.Success) { _testedRevision = draftedRevision; _testedDraft = _session.Revision == draftedRevision ? _session.Draft : drafted; }
        // The second argument is true only for a failure, so a failure message is shown as an
        // error.
        SetStatus(result.Success ? F("LabelEditor_TestSent", sampleValue.Number)
                                 : F("LabelEditor_TestFailed", result.Error), !result.Success);
        // Runs after both success and failure, because either result follows a new test attempt.
        RecheckPrintMode();
    }
}
