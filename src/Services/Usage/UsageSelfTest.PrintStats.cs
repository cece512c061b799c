/*
 * Checks the print statistics and the usage-block builder that turns them into a report. The
 * checks cover counters and timing averages, error-text redaction, the default-printer field, and
 * the background search for the pickup database path. Each method builds its own stats objects,
 * fixtures or lookups, then records every outcome through Report.Check with a message and, if it
 * fails, a detail string. UsageStatsPrint snapshots feed UsageSnapshotBuilder.Build through
 * UsageEnvironment.Fixture, so the later redaction checks depend on the failures recorded on the
 * shared stats instance earlier in CheckPrintStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Models;

namespace pridevio.Services.Usage
{
    internal static partial class UsageSelfTest
    {
        // --- Счётчики выбора этикетки -------------------------------------------------

        private static void CheckPrintStats(Report r)
        {
            // This instance is reused further down: the redaction check at the end adds one more
            // failure to it and builds a block from its snapshot.
            var stats = new UsagePrintStats();

            // A fresh instance must snapshot to the all-zero, null-error state, so no counter
            // starts from a leftover value.
            UsagePrintSnapshot zero = stats.Snapshot();
            r.Check(zero == UsagePrintSnapshot.Empty,
                "печать: с запуска ничего — нули, lastError и lastErrorAt = null");

            // Много потоков подряд: без замков счётчик терялся бы на чтении и записи,
            // а время последней ошибки могло бы обогнать свой текст.
            string[] channels = { "tspl", "gdi", "fallback", "tspl" };
            // Four workers, one per entry of channels; "tspl" appears twice, so tspl should reach
            // 2 × 5000 = 10000 while gdi and fallback each reach 5000.
            Parallel.For(0, channels.Length, i =>
            {
                for (int k = 0; k < 5000; k++)
                    stats.RecordSuccess(channels[i]);
            });
            // Four workers × 250 failures with one shared text give the expected 1000; the same
            // text keeps the lastError comparison independent of which thread wrote last.
            Parallel.For(0, 4, _ =>
            {
                for (int n = 0; n < 250; n++)
                    stats.RecordFailure("OpenPrinter failed with Win32 error 1801.", "164", "164-1");
            });

            UsagePrintSnapshot after = stats.Snapshot();
            // Printed must equal the sum of the channel counters (10000 + 5000 + 5000 = 20000),
            // and failures are counted apart from it.
            r.Check(after.Tspl == 10000 && after.Gdi == 5000 && after.Fallback == 5000
                    && after.Printed == 20000 && after.Failed == 1000
                    && after.LastError == "OpenPrinter failed with Win32 error 1801."
                    && after.LastErrorAtUtc != null && UsageSanitizer.IsUtcTime(after.LastErrorAtUtc),
                "печать: счётчики с 8 потоков без потерь (tspl/gdi/fallback/failed = "
                + $"{after.Tspl}/{after.Gdi}/{after.Fallback}/{after.Failed}), время UTC");

            // Этикетки без измерения во всех средних не считаются.
            r.Check(after.GdiAvgMs == null && after.TsplAvgMs == null
                    && after.GdiStartAvgMs == null && after.GdiEndAvgMs == null,
                "печать: этикетки без замера времени — gdiAvgMs, gdiStartAvgMs, gdiEndAvgMs и tsplAvgMs = null");
            // Separate instance so the timing averages are not mixed with the untimed labels
            // counted above.
            var timed = new UsagePrintStats();
            timed.RecordSuccess("gdi", 100);
            timed.RecordSuccess("gdi", 200);
            timed.RecordSuccess("gdi", 300);
            timed.RecordSuccess("fallback", 400);
            timed.RecordSuccess("gdi");                    // этикетка без измерения
            timed.RecordSuccess("gdi", double.NaN);        // не-число
            timed.RecordSuccess("gdi", -5);                // отрицательное значение
            timed.RecordSuccess("tspl", 10.4);
            timed.RecordSuccess("tspl", 20.4);
            timed.RecordSuccess("tspl");                   // без замера — не в среднее

            // Expected gdi average: only 100, 200, 300 (gdi) and 400 (fallback) count,
            // (100+200+300+400)/4 = 250, so fallback shares the gdi average; tspl (10.4+20.4)/2 =
            // 15.4 rounds to 15; counters still include every call, giving gdi 6, fallback 1, tspl
            // 3.
            UsagePrintSnapshot avg = timed.Snapshot();
            r.Check(
                avg.GdiAvgMs == 250 && avg.TsplAvgMs == 15
                && avg.Gdi == 6 && avg.Fallback == 1 && avg.Tspl == 3
                && avg.GdiStartAvgMs == null && avg.GdiEndAvgMs == null,
                "печать: среднее время этикетки — через Windows 250 мс (gdi и fallback), «Быстрой» 15 мс; "
                + "этикетки без замера — только в счётчиках; без этапов задания — gdiStartAvgMs и gdiEndAvgMs = null",
                $"{avg.GdiAvgMs}/{avg.TsplAvgMs} {avg.Gdi}/{avg.Fallback}/{avg.Tspl} {avg.GdiStartAvgMs}/{avg.GdiEndAvgMs}");

            // Средние этапов задания через Windows — начало и завершение отдельно: только gdi и fallback,
            // не-числа и отрицательные значения не считаются.
            var stages = new UsagePrintStats();
            // The two extra arguments are the job-start and job-end stage times; they are averaged
            // only for gdi and fallback.
            stages.RecordSuccess("gdi", 700, 300, 200);
            stages.RecordSuccess("fallback", 900, 500, 100);
            // Counts toward gdiAvgMs but not toward the stage averages, so stage averages use
            // their own divisor.
            stages.RecordSuccess("gdi", 650);                            // измерение есть, этапов нет
            stages.RecordSuccess("gdi", 610, double.NaN, -1);            // этапы не указаны
            // Stage values of 5000 on tspl would pull the averages far off if they were summed,
            // which makes any leak into the gdi stages visible.
            stages.RecordSuccess("tspl", 90, 5000, 5000);                // «Быстрая» — этапы не суммируются
            UsagePrintSnapshot staged = stages.Snapshot();
            // Worked numbers: start (300+500)/2 = 400, end (200+100)/2 = 150; the label average
            // takes all four Windows-path measurements, (700+900+650+610)/4 = 715.
            r.Check(
                staged.GdiStartAvgMs == 400 && staged.GdiEndAvgMs == 150
                && staged.GdiAvgMs == (int)Math.Round((700 + 900 + 650 + 610) / 4.0)
                && staged.TsplAvgMs == 90 && staged.Gdi == 3 && staged.Fallback == 1 && staged.Tspl == 1,
                "печать: средние этапов задания через Windows — начало 400 мс, завершение 150 мс (gdi и fallback; "
                + "без этапов, «не число» и у «Быстрой» — не считаются), gdiAvgMs 715",
                $"{staged.GdiStartAvgMs}/{staged.GdiEndAvgMs} {staged.GdiAvgMs}/{staged.TsplAvgMs}");

            // Время суммируется со счётчиками с нескольких потоков.
            var timedMany = new UsagePrintStats();
            // Eight workers: the even ones record 5000 gdi labels each and the odd ones 5000 tspl
            // labels each, so each channel gets 20000 equal measurements and the average equals
            // the single value.
            Parallel.For(0, 8, i =>
            {
                for (int k = 0; k < 5000; k++)
                    timedMany.RecordSuccess(i % 2 == 0 ? "gdi" : "tspl",
                        i % 2 == 0 ? 1200.6 : 90.25, i % 2 == 0 ? 600.2 : 1, i % 2 == 0 ? 400.4 : 1);
            });
            UsagePrintSnapshot concurrent = timedMany.Snapshot();
            // 1200.6 rounds to 1201, 90.25 to 90, 600.2 to 600 and 400.4 to 400; the tspl stage
            // value of 1 is never mixed in, since start and end are exactly 600 and 400.
            r.Check(
                concurrent.GdiAvgMs == 1201 && concurrent.TsplAvgMs == 90 && concurrent.Gdi == 20000 && concurrent.Tspl == 20000
                && concurrent.GdiStartAvgMs == 600 && concurrent.GdiEndAvgMs == 400,
                "печать: время этикеток и этапов задания с 8 потоков без потерь (среднее 1201 и 90 мс, начало 600, завершение 400)",
                $"{concurrent.GdiAvgMs}/{concurrent.TsplAvgMs} {concurrent.GdiStartAvgMs}/{concurrent.GdiEndAvgMs}");

            // Суммарное время может выйти за int — среднее всё равно не выходит за его границу.
            var edge = new UsagePrintStats();
            // The seeded total is four times int.MaxValue for a count of 1, so a plain int
            // conversion of the average would overflow; the check expects it clamped to
            // int.MaxValue.
            edge.SeedTimes(1, int.MaxValue * 4.0, 0, 0);
            edge.SeedStageTimes(1, int.MaxValue * 4.0, int.MaxValue * 4.0);
            // A channel with no labels reports null, not 0.
            r.Check(
                edge.Snapshot().GdiAvgMs == int.MaxValue
                && edge.Snapshot().TsplAvgMs == null
                && edge.Snapshot().GdiStartAvgMs == int.MaxValue && edge.Snapshot().GdiEndAvgMs == int.MaxValue,
                "печать: среднее время и этапы не выходят за int (как счётчики), без этикеток канала — null");

            // Номер ячейки, штрихкод и QR из текста ошибки в блок не уходят.
            stats.RecordFailure("Settings to access printer 'КАССА' are not valid. "
                                + "Label-88412 / ячейка 88412-3 / 4607001234567 / ii4607001234567",
                "88412", "88412-3", "ii4607001234567");
            // The stats instance now holds 1000 earlier failures plus the one above, whose text
            // carries a cell number, a barcode and a QR value, passed both inside the text and as
            // separate arguments.
            var app = SettingsService.CreateDefault();
            app.PrinterSettings.PrinterName = "КАССА";
            // The fixture is copied with a with-expression so only Print changes and the shared
            // fixture stays untouched.
            var block = UsageSnapshotBuilder.Build(new UsageSource(
                app, app.PrinterSettings, UsageEnvironment.Fixture with { Print = stats.Snapshot() }));
            // Serializing the whole block lets the Contains checks scan every field, not just
            // lastError; if the block is missing the text is empty, which is why the check also
            // demands Usage != null.
            string blockText = block.Usage == null ? string.Empty : JsonSerializer.Serialize(block.Usage, s_pretty);
            string? printLastError = (string?)block.Usage?["print"]?["lastError"];
            // The leading printer-error sentence must survive while the numeric identifiers vanish
            // everywhere, so the redaction works on fragments and does not discard the whole
            // message.
            r.Check(block.Usage != null && printLastError != null
                    && printLastError.StartsWith("Settings to access printer 'КАССА' are not valid.", StringComparison.Ordinal)
                    && !blockText.Contains("88412", StringComparison.Ordinal)
                    && !blockText.Contains("4607001234567", StringComparison.Ordinal)
                    && !blockText.Contains("ii4607", StringComparison.Ordinal),
                "печать: номер ячейки, исходный номер, штрихкод и QR из текста ошибки в блок не попадают",
                printLastError);

            // Ключ или id устройства в любом поле блока — поле «?», в том числе в середине длинного пути.
            var keyedEnv = UsageEnvironment.Fixture with
            {
                PrinterPort = "IP_selftest-device-0123456789",
                AppFolder = @"C:\TEST-AAAA-BBBB-CCCC\Numberries",
                WbDbPath = @"C:\Users\selftest-user\test aaaa bbbb cccc\wb_point_db.sqlite",
                Print = new UsagePrintSnapshot(1, 1, 0, 0, 1,
                    "license TESTAAAABBBBCCCC rejected", "2026-11-04T09:15:00Z"),
            };
            // Settings carry the same kind of identifiers as the environment: the printer name
            // contains the device id and the database path hides the key in its middle.
            var keyedApp = SettingsService.CreateDefault();
            keyedApp.SelectedProfile = ProfileType.Wildberries;
            keyedApp.PrinterSettings.PrinterName = "Принтер selftest device 0123456789";
            // The key begins after 303 characters of padding and is followed by 300 more, so a
            // shortened form of the path that drops its middle would lose the key before any check
            // saw it.
            keyedApp.WbMonitorSettings.DbPath = @"D:\" + new string('x', 300) + "TEST-AAAA-BBBB-CCCC" + new string('y', 300) + @"\wb.sqlite";
            var keyed = UsageSnapshotBuilder.Build(new UsageSource(keyedApp, keyedApp.PrinterSettings, keyedEnv));
            // Each s_openIds entry is a "section:field" pair; the query keeps the pairs whose
            // value in the block is anything other than "?", so an empty result means every such
            // field was redacted.
            string[] keyedEmpty = s_openIds.Where(id =>
            {
                string[] p = id.Split(':');
                return (string?)keyed.Usage?[p[0]]?[p[1]] != "?";
            }).ToArray();
            // Errors must also report "redacted", so a redaction is visible in the block and not
            // silent.
            r.Check(keyed.Usage != null && keyedEmpty.Length == 0 && keyed.Errors.Contains("redacted"),
                "печать/пути/принтер: ключ или id устройства (в любой записи, в том числе в отрезанной середине пути) — поле «?»",
                string.Join(",", keyedEmpty));
            // Ключ на границе 200 знаков: отступ 170..200 ставит его в каждое положение относительно границы.
            var fromBoundary = new List<string>();
            // The key is 19 characters after one space; with pad 170 it lies wholly inside the
            // first 200 characters, with pad 200 it starts after them, and in between it straddles
            // the cut, for example pad 190 leaves only its first 9 characters inside.
            for (int pad = 170; pad <= 200; pad++)
            {
                var stat = new UsagePrintStats();
                // Each pass uses a fresh stats object, so the lastError seen is always the text
                // built for this pad.
                stat.RecordFailure(new string('x', pad)
                    + " ABCD-EFGH-IJKL-MNOP tail", "164");
                var boundaryBlock = UsageSnapshotBuilder.Build(new UsageSource(
                    app, app.PrinterSettings,
                    UsageEnvironment.Fixture with
                    {
                        Secrets = new[] { "ABCD-EFGH-IJKL-MNOP" },
                        Print = stat.Snapshot()
                    }));
                // The expected value is exactly "?": the whole error is replaced, not just the
                // key, so no leading part of a straddling key can remain.
                string? lastErr = (string?)boundaryBlock.Usage?["print"]?["lastError"];
                // Failures are collected and not checked one by one, so a single Check reports
                // every failing pad at once.
                if (boundaryBlock.Usage == null
                    || lastErr != "?"
                    || !boundaryBlock.Errors.Contains("redacted"))
                    fromBoundary.Add($"{pad}: {Show(Short(lastErr))}");
            }
            r.Check(fromBoundary.Count == 0,
                "печать: ключ на границе 200 знаков текста ошибки (отступ 170–200) — lastError «?», начало ключа не уходит",
                string.Join("; ", fromBoundary));

            // Известные id устройства в тексте ошибки: сверка по сырому тексту, lastError «?», остаток id не уходит.
            (string Case, string DeviceId, string Error, string DeviceKey)[] knownIds =
            {
                ("id стенда", "selftest-device-0123456789",
                    "Printer selftest-device-0123456789 rejected", "selftest-device"),
                ("id программы", "Q7wErT9yUi2oPa4s-5e6f7a8b",
                    "Device Q7wErT9yUi2oPa4s-5e6f7a8b is not bound", "5e6f7a8b"),
                ("id программы на границе 200 знаков", "Q7wErT9yUi2oPa4s-5e6f7a8b",
                    new string('x', 190) + " Q7wErT9yUi2oPa4s-5e6f7a8b tail", "5e6f7"),
                ("id программы в переводах строк", "Q7wErT9yUi2oPa4s-5e6f7a8b",
                    "Device\r\nQ7wErT9yUi2oPa4s-5e6f7a8b\r\nis not bound", "5e6f7a8b"),
                ("запасной id (Guid)", "3f2504e0-4f89-11d3-9a0c-030512345678",
                    "id 3f2504e0-4f89-11d3-9a0c-030512345678 failed", "3f2504e0-4f89"),
            };
            // Each case pairs an error text with the device id listed among the secrets and a
            // fragment (cut) that must not appear anywhere in the block, compared
            // case-insensitively.
            var fromIds = new List<string>();
            foreach ((string label, string deviceId, string error, string cut) in knownIds)
            {
                var idStat = new UsagePrintStats();
                // A new stats object for each case keeps RawError equal to exactly this error
                // text.
                idStat.RecordFailure(error, "164");
                UsagePrintSnapshot idSnapshot = idStat.Snapshot();
                var idEnv = UsageEnvironment.Fixture with
                {
                    Secrets = new[] { "TEST-AAAA-BBBB-CCCC", deviceId },
                    Print = idSnapshot
                };
                var idBlock = UsageSnapshotBuilder.Build(new UsageSource(app, app.PrinterSettings, idEnv));
                string idBlockText = idBlock.Usage == null ? string.Empty : JsonSerializer.Serialize(idBlock.Usage, s_pretty);
                string? idLastError = (string?)idBlock.Usage?["print"]?["lastError"];
                // The snapshot's LastError must already be free of the secret, even by the loose
                // match, while RawError keeps the exact original; the block must turn lastError
                // into "?" and flag "redacted". This is the "match against raw text" rule: once
                // part of an id has become "#", the cleaned text alone no longer contains the
                // whole id.
                if (idSnapshot.LastError == null || UsageSanitizer.ContainsSecretLoose(idSnapshot.LastError, idEnv)
                    || idSnapshot.RawError != error
                    || idBlock.Usage == null || idLastError != "?" || !idBlock.Errors.Contains("redacted")
                    || idBlockText.Contains(cut, StringComparison.OrdinalIgnoreCase))
                    fromIds.Add($"{label}: снимок «{Show(Short(idSnapshot.LastError))}», блок «{Show(Short(idLastError))}»");
            }
            r.Check(fromIds.Count == 0,
                $"печать: id устройства, кусок которого стал «#» ({knownIds.Length} форм, "
                + "в том числе hardwareId-8 hex и Guid) — сверка по сырому тексту, lastError «?», остаток id не уходит",
                string.Join("; ", fromIds));

            // Код, не совпавший с ключом или id, — очищенный текст как раньше.
            var idVsPrinter = new UsagePrintStats();
            // The fixture's secrets are left unchanged here, and the check expects no "redacted"
            // flag, so this id does not count as a secret in this case.
            idVsPrinter.RecordFailure("Printer Q7wErT9yUi2oPa4s-5e6f7a8b offline 4607001234567", "164");
            var idPrinterBlock = UsageSnapshotBuilder.Build(new UsageSource(app, app.PrinterSettings,
                UsageEnvironment.Fixture with { Print = idVsPrinter.Snapshot() }));
            string? idPrinterText = (string?)idPrinterBlock.Usage?["print"]?["lastError"];
            // Expected cleaned form: the long leading part of the code and the barcode each become
            // "#", while the short hex tail after the dash stays.
            r.Check(idPrinterText == "Printer #-5e6f7a8b offline #"
                    && !idPrinterBlock.Errors.Contains("redacted"),
                "печать: код, не совпавший с ключом или id, — очищенный текст как раньше (сырой текст в блок не идёт)",
                Show(idPrinterText));

            // Длинная ошибка: в снимке 1000 знаков, в блоке 200 с «…».
            var long1000 = new UsagePrintStats();
            // 5000 characters, five times the snapshot limit.
            long1000.RecordFailure(new string('x', 5000), "164");
            UsagePrintSnapshot longSnapshot = long1000.Snapshot();
            var longBlock = UsageSnapshotBuilder.Build(new UsageSource(app, app.PrinterSettings,
                UsageEnvironment.Fixture with { Print = longSnapshot }));
            string? longInBlock = (string?)longBlock.Usage?["print"]?["lastError"];
            // Two limits apply: the snapshot keeps 1000 characters so the secret match has more
            // text to work on, and the block shows 199 characters plus "…" = 200; length alone is
            // not a reason to flag "redacted".
            r.Check(longSnapshot.LastError?.Length == 1000
                    && longInBlock != null && longInBlock.Length == 200 && longInBlock.EndsWith('…')
                    && !longBlock.Errors.Contains("redacted"),
                "печать: длинный текст ошибки — в снимке 1000 знаков (запас для сверки), "
                + "в блоке 200 с «…»",
                $"{longSnapshot.LastError?.Length}/{longInBlock?.Length}");

            // Сведения о принтере ещё не прочитаны — честный null, не путь устройства.
            var unresolved = UsageSnapshotBuilder.Build(new UsageSource(app, app.PrinterSettings,
                UsageEnvironment.Fixture with { PrinterInfoKnown = false, PrinterDriver = null, PrinterPort = null }));
            // The printer name still comes from the settings set earlier on app; with
            // PrinterInfoKnown false both port fields must be null, and the untouched fixture
            // gives zero counters and no error.
            r.Check(unresolved.Usage?["printer"]?["portName"] == null
                    && unresolved.Usage?["printer"]?["port"] == null
                    && (string?)unresolved.Usage?["printer"]?["name"] == "КАССА"
                    && unresolved.Usage?["print"]?["lastError"] == null
                    && (int?)unresolved.Usage?["print"]?["printed"] == 0
                    && unresolved.Errors.Count == 0,
                "печать: первая проверка — порт null (не прочитан), имя из настроек, счётчики 0, ошибок блока нет",
                Describe(unresolved));
        }

        // --- Принтер по умолчанию -----------------------------------------------------

        private static void CheckWindowsDefault(Report r)
        {
            // env is passed by ref to every Build call below, so all of them share one variable.
            var env = UsageEnvironment.Fixture;
            var app = SettingsService.CreateDefault();
            app.PrinterSettings.PrinterName = "Xprinter XP-365B"; // принудительный выбранный принтер.

            // Default settings, with no printer name assigned.
            var bad = SettingsService.CreateDefault(); // выбранного принтера нет.

            var bad2 = new List<string>();
            // Every allowed value is tried twice: with a selected printer it must pass unchanged,
            // and without one the field must be null, both with no block errors.
            foreach (string value in UsagePrinterFacts.WindowsDefaultValues)
            {
                UsageSnapshot withPrinter = Build(app, value, ref env);
                if ((string?)withPrinter.Usage?["printer"]?["windowsDefault"] != value || withPrinter.Errors.Count > 0)
                    bad2.Add(value + ": " + Describe(withPrinter));

                UsageSnapshot without = Build(bad, value, ref env);
                // Usage == null is checked first, because a missing block would also make the
                // field lookup null and pass by mistake.
                if (without.Usage == null || without.Usage["printer"]?["windowsDefault"] != null || without.Errors.Count > 0)
                    bad2.Add("не выбран, " + value + ": " + Describe(without));
            }
            r.Check(bad2.Count == 0, "принтер по умолчанию: same / other / none / unknown уходят как есть при выбранном принтере, без принтера — null",
                string.Join("; ", bad2));

            // A null value from the environment turns into "unknown", with no error, so an unread
            // default is told apart from a missing field.
            UsageSnapshot unknownRead = Build(app, null, ref env);
            r.Check((string?)unknownRead.Usage?["printer"]?["windowsDefault"] == "unknown" && unknownRead.Errors.Count == 0,
                "принтер по умолчанию: не прочитан (null в среде) — «unknown», блок без ошибок", Describe(unknownRead));

            // A value outside the allowed list, shaped like a printer name.
            UsageSnapshot weird = Build(app, "Office-Default-Printer-7", ref env);
            string weirdText = weird.Usage == null ? string.Empty : JsonSerializer.Serialize(weird.Usage, s_pretty);
            // The value must be dropped from both the pretty serialization and the request JSON
            // options, while the rest of the block is still built and Errors carries "invalid".
            r.Check(weird.Usage != null && weird.Usage["printer"]?["windowsDefault"] == null
                    && weird.Errors.Contains("invalid")
                    && !weirdText.Contains("Office-Default-Printer-7", StringComparison.OrdinalIgnoreCase)
                    && !weird.Usage.ToJsonString(UsageSnapshotBuilder.RequestJsonOptions)
                        .Contains("Office-Default-Printer-7", StringComparison.OrdinalIgnoreCase),
                "принтер по умолчанию: значение не из списка (имя принтера) в блок не уходит — null и errors=invalid, остальной блок приходит",
                Describe(weird));
        }

        // --- База WB Point -----------------------------------------------------

        private static void CheckWbDbLookup(Report r)
        {
            // Selecting the pickup profile with a configured database path makes the block report
            // the database paths.
            var first = SettingsService.CreateDefault();
            first.SelectedProfile = ProfileType.Wildberries;
            first.WbMonitorSettings.DbPath = @"D:\WB\wb_point_db.sqlite";
            UsageEnvironment env = UsageEnvironment.Fixture;

            // База WB Point «ещё не известна» (фоновый поиск пути ещё не завершён):
            // блок приходит, но пути в нём — честные null, а не путь устройства.
            var unresolved = UsageSnapshotBuilder.Build(new UsageSource(first,
                first.PrinterSettings, env with { WbDbPending = true }));
            // The same settings and environment without WbDbPending give the resolved case: wbDb
            // from the environment, wbDbSet from the settings.
            var resolved = UsageSnapshotBuilder.Build(new UsageSource(first, first.PrinterSettings, env));
            // While pending, both path fields must be null and "wb.dbPath" listed in hidden, so
            // the reader can tell "not known yet" from "not set".
            r.Check(unresolved.Usage != null
                    && unresolved.Usage["paths"]?["wbDb"] == null
                    && unresolved.Usage["paths"]?["wbDbSet"] == null
                    && unresolved.Usage["hidden"] is JsonArray hid && hid.Any(x => (string?)x == "wb.dbPath")
                    && unresolved.Errors.Count == 0
                    && (string?)resolved.Usage?["paths"]?["wbDb"] == env.WbDbPath
                    && (string?)resolved.Usage?["paths"]?["wbDbSet"] == first.WbMonitorSettings.DbPath,
                "база WB Point: пока не известна — paths.wbDb и paths.wbDbSet null (не «свой путь устарел»), hidden wb.dbPath есть; после поиска — как раньше",
                Describe(unresolved));

            // One hour in milliseconds, the minimum gap between searches; now is a fake clock read
            // by the lookup, so the test moves time without waiting.
            const long TickMs = 3600_000L;
            long now = 1000;
            int calls = 0, searchThread = 0;
            using (var gate = new ManualResetEventSlim())
            {
                // The search counts its calls, records its thread id and blocks on gate, so the
                // test decides when it finishes; it always returns the same found path.
                var lookup = new UsageBackgroundLookup(_ =>
                {
                    Interlocked.Increment(ref calls);
                    Volatile.Write(ref searchThread, Environment.CurrentManagedThreadId);
                    gate.Wait();
                    return @"C:\found\wb_point_db.sqlite";
                }, TimeSpan.FromMilliseconds(TickMs), () => Interlocked.Read(ref now));
                // Upper bound for waiting on a search task, so a hang fails the check and does not
                // block the test forever.
                var wait = TimeSpan.FromSeconds(10);

                // The first Get must return at once (under 2000 ms in the check) with found =
                // false, while the search stays blocked on gate.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                (bool found, string? path) first1 = lookup.Get(string.Empty);
                long block = sw.ElapsedMilliseconds;
                // Running exposes the task in progress; a second Get during the run must return
                // the same task and not start another search.
                Task? running = lookup.Running;
                (bool found, string? path) during = lookup.Get(string.Empty);
                bool sameRun = ReferenceEquals(running, lookup.Running);
                // Releasing the gate lets the search finish; waiting on the captured task makes
                // the next Get see its result.
                gate.Set();
                bool done = running?.Wait(wait) ?? false;
                (bool found, string? path) after = lookup.Get(string.Empty);
                // calls == 1 proves the repeated Get made no second search; a different thread id
                // proves the search did not run on the caller's thread; Running null shows the
                // finished task was cleared.
                r.Check(!first1.found && first1.path == null && block < 2000
                        && running != null && !during.found
                        && sameRun
                        && done && after is { found: true, path: @"C:\found\wb_point_db.sqlite" }
                        && Volatile.Read(ref calls) == 1
                        && Volatile.Read(ref searchThread) != Environment.CurrentManagedThreadId
                        && lookup.Running == null,
                    "база WB Point: первая сборка не ждёт поиска (не известна, null), поиск один и не на потоке вызова, следующая — найденный путь",
                    $"first={first1} {block} мс, during={during}, after={after}, calls={calls}");

                // The gate is closed again so any new search stays in progress for the checks
                // below.
                gate.Reset();
                // The clock was not moved during the first search, so this puts the next Get 59
                // minutes after it: below the hour, so the cached path is returned and no search
                // starts.
                Interlocked.Add(ref now, (long)TimeSpan.FromMinutes(59).TotalMilliseconds);
                (bool found, string? path) tooSoon = lookup.Get(string.Empty);
                bool noResearch = lookup.Running == null;
                // Two more minutes make 61, past the hour: Get still returns the old path at once
                // but starts a second search.
                Interlocked.Add(ref now, (long)TimeSpan.FromMinutes(2).TotalMilliseconds);
                (bool found, string? path) next = lookup.Get(string.Empty);
                // Captured before the gate opens, while the second search is still blocked.
                Task? running2 = lookup.Running;
                gate.Set();
                bool done2 = running2?.Wait(wait) ?? false;
                // calls == 2 counts exactly one new search for the 61-minute Get and none for the
                // 59-minute one.
                r.Check(tooSoon is { found: true, path: @"C:\found\wb_point_db.sqlite" } && noResearch
                        && next is { found: true, path: @"C:\found\wb_point_db.sqlite" }
                        && running2 != null && done2 && Volatile.Read(ref calls) == 2,
                    "база WB Point: повторный поиск не чаще раза в час, пока он идёт — прежний путь",
                    $"at59={tooSoon} at61={next} calls={calls}");

                // Next, a different own path is passed in; that alone starts a new search without
                // waiting out the hour.
                gate.Reset();
                (bool found, string? path) fast = lookup.Get(@"D:\own\wb_point_db.sqlite");
                // While this search runs, Get for the new path returns found = false and a null
                // path rather than the old result.
                Task? running3 = lookup.Running;
                gate.Set();
                bool done3 = running3?.Wait(wait) ?? false;
                (bool found, string? path) after2 = lookup.Get(@"D:\own\wb_point_db.sqlite");
                // After the run the result is the caller's own path, even though the search
                // function still returns the other path; calls == 3 confirms one search for the
                // change.
                r.Check(!fast.found && fast.path == null && done3
                        && after2 is { found: true, path: @"D:\own\wb_point_db.sqlite" }
                        && Volatile.Read(ref calls) == 3,
                    "база WB Point: сменили свой путь — до конца поиска по нему null, затем его результат",
                    $"other={fast} after={after2} calls={calls}");

                // Поиск упал: без исключения, null, повтор не раньше чем через час.
                int failing = 0;
                // Declared with using var inside the outer using block, so it is disposed when
                // that block ends.
                using var brokenGate = new ManualResetEventSlim();
                // Built without the fake clock, with a one-hour gap; the search always throws
                // after the gate opens.
                var broken = new UsageBackgroundLookup(_ =>
                {
                    Interlocked.Increment(ref failing);
                    brokenGate.Wait();
                    throw new InvalidOperationException("broken backup");
                }, TimeSpan.FromHours(1));
                (bool found, string? path) b1 = broken.Get(string.Empty);
                Task? runningB = broken.Running;
                brokenGate.Set();
                // The task must end in RanToCompletion and not Faulted, so the exception is caught
                // inside the lookup.
                bool doneB = runningB?.Wait(wait) == true && runningB.Status == TaskStatus.RanToCompletion;
                (bool found, string? path) b2 = broken.Get(string.Empty);
                // After the failure Get reports found = true with a null path, so a failed search
                // counts as a finished one and a retry waits for the interval; failing == 1 shows
                // no immediate retry.
                r.Check(!b1.found && doneB && b2 is { found: true, path: null } && broken.Running == null
                        && Volatile.Read(ref failing) == 1,
                    "база WB Point: сбой поиска — без исключения, null, повтор не раньше чем через час",
                    $"b1={b1} b2={b2} failing={failing}");
            }
        }
    }
}
