/*
 * Loads one AppSettings object at construction, trying the settings file first, then its .bak
 * copy, then built-in defaults. Every loaded file passes through a fixed chain of in-place upgrade
 * steps, and their results are OR-ed into a single migrated flag. The constructor then reconciles
 * the print-pause-codes state with the system marker, updates launch bookkeeping, and saves at
 * once only if an upgrade changed something. ApplySettings pushes stored values into the print and
 * capture services, UpdateFromServices pulls them back, and Save writes the result through a temp
 * file under a lock.
 */
using System.IO;
using System.Text.Json;
using pridevio.Helpers;
using static pridevio.Helpers.Messages;
using pridevio.Models;

namespace pridevio.Services;

public sealed class SettingsService
{
    /// <summary>
    /// The same AppSettings instance serves the whole lifetime of the service; only
    /// UpdateFromServices replaces its printer and capture sections.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// True when any upgrade step changed the loaded file; it decides whether the constructor saves
    /// immediately.
    /// </summary>
    private readonly bool _settingsMigrated;

    /// <summary>
    /// Returns the live object, so what callers change here is what the next Save writes.
    /// </summary>
    public AppSettings Settings => _settings;

    // Состояние блока вставки кодов печати в шаблоны (pending — ожидание,
    // done — выполнено). Источник истины — система (PrintPauseCodesMark),
    // persisted-зеркало — независимая устойчивость.
    public const string PrintPauseCodesPending = "pending";
    public const string PrintPauseCodesDone = "done";
    /// <summary>
    /// Holds "done" only until the constructor resolves the real state. Unlike the persisted
    /// mirror, it keeps whatever string SetPrintPauseCodesState receives.
    /// </summary>
    public string PrintPauseCodesState { get; private set; } = PrintPauseCodesDone;

