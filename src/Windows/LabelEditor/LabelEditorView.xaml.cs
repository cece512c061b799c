/*
 * Hosts the interactive label layout editor: the constructor wires canvas pointer, key and size
 * handlers, and Start must then be called with a context before the control loads. Start creates
 * the editing session from the stored layout for the context's set key, assumes 203 dpi, and fills
 * every panel and bar once. On the first Loaded event, InitializeAsync focuses the canvas,
 * resolves the printer's page metrics, and then starts the variant search. Callers await
 * Completion for the result, and unloading the control goes through Finish(false), the same call
 * CloseWithoutSaving makes.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;

namespace pridevio.Windows.LabelEditor;

public sealed partial class LabelEditorView : UserControl
{
    private static string T(string key) => Messages.Translate(key);
    private static string F(string key, params object[] args) =>
        Messages.TranslateFormat(key, args);

    private readonly DispatcherQueue _dq;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the
    /// thread that completes this source.
    /// </summary>
    private readonly TaskCompletionSource<LabelLayoutSettings?> _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Supplies the token passed to the printer page lookup, so that lookup stays bound to this
    /// control's lifetime.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private readonly Queue<long> _typing = new();

    private LabelEditorContext _ctx = null!;
    private EditorSession _session = null!;
    private DateTime _acceptedAt;
    private float _gdiDpi;
    private float _marginX;
    private float _marginY;
    private bool _pageResolved;
    private bool _modeRecheckPending;

    private bool _started;
    private bool _sweepDone;
    private int _sampleIndex;
    private int _searchVersion;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _thumbCts;
    private CancellationTokenSource? _checkCts;
    private List<PrintService.VariantSample> _found = new();
    private IReadOnlyList<PrintService.VariantSource> _sources = Array.Empty<PrintService.VariantSource>();
    private IReadOnlyList<VariantCatalog.Tile> _tiles = Array.Empty<VariantCatalog.Tile>();
    private bool _searching = true;
    private int _tileIndex = -1;
    private readonly Dictionary<int, Image> _tileImages = new();
    private readonly Dictionary<int, WriteableBitmap> _tileBitmaps = new();
    private string _elementSignature = string.Empty;
    private bool _allVariants = true;

    private LabelElement? _selected;
    private PrintService.LabelPreviewResult? _result;
    private LabelSet? _resultDraft;
    private VariantCatalog.SampleRef? _resultSample;

    private byte[]? _shown;
    private int _shownW;
    private int _shownH;
    private EditorGeometry.CanvasFit _fit;

    private CancellationTokenSource? _othersCts;
    private bool _othersBusy;
    private (LabelVariantKey Key, LabelElement Element)? _othersRetry;
    private (LabelVariantKey Key, LabelElement Element, string Message)? _otherStop;
    private int? _testedRevision;
    private LabelSet? _testedDraft;
    private bool _saving;
    private string? _stepKey;
    private bool _printerBarClosed;
    private string? _noticeText;
    private string? _noticeClosedText;
    private bool _renderBusy;
    private bool _renderPending;
    private long _lastRenderStart;
    private bool _syncingChoice;
    private bool _narrow;

    private (LabelVariantKey Key, LabelElement Element)? _settle;
    private bool _settleFrame;
    private int _settleFrameDirection;

    // ===== 手势 =====
    private Gesture? _gesture;
    private Pointer? _captured;
    private string? _stopMessage;

    private string? _wideNumber;
    private bool _scannerShown;
    private DispatcherQueueTimer? _scannerTimer;

    private long _lastCharacterKey;
    private bool _spaceSwallowed;
    private bool _repeatHeld;
    private LabelFrame? _repeatFrameStart;

    // ===== 底部条 =====
    private QuestionKind _question;
    private string? _status;
    private bool _statusError;

    public LabelEditorView()
    {
        InitializeComponent();
        _dq = DispatcherQueue.GetForCurrentThread();
        AllVariantsCheck.IsChecked = _allVariants;

        // Passing true for handledEventsToo still fires this when the child control has already
        // handled the tap, so focus returns to the canvas and its key handling keeps working.
        ElementBar.AddHandler(UIElement.TappedEvent,
            new TappedEventHandler((_, _) => LabelEditorCanvas.Focus(FocusState.Programmatic)), true);
        AllVariantsCheck.AddHandler(UIElement.TappedEvent,
            new TappedEventHandler((_, _) => LabelEditorCanvas.Focus(FocusState.Programmatic)), true);

        LabelEditorCanvas.PointerPressed += Canvas_PointerPressed;
        LabelEditorCanvas.PointerMoved += Canvas_PointerMoved;
        LabelEditorCanvas.PointerReleased += Canvas_PointerReleased;
        LabelEditorCanvas.PointerCaptureLost += Canvas_PointerCaptureLost;
        // A cancelled pointer is handled exactly like a lost capture, so an interrupted drag ends
        // by the same path.
        LabelEditorCanvas.PointerCanceled += Canvas_PointerCaptureLost;
        LabelEditorCanvas.PointerWheelChanged += Canvas_PointerWheelChanged;
        // The cursor is cleared only when no gesture is active, so a drag that leaves the canvas
        // keeps its cursor.
        LabelEditorCanvas.PointerExited += (_, _) =>
        {
            if (_gesture == null)
            {
                LabelEditorCanvas.SetCursor(null);
            }
        };
        LabelEditorCanvas.KeyDown += Canvas_KeyDown;
        LabelEditorCanvas.SizeChanged += (_, _) => RefreshCanvas();
        BodyGrid.SizeChanged += (_, e) => FitNarrowPanel(e.NewSize.Height);
        MessageHost.SizeChanged += (_, _) => FitNarrowPanel(BodyGrid.ActualHeight);

        // A property-changed callback on IsPressed reports both the press and the release of each
        // repeat button, not just its repeated clicks.
        foreach (RepeatButton button in new[] { MoveLeftButton, MoveRightButton, MoveUpButton, MoveDownButton, SmallerButton, LargerButton })
        {
            button.RegisterPropertyChangedCallback(ButtonBase.IsPressedProperty, RepeatButton_IsPressedChanged);
        }

        Unloaded += (_, _) => Finish(false);
    }

    internal Task<LabelLayoutSettings?> Completion => _done.Task;

    internal LabelSet? Draft => _session?.Draft;

    internal bool IsDirty => _session?.IsDirty ?? false;

    /// <summary>
    /// Reports true only when no render is running or queued, no variant search is active and no
    /// other-variant work is busy.
    /// </summary>
    internal bool IsIdle => !_renderBusy && !_renderPending && !_searching && !_othersBusy;

    /// <summary>
    /// The Loaded handler is attached here, so initialisation only ever follows a call to Start,
    /// and calling Start after the control has loaded never triggers it.
    /// </summary>
    internal void Start(LabelEditorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _ctx = context;
        _session = new EditorSession(context.SetKey, context.Layouts.Find(context.SetKey));
        var now = DateTime.Now;
        // Drops sub-second precision; for example, 14:03:27.845 becomes 14:03:27 in local time.
        _acceptedAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Local);
        // This resolution is a fallback; LoadPrinterPageAsync replaces it when the printer page
        // resolves.
        _gdiDpi = 203f;
        ApplyTexts();
        BuildElementChoice(Array.Empty<string>());
        UpdateTiles();
        UpdateNotes();
        UpdatePanel();
        UpdateBars();
        UpdateBottom();
        Loaded += async (_, _) => await InitializeAsync();
    }

    internal void SetCaptionHeight(double epx)
    {
        // Zero, negative, NaN or infinite heights fall back to 32, so a bad caption metric never
        // collapses or breaks the row.
        CaptionRow.Height = new GridLength(epx > 0 && double.IsFinite(epx) ? epx : 32);
    }

    internal void CloseWithoutSaving() => Finish(false);

    internal void UseBackdrop()
    {
        var transparent = new SolidColorBrush(Colors.Transparent);
        LabelEditorRoot.Background = transparent;
        CaptionStrip.Background = transparent;
    }

    private async Task InitializeAsync()
    {
        // Repeated Loaded events, such as a re-added control, do nothing after the first run, and
        // the check also covers a missing context.
        if (_started || _ctx is null)
        {
            return;
        }
        _started = true;
        LabelEditorCanvas.Focus(FocusState.Programmatic);
        await LoadPrinterPageAsync();
        await SearchVariantsAsync(true);
    }

    private async Task LoadPrinterPageAsync()
    {
        // Runs only when Mode has its default value, and at most once, because the flag is set
        // before the await and stays set even if the lookup fails.
        if (_ctx is null || _ctx.Mode != default || _pageResolved)
        {
            return;
        }
        _pageResolved = true;
        // Any exception is swallowed, which leaves the 203 dpi fallback and zero margins in place.
        try
        {
            var page = await _ctx.Print.ResolvePrinterPageAsync(_ctx.PrinterName, _life.Token);
            _gdiDpi = page.Dpi;
            _marginX = page.MarginX;
            _marginY = page.MarginY;
        }
        catch (Exception)
        {
        }
    }
}
