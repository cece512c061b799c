/*
 * Keeps one static table of UsageSetting entries that decides, for every key of the settings model
 * and every environment fact, whether it goes into anonymous usage statistics and how. A reported
 * entry pairs a getter over a UsageSource with a value type and display data. An excluded entry
 * carries only its path and a written reason. Each public static field is one entry, All lists
 * them, and SizeDropOrder, Find and FindTouchable are derived from All. Validate checks the
 * entries against each other, checks that every UsageSetting field is listed in All, and walks the
 * AppSettings type by reflection through ModelPaths and Walk to match settings.json leaves against
 * registry paths in both directions. All and SizeDropOrder are declared after every field they
 * read, because static initialisers run in declaration order.
 */
namespace pridevio.Services.Usage
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using pridevio.Helpers;
    using pridevio.Models;

    /// <summary>
    /// Полный реестр настроек для анонимной статистики: каждый ключ либо
    /// «ходит», либо имеет письменную причину «не ходит». Сверяется со
    /// settings.json в <see cref="Validate"/>.
    /// </summary>
    public static class UsageRegistry
    {
        /// <summary>Схема <c>usage.v</c> и самих ключей — менять с решением владельца.</summary>
        public const int Schema = 2;

        /// <summary>
        /// Group captions under which reported settings are shown. Validate requires a Group on
        /// every entry whose Touchable flag is set.
        /// </summary>
        private const string GroupHeader = "Шапка окна";
        private const string GroupPrinter = "Принтер";
        private const string GroupLabel = "Настройки этикетки";
        private const string GroupHotkeys = "Горячие клавиши";
        private const string GroupCapture = "Область захвата";
        /// <summary>
        /// Shared by every counter built by PrintCount and by the error and timing entries of kind
        /// Print.
        /// </summary>
        private const string GroupPrintStats = "Печать с запуска программы";
        /// <summary>
        /// Used only by the three Paths-kind entries app, wbDb and wbDbSet.
        /// </summary>
        private const string GroupPaths = "Папки";

        /// <summary>Предел длины имени и порта принтера.</summary>
        public const int MaxPrinterTextLength = 256;

        /// <summary>Полный путь Windows — предел одного пути.</summary>
        public const int MaxPathLength = 260;

        /// <summary>
        /// Prefix of the Reason of every Sensitive entry. Because it is a const string, the
        /// interpolated Reason values in the field initialisers below can splice it in.
        /// </summary>
        private const string SensitiveReason = "чувствительное (владелец 04.11): показывать только админам";

        /// <summary>Коды профилей и порядок их перечисления.</summary>
        public static IReadOnlyList<(string Code, ProfileType Profile)> ProfileOrder { get; } =
            new[]
            {
                ("manual", ProfileType.Manual),
                ("wb", ProfileType.Wildberries),
                ("ozon", ProfileType.Ozon),
                ("yandex", ProfileType.YandexMarket),
                ("avito", ProfileType.Avito),
            };

        /// <summary>
        /// Maps a profile to the short code used in reported values and in ProfileOrder. Any value
        /// outside the five named cases, including an undefined enum number, falls to "none", which
        /// is why Profile.Values also lists "none". Example: ProfileType.YandexMarket gives
        /// "yandex", and a cast of an unlisted number gives "none".
        /// </summary>
        public static string ProfileCode(ProfileType profile) =>
            profile switch
            {
                ProfileType.Wildberries => "wb",
                ProfileType.Ozon => "ozon",
                ProfileType.YandexMarket => "yandex",
                ProfileType.Avito => "avito",
                ProfileType.Manual => "manual",
                _ => "none",
            };

        /// <summary>
        /// Top-level report of the selected profile. The getter goes through ProfileCode, so every
        /// value it can produce is one of the six Values. The single path selectedProfile makes
        /// Validate's model walk count that leaf as covered.
        /// </summary>
        public static readonly UsageSetting Profile = new()
        {
            Name = "profile",
            Kind = UsageKind.Top,
            Type = UsageValueType.Enum,
            Paths = new[] { "selectedProfile" },
            Get = s => ProfileCode(s.Settings.SelectedProfile),
            Values = new[] { "wb", "ozon", "yandex", "avito", "manual", "none" },
            Caption = "Профиль",
            Group = GroupHeader,
            Since = "1.4.0",
            Reason = "старое поле usage.profile, в settings не дублируется",
        };

        /// <summary>
        /// Reads PrinterSettings.AutoPrint directly as a Bool. Listing the path is what lets the
        /// completeness check treat printerSettings.autoPrint as covered.
        /// </summary>
        public static readonly UsageSetting AutoPrint = new()
        {
            Name = "autoPrint",
            Kind = UsageKind.Top,
            Type = UsageValueType.Bool,
            Paths = new[] { "printerSettings.autoPrint" },
            Get = s => s.Settings.PrinterSettings.AutoPrint,
            Since = "1.4.0",
            Reason = "старое поле, переключателя нет (всегда true)",
        };

        /// <summary>
        /// Extension version taken from the environment snapshot rather than from settings, so no
        /// settings path is listed. IsVersion marks the text as a version, and InHash is switched
        /// off for it, as it is for the counters and live facts further down.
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

        /// <summary>
        /// Same shape as ExtVersion without IsVersion. The environment value passes through
        /// unchanged, so a null from the snapshot reaches the report as null.
        /// </summary>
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
        /// The only PerProfile entry. It has one path per profile, listed in the same order as
        /// ProfileOrder, and uses GetForProfile with an explicit profile instead of Get, so a value
        /// is produced for each profile rather than only the selected one. Validate insists on
        /// GetForProfile for this kind.
        /// </summary>
        public static readonly UsageSetting PrintMode = new()
        {
            Name = "print.mode",
            Kind = UsageKind.PerProfile,
            Type = UsageValueType.Enum,
            Paths = new[]
            {
                "profilePrintModes.manual",
                "profilePrintModes.wildberries",
                "profilePrintModes.ozon",
                "profilePrintModes.yandexMarket",
                "profilePrintModes.avito",
            },
            GetForProfile = (a, p) => PrintModeCode(a.GetPrintMode(p)),
            Default = "windows",
            Values = new[] { "windows", "fast" },
            Caption = "Скорость печати («Обычная печать» / «Быстрая печать»)",
            Group = GroupPrinter,
            DiagName = "print_mode",
        };

        /// <summary>
        /// Collapses PrintSpeedMode to two codes. Only BitmapTspl ("Быстрая печать") yields "fast";
        /// every other mode reports as "windows". This keeps the result inside PrintMode.Values
        /// whatever mode is stored.
        /// </summary>
        public static string PrintModeCode(PrintSpeedMode mode) =>
            mode == PrintSpeedMode.BitmapTspl ? "fast" : "windows";

        /// <summary>
        /// Reports the preset id only when PrinterSettings.IsKnownSizePresetId accepts it. Any
        /// other id becomes null instead of passing an arbitrary string through an Enum. Validate
        /// confirms that the default "40x30" is one of Values.
        /// </summary>
        public static readonly UsageSetting LabelSize = new()
        {
            Name = "label.size",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Enum,
            Paths = new[] { "printerSettings.sizePresetId" },
            Get = s => PrinterSettings.IsKnownSizePresetId(s.Printer.SizePresetId)
                ? s.Printer.SizePresetId
                : null,
            Default = "40x30",
            Values = new[] { "30x20", "40x30", "40x40", "58x40", "custom" },
            Caption = "Размер этикетки",
            Group = GroupLabel,
            DiagName = "label_preset",
        };

        /// <summary>
        /// Raw width in millimetres from settings. Width and height share DiagName label_custom_mm,
        /// so one diagnostic name stands for both dimensions.
        /// </summary>
        public static readonly UsageSetting LabelWidth = new()
        {
            Name = "label.w",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelWidthMm" },
            Get = s => s.Printer.LabelWidthMm,
            Default = 40,
            Caption = "Ширина этикетки, мм (у «Ручного ввода» — введённая)",
            Group = GroupLabel,
            DiagName = "label_custom_mm",
        };

        /// <summary>
        /// Height counterpart of LabelWidth. The defaults 40 and 30 together match the default
        /// preset 40x30 of LabelSize.
        /// </summary>
        public static readonly UsageSetting LabelHeight = new()
        {
            Name = "label.h",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelHeightMm" },
            Get = s => s.Printer.LabelHeightMm,
            Default = 30,
            Caption = "Высота этикетки, мм (у «Ручного ввода» — введённая)",
            Group = GroupLabel,
            DiagName = "label_custom_mm",
        };

        /// <summary>
        /// Turns the IsLandscape flag into a word pair. The default "portrait" corresponds to
        /// IsLandscape being false.
        /// </summary>
        public static readonly UsageSetting LabelOrientation = new()
        {
            Name = "label.orientation",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Enum,
            Paths = new[] { "printerSettings.isLandscape" },
            Get = s => s.Printer.IsLandscape ? "landscape" : "portrait",
            Default = "portrait",
            Values = new[] { "portrait", "landscape" },
            Caption = "Ориентация («Книжная» / «Альбомная»)",
            Group = GroupLabel,
            DiagName = "landscape",
        };

        /// <summary>
        /// Plain Bool from settings. The shift and scale entries below describe the label frame
        /// without this rotation applied.
        /// </summary>
        public static readonly UsageSetting LabelRotate180 = new()
        {
            Name = "label.rotate180",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Bool,
            Paths = new[] { "printerSettings.rotate180" },
            Get = s => s.Printer.Rotate180,
            Default = false,
            Caption = "Поворот 180°",
            Group = GroupLabel,
            DiagName = "rotate180",
        };

        /// <summary>
        /// Covers two kinds of leaf: the whole labelLayouts branch through the trailing star, and
        /// the flat labelShiftXTenthMm key, so the model walk finds both covered. The value comes
        /// from CurrentLabelFrame, that is the frame for the current size and orientation, in
        /// tenths of a millimetre: 15 means 1.5 mm to the right and -50 is the far left limit.
        /// </summary>
        public static readonly UsageSetting LabelShiftX = new()
        {
            Name = "label.shiftX",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelLayouts.*", "printerSettings.labelShiftXTenthMm" },
            Get = s => s.Printer.CurrentLabelFrame().DxTenthMm,
            Default = 0,
            Caption = "«Положение и размер»: сдвиг всей этикетки по горизонтали, десятые доли мм "
                + "(плюс — вправо, от −50 до +50; для текущего размера и ориентации, без учёта поворота 180°)",
            Group = GroupLabel,
            Since = "1.6.0",
        };

        /// <summary>
        /// Vertical twin of LabelShiftX with the same two path kinds. DyTenthMm is positive
        /// downward, so -20 means 2 mm up.
        /// </summary>
        public static readonly UsageSetting LabelShiftY = new()
        {
            Name = "label.shiftY",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelLayouts.*", "printerSettings.labelShiftYTenthMm" },
            Get = s => s.Printer.CurrentLabelFrame().DyTenthMm,
            Default = 0,
            Caption = "«Положение и размер»: сдвиг всей этикетки по вертикали, десятые доли мм "
                + "(плюс — вниз, от −50 до +50; для текущего размера и ориентации, без учёта поворота 180°)",
            Group = GroupLabel,
            Since = "1.6.0",
        };

        /// <summary>
        /// ScalePercent of the current frame, reported as set. For example, 105 means five percent
        /// larger than unedited and 100 means no change. Only the labelLayouts branch backs it.
        /// </summary>
        public static readonly UsageSetting LabelScale = new()
        {
            Name = "label.scale",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelLayouts.*" },
            Get = s => s.Printer.CurrentLabelFrame().ScalePercent,
            Default = 100,
            Caption = "«Положение и размер»: размер всей этикетки, % "
                + "(от 80 до 110; 100 — как без правок; больше 100 — увеличение до краёв: срезается "
                + "только белое поле, размер каждой этикетки уменьшается, пока номер, дата, надпись "
                + "и QR-код не лягут на бумагу целиком; передаётся заданное значение; для текущего "
                + "размера и ориентации)",
            Group = GroupLabel,
            Since = "1.6.0",
        };

        /// <summary>
        /// Casts the flags returned by CurrentLabelEditMarks to int, so the report is the bit sum
        /// listed in Caption. Example: editing only the number and the QR code gives 1 + 2 = 3, and
        /// if the number-left-of-QR view was edited too the total is 3 + 256 = 259. Because bits
        /// are only ever added, an existing number keeps its meaning in later reports.
        /// </summary>
        public static readonly UsageSetting LabelEdits = new()
        {
            Name = "label.edits",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.labelLayouts.*" },
            Get = s => (int)s.Printer.CurrentLabelEditMarks(),
            Default = 0,
            Caption = "«Положение и размер»: что правили, маска (сумма): "
                + "1 номер, 2 QR-код, 4 дата, 8 надпись, 16 дата сбоку, 32 дата снизу, "
                + "64 в видах с QR, 128 в видах без QR, 256 номер слева от QR, 512 номер над QR, "
                + "1024 есть настройки других размеров или ориентаций, "
                + "2048 рамка всей этикетки (сдвиг или размер) настроена для другого принтера",
            Group = GroupLabel,
            Since = "1.6.0",
            Reason = "только отметки, точные числа правок — в settings.json "
                + "(приходит с диагностикой); для текущего размера и ориентации; биты только "
                + "дописываются: 4096 — запас под «ID клиента», дальше — под будущие элементы; "
                + "в 1.6.0 не больше 4095; правка элемента по умолчанию идёт во все "
                + "виды набора, где он есть, — биты видов (16–512) обычно ставятся вместе",
        };

        /// <summary>
        /// Bool from PrintAcceptanceTime, on by default.
        /// </summary>
        public static readonly UsageSetting LabelDate = new()
        {
            Name = "label.date",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Bool,
            Paths = new[] { "printerSettings.printAcceptanceTime" },
            Get = s => s.Printer.PrintAcceptanceTime,
            Default = true,
            Caption = "Дата и время приёмки",
            Group = GroupLabel,
            DiagName = "print_acceptance_time",
        };

        /// <summary>
        /// Derives a two-way tone from the raw density. The stored value is first snapped by
        /// PrinterSettings.SnapTsplDensity, and only a snapped 4 counts as "light"; every other
        /// result is "normal". TouchWith names print.density, and Validate checks that
        /// FindTouchable can find that name.
        /// </summary>
        public static readonly UsageSetting PrintTone = new()
        {
            Name = "print.tone",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Enum,
            Paths = new[] { "printerSettings.tsplDensity" },
            Get = s => PrinterSettings.SnapTsplDensity(s.Printer.TsplDensity)
                == 4 ? "light" : "normal",
            Default = "normal",
            Values = new[] { "normal", "light" },
            TouchWith = "print.density",
            Caption = "Насыщенность печати («Стандартная» / «Светлее»)",
            Group = GroupLabel,
        };

        /// <summary>
        /// Reads the same settings path as PrintTone but reports the raw number. Candidate is
        /// false, and the two entries point at each other through TouchWith, so the pair describes
        /// one setting.
        /// </summary>
        public static readonly UsageSetting PrintDensity = new()
        {
            Name = "print.density",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printerSettings.tsplDensity" },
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
        /// Lower bound of the number range for printing. Together with FilterTo, the default pair
        /// is 1 to 9999.
        /// </summary>
        public static readonly UsageSetting FilterFrom = new()
        {
            Name = "filter.range.from",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printFilterSettings.minPrintNumber" },
            Get = s => s.Settings.PrintFilterSettings.MinPrintNumber,
            Default = 1,
            Caption = "Диапазон номеров для печати — от",
            Group = GroupLabel,
            DiagName = "filter_min",
        };

        /// <summary>
        /// Upper bound read from the same filter settings object as FilterFrom.
        /// </summary>
        public static readonly UsageSetting FilterTo = new()
        {
            Name = "filter.range.to",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Int,
            Paths = new[] { "printFilterSettings.maxPrintNumber" },
            Get = s => s.Settings.PrintFilterSettings.MaxPrintNumber,
            Default = 9999,
            Caption = "Диапазон номеров для печати — до",
            Group = GroupLabel,
            DiagName = "filter_max",
        };

        /// <summary>
        /// Two settings paths, a general one and an Ozon one, yield one reported value:
        /// IgnoreHyphenFor picks between them by the selected profile. DefaultByProfile replaces
        /// Default for the ozon code, and Validate checks every key of that dictionary against the
        /// ProfileOrder codes. Profiles lists ozon and manual.
        /// </summary>
        public static readonly UsageSetting FilterBeforeDash = new()
        {
            Name = "filter.beforeDash",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Bool,
            Paths = new[]
            {
                "printFilterSettings.ignoreHyphenSuffix",
                "printFilterSettings.ignoreHyphenSuffixOzon",
            },
            Get = s => s.Settings.PrintFilterSettings.IgnoreHyphenFor(s.Settings.SelectedProfile),
            Default = false,
            DefaultByProfile = new Dictionary<string, object?> { ["ozon"] = true },
            Profiles = "ozon,manual",
            Caption = "Печатать только до дефиса",
            Group = GroupLabel,
            DiagName = "filter_ignore_hyphen",
        };

        /// <summary>
        /// Reads PrintOzonQr whatever profile is selected. Profiles names only ozon.
        /// </summary>
        public static readonly UsageSetting QrEnabled = new()
        {
            Name = "qr.enabled",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Bool,
            Paths = new[] { "printFilterSettings.printOzonQr" },
            Get = s => s.Settings.PrintFilterSettings.PrintOzonQr,
            Default = true,
            Profiles = "ozon",
            Caption = "QR-код для выдачи",
            Group = GroupLabel,
            DiagName = "filter_print_ozon_qr",
        };

        /// <summary>
        /// Вторая приёмка на этом ПК: второй пункт выдачи (Авито) для текущего профиля.
        /// </summary>
        public static readonly UsageSetting ExtraSources = new()
        {
            Name = "extraSources",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Enum,
            Paths = new[] { "extraSources.*" },
            Get = s => ExtraSourceRules.UsageCode(s.Settings.ExtraSources, s.Settings.SelectedProfile),
            Default = string.Empty,
            Values = ExtraSourceRules.UsageValues,
            Profiles = "wb,ozon,yandex",
            Caption = "Приёмка Авито — второй пункт выдачи на этом ПК: avito (пусто — выключено)",
            Group = GroupHeader,
            Since = "1.6.0",
            Reason = "значение текущего профиля; вторым пунктом — только Авито, в профилях WB, Ozon и Яндекс "
                + "Маркет (в Авито и «Выбрать область» второго пункта нет); ozon и yandex вторым пунктом из "
                + "прежних настроек отбрасываются при запуске окна (решение владельца 07.12)",
        };

        /// <summary>
        /// HotKeySettings may be null; the null-conditional then passes null into HotKeyText, which
        /// returns an empty string. The default F9 is the text form expected for an untouched key.
        /// </summary>
        public static readonly UsageSetting HotkeyStartStop = new()
        {
            Name = "hotkeys.startStop",
            Kind = UsageKind.Ui,
            Type = UsageValueType.HotKey,
            Paths = new[] { "hotKeySettings.startStopCapture.*" },
            Get = s => HotKeyText(s.Settings.HotKeySettings?.StartStopCapture),
            Default = "F9",
            Caption = "Горячая клавиша «Запуск / Остановка»",
            Group = GroupHotkeys,
            DiagName = "hotkey_start_stop",
        };

        /// <summary>
        /// Same pattern as the start/stop key. The trailing star path covers every leaf under
        /// reprintLastNumber.
        /// </summary>
        public static readonly UsageSetting HotkeyReprint = new()
        {
            Name = "hotkeys.reprint",
            Kind = UsageKind.Ui,
            Type = UsageValueType.HotKey,
            Paths = new[] { "hotKeySettings.reprintLastNumber.*" },
            Get = s => HotKeyText(s.Settings.HotKeySettings?.ReprintLastNumber),
            Default = "F10",
            Caption = "Горячая клавиша «Повтор печати»",
            Group = GroupHotkeys,
            DiagName = "hotkey_reprint",
        };

        /// <summary>
        /// Returns the key's ToString text only when the info exists and has a non-zero KeyCode.
        /// Both a null info and an unassigned key with KeyCode 0 give an empty string, so an unset
        /// key never appears as a formatted zero key.
        /// </summary>
        public static string HotKeyText(HotKeyInfo? info) =>
            info is { KeyCode: not 0 } ? info.ToString() : string.Empty;

        /// <summary>
        /// Reports only whether an area was chosen, never its coordinates. Profiles is limited to
        /// manual.
        /// </summary>
        public static readonly UsageSetting CaptureArea = new()
        {
            Name = "capture.area",
            Kind = UsageKind.Ui,
            Type = UsageValueType.Bool,
            Paths = new[] { "captureSettings.captureArea" },
            Get = s =>
            {
                // Rectangle is a value type, so this local cannot be null. An unset area arrives
                // as a zero-sized rectangle.
                Rectangle area = s.Settings.CaptureSettings.CaptureArea;
                // Both sides must be positive: a 300 by 0 area gives false, and so does any
                // rectangle with a negative width.
                return area is { Width: > 0, Height: > 0 };
            },
            Default = false,
            Profiles = "manual",
            Caption = "Область захвата выбрана",
            Group = GroupCapture,
            Reason = "только факт «задана», координаты не передаются",
        };

        /// <summary>
        /// True when PrinterName has any non-whitespace character. A name of only spaces counts as
        /// no printer selected.
        /// </summary>
        public static readonly UsageSetting PrinterSelected = new()
        {
            Name = "selected",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Bool,
            Paths = new[] { "printerSettings.printerName" },
            Get = s => !string.IsNullOrWhiteSpace(s.Printer.PrinterName),
            DiagName = "printer",
            Caption = "Принтер выбран",
            Group = GroupPrinter,
            Reason = "false — принтер не выбран, остальные поля printer = null; "
                + "имя очереди — в printer.name",
        };

        /// <summary>
        /// Gated by PrinterInfoKnown, so null is reported while the environment has not read the
        /// printer, instead of whatever the driver field holds.
        /// </summary>
        public static readonly UsageSetting PrinterDriver = new()
        {
            Name = "driver",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Text,
            Get = s => s.Env.PrinterInfoKnown ? s.Env.PrinterDriver : null,
            Caption = "Драйвер принтера",
            Group = GroupPrinter,
        };

        /// <summary>
        /// Sends only the class returned by UsagePrinterFacts.PortClass, never the port text
        /// itself. The raw port goes out only through the Sensitive portName entry.
        /// </summary>
        public static readonly UsageSetting PrinterPort = new()
        {
            Name = "port",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Enum,
            Get = s => s.Env.PrinterInfoKnown ? UsagePrinterFacts.PortClass(s.Env.PrinterPort) : null,
            Values = UsagePrinterFacts.PortClasses,
            Caption = "Тип подключения принтера (без адреса)",
            Group = GroupPrinter,
        };

        /// <summary>
        /// Combines driver and port in UsagePrinterFacts.IsVirtual. While printer info is unknown
        /// the conditional yields null rather than false, so "not virtual" is never claimed without
        /// data.
        /// </summary>
        public static readonly UsageSetting PrinterVirtual = new()
        {
            Name = "virtual",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Bool,
            Get = s => s.Env.PrinterInfoKnown
                ? UsagePrinterFacts.IsVirtual(s.Env.PrinterDriver, s.Env.PrinterPort) : null,
            Caption = "Виртуальный принтер (PDF, XPS, OneNote, факс)",
            Group = GroupPrinter,
        };

        /// <summary>
        /// Unlike the gated printer facts, this one replaces a null probe result with "unknown".
        /// Whenever the environment supplies ok, no or null, the reported value stays within
        /// Values.
        /// </summary>
        public static readonly UsageSetting PrinterFastProbe = new()
        {
            Name = "fastProbe",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Enum,
            Get = s => s.Env.FastProbe ?? "unknown",
            Values = new[] { "ok", "no", "unknown" },
            InHash = false,
            Caption = "Ответ принтера на проверку «Быстрой печати»",
            Group = GroupPrinter,
        };

        /// <summary>
        /// Passed through unmapped, so a null channel from the environment stays null in the
        /// report.
        /// </summary>
        public static readonly UsageSetting PrinterLastChannel = new()
        {
            Name = "lastChannel",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Enum,
            Get = s => s.Env.LastChannel,
            Values = new[] { "tspl", "gdi", "fallback" },
            InHash = false,
            Caption = "Как ушла последняя этикетка",
            Group = GroupPrinter,
        };

        /// <summary>
        /// A null from the environment is mapped to "unknown". Only the class word is reported; the
        /// default printer's name is not part of the value.
        /// </summary>
        public static readonly UsageSetting PrinterWindowsDefault = new()
        {
            Name = "windowsDefault",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Enum,
            Get = s => s.Env.WindowsDefaultPrinter ?? "unknown",
            Values = UsagePrinterFacts.WindowsDefaultValues,
            InHash = false,
            Caption = "Принтер Windows по умолчанию — тот же, что выбран в программе "
                + "(«same»), другой "
                + "(«other»), не задан "
                + "(«none»), не удалось прочитать "
                + "(«unknown»)",
            Group = GroupPrinter,
            Since = "1.6.0",
            Reason = "имя принтера по умолчанию не передаётся; читается при каждой сборке блока, без "
                + "обращения к драйверу; null — принтер в программе не выбран",
        };

        /// <summary>
        /// First Open entry. Validate requires every Open entry to have MaxLength of at least 2,
        /// Sensitive set and a positive DropOrder, and the value is capped at MaxPrinterTextLength.
        /// The DropOrder values 1 to 6 across the Open entries must be distinct; this one has the
        /// highest, 6, and so comes last in SizeDropOrder.
        /// </summary>
        public static readonly UsageSetting PrinterName = new()
        {
            Name = "name",
            Kind = UsageKind.Printer,
            Type = UsageValueType.Open,
            Paths = new[] { "printerSettings.printerName" },
            Get = s => s.Printer.PrinterName,
            Sensitive = true,
            MaxLength = MaxPrinterTextLength,
            DropOrder = 6,
            Caption = "Имя принтера (очереди) в Windows, как есть",
            Group = GroupPrinter,
            Reason = $"{SensitiveReason}; имя задаёт пользователь",
        };

        /// <summary>
        /// Raw port text, gated by PrinterInfoKnown like the driver. DropOrder 5 places it just
        /// before the printer name in SizeDropOrder.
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
            Caption = "Порт принтера в Windows, как есть "
                + "(USB001, COM3:, IP_192.168.1.50, WSD-…, \\\\сервер\\принтер)",
            Group = GroupPrinter,
            Reason = $"{SensitiveReason}; null — порт ещё не прочитан (первая проверка после запуска)",
        };

        /// <summary>
        /// Session counters made by PrintCount share kind Print, type Int, the stats group and one
        /// Reason. tspl, gdi and fallback are captioned as parts of this total.
        /// </summary>
        public static readonly UsageSetting PrintPrinted = PrintCount(
            "printed", s => s.Env.Print.Printed,
            "Напечатано этикеток (заданий) с запуска программы — всего");

        /// <summary>
        /// Count of labels sent by fast printing, taken from the same print statistics object as
        /// printed.
        /// </summary>
        public static readonly UsageSetting PrintTspl = PrintCount(
            "tspl", s => s.Env.Print.Tspl, "…из них «Быстрой печатью»");

        /// <summary>
        /// Count of labels sent through Windows printing.
        /// </summary>
        public static readonly UsageSetting PrintGdi = PrintCount(
            "gdi", s => s.Env.Print.Gdi, "…из них «Обычной печатью» (через Windows)");

        /// <summary>
        /// Labels for which fast printing was chosen but which went through Windows. The caption
        /// marks them as part of the printed total.
        /// </summary>
        public static readonly UsageSetting PrintFallback = PrintCount(
            "fallback", s => s.Env.Print.Fallback,
            "…из них выбрана «Быстрая», но ушла через Windows");

        /// <summary>
        /// Failures are counted apart from printed, as the caption says, not as one of its parts.
        /// </summary>
        public static readonly UsageSetting PrintFailed = PrintCount(
            "failed", s => s.Env.Print.Failed, "Сбоев печати с запуска программы");

        /// <summary>
        /// Factory for the session counters. It fixes Kind, Type, InHash, Group and the shared
        /// Reason, leaving only the name, getter and caption to vary. Being a static method, it can
        /// be called from field initialisers placed above its own declaration.
        /// </summary>
        private static UsageSetting PrintCount(string name, System.Func<UsageSource, object?> get, string caption) =>
            new()
            {
                Name = name,
                Kind = UsageKind.Print,
                Type = UsageValueType.Int,
                Get = get,
                InHash = false,
                Caption = caption,
                Group = GroupPrintStats,
                Reason = "с запуска программы; пробная печать мастера и окна считается, "
                    + "пропущенные задания и проверка «Быстрой печати» — нет",
            };

        /// <summary>
        /// The only entry with GetRaw and Collapse. Get reads LastError and GetRaw reads RawError
        /// from the same print statistics. DropOrder 1 puts it first in SizeDropOrder, and its cap
        /// of 200 is tighter than the printer and path caps.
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
            Caption = "Текст последней ошибки печати "
                + "(номер с этикетки, штрихкоды и коды вырезаны — «#»)",
            Group = GroupPrintStats,
            Reason = $"{SensitiveReason}; null — сбоев с запуска не было",
        };

        /// <summary>
        /// Time-typed entry reading LastErrorAtUtc. InHash is off, as for the other session
        /// statistics.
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
        /// Average milliseconds per label sent through Windows. gdiStartAvgMs and gdiEndAvgMs are
        /// reported as parts of it, with drawing making up the rest: an average of 120 could split
        /// into 40 for start, 30 for end and 50 for drawing.
        /// </summary>
        public static readonly UsageSetting PrintGdiAvgMs = new()
        {
            Name = "gdiAvgMs",
            Kind = UsageKind.Print,
            Type = UsageValueType.Int,
            Get = s => s.Env.Print.GdiAvgMs,
            InHash = false,
            Caption = "Среднее время одной этикетки через Windows с запуска программы, мс "
                + "(«Обычная печать» и этикетки, ушедшие через Windows при выбранной «Быстрой»): "
                + "до передачи задания в очередь печати Windows, работа принтера не входит",
            Group = GroupPrintStats,
            Since = "1.6.0",
            Reason = "подготовка документа и вызов печати Windows до передачи задания в очередь печати, "
                + "без очереди программы, обработки задания в очереди Windows, работы принтера и "
                + "протяжки бумаги; null — таких этикеток с запуска не было",
        };

        /// <summary>
        /// Start part of gdiAvgMs. It is averaged only over labels that reached a drawn page, so it
        /// can be null while gdiAvgMs is not.
        /// </summary>
        public static readonly UsageSetting PrintGdiStartAvgMs = new()
        {
            Name = "gdiStartAvgMs",
            Kind = UsageKind.Print,
            Type = UsageValueType.Int,
            Get = s => s.Env.Print.GdiStartAvgMs,
            InHash = false,
            Caption = "…из него в среднем начало задания, мс: от вызова печати Windows до начала "
                + "рисования этикетки (драйвер открывает задание); работа принтера не входит",
            Group = GroupPrintStats,
            Since = "1.6.0",
            Reason = "часть gdiAvgMs, в журнале диагностики — gdi_start_ms; null — с запуска не было "
                + "этикеток через Windows с нарисованной страницей",
        };

        /// <summary>
        /// End part of gdiAvgMs, averaged over the same drawn-page labels as the start part.
        /// </summary>
        public static readonly UsageSetting PrintGdiEndAvgMs = new()
        {
            Name = "gdiEndAvgMs",
            Kind = UsageKind.Print,
            Type = UsageValueType.Int,
            Get = s => s.Env.Print.GdiEndAvgMs,
            InHash = false,
            Caption = "…из него в среднем завершение задания, мс: от конца рисования этикетки до "
                + "передачи задания в очередь печати Windows (драйвер закрывает страницу и задание); "
                + "работа принтера не входит",
            Group = GroupPrintStats,
            Since = "1.6.0",
            Reason = "часть gdiAvgMs, в журнале диагностики — gdi_end_ms; null — с запуска не было "
                + "этикеток через Windows с нарисованной страницей",
        };

        /// <summary>
        /// Fast-printing counterpart of gdiAvgMs. It has no split into parts.
        /// </summary>
        public static readonly UsageSetting PrintTsplAvgMs = new()
        {
            Name = "tsplAvgMs",
            Kind = UsageKind.Print,
            Type = UsageValueType.Int,
            Get = s => s.Env.Print.TsplAvgMs,
            InHash = false,
            Caption = "Среднее время одной этикетки «Быстрой печатью» с запуска программы, мс: до "
                + "передачи задания в очередь печати Windows, работа принтера не входит",
            Group = GroupPrintStats,
            Since = "1.6.0",
            Reason = "подготовка растра и передача задания в очередь печати Windows, без очереди "
                + "программы, работы принтера и протяжки бумаги; null — таких этикеток с запуска не было",
        };

        /// <summary>
        /// Env entries carry no Group. The theme is a two-value enum passed through from the
        /// environment.
        /// </summary>
        public static readonly UsageSetting EnvTheme = new()
        {
            Name = "ui.theme",
            Kind = UsageKind.Env,
            Type = UsageValueType.Enum,
            Get = s => s.Env.Theme,
            Values = new[] { "light", "dark" },
            Caption = "Тема окна (повторяет тему Windows)",
            Reason = "переключателя в программе нет",
        };

        /// <summary>
        /// Language word passed through from the environment. It stands in for the excluded
        /// preferredLanguage field.
        /// </summary>
        public static readonly UsageSetting EnvLang = new()
        {
            Name = "ui.lang",
            Kind = UsageKind.Env,
            Type = UsageValueType.Enum,
            Get = s => s.Env.Lang,
            Values = new[] { "ru", "en" },
            Caption = "Язык окна",
        };

        /// <summary>
        /// Values include a catch-all "other" next to the three named builds.
        /// </summary>
        public static readonly UsageSetting EnvArch = new()
        {
            Name = "arch",
            Kind = UsageKind.Env,
            Type = UsageValueType.Enum,
            Get = s => s.Env.Arch,
            Values = new[] { "x64", "x86", "arm64", "other" },
            Caption = "Сборка программы",
        };

        /// <summary>
        /// Bool passed through from the environment snapshot.
        /// </summary>
        public static readonly UsageSetting EnvAutostart = new()
        {
            Name = "autostart",
            Kind = UsageKind.Env,
            Type = UsageValueType.Bool,
            Get = s => s.Env.Autostart,
            Caption = "Запуск вместе с Windows",
        };

        /// <summary>
        /// Bool passed through from the environment snapshot.
        /// </summary>
        public static readonly UsageSetting EnvDiag = new()
        {
            Name = "diag",
            Kind = UsageKind.Env,
            Type = UsageValueType.Bool,
            Get = s => s.Env.Diag,
            Caption = "Режим диагностики (тестовый ПК)",
        };

        /// <summary>
        /// Screen scale as a percent, so 150 means 150 percent scaling.
        /// </summary>
        public static readonly UsageSetting EnvDpi = new()
        {
            Name = "dpi",
            Kind = UsageKind.Env,
            Type = UsageValueType.Int,
            Get = s => s.Env.Dpi,
            Caption = "Масштаб экрана, %",
        };

        /// <summary>
        /// Monitor count as an Int, passed through unchanged.
        /// </summary>
        public static readonly UsageSetting EnvMonitors = new()
        {
            Name = "monitors",
            Kind = UsageKind.Env,
            Type = UsageValueType.Int,
            Get = s => s.Env.Monitors,
            Caption = "Число мониторов",
        };

        /// <summary>
        /// Env kind but read from settings, so it lists onboardingCompleted as a path for the
        /// completeness check.
        /// </summary>
        public static readonly UsageSetting EnvOnboarded = new()
        {
            Name = "onboarded",
            Kind = UsageKind.Env,
            Type = UsageValueType.Bool,
            Paths = new[] { "onboardingCompleted" },
            Get = s => s.Settings.OnboardingCompleted,
            Caption = "Мастер первого запуска пройден",
        };

        /// <summary>
        /// Launch counter read from settings. InHash is off because it changes on every launch.
        /// </summary>
        public static readonly UsageSetting EnvLaunches = new()
        {
            Name = "launches",
            Kind = UsageKind.Env,
            Type = UsageValueType.Int,
            Paths = new[] { "launchCount" },
            Get = s => s.Settings.LaunchCount,
            InHash = false,
            Caption = "Сколько раз запускали программу",
        };

        /// <summary>
        /// Reported only under the WB profile. Other profiles give null even when the environment
        /// knows a version.
        /// </summary>
        public static readonly UsageSetting EnvWbPointVersion = new()
        {
            Name = "wbPointVer",
            Kind = UsageKind.Env,
            Type = UsageValueType.Text,
            Get = s => s.Settings.SelectedProfile == ProfileType.Wildberries ? s.Env.WbPointVer : null,
            IsVersion = true,
            Caption = "Версия WB Point (только профиль WB)",
        };

        /// <summary>
        /// Nullable Bool from the environment. InHash is off, as for the other extension facts.
        /// </summary>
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
        /// Folder path from the environment. KeepTail is set and DropOrder is 3, and the value is
        /// capped at MaxPathLength like the other paths.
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
            Reason = $"{SensitiveReason}; может содержать имя пользователя Windows",
        };

        /// <summary>
        /// Gated twice: the profile must be WB and WbDbPending must be false, otherwise null. There
        /// is no settings path because the path in use comes from the environment; the configured
        /// path is reported by wbDbSet.
        /// </summary>
        public static readonly UsageSetting PathWbDb = new()
        {
            Name = "wbDb",
            Kind = UsageKind.Paths,
            Type = UsageValueType.Open,
            Get = s => s.Settings.SelectedProfile == ProfileType.Wildberries && !s.Env.WbDbPending
                ? s.Env.WbDbPath : null,
            InHash = false,
            Sensitive = true,
            MaxLength = MaxPathLength,
            KeepTail = true,
            DropOrder = 4,
            Caption = "База WB Point, которую читает программа "
                + "(свой путь или найденная сама; только профиль WB)",
            Group = GroupPaths,
            Reason = $"{SensitiveReason}; содержит имя пользователя Windows; null — не профиль "
                + "WB, база не найдена или ещё не известна (первая проверка после запуска, "
                + "пока мониторинг WB не запущен и поиск базы не закончен)",
        };

        /// <summary>
        /// Getter delegates to WbDbSetPath. Its settings path is the same one HiddenWbDbPath lists,
        /// so that leaf is covered by two entries.
        /// </summary>
        public static readonly UsageSetting PathWbDbSet = new()
        {
            Name = "wbDbSet",
            Kind = UsageKind.Paths,
            Type = UsageValueType.Open,
            Paths = new[] { "wbMonitorSettings.dbPath" },
            Get = s => WbDbSetPath(s),
            Sensitive = true,
            MaxLength = MaxPathLength,
            KeepTail = true,
            DropOrder = 2,
            Caption = "Свой путь к базе WB Point из настроек, если программа читает не его "
                + "(файла нет; только профиль WB)",
            Group = GroupPaths,
            Reason = $"{SensitiveReason}; null — свой путь не задан, это и есть paths.wbDb "
                + "или база ещё не известна (paths.wbDb = null в первой проверке после запуска)",
        };

        /// <summary>
        /// Returns the configured database path only when it differs from the path actually being
        /// read, so the report shows a custom setting the program is not using.
        /// </summary>
        private static string? WbDbSetPath(UsageSource s)
        {
            // Outside the WB profile, or while the path in use is still pending, there is nothing
            // to compare against, so null is returned early.
            if (s.Settings.SelectedProfile != ProfileType.Wildberries || s.Env.WbDbPending)
            {
                return null;
            }

            // Trims only for the comparison and turns null into empty, so a blank or whitespace
            // setting counts as not set.
            string set = s.Settings.WbMonitorSettings.DbPath?.Trim() ?? string.Empty;
            // Compares ordinally and ignoring case, both sides trimmed. Example: a setting
            // "D:\x.db " against a read path "d:\X.DB" compares equal and gives null, while a
            // setting "E:\y.db" gives back the untrimmed setting text.
            return set.Length > 0 && !string.Equals(
                set, s.Env.WbDbPath?.Trim(), System.StringComparison.OrdinalIgnoreCase)
                ? s.Settings.WbMonitorSettings.DbPath : null;
        }

        /// <summary>
        /// Hidden entries report raw values without a caption, each tied to one settings path and a
        /// default through Hidden.
        /// </summary>
        public static readonly UsageSetting HiddenCopies = Hidden(
            "copies", "printerSettings.copies", s => s.Printer.Copies, 1);

        /// <summary>
        /// Bold font flag, default true.
        /// </summary>
        public static readonly UsageSetting HiddenFontBold = Hidden(
            "font.bold", "printerSettings.boldFont", s => s.Printer.BoldFont, true);

        /// <summary>
        /// Folds 12 and any non-positive size to 0, the default, so only a size other than 12
        /// stands out. Example: 14 stays 14, while 12 and -1 both report 0.
        /// </summary>
        public static readonly UsageSetting HiddenFontSize = Hidden(
            "font.size", "printerSettings.fontSize",
            s => s.Printer.FontSize is <= 0 or 12 ? 0 : s.Printer.FontSize, 0);

        /// <summary>
        /// OCR flag, default true.
        /// </summary>
        public static readonly UsageSetting HiddenUseOcr = Hidden(
            "capture.useOcr", "captureSettings.useOcr", s => s.Settings.CaptureSettings.UseOcr, true);

        /// <summary>
        /// Default comes from Constants.Capture so the registry follows the program's own interval
        /// constant.
        /// </summary>
        public static readonly UsageSetting HiddenCaptureInterval = Hidden(
            "capture.intervalMs", "captureSettings.captureIntervalMs",
            s => s.Settings.CaptureSettings.CaptureIntervalMs,
            Constants.Capture.DefaultIntervalMilliseconds);

        /// <summary>
        /// Frame count with default 1.
        /// </summary>
        public static readonly UsageSetting HiddenMinDisappearance = Hidden(
            "capture.minDisappearanceFrames", "captureSettings.minDisappearanceFrames",
            s => s.Settings.CaptureSettings.MinDisappearanceFrames, 1);

        /// <summary>
        /// Percent threshold; the double literal matches a double-typed setting.
        /// </summary>
        public static readonly UsageSetting HiddenChangeThreshold = Hidden(
            "capture.changeThreshold", "captureSettings.changeThresholdPercent",
            s => s.Settings.CaptureSettings.ChangeThresholdPercent, 10.0);

        /// <summary>
        /// Stop threshold in percent with default 85.0.
        /// </summary>
        public static readonly UsageSetting HiddenStopThreshold = Hidden(
            "capture.stopThreshold", "captureSettings.stopThresholdPercent",
            s => s.Settings.CaptureSettings.StopThresholdPercent, 85.0);

        /// <summary>
        /// Frames above the stop threshold before pausing, default 8.
        /// </summary>
        public static readonly UsageSetting HiddenFramesAboveStop = Hidden(
            "capture.framesAboveStop", "captureSettings.framesAboveStopThresholdBeforePause",
            s => s.Settings.CaptureSettings.FramesAboveStopThresholdBeforePause, 8);

        /// <summary>
        /// Frames below the resume threshold, default 3.
        /// </summary>
        public static readonly UsageSetting HiddenFramesBelowResume = Hidden(
            "capture.framesBelowResume", "captureSettings.framesBelowResumeThreshold",
            s => s.Settings.CaptureSettings.FramesBelowResumeThreshold, 3);

        /// <summary>
        /// Duplicate-change percent with default 4.0.
        /// </summary>
        public static readonly UsageSetting HiddenMinDupChange = Hidden(
            "capture.minDupChange", "captureSettings.minDuplicateChangePercent",
            s => s.Settings.CaptureSettings.MinDuplicateChangePercent, 4.0);

        /// <summary>
        /// Default converted from a TimeSpan constant to whole milliseconds by an int cast, which
        /// drops any fraction.
        /// </summary>
        public static readonly UsageSetting HiddenMinDupInterval = Hidden(
            "capture.minDupIntervalMs", "captureSettings.minDuplicateIntervalMs",
            s => s.Settings.CaptureSettings.MinDuplicateIntervalMs,
            (int)Constants.Delays.MinDuplicateInterval.TotalMilliseconds);

        /// <summary>
        /// Same TimeSpan-to-milliseconds conversion as the duplicate interval.
        /// </summary>
        public static readonly UsageSetting HiddenPostPrintIgnore = Hidden(
            "capture.postPrintIgnoreMs", "captureSettings.postPrintIgnoreMs",
            s => s.Settings.CaptureSettings.PostPrintIgnoreMs,
            (int)Constants.Delays.PostPrintIgnore.TotalMilliseconds);

        /// <summary>
        /// Poll interval in milliseconds, default 100.
        /// </summary>
        public static readonly UsageSetting HiddenWbPoll = Hidden(
            "wb.pollIntervalMs", "wbMonitorSettings.pollIntervalMs",
            s => s.Settings.WbMonitorSettings.PollIntervalMs, 100);

        /// <summary>
        /// Scan wait in milliseconds, default 3000.
        /// </summary>
        public static readonly UsageSetting HiddenWbScanWait = Hidden(
            "wb.scanWaitMs", "wbMonitorSettings.scanWaitMs",
            s => s.Settings.WbMonitorSettings.ScanWaitMs, 3000);

        /// <summary>
        /// Minimum scan length, default 6.
        /// </summary>
        public static readonly UsageSetting HiddenWbMinScan = Hidden(
            "wb.minScanLength", "wbMonitorSettings.minScanLength",
            s => s.Settings.WbMonitorSettings.MinScanLength, 6);

        /// <summary>
        /// Reports only whether a custom database path is set, as a Bool with default false, never
        /// the path text. The text itself goes out only through the Sensitive wbDbSet entry.
        /// </summary>
        public static readonly UsageSetting HiddenWbDbPath = Hidden(
            "wb.dbPath", "wbMonitorSettings.dbPath",
            s => !string.IsNullOrWhiteSpace(s.Settings.WbMonitorSettings.DbPath), false);

        /// <summary>
        /// Factory for Hidden entries with type Raw and a single path. Validate requires a non-null
        /// Default for this kind, so passing null here would be reported.
        /// </summary>
        private static UsageSetting Hidden(
            string name, string path, System.Func<UsageSource, object?> get, object? defaultValue) =>
            new()
            {
                Name = name,
                Kind = UsageKind.Hidden,
                Type = UsageValueType.Raw,
                Paths = new[] { path },
                Get = get,
                Default = defaultValue,
            };

        /// <summary>
        /// Uses the path as Name as well, and sets no getter. Validate exempts Excluded entries
        /// from the getter check and requires a non-blank Reason instead.
        /// </summary>
        private static UsageSetting Excluded(string path, string reason) =>
            new()
            {
                Name = path,
                Kind = UsageKind.Excluded,
                Paths = new[] { path },
                Reason = reason,
            };

        /// <summary>Все записи реестра.</summary>
        public static IReadOnlyList<UsageSetting> All { get; } = new[]
        {
            Profile, AutoPrint, ExtVersion, ExtBrowser,
            PrintMode,
            LabelSize, LabelWidth, LabelHeight, LabelOrientation, LabelRotate180,
            LabelShiftX, LabelShiftY, LabelScale, LabelEdits, LabelDate,
            PrintTone, PrintDensity,
            FilterFrom, FilterTo, FilterBeforeDash, QrEnabled, ExtraSources,
            HotkeyStartStop, HotkeyReprint,
            CaptureArea,
            PrinterSelected, PrinterDriver, PrinterPort, PrinterVirtual,
            PrinterFastProbe, PrinterLastChannel, PrinterWindowsDefault, PrinterName, PrinterPortName,
            PrintPrinted, PrintTspl, PrintGdi, PrintFallback, PrintFailed,
            PrintLastError, PrintLastErrorAt, PrintGdiAvgMs, PrintGdiStartAvgMs, PrintGdiEndAvgMs,
            PrintTsplAvgMs,
            EnvTheme, EnvLang, EnvArch, EnvAutostart, EnvDiag, EnvDpi, EnvMonitors,
            EnvOnboarded, EnvLaunches, EnvWbPointVersion, EnvExtYandex,
            PathApp, PathWbDb, PathWbDbSet,
            HiddenCopies, HiddenFontBold, HiddenFontSize,
            HiddenUseOcr, HiddenCaptureInterval, HiddenMinDisappearance,
            HiddenChangeThreshold, HiddenStopThreshold, HiddenFramesAboveStop,
            HiddenFramesBelowResume, HiddenMinDupChange, HiddenMinDupInterval,
            HiddenPostPrintIgnore, HiddenWbPoll, HiddenWbScanWait, HiddenWbMinScan,
            HiddenWbDbPath,
            Excluded("lastUsed", "служебное: время последнего запуска"),
            Excluded("autoStartCapture", "служебное: захват шёл при выходе"),
            Excluded("preferredLanguage", "селектор языка скрыт; вместо поля — env.ui.lang"),
            Excluded("windowBounds.*", "положение окна"),
            Excluded("shelfReminder.*", "1.5.1: окошко заданий Ozon Полки — в usage не отправляется "
                + "(решение владельца не принималось)"),
            Excluded("ratePrompt.*", "служебное: 1.6.0 — просьба оценить расширение (счётчик этикеток "
                + "через расширение, число сеансов показа, отметка «больше не показывать»); наружу не "
                + "отправляется"),
            Excluded("printerSettings.selectedSizePreset", "устаревшая локализованная строка (вместо неё label.size)"),
            Excluded("printerSettings.printTransportMode", "принудительно Gdi"),
            Excluded("printerSettings.defaultTestNumber", "служебное"),
            Excluded("printerSettings.maxHistoryItems", "служебное"),
            Excluded("printerSettings.printHistory", "номера ячеек и время печати"),
            Excluded("captureSettings.stabilityFramesCount", "не используется"),
            Excluded("wbMonitorSettings.autoStart", "не используется с 1.4.0"),
            Excluded("ozonMonitorSettings.autoStart", "не используется с 1.4.0"),
            Excluded("yandexMonitorSettings.autoStart", "не используется с 1.4.0"),
            Excluded("avitoMonitorSettings.autoStart", "1.6.0: той же формы, что у Ozon и Яндекса, не используется"),
            Excluded("lastShownVersion", "служебное"),
            Excluded("minimizeToTrayOnClose", "служебное: закрытие окна сворачивает в трей"),
            Excluded("printPauseCodes", "служебное: 1.6.0 — коды «Пауза» и «Старт» после обновления напечатаны "
                + "(pending / done)"),
            Excluded("usageTouched", "идёт как usage.touched (только известные ключи)"),
            Excluded("usageTouchedSince", "служебное: с какой версии ведётся touched"),
            Excluded("updateUrl", "служебное: адрес сведений о новой версии"),
            Excluded("downloadPageUrl", "служебное: страница загрузки на сайте"),
        };

        /// <summary>Записи с DropOrder больше нуля, по возрастанию DropOrder.</summary>
        public static IReadOnlyList<UsageSetting> SizeDropOrder { get; } =
            All.Where(e => e.DropOrder > 0).OrderBy(e => e.DropOrder).ToArray();

        /// <summary>
        /// Linear search over All with exact ordinal name matching; the first entry with both the
        /// kind and the name wins, and null means none.
        /// </summary>
        public static UsageSetting? Find(UsageKind kind, string name) =>
            All.FirstOrDefault(e => e.Kind == kind && string.Equals(e.Name, name, System.StringComparison.Ordinal));

        /// <summary>
        /// Ignores kind and matches only entries whose Touchable flag is set. This is the lookup
        /// Validate uses to check TouchWith targets.
        /// </summary>
        public static UsageSetting? FindTouchable(string name) =>
            All.FirstOrDefault(e => e.Touchable && string.Equals(e.Name, name, System.StringComparison.Ordinal));

        /// <summary>
        /// Полнота реестра: расхождение со settings.json или неполная запись.
        /// </summary>
        public static IReadOnlyList<string> Validate()
        {
            // Every finding is appended as one text line. An empty list means the registry passed
            // all checks.
            var problems = new List<string>();
            // Ordinal set of ids; Add returns false on the second occurrence of an id.
            var names = new HashSet<string>(System.StringComparer.Ordinal);
            // First pass checks each entry for consistency on its own.
            foreach (UsageSetting e in All)
            {
                // Catches the same id listed twice, for example one field added to All twice.
                if (!names.Add(e.Id))
                {
                    problems.Add($"реестр: ключ {e.Id} повторяется");
                }

                // Any reported kind needs some getter. A PerProfile entry may supply only
                // GetForProfile.
                if (e.Kind != UsageKind.Excluded && e.Get == null && e.GetForProfile == null)
                {
                    problems.Add($"реестр: у {e.Id} нет Get");
                }

                // PerProfile entries specifically need GetForProfile, because a plain Get cannot
                // receive the profile.
                if (e.Kind == UsageKind.PerProfile && e.GetForProfile == null)
                {
                    problems.Add($"реестр: у {e.Id} (PerProfile) нет GetForProfile");
                }

                // Settings-backed kinds must name at least one path so that the completeness walk
                // can match them to model leaves.
                if (e.Kind is UsageKind.Ui or UsageKind.PerProfile or UsageKind.Hidden && e.Paths.Count == 0)
                {
                    problems.Add($"реестр: у {e.Id} нет пути в settings.json");
                }

                // An Enum without Values would leave nothing to check defaults or reported values
                // against.
                if (e.Type == UsageValueType.Enum && (e.Values == null || e.Values.Count == 0))
                {
                    problems.Add($"реестр: у {e.Id} (Enum) нет Values");
                }

                // Touchable entries need all three of Default, Caption and Group.
                if (e.Touchable && (e.Default == null || e.Caption == null || e.Group == null))
                {
                    problems.Add($"реестр: у {e.Id} нет Default/Caption/Group");
                }

                // Hidden entries need a Default, which the Hidden factory always passes through.
                if (e.Kind == UsageKind.Hidden && e.Default == null)
                {
                    problems.Add($"реестр: у {e.Id} нет Default");
                }

                // An exclusion must say why. Whitespace alone counts as missing.
                if (e.Kind == UsageKind.Excluded && string.IsNullOrWhiteSpace(e.Reason))
                {
                    problems.Add($"реестр: у {e.Id} (Excluded) нет причины");
                }

                // A TouchWith must name a touchable entry. print.tone and print.density point at
                // each other.
                if (e.TouchWith != null && FindTouchable(e.TouchWith) == null)
                {
                    problems.Add($"реестр: TouchWith {e.TouchWith} у {e.Id} — нет такого ключа settings");
                }

                // Only string defaults are checked, with exact membership. LabelSize's default
                // 40x30 passes; a default not in Values is reported.
                if (e.Type == UsageValueType.Enum && e.Default is string def
                    && e.Values != null && !e.Values.Contains(def))
                {
                    problems.Add($"реестр: умолчание {e.Id} = {def} не из Values");
                }

                // Keys must be the short codes from ProfileOrder. The key ozon passes, while a
                // long form such as yandexMarket would be reported.
                if (e.DefaultByProfile != null
                    && e.DefaultByProfile.Keys.Any(k => !ProfileOrder.Any(p => string.Equals(p.Code, k, System.StringComparison.Ordinal))))
                {
                    problems.Add($"реестр: DefaultByProfile {e.Id} — неизвестный код профиля");
                }

                // Free-text values need a cap of at least 2, the Sensitive flag and a positive
                // DropOrder.
                if (e.Type == UsageValueType.Open && (e.MaxLength < 2 || !e.Sensitive || e.DropOrder <= 0))
                {
                    problems.Add($"реестр: у {e.Id} (Open) нет MaxLength/Sensitive/DropOrder");
                }

                // The reverse rule: the size and redaction settings are allowed only on Open
                // entries.
                if (e.Type != UsageValueType.Open
                    && (e.Sensitive || e.DropOrder != 0 || e.MaxLength != 0 || e.Collapse || e.KeepTail || e.GetRaw != null))
                {
                    problems.Add($"реестр: Sensitive/DropOrder/MaxLength/Collapse/KeepTail/GetRaw у {e.Id} "
                        + "— только для Open");
                }

                // Print and Paths entries must carry a Caption even though they are not touchable.
                if (e.Kind is UsageKind.Print or UsageKind.Paths && e.Caption == null)
                {
                    problems.Add($"реестр: у {e.Id} нет Caption");
                }
            }

            // SizeDropOrder already holds only positive orders. If two entries shared order 3, six
            // entries would give five distinct values and be reported.
            if (SizeDropOrder.Select(e => e.DropOrder).Distinct().Count() != SizeDropOrder.Count)
            {
                problems.Add("реестр: DropOrder повторяется");
            }

            // Все UsageSetting из статических полей должны быть в All.
            foreach (FieldInfo field in typeof(UsageRegistry)
                .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Only fields typed exactly UsageSetting are checked; constants and fields of
                // other types are skipped.
                if (field.FieldType != typeof(UsageSetting))
                {
                    continue;
                }

                // Reads the static value and tests it against All with Contains. A field whose
                // entry is missing from All is reported by its field name.
                if (field.GetValue(null) is UsageSetting setting && !All.Contains(setting))
                {
                    problems.Add($"реестр: поле {field.Name} не включено в UsageRegistry.All");
                }
            }

            // Полнота: все скалярные листья settings.json должны чем-то покрываться.
            IReadOnlyList<string> leaves = ModelPaths();
            // Forward completeness: every scalar leaf of the model must be claimed by some entry.
            foreach (string leaf in leaves)
            {
                // A leaf counts as covered when any path of any entry, Excluded ones included,
                // equals it or is a star branch above it.
                if (!All.Any(e => e.Paths.Any(p => Covers(p, leaf))))
                {
                    // The message names the leaf and the three kinds under which it can be added.
                    problems.Add($"settings.json: {leaf} — не в UsageRegistry (добавьте как Ui/Hidden/Excluded)");
                }
            }

            // Reverse check: every registry path must still exist in the model.
            foreach (UsageSetting e in All)
            {
                foreach (string p in e.Paths)
                {
                    // A star path passes when at least one leaf lies under it, and a plain path
                    // passes only on an exact match.
                    if (!leaves.Any(leaf => Covers(p, leaf)))
                    {
                        // Stale paths are reported together with the entry id that still lists
                        // them.
                        problems.Add($"реестр: путь {p} ({e.Id}) — нет в модели settings.json");
                    }
                }
            }

            // Returns all problems from the three stages together, per-entry findings first.
            return problems;
        }

        /// <summary>
        /// Покрывает ли путь реестра лист модели: путь на «*» — целая ветка, иначе совпадение по имени.
        /// </summary>
        private static bool Covers(string registryPath, string leaf) =>
            registryPath.EndsWith(".*", System.StringComparison.Ordinal)
                ? leaf.StartsWith(
                    registryPath[..^1],
                    System.StringComparison.Ordinal)
                : string.Equals(registryPath, leaf, System.StringComparison.Ordinal);

        /// <summary>
        /// Все листья settings.json в том же соглашении, что пути реестра: точечный путь из
        /// JSON-имён; классы модели раскрываются вглубь (не глубже 6 уровней), остальное — лист.
        /// </summary>
        public static IReadOnlyList<string> ModelPaths()
        {
            // Leaves are collected into this list in property reflection order.
            var leaves = new List<string>();
            // Starts at AppSettings with an empty prefix and depth 0.
            Walk(typeof(AppSettings), string.Empty, leaves, 0);
            // Returns the collected list directly; each call builds a fresh list.
            return leaves;
        }

        /// <summary>
        /// Recursive worker for ModelPaths. It appends one dotted JSON path per leaf, descends into
        /// model classes and treats everything else as a leaf.
        /// </summary>
        private static void Walk(System.Type type, string prefix, List<string> leaves, int depth)
        {
            // Public instance properties, inherited ones included.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Write-only properties and indexers cannot be serialised as plain JSON members,
                // so they are skipped.
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    // Skipped properties produce no leaf and no descent.
                    continue;
                }

                // Only an unconditional JsonIgnore removes a property. A conditional ignore can
                // still write the value, so such a property stays a leaf.
                if (property.GetCustomAttribute<JsonIgnoreAttribute>() is
                    { Condition: JsonIgnoreCondition.Always })
                {
                    // An always-ignored property never appears in settings.json, so no entry is
                    // needed for it.
                    continue;
                }

                // An explicit JsonPropertyName wins; otherwise the camel-case policy applies. For
                // example LabelWidthMm becomes labelWidthMm, matching registry paths such as
                // printerSettings.labelWidthMm.
                string name = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                    ?? JsonNamingPolicy.CamelCase.ConvertName(property.Name);
                // The prefix already ends with a dot below the root, so the path becomes
                // parent.child.
                string path = prefix + name;
                // Unwraps Nullable so that a nullable struct is judged by its underlying type.
                System.Type value = System.Nullable.GetUnderlyingType(property.PropertyType)
                    ?? property.PropertyType;
                // Descends only into classes from the model's own namespace, and only while depth
                // is below 6. Strings, structs such as Rectangle and classes from other namespaces
                // such as collections become single leaves, so captureSettings.captureArea is one
                // leaf, matching CaptureArea's path.
                if (depth < 6 && value.IsClass && value != typeof(string)
                    && string.Equals(value.Namespace, typeof(AppSettings).Namespace,
                        System.StringComparison.Ordinal))
                {
                    // Adds the dot before recursing. Since Covers strips only the star, a branch
                    // path like printerSettings.labelLayouts.* matches leaves under
                    // printerSettings.labelLayouts. but not a sibling whose name merely starts
                    // with labelLayouts.
                    Walk(value, path + ".", leaves, depth + 1);
                }
                else
                {
                    // Anything not expanded becomes exactly one leaf.
                    leaves.Add(path);
                }
            }
        }
    }
}
