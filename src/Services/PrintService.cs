/*
 * Queues order cell numbers as labels and prints them on one background worker thread, after each
 * number is trimmed, filtered and validated under the profile that owns it. Callers either print
 * at once through ExecutePrint or add a PrintJob to _printQueue for the worker to drain. Each job
 * carries the cleaned label, its QR payload, its acceptance time and its side-date flag. Printer
 * driver details are read off the caller's thread, cached per printer name, and dropped whenever
 * the target printer may have changed. TSPL jobs are built as an ASCII header, then a packed
 * monochrome bitmap drawn at eight dots per millimetre, then a PRINT tail.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using Microsoft.UI.Dispatching;
using System.Drawing;
using Pvz123Diagnostics = pridevio.Helpers.DiagLog;
using GdiBitmap = System.Drawing.Bitmap;
using GdiColor = System.Drawing.Color;
using GdiFont = System.Drawing.Font;
using GdiFontStyle = System.Drawing.FontStyle;
using GdiGraphics = System.Drawing.Graphics;
using GdiGraphicsPath = System.Drawing.Drawing2D.GraphicsPath;
using GdiSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using GdiStringFormat = System.Drawing.StringFormat;
using GdiTextRenderingHint = System.Drawing.Text.TextRenderingHint;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    internal const string NumberOnlyInkKey = "number.only";
    internal const string MarkInkKey = "mark";
    private const string DefaultPrinterSame = "same";
    private const string DefaultPrinterOther = "other";
    /// <summary>
    /// Volatile because the worker thread and the UI thread both read and write it without a lock.
    /// </summary>
    private volatile string _driverFallbackPrinter;
    private volatile PrinterPageInfo _lastPrinterPage;
    /// <summary>
    /// Render state is thread-static, so a render on the worker thread and a render on another
    /// thread each keep their own scene, variant and edit results. These values are only meaningful
    /// on the thread that set them.
    /// </summary>
    [ThreadStatic] private static LabelScene t_scene;
    [ThreadStatic] private static LabelVariantKey? t_variant;
    [ThreadStatic] private static EditOutcome t_editOutcome;
    [ThreadStatic] private static RectangleF? t_editWindow;
    [ThreadStatic] private static bool t_cacheReadOnly;
    [ThreadStatic] private static bool t_sceneCollect;
    [ThreadStatic] private static LabelElement t_hideElement;
    [ThreadStatic] private static LabelElement t_onlyElement;
    [ThreadStatic] private static bool t_qrLogOff;

    [ThreadStatic] private static bool t_layoutShifted;

    /// <summary>
    /// Per-job timing and placement data. Only the single print path guarded by _printExecutionGate
    /// touches it.
    /// </summary>
    private PrintSteps _steps;
    private long _renderFirstStart;
    private long _renderLastEnd;
    private PrintPlacement _placement;
    private const float NumberGlobalScale = 1f;
    private const string NumberFontFamily = "Arial";
    private const float NumberCenterMarginMm = 2f;
    private const float NumberVerticalShiftMm = 3f;
    private const float SiteBandMinHi = 19.68504f;
    private const int MaxFontCacheSize = 100;
    private const int FullScalePercent = 100;
    private const int FramedLayoutCacheSize = 64;

    private const int RawFailuresBeforeLongBackoff = 3;
    /// <summary>
    /// TSPL canvases are sized at 8 dots per millimetre (about 203 dpi). A 58 x 40 mm label gives a
    /// 464 x 320 dot canvas.
    /// </summary>
    private const int RawDotsPerMillimetre = 8;

    private const float InkReferenceEmSize = 100f;

    private const string FrameSkipInk = "ink";
    private const string FrameQrFull = "k100";
    private const float HyphenSiteMultiplier = 0.9f;
    private const int TsplBlackThreshold = 150;  // brightness <= this -> black
    /// <summary>
    /// Opaque white and opaque black as signed ARGB ints. The unchecked cast is needed because
    /// 0xFF000000 and above do not fit in a positive int.
    /// </summary>
    private const int WhiteArgb = unchecked((int)0xFFFFFFFF);
    private const int BlackArgb = unchecked((int)0xFF000000);
    private const int GdiBlackThreshold = 128;
    private PrintedLabel? _lastPrinted;
    private volatile string _lastChannel;
    private static volatile SiteInk s_siteTextInk;
    [ThreadStatic] private static int[] t_probeBuffer;
    [ThreadStatic] private static int[] t_canvasBuffer;
    private const int MaxPooledProbeDots = 524_288;
    private const int NumberTargetCacheSize = 4096;
    [ThreadStatic] private static bool t_qrDrawn;
    [ThreadStatic] private static Rectangle? t_qrRect;
    [ThreadStatic] private static bool t_qrLogHold;
    [ThreadStatic] private static DiagFields t_qrLogHeld;
    private static string s_driverAnswersFor;
    private static int s_driverAnswersGeneration;
    /// <summary>
    /// Mutable printer settings shared by the UI and the worker. PrinterName is set from the first
    /// installed printer in the constructor.
    /// </summary>
    private readonly PrinterSettings _cfg = new();
    /// <summary>
    /// Captures the dispatcher of the constructing thread. It is null if that thread has no
    /// dispatcher queue, so the service should be created on the UI thread.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly ObservableCollection<PrintHistoryItem> _hist = new();
    /// <summary>
    /// Unbounded FIFO queue drained by _printWorker. Add does not block, so callers return as soon
    /// as the job is queued.
    /// </summary>
    private readonly BlockingCollection<PrintJob> _printQueue = new(new ConcurrentQueue<PrintJob>());
    /// <summary>
    /// Single permit, so at most one print executes at a time, whichever thread starts it.
    /// </summary>
    private readonly SemaphoreSlim _printExecutionGate = new(1, 1);
    private readonly TsplCapabilityService _tsplCapabilityService;
    private readonly Func<PrintSpeedMode> _printSpeedModeResolver;
    private readonly object _lastPrintedLock = new();
    /// <summary>
    /// A name maps to null when the driver read failed. That failure is then answered from the
    /// cache and not retried until ForgetDriverAnswers or a new read replaces it. Keys ignore case,
    /// so "Printer" and "PRINTER" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrinterDriverInfo?> _printerInfo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose background read has started but not finished. Used only as a set, so the byte
    /// value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _printerInfoPending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Thread _printWorker;
    private bool _paperSizeFallbackWarned;

    // Test/print toggles and commercial quota, resolved per use (and read by
    // the worker thread) so the host's state is the single source of truth.
    private readonly Func<PrintFilterSettings> _filterSettingsResolver;
    private readonly Func<bool> _isLicensedResolver;
    private readonly Func<ProfileType> _profileResolver;

    /// <summary>
    /// Read-only view over _hist. Callers can observe history changes but cannot add to it.
    /// </summary>
    public ReadOnlyObservableCollection<PrintHistoryItem> PrintHistory { get; }

    public int QueuedJobs => _printQueue.Count;

    public PrinterSettings Settings => _cfg;

    /// <summary>
    /// With no resolver supplied, the service counts as licensed.
    /// </summary>
    public bool IsLicensed => _isLicensedResolver?.Invoke() ?? true;

    public event EventHandler<string> PrintStatusChanged;
    public event EventHandler<PrintHistoryItem> PrintCompleted;
    public event Action<string> LabelSentToPrinter;

    public PrintService(
        TsplCapabilityService tsplCapabilityService,
        Func<PrintSpeedMode> printSpeedModeResolver,
        Func<PrintFilterSettings> filterSettingsResolver,
        Func<bool> isLicensedResolver = null,
        Func<ProfileType> profileResolver = null)
    {
        _tsplCapabilityService = tsplCapabilityService;
        _printSpeedModeResolver = printSpeedModeResolver;
        _filterSettingsResolver = filterSettingsResolver;
        _isLicensedResolver = isLicensedResolver;
        _profileResolver = profileResolver;
        PrintHistory = new ReadOnlyObservableCollection<PrintHistoryItem>(_hist);
        // Picks the first name Windows lists, or an empty string when no printer is installed.
        // Print paths treat an empty name as "no printer".
        _cfg.PrinterName = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault() ?? "";
        // The worker is a background thread, so it never keeps the process alive on exit. It
        // starts running PrintWorkerLoop as soon as construction finishes.
        _printWorker = new Thread(PrintWorkerLoop)
        {
            IsBackground = true,
            Name = "PRIDEVIO-PrintWorker"
        };
        _printWorker.Start();
    }

    public string[] GetAvailablePrinters()
    {
        return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
    }

    public void SetPrinter(string name)
    {
        // The comparison is ordinal, so a change in case alone still counts as a new printer and
        // clears the cached driver answers.
        var changed = !string.Equals(_cfg.PrinterName, name, StringComparison.Ordinal);
        _cfg.PrinterName = name;
        if (changed)
        {
            ForgetDriverAnswers();
            LogPrinterInfo("change");
        }
    }

    public void LogPrinterInfo(string reason)
    {
        // The name is read and trimmed before Task.Run, so a printer change made while the read is
        // queued cannot alter which printer is logged.
        var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
        System.Threading.Tasks.Task.Run(() => ReadPrinterInfo(printerName, reason));
    }

    internal bool TryGetPrinterInfo(string printerName, out PrinterDriverInfo info)
    {
        info = default;
        ForgetStalePrinterInfo();
        var name = printerName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return false;
        }

        // A cached null entry returns false at once, with info left at its default value.
        if (_printerInfo.TryGetValue(name, out var cached))
        {
            info = cached ?? default;
            return cached != null;
        }

        // Not read yet: answer "unknown" now and warm the answer off the
        // caller's thread.
        if (_printerInfoPending.TryAdd(name, 0))
        {
            System.Threading.Tasks.Task.Run(() => ReadPrinterInfo(name, null));
        }

        return false;
    }

    private void ReadPrinterInfo(string printerName, string reason)
    {
        try
        {
            var hasName = !string.IsNullOrWhiteSpace(printerName);
            var ok = false;
            var info = default(PrinterDriverInfo);
            string error = hasName ? null : "no-printer";
            if (hasName)
            {
                ok = WindowsRawPrinterChannel.TryGetPrinterInfo(printerName, out info, out error);
                // Stores the answer before clearing the pending mark, so a caller that checks
                // between the two steps sees the cached result rather than starting a second read.
                _printerInfo[printerName] = ok ? info : null;
                _printerInfoPending.TryRemove(printerName, out _);
            }

            // Reads started by TryGetPrinterInfo pass a null reason. They only warm the cache and
            // never log.
            if (reason == null || !DiagLog.Enabled)
            {
                return;
            }

            var d = new DiagFields().Add("reason", reason).Add("printer", printerName);
            if (ok)
            {
                d.Add("driver", info.Driver).Add("port", info.Port)
                 .Add("proc", info.PrintProcessor).Add("datatype", info.DataType);
            }
            else
            {
                d.Add("err", Pvz123Diagnostics.Truncate(error, 300));
            }

            var defState = DescribeDefaultPrinter(printerName, out var defName);
            d.Add("default_printer", defState);
            if (defState == DefaultPrinterOther)
            {
                // The printer selected in the app differs from the Windows
                // default: log the default's name as well.
                d.Add("default_name", defName);
            }

            DiagLog.Event("PRINTER.INFO", d);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns "unknown" when the default printer cannot be queried and "none" when Windows reports
    /// an empty name. Otherwise it returns "same" or "other", comparing trimmed names without
    /// regard to case. For example, a default of " Label " against a selection of "label" gives
    /// "same".
    /// </summary>
    private static string DescribeDefaultPrinter(string selectedPrinter, out string defaultName)
    {
        if (!WindowsRawPrinterChannel.TryGetDefaultPrinterName(out defaultName))
        {
            return "unknown";
        }
        if (defaultName.Length == 0)
        {
            return "none";
        }

        return string.Equals(defaultName.Trim(), selectedPrinter?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? DefaultPrinterSame
            : DefaultPrinterOther;
    }

    // Usage counter: classify the configured target against the default
    // printer right now. Pure read, never throws - a usage counter must not
    // be able to break printing.
    internal static string DescribeDefaultPrinterForUsage(string selectedPrinter)
    {
        try
        {
            return DescribeDefaultPrinter(selectedPrinter, out _);
        }
        catch
        {
            return "unknown";
        }
    }

    public string LastChannel => _lastChannel;

    /// <summary>
    /// A throwing resolver is treated like a missing one. Callers then get null and fall back to
    /// their own defaults, such as no filtering in ApplyFilters.
    /// </summary>
    private PrintFilterSettings ResolveFilterSettings()
    {
        try
        {
            return _filterSettingsResolver?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sizes are rounded to the nearest half point, with a floor of 1, so near-equal sizes share
    /// one cached Font. MathF.Round rounds halves to even: 11.3 becomes 22.6, then 23, then 11.5,
    /// while 11.25 becomes 22.5, then 22, then 11. Callers get the shared instance and must not
    /// dispose it.
    /// </summary>
    private static Font GetCachedFont(string family, float size, GdiFontStyle style)
    {
        var cachedSize = MathF.Round(size * 2.0f) / 2.0f;
        cachedSize = Math.Max(1f, cachedSize);
        var key = (family, cachedSize, style);
        if (s_fontCache.TryGetValue(key, out var font))
        {
            return font;
        }

        var newFont = new Font(family, cachedSize, style, GraphicsUnit.Point);
        // At the size limit, one entry is evicted: the first one the dictionary's enumeration
        // yields. It is dropped from the cache but not disposed.
        if (s_fontCache.Count >= MaxFontCacheSize)
        {
            var oldest = s_fontCache.First();
            s_fontCache.TryRemove(oldest.Key, out _);
        }

        s_fontCache.TryAdd(key, newFont);
        return newFont;
    }

    /// <summary>
    /// Resets every static layout, font and ink cache, so the next render recomputes them all from
    /// current settings.
    /// </summary>
    public static void ClearAllCaches()
    {
        s_fontCache.Clear();
        s_siteLayoutCache.Clear();
        s_numberLayoutCache.Clear();
        s_siteFontSizeCache.Clear();
        s_framedSiteLayoutCache.Clear();
        s_framedNumberLayoutCache.Clear();
        s_framedSiteFontSizeCache.Clear();
        s_tsplNumberLayoutCache.Clear();
        s_siteTextLayoutCache.Clear();
        s_siteTextPlanCache.Clear();
        s_siteTextInk = null;
        s_qrPlanCache.Clear();
        s_numberTargetCache.Clear();
        s_noQrDateColumnCache.Clear();
    }

    public static void ClearFontCache()
    {
        ClearAllCaches();
    }

    /// <summary>
    /// Runs the whole print on the calling thread rather than the worker. The result is logged with
    /// the trimmed raw input and then reported through Finish.
    /// </summary>
    public void PrintNumber(string number)
    {
        var profile = ResolveProfile();
        if (!TryPrepareNumber(
                number,
                applyFilters: true,
                profile,
                false,
                out var cleanNumber,
                source: "sync",
                reference: string.Empty))
            return;

        var batchStart = Stopwatch.GetTimestamp();
        // Job index 0 and a side date allowed only for the one profile AllowsSideDate accepts. No
        // QR payload is passed here.
        var result = ExecutePrint(cleanNumber, 0, AllowsSideDate(profile));
        LogPrintResult("sync", string.Empty, cleanNumber, result, 0, GetElapsedMilliseconds(batchStart), rawNumber: number.Trim());
        Finish(cleanNumber, result.Success, result.Error);
    }

    /// <summary>
    /// Unlike the queued paths, failures here throw InvalidOperationException, so the setup wizard
    /// can react to them. The license and printer checks run before the try, so they are notified
    /// once and not again by the catch.
    /// </summary>
    public void PrintTestLabel(string number, ProfileType profile)
    {
        // Test prints may target a different candidate printer, so cached
        // driver answers are dropped first.
        ForgetDriverAnswers();
        if (string.IsNullOrWhiteSpace(number))
        {
            Notify(Messages.Print.EmptyNumberSkipped);
            return;
        }

        if (!IsLicensed)
        {
            LogPrintSkipped("wizard-test", string.Empty, number, "license", null);
            Notify(Messages.LicenseInvalid);
            throw new InvalidOperationException(Messages.LicenseInvalid);
        }

        var cleanNumber = number.Trim();
        if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
        {
            LogPrintSkipped("wizard-test", string.Empty, cleanNumber, "no-printer", null);
            Notify(Messages.Print.NoPrinterSelected);
            throw new InvalidOperationException(Messages.Print.NoPrinterSelected);
        }

        try
        {
            var batchStart = Stopwatch.GetTimestamp();
            string testQrPayload = ResolveTestQrPayload(profile);
            var result = ExecutePrint(cleanNumber, 0, AllowsSideDate(profile), qrPayload: testQrPayload);
            LogPrintResult("wizard-test", string.Empty, cleanNumber, result, 0, GetElapsedMilliseconds(batchStart), qrPayload: testQrPayload);
            if (!result.Success)
            {
                // Turns a failed print result into an exception. The catch below then notifies the
                // user and rethrows it.
                throw new InvalidOperationException(result.Error);
            }

            Notify(Messages.Print.TestPrintSent);
        }
        catch (Exception ex)
        {
            Notify(Messages.Print.PrintErrorSimple + ": " + ex.Message);
            throw;
        }
    }

    public void PrintNumberAsync(string number)
    {
        // Uses the DefaultPrinterOther constant as the source tag, with no reference.
        PrintNumberAsync(number, DefaultPrinterOther, string.Empty);
    }

    public void PrintNumberAsync(string number, string source, string reference)
    {
        PrintNumberAsync(number, source, reference, null, null);
    }

    public void PrintNumberAsync(string number, string source, string reference, string shipmentBarcode, DateTime? acceptedAt = null)
    {
        EnqueueLabel(number, source, reference, Constants.OzonQr.ShipmentQrPayload(shipmentBarcode), acceptedAt);
    }

    /// <summary>
    /// A job from the configured profile gets no mark. A job from another profile is prefixed with
    /// that marketplace's mark, so it can be told apart on the label.
    /// </summary>
    public Task PrintNumberAsync(string number, string source, string reference, string shipmentBarcode, DateTime? acceptedAt, ProfileType sourceProfile)
    {
        var configured = ResolveProfile();
        var mark = sourceProfile == configured
            ? null
            : ExtraSourceRules.MarkOf(ExtraSourceRules.MarketplaceOf(sourceProfile));
        EnqueueLabel(number, source, reference, Constants.OzonQr.ShipmentQrPayload(shipmentBarcode), acceptedAt, sourceProfile, mark);
        return Task.CompletedTask;
    }

    public Task PrintTestNumberAsync(string number)
    {
        // Test prints may target a different candidate printer, so cached
        // driver answers are dropped first.
        ForgetDriverAnswers();
        var profile = ResolveProfile();
        // Queued through the normal job path with the configured profile and no mark. A test QR
        // payload is attached only when ResolveTestQrPayload returns one.
        EnqueueLabel(number, "test", string.Empty, ResolveTestQrPayload(profile), null, profile, null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a fixed test payload only for ProfileType.Ozon, and only when the QR setting is on.
    /// A missing filter counts as on.
    /// </summary>
    private string ResolveTestQrPayload(ProfileType profile)
    {
        if (profile != ProfileType.Ozon)
        {
            return null;
        }

        var filter = ResolveFilterSettings();
        var printOzonQr = filter?.PrintOzonQr ?? true;
        if (!printOzonQr)
        {
            return null;
        }

        return "NUMBERRIES:TEST";
    }

    public string LastPrintedNumber
    {
        get { lock (_lastPrintedLock) return _lastPrinted?.Number; }
    }

    // Reprint re-enqueues with the remembered QR and acceptance time, so the
    // reprinted label matches the original.
    public string ReprintLast(string source)
    {
        // The record is copied under the lock and queued outside it, so the lock is never held
        // while a job is being queued.
        PrintedLabel? last;
        lock (_lastPrintedLock)
        {
            last = _lastPrinted;
        }

        if (last == null)
        {
            return null;
        }

        // A remembered number may carry a mark prefix from WithMark. The five-argument
        // EnqueueLabel splits that mark off again and restores the matching profile.
        EnqueueLabel(last.Value.Number, source, string.Empty, last.Value.QrPayload, last.Value.AcceptedAt);
        return last.Value.Number;
    }

    private void RememberPrinted(PrintJob job)
    {
        lock (_lastPrintedLock)
        {
            _lastPrinted = new PrintedLabel(job.Number, job.QrPayload, job.AcceptedAt);
        }
    }

    private void EnqueueLabel(string number, string source, string reference, string qrPayload, DateTime? acceptedAt)
    {
        // A marked label is queued under the profile its mark names.
        if (ExtraSourceRules.TrySplitMark(number, out var mark, out var rest, out var coreNumber))
        {
            EnqueueLabel(coreNumber, source, reference, qrPayload, acceptedAt, ExtraSourceRules.ProfileOf(rest), mark);
            return;
        }

        EnqueueLabel(number, source, reference, qrPayload, acceptedAt, ResolveProfile(), null);
    }

    // The profile travels with the job so a second marketplace's numbers are
    // validated under their own rules. An optional mark prefixes the label
    // string of the queued copy.
    private void EnqueueLabel(string number, string source, string reference, string qrPayload, DateTime? acceptedAt, ProfileType profile, string mark = null)
    {
        // A marked number counts as a second marketplace. It skips the numeric range filter but is
        // still trimmed and hyphen-truncated.
        if (!TryPrepareNumber(number, applyFilters: true, profile, mark != null, out var cleaned, source, reference))
            return;

        var job = new PrintJob(
            mark == null ? cleaned : ExtraSourceRules.WithMark(mark, cleaned),
            Stopwatch.GetTimestamp(),
            source,
            reference,
            qrPayload,
            acceptedAt ?? DateTime.Now,
            RawNumber: number.Trim(),
            SideDate: AllowsSideDate(profile));
        _printQueue.Add(job);
    }

    /// <summary>
    /// Runs the same filters as printing, for the configured profile, and then checks the strict
    /// format. The cleaned number is returned even on rejection, so callers can show what was
    /// checked.
    /// </summary>
    public (bool ok, string number, string message) EvaluateNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
            return (false, string.Empty, Messages.Print.EmptyNumberSkipped);

        var clean = number.Trim();
        var filterResult = ApplyFilters(clean, ResolveProfile(), secondMarketplace: false);
        var shouldPrint = filterResult.ok;
        var cleaned = filterResult.number;
        var message = filterResult.message;

        if (!shouldPrint)
            return (false, cleaned, message);

        if (!IsValidOrderNumber(cleaned, out var error))
            return (false, cleaned, error);

        return (true, cleaned, null);
    }

    /// <summary>
    /// Accepts one or two positive integer parts from 1 to 9999, joined by a single dash. For
    /// example, "12-345" passes. "1-2-3" fails with OnlyOneDashAllowed, "0-5" fails with
    /// FirstPartRange, and "-5" fails with InvalidFormat because its first part is empty.
    /// </summary>
    private static bool IsValidOrderNumber(string number, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(number))
        {
            errorMessage = Messages.Print.EmptyNumber;
            return false;
        }

        var cell = CellNumber.Parse(number);
        var core = cell.Core;
        var parts = core.Split('-');

        if (parts.Length == 0)
        {
            errorMessage = Messages.Print.InvalidFormat;
            return false;
        }

        if (parts.Length > 2)
        {
            errorMessage = Messages.Print.OnlyOneDashAllowed;
            return false;
        }

        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];

            if (string.IsNullOrWhiteSpace(part))
            {
                errorMessage = Messages.Print.InvalidFormat;
                return false;
            }

            // NumberStyles.None rejects signs, spaces and separators, so "+5" fails as a
            // non-digit. A value too large for int also fails here rather than at the range check.
            if (!int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value))
            {
                errorMessage = Messages.Print.OnlyDigitsAndDash;
                return false;
            }

            if (value < 1 || value > 9999)
            {
                errorMessage = i == 0 ? Messages.Print.FirstPartRange : Messages.Print.SecondPartRange;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks run in a fixed order: shelf cells, shelf client orders, hyphen truncation, KGT codes,
    /// second marketplace, and last the numeric range. With IgnoreHyphen on, "123-4" becomes "123"
    /// and is then range-checked on 123. "-4" becomes empty and is skipped.
    /// </summary>
    private (bool ok, string number, string message) ApplyFilters(
        string number,
        ProfileType profile,
        bool secondMarketplace)
    {
        var filter = ResolveFilterSettings();
        // Without settings, the number passes unchanged and is not parsed into a CellNumber at
        // all.
        if (filter == null)
            return (true, number, null);

        var cell = CellNumber.Parse(number);

        // Ozon shelf numbers bypass the range filter and hyphen truncation
        // so full cell labels are never cut off.
        if (cell.IsOzonShelf)
            return (true, cell.Full, null);

        // A client order on an Ozon shelf bypasses the range filter; only
        // the hyphen truncation applies to it.
        if (cell.IsOzonShelfClient)
        {
            var preserved = cell.Core;
            if (filter.IgnoreHyphenFor(profile) && preserved.Contains('-'))
            {
                preserved = preserved[..preserved.IndexOf('-')];
            }

            cell = cell with { Core = preserved };
            return (true, cell.Full, null);
        }

        var cleaned = cell.Core;

        // Hyphen truncation applies to every wizard profile with the
        // IgnoreHyphen preference (configuration is independent of the
        // commercial license).
        if (filter.IgnoreHyphenFor(profile) && cleaned.Contains('-'))
        {
            var dashIndex = cleaned.IndexOf('-');
            cleaned = cleaned[..dashIndex];
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return (false, cleaned, Messages.Print.EmptyNumberSkipped);
            }
        }

        // Writing the truncated core back into cell makes Full rebuild the label with that
        // shortened core.
        cell = cell with { Core = cleaned };
        var labelNumber = cell.Full;

        // KGT-coded cells are outside the numeric range filter.
        if (cell.IsKgt)
        {
            return (true, labelNumber, null);
        }

        // A second marketplace is outside the Ozon numeric range filter.
        if (secondMarketplace)
        {
            return (true, labelNumber, null);
        }

        var firstPart = cleaned.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A first part that is not a plain integer cannot be range-checked, so it is let through.
        // Format errors are left to IsValidOrderNumber.
        if (!int.TryParse(firstPart, out var firstNumber))
            return (true, labelNumber, null);

        if (firstNumber < filter.MinPrintNumber || firstNumber > filter.MaxPrintNumber)
        {
            return (
                false,
                labelNumber,
                Messages.Print.NumberOutOfRange(firstNumber, filter.MinPrintNumber, filter.MaxPrintNumber));
        }

        return (true, labelNumber, null);
    }

    /// <summary>
    /// A missing or throwing resolver yields ProfileType.None, so profile lookups never throw into
    /// print paths.
    /// </summary>
    private ProfileType ResolveProfile()
    {
        try
        {
            return _profileResolver?.Invoke() ?? ProfileType.None;
        }
        catch
        {
            return ProfileType.None;
        }
    }

    private static bool AllowsSideDate(ProfileType profile) => profile == ProfileType.Ozon;

    // Layout rules follow the profile that owns the label's marketplace:
    // marked labels are classified by their mark, everything else by the
    // configured profile.
    internal static ProfileType LabelRulesProfile(string label, ProfileType fallback)
    {
        return ExtraSourceRules.TrySplitMark(label, out _, out var rest, out _)
            ? ExtraSourceRules.ProfileOf(rest)
            : fallback;
    }

    /// <summary>
    /// Matches "pdf" anywhere in the name, ignoring case, so any PDF writer is kept off the raw
    /// path.
    /// </summary>
    public bool IsPdfPrinter(string p) =>
        p.Contains("pdf", StringComparison.OrdinalIgnoreCase);

    public bool IsMicrosoftPdfPrinter(string p) =>
        p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The mode is always reported as "GDI_FORCED" and the method always returns false. The
    /// transport setting is rewritten only when a non-PDF printer is named.
    /// </summary>
    private bool TryPrintRawFast(string number, out string mode, out string error, out long elapsedMs)
    {
        // RAW transports are disabled: the printer receives the labels only
        // through the paged driver path, so this never prints.
        mode = "GDI_FORCED";
        error = null;
        elapsedMs = 0L;

        var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(printerName) || IsPdfPrinter(printerName))
        {
            return false;
        }

        // A pinned RawTspl/RawZpl is coerced to the paged path rather than
        // failing, so stale settings keep printing.
        if (_cfg.PrintTransportMode != PrintTransportMode.Gdi)
        {
            _cfg.PrintTransportMode = PrintTransportMode.Gdi;
        }

        return false;
    }

    /// <summary>
    /// An explicit raw transport mode wins over the printer name. Otherwise the lower-cased name is
    /// matched against the hint lists, ZPL first, so a name that matches both lists resolves to
    /// ZPL.
    /// </summary>
    private RawPrinterLanguage ResolveRawPrinterLanguage(string printerName, PrintTransportMode transportMode)
    {
        if (transportMode == PrintTransportMode.RawTspl)
        {
            return RawPrinterLanguage.Tspl;
        }

        if (transportMode == PrintTransportMode.RawZpl)
        {
            return RawPrinterLanguage.Zpl;
        }

        var normalized = printerName.Trim().ToLowerInvariant();
        if (s_zplPrinterHints.Any(normalized.Contains))
        {
            return RawPrinterLanguage.Zpl;
        }

        if (s_tsplPrinterHints.Any(normalized.Contains))
        {
            return RawPrinterLanguage.Tspl;
        }

        return RawPrinterLanguage.None;
    }

    /// <summary>
    /// Always fails with an empty payload and the "ultra.white.unsupported" code.
    /// </summary>
    private static bool TryBuildTsplCodePayload(out byte[] payload, out string error)
    {
        payload = Array.Empty<byte>();
        error = "ultra.white.unsupported";
        return false;
    }

    /// <summary>
    /// Uses a fresh snapshot of the label geometry when none is passed. The placement it works out
    /// is written into the instance field _placement.
    /// </summary>
    private byte[] BuildTsplBitmapPayload(
        string number,
        string qrPayload,
        DateTime acceptedAt,
        bool printDate,
        int density,
        bool sideDate,
        LabelGeometry? geometry = null)
        => ComposeTsplPayload(number, qrPayload, acceptedAt, printDate, density, sideDate, geometry ?? SnapshotLabelGeometry(), ref _placement);

    private byte[] ComposeTsplPayload(
        string number,
        string qrPayload,
        DateTime acceptedAt,
        bool printDate,
        int density,
        bool sideDate,
        LabelGeometry job,
        ref PrintPlacement placement)
    {
        int mmW = job.WidthMm;
        int mmH = job.HeightMm;

        int canvasWidthDots = Math.Max(1, mmW * RawDotsPerMillimetre);
        int canvasHeightDots = Math.Max(1, mmH * RawDotsPerMillimetre);

        // Speed and darkness come from the requested density through ResolveTsplJobSettings.
        var (speed, darkness) = ResolveTsplJobSettings(density);

        // The label size is sent in whole millimetres, with a fixed 2 mm gap and direction 1,
        // using CRLF line endings.
        var header =
            $"SIZE {mmW} mm,{mmH} mm\r\n" +
            "GAP 2 mm,0 mm\r\n" +
            $"SPEED {speed}\r\n" +
            $"DENSITY {darkness}\r\n" +
            "DIRECTION 1\r\n";

        // For landscape jobs the canvas is drawn with width and height swapped. BuildTsplImage
        // then rotates it 90 degrees onto the label's own axes.
        int canvasWidthDotsLocal = job.Landscape ? canvasHeightDots : canvasWidthDots;
        int canvasHeightDotsLocal = job.Landscape ? canvasWidthDots : canvasHeightDots;

        var options = ResolveLabelOptions(qrPayload, acceptedAt, printDate, density, sideDate);

        byte[] bmpData = BuildTsplJobImage(
            number,
            options,
            job,
            canvasWidthDotsLocal,
            canvasHeightDotsLocal,
            ref placement,
            out int bmpX,
            out int bmpY,
            out int bmpWidthBytes,
            out int bmpHeight);

        placement.Bitmap = (bmpX, bmpY, bmpWidthBytes, bmpHeight);

        // The BITMAP command is left open after its final comma, because the raw bitmap bytes must
        // follow it directly with no separator.
        var prefix = Encoding.ASCII.GetBytes(header + $"CLS\r\nBITMAP {bmpX},{bmpY},{bmpWidthBytes},{bmpHeight},0,");
        // The copy count is kept between 1 and 10, so 0 prints one copy and 25 prints ten.
        int copies = Math.Clamp(_cfg.Copies, 1, 10);
        var tail = Encoding.ASCII.GetBytes($"\r\nPRINT 1,{copies}\r\n");

        // Final layout: header and BITMAP prefix, then the bitmap bytes, then the PRINT line. The
        // three Buffer.BlockCopy calls fill it back to back.
        var payload = new byte[prefix.Length + bmpData.Length + tail.Length];
        Buffer.BlockCopy(prefix, 0, payload, 0, prefix.Length);
        Buffer.BlockCopy(bmpData, 0, payload, prefix.Length, bmpData.Length);
        Buffer.BlockCopy(tail, 0, payload, prefix.Length + bmpData.Length, tail.Length);
        return payload;
    }

    private byte[] BuildTsplJobImage(
        string number,
        LabelOptions options,
        LabelGeometry job,
        int canvasWidthDots,
        int canvasHeightDots,
        ref PrintPlacement placement,
        out int x,
        out int y,
        out int widthBytes,
        out int height)
    {
        // A scene is opened only when the geometry has edits or scene collection is on for this
        // thread. The finally block closes only a scene this call opened.
        var scene = job.HasEdits || t_sceneCollect ? BeginPrintScene(job.Set) : null;
        try
        {
            if (job.HasFrame)
            {
                // The framed path is tried first. When it returns null, the plain image below is
                // built instead.
                var framed = TryBuildFramedTsplImage(number, options, job, canvasWidthDots, canvasHeightDots, ref placement, out x, out y, out widthBytes, out height);
                if (framed != null)
                {
                    return framed;
                }
            }

            // With a scene the label is measured first and then replayed with the resolved edits,
            // clamped to the canvas.
            byte[] image = null;
            int ix = 0, iy = 0, iwb = 0, ih = 0;
            void Render() => image = BuildTsplImage(number, options, job, canvasWidthDots, canvasHeightDots, out ix, out iy, out iwb, out ih);
            if (scene != null)
            {
                scene.Clamp = new RectangleF(0f, 0f, canvasWidthDots, canvasHeightDots);
                RunLabelScene(scene, RawDotsPerMillimetre, () => 1f, Render, null);
            }
            else
            {
                Render();
            }
            (x, y, widthBytes, height) = (ix, iy, iwb, ih);
            // Layout variant and edit outcome are read from thread-static fields set during
            // rendering. They must be read here, on the same thread and before the scene is
            // closed.
            placement.Layout = t_variant;
            placement.Edits = t_editOutcome;
            return image;
        }
        finally
        {
            if (scene != null)
            {
                EndPrintScene();
            }
        }
    }

    private byte[] BuildTsplImage(
        string number,
        LabelOptions options,
        LabelGeometry job,
        int canvasWidthDots,
        int canvasHeightDots,
        out int x,
        out int y,
        out int widthBytes,
        out int height)
    {
        // The number is centred only in plain portrait. After a rotation, the centring data would
        // no longer match the pixels.
        bool centeredNumber = !job.Landscape && !job.Rotate180;
        using var bitmap = RenderTsplBitmap(number, canvasWidthDots, canvasHeightDots, options, centeredNumber, out var numberTarget);
        if (job.Landscape)
        {
            // After a rotation the number target's coordinates no longer fit the bitmap, so they
            // are dropped before monochrome conversion. If both flags are set, the two rotations
            // together turn the image 270 degrees.
            numberTarget = null;
            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
        }
        if (job.Rotate180)
        {
            numberTarget = null;
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }

        var monochrome = ConvertToTsplMonochromePacked(bitmap, numberTarget);
        // The width is read after rotation, so cropping uses the final orientation of the bitmap.
        return BuildTsplCroppedBitmapPayload(monochrome, bitmap.Width, out x, out y, out widthBytes, out height);
    }
}
