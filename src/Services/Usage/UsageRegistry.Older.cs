/*
 * Builds a static catalogue of usage-snapshot descriptors and a self-check over that catalogue.
 * Each descriptor pairs a name and kind with a getter over a UsageSource, plus display, default
 * and sensitivity metadata. All gathers every descriptor, including excluded paths built inline.
 * Validate checks All against its own rules, against the fields declared in this class, and
 * against the settings model's JSON leaves, which ModelPaths finds by walking AppSettings through
 * reflection. ProfileCode, PrintModeCode and HotKeyText turn model values into the codes and text
 * that the getters return.
 */
using pridevio.Helpers;
using System.Reflection;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using pridevio.Models;

namespace pridevio.Services.Usage;

public static class UsageRegistry
{
    public const int Schema = 2;

    /// <summary>
    /// Group captions are held in constants so that every entry in one screen section carries the
    /// identical string. Validate requires a Group on every touchable entry.
    /// </summary>
    private const string GroupHeader = "Шапка окна";
    private const string GroupPrinter = "Принтер";
    private const string GroupLabel = "Настройки этикетки";
    private const string GroupHotkeys = "Горячие клавиши";
    private const string GroupCapture = "Область захвата";
    private const string GroupPrintStats = "Печать с запуска программы";
    private const string GroupPaths = "Папки";

    /// <summary>
    /// Length cap shared by the two Open printer entries, the queue name and the raw port.
    /// </summary>
    public const int MaxPrinterTextLength = 256;

    /// <summary>
    /// Length cap shared by the three Open path entries: app, wbDb and wbDbSet.
    /// </summary>
    public const int MaxPathLength = 260;

    /// <summary>
    /// Prefix placed in front of the Reason of every Sensitive entry in this class, so all six
    /// carry the same note ahead of their own detail.
    /// </summary>
    private const string SensitiveReason =
        "чувствительное (владелец 04.11): показывать только админам";

    /// <summary>
    /// Reads the profile through ProfileCode. Values includes none because ProfileCode returns it
    /// for any profile outside the four mapped ones, even though ProfileOrder has no none entry.
    /// </summary>
    public static readonly UsageSetting Profile = new()
    {
        Name = "profile",
        Kind = UsageKind.Top,
        Type = UsageValueType.Enum,
        Paths = ["selectedProfile"],
        Get = s => ProfileCode(s.Settings.SelectedProfile),
        Values = ["wb", "ozon", "yandex", "manual", "none"],
        Caption = "Профиль",
        Group = GroupHeader,
        Since = "1.4.0",
        Reason = "старое поле usage.profile, в settings не дублируется",
    };

    /// <summary>
    /// Top entry with no Default, Caption or Group. It reads the model flag as is, and its Reason
    /// records why it is kept.
    /// </summary>
    public static readonly UsageSetting AutoPrint = new()
    {
        Name = "autoPrint",
        Kind = UsageKind.Top,
        Type = UsageValueType.Bool,
        Paths = ["printerSettings.autoPrint"],
        Get = s => s.Settings.PrinterSettings.AutoPrint,
        Since = "1.4.0",
        Reason = "старое поле, переключателя нет (всегда true)",
    };

    /// <summary>
    /// Reads connection state from the environment rather than from settings, so it has no Paths.
    /// IsVersion marks the text as a version string.
    /// </summary>
    public static readonly UsageSetting ExtVersion = new()
    {
        Name = "extVersion",
        Kind = UsageKind.Top,
        Type = UsageValueType.Text,
        Get = s => s.Env.ExtVersion,
        IsVersion = true,
        InHash = false,
        Since = "1.4.0",
        Reason = "null — расширение сейчас не на связи",
    };

    public static readonly UsageSetting ExtBrowser = new()
    {
        Name = "extBrowser",
        Kind = UsageKind.Top,
        Type = UsageValueType.Text,
        Get = s => s.Env.ExtBrowser,
        InHash = false,
        Since = "1.4.0",
        Reason = "null — расширение сейчас не на связи",
    };

    /// <summary>
    /// The only PerProfile entry. Validate demands GetForProfile for this kind, and Paths lists one
    /// print-mode field per profile. Every value goes through PrintModeCode, so FastTspl becomes
    /// fast and any other mode becomes windows; both codes are in Values.
    /// </summary>
    public static readonly UsageSetting PrintMode = new()
    {
        Name = "print.mode",
        Kind = UsageKind.PerProfile,
        Type = UsageValueType.Enum,
        Paths = ["profilePrintModes.manual", "profilePrintModes.wildberries", "profilePrintModes.ozon", "profilePrintModes.yandexMarket"],
        GetForProfile = (a, p) => PrintModeCode(a.GetPrintMode(p)),
        Default = "windows",
        Values = ["windows", "fast"],
        Caption = "Скорость печати («Обычная печать» / «Быстрая печать»)",
        Group = GroupPrinter,
        DiagName = "print_mode",
    };

    /// <summary>
    /// The Default 40x30 must appear in Values. Validate checks this for every Enum entry whose
    /// default is a string.
    /// </summary>
    public static readonly UsageSetting LabelSize = new()
    {
        Name = "label.size",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Enum,
        Paths = ["printerSettings.sizePresetId"],
        // Выбранный размер — id пресета, а не устаревшая строка selectedSizePreset.
        // Неизвестный id отдаём как null.
        Get = s => PrinterSettings.IsKnownSizePresetId(s.Printer.SizePresetId)
            ? s.Printer.SizePresetId
            : null,
        Default = "40x30",
        Values = ["30x20", "40x30", "40x40", "58x40", "custom"],
        Caption = "Размер этикетки",
        Group = GroupLabel,
        DiagName = "label_preset",
    };

    /// <summary>
    /// Raw millimetre integer from the printer settings. LabelHeight below reuses the same DiagName
    /// value.
    /// </summary>
    public static readonly UsageSetting LabelWidth = new()
    {
        Name = "label.w",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Int,
        Paths = ["printerSettings.labelWidthMm"],
        Get = s => s.Printer.LabelWidthMm,
        Default = 40,
        Caption = "Ширина этикетки, мм (у «Ручного ввода» — введённая)",
        Group = GroupLabel,
        DiagName = "label_custom_mm",
    };