    /// <summary>
    /// Used only for writing: indented output with camelCase property names; reading uses
    /// s_readJson instead.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowTrailingCommas = true,
    };

    /// <summary>
    /// Belongs to this instance, so it orders writes from this service only; serialization runs
    /// while the lock is held.
    /// </summary>
    private readonly object _saveLock = new();

    public SettingsService()
    {
        // Creates the folder before anything in this constructor can save into it.
        AppSettings.EnsureAppDataFolderExists();

        // Был ли файл настроек (или его бэкап) до этого запуска;
        // по нему система определяет этап обновления.
        var hadSettingsFile = File.Exists(AppSettings.SettingsFilePath)
            || File.Exists(AppSettings.SettingsFilePath + ".bak");

        (_settings, _settingsMigrated) = LoadOrDefault();

        // Сверка состояния блока кодов печати: маркер системы — источник истины,
        // persisted-зеркало — его независимая устойчивость.
        var markerValue = PrintPauseCodesMark.Read();
        // Resolve receives the stored marker (null when absent), the mirror read from the file,
        // and whether a file or backup existed before this launch. That existence test is taken
        // before any save in this constructor.
        PrintPauseCodesState = PrintPauseCodesMark.Resolve(markerValue, _settings.PrintPauseCodes, hadSettingsFile);
        // Only a missing marker is written here, so an existing system marker is never overwritten
        // during startup.
        if (markerValue == null)
        {
            PrintPauseCodesMark.Write(PrintPauseCodesState);
        }

        // The mirror keeps only one of two values; see PrintPauseCodesMirror.
        _settings.PrintPauseCodes = PrintPauseCodesMirror(PrintPauseCodesState);

        // Маркер просьбы об отзыве — в ту же систему.
        RatePromptMark.Apply(_settings.RatePrompt);

        // Launch count and last-use time change only in memory here. They reach disk through the
        // migration save below or through a later Save.
        _settings.LaunchCount++;
        _settings.LastUsed = DateTime.Now;

        // Базовая точка для механизма подстказок функций «новое с прошлого раза»:
        // устанавливается ОДИН раз (при отсутствии) текущей версией — первый запуск
        // после появления механизма и первый запуск после установки обновления.
        // Подстказки показываются только тем, кто был знаком с версией, РАНЬШЕ
        // появившей функцию; новым пользователям (точка = их первая версия)
        // подстказки не показываются вовсе.
        if (string.IsNullOrEmpty(_settings.UsageTouchedSince))
            _settings.UsageTouchedSince = UpdateInfo.CurrentVersion;

        // A file that needed upgrading is written back at once. Any exception from the write is
        // swallowed, so construction does not fail because of it.
        if (_settingsMigrated)
        {
            try { Save(); } catch { }
        }
    }

    /// <summary>
    /// Compares ordinally and case-sensitively: "done" gives "done", while null, "Done" or any
    /// other string gives "pending".
    /// </summary>
    private static string PrintPauseCodesMirror(string state) =>
        string.Equals(state, PrintPauseCodesDone, StringComparison.Ordinal)
            ? PrintPauseCodesDone
            : PrintPauseCodesPending;

    /// <summary>
    /// Updates three copies in order: the in-memory state, the system marker, then the mirror
    /// inside settings. The mirror reaches the file only on the next Save.
    /// </summary>
    public void SetPrintPauseCodesState(string state)
    {
        PrintPauseCodesState = state;
        PrintPauseCodesMark.Write(state);
        _settings.PrintPauseCodes = PrintPauseCodesMirror(state);
    }

    /// <summary>
    /// Reading options: property names match case-insensitively, so camelCase files written by Save
    /// still bind. Enums may appear as names, and trailing commas are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions s_readJson = CreateReadJsonOptions();

    /// <summary>
    /// If both the main file and its backup are missing, this returns defaults. If the main file
    /// is missing or fails to load, it falls back to .bak and then to a fresh object. None of these
    /// fallbacks counts as a migration.
    /// </summary>
    private static (AppSettings Settings, bool MigratedLegacy) LoadOrDefault()
    {
        if (!File.Exists(AppSettings.SettingsFilePath) && !File.Exists(AppSettings.SettingsFilePath + ".bak"))
            return (CreateDefault(), false);

        if (TryLoadFrom(AppSettings.SettingsFilePath, out var loaded))
            return loaded;
        if (TryLoadFrom(AppSettings.SettingsFilePath + ".bak", out loaded))
            return loaded;

        // Reached only when both the file and its backup fail to load. It sets the 40x30 size
        // preset and turns on the IgnoreHyphenSuffixOzon flag.
        var fresh = new AppSettings
        {
            PrinterSettings =
            {
                SizePresetId = "40x30",
            },
            // Фильтр: существующие пользователи (миграция) сохраняют прежнее
            // поведение «не отрезать», новые — сразу «отрезать» (Ozon)
            PrintFilterSettings = { IgnoreHyphenSuffixOzon = true },
        };
        return (fresh, false);
    }

    /// <summary>
    /// Defaults for a first run: monitor timings normalized, the 40x30 size preset, and
    /// IgnoreHyphenSuffixOzon on.
    /// </summary>
    internal static AppSettings CreateDefault()
    {
        var s = new AppSettings();
        s.WbMonitorSettings.Normalize();
        s.PrinterSettings.SizePresetId = "40x30";
        s.PrintFilterSettings.IgnoreHyphenSuffixOzon = true;
        return s;
    }

    /// <summary>
    /// Загрузка настроек из произвольного файла (экспорт/импорт и повторное чтение);
    /// null — файла нет либо его не удалось прочитать.
    /// </summary>
    internal static (AppSettings Settings, bool MigratedLegacy)? LoadFromFile(string path)
        => TryLoadFrom(path, out var result) ? result : null;

    /// <summary>
    /// Any exception while reading, parsing or upgrading makes this return false with result left
    /// at default, so callers move on to the next source. Null sections from a sparse file are
    /// replaced with empty objects before the upgrade steps dereference them. Because each step is
    /// combined with |=, every step always runs. The order matters: MigrateSizePresetId reads
    /// SelectedSizePreset only after MigrateLegacyLabelSizePreset has rewritten it.
    /// </summary>
    private static bool TryLoadFrom(string path, out (AppSettings Settings, bool MigratedLegacy) result)
    {
        result = default;
        try
        {
            if (!File.Exists(path))
                return false;
            // A JSON document that is just null deserializes to null and is replaced with a
            // default object.
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), s_readJson) ?? new();
            settings.ProfilePrintModes ??= new();
            settings.WbMonitorSettings ??= new();
            settings.OzonMonitorSettings ??= new();
            settings.YandexMonitorSettings ??= new();
            settings.AvitoMonitorSettings ??= new();
            settings.PrintFilterSettings ??= new();
            settings.ShelfReminder ??= new();
            settings.ExtraSources ??= new();
            settings.ExtraSources.Normalize();
            settings.RatePrompt ??= new();
            settings.RatePrompt.Normalize();
            var migrated = false;
            migrated |= MigrateLegacyLabelSizePreset(settings);
            migrated |= MigrateSizePresetId(settings);
            migrated |= MigrateLegacyWbMonitorSettings(settings);
            migrated |= MigrateCaptureInterval(settings);
            migrated |= MigratePrinterTransportSettings(settings);
            migrated |= settings.PrinterSettings.NormalizeLabelAppearance();
            migrated |= MigrateLegacyLabelShift(settings.PrinterSettings);
            migrated |= MigrateIgnoreHyphenOzon(settings);
            migrated |= ClearLegacyPrintHistory(settings);
            migrated |= MigrateScannerUnsafeHotKeys(settings, out var hotKeyReplacements);
            // Only a non-null list is published, so a load with no replacements leaves an earlier,
            // untaken list in place.
            if (hotKeyReplacements != null)
                Interlocked.Exchange(ref s_hotKeyReplacements, hotKeyReplacements);
            result = (settings, migrated);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static JsonSerializerOptions CreateReadJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Maps older display names from the size picker to LabelSizes constants; sizes without their
    /// own constant become the custom entry. Any other value, including current constants, is left
    /// alone and reports no change.
    /// </summary>
    private static bool MigrateLegacyLabelSizePreset(AppSettings settings)
    {
        var map = new Dictionary<string, string>
        {
            ["Ручной ввод"] = LabelSizes.SizeCustom,
            ["40×30 мм (стандартная)"] = LabelSizes.Size_40x30,
            ["58×40 мм"] = LabelSizes.Size_58x40,
            ["80×50 мм"] = LabelSizes.SizeCustom,
            ["100×60 мм"] = LabelSizes.SizeCustom,
        };

        if (settings.PrinterSettings.SelectedSizePreset is string current &&
            map.TryGetValue(current, out var mapped))
        {
            settings.PrinterSettings.SelectedSizePreset = mapped;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs only when the stored id is unknown. A custom selection with 50×30 mm gives "custom". A
    /// non-custom selection whose dimensions match a preset gets that preset's id. Positive
    /// dimensions with no match give "custom". Zero or negative dimensions give "40x30".
    /// </summary>
    private static bool MigrateSizePresetId(AppSettings settings)
    {
        var printer = settings.PrinterSettings;
        if (PrinterSettings.IsKnownSizePresetId(printer.SizePresetId))
            return false;

        var wasCustom = printer.SelectedSizePreset == LabelSizes.SizeCustom ||
                        printer.SelectedSizePreset == "Ручной ввод" ||
                        printer.SelectedSizePreset == "Custom size" ||
                        printer.SelectedSizePreset == "Ручной ввод";
        var hasDims = printer.LabelWidthMm > 0 && printer.LabelHeightMm > 0;
        var matched = PrinterSettings.FindSizePresetIdByDimensions(
            printer.LabelWidthMm,
            printer.LabelHeightMm);

        printer.SizePresetId = wasCustom && hasDims
            ? "custom"
            : matched ?? (hasDims ? "custom" : "40x30");
        return true;
    }

    /// <summary>
    /// Rewrites exact old default values, then lets Normalize adjust the rest. Changes count only
    /// if they touch poll or scan-wait, either through the rewrites or through Normalize. Example:
    /// ScanWaitMs 1500 becomes 3000, and PollIntervalMs 200 becomes 100.
    /// </summary>
    private static bool MigrateLegacyWbMonitorSettings(AppSettings settings)
    {
        var changed = false;

        // 300 мс и 1500 мс были прежними значениями по умолчанию.
        if (settings.WbMonitorSettings.ScanWaitMs is 300 or 1500)
        {
            settings.WbMonitorSettings.ScanWaitMs = 3000;
            changed = true;
        }

        // Прежний опрос 200 мс сдвигается к 100 мс автоматически.
        if (settings.WbMonitorSettings.PollIntervalMs == 200)
        {
            settings.WbMonitorSettings.PollIntervalMs = 100;
            changed = true;
        }

        var beforePoll = settings.WbMonitorSettings.PollIntervalMs;
        var beforeScanWait = settings.WbMonitorSettings.ScanWaitMs;
        settings.WbMonitorSettings.Normalize();
        return changed ||
               settings.WbMonitorSettings.PollIntervalMs != beforePoll ||
               settings.WbMonitorSettings.ScanWaitMs != beforeScanWait;
    }

    /// <summary>
    /// Returns false only for a history that exists and is empty. A null or non-empty history is
    /// replaced with a new empty list and counts as a migration, which triggers the constructor's
    /// save.
    /// </summary>
    private static bool ClearLegacyPrintHistory(AppSettings settings)
    {
        var printer = settings.PrinterSettings;
        var history = printer.PrintHistory;
        if (history != null && history.Count == 0)
            return false;
        printer.PrintHistory = new();
        return true;
    }

    /// <summary>
    /// Only the exact stored value 400 is replaced with the current default; every other interval
    /// is kept.
    /// </summary>
    private static bool MigrateCaptureInterval(AppSettings settings)
    {
        if (settings.CaptureSettings.CaptureIntervalMs != 400)
            return false;

        settings.CaptureSettings.CaptureIntervalMs = Constants.Capture.DefaultIntervalMilliseconds;
        return true;
    }

    /// <summary>
    /// Runs only while IgnoreHyphenSuffixOzon has never been set. Example: if the general filter is
    /// off and FilterBeforeDash is recorded in UsageTouched, the flag becomes false. If the general
    /// filter is on, or there is no such record, it becomes true.
    /// </summary>
    private static bool MigrateIgnoreHyphenOzon(AppSettings settings)
    {
        var filter = settings.PrintFilterSettings;
        if (filter.IgnoreHyphenSuffixOzon.HasValue)
            return false;

        // Пользователи, уже знакомые с фильтром «обрезать после дефиса» и оставившие его
        // выключенным, сохраняют своё поведение для Ozon. Остальным для Ozon он включён
        // по умолчанию.
        var legacyOn = !filter.IgnoreHyphenSuffix
            && settings.UsageTouched?.Contains(Services.Usage.UsageRegistry.FilterBeforeDash.Name,
                   StringComparer.Ordinal) == true;
        filter.IgnoreHyphenSuffixOzon = !legacyOn;
        return true;
    }

    /// <summary>
    /// Once either legacy value exists, both are cleared in every case, so this runs at most once
    /// per file. A shift that snaps to zero on both axes adds nothing. An existing frame for the
    /// current layout key takes precedence over the legacy shift. Otherwise the snapped shift
    /// becomes that key's frame, tied to the current printer name.
    /// </summary>
    internal static bool MigrateLegacyLabelShift(PrinterSettings printer)
    {
        var legacyX = printer.LegacyLabelShiftXTenthMm;
        var legacyY = printer.LegacyLabelShiftYTenthMm;
        if (legacyX == null && legacyY == null)
            return false;

        printer.LegacyLabelShiftXTenthMm = null;
        printer.LegacyLabelShiftYTenthMm = null;

        var x = SnapLegacyLabelShift(legacyX ?? 0);
        var y = SnapLegacyLabelShift(legacyY ?? 0);
        if (x == 0 && y == 0)
            return true;

        var layouts = printer.LabelLayouts;
        var key = LabelLayoutSettings.KeyFor(printer);
        var current = layouts.Find(key) ?? LabelSet.Empty;
        if (current.HasFrame)
            return true;

        // При Rotate180 прежний сдвиг переносится в кадр с обратным знаком.
        var frame = printer.Rotate180
            ? LabelFrame.Create(-x, -y, 100)
            : LabelFrame.Create(x, y, 100);
        printer.LabelLayouts = layouts.With(key, current.WithFrame(frame, printer.PrinterName));
        return true;
    }

    /// <summary>Сдвиг прежнего ползунка (0,1 мм, до ±3 мм) округляется до шага 0,5 мм.</summary>
    internal static int SnapLegacyLabelShift(int tenthMm)
    {
        // Rounds to the nearest multiple of 5 tenths. Examples: 13 gives (13+2)/5 = 3, so 15; -12
        // gives (12+2)/5 = 2, so -10; 2 gives 0; 45 is clamped to 30 and stays 30.
        var clamped = Math.Clamp(tenthMm, -30, 30);
        var fifths = (Math.Abs(clamped) + 2) / 5;
        return Math.Sign(clamped) * Math.Min(30, fifths * 5);
    }

    /// <summary>
    /// Shared by every load, including LoadFromFile. Both writing and taking use
    /// Interlocked.Exchange, so each list goes to exactly one taker.
    /// </summary>
    private static IReadOnlyList<HotKeyReplacement>? s_hotKeyReplacements;

    /// <summary>Разовый забор замен горячих клавиш из последней загрузки настроек.</summary>
    internal static IReadOnlyList<HotKeyReplacement>? TakeHotKeyReplacements()
        => Interlocked.Exchange(ref s_hotKeyReplacements, null);

    /// <summary>
    /// Заменяет горячие клавиши, мешающие вводу со сканера, свободными безопасными
    /// клавишами; список замен возвращается для уведомления пользователя.
    /// </summary>
    private static bool MigrateScannerUnsafeHotKeys(
        AppSettings settings, out IReadOnlyList<HotKeyReplacement>? replacements)
    {
        // Start/stop is handled first and avoids the reprint key only if that key will be kept. A
        // replaced reprint key then avoids the new start/stop key, so the two never end up as the
        // same plain key. Each replacement records its old and new value; replacements stays null
        // when nothing changed.
        replacements = null;
        settings.HotKeySettings ??= new HotKeySettings();
        var hotKeys = settings.HotKeySettings;
        List<HotKeyReplacement>? replaced = null;

        var lunged = hotKeys.StartStopCapture;
        if (HotKeyPolicy.InterferesWithScanner(lunged))
        {
            // Null when the reprint key is itself about to be replaced, since its current value
            // will not remain.
            var reprintOwn = HotKeyPolicy.InterferesWithScanner(hotKeys.ReprintLastNumber) ? null : hotKeys.ReprintLastNumber;
            hotKeys.StartStopCapture = FreeScannerSafeHotKey(120u, reprintOwn);
            (replaced ??= new()).Add(new HotKeyReplacement(
                "startStop", lunged, hotKeys.StartStopCapture));
        }

        var lungedRe = hotKeys.ReprintLastNumber;
        if (HotKeyPolicy.InterferesWithScanner(lungedRe))
        {
            hotKeys.ReprintLastNumber = FreeScannerSafeHotKey(
                121u, hotKeys.StartStopCapture);
            (replaced ??= new()).Add(new HotKeyReplacement(
                "reprint", lungedRe, hotKeys.ReprintLastNumber));
        }
        replacements = replaced;
        return replaced != null;
    }

    /// <summary>
    /// Keeps the preferred code unless other is exactly that key with no modifiers; in that case it
    /// takes the first fallback that differs. The result never carries modifiers.
    /// </summary>
    private static HotKeyInfo FreeScannerSafeHotKey(uint preferred, HotKeyInfo? other)
    {
        var key = preferred;
        if (IsSamePlainKey(key, other))
            key = Constants.HotKeys.ScannerSafeFallbacks.First(c => !IsSamePlainKey(c, other));
        return new HotKeyInfo { KeyCode = key };
    }

    /// <summary>
    /// A key with any modifier never counts as equal, and a null other never matches.
    /// </summary>
    internal static bool IsSamePlainKey(uint keyCode, HotKeyInfo? other) =>
        other != null && !other.UseCtrl && !other.UseAlt && !other.UseShift && !other.UseWin
        && other.KeyCode == keyCode;

    /// <summary>
    /// Every profile mode set to CodeTspl becomes BitmapTspl; other modes are kept. A missing
    /// ProfilePrintModes is replaced with a new one, which is assigned back even when nothing
    /// changed.
    /// </summary>
    private static bool MigratePrinterTransportSettings(AppSettings settings)
    {
        var changed = false;
        var modes = settings.ProfilePrintModes ?? new ProfilePrintModes();

        if (modes.Manual == PrintSpeedMode.CodeTspl)
        {
            modes.Manual = PrintSpeedMode.BitmapTspl;
            changed = true;
        }

        if (modes.Wildberries == PrintSpeedMode.CodeTspl)
        {
            modes.Wildberries = PrintSpeedMode.BitmapTspl;
            changed = true;
        }

        if (modes.Ozon == PrintSpeedMode.CodeTspl)
        {
            modes.Ozon = PrintSpeedMode.BitmapTspl;
            changed = true;
        }

        if (modes.YandexMarket == PrintSpeedMode.CodeTspl)
        {
            modes.YandexMarket = PrintSpeedMode.BitmapTspl;
            changed = true;
        }

        if (modes.Avito == PrintSpeedMode.CodeTspl)
        {
            modes.Avito = PrintSpeedMode.BitmapTspl;
            changed = true;
        }

        settings.ProfilePrintModes = modes;
        return changed;
    }

    /// <summary>
    /// Copies stored values into the services, repairing some of them first. A printer name not in
    /// the installed list becomes the system default printer. A font size of 12 or less than 1
    /// becomes 0. Non-positive label dimensions become 40 by 30 mm. Each repair is also written
    /// back into the stored settings, so the next Save keeps it. Capture values are copied only on
    /// Windows 10 build 19041 or later.
    /// </summary>
    public void ApplySettings(PrintService ps, CaptureService cs)
    {
        var printerSettings = _settings.PrinterSettings;

        var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        // An empty name is left as is; only a non-empty name that is not installed is replaced.
        if (!string.IsNullOrEmpty(printerSettings.PrinterName) && !installedPrinters.Contains(printerSettings.PrinterName))
            printerSettings.PrinterName = new System.Drawing.Printing.PrinterSettings().PrinterName;

        ps.Settings.PrinterName = printerSettings.PrinterName;
        ps.Settings.Copies = printerSettings.Copies;
        ps.Settings.AutoPrint = printerSettings.AutoPrint;
        ps.Settings.PrintTransportMode = printerSettings.PrintTransportMode;
        ps.Settings.MaxHistoryItems = printerSettings.MaxHistoryItems;
        ps.Settings.BoldFont = printerSettings.BoldFont;

        var fontSize = printerSettings.FontSize;
        // Example: 12 or -1 stores 0 in both places, while 14 passes through unchanged.
        if (fontSize is <= 0 or 12)
            fontSize = 0;
        ps.Settings.FontSize = fontSize;
        if (printerSettings.FontSize != fontSize)
            printerSettings.FontSize = fontSize;

        if (printerSettings.LabelWidthMm <= 0)
            printerSettings.LabelWidthMm = 40;
        if (printerSettings.LabelHeightMm <= 0)
            printerSettings.LabelHeightMm = 30;

        ps.Settings.LabelWidthMm = printerSettings.LabelWidthMm;
        ps.Settings.LabelHeightMm = printerSettings.LabelHeightMm;
        ps.Settings.DefaultTestNumber = printerSettings.DefaultTestNumber;
        ps.Settings.PrintHistory = printerSettings.PrintHistory;
        ps.Settings.IsLandscape = printerSettings.IsLandscape;
        ps.Settings.Rotate180 = printerSettings.Rotate180;
        ps.Settings.TsplDensity = printerSettings.TsplDensity;
        ps.Settings.LabelLayouts = printerSettings.LabelLayouts;
        ps.Settings.PrintAcceptanceTime = printerSettings.PrintAcceptanceTime;
        ps.Settings.SizePresetId = printerSettings.SizePresetId;
        ps.Settings.SelectedSizePreset = printerSettings.SelectedSizePreset;

        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            var captureSettings = _settings.CaptureSettings;
            cs.Settings.CaptureArea = captureSettings.CaptureArea;
            cs.Settings.ChangeThresholdPercent = captureSettings.ChangeThresholdPercent;
            cs.Settings.StopThresholdPercent = captureSettings.StopThresholdPercent;
            cs.Settings.UseOcr = captureSettings.UseOcr;
            cs.Settings.CaptureIntervalMs = captureSettings.CaptureIntervalMs;
            cs.Settings.FramesAboveStopThresholdBeforePause = captureSettings.FramesAboveStopThresholdBeforePause;
            cs.Settings.FramesBelowResumeThreshold = captureSettings.FramesBelowResumeThreshold;
            cs.Settings.MinDuplicateChangePercent = captureSettings.MinDuplicateChangePercent;
            cs.Settings.MinDuplicateIntervalMs = captureSettings.MinDuplicateIntervalMs;
            cs.Settings.PostPrintIgnoreMs = captureSettings.PostPrintIgnoreMs;
            cs.Settings.StabilityFramesCount = captureSettings.StabilityFramesCount;
            cs.Settings.MinDisappearanceFrames = captureSettings.MinDisappearanceFrames;
        }
    }

    /// <summary>
    /// Takes the services' current printer and capture settings into the stored object. On older
    /// Windows, the stored capture settings stay as loaded.
    /// </summary>
    public void UpdateFromServices(PrintService ps, CaptureService cs)
    {
        _settings.PrinterSettings = ps.Settings;

        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            _settings.CaptureSettings = cs.Settings;
        }
    }

    /// <summary>
    /// Normalizes monitor timings before serializing, so values outside Normalize's rules are not
    /// written. Normalization, serialization and the file write all run under the lock.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
        {
            _settings.WbMonitorSettings.Normalize();
            var jsonString = JsonSerializer.Serialize(_settings, _json);
            // Пишем во временный файл и подменяем атомарно, сохраняя .bak: обрыв записи
            // или одновременный Save не оставят полуфайл.
            WriteSettingsAtomic(jsonString);
        }
    }

    /// <summary>
    /// Runs Save on a thread-pool thread; a write failure surfaces through the returned task.
    /// </summary>
    public Task SaveAsync() => Task.Run(() => Save());

    /// <summary>
    /// The new content is complete in the .tmp file before the swap. If a file already exists,
    /// File.Replace moves the .tmp into place and keeps the previous file as .bak, which
    /// LoadOrDefault falls back to. On the first save there is nothing to replace, so the .tmp is
    /// simply moved.
    /// </summary>
    private static void WriteSettingsAtomic(string json)
    {
        var path = AppSettings.SettingsFilePath;
        var tmp = path + ".tmp";
        var backup = path + ".bak";
        File.WriteAllText(tmp, json);
        if (File.Exists(path))
            File.Replace(tmp, path, backup); // система делает бэкап-копию сама
        else
            File.Move(tmp, path);
    }

    /// <summary>
    /// The services' values must be pulled in before serializing; otherwise the file would keep the
    /// values from load time.
    /// </summary>
    public void SaveOnExit(PrintService ps, CaptureService cs)
    {
        UpdateFromServices(ps, cs);
        Save();
    }
}
