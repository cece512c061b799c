/*
 * Runs offline checks of the usage-report key registry and the text sanitizer, then writes the key
 * catalogue and a PASS/FAIL report into the output folder. Run calls the check methods in a fixed
 * order against one shared Report, which counts passes and failures and collects the report lines.
 * CheckRegistry compares registry entries, in registry order, with the expected key arrays below
 * and with a fresh default install. CheckSanitizer feeds fixed test vectors to the cleaning
 * functions. The exit code is 0 only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using pridevio.Models;

namespace pridevio.Services.Usage;

/// <summary>
/// Самопроверка реестра сведений об использовании и санитайзера отправки:
/// реестр → эталонное JSON (usage-keys.json) → проверки → отчёт selftest-report.txt.
/// Без сайта и без сети. Код возврата 0/1.
/// </summary>
internal static partial class UsageSelfTest
{
    /// <summary>
    /// Expected top-level report keys in order. Here only the first four are compared, against
    /// registry entries whose kind is the enum's zero value.
    /// </summary>
    private static readonly string[] s_topKeys =
        { "profile", "autoPrint", "extVersion", "extBrowser",
          "sizeDropped", "pendingMarkerBytes", "pendingSince", "sizesHistory" };

    /// <summary>
    /// Expected names of Ui and PerProfile entries, in registry order. The comparison uses
    /// SequenceEqual, so a reordered registry fails just as a missing key does.
    /// </summary>
    private static readonly string[] s_settingsKeys =
        { "print.mode", "label.size", "label.w", "label.h", "label.orientation",
          "label.rotate180", "label.shiftX", "label.shiftY",
          "label.scale", "label.edits", "label.date", "print.tone", "print.density",
          "filter.range.from", "filter.range.to", "filter.beforeDash", "qr.enabled",
          "extraSources", "hotkeys.startStop", "hotkeys.reprint", "capture.area" };

    /// <summary>
    /// Expected printer-section key names, compared in order with the registry's Printer entries.
    /// </summary>
    private static readonly string[] s_printerKeys =
        { "selected", "driver", "port", "virtual", "fastProbe", "lastChannel", "windowsDefault",
          "name", "portName" };

    /// <summary>
    /// Expected print-section key names, compared in order with the registry's Print entries.
    /// </summary>
    private static readonly string[] s_printKeys =
        { "printed", "tspl", "gdi", "fallback", "failed",
          "lastError", "lastErrorAt",
          "gdiAvgMs", "gdiStartAvgMs", "gdiEndAvgMs", "tsplAvgMs" };

    private static readonly string[] s_pathsKeys = { "app", "wbDb", "wbDbSet" };
    /// <summary>
    /// Ids of the open (free-text) fields in the exact order of UsageRegistry.SizeDropOrder. As a
    /// set, they must also be exactly the Open-type entries.
    /// </summary>
    private static readonly string[] s_openIds =
        { "print:lastError", "paths:wbDbSet", "paths:app", "paths:wbDb", "printer:portName", "printer:name" };
    /// <summary>
    /// Expected environment key names, compared in order with the registry's Env entries.
    /// </summary>
    private static readonly string[] s_envKeys =
        { "ui.theme", "ui.lang", "arch", "autostart", "diag", "dpi",
          "monitors", "onboarded", "launches", "wbPointVer", "extYandex" };
    /// <summary>
    /// Expected hidden names in registry order.
    /// </summary>
    private static readonly string[] s_hiddenNames =
        { "copies", "font.bold", "font.size", "capture.useOcr", "capture.intervalMs", "capture.minDisappearanceFrames",
          "capture.changeThreshold", "capture.stopThreshold", "capture.framesAboveStop", "capture.framesBelowResume",
          "capture.minDupChange", "capture.minDupIntervalMs", "capture.postPrintIgnoreMs",
          "wb.pollIntervalMs", "wb.scanWaitMs", "wb.minScanLength", "wb.dbPath" };
    /// <summary>
    /// Journal names that must all appear among the registry's distinct DiagName values. The count
    /// must also match, so no extra names are allowed.
    /// </summary>
    private static readonly string[] s_diagNames =
        { "filter_ignore_hyphen", "filter_max", "filter_min", "filter_print_ozon_qr", "hotkey_reprint", "hotkey_start_stop",
          "label_custom_mm", "label_preset", "landscape", "print_acceptance_time", "print_mode", "printer", "rotate180",
          "tspl_density" };
    private const string TrapsOnlyMarker = "traps-only.txt";

    /// <summary>
    /// testsDir goes only to the case-based checks. outDir receives usage-keys.json and
    /// selftest-report.txt, and existing files are overwritten.
    /// </summary>
    public static int Run(string testsDir, string outDir)
    {
        Report r = new();
        // Created before the try block, so the catalogue write and the final report write can rely
        // on the folder existing.
        Directory.CreateDirectory(outDir);
        try
        {
            // Every check records into the same Report. An exception in any of them skips every
            // later check and the catalogue write.
            CheckRegistry(r);
            CheckSanitizer(r);
            CheckTouched(r);
            CheckLabelEdits(r);
            CheckCases(r, testsDir, outDir);
            CheckDensityVariants(r, testsDir);
            CheckExtraSources(r);
            CheckHash(r);
            CheckSize(r);
            CheckPrintStats(r);
            CheckWindowsDefault(r);
            CheckWbDbLookup(r);
            CheckFallback(r);
            WriteCatalog(Path.Combine(outDir, "usage-keys.json"));
            r.Info("usage-keys.json записан");
        }
        catch (Exception exception)
        {
            // The exception becomes one failed check with the stack text as detail. A thrown run
            // therefore always ends in FAIL with exit code 1.
            r.Check(false, "самопроверка завершилась исключением", exception.ToString());
        }
        r.Lines.Add(string.Empty);
        // With 40 passes and no failures the line reads PASS (40 …). With 38 passes and 2 failures
        // it reads FAIL (2 из 40), the total being Passed + Failed.
        r.Lines.Add(r.Failed == 0 ? $"ИТОГ: PASS ({r.Passed} проверок)" : $"ИТОГ: FAIL ({r.Failed} из {r.Passed + r.Failed})");
        // The report is written outside the try block, so it also exists after an exception in the
        // checks.
        File.WriteAllText(Path.Combine(outDir, "selftest-report.txt"), string.Join(Environment.NewLine, r.Lines) + Environment.NewLine);
        return r.Failed == 0 ? 0 : 1;
    }

    // --- Реестр ---

    /// <summary>
    /// Реестр: полнота по модели настроек, состав ключей по разделам, открытые поля,
    /// состав хеша, имена журнала и умолчания свежей установки (в том числе по профилю).
    /// </summary>
    private static void CheckRegistry(Report r)
    {
        // Validate returns a list of problem descriptions, and an empty list means the registry is
        // complete against the settings model.
        IReadOnlyList<string> problems = UsageRegistry.Validate();
        r.Check(problems.Count == 0, $"реестр: полнота по модели settings.json ({UsageRegistry.ModelPaths().Count} путей) и целостность", string.Join("; ", problems));
        // Names interleaves Ui and PerProfile entries by their position in UsageRegistry.All, not
        // by kind. The expected array must therefore follow registry order.
        r.Check(Names(UsageKind.Ui, UsageKind.PerProfile).SequenceEqual(s_settingsKeys) && s_settingsKeys.Length == 21, "реестр: 21 ключ settings, как в задании сайту (1.6.0: + label.shiftX, label.shiftY, label.scale, label.edits, extraSources)", string.Join(",", Names(UsageKind.Ui, UsageKind.PerProfile)));
        // Collects every registry id that maps any model path under printerSettings.labelLayouts.
        // The following check requires these to be exactly the four label layout keys in order.
        string[] labelLayoutKeys = UsageRegistry.All.Where(e => e.Paths.Any(p => p.StartsWith("printerSettings.labelLayouts", StringComparison.Ordinal))).Select(e => e.Id).ToArray();
        // The expected paths must be non-empty. This ties the check to the model actually having
        // labelLayouts paths, so an empty list cannot pass vacuously.
        string[] modelLayoutPaths = UsageRegistry.ModelPaths().Where(p => p.StartsWith("printerSettings.labelLayouts.", StringComparison.Ordinal)).ToArray();
        // Also requires that no Excluded entry claims a labelLayouts path, and that the older
        // tenth-millimetre shift paths stay attached to LabelShiftX and LabelShiftY.
        r.Check(labelLayoutKeys.SequenceEqual(new[] { "settings:label.shiftX", "settings:label.shiftY", "settings:label.scale", "settings:label.edits" }) && modelLayoutPaths.Length != 0
            && UsageRegistry.All.Where(e => e.Kind == UsageKind.Excluded).All(e => !e.Paths.Any(p => p.Contains("labelLayouts", StringComparison.Ordinal)))
            && UsageRegistry.LabelShiftX.Paths.Contains("printerSettings.labelShiftXTenthMm") && UsageRegistry.LabelShiftY.Paths.Contains("printerSettings.labelShiftYTenthMm"),
            "реестр: printerSettings.labelLayouts (" + string.Join(",", modelLayoutPaths) + ") — у label.shiftX/Y, label.scale и label.edits, строки Excluded нет; прежние ключи сдвига — у label.shiftX/Y", string.Join(",", labelLayoutKeys));
        r.Check(Names(UsageKind.Printer).SequenceEqual(s_printerKeys), "реестр: 9 ключей printer (1.6.0: + windowsDefault)", string.Join(",", Names(UsageKind.Printer)));
        r.Check(Names(UsageKind.Print).SequenceEqual(s_printKeys), "реестр: 11 ключей print (1.6.0: + gdiAvgMs, gdiStartAvgMs, gdiEndAvgMs, tsplAvgMs)", string.Join(",", Names(UsageKind.Print)));
        // Matching on Since is an exact string comparison in registry order. An entry tagged with
        // the same version but placed elsewhere in the registry breaks the sequence.
        string[] ids16 = UsageRegistry.All.Where(e => e.Since == "1.6.0").Select(e => e.Id).ToArray();
        r.Check(ids16.SequenceEqual(new[] { "settings:label.shiftX", "settings:label.shiftY", "settings:label.scale", "settings:label.edits", "settings:extraSources", "printer:windowsDefault", "print:gdiAvgMs", "print:gdiStartAvgMs", "print:gdiEndAvgMs", "print:tsplAvgMs" }),
            "реестр: 10 ключей since 1.6.0 (label.shiftX/Y, label.scale, label.edits, extraSources, printer.windowsDefault, print.gdiAvgMs/gdiStartAvgMs/gdiEndAvgMs/tsplAvgMs)", string.Join(",", UsageRegistry.All.Where(e => e.Since == "1.6.0").Select(e => e.Id)));
        r.Check(Names(UsageKind.Paths).SequenceEqual(s_pathsKeys), "реестр: 3 ключа paths", string.Join(",", Names(UsageKind.Paths)));
        // Three conditions. SizeDropOrder must equal s_openIds in order. The Open-type entries,
        // sorted ordinally, must equal the same ids sorted the same way. Every Sensitive entry
        // must be Open.
        r.Check(UsageRegistry.SizeDropOrder.Select(e => e.Id).SequenceEqual(s_openIds)
            && UsageRegistry.All.Where(e => e.Type == UsageValueType.Open).Select(e => e.Id).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(s_openIds.OrderBy(x => x, StringComparer.Ordinal))
            && UsageRegistry.All.Where(e => e.Sensitive).All(e => e.Type == UsageValueType.Open),
            "реестр: 6 открытых полей (чувствительные), снимаются по размеру в порядке ошибка → пути → порт → имя",
            string.Join(",", UsageRegistry.SizeDropOrder.Select(e => e.Id)));
        // Pins hash membership entry by entry: all Print entries, paths.wbDb and
        // printer.windowsDefault are out. The printer name, the port, paths.app and paths.wbDbSet
        // are in.
        r.Check(UsageRegistry.All.Where(e => e.Kind == UsageKind.Print).All(e => !e.InHash)
            && !UsageRegistry.PathWbDb.InHash && !UsageRegistry.PrinterWindowsDefault.InHash && UsageRegistry.PathApp.InHash && UsageRegistry.PathWbDbSet.InHash
            && UsageRegistry.PrinterName.InHash && UsageRegistry.PrinterPortName.InHash,
            "реестр: в хеш не входят print.*, paths.wbDb и printer.windowsDefault; имя и порт принтера, paths.app и paths.wbDbSet входят");
        // Exactly one entry, print:lastError, may supply a raw-text getter. Adding GetRaw to any
        // other entry fails the check.
        r.Check(UsageRegistry.All.Where(e => e.GetRaw != null).Select(e => e.Id).SequenceEqual(new[] { "print:lastError" }),
            "реестр: сырой текст для сверки с ключом и id (GetRaw) — только у print.lastError");
        r.Check(Names(UsageKind.Env).SequenceEqual(s_envKeys), "реестр: 11 ключей env", string.Join(",", Names(UsageKind.Env)));
        r.Check(Names(UsageKind.Hidden).SequenceEqual(s_hiddenNames), "реестр: 17 имён hidden", string.Join(",", Names(UsageKind.Hidden)));
        // default(UsageKind) selects entries with the enum's zero value, which are compared with
        // the first four names of s_topKeys.
        r.Check(Names(default(UsageKind)).SequenceEqual(s_topKeys.Take(4)), "реестр: старые поля profile/autoPrint/extVersion/extBrowser");
        // Matches on Name rather than Id, and requires print.density to be the only entry with
        // AdminKind "detail".
        r.Check(UsageRegistry.All.Where(e => e.AdminKind == "detail").Select(e => e.Name).SequenceEqual(new[] { "print.density" }),
            "реестр: print.density — kind=detail (не кандидат на удаление), остальные settings — ui");
        // DiagName is shared by several entries, so duplicates are removed before counting.
        // Example: 14 distinct names that all appear in s_diagNames pass; a fifteenth distinct
        // name fails on the count.
        HashSet<string> diag = UsageRegistry.All.Where(e => e.DiagName != null)
            .Select(e => e.DiagName!).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        string[] diagNeeded = s_diagNames.Where(n => !diag.Contains(n)).ToArray();
        r.Check(diagNeeded.Length == 0 && diag.Count == s_diagNames.Length, "реестр: 14 имён журнала UI.SETTING (как в 1.4.0)", string.Join(",", diagNeeded));

        // Умолчание «как свежая установка»: у свежей копии настроек ни один ключ не отличим от умолчания.
        AppSettings fresh = SettingsService.CreateDefault();
        // The fixture environment keeps environment-derived values independent of the machine
        // running the test.
        UsageSource src = new(fresh, fresh.PrinterSettings, UsageEnvironment.Fixture);
        List<string> mismatch = [];
        foreach (UsageSetting e in UsageRegistry.All)
        {
            // Ui and Hidden entries are read from the fresh settings, and PerProfile entries for
            // the selected profile. Other kinds fall back to their own Default, which makes their
            // comparison trivially equal.
            object? now = e.Kind switch
            {
                UsageKind.Ui or UsageKind.Hidden => e.Get(src),
                UsageKind.PerProfile => e.GetForProfile(fresh, fresh.SelectedProfile),
                _ => e.Default,
            };
            // Only settings-backed kinds are compared. The message shows the value read and the
            // registered default.
            if ((e.Kind is UsageKind.Ui or UsageKind.PerProfile or UsageKind.Hidden) && !Equals(now, e.Default)) mismatch.Add($"{e.Id}: {now} ≠ {e.Default}");
            // PerProfile entries must match their default for every profile in ProfileOrder, not
            // just the selected one.
            if (e.Kind == UsageKind.PerProfile)
                foreach ((_, ProfileType p) in UsageRegistry.ProfileOrder)
                    if (!Equals(e.GetForProfile(fresh, p), e.Default)) mismatch.Add($"{e.Id}[{p}]");
        }
        r.Check(mismatch.Count == 0, "реестр: Default = значение свежей установки (settings и hidden)", string.Join("; ", mismatch));

        // Умолчание по профилю (default_by_profile): значение свежей установки с выбранным профилем.
        List<string> profMismatch = [];
        // Each Ui entry is checked under every profile in ProfileOrder plus an added none/None
        // pair.
        foreach (UsageSetting e in UsageRegistry.All.Where(x => x.Kind == UsageKind.Ui))
            foreach ((string pname, ProfileType p) in UsageRegistry.ProfileOrder.Append(("none", ProfileType.None)))
            {
                // A new default object is built for every entry and profile, so setting
                // SelectedProfile never carries over into the next comparison.
                AppSettings fresh2 = SettingsService.CreateDefault();
                fresh2.SelectedProfile = p;
                object? now = e.Get(new UsageSource(fresh2, fresh2.PrinterSettings, UsageEnvironment.Fixture));
                // DefaultFor(p) is the per-profile default. A mismatch records the id, the profile
                // label, the value read and the expected value.
                if (!Equals(now, e.DefaultFor(p))) profMismatch.Add($"{e.Id}[{pname}]: {now} ≠ {e.DefaultFor(p)}");
            }
        r.Check(profMismatch.Count == 0, "реестр: умолчание по профилю (default_by_profile) = значение свежей установки с этим профилем", string.Join("; ", profMismatch));
        // A concrete spot check: with a fresh install, filter.beforeDash must read true under the
        // Ozon profile and false under Manual. Both the read value and DefaultFor must agree.
        AppSettings ozFresh = SettingsService.CreateDefault();
        ozFresh.SelectedProfile = ProfileType.Ozon;
        AppSettings manFresh = SettingsService.CreateDefault();
        manFresh.SelectedProfile = ProfileType.Manual;
        object? ozBefore = UsageRegistry.FilterBeforeDash.Get(new UsageSource(ozFresh, ozFresh.PrinterSettings, UsageEnvironment.Fixture));
        object? manBefore = UsageRegistry.FilterBeforeDash.Get(new UsageSource(manFresh, manFresh.PrinterSettings, UsageEnvironment.Fixture));
        r.Check(
            Equals(ozBefore, true) && Equals(manBefore, false)
            && Equals(UsageRegistry.FilterBeforeDash.DefaultFor(ProfileType.Ozon), true)
            && Equals(UsageRegistry.FilterBeforeDash.DefaultFor(ProfileType.Manual), false),
            "реестр: свежая установка — filter.beforeDash у Ozon true, у «Выбрать область» false",
            $"ozon={ozBefore} manual={manBefore}");
    }

    /// <summary>
    /// Санитайзер отправки: тест-векторы очистки строк и версий, класса порта, виртуальных
    /// принтеров, имени очереди, текста клавиш и сверки с окружением.
    /// </summary>
    private static void CheckSanitizer(Report r)
    {
        // The fixture gets fixed user and machine names, so the environment comparisons below have
        // known values to detect.
        UsageEnvironment fix = UsageEnvironment.Fixture with { UserName = "Ivanov", MachineName = "KASSA-PC" };

        // CleanText: отклонённая строка даёт «?», пустая и null — null.
        // Длина считается до очистки: длинный ввод не обрезается, а отклоняется целиком.
        foreach ((string raw, string? want) in new (string?, string?)[]
                 {
                     ("Xprinter XP-365B", "Xprinter XP-365B"),
                     ("Xprinter\0 XP-365B\r\n", "Xprinter XP-365B"), // мусор меняется пробелом, пробелы сводятся к одному
                     ("  Gprinter   GP-1324D  ", "Gprinter GP-1324D"),
                     ("C:\\Users\\Ivanov\\drv", "?"), ("ivanov@mail.ru", "?"), ("http://x", "?"),
                     ("4607001234567", "?"), ("4607\00123456789", "?"), // штрихкоды с внутренним разделителем
                     ("Принтер этикеток", "Принтер этикеток"), ("TSC TE200 <script>", "TSC TE200 script"),
                     ("Chrome 🙂", "Chrome"), // эмодзи отбрасывается
                     ("1.10.1.0", "?"), ("Printer 192.168.10.25 tel", "?"),
                     ("Иванов +7 916 123 45 67", "?"), // телефон с внутренними пробелами
                     ("4607 001234567", "?"), ("4607.001234567", "?"),
                     ("C/Users/Ива/Documents/drv", "?"), // перевёрнутый слеш — тот же путь
                     ("/home/ivan/.config", "?"),
                     ("file///C/Users/x", "?"), // file:// без двоеточия
                     ("petr(at)mail.ru", "?"), ("ivanov.petr＠mail.ru", "?"), // без обычного @ те же приметы
                     ("192.168\0.1.5", "?"), // разорванный IP
                     ("ＸＰ-365B", "XP-365B"), // полноширинные буквы = их ASCII-форма
                     ("Generic / Text Only", "Generic / Text Only"), ("HP LaserJet Pro M404-M405 PCL 6", "HP LaserJet Pro M404-M405 PCL 6"),
                     ("Canon iR-ADV C3525/3530 PCL6", "Canon iR-ADV C3525/3530 PCL6"), ("Microsoft Print to PDF", "Microsoft Print to PDF"),
                     (new string('A', 64), new string('A', 64)), (new string('A', 65), "?"), // не длиннее 64 знаков
                     (new string('A', 60) + "\0\0BBBBBBBB", "?"), // сырой ввод длиннее 64 знаков до очистки
                     ("   ", null), (null, null),
                 })
        {
            // Exact string comparison, so a null result only matches an expected null. The detail
            // line shows what was actually returned.
            string? got = UsageSanitizer.CleanText(raw);
            r.Check(got == want, $"очистка строки «{Show(raw)}» → «{Show(want)}»", "получено «" + Show(got) + "»");
        }
        // Версия: цифры через точку и необязательный хвост после «+»; прочее — «?».
        foreach ((string raw, string? want) in new (string?, string?)[]
                 {
                     ("1.10.1.0", "1.10.1.0"), ("1.2.1", "1.2.1"), (" 1.10.1 ", "1.10.1"), ("1.10.1+a1b2c3", "1.10.1+a1b2c3"),
                     ("1.10.1 o’neil", "?"), ("ABCD EFGH IJKL MNOP", "?"),
                     ("4607-0012-34567", "?"), ("4607001 234567", "?"), // штрихкод с разделителями
                     ("/home/ivan/.config", "?"), ("Chrome", "?"), ("", null), (null, null),
                 })
        {
            // Accepts digits separated by dots with an optional "+" suffix after trimming.
            // Anything else gives "?", and empty or null input gives null.
            string? got = UsageSanitizer.CleanVersion(raw);
            r.Check(got == want, $"версия «{Show(raw)}» → «{Show(want)}»", "получено «" + Show(got) + "»");
        }
        // Класс порта.
        foreach ((string? raw, string? want) in new (string?, string?)[]
                 {
                     ("USB001", "usb"), ("COM3", "com"), ("COM3:", "com"), ("LPT1:", "lpt"),
                     ("IP_192.168.10.77", "tcp"), ("192.168.0.10", "tcp"), ("WSD-5e6f7a8b-0001", "wsd"),
                     ("PORTPROMPT:", "file"), ("nul:", "file"), ("FILE:", "file"), ("TS001", "other"), ("\\\\server\\label", "other"),
                     ("USB001,USB002", "usb"), ("DOT4_001", "usb"), (null, null), ("", null),
                 })
        {
            // Maps a port string to a class name: usb, com, lpt, tcp, wsd, file or other. Null and
            // empty give null. A comma list is classed by its first kind, and DOT4 ports count as
            // usb.
            string? got = UsagePrinterFacts.PortClass(raw);
            r.Check(got == want, $"класс порта «{Show(raw)}» → {Show(want)}", Show(got));
        }
        // IsVirtual takes the printer name and the port name. The two virtual cases pair a virtual
        // printer name with a file-type port, and the negative case is a physical printer on a USB
        // port.
        r.Check(UsagePrinterFacts.IsVirtual("Microsoft Print To PDF", "PORTPROMPT:"), "виртуальный: Microsoft Print to PDF");
        r.Check(UsagePrinterFacts.IsVirtual("Send to Microsoft OneNote 16 Driver", "nul:"), "виртуальный: OneNote");
        r.Check(!UsagePrinterFacts.IsVirtual("Xprinter XP-365B", "USB001"), "не виртуальный: Xprinter на USB");
        // A queue name equal to the driver name apart from a trailing copy suffix counts as the
        // driver name, in either language and in any letter case.
        r.Check(UsageSanitizer.QueueIsDriverName("Xprinter XP-365B (копия 1)", "Xprinter XP-365B"), "очередь «… (копия 1)» = имя драйвера");
        r.Check(UsageSanitizer.QueueIsDriverName("xprinter xp-365b (Copy 2)", "Xprinter XP-365B"), "очередь «(Copy 2)» без учёта регистра");
        r.Check(!UsageSanitizer.QueueIsDriverName("КАССА-Иванов-2", "Xprinter XP-365B"), "своё имя очереди ≠ драйвер");

        // Текст клавиши: допустимы имена клавиш, пути, кириллица, пробелы и числа отклоняются.
        foreach (string ok in new[] { "F9", "Ctrl+F10", "Ctrl+Alt+Shift+Win+PageUp", "\\", "Num*", "" })
            r.Check(UsageSanitizer.IsHotKeyText(ok), "текст клавиши «" + ok + "» допустим");
        // Rejected texts include a path, Cyrillic letters, a space, a long digit run and a digit
        // run after a modifier.
        foreach (string bad in new[] { "C:\\x", "Иванов", "a b", "1916123456", "Ctrl+9161" })
            r.Check(!UsageSanitizer.IsHotKeyText(bad), "текст клавиши «" + bad + "» отклонён");

        // Сверка с окружением:
        r.Check(!UsageSanitizer.IsSafeText("Chrome Ivanov", null, null, fix), "имя пользователя в свободной строке ловится");
        r.Check(!UsageSanitizer.IsSafeText("kassa-pc build", null, null, fix), "имя ПК (другой регистр) ловится");
        // A custom queue name that differs from the driver name is itself treated as identifying,
        // so text equal to it is rejected.
        r.Check(!UsageSanitizer.IsSafeText("КАССА-Иванов-2", "КАССА-Иванов-2", "Xprinter XP-365B", fix), "имя очереди целиком ловится");
        r.Check(UsageSanitizer.IsSafeText("Xprinter XP-365B", "Xprinter XP-365B", "Xprinter XP-365B", fix), "очередь с именем драйвера — драйвер проходит");
        // A queue name of two characters or fewer is not compared, so text containing it still
        // passes.
        r.Check(UsageSanitizer.IsSafeText("Xprinter XP-365B", "XP", "Xprinter XP-365B", fix), "короткое имя очереди (≤ 2) не сверяется");

        // Ключ лицензии, id устройства, имя пользователя без знаков препинания и имя ПК полноширинными буквами.
        r.Check(!UsageSanitizer.IsSafeText("v TEST-AAAA-BBBB-CCCC", null, null, fix), "ключ лицензии ловится");
        r.Check(!UsageSanitizer.IsSafeText("TESTAAAABBBBCCCC", null, null, fix) && !UsageSanitizer.IsSafeText("test aaaa bbbb cccc", null, null, fix), "ключ лицензии без дефисов или через пробел ловится");
        r.Check(!UsageSanitizer.IsSafeText("dev selftest device 0123456789", null, null, fix), "id устройства с другими разделителями ловится");
        // A user name with an apostrophe must still be caught when the text drops the punctuation.
        UsageEnvironment fixQ = UsageEnvironment.Fixture with { UserName = "o'neil", MachineName = "KASSA" };
        r.Check(!UsageSanitizer.IsSafeText("Chrome oneil", null, null, fixQ), "имя пользователя без знаков препинания ловится");
        // The text goes through CleanText first, which turns full-width letters into ASCII. The
        // machine name is then found in the ASCII form.
        r.Check(!UsageSanitizer.IsSafeText(UsageSanitizer.CleanText("ＫＡＳＳＡ Driver"), null, null, fixQ), "имя ПК полноширинными буквами ловится");
        r.Check(UsageSanitizer.IsSafeText("Xprinter XP-365B", null, null, fixQ), "обычный драйвер проходит");

        // Папка профиля в свободной строке ловится и при другом имени пользователя:
        r.Check(!UsageSanitizer.IsSafeText("C Users selftest-user drv", null, null, UsageEnvironment.Fixture with { UserName = "zzzz" }), "папка профиля в старой свободной строке ловится (вне открытых полей — как раньше)");

        // The open-field and print-error checks run last and share the same Report.
        CheckOpenText(r);
        CheckPrintErrors(r);
    }

    /// <summary>
    /// Filters UsageRegistry.All, so the result keeps registry order whatever order the kinds are
    /// passed in. It returns Name, not Id.
    /// </summary>
    private static string[] Names(params UsageKind[] kinds) =>
        UsageRegistry.All.Where(e => kinds.Contains(e.Kind)).Select(e => e.Name).ToArray();
}