    public static readonly UsageSetting LabelHeight = new()
    {
        Name = "label.h",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Int,
        Paths = ["printerSettings.labelHeightMm"],
        Get = s => s.Printer.LabelHeightMm,
        Default = 30,
        Caption = "Высота этикетки, мм (у «Ручного ввода» — введённая)",
        Group = GroupLabel,
        DiagName = "label_custom_mm",
    };

    /// <summary>
    /// The bool IsLandscape becomes one of two enum strings: true gives landscape and false gives
    /// portrait, which matches the Default.
    /// </summary>
    public static readonly UsageSetting LabelOrientation = new()
    {
        Name = "label.orientation",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Enum,
        Paths = ["printerSettings.isLandscape"],
        Get = s => s.Printer.IsLandscape ? "landscape" : "portrait",
        Default = "portrait",
        Values = ["portrait", "landscape"],
        Caption = "Ориентация («Книжная» / «Альбомная»)",
        Group = GroupLabel,
        DiagName = "landscape",
    };

    /// <summary>
    /// Bool passed through unchanged. The Default false is what is expected when the label is not
    /// rotated.
    /// </summary>
    public static readonly UsageSetting LabelRotate180 = new()
    {
        Name = "label.rotate180",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Bool,
        Paths = ["printerSettings.rotate180"],
        Get = s => s.Printer.Rotate180,
        Default = false,
        Caption = "Поворот 180°",
        Group = GroupLabel,
        DiagName = "rotate180",
    };

    public static readonly UsageSetting LabelDate = new()
    {
        Name = "label.date",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Bool,
        Paths = ["printerSettings.printAcceptanceTime"],
        Get = s => s.Printer.PrintAcceptanceTime,
        Default = true,
        Caption = "Дата и время приёмки",
        Group = GroupLabel,
        DiagName = "print_acceptance_time",
    };

    /// <summary>
    /// Насыщенность печати: «light», если выровненная плотность — значение «Светлее», иначе «normal».
    /// </summary>
    public static readonly UsageSetting PrintTone = new()
    {
        Name = "print.tone",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Enum,
        Paths = ["printerSettings.tsplDensity"],
        Get = s => PrinterSettings.SnapTsplDensity(s.Printer.TsplDensity) == 4
            ? "light" : "normal",
        Default = "normal",
        Values = ["normal", "light"],
        TouchWith = "print.density",
        Caption = "Насыщенность печати («Стандартная» / «Светлее»)",
        Group = GroupLabel,
    };

    /// <summary>
    /// Reads the same tsplDensity path as print.tone, but reports the raw number. TouchWith points
    /// each of the two entries at the other, and Validate checks that each TouchWith name resolves
    /// through FindTouchable. Example: density 4 gives print.tone light and print.density 4, while
    /// density 12 gives normal and 12.
    /// </summary>
    public static readonly UsageSetting PrintDensity = new()
    {
        Name = "print.density",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Int,
        Paths = ["printerSettings.tsplDensity"],
        Get = s => s.Printer.TsplDensity,
        Default = 12,
        TouchWith = "print.tone",
        Candidate = false,
        Caption = "Насыщенность печати, число («Стандартная» = 12, «Светлее» = 4)",
        Group = GroupLabel,
        DiagName = "tspl_density",
        Reason = "та же настройка, что print.tone: отдельным кандидатом не считать",
    };

    /// <summary>
    /// Lower bound of the number filter, with default 1. FilterTo below pairs with it, with default
    /// 9999.
    /// </summary>
    public static readonly UsageSetting FilterFrom = new()
    {
        Name = "filter.range.from",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Int,
        Paths = ["printFilterSettings.minPrintNumber"],
        Get = s => s.Settings.PrintFilterSettings.MinPrintNumber,
        Default = 1,
        Caption = "Диапазон номеров для печати — от",
        Group = GroupLabel,
        DiagName = "filter_min",
    };

    public static readonly UsageSetting FilterTo = new()
    {
        Name = "filter.range.to",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Int,
        Paths = ["printFilterSettings.maxPrintNumber"],
        Get = s => s.Settings.PrintFilterSettings.MaxPrintNumber,
        Default = 9999,
        Caption = "Диапазон номеров для печати — до",
        Group = GroupLabel,
        DiagName = "filter_max",
    };

    /// <summary>
    /// DefaultByProfile overrides Default for the ozon code, so the expected default there is true
    /// while other profiles keep false. Validate rejects any key that is not among the ProfileOrder
    /// codes.
    /// </summary>
    public static readonly UsageSetting FilterBeforeDash = new()
    {
        Name = "filter.beforeDash",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Bool,
        Paths = ["printFilterSettings.ignoreHyphenSuffix", "printFilterSettings.ignoreHyphenSuffixOzon"],
        // Две настройки в settings.json, но на экране одно переключение, которое
        // действует отдельно по маркетплейсу: снимок — по выбранному профилю.
        Get = s => s.Settings.PrintFilterSettings.IgnoreHyphenFor(s.Settings.SelectedProfile),
        Default = false,
        DefaultByProfile = new Dictionary<string, object?> { ["ozon"] = true },
        Profiles = "ozon,manual",
        Caption = "Печатать только до дефиса",
        Group = GroupLabel,
        DiagName = "filter_ignore_hyphen",
    };

    /// <summary>
    /// Profiles limits this entry to the ozon code. The value is the model flag unchanged.
    /// </summary>
    public static readonly UsageSetting QrEnabled = new()
    {
        Name = "qr.enabled",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Bool,
        Paths = ["printFilterSettings.printOzonQr"],
        Get = s => s.Settings.PrintFilterSettings.PrintOzonQr,
        Default = true,
        Profiles = "ozon",
        Caption = "QR-код для выдачи",
        Group = GroupLabel,
        DiagName = "filter_print_ozon_qr",
    };

