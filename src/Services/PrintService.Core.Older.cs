/*
 * Prints cell and order numbers as labels, either on the calling thread (PrintNumber,
 * PrintTestLabel) or through a blocking FIFO of PrintJob records while a background thread,
 * started in the constructor, runs PrintWorkerLoop. Numbers pass through filter settings and a
 * range check before a job is built. The last printed label is kept so it can be queued again with
 * its QR data and acceptance time. Printer driver details are read off the UI thread and cached
 * per name, failures included. For TSPL output the label is drawn with GDI+ on a canvas of 8 dots
 * per millimetre, rotated as configured, packed to monochrome and wrapped in TSPL commands, using
 * static caches that ClearAllCaches empties for every instance at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using pridevio.Helpers;
using pridevio.Localization;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private readonly TsplCapabilityService _tsplCapabilityService;
    private readonly Func<PrintSpeedMode> _printSpeedModeResolver;
    private readonly Thread _printWorker;
    
    // Флаг чтобы предупреждение о софтварном лимите страницы выводилось ровно один раз.
    private bool _paperSizeFallbackWarned;
    /// <summary>
    /// The filter, licence and profile resolvers are invoked at each use rather than cached, so
    /// changes made after construction take effect on the next check.
    /// </summary>
    private readonly Func<PrintFilterSettings?> _filterSettingsResolver;
    private readonly Func<bool>? _isLicensedResolver;
    private readonly Func<ProfileType>? _profileResolver;

    // Размер номера === коэффициент умножения (1.0 = дефолт/авто)
    private const float NumberGlobalScale = 1f;
    private const string NumberFontFamily = "Arial";
    // отступ между номером и сайтом
    private const float NumberCenterMarginMm = 2.0f;
    // Сдвиг всего блока "число + сайт" вверх на 3 мм, не трогая их относительное положение - чтобы оставалось место под дату.
    private const float NumberVerticalShiftMm = 3.0f;
    // минимальная высота полосы сайта
    private const float SiteBandMinHi = 19.68504f;
    // максимальное число шрифтов в кэше
    private const int MaxFontCacheSize = 100;
    private const int RawFailuresBeforeLongBackoff = 3;
    /// <summary>
    /// Conversion factor from millimetres to printer dots used throughout the TSPL path: a 40 mm
    /// wide label becomes 320 dots.
    /// </summary>
    private const int RawDotsPerMillimetre = 8;
    private const float InkReferenceEmSize = 100f;
    private const float HyphenSiteMultiplier = 0.9f;
    /// <summary>
    /// Threshold handed to ApplyGreyTone when the number is rendered in grey on the TSPL canvas.
    /// </summary>
    private const int TsplBlackThreshold = 150;
    private const int WhiteArgb = -1;
    private const int GdiBlackThreshold = 128;

    // Последняя реально отпечатанная этикетка (номер + данные QR + момент приёмки).
    // "Повторная печать" просто кладёт её обратно в очередь тем же кодом, что печатает новые этикетки.
    private PrintedLabel? _lastPrinted;
    /// <summary>
    /// Guards both the write in RememberPrinted and the reads in LastPrintedNumber and ReprintLast,
    /// so a reader never sees a half-replaced label.
    /// </summary>
    private readonly object _lastPrintedLock = new();

    // Кэширование информации о принтерах, чтобы не делать тяжелые системные вызовы (Registry/WMI) при КАЖДОЙ печати.
    private readonly ConcurrentDictionary<string, PrinterDriverInfo?> _printerInfo = new(StringComparer.OrdinalIgnoreCase);
    // Имена, для которых асинхронный запрос уже стартовал - чтобы не плодить его каждый ItemsRepeater.Layout для cache-miss.
    private readonly ConcurrentDictionary<string, byte> _printerInfoPending = new(StringComparer.OrdinalIgnoreCase);

    // Канал фактически использованный при последней печати.
    private volatile string? _lastChannel;

    /// <summary>
    /// Shared by all instances and threads; volatile so that a reset to null by ClearAllCaches is
    /// seen by other threads without a lock.
    /// </summary>
    private static volatile SiteInk? s_siteTextInk;
    /// <summary>
    /// Per-thread scratch buffers, so renders running on different threads never share one array.
    /// </summary>
    [ThreadStatic]
    private static int[]? t_probeBuffer;
    [ThreadStatic]
    private static int[]? t_canvasBuffer;
    private const int MaxPooledProbeDots = 524288;
    private const int NumberTargetCacheSize = 4096;
    private const int BlackArgb = -16777216;
    private PrintSteps _steps;

    /// <summary>
    /// The settings object is owned by this service and changed in place by SetPrinter and
    /// TryPrintRawFast, so holders of Settings see those changes without fetching it again.
    /// </summary>
    private readonly PrinterSettings _cfg = new();
    /// <summary>
    /// Captures the dispatcher queue of the thread that constructs the service; GetForCurrentThread
    /// returns null when that thread has no dispatcher queue.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly ObservableCollection<PrintHistoryItem> _hist = new();
    /// <summary>
    /// Unbounded blocking FIFO: Add never waits for space, and QueuedJobs reports the jobs still
    /// waiting.
    /// </summary>
    private readonly BlockingCollection<PrintJob> _printQueue = new(new ConcurrentQueue<PrintJob>());
    /// <summary>
    /// Starts with one free slot, so at most one holder passes at a time.
    /// </summary>
    private readonly SemaphoreSlim _printExecutionGate = new(1, 1);

    // Collections
    public ReadOnlyObservableCollection<PrintHistoryItem> PrintHistory { get; }

    // Properties
    public int QueuedJobs => _printQueue.Count;

    // Публичный доступ к настройкам для VM и диагностики.
    public PrinterSettings Settings => _cfg;

    /// <summary>Лицензия через переданный резолвер; без резолвера печать разрешена.</summary>
    public bool IsLicensed => _isLicensedResolver?.Invoke() ?? true;

    public string? LastChannel => _lastChannel;

    // Events
    public event EventHandler<string>? PrintStatusChanged;
    public event EventHandler<PrintHistoryItem>? PrintCompleted;

    public PrintService(TsplCapabilityService tsplCapabilityService, Func<pridevio.Models.PrintSpeedMode> printSpeedModeResolver,
        Func<PrintFilterSettings?> filterSettingsResolver,
        Func<bool>? isLicensedResolver = null,
        Func<ProfileType>? profileResolver = null)
    {
        _tsplCapabilityService = tsplCapabilityService;
        _printSpeedModeResolver = printSpeedModeResolver;
        _filterSettingsResolver = filterSettingsResolver;
        _isLicensedResolver = isLicensedResolver;
        _profileResolver = profileResolver;
        // History is exposed read-only; changes made to _hist still raise collection notifications
        // through this wrapper.
        PrintHistory = new ReadOnlyObservableCollection<PrintHistoryItem>(_hist);
        // Defaults to the first installed printer, or an empty name when none is installed. The
        // print paths treat an empty name as no printer selected.
        _cfg.PrinterName = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault() ?? "";

        // IsBackground lets the process exit while the worker is still running. The thread starts
        // as soon as the service is built, before any job exists.
        _printWorker = new Thread(PrintWorkerLoop)
        {
            IsBackground = true,
            Name = "PRIDEVIO-PrintWorker"
        };
        _printWorker.Start();
    }

    /// <summary>
    /// Enumerates installed printers afresh on each call; nothing here is cached.
    /// </summary>
    public string[] GetAvailablePrinters() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

    public void SetPrinter(string name)
    {
        // Логируем только реальную смену принтера - SetPrinter зовется и при каждом открытии страницы.
        var changed = !string.Equals(_cfg.PrinterName, name, StringComparison.Ordinal);
        // The name is stored even when unchanged; only the diagnostic log is skipped. Because the
        // comparison is ordinal, a difference in letter case alone counts as a change.
        _cfg.PrinterName = name;
        if (changed)
            LogPrinterInfo("change");
    }

    /// <summary>
    /// Асинхронная запись принтера в лог диагностики. Без записанного драйвера при жалобах на печать
    /// приходилось просить пользователя присылать экспорт вручную.
    ///
    /// Асинхронность обязательна: первое обращение к драйверу само может занимать секунды
    /// (спулер/WMI) и случается из UI-потока - на cold start синхронный вызов завешивал приложение
    /// (Microsoft Watson, AppHang на Thread 1).
    /// </summary>
    public void LogPrinterInfo(string reason)
    {
        // Имя захватываем сейчас, а не читаем конфиг из фонового потока.
        var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
        // Fire-and-forget: the task is discarded and ReadPrinterInfo catches its own exceptions,
        // so nothing is awaited or observed here.
        _ = Task.Run(() => ReadPrinterInfo(printerName, reason));
    }

    /// <summary>
    /// Без блокировки: отдаём кэш, а при промахе один раз ставим асинхронное чтение и сообщаем
    /// «данных пока нет» - оверлей ItemsRepeater.Layout дергается десятки раз в секунду, и ждать
    /// спулер на каждом из них нельзя.
    /// </summary>
    internal bool TryGetPrinterInfo(string printerName, out PrinterDriverInfo info)
    {
        info = default;
        var name = printerName?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return false;

        // A cached null means an earlier read failed. The method then answers false at once and
        // does not schedule another read for that name.
        if (_printerInfo.TryGetValue(name, out var cached))
        {
            info = cached ?? default;
            return cached != null;
        }

        // Чтение для одного имени ставим только один раз, пока предыдущее не завершилось.
        if (_printerInfoPending.TryAdd(name, 0))
            _ = Task.Run(() => ReadPrinterInfo(name, null));
        // On a miss the caller always gets false this time; a later call finds the result once the
        // background read has stored it.
        return false;
    }
    /// <summary>
    /// Чтение драйверной информации и, если задан reason, запись её в лог.
    /// Может занимать секунды - вызывающий обязан держать его вне UI-потока.
    /// </summary>
    private void ReadPrinterInfo(string printerName, string? reason)
    {
        try
        {
            var hasName = !string.IsNullOrWhiteSpace(printerName);
            var pinfo = default(PrinterDriverInfo);
            // A blank name skips the driver query and gets the error "no-printer". It is neither
            // cached nor removed from the pending set.
            string? pinfoErr = hasName ? null : "no-printer";
            var infoOk = hasName
                && WindowsRawPrinterChannel.TryGetPrinterInfo(printerName, out pinfo, out pinfoErr);

            // Кэшим и неудачу: повторный запрос должен сразу получать ответ «драйвер неизвестен».
            if (hasName)
            {
                // Storing null for a failure lets TryGetPrinterInfo answer at once next time
                // instead of queuing another read. The cache is written before the pending slot is
                // freed, so a concurrent lookup finds either the pending entry or the result, and
                // no duplicate read starts.
                _printerInfo[printerName] = infoOk ? pinfo : null;
                // Слот освобождаем в любом исходе, в том числе при смене принтера пока шло чтение.
                _printerInfoPending.TryRemove(printerName, out _);
            }

            // reason=null - чисто фоновый прогрев: в лог не пишется (его пишет только реальная смена принтера).
            if (reason == null || !DiagLog.Enabled)
                return;

            // Only calls with an explicit reason reach here. Success adds driver, port, processor
            // and data type; failure adds the error text cut to 300 characters.
            var f = new DiagFields().Add("reason", reason).Add("printer", printerName);
            if (infoOk)
            {
                f.Add("driver", pinfo.Driver).Add("port", pinfo.Port)
                 .Add("proc", pinfo.PrintProcessor).Add("datatype", pinfo.DataType);
            }
            else
            {
                f.Add("err", DiagLog.Truncate(pinfoErr, 300));
            }
            DiagLog.Event("PRINTER.INFO", f);
        }
        catch
        {
            // Диагностика никогда не должна ронять.
        }
    }

    /// <summary>
    /// Any exception from the resolver yields null, which ApplyFilters treats as no filtering at
    /// all.
    /// </summary>
    private PrintFilterSettings? ResolveFilterSettings()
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
    /// Fonts are shared static instances keyed by family, rounded size and style. Callers receive
    /// the cached Font and must not dispose it.
    /// </summary>
    private static Font GetCachedFont(string family, float size, FontStyle style)
    {
        // Размер округляется до 0.5 pt, чтобы кэш не разрастался от дробных значений.
        var rounded = Math.Max(1f, MathF.Round(size * 2f) / 2f);
        var key = (family, rounded, style);
        if (s_fontCache.TryGetValue(key, out var cached))
            return cached;

        var font = new Font(family, rounded, style, GraphicsUnit.Point);
        // At the cap of 100 entries one entry is dropped before adding. ConcurrentDictionary gives
        // no defined enumeration order, so which entry goes is arbitrary.
        if (s_fontCache.Count >= MaxFontCacheSize)
        {
            var victim = s_fontCache.First();
            s_fontCache.TryRemove(victim.Key, out _);
        }
        // If another thread added the same key first, TryAdd keeps that entry, but this call still
        // returns the font it built.
        s_fontCache.TryAdd(key, font);
        return font;
    }

    /// <summary>
    /// All these caches are static, so clearing them affects every PrintService instance. The next
    /// render rebuilds fonts, layouts, plans and the site ink measurement.
    /// </summary>
    public static void ClearAllCaches()
    {
        s_fontCache.Clear();
        s_siteLayoutCache.Clear();
        s_numberLayoutCache.Clear();
        s_siteFontSizeCache.Clear();
        s_tsplNumberLayoutCache.Clear();
        s_siteTextLayoutCache.Clear();
        s_siteTextPlanCache.Clear();
        s_siteTextInk = null;
        s_qrPlanCache.Clear();
        s_numberTargetCache.Clear();
        s_noQrDateColumnCache.Clear();
    }

    public static void ClearFontCache() => ClearAllCaches();

    public void PrintNumber(string number)
    {
        // Synchronous path: the number goes through TryPrepareNumber, then prints on the calling
        // thread rather than being queued, and is logged under the source "sync".
        var profile = ResolveProfile();
        if (!TryPrepareNumber(number, true, profile, out var prepared, "sync", string.Empty))
            return;

        var started = Stopwatch.GetTimestamp();
        var result = ExecutePrint(prepared, 0L, AllowsSideDate(profile), null, null);
        LogPrintResult("sync", string.Empty, prepared, result, 0L, GetElapsedMilliseconds(started), number.Trim(), null);
        Finish(prepared, result.Success, result.Error);
    }

    public void PrintTestLabel(string number, ProfileType profile)
    {
        // The test print bypasses TryPrepareNumber, so the number is printed as typed after
        // trimming. Only blankness, licence and printer selection are checked, and the last two
        // throw after notifying.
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

        var trimmed = number.Trim();
        if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
        {
            LogPrintSkipped("wizard-test", string.Empty, trimmed, "no-printer", null);
            Notify(Messages.Print.NoPrinterSelected);
            throw new InvalidOperationException(Messages.Print.NoPrinterSelected);
        }

        try
        {
            var started = Stopwatch.GetTimestamp();
            var result = ExecutePrint(trimmed, 0L, AllowsSideDate(profile), null, null);
            LogPrintResult("wizard-test", string.Empty, trimmed, result, 0L, GetElapsedMilliseconds(started), null, null);
            // A failed result becomes an exception that the catch below also handles. The user
            // therefore sees the generic print error followed by the result's error text, and then
            // the exception is rethrown.
            if (!result.Success)
                throw new InvalidOperationException(result.Error);
            Notify(Messages.Print.TestPrintSent);
        }
        catch (Exception ex)
        {
            Notify(Messages.Print.PrintErrorSimple + ": " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// These overloads funnel into EnqueueLabel with source "other", an empty reference and a QR
    /// payload built from a null shipment barcode.
    /// </summary>
    public void PrintNumberAsync(string number) =>
        PrintNumberAsync(number, "other", string.Empty);

    public void PrintNumberAsync(string number, string source, string reference) =>
        PrintNumberAsync(number, source, reference, null);

    /// <summary>
    /// A missing acceptedAt is replaced in EnqueueLabel by the local time at queuing, not at
    /// printing.
    /// </summary>
    public void PrintNumberAsync(string number, string source, string reference, string? shipmentBarcode, DateTime? acceptedAt = default) =>
        EnqueueLabel(number, source, reference, Constants.OzonQr.ShipmentQrPayload(shipmentBarcode), acceptedAt);

    public string? LastPrintedNumber
    {
        get
        {
            lock (_lastPrintedLock)
                return _lastPrinted?.Number;
        }
    }

    /// <summary>
    /// The stored label is read under the lock but queued outside it, so the lock is never held
    /// while a job is added. Returns null when nothing has been remembered. The reprint carries an
    /// empty reference, and the number is returned even if EnqueueLabel declines the job.
    /// </summary>
    public string? ReprintLast(string source)
    {
        PrintedLabel? last;
        lock (_lastPrintedLock)
            last = _lastPrinted;

        if (last is not { } label)
            return null;

        EnqueueLabel(label.Number, source, string.Empty, label.QrPayload, label.AcceptedAt);
        return label.Number;
    }

    /// <summary>
    /// Replaces the remembered label with a new record, so ReprintLast always gets the number,
    /// payload and timestamp together.
    /// </summary>
    private void RememberPrinted(PrintJob job)
    {
        lock (_lastPrintedLock)
            _lastPrinted = new PrintedLabel(job.Number, job.QrPayload, job.AcceptedAt);
    }

    private void EnqueueLabel(string number, string source, string reference, string? qrPayload, DateTime? acceptedAt)
    {
        var profile = ResolveProfile();
        if (!TryPrepareNumber(number, true, profile, out var prepared, source, reference))
            return;

        // Side-date eligibility and acceptance time are fixed when the job is queued, so a later
        // profile change does not alter jobs already waiting.
        var accepted = acceptedAt ?? DateTime.Now;
        var sideDate = AllowsSideDate(profile);
        // The job carries both the prepared number and the trimmed raw input.
        _printQueue.Add(new PrintJob(prepared, Stopwatch.GetTimestamp(), source, reference, qrPayload, accepted, number.Trim(), sideDate));
    }

    /// <summary>
    /// Returns (allowed, number after filters, reason). Filters run first, so a number shortened by
    /// the ignore-hyphen rule is validated in its shortened form.
    /// </summary>
    public (bool, string, string?) EvaluateNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
            return (false, string.Empty, Messages.Print.EmptyNumberSkipped);

        var trimmed = number.Trim();
        var (allowed, filtered, reason) = ApplyFilters(trimmed, ResolveProfile());
        if (!allowed)
            return (false, filtered, reason);

        if (!IsValidOrderNumber(filtered, out var error))
            return (false, filtered, error);

        return (true, filtered, null);
    }

    /// <summary>
    /// Checks the core of the parsed number: one or two dash-separated parts, each digits only and
    /// within 1 to 9999. "12-345" passes. "12-" fails as InvalidFormat and "1-2-3" as
    /// OnlyOneDashAllowed. "0-5" and "10000" fail as FirstPartRange, "5-0" as SecondPartRange.
    /// "12a" or an int overflow fails as OnlyDigitsAndDash, and NumberStyles.None also rejects
    /// signs and spaces.
    /// </summary>
    private static bool IsValidOrderNumber(string number, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(number))
        {
            errorMessage = Messages.Print.EmptyNumber;
            return false;
        }

        var parts = CellNumber.Parse(number).Core.Split('-');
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

        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (string.IsNullOrWhiteSpace(part))
            {
                errorMessage = Messages.Print.InvalidFormat;
                return false;
            }
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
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

    private (bool, string, string?) ApplyFilters(string number, ProfileType profile)
    {
        var filters = ResolveFilterSettings();
        if (filters == null)
            return (true, number, null);

        // Ozon shelf numbers bypass every filter and are returned in their full parsed form.
        var cell = CellNumber.Parse(number);
        // Полочные номера Ozon не фильтруются.
        if (cell.IsOzonShelf)
            return (true, cell.Full, null);

        var core = cell.Core;
        // With the ignore-hyphen option everything from the first dash is dropped: "123-4" becomes
        // "123", while "-4" leaves nothing and is refused as empty.
        if (filters.IgnoreHyphenFor(profile) && core.Contains('-'))
        {
            core = core.Substring(0, core.IndexOf('-'));
            if (string.IsNullOrWhiteSpace(core))
                return (false, core, Messages.Print.EmptyNumberSkipped);
        }

        var filteredCell = cell;
        filteredCell.Core = core;
        var filtered = filteredCell.Full;
        // Cells flagged IsKgt keep the hyphen trimming but skip the numeric range check.
        if (cell.IsKgt)
            return (true, filtered, null);

        // A core whose first part is not an integer passes the filter unchecked;
        // IsValidOrderNumber then rejects it inside EvaluateNumber.
        if (!int.TryParse(core.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", out var first))
            return (true, filtered, null);

        // Only the first part is range-checked: with limits 1 to 500, "501-2" is refused and
        // "20-999" is allowed.
        if (first < filters.MinPrintNumber || first > filters.MaxPrintNumber)
            return (false, filtered, Messages.Print.NumberOutOfRange(first, filters.MinPrintNumber, filters.MaxPrintNumber));

        return (true, filtered, null);
    }

    /// <summary>
    /// A resolver failure and a missing resolver both fall back to ProfileType.None, which disables
    /// the side date.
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

    /// <summary>
    /// Only the Ozon profile allows the acceptance date beside the number.
    /// </summary>
    private static bool AllowsSideDate(ProfileType profile) => profile == ProfileType.Ozon;

    /// <summary>
    /// Any printer whose name contains "pdf" in any letter case counts, so this check is broader
    /// than IsMicrosoftPdfPrinter.
    /// </summary>
    public bool IsPdfPrinter(string p) => p.Contains("pdf", StringComparison.OrdinalIgnoreCase);

    public bool IsMicrosoftPdfPrinter(string p) =>
        p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Every path returns false with mode GDI_FORCED. Blank or PDF printer names leave at once;
    /// otherwise the shared transport mode is reset to GDI before returning.
    /// </summary>
    private bool TryPrintRawFast(string number, out string mode, out string? error, out long elapsedMs)
    {
        mode = "GDI_FORCED";
        error = null;
        elapsedMs = 0L;
        var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(printerName) || IsPdfPrinter(printerName))
            return false;

        // RAW-канал не используется: транспорт всегда возвращается к GDI.
        if (_cfg.PrintTransportMode != PrintTransportMode.Gdi)
            _cfg.PrintTransportMode = PrintTransportMode.Gdi;
        return false;
    }

    private RawPrinterLanguage ResolveRawPrinterLanguage(string printerName, PrintTransportMode transportMode)
    {
        // An explicit transport mode takes priority over the name hints.
        if (transportMode == PrintTransportMode.RawTspl)
            return RawPrinterLanguage.Tspl;
        if (transportMode == PrintTransportMode.RawZpl)
            return RawPrinterLanguage.Zpl;

        // Автоопределение языка по подсказкам в имени принтера.
        var lowered = printerName.Trim().ToLowerInvariant();
        if (s_zplPrinterHints.Any(hint => lowered.Contains(hint)))
            return RawPrinterLanguage.Zpl;
        if (s_tsplPrinterHints.Any(hint => lowered.Contains(hint)))
            return RawPrinterLanguage.Tspl;
        return RawPrinterLanguage.None;
    }

    private static bool TryBuildTsplCodePayload(out byte[] payload, out string error)
    {
        payload = Array.Empty<byte>();
        error = "ultra.white.unsupported";
        return false;
    }

    /// <summary>
    /// Builds one complete TSPL job: a size, gap, speed and density header, then CLS, a BITMAP
    /// command with the cropped packed image, and PRINT with the copy count. The BITMAP header's
    /// byte width and row count come from the same crop as the raw bytes that follow it, so they
    /// match.
    /// </summary>
    private byte[] BuildTsplBitmapPayload(string number, string? qrPayload, DateTime acceptedAt, bool printDate, int density, bool sideDate)
    {
        // For a 40 × 30 mm label this gives 320 × 240 dots at 8 dots per mm; the int casts drop
        // fractional millimetres.
        var widthMm = (int)NormalizeDimensionMillimetres(_cfg.LabelWidthMm, 40);
        var heightMm = (int)NormalizeDimensionMillimetres(_cfg.LabelHeightMm, 30);
        var widthDots = Math.Max(1, widthMm * RawDotsPerMillimetre);
        var heightDots = Math.Max(1, heightMm * RawDotsPerMillimetre);
        var (speed, tsplDensity) = ResolveTsplJobSettings(density);
        var header = $"SIZE {widthMm} mm,{heightMm} mm\r\n"
            + "GAP 2 mm,0 mm\r\n"
            + $"SPEED {speed}\r\n"
            + $"DENSITY {tsplDensity}\r\n"
            + "DIRECTION 1\r\n";

        // В альбомной ориентации рисуем на повёрнутом полотне и затем поворачиваем на 90°.
        var canvasWidth = _cfg.IsLandscape ? heightDots : widthDots;
        var canvasHeight = _cfg.IsLandscape ? widthDots : heightDots;
        // Пул пикселей годится только если картинку не придётся поворачивать.
        var pooled = !_cfg.IsLandscape && !_cfg.Rotate180;
        int[]? pixels;
        using var bitmap = RenderTsplBitmap(number, canvasWidth, canvasHeight,
            ResolveLabelOptions(qrPayload, acceptedAt, printDate, density, sideDate), pooled, out pixels);

        // Clearing pixels keeps an array from before the rotation from being passed to the
        // converter along with the rotated bitmap.
        if (_cfg.IsLandscape)
        {
            pixels = null;
            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
        }
        if (_cfg.Rotate180)
        {
            pixels = null;
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }

        var bitmapBytes = BuildTsplCroppedBitmapPayload(ConvertToTsplMonochromePacked(bitmap, pixels), bitmap.Width,
            out var x, out var y, out var widthBytes, out var rows);
        var head = Encoding.ASCII.GetBytes($"{header}CLS\r\nBITMAP {x},{y},{widthBytes},{rows},0,");
        // Copies are clamped to 1..10: 0 prints one label and 25 prints ten.
        var copies = Math.Clamp(_cfg.Copies, 1, 10);
        var tail = Encoding.ASCII.GetBytes($"\r\nPRINT 1,{copies}\r\n");

        // Header, bitmap and tail are joined into one buffer in that order, with no bytes between
        // them beyond those already in the strings.
        var payload = new byte[head.Length + bitmapBytes.Length + tail.Length];
        Buffer.BlockCopy(head, 0, payload, 0, head.Length);
        Buffer.BlockCopy(bitmapBytes, 0, payload, head.Length, bitmapBytes.Length);
        Buffer.BlockCopy(tail, 0, payload, head.Length + bitmapBytes.Length, tail.Length);
        return payload;
    }

    /// <summary>
    /// Draws the number, site band and optional date on a white canvas. Labels with a prefix or a
    /// QR payload go to RenderPrefixedTsplLabel instead. Plain numbers are laid out once per key,
    /// and the result is reused from s_tsplNumberLayoutCache.
    /// </summary>
    private Bitmap RenderTsplBitmap(string number, int widthDots, int heightDots, LabelOptions options, bool pooledCanvas, out int[]? canvasPixels)
    {
        var bitmap = CreateTsplCanvas(widthDots, heightDots, pooledCanvas, out canvasPixels);
        using var g = Graphics.FromImage(bitmap);
        // Пуловое полотно приходит уже очищенным.
        if (canvasPixels == null)
            g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.HighSpeed;
        g.TextRenderingHint = TextRenderingHint.SystemDefault;

        var cell = CellNumber.Parse(number);
        if (cell.HasPrefix || options.QrPayload != null)
        {
            RenderPrefixedTsplLabel(g, cell, widthDots, heightDots, options);
            return bitmap;
        }

        var core = cell.Core;
        // Неразрывный дефис, чтобы номер не переносился.
        var printable = core.Replace('-', '\u2011');
        var digitCount = printable.Count(char.IsDigit);
        var hasHyphen = core.Contains('-', StringComparison.Ordinal);
        var hints = GetTsplNumberLayoutParameters(core);
        // An aspect ratio below 1.3 counts as narrow: 320 × 240 gives 1.33 and is wide, while 240
        // × 320 gives 0.75 and is narrow.
        var isNarrow = widthDots / Math.Max(1f, heightDots) < 1.3f;
        var layoutProfile = ResolveTsplLayoutProfile(digitCount, hasHyphen, isNarrow);
        var site = BuildTsplSiteRectangles(widthDots, heightDots, hints.Item1);
        var numberRect = BuildTsplNumberRectangle(widthDots, heightDots, layoutProfile, site.Item1.Height, site.Item3, digitCount, hasHyphen, isNarrow);
        using var format = CreateTsplNumberStringFormat();

        var withDate = options.AcceptanceText != null;
        var sideDate = withDate && options.SideDate;
        // The key includes the website text and the value DeviceMapping.Of returns for this
        // Graphics, so a change to either yields a new layout rather than a stale cached one.
        var key = (printable, widthDots, heightDots, withDate, sideDate, PrinterSettings.WebsiteText, DeviceMapping.Of(g));
        if (!s_tsplNumberLayoutCache.TryGet(key, out var layout))
        {
            layout = LayoutTsplNumber(g, cell, printable, widthDots, heightDots, withDate, sideDate, layoutProfile, hints, site, numberRect, format);
            s_tsplNumberLayoutCache.Set(key, layout);
        }

        // The font is created for this draw and disposed right after; the cached layout keeps only
        // its size and style.
        using (var font = CreateTsplBitmapFont(NumberFontFamily, layout.FontSize, layout.FontStyle))
            g.DrawString(printable, font, Brushes.Black, layout.NumberRect, format);

        // Grey toning runs after the number is drawn and before the site band and date. Flush
        // pushes pending drawing into the bitmap before its pixels are processed.
        if (options.Tone == NumberTone.Grey)
        {
            g.Flush();
            ApplyGreyTone(bitmap, TsplBlackThreshold);
        }

        DrawSiteBand(g, site.Item1, layout.SitePlan, RawDotsPerMillimetre, false);
        if (layout.Date is { } date)
            DrawAcceptanceDate(g, options.AcceptanceText, date, RawDotsPerMillimetre);
        return bitmap;
    }

    /// <summary>
    /// Computes font, position, date placement and site plan once per cache key. The font starts
    /// from a fit to the number rectangle and is grown toward a target height. The date then goes
    /// above the site band, or into a side column when placing it above would cut the number.
    /// </summary>
    private static TsplNumberLayout LayoutTsplNumber(Graphics graphics, CellNumber cell, string printableNumber, int widthDots, int heightDots,
        bool withDate, bool sideDate, TsplLayoutProfile layoutProfile, (float, float) layoutHints,
        (RectangleF, RectangleF, float) site, RectangleF numberRect, StringFormat numberFormat)
    {
        var coreNumber = cell.Core;
        // The scale has a floor of 0.4, so a small profile scale or hint cannot collapse the
        // starting size.
        var profileSize = FitTsplNumberFontSize(graphics, printableNumber, numberRect.Size,
            Math.Max(0.4f, NumberGlobalScale * layoutProfile.AutoScale * layoutHints.Item2));
        var font = CreateTsplBitmapFont(NumberFontFamily, profileSize, FontStyle.Bold);
        try
        {
            var target = ResolveNumberTarget(graphics, cell.Full, FontStyle.Bold, widthDots, site.Item1, RawDotsPerMillimetre,
                () => MeasureTsplProfileHeight(graphics, coreNumber, widthDots, heightDots, profileSize), 0f);
            // GrowTsplNumber and PlaceTsplNumber may swap the font through ref; the finally block
            // disposes whichever instance the variable holds at the end.
            var inkHeight = GrowTsplNumber(printableNumber, ref font, numberRect, numberFormat, target);
            var sitePlan = ResolveSiteTextPlan(graphics, widthDots, heightDots, RawDotsPerMillimetre);
            var dateAbove = withDate
                ? PlaceDateAboveSite(graphics, site.Item1, sitePlan, RawDotsPerMillimetre, widthDots, heightDots / (float)RawDotsPerMillimetre, false)
                : null;

            var availableWidth = widthDots;
            var shift = 0;
            AcceptanceDateBox? sideColumn = null;
            if (sideDate && dateAbove is { } above)
            {
                // Запас над датой: на низких этикетках меньше.
                var reserve = (heightDots / (float)RawDotsPerMillimetre < 30f ? 0.5f : 1f) * RawDotsPerMillimetre;
                var limit = above.NumberLimit - reserve;
                // A NaN from GrowTsplNumber is replaced by a direct measurement before it is
                // compared with the limit.
                if (float.IsNaN(inkHeight))
                    inkHeight = MeasureTsplInkHeight(printableNumber, font, numberRect, numberFormat);

                // Дата над сайтом урезает номер - пробуем вынести её в колонку сбоку.
                if (inkHeight > limit + 0.5f
                    && NoQrDateColumn(graphics, widthDots, site.Item1, sitePlan, RawDotsPerMillimetre) is { } column
                    && TryMeasureTsplNumberBox(printableNumber, font, numberRect, numberFormat, widthDots, out var box))
                {
                    // The side column is used only if the number fits left of it and would still
                    // exceed the limit after scaling to that width. Example: ink height 100, limit
                    // 80, box width 215 and column left edge 224 give columnLeft 220 and scaled
                    // height 100, so the column is taken. Since 215 exceeds 220 − 8, the number
                    // shifts 4 dots right and keeps 216 dots of width.
                    var columnLeft = column.Box.Left - 4f;
                    var nudge = 4;
                    var scaledHeight = box.Width <= 0f
                        ? inkHeight
                        : inkHeight * Math.Min(1f, (columnLeft - nudge) / box.Width);
                    if (box.Width <= columnLeft && scaledHeight > limit + 0.5f)
                    {
                        sideColumn = column;
                        availableWidth = (int)MathF.Floor(columnLeft);
                        if (box.Width > columnLeft - 2 * nudge)
                        {
                            shift = nudge;
                            availableWidth -= nudge;
                        }
                    }
                }
            }

            // The side column wins over the date above. numberLimit is passed only for the date
            // above, since a side column narrows the width instead of the height.
            var date = sideColumn ?? dateAbove;
            float? numberLimit = sideColumn == null && date.HasValue ? date.Value.NumberLimit : null;
            var placed = PlaceTsplNumber(printableNumber, ref font, numberRect, numberFormat, availableWidth, heightDots, site.Item1.Top, numberLimit);
            // The shift is applied after placement, so the number moves right by the nudge only
            // when one was chosen, and by 0 otherwise.
            placed.Offset(shift, 0f);
            // Only the size and style are kept from the font; the instance itself is disposed in
            // the finally block.
            return new TsplNumberLayout(font.Size, font.Style, placed, date, sitePlan);
        }
        finally
        {
            font.Dispose();
        }
    }
}
