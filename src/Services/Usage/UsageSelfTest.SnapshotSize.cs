/*
 * Builds a snapshot from worst-case settings and environments and checks its size limit, the order
 * in which optional fields are dropped, and the "size" error. The checks then shrink the limit to
 * see the fallback behaviour. WorstSettings supplies the settings object. CheckSize builds several
 * snapshots from it, and the text helpers fill fields to their length limits. OpenPresent,
 * DropsInOrder and Describe inspect the result. The last helpers fake server replies and run
 * UsageV2Fallback synchronously against a fake server, so fallback sending can be tested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services.Usage;

/// <summary>
/// Проверки снимка использования 1.6.0: худший случай по размеру и помощники для проверки фоллбэка.
/// </summary>
internal static partial class UsageSelfTest
{
    /// <summary>
    /// Худший случай: всё touched, подстройки макета вне нормали, дополнительные источники включены.
    /// </summary>
    private static AppSettings WorstSettings()
    {
        // Starts from defaults and overrides every group, so each field differs from its default
        // and is written into the snapshot.
        var s = SettingsService.CreateDefault();
        s.SelectedProfile = ProfileType.Wildberries;
        s.PrinterSettings.PrinterName = "Очередь";
        s.PrinterSettings.Copies = 3;
        s.PrinterSettings.BoldFont = false;
        s.PrinterSettings.FontSize = 20;
        var p = s.PrinterSettings;
        var sideT = new LabelVariantKey("corner", "beside", "side");
        var qr = new LabelVariantKey("corner", "beside", "row");
        var above = new LabelVariantKey("corner", "above", "row");
        var free = new LabelVariantKey("noqr", "free", "row");
        // The frame shift and scale are outside the normal range, and each edit is normalized from
        // out-of-range input. This gives six edits spread over four variant keys.
        var linked = LabelSet.Empty.WithFrame(LabelFrame.Create(-50, -50, 110), "Godex G500")
            .WithEdit(sideT, LabelElement.Date, LabelElement.Date.Normalize(-100, -100, 150))
            .WithEdit(free, LabelElement.Date, LabelElement.Date.Normalize(-100, -100, 150))
            .WithEdit(qr, LabelElement.Number, LabelElement.Number.Normalize(-100, -100, 150))
            .WithEdit(above, LabelElement.Number, LabelElement.Number.Normalize(-100, -100, 150))
            .WithEdit(above, LabelElement.Qr, LabelElement.Qr.Normalize(-100, -100, 6))
            .WithEdit(free, LabelElement.Site, LabelElement.Site.Normalize(-100, -100, 150));
        // KeyFor reads p after the printer fields above are set. The second layout sits under that
        // key, next to a plain "58x40L" layout.
        p.LabelLayouts = LabelLayoutSettings.Empty
            .With("58x40L", LabelSet.Empty.WithFrame(LabelFrame.Create(5, 5, 100), null))
            .With(LabelLayoutSettings.KeyFor(p), linked);

        var c = s.CaptureSettings;
        c.UseOcr = false;
        c.CaptureIntervalMs = 300;
        c.MinDisappearanceFrames = 2;
        c.ChangeThresholdPercent = 11;
        c.StopThresholdPercent = 80;
        c.FramesAboveStopThresholdBeforePause = 9;
        c.FramesBelowResumeThreshold = 4;
        c.MinDuplicateChangePercent = 5;
        c.MinDuplicateIntervalMs = 900;
        c.PostPrintIgnoreMs = 100;

        var wb = s.WbMonitorSettings;
        wb.PollIntervalMs = 150;
        wb.ScanWaitMs = 4000;
        wb.MinScanLength = 7;
        // A path that is set but points at nothing, so the report has to describe a missing
        // database.
        wb.DbPath = "x"; // задано, не найдено

        s.ExtraSources.Wildberries.Ozon = true;
        s.ExtraSources.Wildberries.Yandex = true;
        s.ExtraSources.Wildberries.Avito = true;

        // Marks every touchable registry entry as touched, so every touched flag adds to the size.
        foreach (var setting in UsageRegistry.All.Where(e => e.Touchable))
            UsageTouched.Note(s, setting);
        return s;
    }

    private static void CheckSize(Report r)
    {
        var settings = WorstSettings();
        // Device strings are 64 characters long and flags are set to non-default values, which
        // makes the ASCII environment as large as it gets.
        var worsener = UsageEnvironment.Fixture with
        {
            PrinterDriver = new string('D', 64),
            WbPointVer = "12345.1234+" + new string('W', 40),
            ExtVersion = "1234.12345-" + new string('V', 40),
            ExtBrowser = new string('B', 64),
            ExtYandex = true,
            LastChannel = "fallback",
            Dpi = 175,
            Monitors = 12,
            PrinterPort = "IP_10.0.0.1",
            FastProbe = "ok",
            WindowsDefaultPrinter = "unknown",
        };
        // Paths are nulled here, so `all` measures only the older fields without paths.
        var sourceWorsener = new UsageSource(settings, settings.PrinterSettings, worsener with { AppFolder = null, WbDbPath = null });
        var all = UsageSnapshotBuilder.Build(sourceWorsener);
        // This changes the shared settings object after `all` was built. Every later source sees
        // the 256-character printer name and the 260-character database path.
        settings.PrinterSettings.PrinterName = MaxText('N', 256, string.Empty);
        settings.WbMonitorSettings.DbPath = MaxText('S', 260, "\\");

        // Open fields are filled to their length limits, and print counters are int.MaxValue so
        // each number takes the most digits.
        var perDevice = worsener with
        {
            PrinterPort = MaxText('P', 256, string.Empty),
            AppFolder = MaxText('A', 260, "\\"),
            WbDbPath = MaxText('W', 260, "\\"),
            Print = new UsagePrintSnapshot(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue, MaxText('E', 200, " "), "2026-11-04T09:15:00Z")
            {
                GdiAvgMs = int.MaxValue,
                TsplAvgMs = int.MaxValue,
                GdiStartAvgMs = int.MaxValue,
                GdiEndAvgMs = int.MaxValue,
            },
        };
        var src = new UsageSource(settings, settings.PrinterSettings, perDevice);
        var worst = UsageSnapshotBuilder.Build(src);
        // The ASCII worst case must fit in 4096 bytes with no errors and every open field kept.
        r.Check(worst.Usage is not null && worst.Bytes <= 4096 && worst.Errors.Count == 0 && OpenPresent(worst.Usage).Count == s_openIds.Length,
            $"размер: худший случай ASCII (все hidden/touched, строки по 64, открытые поля по пределу) — {worst.Bytes} байт ≤ 4096, без потерь",
            $"{string.Join(",", worst.Errors)} {worst.Bytes}");
        var blockWorst = worst.Usage?["settings"];
        // Both builds must report the same shifts, scale and edits mask. The mask is the same
        // whether or not paths and long names are present.
        r.Check((int?)blockWorst?["label.shiftX"] == -50
            && (int?)blockWorst?["label.shiftY"] == -50
            && (int?)blockWorst?["label.scale"] == 110
            && (int?)blockWorst?["label.edits"] == 4095
            && (int?)all.Usage?["settings"]?["label.edits"] == 4095,
            "размер: худший случай — label.shiftX/Y −50, label.scale 110, label.edits 4095 (все биты 1.6.0)",
            $"{blockWorst?["label.shiftX"]}/{blockWorst?["label.shiftY"]}/{blockWorst?["label.scale"]}/{blockWorst?["label.edits"]}");

        // Only the error text changes to Cyrillic. Cyrillic letters take two bytes each in UTF-8,
        // so the same 200 characters push the block over the limit.
        var overflow = UsageSnapshotBuilder.Build(new UsageSource(settings, settings.PrinterSettings,
            perDevice with { Print = perDevice.Print with { LastError = new string('Ж', 200) } }));
        // Only print.lastError may go: its timestamp stays, and exactly one open field is missing.
        r.Check(overflow.Usage is not null && overflow.Errors.Contains("size") && overflow.Usage["print"]?["lastError"] is null
                && overflow.Usage["print"]?["lastErrorAt"] is not null && OpenPresent(overflow.Usage).Count == s_openIds.Length - 1,
            $"размер: не влезает ошибка — снята только print.lastError ({overflow.Bytes} байт)",
            Describe(overflow));

        // Both paths are Cyrillic, so dropping the error alone is not enough.
        var sourceCyrillicPaths = new UsageSource(settings, settings.PrinterSettings,
            perDevice with { AppFolder = MaxText('Ж', 260, "\\"), WbDbPath = MaxText('Ж', 260, "\\") });
        var cyrillicPaths = UsageSnapshotBuilder.Build(sourceCyrillicPaths);
        // Both paths are dropped in order, while the port and printer name survive.
        r.Check(cyrillicPaths.Usage is not null && cyrillicPaths.Errors.Contains("size") && cyrillicPaths.Bytes <= 4096
                && DropsInOrder(cyrillicPaths.Usage)
                && cyrillicPaths.Usage["paths"]?["app"] is null && cyrillicPaths.Usage["paths"]?["wbDb"] is null
                && cyrillicPaths.Usage["printer"]?["portName"] is not null && cyrillicPaths.Usage["printer"]?["name"] is not null,
            $"размер: кириллические пути — сняты по порядку ошибка → свой путь → папка программы → найденная база, порт и имя остались ({cyrillicPaths.Bytes} байт)",
            Describe(cyrillicPaths));

        // Every free string and path is Cyrillic at its length limit.
        var cyrillic = perDevice with
        {
            PrinterDriver = new string('Ж', 64),
            ExtVersion = new string('Ж', 80),
            ExtBrowser = new string('Ж', 64),
            WbPointVer = new string('Ж', 80),
            PrinterPort = new string('Ж', 256),
            AppFolder = MaxText('Ж', 260, "\\"),
            WbDbPath = MaxText('Ж', 260, "\\"),
            Print = perDevice.Print with { LastError = new string('Ж', 200) },
        };
        // A fresh settings object, so the earlier checks' settings are left untouched.
        var worstAll = WorstSettings();
        worstAll.PrinterSettings.PrinterName = new string('Ж', 256);
        worstAll.WbMonitorSettings.DbPath = MaxText('Ж', 260, "\\");
        var all2 = UsageSnapshotBuilder.Build(new UsageSource(worstAll, worstAll.PrinterSettings, cyrillic));
        // Open fields may be dropped, but only from the front of the order, and the driver string
        // must remain.
        r.Check(all2.Usage is not null && all2.Bytes <= 4096 && all2.Errors.Contains("size")
                && DropsInOrder(all2.Usage) && all2.Usage["printer"]?["driver"] is not null,
            $"размер: всё кириллицей по пределу — {all2.Bytes} байт, открытые поля сняты по порядку (errors=size), драйвер остался",
            Describe(all2));
        // With a limit of 2176 every open field and free string has to be removed, including the
        // driver and extBrowser.
        var emptyCyrillic = UsageSnapshotBuilder.Build(new UsageSource(worstAll, worstAll.PrinterSettings, cyrillic), 2176);
        r.Check(emptyCyrillic.Usage is not null && emptyCyrillic.Bytes <= 2176 && OpenPresent(emptyCyrillic.Usage).Count == 0
                && emptyCyrillic.Usage["printer"]?["driver"] is null && emptyCyrillic.Usage["extBrowser"] is null
                && emptyCyrillic.Errors.Contains("size"),
            $"размер: при пределе 2176 — сняты все открытые поля и свободные строки ({emptyCyrillic.Bytes} байт)",
            Describe(emptyCyrillic));
        // At 500 bytes even the stripped block does not fit, so Usage must be null while "size" is
        // still recorded.
        var none = UsageSnapshotBuilder.Build(new UsageSource(worstAll, worstAll.PrinterSettings, cyrillic), 500);
        r.Check(none.Usage is null && none.Errors.Contains("size"), "размер: не влезает и без строк — блок не уходит (проверка идёт телом 1.4.0)", null);

        // The dropped open ids are found as s_openIds minus those still present in all2.
        r.Info($"размер: прежние поля в худшем случае ASCII — {all.Bytes} байт; с открытыми полями по пределу (ASCII) — {worst.Bytes}; " +
               $"не влезла ошибка — {overflow.Bytes}; кириллические пути — {cyrillicPaths.Bytes}; всё кириллицей — {all2.Bytes} (снято: {string.Join(",", s_openIds.Except(OpenPresent(all2.Usage)))}); " +
               $"предел 4096");
    }

    /// <summary>Строка длины <paramref name="length"/> из <paramref name="letter"/>, каждый десятый символ — <paramref name="sep"/>.</summary>
    private static string MaxText(char letter, int length, string sep)
    {
        // Works through the index i and not the builder length, so the separator falls on every
        // tenth step. For example, MaxText('A', 25, "\\") gives nine A's, a backslash, nine A's, a
        // backslash and then five A's. An empty separator gives letters only.
        var builder = new StringBuilder(length);
        var i = 0;
        while (builder.Length < length)
        {
            builder.Append(sep.Length > 0 && i % 10 == 9 ? sep : letter.ToString());
            i++;
        }
        // Trims to length in case the last appended piece overshoots.
        return builder.ToString(0, length);
    }

    /// <summary>Открытые поля, присутствующие в блоке usage (по группам и именам).</summary>
    private static List<string> OpenPresent(JsonObject usage) =>
        s_openIds.Where(id =>
        {
            // Each id has the form "group:name". Only the first two parts are used as the group
            // key and the field key.
            var parts = id.Split(':');
            return usage[parts[0]]?[parts[1]] is not null;
        }).ToList();

    /// <summary>Открытые поля сняты по порядку: после первого оставшегося присутствуют все следующие.</summary>
    private static bool DropsInOrder(JsonObject usage)
    {
        // Fields are expected to be dropped from the front of s_openIds. For example, with ids a,
        // b, c and d, keeping {c, d} passes and keeping {b, d} fails. Keeping nothing also passes,
        // because FindIndex returns -1.
        var present = OpenPresent(usage);
        var first = System.Array.FindIndex(s_openIds, id => present.Contains(id));
        return first < 0 || s_openIds.Skip(first).All(present.Contains);
    }

    /// <summary>
    /// A failure message listing the size, the errors and the open fields still present, or "-"
    /// when there is no block.
    /// </summary>
    private static string Describe(UsageSnapshot snap) =>
        $"{snap.Bytes} байт, errors={string.Join(",", snap.Errors)}, есть: {(snap.Usage is null ? "-" : string.Join(",", OpenPresent(snap.Usage)))}";

    // ---- фоллбэк: ответы сервера и вызов ----

    private static UsageV2Attempt Ok() =>
        new(new LicenseBackendResult { Success = true, IsValid = true, Message = "ok" }, 200);

    /// <summary>
    /// A failed call with an HTTP status and an optional failure code.
    /// </summary>
    private static UsageV2Attempt Http(int status, string? code) =>
        new(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = code, Message = "error" }, status);

    /// <summary>
    /// The server answered 200 but rejected the license, with an optional revoked flag.
    /// </summary>
    private static UsageV2Attempt Invalid(string code, bool revoked = false) =>
        new(new LicenseBackendResult { Success = true, IsValid = false, Revoked = revoked, FailureCode = code, Message = "no" }, 200);

    /// <summary>
    /// A verify request that carries a usage block in the older shape, with null extension fields.
    /// </summary>
    private static JsonObject BasePayload() => new()
    {
        ["appVersion"] = "1.4.1",
        ["deviceId"] = "selftest-device-0123456789",
        ["usage"] = new JsonObject { ["profile"] = "wb", ["autoPrint"] = true, ["extVersion"] = null, ["extBrowser"] = null },
        ["action"] = "verify"
    };

    /// <summary>
    /// A minimal schema 2 block with one setting.
    /// </summary>
    private static JsonObject V2Block() => new()
    {
        ["profile"] = "wb",
        ["schema"] = 2,
        ["settings"] = new JsonObject { ["label.date"] = true }
    };

    /// <summary>
    /// The fake server supplies the send, write and delay delegates. GetAwaiter().GetResult()
    /// blocks until the fallback finishes, so self-test checks can run in order.
    /// </summary>
    private static LicenseBackendResult Exec(FakeServer server, UsageV2Gate gate, JsonObject basePayload, JsonObject v2, System.Threading.CancellationToken ct = default) =>
        UsageV2Fallback.ExecuteAsync(basePayload, v2, server.Send, gate,
                server.Write, server.Delay, ct)
            .GetAwaiter().GetResult();
}