    /// <summary>
    /// HotKeyText returns an empty string when the hotkey settings or the hotkey itself is null, or
    /// when its key code is 0. An unassigned key therefore shows as empty text, not as the F9
    /// default. The trailing .* lets this one path cover every leaf under the hotkey object.
    /// </summary>
    public static readonly UsageSetting HotkeyStartStop = new()
    {
        Name = "hotkeys.startStop",
        Kind = UsageKind.Ui,
        Type = UsageValueType.HotKey,
        Paths = ["hotKeySettings.startStopCapture.*"],
        Get = s => HotKeyText(s.Settings.HotKeySettings?.StartStopCapture),
        Default = "F9",
        Caption = "Горячая клавиша «Запуск / Остановка»",
        Group = GroupHotkeys,
        DiagName = "hotkey_start_stop",
    };

    /// <summary>
    /// Same conversion as HotkeyStartStop, applied to the reprint hotkey, with default F10.
    /// </summary>
    public static readonly UsageSetting HotkeyReprint = new()
    {
        Name = "hotkeys.reprint",
        Kind = UsageKind.Ui,
        Type = UsageValueType.HotKey,
        Paths = ["hotKeySettings.reprintLastNumber.*"],
        Get = s => HotKeyText(s.Settings.HotKeySettings?.ReprintLastNumber),
        Default = "F10",
        Caption = "Горячая клавиша «Повтор печати»",
        Group = GroupHotkeys,
        DiagName = "hotkey_reprint",
    };

    public static readonly UsageSetting CaptureArea = new()
    {
        Name = "capture.area",
        Kind = UsageKind.Ui,
        Type = UsageValueType.Bool,
        Paths = ["captureSettings.captureArea"],
        Get = s =>
        {
            // Only the rectangle's size is inspected; its position is never read.
            var area = s.Settings.CaptureSettings.CaptureArea;
            // Both sides must be positive. 200 by 100 gives true, while 0 by 100 or any negative
            // width gives false.
            return area.Width > 0 && area.Height > 0;
        },
        Default = false,
        Profiles = "manual",
        Caption = "Область захвата выбрана",
        Group = GroupCapture,
        Reason = "только факт «задана», координаты не передаются",
    };

    /// <summary>
    /// Shares its path with PrinterName further down. This entry turns the name into a yes/no flag,
    /// and PrinterName carries the text itself.
    /// </summary>
    public static readonly UsageSetting PrinterSelected = new()
    {
        Name = "selected",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Bool,
        // Пустое или состоящее из пробелов имя принтера не считается выбранным.
        Paths = ["printerSettings.printerName"],
        Get = s => !string.IsNullOrWhiteSpace(s.Printer.PrinterName),
        DiagName = "printer",
        Caption = "Принтер выбран",
        Group = GroupPrinter,
        Reason = "false — принтер не выбран, остальные поля printer = null; имя очереди — в printer.name",
    };

    /// <summary>
    /// Сведения о выбранном принтере: драйвер, тип подключения без адреса,
    /// признак виртуального принтера, ответ на проверку «Быстрой печати».
    /// </summary>
    public static readonly UsageSetting PrinterDriver = new()
    {
        Name = "driver",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Text,
        // null — опроса ещё не было в этом запуске.
        Get = s => s.Env.PrinterInfoKnown ? s.Env.PrinterDriver : null,
        Caption = "Драйвер принтера",
        Group = GroupPrinter,
    };

    /// <summary>
    /// Null while printer info is not known. Once it is known, PortClass reduces the raw port to a
    /// class drawn from PortClasses, which also serves as Values.
    /// </summary>
    public static readonly UsageSetting PrinterPort = new()
    {
        Name = "port",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Enum,
        // Адрес порта (IP/путь/имя) сюда не идёт — только его класс.
        Get = s => s.Env.PrinterInfoKnown
            ? UsagePrinterFacts.PortClass(s.Env.PrinterPort) : null,
        Values = UsagePrinterFacts.PortClasses,
        Caption = "Тип подключения принтера (без адреса)",
        Group = GroupPrinter,
    };

    /// <summary>
    /// Null until printer info is known, then the result of IsVirtual over both the driver and the
    /// port.
    /// </summary>
    public static readonly UsageSetting PrinterVirtual = new()
    {
        Name = "virtual",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Bool,
        // Признак по драйверу или порту: PDF, XPS, OneNote, факс.
        Get = s => s.Env.PrinterInfoKnown
            ? UsagePrinterFacts.IsVirtual(s.Env.PrinterDriver, s.Env.PrinterPort) : null,
        Caption = "Виртуальный принтер (PDF, XPS, OneNote, факс)",
        Group = GroupPrinter,
    };

    /// <summary>
    /// A null probe result from the environment becomes unknown, so this getter never yields null.
    /// </summary>
    public static readonly UsageSetting PrinterFastProbe = new()
    {
        Name = "fastProbe",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Enum,
        // ok — принтер ответил, no — сбой, unknown — не проверен.
        Get = s => s.Env.FastProbe ?? "unknown",
        Values = ["ok", "no", "unknown"],
        InHash = false,
        Caption = "Ответ принтера на проверку «Быстрой печати»",
        Group = GroupPrinter,
    };

    /// <summary>
    /// Как ушла последняя этикетка.
    /// «fallback» — выбрана быстрая печать, но этикетка ушла через Windows.
    /// </summary>
    public static readonly UsageSetting PrinterLastChannel = new()
    {
        Name = "lastChannel",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Enum,
        Get = s => s.Env.LastChannel,
        Values = ["tspl", "gdi", "fallback"],
        InHash = false,
        Caption = "Как ушла последняя этикетка",
        Group = GroupPrinter,
    };

    /// <summary>
    /// Имя очереди принтера в Windows — настройка, задаёт пользователь сам.
    /// Чувствительное. То же поле, что printerSettings.printerName.
    /// </summary>
    public static readonly UsageSetting PrinterName = new()
    {
        Name = "name",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Open,
        Paths = ["printerSettings.printerName"],
        Get = s => s.Printer.PrinterName,
        Sensitive = true,
        MaxLength = MaxPrinterTextLength,
        DropOrder = 6,
        Caption = "Имя принтера (очереди) в Windows, как есть",
        Group = GroupPrinter,
        Reason = SensitiveReason + "; имя задаёт пользователь",
    };

