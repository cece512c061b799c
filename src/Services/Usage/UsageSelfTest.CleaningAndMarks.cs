/*
 * Runs self-checks of the usage telemetry and sends every result to a shared Report through
 * r.Check(condition, description, optional detail). The checks cover four areas: table-driven
 * cases for UsageSanitizer.CleanOpen and UsagePrintStats.CleanError, marking of touched settings
 * with UsageTouched.Note, and the label.edits bitmask. The bitmask is read back through
 * SettingsService defaults, LabelLayoutSettings JSON and UsageSnapshotBuilder.Build. CheckTraps
 * searches the serialized block for forbidden and required needles loaded from files next to the
 * tests. Short and Show only format values for the failure messages.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using pridevio.Models;
using pridevio.Windows.LabelEditor;

namespace pridevio.Services.Usage;

internal static partial class UsageSelfTest
{
    /// <summary>
    /// Each tuple gives an input, a length limit, the two flags passed to CleanOpen and the exact
    /// expected result. A null expected result means the cleaner must drop the value completely, as
    /// for whitespace-only or null input. The 256 and 257 'A' rows pin the limit: a string of
    /// exactly 256 characters is kept, while 257 becomes 255 characters plus "…", so the ellipsis
    /// counts toward the 256.
    /// </summary>
    private static void CheckOpenText(Report r)
    {
        // Путь, имя принтера и причина ошибки — пользовательский ввод, уходит наружу.
        // Что отрезается и что заменяется — закреплено в CleanOpen.
        string longPath = @"C:\Users\Иванов\" + string.Join(@"\", Enumerable.Repeat("папка", 60)) + @"\wb_point_db.sqlite";
        (string? Value, int Limit, bool AllowNewlines, bool TrimTail, string? Expected)[] open =
        {
            ("КАССА-Иванов-2", 256, false, false, "КАССА-Иванов-2"),
            ("IP_192.168.1.50", 256, false, false, "IP_192.168.1.50"),
            (@"\\SERVER\label", 256, false, false, @"\\SERVER\label"),
            ("WSD-5e6f7a8b-0001-4c2d-9e1f-a2b3c4d5e6f7", 256, false, false, "WSD-5e6f7a8b-0001-4c2d-9e1f-a2b3c4d5e6f7"),
            (@"C:\Users\Иванов\AppData\Roaming\com.example\wb_point_desktop\wb_point_db.sqlite", 260, false, true,
                @"C:\Users\Иванов\AppData\Roaming\com.example\wb_point_desktop\wb_point_db.sqlite"),
            (@"C:\Program Files\Numberries", 260, false, true, @"C:\Program Files\Numberries"),
            ("Xprinter\0 XP\u202E-365B\r\n", 256, false, false, "Xprinter XP-365B"),
            ("К\u200BА\u200BС\u200BС\u200BА\u2028", 256, false, false, "КАССА"),
            ("  Принтер  с  пробелами  ", 256, false, false, "Принтер  с  пробелами"),
            ("Ошибка\r\n\tпечати   на\u00A0принтере\u0007", 200, true, false, "Ошибка печати на принтере"),
            ("Принтер 🙂", 256, false, false, "Принтер 🙂"),
            ("\uD800" + "x" + "\uDC00", 256, false, false, "x"),       // непарные суррогаты уходят
            (new string('A', 256), 256, false, false, new string('A', 256)),
            (new string('A', 257), 256, false, false, new string('A', 255) + "…"),
            ("   \t ", 256, false, false, null),
            (null, 256, false, false, null),
        };
        // The deconstruction renames the fields: newlines is AllowNewlines and tail is TrimTail,
        // and they are passed to CleanOpen in that order.
        foreach (var (value, limit, newlines, tail, expected) in open)
        {
            // The same call with the same flags is used for every row, so a row differs from the
            // others only by its data.
            string? cleaned = UsageSanitizer.CleanOpen(value, limit, newlines, tail);
            // The == here is an ordinal string comparison that also treats two nulls as equal.
            // Short shortens long values before Show escapes invisible characters, so a failing
            // row stays readable on one line.
            r.Check(cleaned == expected, $"открытое поле «{Show(Short(value))}» → «{Show(Short(expected))}»", $"получено «{Show(Short(cleaned))}»");
        }
        // The path is 16 + 359 + 19 = 394 characters: the prefix, 60 folder names of 5 letters
        // joined by 59 separators, and the file-name suffix. With the fourth flag true, the result
        // is expected to keep both ends and put "…" in the middle.
        string? path = UsageSanitizer.CleanOpen(longPath, 260, false, true);
        // Exactly 260 is required, so the middle "…" is counted inside the limit, just as the tail
        // "…" is counted in the table.
        r.Check(path is not null && path.Length == 260
            && path.StartsWith(@"C:\Users\Иванов\", System.StringComparison.Ordinal)
            && path.EndsWith(@"\wb_point_db.sqlite", System.StringComparison.Ordinal) && path.Contains('…'),
            $"длинный путь ({longPath.Length} знаков) → 260: начало и конец на месте, «…» в середине", Show(Short(path)));

        // Обрезка хвоста не разрывает суррогатную пару.
        string? tailTrimmed = UsageSanitizer.CleanOpen(new string('A', 254) + "🙂B", 256, false, false);
        // The input is 254 'A', a two-char emoji and 'B', which makes 257 chars. A plain cut to
        // 255 plus "…" would leave a lone high surrogate just before the "…", and that is the
        // character this check rejects.
        r.Check(tailTrimmed is not null && !char.IsHighSurrogate(tailTrimmed[^2]) && tailTrimmed.EndsWith('…'), "обрезка не рвёт суррогатную пару");

        // Время ошибки — только «гггг-мм-ддTчч:мм:ссZ».
        r.Check(UsageSanitizer.IsUtcTime("2026-11-04T09:15:00Z") && !UsageSanitizer.IsUtcTime("2026-11-04 09:15:00")
            && !UsageSanitizer.IsUtcTime("88412") && !UsageSanitizer.IsUtcTime("2026-11-04T09:15:00Z Иванов"),
            "время ошибки — только «гггг-мм-ддTчч:мм:ссZ»");
    }

    /// <summary>Причина ошибки печати: номер и серия наклейки закрываются до обрезки, обрезка — последней.</summary>
    private static void CheckPrintErrors(Report r)
    {
        (string Raw, string Number, string Series, string? Serie, string Expected)[] cases =
        {
            ("OpenPrinter failed with Win32 error 1801.", "164", "164-1", null, "OpenPrinter failed with Win32 error 1801."),
            ("Settings to access printer 'Label-164-1' are not valid. Ячейка 164 / 164-1", "164", "164-1", null,
                "Settings to access printer 'Label-#' are not valid. Ячейка # / #"),
            // Код ошибки Win32 не закрывается, даже если совпадает с номером.
            ("WritePrinter failed with Win32 error 5.", "5", "5", null, "WritePrinter failed with Win32 error 5."),
            ("Ошибка 5 при печати этикетки 5", "5", "5", null, "Ошибка # при печати этикетки #"),
            ("Номер 88412 не напечатан: 1884120 и 88412-7 остались", "88412", "88412", null, "Номер # не напечатан: # и #-7 остались"),
            ("QR ii4607001234567 too long", "88", null, "ii4607001234567", "QR # too long"),
            // Штрихкод и КИЗ закрываются.
            ("Штрихкод 4607001234567 и КИЗ 0104607001234567215abcDEF\u001D91EE06\u001D92abcdEFGH1234ijklMNOP5678qrst=", "7", null, null,
                "Штрихкод # и КИЗ #91EE06#"),
            // Число внутри HRESULT не закрывается.
            ("Exception from HRESULT: 0x800706BA (RPC_S_SERVER_UNAVAILABLE)", "706", null, null,
                "Exception from HRESULT: 0x800706BA (RPC_S_SERVER_UNAVAILABLE)"),
            // Имя и адрес принтера остаются как есть.
            ("Принтер «КАССА-Иванов-2» на IP_192.168.1.50 недоступен", "17", null, null,
                "Принтер «КАССА-Иванов-2» на IP_192.168.1.50 недоступен"),
            // Код клиента и длинное число закрываются, «+7 916» остаётся.
            ("Код клиента 7f3a9c2e41b84d06a1 и телефон +7 916 1234567", "1", null, null,
                "Код клиента # и телефон +7 916 #"),
            // Пользовательский ввод в причине ошибки: управляющие смыты, тире и середина оставлены.
            ("\uE000x\uE101y\uE001 Label-164", "164", null, null, "xy Label-#"),
            // Обрезка — последней и хвостом назад, суррогат и «…» в счёт.
            (new string('Ж', 300), "1", null, null, new string('Ж', 199) + "…"),
            ("   ", "1", null, null, null),
        };
        // Number, Series and the fourth value are the order data that CleanError must mask with
        // "#". The expected strings show that digits inside longer numbers, Win32 codes and
        // HRESULT hex stay untouched.
        foreach (var (raw, number, series, serie, expected) in cases)
        {
            // The limit 200 covers the 300-'Ж' row: masking runs first and then the tail is cut to
            // 199 characters plus "…", which is 200 in total.
            string? cleaned = UsagePrintStats.CleanError(raw, number, series, serie, 200);
            // Each failure message shows the order number so that rows using the same raw text can
            // be told apart.
            r.Check(cleaned == expected, $"ошибка печати «{Show(Short(raw))}» (номер {number}) → «{Show(Short(expected))}»",
                $"получено «{Show(Short(cleaned))}»");
        }
    }

    /// <summary>Длинные значения в сообщение не целиком — иначе счётчики уложат в одну строку.</summary>
    private static string Short(string? text) =>
        text is not null && text.Length > 90 ? text[..60] + $"…({text.Length})…" + text[^20..] : text;

    /// <summary>Разделители строк, управляющие, форматные, суррогаты и знаки частного использования показываются как \uXXXX.</summary>
    private static string Show(string? text)
    {
        // A null result is shown as the word null, so it is not mistaken for an empty string in
        // the report.
        if (text is null) return "null";
        // The capacity is only a starting size, since escapes make the output longer than the
        // input.
        var sb = new System.Text.StringBuilder(text.Length);
        var escaped = text.Replace("\0", "\\0").Replace("\r", "\\r").Replace("\n", "\\n");
        // The loop works on single UTF-16 chars, not on code points.
        for (int i = 0; i < escaped.Length; i++)
        {
            var ch = escaped[i];
            var cat = char.GetUnicodeCategory(ch);
            if (cat is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format
                or System.Globalization.UnicodeCategory.Surrogate or System.Globalization.UnicodeCategory.PrivateUse
                or System.Globalization.UnicodeCategory.LineSeparator or System.Globalization.UnicodeCategory.ParagraphSeparator)
                sb.Append("\\u").Append(((int)ch).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            else
                sb.Append(ch);
        }
        // The result is for messages only and never goes into the data being checked.
        return sb.ToString();
    }

    /// <summary>
    /// Note returns true only when it adds at least one key to settings.UsageTouched.
    /// </summary>
    private static void CheckTouched(Report r)
    {
        // Fresh defaults make sure the touched list starts empty; the check on saved asserts a
        // count of 0.
        var settings = SettingsService.CreateDefault();
        // The reference is kept so a later check can show that Note swaps in a new list instead of
        // adding to this one, which stays empty.
        List<string>? saved = settings.UsageTouched;

        // One registry entry marks two keys: density also records print.tone.
        bool firstNote = UsageTouched.Note(settings, UsageRegistry.PrintDensity);
        // The key order is not asserted, only the count and membership.
        r.Check(firstNote && settings.UsageTouched is { Count: 2 }
            && settings.UsageTouched.Contains("print.density") && settings.UsageTouched.Contains("print.tone"),
            "touched: насыщенность отмечает print.density и print.tone", string.Join(",", settings.UsageTouched ?? []));
        // Список заменяется копией, не меняется на месте.
        r.Check(!ReferenceEquals(saved, settings.UsageTouched) && saved is { Count: 0 },
            "touched: список заменяется копией (не меняется на месте)");
        // print.tone was already added by the density note, so this call must return false and add
        // no duplicate.
        r.Check(!UsageTouched.Note(settings, UsageRegistry.PrintTone), "touched: повтор не добавляет");
        // Принтер, скрытое и среда не шаблоны настроек — не отмечаются.
        r.Check(!UsageTouched.Note(settings, UsageRegistry.PrinterSelected) && !UsageTouched.Note(settings, UsageRegistry.HiddenCopies)
            && !UsageTouched.Note(settings, UsageRegistry.EnvTheme),
            "touched: принтер, hidden и env не отмечаются");

        // Ручная правка файла до null — отметка снова заводит список.
        settings.UsageTouched = null;
        // Setting the list to null copies a hand-edited settings file. Note must create a new list
        // holding one key, and the next check then expects 3 keys after label.scale and
        // label.edits are added.
        r.Check(UsageTouched.Note(settings, UsageRegistry.LabelDate) && settings.UsageTouched is { Count: 1 },
            "touched: из null (ручная правка файла)");

        // label.scale и label.edits отмечаются.
        r.Check(UsageTouched.Note(settings, UsageRegistry.LabelScale) && UsageTouched.Note(settings, UsageRegistry.LabelEdits)
            && settings.UsageTouched is { Count: 3 } && settings.UsageTouched.Contains("label.scale")
            && settings.UsageTouched.Contains("label.edits"),
            "touched: label.scale и label.edits отмечаются", string.Join(",", settings.UsageTouched ?? []));
    }

    /// <summary>
    /// label.edits: биты маски по договору с сайтом, чтение наборов вёрстки из настроек
    /// и перенос правки во все виды этикетки.
    /// </summary>
    private static void CheckLabelEdits(Report r)
    {
        // Таблица битов переносима на сайт без пересборки: это 0..12 с явными значениями.
        (LabelEditMarks Mark, int Bit)[] marks =
        {
            (LabelEditMarks.Number, 1), (LabelEditMarks.Qr, 2), (LabelEditMarks.Date, 4), (LabelEditMarks.Site, 8),
            (LabelEditMarks.DateSide, 16), (LabelEditMarks.DateBottom, 32), (LabelEditMarks.VariantsWithQr, 64),
            (LabelEditMarks.VariantsWithoutQr, 128), (LabelEditMarks.NumberBesideQr, 256), (LabelEditMarks.NumberAboveQr, 512),
            (LabelEditMarks.OtherSets, 1024), (LabelEditMarks.FrameOtherPrinter, 2048),
            (LabelEditMarks.ClientIdReserved, 4096),
        };
        // The table holds 13 single bits, 1 through 4096, which are bits 0 to 12. The enum must
        // have exactly one more member than the table, so adding any other member fails this
        // check.
        r.Check(marks.All(m => (int)m.Mark == m.Bit) && Enum.GetValues<LabelEditMarks>().Length == marks.Length + 1,
            "label.edits: биты маски 0–12 по договору с сайтом (12 — запас под «ID клиента»)",
            string.Join(",", Enum.GetValues<LabelEditMarks>().Select(m => $"{m}={(int)m}")));

        // Чтение через настоящий путь «Сохранить»: settings.json из поля «Набор вёрстки»
        // (и отсутствующий файл, frame — вид без правок), потом UsageSnapshotBuilder.Build.
        (string Case, string? Json, string PrinterAtSave, int Marks, int FrameX, int FrameY, int FrameScale)[] cases =
        {
            ("наборов нет", null, "Xprinter XP-365B", 0, 0, 0, 100),
            ("номер без QR",
             @"{""43x25"":{""edits"":{""noqr.free.row/number"":""0,5,100""}}}", "Xprinter XP-365B", 129, 0, 0, 100),
            ("номер слева от QR",
             @"{""43x25"":{""edits"":{""corner.beside.side/number"":""0,0,110""}}}", "Xprinter XP-365B", 1 | 64 | 256, 0, 0, 100),
            ("номер над QR",
             @"{""43x25"":{""edits"":{""corner.above.row/number"":""5,0,100""}}}", "Xprinter XP-365B", 1 | 64 | 512, 0, 0, 100),
            ("номер над QR (stack, 2 строки даты)",
             @"{""43x25"":{""edits"":{""stack.above.rows2/number"":""5,0,100""}}}", "Xprinter XP-365B", 1 | 64 | 512, 0, 0, 100),
            // Раскладка 1.4.0 в сохранённом наборе — номер в углу, подпись «beside».
            ("номер слева от QR (раскладка 1.4.0)",
             @"{""43x25"":{""edits"":{""old.beside.none/number"":""5,0,100""}}}", "Xprinter XP-365B", 1 | 64 | 256, 0, 0, 100),
            ("QR-код",
             @"{""43x25"":{""edits"":{""corner.above.row/qr"":""0,0,1""}}}", "Xprinter XP-365B", 2 | 64, 0, 0, 100),
            ("дата сбоку у QR",
             @"{""43x25"":{""edits"":{""corner.beside.side/date"":""0,-5,110""}}}", "Xprinter XP-365B", 4 | 64 | 16, 0, 0, 100),
            ("дата сбоку без QR",
             @"{""43x25"":{""edits"":{""noqr.free.side/date"":""0,-5,100""}}}", "Xprinter XP-365B", 4 | 128 | 16, 0, 0, 100),
            ("дата снизу строкой без QR",
             @"{""43x25"":{""edits"":{""noqr.free.row/date"":""0,5,100""}}}", "Xprinter XP-365B", 4 | 128 | 32, 0, 0, 100),
            ("дата снизу в две строки у QR",
             @"{""43x25"":{""edits"":{""stack.above.rows2/date"":""0,0,90""}}}", "Xprinter XP-365B", 4 | 64 | 32, 0, 0, 100),
            ("надпись без QR",
             @"{""43x25"":{""edits"":{""noqr.free.none/site"":""0,0,90""}}}", "Xprinter XP-365B", 8 | 128, 0, 0, 100),
            ("надпись у QR",
             @"{""43x25"":{""edits"":{""corner.beside.row/site"":""0,3,100""}}}", "Xprinter XP-365B", 8 | 64, 0, 0, 100),
            ("неизвестные слова вида и элемента (хранятся, не считаются)",
             @"{""43x25"":{""edits"":{""corner.mid.row/number"":""0,5,100"",""noqr.free.row/clientid"":""1,2,3"",""corner.above.row/stamp"":""0,0,90""}}}",
             "Xprinter XP-365B", 0, 0, 0, 100),
            // Принтер в наборе сравнивается без учёта регистра и пробелов.
            ("рамка, тот же принтер", @"{""43x25"":{""frame"":""-15,5,95"",""printer"":""Xprinter XP-365B""}}", "Xprinter XP-365B", 0, -15, 5, 95),
            ("рамка зажата при чтении", @"{""43x25"":{""frame"":""-99,99,150"",""printer"":""Xprinter XP-365B""}}", "Xprinter XP-365B", 0, -50, 50, 110),
            ("рамка, другой принтер", @"{""43x25"":{""frame"":""10,0,100"",""printer"":""Godex G500""}}", "Xprinter XP-365B", 2048, 10, 0, 100),
            ("рамка, тот же принтер другим регистром и с пробелами", @"{""43x25"":{""frame"":""10,0,100"",""printer"":"" xprinter xp-365b ""}}", "Xprinter XP-365B", 0, 10, 0, 100),
            ("рамка, принтер в программе не выбран", @"{""43x25"":{""frame"":""10,0,100"",""printer"":""Godex G500""}}", "", 2048, 10, 0, 100),
            ("рамка без имени принтера", @"{""43x25"":{""frame"":""10,0,100""}}", "Xprinter XP-365B", 0, 10, 0, 100),
            ("правки без рамки — имя принтера не хранится", @"{""43x25"":{""printer"":""Godex G500"",""edits"":{""noqr.free.row/site"":""0,0,90""}}}", "Xprinter XP-365B", 136, 0, 0, 100),
            // Другой размер и ориентация — не биты активного: «вид этикетки» у сайта.
            ("только набор другого размера", @"{""58x40"":{""frame"":""-30,20,90"",""printer"":""Godex G500"",""edits"":{""noqr.free.row/number"":""10,10,120""}}}",
                "Xprinter XP-365B", 1024, 0, 0, 100),
            ("только набор другой ориентации", @"{""43x25L"":{""frame"":""10,0,95""}}", "Xprinter XP-365B", 1024, 0, 0, 100),
            ("активный и другой размер", @"{""58x40"":{""frame"":""-30,20,90""},""43x25"":{""frame"":""5,0,100"",""edits"":{""corner.above.row/qr"":""0,0,-1""}}}",
                "Xprinter XP-365B", 1090, 5, 0, 100),
            // Всё сразу: в маске каждый бит, кроме запасного 4096.
            ("всё сразу (наибольшее в 1.6.0)",
             "{\"43x25\":{\"frame\":\"-50,-50,110\",\"printer\":\"Godex G500\",\"edits\":{"
             + "\"corner.beside.side/date\":\"0,-5,110\",\"noqr.free.row/date\":\"0,5,100\","
             + "\"corner.above.row/number\":\"0,5,100\",\"corner.beside.row/number\":\"5,0,105\","
             + "\"corner.above.row/qr\":\"-10,0,1\",\"noqr.free.side/site\":\"0,0,90\"}},"
             + "\"58x40L\":{\"frame\":\"0,10,96\"}}",
             "Xprinter XP-365B", 4095, -50, -50, 110),
        };
        // Failures are collected so that one Check reports every failed case together.
        var problems = new List<string>();
        foreach (var c in cases)
        {
            // Each case starts from new defaults, so no layout or printer name carries over from
            // the case before.
            var settings = SettingsService.CreateDefault();
            settings.SelectedProfile = ProfileType.Ozon;
            var printer = settings.PrinterSettings;
            printer.PrinterName = c.PrinterAtSave;
            // The active label is 43 by 25 in portrait, so only the "43x25" set counts. Sets such
            // as "58x40" or "43x25L" add nothing but bit 1024.
            printer.LabelWidthMm = 43; printer.LabelHeightMm = 25;
            printer.SizePresetId = "custom"; printer.IsLandscape = false;
            // The case JSON is wrapped as {"v":1,"sets":...}. When the case JSON is missing, or
            // deserializing gives null, the Empty layout is used.
            printer.LabelLayouts = c.Json is null ? LabelLayoutSettings.Empty
                : JsonSerializer.Deserialize<LabelLayoutSettings>($"{{\"v\":1,\"sets\":{c.Json}}}") ?? LabelLayoutSettings.Empty;
            // Build runs the same snapshot path that is used on save, with the fixed test
            // environment.
            var snapshot = UsageSnapshotBuilder.Build(new UsageSource(settings, printer, UsageEnvironment.Fixture));
            var readBack = snapshot.Usage?["settings"];
            // The explicit JsonNode conversion gives null for a missing node, and a null never
            // equals the expected int.
            int? readMarks = (int?)readBack?["label.edits"];
            int? shiftX = (int?)readBack?["label.shiftX"];
            int? shiftY = (int?)readBack?["label.shiftY"];
            int? scale = (int?)readBack?["label.scale"];
            // Both readings must agree: the value serialized in the snapshot and
            // CurrentLabelEditMarks on the printer. For example, 129 = 1 (number) + 128 (variant
            // without QR), and 1090 = 1024 + 64 + 2. A frame of -99,99,150 must read back clamped
            // to -50,50,110, and a missing frame reads 0,0,100.
            if (readMarks != c.Marks || shiftX != c.FrameX || shiftY != c.FrameY || scale != c.FrameScale
                || snapshot.Errors.Count > 0 || (int)printer.CurrentLabelEditMarks() != c.Marks)
                problems.Add($"{c.Case}: маска {readMarks} (ждали {c.Marks}), сдвиг {shiftX},{shiftY} (ждали {c.FrameX},{c.FrameY}), размер {scale} (ждали {c.FrameScale}), errors={string.Join(",", snapshot.Errors)}");
        }
        // The description uses cases.Length, so adding a case updates the reported count by
        // itself.
        r.Check(problems.Count == 0, "label.edits / label.shiftX / label.shiftY / label.scale: " + cases.Length
            + " случаев через чтение settings.json — каждый бит маски отдельно, "
            + "только активный набор (другой размер или ориентация — только бит 1024), "
            + "неизвестные слова не считаются, «другой принтер» без учёта регистра и пробелов", string.Join("; ", problems));

        // Сравнение правок набора для отметки при «Сохранить» — порядок и рамка не важны, правка важна.
        var numberOld = new LabelVariantKey("corner", "above", "row");
        // Two keys are shared by the comparison check and the spread check below.
        var siteNoQr = new LabelVariantKey("noqr", "free", "row");
        // one and other hold the same two edits, added in opposite order.
        var one = LabelSet.Empty.WithEdit(numberOld, LabelElement.Number, LabelElement.Number.Normalize(0, 5, 100))
            .WithEdit(siteNoQr, LabelElement.Site, LabelElement.Site.Normalize(0, 0, 90));
        var other = LabelSet.Empty.WithEdit(siteNoQr, LabelElement.Site, LabelElement.Site.Normalize(0, 0, 90))
            .WithEdit(numberOld, LabelElement.Number, LabelElement.Number.Normalize(0, 5, 100));
        // moved differs only in the site scale, 90 changed to 95. That change alone must make the
        // two sets compare as different.
        var moved = other.WithEdit(siteNoQr, LabelElement.Site, LabelElement.Site.Normalize(0, 0, 95));
        // Null and Empty are treated as equal. A set with edits never equals null, and adding a
        // frame with a printer name does not change the result.
        r.Check(LabelSet.SameEdits(one, other) && !LabelSet.SameEdits(one, moved)
            && LabelSet.SameEdits(null, LabelSet.Empty) && !LabelSet.SameEdits(null, one)
            && LabelSet.SameEdits(one.WithFrame(LabelFrame.Create(5, 0, 100), "Xprinter XP-365B"), one),
            "label.edits: сравнение правок набора для отметки при «Сохранить» — порядок и рамка не важны, изменённое значение важно");

        // Правка «во всех видах»: EditorSession.Spread переносит правку во все варианты, где элемент есть.
        var keys = new[]
        {
            new LabelVariantKey("corner", "beside", "side"),
            numberOld, new LabelVariantKey("corner", "beside", "row"),
            new LabelVariantKey("noqr", "free", "side"), siteNoQr,
        };
        (LabelElement Element, int Mask, int Edits)[] expect =
        {
            (LabelElement.Number, 961, 5),
            (LabelElement.Date, 1013, 10),
            (LabelElement.Qr, 1015, 13),
            (LabelElement.Site, 1023, 18),
        };
        // The set grows with each round, because every element is spread on top of the edits made
        // before it.
        var spread = LabelSet.Empty;
        var problemsSpread = new List<string>();
        // Each row gives the expected cumulative mask and edit count after that element is spread.
        foreach (var (element, mask, edits) in expect)
        {
            // The set before the edit is passed to Spread so it can find what changed.
            var before = spread;
            // The edit is made only under numberOld. QR gets a scale of 1, while the other
            // elements use 110.
            var edited = spread.WithEdit(numberOld, element, element.Normalize(5, -5, element == LabelElement.Qr ? 1 : 110));
            // The keys list gives the variants that Spread may copy the edit to; it copies only
            // where the element exists.
            spread = EditorSession.Spread(before, edited, numberOld, element, keys);
            // The mask is computed with the same printer name that the frame check uses, so bit
            // 2048 never shows up here.
            int got = (int)LabelLayoutSettings.Empty.With("43x25", spread).EditMarks("43x25", "Xprinter XP-365B");
            // For example, number 961 = 1+64+128+256+512 across all 5 keys. Date then adds 4+16+32
            // for 1013, QR adds 2 for 1015 and site adds 8 for 1023. The edit counts grow 5, 10,
            // 13, 18 because QR exists only in the 3 corner variants.
            if (got != mask || spread.Edits.Count != edits)
                problemsSpread.Add($"{element}: маска {got} (ждали {mask}), правок {spread.Edits.Count} (ждали {edits})");
        }
        r.Check(problemsSpread.Count == 0, "label.edits: правка «во всех видах» (EditorSession.Spread) — биты всех видов, где элемент есть: номер 961, + дата 1013, + QR 1015, + надпись 1023",
            string.Join("; ", problemsSpread));
    }

    /// <summary>Прогон только ловушек: рядом с тестами лежит файл-маркер.</summary>
    private static bool IsTrapsOnly(string testsDir) => File.Exists(Path.Combine(testsDir, TrapsOnlyMarker));

    /// <summary>
    /// Batches returns the needle strings from the files with the given suffix. A suffix with no
    /// entries skips its check entirely.
    /// </summary>
    private static void CheckTraps(Report r, string testsDir, string name, string? actualText, string sentText, JsonObject usage)
    {
        var forbidden = Batches(testsDir, ".forbidden.json");
        // Forbidden needles must be absent from both the displayed text and the sent text.
        if (forbidden.Length > 0)
        {
            // A null actualText counts as no match, and only the sent text is searched.
            var leaked = forbidden.Where(needle =>
                actualText?.Contains(needle, StringComparison.Ordinal) == true
                || sentText.Contains(needle, StringComparison.Ordinal)).ToArray();
            r.Check(leaked.Length == 0, $"{name}: ни одной из {forbidden.Length} ловушек в блоке", string.Join(" | ", leaked));
        }
        // Ловушки старого блока в выводе 1.6.0 уже не встречаются — проверяется, что и негде им взяться:
        // из вывода убираются открытые поля, остальное (этикетка, драйвер, браузер) обязано быть чистым.
        var forbiddenOld = Batches(testsDir, ".forbidden-old.json");
        // These needles are searched only outside the open fields, because open fields may
        // legitimately carry user-typed text.
        if (forbiddenOld.Length > 0)
        {
            // The usage object with the open fields removed is the only thing searched for the old
            // needles.
            var outside = UsageSnapshotBuilder.WithoutOpenFields(usage);
            // The same object is serialized twice, once with each set of options, so a needle is
            // caught in whichever text encoding it appears.
            var outsideText = JsonSerializer.Serialize(outside, s_pretty);
            // The null-forgiving cast expects WithoutOpenFields to return a JsonObject.
            var outsideSent = (outside as JsonObject)!.ToJsonString(UsageSnapshotBuilder.RequestJsonOptions);
            var leaked = forbiddenOld.Where(needle => outsideText.Contains(needle, StringComparison.Ordinal)
                || outsideSent.Contains(needle, StringComparison.Ordinal)).ToArray();
            // Any needle found is listed in the detail so the leaking value is visible.
            r.Check(leaked.Length == 0, $"{name}: ни одной из {forbiddenOld.Length} ловушек вне открытых полей (драйвер, версии, браузер, настройки)", string.Join(" | ", leaked));
        }
        var required = Batches(testsDir, ".required.json");
        // Required needles must appear verbatim in the sent text, which proves the open fields
        // were not changed on the way out.
        if (required.Length > 0)
        {
            // Only sentText is searched here, not actualText.
            var missing = required.Where(needle => !sentText.Contains(needle, StringComparison.Ordinal)).ToArray();
            r.Check(missing.Length == 0, $"{name}: все {required.Length} обязательных значений открытых полей пришли как есть", string.Join(" | ", missing));
        }
    }
}