    /// <summary>
    /// Порт принтера в Windows как есть (USB001, COM3:, IP_192.168.1.50,
    /// WSD-…, \\сервер\принтер) — адрес устройства. Чувствительное;
    /// класс порта без адреса — в PrinterPort выше.
    /// </summary>
    public static readonly UsageSetting PrinterPortName = new()
    {
        Name = "portName",
        Kind = UsageKind.Printer,
        Type = UsageValueType.Open,
        Get = s => s.Env.PrinterInfoKnown ? s.Env.PrinterPort : null,
        Sensitive = true,
        MaxLength = MaxPrinterTextLength,
        DropOrder = 5,
        Caption = "Порт принтера в Windows, как есть " +
                  "(USB001, COM3:, IP_192.168.1.50, WSD-…, \\\\сервер\\принтер)",
        Group = GroupPrinter,
        Reason = SensitiveReason + "; null — порт ещё не прочитан " +
                 "(первая проверка после запуска)",
    };

    /// <summary>
    /// Factory for the five counter entries. All of them are Print-kind integers in the stats
    /// group, with InHash off and the same Reason; only the name, getter and caption differ.
    /// </summary>
    private static UsageSetting PrintCount(string name, Func<UsageSource, object?> get, string caption) => new()
    {
        Name = name,
        Kind = UsageKind.Print,
        Type = UsageValueType.Int,
        Get = get,
        InHash = false,
        Caption = caption,
        Group = GroupPrintStats,
        Reason = "с запуска программы; пробная печать мастера и окна считается, пропущенные задания и проверка «Быстрой печати» — нет",
    };

    /// <summary>
    /// Total count. The three entries after it are captioned as parts of this total, and failures
    /// are counted separately.
    /// </summary>
    public static readonly UsageSetting PrintPrinted = PrintCount("printed", s => s.Env.Print.Printed,
        "Напечатано этикеток (заданий) с запуска программы — всего");

    public static readonly UsageSetting PrintTspl = PrintCount("tspl", s => s.Env.Print.Tspl,
        "…из них «Быстрой печатью»");

    public static readonly UsageSetting PrintGdi = PrintCount("gdi", s => s.Env.Print.Gdi,
        "…из них «Обычной печатью» (через Windows)");

    public static readonly UsageSetting PrintFallback = PrintCount("fallback", s => s.Env.Print.Fallback,
        "…из них выбрана «Быстрая», но ушла через Windows");

    public static readonly UsageSetting PrintFailed = PrintCount("failed", s => s.Env.Print.Failed,
        "Сбоев печати с запуска программы");

    /// <summary>
    /// Open entry with two getters: Get yields LastError and GetRaw yields RawError. Validate
    /// allows GetRaw, Collapse and KeepTail only on Open entries. DropOrder 1 puts it first in
    /// SizeDropOrder.
    /// </summary>
    public static readonly UsageSetting PrintLastError = new()
    {
        Name = "lastError",
        Kind = UsageKind.Print,
        Type = UsageValueType.Open,
        Get = s => s.Env.Print.LastError,
        GetRaw = s => s.Env.Print.RawError,
        InHash = false,
        Sensitive = true,
        MaxLength = 200,
        Collapse = true,
        DropOrder = 1,
        Caption = "Текст последней ошибки печати " +
                  "(номер с этикетки, штрихкоды и коды вырезаны — «#»)",
        Group = GroupPrintStats,
        Reason = SensitiveReason + "; null — сбоев с запуска не было",
    };

    /// <summary>
    /// Time-typed companion to lastError, read from the UTC field. Like lastError, it is null when
    /// no failure has been recorded.
    /// </summary>
    public static readonly UsageSetting PrintLastErrorAt = new()
    {
        Name = "lastErrorAt",
        Kind = UsageKind.Print,
        Type = UsageValueType.Time,
        Get = s => s.Env.Print.LastErrorAtUtc,
        InHash = false,
        Caption = "Когда была последняя ошибка печати (UTC)",
        Group = GroupPrintStats,
        Reason = "null — сбоев с запуска не было",
    };

    /// <summary>
    /// Environment value with no settings path, so the coverage check in Validate does not involve
    /// it.
    /// </summary>
    public static readonly UsageSetting EnvTheme = new()
    {
        Name = "ui.theme",
        Kind = UsageKind.Env,
        Type = UsageValueType.Enum,
        Get = s => s.Env.Theme,
        Values = ["light", "dark"],
        Caption = "Тема окна (повторяет тему Windows)",
        Reason = "переключателя в программе нет",
    };

    public static readonly UsageSetting EnvLang = new()
    {
        Name = "ui.lang",
        Kind = UsageKind.Env,
        Type = UsageValueType.Enum,
        Get = s => s.Env.Lang,
        Values = ["ru", "en"],
        Caption = "Язык окна",
    };

    public static readonly UsageSetting EnvArch = new()
    {
        Name = "arch",
        Kind = UsageKind.Env,
        Type = UsageValueType.Enum,
        Get = s => s.Env.Arch,
        Values = ["x64", "x86", "arm64", "other"],
        Caption = "Сборка программы",
    };

    public static readonly UsageSetting EnvAutostart = new()
    {
        Name = "autostart",
        Kind = UsageKind.Env,
        Type = UsageValueType.Bool,
        Get = s => s.Env.Autostart,
        Caption = "Запуск вместе с Windows",
    };

    public static readonly UsageSetting EnvDiag = new()
    {
        Name = "diag",
        Kind = UsageKind.Env,
        Type = UsageValueType.Bool,
        Get = s => s.Env.Diag,
        Caption = "Режим диагностики (тестовый ПК)",
    };

    /// <summary>
    /// Scale as an integer percentage, taken from the environment.
    /// </summary>
    public static readonly UsageSetting EnvDpi = new()
    {
        Name = "dpi",
        Kind = UsageKind.Env,
        Type = UsageValueType.Int,
        Get = s => s.Env.Dpi,
        Caption = "Масштаб экрана, %",
    };

    public static readonly UsageSetting EnvMonitors = new()
    {
        Name = "monitors",
        Kind = UsageKind.Env,
        Type = UsageValueType.Int,
        Get = s => s.Env.Monitors,
        Caption = "Число мониторов",
    };

    /// <summary>
    /// One of the two Env entries that is backed by a settings.json path. Its path therefore counts
    /// toward both coverage passes in Validate.
    /// </summary>
    public static readonly UsageSetting EnvOnboarded = new()
    {
        Name = "onboarded",
        Kind = UsageKind.Env,
        Type = UsageValueType.Bool,
        Paths = ["onboardingCompleted"],
        Get = s => s.Settings.OnboardingCompleted,
        Caption = "Мастер первого запуска пройден",
    };

    /// <summary>
    /// Launch counter read from settings, with InHash off, like the print counters.
    /// </summary>
    public static readonly UsageSetting EnvLaunches = new()
    {
        Name = "launches",
        Kind = UsageKind.Env,
        Type = UsageValueType.Int,
        Paths = ["launchCount"],
        Get = s => s.Settings.LaunchCount,
        InHash = false,
        Caption = "Сколько раз запускали программу",
    };

    /// <summary>
    /// Null unless the selected profile is the one ProfileCode maps to wb, whatever the environment
    /// reports.
    /// </summary>
    public static readonly UsageSetting EnvWbPointVersion = new()
    {
        Name = "wbPointVer",
        Kind = UsageKind.Env,
        Type = UsageValueType.Text,
        Get = s => s.Settings.SelectedProfile == ProfileType.Wildberries
            ? s.Env.WbPointVer : null,
        IsVersion = true,
        Caption = "Версия WB Point (только профиль WB)",
    };

    public static readonly UsageSetting EnvExtYandex = new()
    {
        Name = "extYandex",
        Kind = UsageKind.Env,
        Type = UsageValueType.Bool,
        Get = s => s.Env.ExtYandex,
        InHash = false,
        Caption = "В расширении разрешён доступ к Яндекс Маркету",
        Reason = "null — расширение сейчас не на связи",
    };

    /// <summary>
    /// Open path entry with KeepTail set, like the other two path entries. DropOrder 3 places it
    /// between wbDbSet (2) and wbDb (4) in SizeDropOrder.
    /// </summary>
    public static readonly UsageSetting PathApp = new()
    {
        Name = "app",
        Kind = UsageKind.Paths,
        Type = UsageValueType.Open,
        Get = s => s.Env.AppFolder,
        Sensitive = true,
        MaxLength = MaxPathLength,
        KeepTail = true,
        DropOrder = 3,
        Caption = "Папка программы (где numberries.exe)",
        Group = GroupPaths,
        Reason = SensitiveReason + "; может содержать имя пользователя Windows",
    };

    /// <summary>
    /// Yields the path only when the wb profile is selected and the lookup is no longer pending;
    /// otherwise it yields null. WbDbSetPath applies the same two gates first.
    /// </summary>
    public static readonly UsageSetting PathWbDb = new()
    {
        Name = "wbDb",
        Kind = UsageKind.Paths,
        Type = UsageValueType.Open,
        Get = s => s.Settings.SelectedProfile == ProfileType.Wildberries
            && !s.Env.WbDbPending
                ? s.Env.WbDbPath : null,
        InHash = false,
        Sensitive = true,
        MaxLength = MaxPathLength,
        KeepTail = true,
        DropOrder = 4,
        Caption = "База WB Point, которую читает программа " +
                  "(свой путь или найденная сама; только профиль WB)",
        Group = GroupPaths,
        Reason = SensitiveReason + "; содержит имя пользователя Windows; " +
                 "null — не профиль WB, база не найдена или ещё не известна " +
                 "(первая проверка после запуска, пока мониторинг WB не запущен " +
                 "и поиск базы не закончен)",
    };

    /// <summary>
    /// Свой путь к базе WB Point из настроек — только когда путь задан и не
    /// совпал с тем, что в действительности читает программа.
    /// </summary>
    public static readonly UsageSetting PathWbDbSet = new()
    {
        Name = "wbDbSet",
        Kind = UsageKind.Paths,
        Type = UsageValueType.Open,
        Paths = ["wbMonitorSettings.dbPath"],
        Get = s => WbDbSetPath(s),
        Sensitive = true,
        MaxLength = MaxPathLength,
        KeepTail = true,
        DropOrder = 2,
        Caption = "Свой путь к базе WB Point из настроек, если программа читает " +
                  "не его (файла нет; только профиль WB)",
        Group = GroupPaths,
        Reason = SensitiveReason + "; null — свой путь не задан, это и есть " +
                 "paths.wbDb или база ещё не известна (paths.wbDb = null в первой " +
                 "проверке после запуска)",
    };

    /// <summary>
    /// Скрытые настройки: в реестре, чтобы их путь в settings.json не числился
    /// непокрытым; у каждой есть значение по умолчанию.
    /// </summary>
    public static readonly UsageSetting HiddenCopies = Hidden(
        "copies", "printerSettings.copies", s => s.Printer.Copies, 1);

    /// <summary>
    /// Hidden entries pass the model value through as Raw, with a fixed Default that Validate
    /// requires to be non-null.
    /// </summary>
    public static readonly UsageSetting HiddenFontBold = Hidden(
        "font.bold", "printerSettings.boldFont", s => s.Printer.BoldFont, true);

    /// <summary>
    /// Sizes of 12 and below-or-equal-to-zero both collapse to 0, the Default. For example, 14
    /// gives 14, while 12 or -1 gives 0.
    /// </summary>
    public static readonly UsageSetting HiddenFontSize = Hidden(
        "font.size", "printerSettings.fontSize",
        s => s.Printer.FontSize <= 0 || s.Printer.FontSize == 12
            ? 0 : s.Printer.FontSize,
        0);

    public static readonly UsageSetting HiddenUseOcr = Hidden(
        "capture.useOcr", "captureSettings.useOcr", s => s.Settings.CaptureSettings.UseOcr, true);

    /// <summary>
    /// Скрытые настройки захвата: время между съёмками и пороги цикла печати.
    /// </summary>
    public static readonly UsageSetting HiddenCaptureInterval = Hidden(
        "capture.intervalMs", "captureSettings.captureIntervalMs",
        s => s.Settings.CaptureSettings.CaptureIntervalMs,
        Constants.Capture.DefaultIntervalMilliseconds);

    public static readonly UsageSetting HiddenMinDisappearance = Hidden(
        "capture.minDisappearanceFrames", "captureSettings.minDisappearanceFrames",
        s => s.Settings.CaptureSettings.MinDisappearanceFrames, 1);

    /// <summary>
    /// The d suffix boxes the default as a double. Percentage thresholds here use double, while
    /// frame counts and millisecond values use int.
    /// </summary>
    public static readonly UsageSetting HiddenChangeThreshold = Hidden(
        "capture.changeThreshold", "captureSettings.changeThresholdPercent",
        s => s.Settings.CaptureSettings.ChangeThresholdPercent,
        10d);

    public static readonly UsageSetting HiddenStopThreshold = Hidden(
        "capture.stopThreshold", "captureSettings.stopThresholdPercent",
        s => s.Settings.CaptureSettings.StopThresholdPercent,
        85d);

    public static readonly UsageSetting HiddenFramesAboveStop = Hidden(
        "capture.framesAboveStop", "captureSettings.framesAboveStopThresholdBeforePause",
        s => s.Settings.CaptureSettings.FramesAboveStopThresholdBeforePause,
        8);

    public static readonly UsageSetting HiddenFramesBelowResume = Hidden(
        "capture.framesBelowResume", "captureSettings.framesBelowResumeThreshold",
        s => s.Settings.CaptureSettings.FramesBelowResumeThreshold,
        3);

    public static readonly UsageSetting HiddenMinDupChange = Hidden(
        "capture.minDupChange", "captureSettings.minDuplicateChangePercent",
        s => s.Settings.CaptureSettings.MinDuplicateChangePercent,
        4d);

    /// <summary>
    /// Default taken from a TimeSpan constant; the int cast drops any fractional milliseconds.
    /// </summary>
    public static readonly UsageSetting HiddenMinDupInterval = Hidden(
        "capture.minDupIntervalMs", "captureSettings.minDuplicateIntervalMs",
        s => s.Settings.CaptureSettings.MinDuplicateIntervalMs,
        (int)Constants.Delays.MinDuplicateInterval.TotalMilliseconds);

    public static readonly UsageSetting HiddenPostPrintIgnore = Hidden(
        "capture.postPrintIgnoreMs", "captureSettings.postPrintIgnoreMs",
        s => s.Settings.CaptureSettings.PostPrintIgnoreMs,
        (int)Constants.Delays.PostPrintIgnore.TotalMilliseconds);

    /// <summary>
    /// Polling and scan defaults for the monitor settings, given as plain integers.
    /// </summary>
    public static readonly UsageSetting HiddenWbPoll = Hidden(
        "wb.pollIntervalMs", "wbMonitorSettings.pollIntervalMs",
        s => s.Settings.WbMonitorSettings.PollIntervalMs, 100);

    public static readonly UsageSetting HiddenWbScanWait = Hidden(
        "wb.scanWaitMs", "wbMonitorSettings.scanWaitMs",
        s => s.Settings.WbMonitorSettings.ScanWaitMs, 3000);

    public static readonly UsageSetting HiddenWbMinScan = Hidden(
        "wb.minScanLength", "wbMonitorSettings.minScanLength",
        s => s.Settings.WbMonitorSettings.MinScanLength, 6);

    /// <summary>
    /// Факт «свой путь к базе WB Point задан» — без самого пути.
    /// </summary>
    public static readonly UsageSetting HiddenWbDbPath = Hidden(
        "wb.dbPath", "wbMonitorSettings.dbPath",
        s => !string.IsNullOrWhiteSpace(s.Settings.WbMonitorSettings.DbPath), false);

    /// <summary>
    /// Returns the configured database path only when it differs from the path actually in use. It
    /// yields null when the profile is not wb, the lookup is pending, the setting is blank, or the
    /// two paths match.
    /// </summary>
    private static string? WbDbSetPath(UsageSource s)
    {
        // Как и у paths.wbDb: только профиль WB и только когда база уже известна.
        if (s.Settings.SelectedProfile != ProfileType.Wildberries || s.Env.WbDbPending) return null;
        // A null setting becomes an empty string and whitespace is trimmed, so an unset or blank
        // path returns null on the next line.
        var setPath = s.Settings.WbMonitorSettings.DbPath?.Trim() ?? string.Empty;
        if (setPath.Length == 0) return null;
        // Both sides are trimmed and compared without regard to case. A match returns null, and a
        // mismatch returns the stored path untrimmed. Example: a stored " D:\db " against a
        // reported "d:\DB" gives null.
        return string.Equals(setPath, s.Env.WbDbPath?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : s.Settings.WbMonitorSettings.DbPath;
    }

    /// <summary>
    /// Factory for Hidden entries. Each one has exactly one path and a Default, with no Caption or
    /// Group, and is typed Raw.
    /// </summary>
    private static UsageSetting Hidden(string name, string path, Func<UsageSource, object?> get, object defaultValue) => new()
    {
        Name = name,
        Kind = UsageKind.Hidden,
        Type = UsageValueType.Raw,
        Paths = [path],
        Get = get,
        Default = defaultValue,
    };

    /// <summary>
    /// В реестре, но в снимок не входит — с причиной; иначе забыть ключ === протечка.
    /// </summary>
    private static UsageSetting Excluded(string path, string reason) => new()
    {
        Name = path,
        Kind = UsageKind.Excluded,
        Paths = [path],
        Reason = reason,
    };

    /// <summary>
    /// The codes here are the only keys Validate accepts in DefaultByProfile. The order is fixed,
    /// and none is absent.
    /// </summary>
    public static IReadOnlyList<(string Code, ProfileType Profile)> ProfileOrder { get; } =
    [
        ("manual", ProfileType.Manual),
        ("wb", ProfileType.Wildberries),
        ("ozon", ProfileType.Ozon),
        ("yandex", ProfileType.YandexMarket),
    ];

    /// <summary>
    /// Any profile value other than the four listed falls through to none.
    /// </summary>
    public static string ProfileCode(ProfileType profile) => profile switch
    {
        ProfileType.Wildberries => "wb",
        ProfileType.Ozon => "ozon",
        ProfileType.YandexMarket => "yandex",
        ProfileType.Manual => "manual",
        _ => "none",
    };

    /// <summary>
    /// Static initializers run in textual order. This list must therefore stay below every field it
    /// names, or that field would still be null here. It must also stay above SizeDropOrder, whose
    /// initializer reads it. Excluded entries exist only in this list, so they have no fields.
    /// </summary>
    public static IReadOnlyList<UsageSetting> All { get; } =
    [
        Profile, AutoPrint, ExtVersion, ExtBrowser,
        PrintMode, LabelSize, LabelWidth, LabelHeight,
        LabelOrientation, LabelRotate180, LabelDate,
        PrintTone, PrintDensity,
        FilterFrom, FilterTo, FilterBeforeDash, QrEnabled,
        HotkeyStartStop, HotkeyReprint,
        CaptureArea,
        PrinterSelected, PrinterDriver, PrinterPort, PrinterVirtual, PrinterFastProbe,
        PrinterLastChannel,
        PrinterName, PrinterPortName,
        PrintPrinted, PrintTspl, PrintGdi, PrintFallback, PrintFailed,
        PrintLastError, PrintLastErrorAt,
        EnvTheme, EnvLang, EnvArch, EnvAutostart, EnvDiag, EnvDpi, EnvMonitors,
        EnvOnboarded, EnvLaunches, EnvWbPointVersion, EnvExtYandex,
        PathApp, PathWbDb, PathWbDbSet,
        HiddenCopies, HiddenFontBold, HiddenFontSize, HiddenUseOcr,
        HiddenCaptureInterval, HiddenMinDisappearance, HiddenChangeThreshold,
        HiddenStopThreshold, HiddenFramesAboveStop, HiddenFramesBelowResume,
        HiddenMinDupChange, HiddenMinDupInterval, HiddenPostPrintIgnore,
        HiddenWbPoll, HiddenWbScanWait, HiddenWbMinScan, HiddenWbDbPath,
        Excluded("lastUsed", "служебное: время последнего запуска"),
        Excluded("autoStartCapture", "служебное: захват шёл при выходе"),
        // Селектор языка скрыт; язык окна снимается как env.ui.lang.
        Excluded("preferredLanguage", "селектор языка скрыт; вместо поля — env.ui.lang"),
        Excluded("windowBounds.*", "положение окна"),
        Excluded("printerSettings.selectedSizePreset", "устаревшая локализованная строка (вместо неё label.size)"),
        Excluded("printerSettings.printTransportMode", "принудительно Gdi"),
        Excluded("printerSettings.defaultTestNumber", "служебное"),
        Excluded("printerSettings.maxHistoryItems", "служебное"),
        Excluded("printerSettings.printHistory", "номера ячеек и время печати"),
        Excluded("captureSettings.stabilityFramesCount", "не используется"),
        Excluded("wbMonitorSettings.autoStart", "не используется с 1.4.0"),
        Excluded("ozonMonitorSettings.autoStart", "не используется с 1.4.0"),
        Excluded("yandexMonitorSettings.autoStart", "не используется с 1.4.0"),
        Excluded("lastShownVersion", "служебное"),
        Excluded("usageTouched", "идёт как usage.touched (только известные ключи)"),
        Excluded("usageTouchedSince", "служебное: с какой версии ведётся touched"),
    ];

    /// <summary>
    /// Collects one message per broken rule and returns them all without throwing; an empty list
    /// means no rule fired. Registry rules come first, then the reflection check that every
    /// descriptor field is in All, and then path coverage in both directions against the model.
    /// </summary>
    public static IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        // With ordinal comparison, Ids differing only in case count as different. Add returns
        // false on each repeat, so a key present three times gives two messages.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in All)
        {
            if (!seen.Add(e.Id)) problems.Add($"реестр: ключ {e.Id} повторяется");
            // Every entry except Excluded needs at least one getter, either Get or GetForProfile.
            if (e.Kind != UsageKind.Excluded && e.Get is null && e.GetForProfile is null)
                problems.Add($"реестр: у {e.Id} нет Get");
            if (e.Kind == UsageKind.PerProfile && e.GetForProfile is null)
                problems.Add($"реестр: у {e.Id} (PerProfile) нет GetForProfile");
            // Kinds backed by settings.json must name at least one path. Other kinds, such as Env
            // or Print, may have none.
            if (e.Kind is UsageKind.Ui or UsageKind.PerProfile or UsageKind.Hidden
                && e.Paths.Count == 0)
                problems.Add($"реестр: у {e.Id} нет пути в settings.json");
            if (e.Type == UsageValueType.Enum && (e.Values is null || e.Values.Count == 0))
                problems.Add($"реестр: у {e.Id} (Enum) нет Values");
            // Touchable entries need a Default, a Caption and a Group.
            if (e.Touchable && (e.Default is null || e.Caption is null || e.Group is null))
                problems.Add($"реестр: у {e.Id} нет Default/Caption/Group");
            if (e.Kind == UsageKind.Hidden && e.Default is null)
                problems.Add($"реестр: у {e.Id} нет Default");
            if (e.Kind == UsageKind.Excluded && string.IsNullOrWhiteSpace(e.Reason))
                problems.Add($"реестр: у {e.Id} (Excluded) нет причины");
            if (e.TouchWith is not null && FindTouchable(e.TouchWith) is null)
                problems.Add($"реестр: TouchWith {e.TouchWith} у {e.Id} — нет такого ключа settings");
            // Applies only to string defaults, so a non-string default on an Enum entry is not
            // checked against Values.
            if (e.Type == UsageValueType.Enum
                && e.Default is string defaultText
                && e.Values is not null
                && !e.Values.Contains(defaultText))
                problems.Add($"реестр: умолчание {e.Id} = {defaultText} не из Values");
            if (e.DefaultByProfile is not null
                && e.DefaultByProfile.Keys.Any(k => !ProfileOrder.Any(p => string.Equals(p.Code, k, StringComparison.Ordinal))))
                problems.Add($"реестр: DefaultByProfile {e.Id} — неизвестный код профиля");
            // Open entries must have MaxLength of at least 2, must be Sensitive, and must have a
            // positive DropOrder. The next check forbids all of these settings on every other
            // type.
            if (e.Type == UsageValueType.Open && (e.MaxLength < 2 || !e.Sensitive || e.DropOrder <= 0))
                problems.Add($"реестр: у {e.Id} (Open) нет MaxLength/Sensitive/DropOrder");
            if (e.Type != UsageValueType.Open
                && (e.Sensitive || e.DropOrder != 0 || e.MaxLength != 0 || e.Collapse
                    || e.KeepTail || e.GetRaw is not null))
                problems.Add($"реестр: Sensitive/DropOrder/MaxLength/Collapse/KeepTail/GetRaw у {e.Id} — только для Open");
            // Print and Paths entries need a Caption even when they are not touchable.
            if (e.Kind is UsageKind.Print or UsageKind.Paths && e.Caption is null)
                problems.Add($"реестр: у {e.Id} нет Caption");
        }
        // Every DropOrder greater than 0 must be distinct. Comparing the count of distinct values
        // against the list size catches any repeat.
        if (SizeDropOrder.Select(e => e.DropOrder).Distinct().Count() != SizeDropOrder.Count)
            problems.Add("реестр: DropOrder повторяется");
        // Поля реестра, не включённые в All, не попадут в снимок:
        // проверки выше идут только по All.
        foreach (var field in typeof(UsageRegistry).GetFields(
            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
        {
            // Also skips the string constants and the list-typed backing fields of the properties,
            // keeping only descriptor fields.
            if (field.FieldType != typeof(UsageSetting)) continue;
            // Catches a descriptor declared as a field but left out of All. Entries built inline
            // in All, such as Excluded ones, never reach this path.
            if (field.GetValue(null) is UsageSetting entry && !All.Contains(entry))
                problems.Add($"реестр: поле {field.Name} не включено в UsageRegistry.All");
        }

        // The model leaves are computed once and reused by both coverage passes below.
        var leaves = ModelPaths();
        foreach (var leaf in leaves)
        {
            // Every model leaf must be covered by some registry path. Excluded paths count, so
            // leaving a leaf out on purpose still needs an Excluded entry.
            if (!All.Any(e => e.Paths.Any(p => Covers(p, leaf))))
                problems.Add($"settings.json: {leaf} — не в UsageRegistry (добавьте как Ui/Hidden/Excluded)");
        }
        foreach (var e in All)
        foreach (var path in e.Paths)
        {
            // The reverse pass: every registry path must match at least one leaf, so a renamed or
            // removed model property shows up here.
            if (!leaves.Any(leaf => Covers(path, leaf)))
                problems.Add($"реестр: путь {path} ({e.Id}) — нет в модели settings.json");
        }
        return problems;
    }

    /// <summary>
    /// A path ending in .* keeps its trailing dot and matches by prefix; any other path must match
    /// exactly. Example: hotKeySettings.startStopCapture.* covers every leaf starting with
    /// hotKeySettings.startStopCapture., but not a sibling such as
    /// hotKeySettings.startStopCaptureOld.
    /// </summary>
    private static bool Covers(string registryPath, string leaf) =>
        registryPath.EndsWith(".*", StringComparison.Ordinal)
            ? leaf.StartsWith(registryPath[..^1], StringComparison.Ordinal)
            : string.Equals(registryPath, leaf, StringComparison.Ordinal);

    /// <summary>Листья модели так, как их видит JsonSerializer: рекурсивный обход свойств.</summary>
    public static IReadOnlyList<string> ModelPaths()
    {
        var leaves = new List<string>();
        // The walk starts at AppSettings with an empty prefix and depth 0, so top-level leaves
        // carry no leading dot.
        Walk(typeof(AppSettings), string.Empty, leaves, 0);
        return leaves;
    }

    /// <summary>
    /// Adds a dotted path for each readable, non-indexed public instance property, recursing into
    /// nested model classes. A nested class property named PrinterSettings becomes the prefix
    /// printerSettings., and a string inside it becomes a leaf such as printerSettings.printerName.
    /// </summary>
    private static void Walk(Type type, string prefix, List<string> leaves, int depth)
    {
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
            // Only Always is skipped. Properties ignored under other conditions, such as when
            // null, still appear as leaves.
            if (prop.GetCustomAttribute<JsonIgnoreAttribute>() is { Condition: JsonIgnoreCondition.Always }) continue;

            // An explicit JSON name wins; otherwise the camel-case policy converts the property
            // name.
            var name = prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                       ?? JsonNamingPolicy.CamelCase.ConvertName(prop.Name);
            var path = prefix + name;

            // Nullable value types are unwrapped. For reference types GetUnderlyingType returns
            // null, and the declared type is kept.
            var nested = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Recursion happens only into classes in the AppSettings namespace, and only below
            // depth 6. Structs, strings, collections and classes from other namespaces become
            // single leaves, as does a model class reached at depth 6.
            if (depth < 6 && nested.IsClass && nested != typeof(string)
                && string.Equals(nested.Namespace, typeof(AppSettings).Namespace, StringComparison.Ordinal))
            {
                Walk(nested, path + ".", leaves, depth + 1);
            }
            else
            {
                leaves.Add(path);
            }
        }
    }

    /// <summary>
    /// Only FastTspl maps to fast. Every other mode, including any added later, maps to windows.
    /// </summary>
    public static string PrintModeCode(PrintSpeedMode mode) => mode switch
    {
        PrintSpeedMode.FastTspl => "fast",
        _ => "windows",
    };

    /// <summary>То, что увидит человек: «Ctrl+F9», не набор кодовых полей.</summary>
    public static string HotKeyText(HotKeyInfo? info) =>
        info is { KeyCode: not 0 } ? info.ToString() : string.Empty;

    /// <summary>
    /// Names alone can repeat across kinds, so the kind is part of the lookup. Returns null when no
    /// entry matches, and the first match in All order when several do.
    /// </summary>
    public static UsageSetting? Find(UsageKind kind, string name) =>
        All.FirstOrDefault(e => e.Kind == kind && string.Equals(e.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Searches only touchable entries by name. Validate uses it to resolve TouchWith targets such
    /// as print.tone and print.density.
    /// </summary>
    public static UsageSetting? FindTouchable(string name) =>
        All.FirstOrDefault(e => e.Touchable && string.Equals(e.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Явный порядок отбрасывания открытых значений: только для Open, по DropOrder.
    /// </summary>
    public static IReadOnlyList<UsageSetting> SizeDropOrder { get; } = All
        .Where(e => e.DropOrder > 0)
        .OrderBy(e => e.DropOrder)
        .ToArray();
}
