/*
 * Runs scenarios against the app-event sender, the site-link builder, the trial notice and the
 * price parsing, then writes a pass/fail report and returns an exit code. Each event scenario
 * builds a Rig: its own folder, a clock the test moves by hand, and either an in-memory HTTP
 * handler that records every request or a real handler aimed at a loopback test server driven by
 * text commands. Scenarios call the service's public hooks, pump the send queue on demand, then
 * compare the in-memory record, the saved file, the captured requests and the service log with
 * expected values. Every check goes to one Report, whose lines and table rows become the report
 * file. A scenario that throws counts as one failure, and the next scenario still runs.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using AppEventsConstants = pridevio.Helpers.Constants.AppEvents;

namespace pridevio.Services.AppEvents;

/// <summary>
/// Самопроверка событий для рекламы: отправка и коды ответа, расписание повторов, перезапуск,
/// 7 суток, Retry-After, 5 с тишины, сетевые сбои, выход во время запроса, оба события по одному
/// разу, пробная печать, старая установка, повреждённый файл, смена ключа; ссылки на сайт,
/// пробный период, цены на кнопке оплаты; запросы к серверу стенда на 127.0.0.1.
/// </summary>
internal static class AppEventsSelfTest
{
    /// <summary>
    /// Two keys of the same shape, so key-change scenarios can switch between them. LeaksKey later
    /// looks for these exact strings in logs and files, in their dashless form, and for their first
    /// and last segments.
    /// </summary>
    private const string KeyA = "NBTEST-AAAA-BBBB-CCCC";
    private const string KeyB = "NBTEST-DDDD-EEEE-FFFF";
    private const string MachineKey = "selftest-machine-key";
    /// <summary>
    /// Start time for every rig clock. Its 250 ms part matters for the body checks: occurred_at
    /// must carry whole seconds only, so expected values drop the milliseconds before comparing.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 11, 10, 8, 15, 30, 250, DateTimeKind.Utc);
    /// <summary>
    /// Composite format for the pay button: {0} is the monthly price and {1} the yearly one. N0
    /// takes the group separator from the culture passed in, so 2900 becomes «2 900» in ru-RU and
    /// «2,900» in en-US.
    /// </summary>
    private const string RuPayFormat = "Оплатить — {0:N0} ₽/мес или {1:N0} ₽/год";
    private const string EnPayFormat = "Pay — {0:N0} ₽/month or {1:N0} ₽/year";

    /// <summary>
    /// outDir receives the report and the log sample. port is the loopback test server's port and
    /// deadPort is a port expected to refuse connections. server sends a text command to that test
    /// server and returns its reply. The method returns 0 only when no check failed, otherwise 1.
    /// </summary>
    internal static int Run(string outDir, int port, int deadPort, Func<string, string> server)
    {
        var r = new Report();
        var root = Path.Combine(outDir, "appevents-data");
        // Data from an earlier run is removed first, so every Rig starts from an empty folder and
        // no old app_events.json changes a scenario.
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        Directory.CreateDirectory(root);

        // Wraps one scenario. An exception becomes a failed check plus a failed table row, and the
        // remaining scenarios still run. Checks the scenario recorded before it threw stay in the
        // report.
        void Step(string name, Action body)
        {
            try { body(); }
            catch (Exception e) { r.Check(false, name, "исключение " + e.GetType().Name + ": " + e.Message); r.Row(name, false, "исключение " + e.GetType().Name); }
        }

        // Each scenario uses its own subfolder under root or no folder at all, so none depends on
        // files left by another.
        Step("endpoint", () => CheckEndpoint(r));
        Step("u200", () => CheckSent200(r, root));
        Step("u-codes", () => CheckCodes(r, root));
        Step("u400", () => CheckNoRetryOn400(r, root));
        Step("u-schedule", () => CheckSchedule(r, root));
        Step("u-restart", () => CheckRestart(r, root));
        Step("u-7days", () => CheckDeadline(r, root));
        Step("u-retry-after", () => CheckRetryAfter(r, root));
        Step("u-timeout", () => CheckTimeout(r, root));
        Step("u-net", () => CheckNetworkErrors(r, root));
        Step("u-cancel", () => CheckCancelDuringRequest(r, root));
        Step("u-once", () => CheckBothOnce(r, root));
        Step("u-sources", () => CheckIgnoredSources(r, root));
        Step("u-old", () => CheckOldInstall(r, root));
        Step("u-corrupt", () => CheckCorrupt(r, root));
        Step("u-key", () => CheckKeyChange(r, root));
        Step("u-nowait", () => CheckHooksDoNotWait(r, root));
        // ссылки, пробный период, кнопка оплаты
        Step("links", () => CheckLinks(r));
        Step("trial", () => CheckTrial(r, root));
        Step("trial-prices", () => CheckTrialPrices(r));
        // The live scenarios need both a port and the command callback. Without them one failed
        // check is booked and no table row is written, so the overall result becomes FAIL.
        if (port > 0 && server != null)
            Step("live", () => CheckLoopback(r, root, port, deadPort, server));
        else
            r.Check(false, "loopback", "стенд не дал поддельный сервер");

        var sb = new StringBuilder();
        sb.AppendLine("Самопроверка 1.5.1: события для рекламы, ссылки, пробный период");
        sb.AppendLine($"сборка {UpdateInfo.FullVersionString}");
        sb.AppendLine();
        sb.AppendLine("| Сценарий | Итог | Что видно |");
        sb.AppendLine("|---|---|---|");
        foreach (var row in r.Table) sb.AppendLine(row);
        sb.AppendLine();
        foreach (var line in r.Lines) sb.AppendLine(line);
        sb.AppendLine();
        // PASS only when Failed is zero. The counts include every Check call, so one scenario can
        // add many lines.
        sb.AppendLine($"ИТОГ: {(r.Failed == 0 ? "PASS" : "FAIL")} ({r.Passed} PASS, {r.Failed} FAIL)");
        // UTF8Encoding(false) writes the report without a byte-order mark.
        File.WriteAllText(Path.Combine(outDir, "appevents-report.txt"), sb.ToString(), new UTF8Encoding(false));

        // A cleanup error is swallowed, so a locked file cannot change the exit code once the
        // report is written.
        try { Directory.Delete(root, true); } catch { /* ignore */ }
        return r.Failed == 0 ? 0 : 1;
    }

    // ---------- адреса отправки ----------

    private static void CheckEndpoint(Report r)
    {
        // Each tuple holds an address, whether loopback is allowed, and the expected verdict.
        // Without the flag only the exact https host and path pass; an upper-case host is
        // accepted. Plain http, an explicit port, a subdomain, a longer host, a query, a trailing
        // slash and user info are all rejected. With the flag one loopback address on one port
        // passes, while another port, the localhost name and a private address do not.
        var checks = new (string addr, bool flag, bool expected)[]
        {
            ("https://welnozo.ru/api/app-events", false, true),
            ("https://WELNOZO.RU/api/app-events", false, true),
            ("http://welnozo.ru/api/app-events", false, false),
            ("https://welnozo.ru:8443/api/app-events", false, false),
            ("https://api.welnozo.ru/api/app-events", false, false),
            ("https://welnozo.ru.evil.example/api/app-events", false, false),
            ("https://welnozo.ru/api/app-events?x=1", false, false),
            ("https://welnozo.ru/api/app-events/", false, false),
            ("https://user@welnozo.ru/api/app-events", false, false),
            // адрес стенда принимается только с разрешения
            ("http://127.0.0.1:5000/api/app-events", false, false),
            ("http://127.0.0.1:5000/api/app-events", true, true),
            ("http://127.0.0.1:38947/api/app-events", true, false),
            ("http://localhost:5000/api/app-events", true, false),
            ("http://10.0.0.1:5000/api/app-events", true, false),
        };
        int bad = 0;
        foreach (var (addr, flag, expected) in checks)
        {
            // Every entry here parses as a Uri, so an exception in this loop would come from
            // IsAllowedEndpoint and be booked by Step.
            var ok = AppEventsService.IsAllowedEndpoint(new Uri(addr), flag);
            if (!r.Check(ok == expected, $"адрес {addr}" + (flag ? " (стенд)" : ""),
                    expected ? "разрешён" : "отвергнут")) bad++;
        }
        bool rejected;
        // The constructor must refuse a loopback endpoint when AllowLoopbackEndpoint is left
        // unset. Reaching the assignment below means it accepted the endpoint; the using then
        // disposes that instance at once.
        try
        {
            using var guard = new AppEventsService(new AppEventsOptions
            {
                Folder = Path.GetTempPath(), UtcNow = () => T0, CurrentKey = () => null!,
                MachineKey = () => MachineKey, AppVersion = "0",
                Endpoint = new Uri("http://127.0.0.1:5000/api/app-events"),
                RunLoop = false, Handler = new FakeHandler(),
            });
            rejected = false;
        }
        catch (ArgumentException)
        {
            rejected = true;
        }
        r.Check(rejected, "без флага стенда адрес 127.0.0.1 не принимается конструктором");
        r.Row("Адрес только https://welnozo.ru/api/app-events", bad == 0 && rejected,
            $"{checks.Length} адресов: http, чужой хост, поддомен, порт, query, 127.0.0.1 без флага стенда и порт моста 38947 отвергнуты");
    }

    // ---------- 200 ----------

    private static void CheckSent200(Report r, string root)
    {
        // Uses the default 200 reply of FakeHandler. pressed, the result of the first
        // RecordActivated, must be true, and sent is the number of requests made by one pump.
        using var rig = new Rig(root, "u200", key: KeyA);
        rig.Start(newInstall: true);
        var pressed = rig.Service.RecordActivated(KeyA);
        var sent = rig.Pump().GetAwaiter().GetResult();
        // Only the first captured request is inspected. The row check sent == 1 shows there was
        // exactly one.
        var cap = rig.Fake.Requests.FirstOrDefault();
        bool bodyOk = cap != null && CheckBody(r, "u200", cap.Body, KeyA, "activated", T0);
        r.Check(cap?.Method == "POST", "u200: метод POST", cap?.Method);
        r.Check(cap?.Uri == "https://welnozo.ru/api/app-events", "u200: адрес", cap?.Uri);
        // Content-Type ровно "application/json", без charset
        r.Check(cap?.ContentType == "application/json", "u200: Content-Type ровно application/json", cap?.ContentType);
        r.Check(cap?.UserAgent == "Welnozo/" + UpdateInfo.FullVersionString, "u200: User-Agent", cap?.UserAgent);
        var rec = rig.Record("activated");
        r.Check(rec?.S == "sent", "u200: после 200 — sent", rec?.S);
        // Read from disk, not from memory. It shows what a sent record keeps once saved: the
        // status alone, with no time, version or key field.
        var text = rig.FileText;
        r.Check(!text.Contains("\"at\"") && !text.Contains("\"k\"") && !text.Contains("\"ver\""),
            "u200: после sent в файле только статус (без времени, версии, метки)", text);

        // после перезапуска повторной отправки нет, второе activated не создаётся
        rig.Restart();
        var pumped = rig.Pump().GetAwaiter().GetResult();
        rig.Now = T0.AddDays(1);
        pumped += rig.Pump().GetAwaiter().GetResult();
        var again = rig.Service.RecordActivated(KeyA);
        r.Check(pumped == 0 && !again,
            "u200: после перезапуска повторной отправки нет, второе activated не создаётся");
        r.Check(pressed && sent == 1, "u200: первая активация принята, один запрос", $"запросов {sent}");
        r.Row("200 (поддельный HTTP)", pressed && sent == 1 && bodyOk && rec?.S == "sent"
            && pumped == 0 && !again,
            "1 запрос, sent, в файле {\"s\":\"sent\"}; после перезапуска 0 запросов");
    }

    /// <summary>Тело отправки — ровно четыре поля контракта, время UTC с Z.</summary>
    private static bool CheckBody(Report r, string name, string body, string key, string evt, DateTime at)
    {
        // Parse errors are swallowed, so a malformed body becomes a failed check instead of an
        // exception.
        JsonObject? json = null;
        try { json = JsonNode.Parse(body) as JsonObject; } catch { }
        if (!r.Check(json != null, name + ": тело — JSON-объект", body) || json == null) return false;
        var fields = json.Select(p => p.Key).ToArray();
        // SequenceEqual also compares order. The body must hold exactly these four properties in
        // exactly this order; an extra property or a reordered one fails.
        bool fieldsOk = fields.SequenceEqual(["license_key", "event", "occurred_at", "app_version"]);
        r.Check(fieldsOk, name + ": в теле ровно 4 поля контракта", string.Join(",", fields));
        var occurred = json["occurred_at"]?.GetValue<string>();
        // occurred_at must match the whole-second pattern ending in Z, then parse to the event
        // time cut to the second. T0 carries 250 ms, so a body that kept milliseconds already
        // fails the pattern before parsing.
        bool timeOk = occurred != null && Regex.IsMatch(occurred, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$")
            && DateTime.TryParse(occurred, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var parsed)
            && parsed == new DateTime(at.Ticks - at.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        r.Check(timeOk, name + ": occurred_at — UTC ISO 8601 с Z, время события", occurred);
        r.Check(json["license_key"]?.GetValue<string>() == key, name + ": license_key — введённый ключ");
        r.Check(json["event"]?.GetValue<string>() == evt, name + ": event", json["event"]?.GetValue<string>());
        r.Check(json["app_version"]?.GetValue<string>() == UpdateInfo.FullVersionString, name + ": app_version", json["app_version"]?.GetValue<string>());
        // The result repeats the individual checks so callers can fold it into their table row.
        // Each failing part is already logged above.
        return fieldsOk && timeOk
            && json["license_key"]?.GetValue<string>() == key
            && json["event"]?.GetValue<string>() == evt
            && json["app_version"]?.GetValue<string>() == UpdateInfo.FullVersionString;
    }

    // ---------- поддельный HTTP и стенд ----------

    /// <summary>Поддельный HTTP: запоминает запросы и отвечает через <see cref="Respond"/>.</summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        /// <summary>Запросы в порядке отправки.</summary>
        public readonly List<Captured> Requests = new();
        /// <summary>Ответ на один запрос (в нём же задержки и Retry-After).</summary>
        public Func<CancellationToken, Task<HttpResponseMessage>> Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        /// <summary>Время стенда на момент запроса.</summary>
        public Func<DateTime> Clock = () => DateTime.UtcNow;

        /// <summary>
        /// Read under the same lock as Add, because the background loop can send while the test
        /// thread reads the count.
        /// </summary>
        public int Count { get { lock (Requests) return Requests.Count; } }

        /// <summary>
        /// The request is captured before Respond runs. A request therefore counts even when
        /// Respond throws or is cancelled, which is how the network-error and silence scenarios
        /// still see one request.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var cap = new Captured
            {
                Method = request.Method.Method,
                Uri = request.RequestUri?.ToString() ?? "",
                Body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                ContentType = request.Content?.Headers.ContentType?.ToString(),
                UserAgent = request.Headers.UserAgent.ToString(),
                At = Clock(),
            };
            lock (Requests) Requests.Add(cap);
            return await Respond(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One outgoing request held as plain strings, so checks do not depend on the lifetime of the
    /// HttpRequestMessage.
    /// </summary>
    private sealed class Captured
    {
        public string Method = "";
        public string Uri = "";
        public string Body = "";
        public string? ContentType;
        public string UserAgent = "";
        public DateTime At;
    }

    /// <summary>
    /// Collects results. Check adds one PASS/FAIL line and moves a counter; Row adds one Markdown
    /// table line. Only Check changes Passed and Failed, so table rows never affect the verdict.
    /// </summary>
    private sealed class Report
    {
        public int Passed;
        public int Failed;
        public readonly List<string> Lines = new();
        public readonly List<string> Table = new();

        /// <summary>
        /// Returns ok so callers can count failures inline, as in if (!r.Check(...)) bad++. A null
        /// or empty detail adds no dash suffix.
        /// </summary>
        public bool Check(bool ok, string what, string? detail = null)
        {
            if (ok) Passed++;
            else Failed++;
            Lines.Add((ok ? "PASS" : "FAIL") + " " + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));
            return ok;
        }

        public void Row(string scenario, bool ok, string result)
            => Table.Add($"| {scenario} | {(ok ? "PASS" : "FAIL")} | {result} |");
    }

    /// <summary>Стенд одного сценария: своя папка, своё фальшивое время, настоящая проводка действий.</summary>
    private sealed class Rig : IDisposable
    {
        public readonly string Folder;
        /// <summary>
        /// The clock for both the service (unless realClock is set) and the handler. Scenarios move
        /// time forward by assigning it before calling Pump.
        /// </summary>
        public DateTime Now = T0;
        /// <summary>
        /// The service reads this through CurrentKey on every call. Changing Key after Start makes
        /// its next pump see a different key, or none.
        /// </summary>
        public string? Key;
        public AppEventsService Service = null!;
        public readonly FakeHandler Fake = new();
        public readonly List<string> Log = new();
        private readonly HttpMessageHandler? _handler;
        private readonly Uri? _endpoint;
        private readonly string[]? _ignored;
        private readonly bool _realClock;

        /// <summary>
        /// Deletes and recreates the scenario folder, so rigs with the same name never share files.
        /// handler and endpoint default to the recording handler and the vendor address; realClock
        /// switches the service to DateTime.UtcNow.
        /// </summary>
        public Rig(string root, string name, string? key = "NBTEST-AAAA-BBBB-CCCC",
            HttpMessageHandler? handler = null, Uri? endpoint = null, string[]? ignored = null,
            bool realClock = false)
        {
            Folder = Path.Combine(root, name);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            Key = key;
            _handler = handler;
            _endpoint = endpoint;
            _ignored = ignored;
            _realClock = realClock;
            // поддельный HTTP видит то же время стенда
            Fake.Clock = () => Now;
        }

        public string FilePath => Path.Combine(Folder, "app_events.json");

        /// <summary>
        /// Builds a new service over the same folder on every call. AllowLoopbackEndpoint is set
        /// only when an explicit endpoint was given, which the loopback scenarios need. With
        /// runLoop the service starts its own background sending. Without it nothing is sent until
        /// Pump is called, which keeps timing under test control.
        /// </summary>
        public AppEventsService Start(bool newInstall, bool runLoop = false)
        {
            Service = new AppEventsService(new AppEventsOptions
            {
                Folder = Folder,
                UtcNow = _realClock ? () => DateTime.UtcNow : () => Now,
                CurrentKey = () => Key!,
                MachineKey = () => MachineKey,
                AppVersion = UpdateInfo.FullVersionString,
                Endpoint = _endpoint ?? new Uri("https://welnozo.ru/api/app-events"),
                AllowLoopbackEndpoint = _endpoint != null,
                Handler = _handler ?? Fake,
                Log = line => { lock (Log) Log.Add(line); },
                RunLoop = runLoop,
                IgnoredFirstPrintSources = _ignored ?? AppEventsConstants.FirstPrintIgnoredSources,
            });
            if (runLoop) Service.StartBackground(newInstall);
            else Service.Initialize(newInstall);
            return Service;
        }

        /// <summary>
        /// The old instance is disposed before a new one reads the same file. newInstall false
        /// matches an ordinary later launch.
        /// </summary>
        public AppEventsService Restart()
        {
            Service.Dispose();
            return Start(false);
        }

        /// <summary>
        /// Runs one send pass. Scenarios treat the returned number as the requests made in that
        /// pass and add these up across pumps.
        /// </summary>
        public Task<int> Pump() => Service.PumpAsync(CancellationToken.None);

        /// <summary>
        /// A missing file reads as an empty string, so Contains checks on it find nothing.
        /// </summary>
        public string FileText => File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";

        /// <summary>
        /// Reads the record held in the service's memory, not the disk file. null means the event
        /// was never created.
        /// </summary>
        public AppEventRecord? Record(string name) => Service.CurrentFile?.Get(name);

        /// <summary>
        /// Service is null! until Start; the ?. keeps Dispose from throwing for a rig that was
        /// never started.
        /// </summary>
        public void Dispose() => Service?.Dispose();
    }

    // ---------- коды ответа ----------

    private static void CheckCodes(Report r, string root)
    {
        // 409: получен (повторная доставка)
        var table = new (int code, string result)[]
        {
            (200, "sent"), (201, "sent"), (204, "sent"), (409, "sent"),
            (400, "dropped"), (422, "dropped"),
            (404, "pending"), (500, "pending"), (502, "pending"), (503, "pending"),
            (401, "pending"), (403, "pending"), (408, "pending"),
            (413, "pending"), (429, "pending"), (301, "pending"), (302, "pending"),
        };
        int bad = 0;
        foreach (var (code, result) in table)
        {
            using var rig = new Rig(root, "code" + code);
            rig.Fake.Respond = _ =>
            {
                var resp = new HttpResponseMessage((HttpStatusCode)code);
                // Redirect replies carry a Location, so a client that followed redirects would
                // make a second request. Fake.Count == 1 shows the redirect was not followed.
                if (code is 301 or 302) resp.Headers.Location = new Uri("https://welnozo.ru/elsewhere");
                return Task.FromResult(resp);
            };
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            var rec = rig.Record("activated");
            // Each code must cause exactly one request in one pump. The attempt counter is
            // checked, and must be 1, only when the result is pending.
            var ok = rec?.S == result && rig.Fake.Count == 1
                && (result != "pending" || rec?.N == 1);
            if (!r.Check(ok, $"код {code} → {result}", $"{rec?.S} n={rec?.N} запросов={rig.Fake.Count}")) bad++;
        }
        r.Row("Коды ответа", bad == 0,
            "2xx и 409 — sent; 400, 422 — dropped; 404, 5xx, 401, 403, 408, 413, 429, 3xx — очередь (n=1), редирект не выполняется");
    }

    // ---------- 400: отказ, не повторяется ----------

    private static void CheckNoRetryOn400(Report r, string root)
    {
        using var rig = new Rig(root, "u400");
        rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        rig.Pump().GetAwaiter().GetResult();
        int pumped = 0;
        // Moves the clock to 1 min, 5 min, 1 h, 1 day and 6 days after T0 (6*24*60 = 8640 min). 6
        // days is inside the 7-day window, so a zero count here cannot come from the age limit.
        foreach (var minutes in new[] { 1, 5, 60, 1440, 6 * 24 * 60 })
        {
            rig.Now = T0.AddMinutes(minutes);
            pumped += rig.Pump().GetAwaiter().GetResult();
        }
        // The restart re-reads the file, so this also shows that dropped survives on disk and is
        // not queued again.
        rig.Restart();
        rig.Now = T0.AddDays(2);
        pumped += rig.Pump().GetAwaiter().GetResult();
        var rec = rig.Record("activated");
        var ok = rig.Fake.Count == 1 && pumped == 0 && rec?.S == "dropped";
        r.Check(ok, "u400: 400 — dropped, повторов нет (6 суток и перезапуск)", $"запросов {rig.Fake.Count}");
        r.Row("400 (поддельный HTTP)", ok, "1 запрос, dropped; за 6 суток и после перезапуска — 0 повторов");
    }

    // ---------- расписание повторов ----------

    private static void CheckSchedule(Report r, string root)
    {
        using var rig = new Rig(root, "schedule", key: KeyA);
        rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        var fired = new List<TimeSpan>();
        // Event time is T0 cut to whole seconds, the same value occurred_at carries. Offsets are
        // measured from it.
        var eventTime = new DateTime(T0.Ticks - T0.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        // Each pass jumps the clock to NextDueUtc and pumps once, noting the offset when a request
        // went out. The loop stops when nothing is due; the guard of 30 ends it if the schedule
        // never does.
        for (int guard = 0; guard < 30; guard++)
        {
            var due = rig.Service.NextDueUtc();
            if (due == null) break;
            rig.Now = due.Value;
            if (rig.Pump().GetAwaiter().GetResult() > 0) fired.Add(rig.Now - eventTime);
        }
        // The noted offsets must equal AttemptOffsets exactly, and the request count must equal
        // its length. After the last attempt the record must be dropped.
        var expected = AppEventsConstants.AttemptOffsets;
        bool sequenceOk = fired.SequenceEqual(expected);
        var rec = rig.Record("activated");
        r.Check(sequenceOk, "u-schedule: попытки при 503 по растущему расписанию",
            string.Join(", ", fired.Select(FormatSpan)));
        r.Check(rec?.S == "dropped" && rig.Fake.Count == expected.Length,
            "u-schedule: после 14 попыток — dropped", $"{rec?.S}, запросов {rig.Fake.Count}");
        // A dropped record keeps no time field on disk, like a sent one.
        r.Check(!rig.FileText.Contains("\"at\""), "u-schedule: после dropped времени в файле нет", rig.FileText);
        r.Row("Растущий интервал (503 всегда)", sequenceOk && rec?.S == "dropped",
            "попытки от события: " + string.Join(", ", fired.Select(FormatSpan)) + "; затем dropped");
    }

    // ---------- 404 → перезапуск → 200 ----------

    private static void CheckRestart(Report r, string root)
    {
        using var rig = new Rig(root, "restart", key: KeyA);
        rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        rig.Pump().GetAwaiter().GetResult();
        var beforeRestart = rig.Record("activated");
        // Disposing directly, instead of calling Restart, lets the clock move first. The new
        // instance then loads the record at N=1 at T0 + 2 h.
        rig.Service.Dispose();
        rig.Now = T0.AddHours(2);                       // перезапуск через 2 ч
        rig.Start(newInstall: true);
        // A start schedules the first retry one minute later; the slots missed while the app was
        // closed are not replayed.
        var dueAfterStart = rig.Service.NextDueUtc();   // попытка через 60 с после запуска
        var pumpedImmediately = rig.Pump().GetAwaiter().GetResult();
        rig.Now = T0.AddHours(2).AddSeconds(60);
        var pumpedAfterMinute = rig.Pump().GetAwaiter().GetResult();
        var afterRestart = rig.Record("activated");
        var firstExpected = T0.AddHours(2) + TimeSpan.FromSeconds(60);
        var eventTime = new DateTime(T0.Ticks - T0.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        var nextExpected = eventTime + TimeSpan.FromHours(3);
        var nextDue = rig.Service.NextDueUtc();
        // Expected trace: one attempt before the restart (N=1); none at the moment of start; one
        // at start + 60 s, after which N is 5, so the counter skips past the missed slots. The
        // next slot is then event time + 3 h.
        bool scheduleOk = beforeRestart?.S == "pending" && beforeRestart.N == 1
            && dueAfterStart == firstExpected && pumpedImmediately == 0 && pumpedAfterMinute == 1
            && afterRestart?.N == 5 && nextDue == nextExpected;
        rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        rig.Now = nextDue ?? rig.Now;
        rig.Pump().GetAwaiter().GetResult();
        var final = rig.Record("activated");
        // The last captured request is the one answered with 200. Its body must still carry the
        // original occurred_at from T0, not the retry time.
        var lastBody = rig.Fake.Requests[^1].Body;
        bool bodyOk = CheckBody(r, "u-restart", lastBody, KeyA, "activated", T0);
        r.Check(scheduleOk && final?.S == "sent" && bodyOk,
            "u-restart: 404 → очередь на диске; после перезапуска попытка через 60 с, затем по расписанию (3 ч), 200 → sent",
            $"n={beforeRestart?.N} due+{FormatSpan((dueAfterStart ?? rig.Now) - T0.AddHours(2))} n'={afterRestart?.N} next=at+{FormatSpan((nextDue ?? eventTime) - eventTime)} итог={final?.S}");
        r.Row("404 → перезапуск → 200 (поддельный HTTP)", scheduleOk && final?.S == "sent" && bodyOk,
            "очередь пережила перезапуск; попытка через 60 с после запуска, пропущенные не догоняются; occurred_at прежний");
    }

    // ---------- 7 суток: по диску и при сдвинутых часах ----------

    private static void CheckDeadline(Report r, string root)
    {
        bool afterWeekOk, withoutRestartOk, clockBackOk;
        using (var rig = new Rig(root, "deadline", key: KeyA))
        {
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            rig.Service.Dispose();
            // перезапуск через 7 суток — попытки нет, событие dropped
            rig.Now = T0.AddDays(7).AddSeconds(1);
            rig.Start(newInstall: false);
            rig.Now = rig.Now.AddMinutes(2);
            var pumpedLater = rig.Pump().GetAwaiter().GetResult();
            var rec = rig.Record("activated");
            afterWeekOk = pumpedLater == 0 && rec?.S == "dropped" && !rig.FileText.Contains("\"at\"");
            r.Check(afterWeekOk, "u-7days: через 7 суток — dropped без запроса", $"{rec?.S}, запросов {pumpedLater}");
        }
        using (var rig = new Rig(root, "deadline2", key: KeyA))
        {
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            // 8 суток без перезапуска
            rig.Now = T0.AddDays(8);
            var pumped = rig.Pump().GetAwaiter().GetResult();
            withoutRestartOk = pumped == 0 && rig.Record("activated")?.S == "dropped";
            r.Check(withoutRestartOk, "u-7days: 8 суток без перезапуска — dropped без запроса");
        }
        // сдвинутые часы: год назад — счёт попыток ограничен
        using (var rig = new Rig(root, "clockback", key: KeyA))
        {
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            // The clock jumps a year before the event. An age limit alone could not end retries
            // from here, so the attempt count must cap them at AttemptOffsets.Length.
            rig.Now = T0.AddYears(-1);
            var pumped = rig.Pump().GetAwaiter().GetResult();
            int safety = 0;
            while (rig.Service.NextDueUtc() is DateTime due && safety++ < 40)
            {
                // Keeps the rig clock from going backwards: a due time earlier than Now leaves Now
                // as it is. safety ends the loop after 40 passes.
                rig.Now = due > rig.Now ? due : rig.Now;   // время стенда назад не идёт
                pumped += rig.Pump().GetAwaiter().GetResult();
            }
            clockBackOk = pumped <= AppEventsConstants.AttemptOffsets.Length && rig.Record("activated")?.S == "dropped";
            r.Check(clockBackOk, "u-7days: часы на год назад — не больше 14 попыток, затем dropped", $"попыток {pumped}");
        }
        r.Row("7 суток прошло", afterWeekOk && withoutRestartOk && clockBackOk,
            "dropped без запроса (после перезапуска и без него); часы назад — не больше 14 попыток");
    }

    // ---------- Retry-After ----------

    private static void CheckRetryAfter(Report r, string root)
    {
        using (var rig = new Rig(root, "retryafter"))
        {
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            { Headers = { RetryAfter = new(TimeSpan.FromSeconds(600)) } });
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            var due = rig.Service.NextDueUtc();
            // Now is not advanced after the 429 reply, so the next due time must be exactly Now +
            // 600 s.
            var retryAfterOk = due == rig.Now.AddSeconds(600);
            // срок ответа больше суток — потолок
            using var far = new Rig(root, "retryafter2");
            far.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            { Headers = { RetryAfter = new(TimeSpan.FromDays(30)) } });
            far.Start(newInstall: true);
            far.Service.RecordActivated(KeyA);
            far.Pump().GetAwaiter().GetResult();
            var farDue = far.Service.NextDueUtc();
            // A 30-day Retry-After must be capped: the next due time must be Now + 1 day.
            var capOk = farDue == far.Now.AddDays(1);
            r.Check(retryAfterOk, "429 с Retry-After 600 с — следующая попытка через 600 с",
                due == null ? "-" : FormatSpan(due.Value - rig.Now));
            r.Check(capOk, "429 с Retry-After 30 сут — не дольше суток", farDue == null ? "-" : FormatSpan(farDue.Value - far.Now));
            r.Row("429 с Retry-After", retryAfterOk && capOk, "ждём Retry-After (600 с), но не дольше суток");
        }
    }

    // ---------- тишина дольше 5 с ----------

    private static void CheckTimeout(Report r, string root)
    {
        using var rig = new Rig(root, "timeout", key: KeyA);
        // The reply waits 12 s but observes the token, so cancelling the request ends the wait
        // early.
        rig.Fake.Respond = async ct =>
        {
            await Task.Delay(TimeSpan.FromSeconds(12), ct).ConfigureAwait(false);
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        rig.Pump().GetAwaiter().GetResult();
        sw.Stop();
        var rec = rig.Record("activated");
        // Elapsed must fall between 4.8 and 7 s: the request was waited on, and it was cut off
        // well before the 12 s reply. The log must record http=timeout, and the attempt is counted
        // (N=1).
        var ok = sw.Elapsed >= TimeSpan.FromSeconds(4.8) && sw.Elapsed < TimeSpan.FromSeconds(7)
            && rec?.S == "pending" && rec.N == 1
            && rig.Log.Any(l => l.Contains("http=timeout"));
        r.Check(ok, "u-timeout: сервер молчит 12 с — запрос прерван за 5 с, событие в очереди",
            $"{sw.Elapsed.TotalSeconds:F1} с, n={rec?.N}");
        r.Row("Тишина дольше 5 с (поддельный HTTP)", ok,
            $"прервано через {sw.Elapsed.TotalSeconds:F1} с, повтор по расписанию");
    }

    // ---------- нет сети / TLS / прочее ----------

    private static void CheckNetworkErrors(Report r, string root)
    {
        // Each exception maps to a log label: HttpRequestException alone gives net,
        // HttpRequestException wrapping an AuthenticationException gives tls, and anything else
        // gives error.
        var cases = new (string name, Exception error, string http)[]
        {
            ("нет сети", new HttpRequestException("No such host is known"), "net"),
            ("ошибка TLS", new HttpRequestException("SSL", new System.Security.Authentication.AuthenticationException("bad cert")), "tls"),
            ("прочее", new InvalidOperationException("boom"), "error"),
        };
        bool all = true;
        foreach (var (name, error, http) in cases)
        {
            using var rig = new Rig(root, "net-" + http, key: KeyA);
            // The delegate throws synchronously. Because SendAsync is async, the throw becomes a
            // faulted task, which the service sees as a failed send.
            rig.Fake.Respond = _ => throw error;
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            var rec = rig.Record("activated");
            var ok = rec?.S == "pending" && rec.N == 1 && rig.Log.Any(l => l.Contains("http=" + http));
            // & does not short-circuit, so every case's Check still runs after an earlier failure.
            all = all & r.Check(ok, $"u-net: {name} — очередь, повтор", $"{rec?.S} n={rec?.N}");
        }
        r.Row("Нет сети, TLS, прочие сбои (поддельный HTTP)", all,
            "событие остаётся в очереди, n=1");
    }

    // ---------- выход во время запроса ----------

    private static void CheckCancelDuringRequest(Report r, string root)
    {
        using var rig = new Rig(root, "cancel", key: KeyA);
        rig.Fake.Respond = async ct =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        var before = rig.FileText;
        // The token fires after 300 ms while the reply would take 30 s, as when the app exits
        // during a request.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        rig.Service.PumpAsync(cts.Token).GetAwaiter().GetResult();
        sw.Stop();
        // Cancelling must leave the file exactly as before and the counter at N=0, so an
        // interrupted attempt is not counted. Returning within 2 s shows the pump does not wait
        // out the reply. If PumpAsync threw on cancellation, GetResult would rethrow and Step
        // would book the failure.
        var ok = rig.FileText == before
            && rig.Record("activated") is { N: 0 }
            && sw.ElapsedMilliseconds < 2000;
        r.Check(ok, "u-cancel: выход во время запроса — попытка не засчитана, файл не изменился",
            $"{sw.ElapsedMilliseconds} мс");
        r.Row("Выход во время запроса", ok, "файл не изменился, n=0");
    }

    // ---------- оба события по одному разу; пробная печать не считается ----------

    private static void CheckBothOnce(Report r, string root)
    {
        using var rig = new Rig(root, "once");
        rig.Start(newInstall: true);
        // Before any activation no first-print wait is armed.
        bool armed = rig.Service.FirstPrintArmed;                       // до активации ожидания нет
        rig.Service.OnLabelSentToPrinter("wb-accept");                  // первая до активации — ничего
        // Hooks queue their work, so LastWork is awaited after each one before the records are
        // checked.
        rig.Service.LastWork.GetAwaiter().GetResult();
        bool printBefore = rig.Record("first_print") == null;
        rig.Service.OnManualActivation(KeyA);
        rig.Service.LastWork.GetAwaiter().GetResult();
        bool armedAfterActivation = rig.Service.FirstPrintArmed;
        // The wizard test label at +40 s must neither create first_print nor disarm the wait.
        rig.Now = T0.AddSeconds(40);
        rig.Service.OnLabelSentToPrinter("wizard-test");                // тест мастера — не считается
        rig.Service.LastWork.GetAwaiter().GetResult();
        bool testIgnored = rig.Service.FirstPrintArmed && rig.Record("first_print") == null;
        // Two labels at +50 s before any pump. Only the first may create first_print, and its
        // occurred_at must be T0 + 50 s.
        rig.Now = T0.AddSeconds(50);
        rig.Service.OnLabelSentToPrinter("wb-accept");
        rig.Service.OnLabelSentToPrinter("reprint-hotkey");             // до фоновой отправки: ещё одной создаться не должно
        rig.Service.LastWork.GetAwaiter().GetResult();
        rig.Pump().GetAwaiter().GetResult();
        // Collects the event name from every captured body. Exactly two requests are expected, one
        // of each type.
        var types = rig.Fake.Requests.Select(c => JsonNode.Parse(c.Body)?["event"]?.GetValue<string>()).ToList();
        bool fpOk = rig.Fake.Requests.Count == 2 && CheckBody(r, "u-once first_print",
            rig.Fake.Requests.First(c => c.Body.Contains("first_print")).Body, KeyA,
            "first_print", T0.AddSeconds(50));
        r.Check(testIgnored, "u-once: пробная этикетка мастера «123» (wizard-test) — first_print не создан, ожидание не снято");
        // новый ключ: первая печать под ним ничего не создаёт
        rig.Service.OnManualActivation(KeyB);
        rig.Service.LastWork.GetAwaiter().GetResult();
        rig.Service.OnLabelSentToPrinter("wb-accept");
        rig.Restart();
        // A new process starts with the wait disarmed, since first_print is already recorded.
        bool armedAfterRestart = rig.Service.FirstPrintArmed;           // в новом процессе ожидания нет
        rig.Service.OnLabelSentToPrinter("wb-accept");
        rig.Service.RecordActivated(KeyA);
        rig.Now = T0.AddDays(1);
        var pumped = rig.Pump().GetAwaiter().GetResult();
        var ok = !armed && printBefore && armedAfterActivation && testIgnored
            && fpOk && types.Count == 2 && types.Contains("activated") && types.Contains("first_print")
            && !armedAfterRestart && pumped == 0 && rig.Fake.Count == 2;
        r.Check(ok, "u-once: activated и first_print по одному разу; печать до активации и после — не создаёт новых",
            $"запросов {rig.Fake.Count}: {string.Join(",", types)}");
        r.Row("Оба события один раз", ok,
            "печать до активации — ничего; activated; этикетка мастера «123» — пропущена; first_print от первой wb-accept (её время); второй ключ, ещё этикетки, перезапуск — 0 запросов");
    }

    // ---------- пробная печать ----------

    private static void CheckIgnoredSources(Report r, string root)
    {
        // Ordinal sorting makes the check independent of the order in the constant array, but it
        // still requires exactly these three names.
        var configured = AppEventsConstants.FirstPrintIgnoredSources.OrderBy(s => s, StringComparer.Ordinal)
            .SequenceEqual(new[] { "editor-test", "test", "wizard-test" });
        using var rig = new Rig(root, "sources");
        rig.Start(newInstall: true);
        rig.Service.RecordActivated(KeyA);
        // пробные источники — ничего не создаётся
        rig.Service.OnLabelSentToPrinter("wizard-test");
        rig.Service.OnLabelSentToPrinter("wizard-test");
        rig.Service.OnLabelSentToPrinter("test");
        rig.Service.OnLabelSentToPrinter("test");
        rig.Service.OnLabelSentToPrinter("editor-test");
        rig.Service.OnLabelSentToPrinter("editor-test");
        rig.Service.LastWork.GetAwaiter().GetResult();
        var after = rig.Service.FirstPrintArmed && rig.Record("first_print") == null;
        rig.Now = T0.AddSeconds(30);
        // The first non-test label at +30 s must create a pending first_print and clear the wait.
        rig.Service.OnLabelSentToPrinter("ozon-accept");
        rig.Service.LastWork.GetAwaiter().GetResult();
        var fp = rig.Record("first_print");
        var ok = fp?.S == "pending" && !rig.Service.FirstPrintArmed;
        r.Check(configured, "u-sources: в программе исключены «test», «wizard-test» и «editor-test»",
            string.Join(",", AppEventsConstants.FirstPrintIgnoredSources));
        r.Check(after, "u-sources: пробные этикетки мастера, кнопки главного окна и окна «Положение и размер» — first_print нет, ожидание не снято");
        r.Check(ok, "u-sources: первая рабочая этикетка после пробных — first_print создан", fp?.S + " at=" + fp?.At);
        r.Row("Пробная печать не считается", configured && after && ok,
            "исключены «wizard-test» (мастер «123»), «test» (кнопка «Пробная печать») и «editor-test» (окно «Положение и размер»): 6 пробных этикеток — first_print нет; first_print от ozon-accept");
    }

    // ---------- старая установка ----------

    private static void CheckOldInstall(Report r, string root)
    {
        using var rig = new Rig(root, "old");
        // newInstall false marks an upgraded installation. Both hooks must then create no events,
        // and the file must record eligible false.
        rig.Start(newInstall: false);                    // обновлённая установка
        rig.Service.OnManualActivation(KeyA);
        rig.Service.LastWork.GetAwaiter().GetResult();
        rig.Service.OnLabelSentToPrinter("wb-accept");
        rig.Service.LastWork.GetAwaiter().GetResult();
        rig.Pump().GetAwaiter().GetResult();
        // eligible=false записан на диск
        var marker = rig.FileText.Contains("\"eligible\":false");
        rig.Service.Dispose();
        // newInstall true on this second start has no effect, because the saved eligible flag
        // wins. Activation still produces no record.
        rig.Start(newInstall: true);                     // перезапуск: newInstall уже не влияет
        rig.Service.RecordActivated(KeyA);
        rig.Pump().GetAwaiter().GetResult();
        var ok = rig.Fake.Count == 0 && marker && rig.Record("activated") == null;
        r.Check(ok, "u-old: обновлённая установка — ни одного запроса ни при активации, ни при печати", rig.FileText);
        r.Row("Старая установка после обновления", ok, "eligible=false навсегда, 0 запросов (активация, печать, перезапуск)");
    }

    // ---------- повреждённый / новый / незаписываемый файл ----------

    private static void CheckCorrupt(Report r, string root)
    {
        bool corruptOk, newerOk, noWriteOk;
        using (var rig = new Rig(root, "corrupt"))
        {
            // Truncated JSON, with no closing brace and an unreadable time. The service must treat
            // the install as not eligible and send nothing.
            File.WriteAllText(rig.FilePath, "{\"v\":1,\"eligible\":true,\"activated\":{\"s\":\"pending\",\"at\":\"вчера\"}");
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            corruptOk = rig.Fake.Count == 0 && rig.FileText.Contains("\"eligible\":false");
        }
        using (var rig = new Rig(root, "newer"))
        {
            // A file with a higher v must be left exactly as written; comparing the full text
            // shows it was not rewritten.
            var text = "{\"v\":2,\"eligible\":true}";
            File.WriteAllText(rig.FilePath, text);
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            newerOk = rig.Fake.Count == 0 && rig.FileText == text;
        }
        using (var rig = new Rig(root, "nowrite"))
        {
            // Каталога нет: на его месте — файл; ни одна попытка записи не удастся
            Directory.Delete(rig.Folder);
            File.WriteAllText(rig.Folder, "файл вместо папки");
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            noWriteOk = rig.Fake.Count == 0;
            File.Delete(rig.Folder);
        }
        r.Check(corruptOk, "u-corrupt: повреждённый файл — eligible=false, запросов нет");
        r.Check(newerOk, "u-corrupt: файл новой версии — не трогаем, запросов нет");
        r.Check(noWriteOk, "u-corrupt: файл не записать — событий нет");
        r.Row("Повреждённый / новый / незаписываемый файл", corruptOk && newerOk && noWriteOk, "0 запросов");
    }

    // ---------- смена ключа ----------

    private static void CheckKeyChange(Report r, string root)
    {
        bool changedOk, noKeyOk;
        using (var rig = new Rig(root, "keychange", key: KeyA))
        {
            // 503 keeps the record pending after the first pump, so the next pump, two minutes
            // later, runs with the new key.
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            // A different current key before the retry must drop the event without a request and
            // log reason=key-changed.
            rig.Key = KeyB;
            rig.Now = T0.AddMinutes(2);
            var pumped = rig.Pump().GetAwaiter().GetResult();
            var rec = rig.Record("activated");
            changedOk = pumped == 0 && rec?.S == "dropped" && rig.Log.Any(l => l.Contains("reason=key-changed"));
            r.Check(changedOk, "u-key: ключ сменился до отправки — dropped (key-changed), под новым ключом не шлём");
        }
        using (var rig = new Rig(root, "nokey", key: KeyA))
        {
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            // With no key the retry waits: pumped is 0 and the record stays pending. Once the same
            // key returns and the clock reaches the next due time, a 200 marks it sent.
            rig.Key = null;
            rig.Now = T0.AddMinutes(2);
            var pumped = rig.Pump().GetAwaiter().GetResult();
            var rec = rig.Record("activated");
            // ключа нет — попытка ждёт
            rig.Key = KeyA;
            rig.Fake.Respond = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
            rig.Now = rig.Service.NextDueUtc() ?? rig.Now;
            rig.Pump().GetAwaiter().GetResult();
            noKeyOk = pumped == 0 && rec?.S == "pending" && rig.Record("activated")?.S == "sent";
            r.Check(noKeyOk, "u-key: ключа нет — ждёт по расписанию; вернулся тот же ключ — sent");
        }
        r.Row("Смена ключа", changedOk && noKeyOk, "другой ключ — dropped без запроса; ключа нет — ждёт, тот же вернулся — sent");
    }

    private static void CheckHooksDoNotWait(Report r, string root)
    {
        // Real clock and the background loop, so the timings here are wall-clock. The reply waits
        // 20 s, so every send stays in flight.
        using var rig = new Rig(root, "nowait", key: KeyA, handler: null, endpoint: null, ignored: null, realClock: true);
        rig.Fake.Respond = async ct =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        rig.Start(newInstall: true, runLoop: true);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The activation hook must return in under 50 ms although its request cannot complete.
        rig.Service.OnManualActivation(KeyA);
        var activationMs = sw.Elapsed.TotalMilliseconds;
        rig.Service.LastWork.GetAwaiter().GetResult();
        Thread.Sleep(300);
        // The hook is handed to RaiseLabelSent as a delegate, the way a print path would call it.
        Action<string> label = rig.Service.OnLabelSentToPrinter;
        sw.Restart();
        AppEventsService.RaiseLabelSent(label, "wb-accept");
        var firstPrintMs = sw.Elapsed.TotalMilliseconds;
        rig.Service.LastWork.GetAwaiter().GetResult();           // запрос первой печати, сервер по-прежнему молчит
        double worstNextMs = 0;
        // 1000 more labels, each timed on its own; the slowest must stay under 5 ms.
        for (int i = 0; i < 1000; i++)
        {
            sw.Restart();
            AppEventsService.RaiseLabelSent(label, "wb-accept");
            worstNextMs = Math.Max(worstNextMs, sw.Elapsed.TotalMilliseconds);
        }
        // At least one request must have reached the handler, so the short times cannot be
        // explained by nothing being sent.
        var requested = rig.Fake.Count >= 1;
        bool ok = activationMs < 50 && firstPrintMs < 50 && worstNextMs < 5 && requested;
        r.Check(ok, "u-nowait: сервер молчит — активация и печать не ждут отправку",
            $"активация {activationMs:F2} мс, первая этикетка {firstPrintMs:F2} мс, следующие (1000 шт.) не дольше {worstNextMs:F3} мс; запрос в полёте: {requested}");
        r.Row("Печать и интерфейс не ждут (поддельный HTTP, сервер молчит 20 с)", ok,
            $"activated {activationMs:F2} мс; первая этикетка {firstPrintMs:F2} мс; следующие ≤ {worstNextMs:F3} мс");
    }

    // ---------- ссылки и пробный период ----------

    private static void CheckLinks(Report r)
    {
        // Each tuple holds a label, the input link and the expected output. Https links to the
        // vendor host get src=app once; existing parameters and the fragment stay, and utm_
        // parameters are removed. Other schemes, subdomains, hosts and store links come back
        // unchanged.
        var cases = new (string name, string raw, string expected)[]
        {
            ("мастер «Зарегистрироваться»", "https://welnozo.ru/register", "https://welnozo.ru/register?src=app"),
            ("шапка «welnozo.ru»", SiteLinks.HomeUri().AbsoluteUri, "https://welnozo.ru/?src=app"),
            ("окно потери лицензии «Оплатить продление»", "https://welnozo.ru/dashboard/billing", "https://welnozo.ru/dashboard/billing?src=app"),
            ("кнопка оплаты пробного периода", SiteLinks.PaymentUrl(), "https://welnozo.ru/dashboard/billing?src=app"),
            ("обновление «Скачать с сайта»", "https://welnozo.ru/skachat", "https://welnozo.ru/skachat?src=app"),
            ("«Написать в поддержку» (Telegram)", "https://t.me/welnozo_ru", "https://t.me/welnozo_ru"),
            ("Chrome Web Store", "https://chromewebstore.google.com/detail/welnozo-ozon-bridge/CHROME_EXTENSION_ID", "https://chromewebstore.google.com/detail/welnozo-ozon-bridge/CHROME_EXTENSION_ID"),
            ("Edge Add-ons", "https://microsoftedge.microsoft.com/addons/detail/EDGE_ADDON_ID", "https://microsoftedge.microsoft.com/addons/detail/EDGE_ADDON_ID"),
            ("уже с меткой (повторно не добавляется)", "https://welnozo.ru/register?src=app", "https://welnozo.ru/register?src=app"),
            ("свой параметр и якорь сохраняются", "https://welnozo.ru/dashboard/billing?key=5#pay", "https://welnozo.ru/dashboard/billing?key=5&src=app#pay"),
            ("utm вырезается", "https://welnozo.ru/?utm_source=bridge&utm_medium=popup&a=1", "https://welnozo.ru/?a=1&src=app"),
            ("http не трогаем", "http://welnozo.ru/register", "http://welnozo.ru/register"),
            ("поддомен не трогаем", "https://api.welnozo.ru/x", "https://api.welnozo.ru/x"),
            ("чужой хост не трогаем", "https://welnozo.ru.example/x", "https://welnozo.ru.example/x"),
        };
        int bad = 0;
        var shown = new List<string>();
        foreach (var (name, raw, expected) in cases)
        {
            var got = SiteLinks.ForBrowser(raw);
            // Besides matching, no result may contain utm_ or from=, and running ForBrowser again
            // must return the same string, so the tag is never added twice.
            var dup = got.Contains("utm_", StringComparison.OrdinalIgnoreCase)
                || got.Contains("from=", StringComparison.OrdinalIgnoreCase);
            var ok = got == expected && !dup && SiteLinks.ForBrowser(got) == got;
            if (!r.Check(ok, "ссылка: " + name, got)) bad++;
            // Only the first six results appear in the table row.
            if (shown.Count < 6) shown.Add(name + ": " + got);
        }
        // With PaymentPrefillParam null, the payment link carries only src=app.
        var hookInert = Constants.Site.PaymentPrefillParam == null
            && SiteLinks.PaymentUrl() == "https://welnozo.ru/dashboard/billing?src=app";
        // Build adds the first name/value pair, and adds the second pair only on the billing path:
        // a space in that value becomes %20, while on the register path the second pair is left
        // out. A null first name yields the bare link.
        var builder = SiteLinks.Build("https://welnozo.ru/dashboard/billing", "src", "app", "t", "abc 1")
                      == "https://welnozo.ru/dashboard/billing?src=app&t=abc%201"
            && SiteLinks.Build("https://welnozo.ru/register", "src", "app", "t", "abc") == "https://welnozo.ru/register?src=app";
        var plainOpen =  SiteLinks.Build("https://welnozo.ru/register", null, "app", null, null) == "https://welnozo.ru/register";
        r.Check(hookInert, "ссылка: подстановка на странице оплаты выключена");
        r.Check(builder, "ссылка: подстановка (когда включат) — только на /dashboard/billing");
        r.Check(plainOpen, "ссылка: метку можно выключить одной константой");
        r.Row("Ссылки на сайт", bad == 0 && hookInert && builder && plainOpen,
            string.Join("; ", shown) + "; магазины расширений не меняются; utm вырезается, метка не дублируется, чужие адреса не меняются, подстановка выключена");
    }

    private static void CheckTrial(Report r, string root)
    {
        // пробный период: варианты по N и состоянию лицензии
        var now = new DateTime(2026, 11, 20, 9, 0, 0, DateTimeKind.Utc);

        // An active license expiring left after now. isTrial null stands for a reply without that
        // field.
        License Trial(TimeSpan left, bool? isTrial = true)
            => new License { Key = KeyA, IsActive = true, IsTrial = isTrial, ExpiresAt = now + left };

        // The cases expect days left rounded up: 97 h → 5, 74 h → 4, 3 days + 1 s → 4, exactly 3
        // days → 3, 53 h → 3, 5 h → 1, zero → 0. The reminder is expected only at 3 and 1. Ended
        // applies only to a trial whose time has passed; an early revoke, a bought key, a missing
        // isTrial or no expiry all give None.
        var trialCases = new (string name, License license, LicenseStateKind kind, TrialVariant expected, int days, bool reminder)[]
        {
            ("N=5", Trial(TimeSpan.FromHours(97), true), LicenseStateKind.ActiveOnline, TrialVariant.Active, 5, false),
            ("N=4", Trial(TimeSpan.FromHours(74), true), LicenseStateKind.ActiveOnline, TrialVariant.Active, 4, false),
            ("N=4 (ровно 3 сут + 1 с)", Trial(TimeSpan.FromDays(3) + TimeSpan.FromSeconds(1), true), LicenseStateKind.ActiveOnline, TrialVariant.Active, 4, false),
            ("N=3 (ровно 3 сут)", Trial(TimeSpan.FromDays(3), true), LicenseStateKind.ActiveOnline, TrialVariant.Active, 3, true),
            ("N=3", Trial(TimeSpan.FromHours(53), true), LicenseStateKind.ActiveOffline, TrialVariant.Active, 3, true),
            ("N=1", Trial(TimeSpan.FromHours(5), true), LicenseStateKind.OfflineGrace, TrialVariant.Active, 1, true),
            ("N=0 (срок в эту секунду, ещё «действует»)", Trial(TimeSpan.Zero, true), LicenseStateKind.ActiveOnline, TrialVariant.Active, 0, false),
            ("после конца (Expired)", Trial(TimeSpan.FromHours(-3), true), LicenseStateKind.Expired, TrialVariant.Ended, 0, false),
            ("после конца, сервер ночью отозвал (Revoked, срок прошёл)", Trial(TimeSpan.FromDays(-1), true), LicenseStateKind.Revoked, TrialVariant.Ended, 0, false),
            ("отозван до срока (Revoked, срок впереди)", Trial(TimeSpan.FromDays(5), true), LicenseStateKind.Revoked, TrialVariant.None, 0, false),
            ("не пробный ключ, N=3", Trial(TimeSpan.FromDays(3), false), LicenseStateKind.ActiveOnline, TrialVariant.None, 0, false),
            ("не пробный ключ, срок истёк", Trial(TimeSpan.FromDays(-1), false), LicenseStateKind.Expired, TrialVariant.None, 0, false),
            ("сервер не прислал isTrial, N=3", Trial(TimeSpan.FromDays(3), null), LicenseStateKind.ActiveOnline, TrialVariant.None, 0, false),
            ("пробный без даты окончания", new License { Key = KeyA, IsActive = true, IsTrial = true }, LicenseStateKind.ActiveOnline, TrialVariant.None, 0, false),
        };
        int trialBad = 0;
        foreach (var (name, license, kind, expected, days, reminder) in trialCases)
        {
            // The expiry is passed as the third argument only for ActiveOnline; other states get
            // default.
            var view = TrialNotice.Evaluate(license, kind,
                kind == LicenseStateKind.ActiveOnline ? license.ExpiresAt : default, now);
            var ok = view.Variant == expected && view.ShowReminder == reminder
                && (expected != TrialVariant.Active || view.DaysLeft == days);
            if (!r.Check(ok, "пробный: " + name, $"{view.Variant} N={view.DaysLeft} напоминание={(view.ShowReminder ? "да" : "нет")}"))
                trialBad++;
        }
        // N считается по UTC, как бы ни пришла дата
        var edge = now.AddHours(50);   // N=3
        // 50 h left is N=3 whatever the DateTimeKind. The same ticks marked Unspecified, and the
        // same instant as local time, must give the same count as UTC.
        bool utcOk = TrialNotice.DaysLeft(edge, now) == 3
            && TrialNotice.DaysLeft(DateTime.SpecifyKind(edge, DateTimeKind.Unspecified), now) == 3
            && TrialNotice.DaysLeft(edge.ToLocalTime(), now) == 3;
        r.Check(utcOk, "пробный: N считается по UTC (UTC, без пояса, местное время)");

        // напоминание раз в день: N=3, 2, 1; процесс перезапускается каждые 5 ч
        var dir = Path.Combine(root, "trial-notice");
        Directory.CreateDirectory(dir);
        var active = Trial(TimeSpan.FromDays(10), true);
        int? shown = TrialNotice.ReadShownDaysLeft(dir);
        var reminders = new List<string>();
        // Simulates 242 hours of a 10-day trial and rereads the saved N every 5 hours, as a new
        // process would. By the day counts above, reminders fall at hours 168, 192 and 216, with
        // 72, 48 and 24 hours left, giving N=3, 2, 1. From hour 240 the state is Expired.
        for (int hourFromStart = 0; hourFromStart <= 242; hourFromStart++)
        {
            if (hourFromStart % 5 == 0) shown = TrialNotice.ReadShownDaysLeft(dir);   // новый процесс
            var at = now.AddHours(hourFromStart);
            var kind = at < active.ExpiresAt ? LicenseStateKind.ActiveOnline : LicenseStateKind.Expired;
            var first = TrialNotice.Evaluate(active, kind, active.ExpiresAt, at, shown);
            // через 5 минут — не повторяется
            var again = TrialNotice.Evaluate(active, kind, active.ExpiresAt, at.AddMinutes(5),
                first.ShowReminder ? first.DaysLeft : shown);
            if (again.ShowReminder && again.DaysLeft == first.DaysLeft && first.ShowReminder)
                reminders.Add("повтор!");
            if (first.ShowReminder)
            {
                reminders.Add($"N={first.DaysLeft} в {FormatSpan(active.ExpiresAt!.Value - at)} до конца");
                shown = first.DaysLeft;
                // Only the shown N is written, so a restart that reads it back does not repeat the
                // reminder.
                TrialNotice.WriteShownDaysLeft(dir, first.DaysLeft);
            }
        }
        bool reminderOk = reminders.Count == 3 && reminders[0].StartsWith("N=3") && reminders[1].StartsWith("N=2")
            && reminders[2].StartsWith("N=1");
        r.Check(reminderOk, "пробный: напоминание раз в день — N=3, 2, 1, перезапуски не повторяют",
            string.Join("; ", reminders));
        var noteJson = File.ReadAllText(Path.Combine(dir, "trial_notice.json"));
        // After the loop the file must hold exactly the last N shown, 1, and nothing else.
        bool flagOk = noteJson == """{"shownDaysLeft":1}""";
        r.Check(flagOk, "пробный: на диске только N, без даты", noteJson);
        File.WriteAllText(Path.Combine(dir, "trial_notice.json"), "мусор");
        // Unparseable content must read as null, meaning no reminder shown yet.
        bool garbageOk = TrialNotice.ReadShownDaysLeft(dir) == null;
        r.Check(garbageOk, "пробный: повреждённый trial_notice.json — как будто не показывали");

        // кнопка: без цен с сервера — 290 и 2 900 ₽
        var ruName = CultureInfo.GetCultureInfo("ru-RU");
        var ruButton = TrialNotice.PayButtonText(RuPayFormat, ruName, null);
        // Both non-breaking space kinds become plain spaces before comparing, because the ru-RU
        // group separator depends on the globalization data in use.
        var ruButtonNoBreak = ruButton.Replace('\u00A0', ' ').Replace('\u202F', ' ');
        var spaceName = ruButton.Contains('\u00A0') ? "неразрывный пробел U+00A0"
            : ruButton.Contains('\u202F') ? "узкий неразрывный пробел U+202F" : "обычный пробел";
        bool buttonOk = ruButtonNoBreak == "Оплатить — 290 ₽/мес или 2 900 ₽/год";
        r.Check(buttonOk, "пробный: кнопка «Оплатить — 290 ₽/мес или 2 900 ₽/год»", ruButton + " (в «2 900» " + spaceName + ")");
        var enButton = TrialNotice.PayButtonText(EnPayFormat, CultureInfo.GetCultureInfo("en-US"), null);
        r.Check(enButton == "Pay — 290 ₽/month or 2,900 ₽/year", "пробный: кнопка по-английски", enButton);
        r.Row("Пробный период: N=5, 4, 3, 1, 0", trialBad == 0 && utcOk,
            "N=5 и N=4 — только «Осталось N дн.»; N=3 и N=1 — плашка; N=0 — без плашки; N по UTC");
        r.Row("Пробный период: после конца и не пробный ключ", trialBad == 0,
            "Expired и ночной отзыв после срока — окно «Пробный период закончился»; отзыв до срока, купленный ключ и ответ без isTrial — прежние тексты");
        r.Row("Пробный период: раз в день", reminderOk && flagOk && garbageOk,
            string.Join("; ", reminders) + "; в файле " + noteJson);
        r.Row("Пробный период: кнопка оплаты", buttonOk, $"{ruButtonNoBreak} ({spaceName}); ссылка {SiteLinks.PaymentUrl()}");
    }

    // ---------- цены в ответе license_validate ----------

    private static string RuButton(License? license)
        => TrialNotice.PayButtonText(RuPayFormat, CultureInfo.GetCultureInfo("ru-RU"), license).Replace('\u00A0', ' ').Replace('\u202F', ' ');

    /// <summary>Ответ license_validate, при необходимости с полями цен.</summary>
    private static string ValidateBody(string prices, bool valid = true) =>
        "{\"valid\":" + (valid ? "true" : "false") + ",\"message\":\"ok\",\"expiresAt\":\"2026-11-23T09:00:00Z\""
        + ",\"daysLeft\":3,\"revoked\":false,\"code\":null,\"activatedAt\":\"2026-11-09T09:00:00Z\""
        + ",\"user\":{\"name\":\"Тест\",\"email\":null,\"company\":null},\"isTrial\":true"
        + (string.IsNullOrEmpty(prices) ? "" : "," + prices) + "}";

    /// <summary>
    /// Parses a validate response with the backend helper. When parsing succeeded, it builds a
    /// license from only the fields the tuple carries; a failed parse gives null, which the button
    /// treats as no prices.
    /// </summary>
    private static License? FromBody(string body, out (bool parsed, bool valid, bool? isTrial, int? monthly, int? yearly) parsed)
    {
        parsed = SupabaseLicenseBackend.ReadValidateBodyForSelfTest(body);
        return parsed.parsed
            ? new License { Key = KeyA, IsActive = parsed.valid, IsTrial = parsed.isTrial, PriceMonthlyRub = parsed.monthly, PriceYearlyRub = parsed.yearly }
            : null;
    }

    /// <summary>Поля цен в ответе: priceMonthly, priceYearly.</summary>
    private static string PriceField(string monthly, string yearly) =>
        $"\"{"priceMonthly"}\":{monthly},\"{"priceYearly"}\":{yearly}";

    private static void CheckTrialPrices(Report r)
    {
        // кнопка без цен с сервера — 290 и 2 900 ₽
        var defaultRu = RuButton(null);
        // The fallback text when there is no license: 290 and 2 900.
        bool noPrices = defaultRu == "Оплатить — 290 ₽/мес или 2 900 ₽/год";

        // 390 and 3900 in the reply must parse as integers and appear on both the ru and en
        // buttons.
        var license = FromBody(ValidateBody(PriceField("390", "3900")), out var parsed);
        var render = RuButton(license);
        var renderEn = TrialNotice.PayButtonText(EnPayFormat, CultureInfo.GetCultureInfo("en-US"), license);
        bool pricesOk = parsed is { parsed: true, valid: true, isTrial: true, monthly: 390, yearly: 3900 }
            && render == "Оплатить — 390 ₽/мес или 3 900 ₽/год" && renderEn == "Pay — 390 ₽/month or 3,900 ₽/year";
        r.Check(pricesOk, "цены: поля в ответе — на кнопке они", render + " / " + renderEn);

        var same = FromBody(ValidateBody(PriceField("290", "2900")), out _);
        var sameOk = RuButton(same) == defaultRu;
        r.Check(sameOk, "цены: сервер прислал 290 и 2900 — кнопка та же, что без полей", RuButton(same));
        // Decimal literals with a zero fraction count as whole rubles: 290.00 → 290 and 2900.0 →
        // 2900.
        var dotted = FromBody(ValidateBody(PriceField("290.00", "2900.0")), out var parsed3);
        var dottedOk = parsed3 is { monthly: 290, yearly: 2900 } && RuButton(dotted) == defaultRu;
        r.Check(dottedOk, "цены: 290.00 и 2900.0 (numeric из базы) — 290 и 2900", $"{parsed3.monthly}/{parsed3.yearly}");
        var thousands = RuButton(FromBody(ValidateBody(PriceField("1290", "12900")), out _));
        // Four-digit prices also get a group separator: 1290 → «1 290».
        bool thousandsOk = thousands == "Оплатить — 1 290 ₽/мес или 12 900 ₽/год";
        r.Check(thousandsOk, "цены: разделитель тысяч как сейчас", thousands);
        r.Row("Цены: поля в ответе license_validate", pricesOk && sameOk && dottedOk && thousandsOk,
            $"{PriceField("390", "3900")} → «{render}», en «{renderEn}»; 290/2900 → тот же вид; 290.00 → 290; 1290/12900 → «{thousands}»");

        // полей нет или null
        var none = FromBody(ValidateBody(""), out var parsedNone);
        var noneRu = RuButton(none);
        bool missingOk = parsedNone is { parsed: true, valid: true, isTrial: true, monthly: null, yearly: null }
            && noneRu == defaultRu && noPrices;
        var nullPrices = FromBody(ValidateBody(PriceField("null", "null")), out var parsedNull);
        bool nullOk = parsedNull is { parsed: true, monthly: null, yearly: null }
            && RuButton(nullPrices) == defaultRu;
        r.Check(missingOk, "цены: полей нет — 290 и 2 900 ₽", noneRu);
        r.Check(nullOk, "цены: поля null — 290 и 2 900 ₽", RuButton(nullPrices));
        r.Row("Цены: полей нет (сайт ещё не отдаёт)", missingOk && nullOk,
            "«" + defaultRu + "»; null — так же; isTrial и остальное разобраны");

        // мусор в полях цен — как будто их нет, остальной ответ разобран
        var junk = new[] { "\"390\"", "\"\"", "\"abc\"", "390.5", "0", "-390", "true", "{}", "[390]", "1e12", "99999999999999999999999" };
        var badPrices = new List<string>();
        foreach (var raw in junk)
        {
            var parsedJunk = FromBody(ValidateBody(PriceField(raw, raw)), out var parsedLine);
            var junkOk = parsedLine is { parsed: true, valid: true, isTrial: true, monthly: null, yearly: null }
                && RuButton(parsedJunk) == defaultRu;
            if (!r.Check(junkOk, "цены: мусор " + raw + " — как будто нет",
                    $"parsed={parsedLine.parsed} valid={parsedLine.valid} isTrial={parsedLine.isTrial} {parsedLine.monthly}/{parsedLine.yearly}"))
                badPrices.Add(raw);
        }
        // Fields are judged separately: a good monthly 390 with a string yearly value shows 390
        // and the default 2 900.
        var half = RuButton(FromBody(ValidateBody(PriceField("390", "\"3900\"")), out var parsedHalf));
        var halfOk = parsedHalf is { monthly: 390, yearly: null }
            && half == "Оплатить — 390 ₽/мес или 2 900 ₽/год";
        r.Check(halfOk, "цены: одно поле верное, другое мусор — каждое само по себе", half);
        r.Row("Цены: мусор в полях", badPrices.Count == 0 && halfOk,
            string.Join(" ", junk) + " — как будто нет (290 и 2 900), ответ разобран; 390 и \"3900\" → «" + half + "»");

        // isTrial неверного типа — как будто его нет
        var badFlags = new[] { "\"true\"", "\"false\"", "1", "0", "null", "{}", "[]" };
        var badTrial = new List<string>();
        foreach (var raw in badFlags)
        {
            // The Replace depends on the exact text "isTrial":true produced by ValidateBody. A
            // non-boolean isTrial must become null, while valid and the prices still parse.
            FromBody(ValidateBody(PriceField("390", "3900")).Replace("\"isTrial\":true", "\"isTrial\":" + raw), out var parsedTrial);
            var trialOk = parsedTrial is { parsed: true, valid: true, isTrial: null, monthly: 390, yearly: 3900 };
            if (!r.Check(trialOk, "isTrial: мусор " + raw + " — как будто нет", $"parsed={parsedTrial.parsed} valid={parsedTrial.valid} isTrial={parsedTrial.isTrial}"))
                badTrial.Add(raw);
        }
        // A boolean false stays false, marking a bought key.
        FromBody(ValidateBody("").Replace("\"isTrial\":true", "\"isTrial\":false"), out var parsedFalse);
        var falseOk = parsedFalse is { parsed: true, valid: true, isTrial: false };
        r.Check(falseOk, "isTrial: false — купленный ключ", $"isTrial={parsedFalse.isTrial}");
        r.Row("isTrial: неверный тип не ломает ответ", badTrial.Count == 0 && falseOk,
            string.Join(" ", badFlags) + " — как будто нет, valid и цены разобраны; true/false — как есть");

        // цены без сети: из кэша лицензии
        var got = FromBody(ValidateBody(PriceField("390", "3900")), out _);
        // As the asserts below expect, after KeepLast the first license shows the second's prices
        // when that reply had usable ones, even with valid false. Otherwise it shows the prices of
        // the third.
        TrialPrices.KeepLast(got, got, null);
        // Round-trips the license through the cache JSON. The text must hold priceMonthly and
        // priceYearly as numbers, and the restored copy must show 390/3900.
        var cacheJson = JsonSerializer.Serialize(new LicenseCache { License = LicenseService.CloneLicense(got), StateKind = LicenseStateKind.ActiveOnline });
        var fromCache = LicenseService.CloneLicense(JsonSerializer.Deserialize<LicenseCache>(cacheJson)!.License);
        var offline = RuButton(fromCache);
        bool cacheOk = offline == "Оплатить — 390 ₽/мес или 3 900 ₽/год"
            && cacheJson.Contains("\"priceMonthly\":390") && cacheJson.Contains("\"priceYearly\":3900");

        // ответ без полей или с мусором — прежние цены; новые — новые; valid=false — из него
        var empty = FromBody(ValidateBody(""), out _);
        // A reply without prices takes the cached 390/3900; a junk reply takes them from that
        // result; 490/4900 replaces them; a valid=false reply with 590/5900 still supplies its own
        // prices.
        TrialPrices.KeepLast(empty, empty, fromCache);
        var junkPrices = FromBody(ValidateBody(PriceField("\"490\"", "-1")), out _);
        TrialPrices.KeepLast(junkPrices, junkPrices, empty);
        var newer = FromBody(ValidateBody(PriceField("490", "4900")), out _);
        TrialPrices.KeepLast(newer, newer, junkPrices);
        var newerCopy = LicenseService.CloneLicense(newer);
        var invalid = FromBody(ValidateBody(PriceField("590", "5900"), valid: false), out _);
        TrialPrices.KeepLast(newerCopy, invalid, newerCopy);
        bool mergeOk = RuButton(empty) == offline && RuButton(junkPrices) == offline
            && RuButton(newer) == "Оплатить — 490 ₽/мес или 4 900 ₽/год"
            && RuButton(newerCopy) == "Оплатить — 590 ₽/мес или 5 900 ₽/год";

        // кэш 1.5.0 без полей цен
        var oldNode = JsonNode.Parse(cacheJson)!;
        // Removing both price properties models a cache without price fields. It must load with
        // null prices and give the default button.
        oldNode["License"]!.AsObject().Remove("priceMonthly");
        oldNode["License"]!.AsObject().Remove("priceYearly");
        var oldCache = JsonSerializer.Deserialize<LicenseCache>(oldNode.ToJsonString())?.License;
        bool oldCacheOk = oldCache != null && oldCache.PriceMonthlyRub == null && RuButton(oldCache) == defaultRu;

        // в кэше ≤0
        var nonPositive = LicenseService.CloneLicense(fromCache);
        // Non-positive cached values, -5 and 0, must be ignored by the button, which then shows
        // the defaults.
        nonPositive.PriceMonthlyRub = -5;
        nonPositive.PriceYearlyRub = 0;
        bool nonPositiveOk = RuButton(nonPositive) == defaultRu;

        r.Check(cacheOk, "цены: без сети — из кэша лицензии, а не 290/2900", $"{offline}; в кэше {cacheJson.Contains("priceMonthly")}");
        r.Check(mergeOk, "цены: ответ без полей или с мусором — прежние; новые — новые; valid=false — из него",
            $"{RuButton(empty)} → {RuButton(junkPrices)} → {RuButton(newer)} → {RuButton(newerCopy)}");
        r.Check(oldCacheOk, "цены: кэш 1.5.0 без полей — 290 и 2 900 ₽", RuButton(oldCache));
        r.Check(nonPositiveOk, "цены: в кэше ≤0 — 290 и 2 900 ₽", RuButton(nonPositive));
        r.Row("Цены: без сети после получения", cacheOk && mergeOk && oldCacheOk && nonPositiveOk,
            "390/3900 получены → кэш лицензии → без сети «" + offline + "»; затем без полей и мусор — те же; 490/4900 — новые; valid=false с 590/5900 — 590/5900; кэш 1.5.0 и ≤0 в кэше — 290/2 900");
    }

    /// <summary>
    /// Picks the largest unit that divides the span exactly: 3 h → «3 ч», 1 day → «1 д», 45 min →
    /// «45 мин», and 90 s → «90 с» because 90 s is not a whole minute. Negative spans fail every
    /// &gt;= 1 test and fall through to seconds.
    /// </summary>
    private static string FormatSpan(TimeSpan t)
    {
        if (t.TotalDays >= 1 && t.Ticks % TimeSpan.TicksPerDay == 0)
            return $"{(int)t.TotalDays} д";
        if (t.TotalHours >= 1 && t.Ticks % TimeSpan.TicksPerHour == 0)
            return $"{(int)t.TotalHours} ч";
        if (t.TotalMinutes >= 1 && t.Ticks % TimeSpan.TicksPerMinute == 0)
            return $"{(int)t.TotalMinutes} мин";
        return $"{t.TotalSeconds:F0} с";
    }

    /// <summary>Есть ли в тексте ключ целиком, без дефисов или его части (первая, последняя после маски).</summary>
    private static bool LeaksKey(string text, params string[] keys)
    {
        // For each key, a hit is the full key or its dashless form in any case, its first segment
        // anywhere, or its last segment right before a quote or right after an ellipsis or an
        // asterisk. For KeyA that means NBTEST anywhere, or CCCC in forms such as CCCC" or *CCCC.
        foreach (var key in keys)
        {
            if (text.Contains(key, StringComparison.OrdinalIgnoreCase)
                || text.Contains(key.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                return true;
            var parts = key.Split('-');
            if (text.Contains(parts[0], StringComparison.OrdinalIgnoreCase)
                || text.Contains(parts[^1] + "\"", StringComparison.Ordinal)
                || text.Contains("…" + parts[^1], StringComparison.Ordinal)
                || text.Contains("*" + parts[^1], StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    // ---------- настоящий HTTP против сервера стенда на 127.0.0.1 ----------

    private static void CheckLoopback(Report r, string root, int port, int deadPort, Func<string, string> server)
    {
        // Loopback endpoint on the given port. Rigs from NewRig use the real handler from
        // CreateHandler, so these requests travel over a socket.
        var endpoint = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/api/app-events");
        var allLogs = new List<string>();
        var allFiles = new List<string>();

        Rig NewRig(string name, Uri? ep = null)
            => new(root, "live-" + name, KeyA, AppEventsService.CreateHandler(), ep ?? endpoint);

        // Copies each rig's log and saved file for the final key scan. The log is locked because
        // the background loop may still be adding lines.
        void Collect(Rig rig)
        {
            lock (rig.Log) allLogs.AddRange(rig.Log);
            allFiles.Add(rig.FileText);
        }

        // The test server's log is a JSON array of request objects. Anything else reads as empty,
        // which then fails the count checks.
        JsonArray ServerLog() => JsonNode.Parse(server("log")) as JsonArray ?? new JsonArray();

        // Every live case starts with reset and a mode command, so the server's counts and logs
        // cover only that case.
        server("reset");
        server("mode 200");
        using (var rig = NewRig("200"))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            var sent = rig.Pump().GetAwaiter().GetResult();
            var log = ServerLog();
            var request = log.Count == 1 ? log[0] as JsonObject : null;
            var body = request?["body"]?.GetValue<string>() ?? "";
            var bodyOk = CheckBody(r, "live-200", body, KeyA, "activated", T0);
            var contentType = request?["contentType"]?.GetValue<string>();
            var method = request?["method"]?.GetValue<string>();
            var path = request?["path"]?.GetValue<string>();
            var headers = request?["headers"]?.ToJsonString() ?? "";
            r.Check(method == "POST" && path == "/api/app-events", "live-200: POST /api/app-events", method + " " + path);
            r.Check(contentType == "application/json", "live-200: Content-Type на проводе ровно application/json", contentType);
            // The header dump must contain neither Cookie nor Authorization.
            r.Check(!headers.Contains("Cookie", StringComparison.OrdinalIgnoreCase)
                && !headers.Contains("Authorization", StringComparison.OrdinalIgnoreCase),
                "live-200: ни Cookie, ни Authorization", headers);
            var ok = sent == 1 && bodyOk && rig.Record("activated")?.S == "sent" && contentType == "application/json";
            r.Check(ok, "live-200: один запрос, событие sent", $"запросов {sent}");
            r.Row("200 (сервер стенда)", ok, "1 запрос POST, тело " + body + ", заголовки: " + headers);
            Collect(rig);
        }

        server("reset");
        server("mode 400");
        using (var rig = NewRig("400"))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            int pumped = 0;
            // The clock moves to 1, 5, 15 and 60 min and to 1 day after T0; the server count must
            // stay at 1.
            foreach (var minutes in new[] { 1, 5, 15, 60, 1440 })
            {
                rig.Now = T0.AddMinutes(minutes);
                pumped += rig.Pump().GetAwaiter().GetResult();
            }
            var count = int.Parse(server("count"), CultureInfo.InvariantCulture);
            var ok = count == 1 && pumped == 0 && rig.Record("activated")?.S == "dropped";
            r.Check(ok, "live-400: dropped, повторов нет", $"запросов на сервере {count}");
            r.Row("400 (сервер стенда)", ok, $"сервер получил {count} запрос; повторов за сутки — {pumped}");
            Collect(rig);
        }

        server("reset");
        server("mode 404");
        using (var rig = NewRig("404-503"))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            // The first attempt gets 404 and every later one 503. Each pass jumps to the next due
            // time. The gaps between attempts must be 1, 4, 10 and 45 min, which puts the attempts
            // at 1, 5, 15 and 60 min after the event.
            server("mode 503");
            var eventTime = new DateTime(T0.Ticks - T0.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            var gaps = new List<string>();
            var last = eventTime;
            for (int i = 0; i < 4; i++)
            {
                rig.Now = rig.Service.NextDueUtc() ?? rig.Now;
                rig.Pump().GetAwaiter().GetResult();
                gaps.Add(FormatSpan(rig.Now - last));
                last = rig.Now;
            }
            var beforeRestart = rig.Record("activated");
            rig.Service.Dispose();
            // Restart 3 h later. The next attempt must come exactly 60 s after the new start, and
            // it gets 200.
            rig.Now = rig.Now.AddHours(3);
            rig.Start(newInstall: false);
            var due = rig.Service.NextDueUtc();
            var dueOk = due == rig.Now.AddSeconds(60);
            server("mode 200");
            rig.Now = due ?? rig.Now;
            rig.Pump().GetAwaiter().GetResult();
            var final = rig.Record("activated");
            var log = ServerLog();
            var statuses = log.Select(x => x?["status"]?.GetValue<int>() ?? 0).ToList();
            // All logged bodies must be identical, so retries resend the same payload, occurred_at
            // included.
            var sameBody = log.Select(x => x?["body"]?.GetValue<string>()).Distinct().Count() == 1;
            var gapsOk = gaps.SequenceEqual(new[] { "1 мин", "4 мин", "10 мин", "45 мин" });
            var ok = statuses.SequenceEqual(new[] { 404, 503, 503, 503, 503, 200 }) && gapsOk
                && beforeRestart?.N == 5 && final?.S == "sent" && sameBody && dueOk;
            r.Check(ok, "live-404/503: очередь, растущий интервал, перезапуск, затем 200",
                $"ответы {string.Join(",", statuses)}; промежутки {string.Join(", ", gaps)}; n до перезапуска {beforeRestart?.N}; итог {final?.S}");
            r.Row("404 и 503 → перезапуск → 200 (сервер стенда)", ok,
                $"ответы {string.Join(", ", statuses)}; промежутки между попытками {string.Join(", ", gaps)}; после перезапуска попытка через 60 с; тело то же");
            Collect(rig);
        }

        server("reset");
        // The server stays silent for 9 s. As in the in-memory timeout case, the request must be
        // cut off after about 5 s.
        server("silent 9000");
        using (var rig = NewRig("silent"))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            rig.Pump().GetAwaiter().GetResult();
            sw.Stop();
            var rec = rig.Record("activated");
            var ok = sw.Elapsed >= TimeSpan.FromSeconds(4.8) && sw.Elapsed < TimeSpan.FromSeconds(7)
                && rec?.S == "pending" && rec.N == 1
                && rig.Log.Any(l => l.Contains("http=timeout"));
            r.Check(ok, "live-silent: сервер молчит 9 с — прервано через 5 с, очередь", $"{sw.Elapsed.TotalSeconds:F1} с");
            r.Row("Тишина дольше 5 с (сервер стенда молчит 9 с)", ok,
                $"прервано через {sw.Elapsed.TotalSeconds:F1} с; событие в очереди, n=1");
            Collect(rig);
        }

        // Nothing should answer on deadPort. The connection failure must log http=net and end in
        // under 6 s.
        using (var rig = NewRig("dead", new Uri("http://127.0.0.1:" + deadPort.ToString(CultureInfo.InvariantCulture) + "/api/app-events")))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            rig.Pump().GetAwaiter().GetResult();
            sw.Stop();
            var rec = rig.Record("activated");
            var ok = rec?.S == "pending" && rec.N == 1
                && rig.Log.Any(l => l.Contains("http=net"))
                && sw.Elapsed < TimeSpan.FromSeconds(6);
            r.Check(ok, "live-dead: соединение отвергнуто — очередь", $"{sw.Elapsed.TotalMilliseconds:F0} мс");
            r.Row("Нет сети (закрытый порт)", ok,
                $"отказ соединения за {sw.Elapsed.TotalMilliseconds:F0} мс; событие в очереди, n=1");
            Collect(rig);
        }

        server("reset");
        // The server answers with a redirect. A count of one on its side means the redirect was
        // not followed, and the event must stay pending.
        server("redirect");
        using (var rig = NewRig("redirect"))
        {
            rig.Start(newInstall: true);
            rig.Service.RecordActivated(KeyA);
            rig.Pump().GetAwaiter().GetResult();
            var count = int.Parse(server("count"), CultureInfo.InvariantCulture);
            var ok = count == 1 && rig.Record("activated")?.S == "pending";
            r.Check(ok, "live-302: по редиректу не ходим, повтор", $"запросов {count}");
            r.Row("302 (сервер стенда)", ok, "переход не выполнен (1 запрос), событие в очереди");
            Collect(rig);
        }

        server("reset");
        server("silent 15000");
        // The same no-wait check over a real socket, with a server silent for 15 s. Here the 1000
        // extra labels are timed together and must total under 20 ms.
        using (var rig = new Rig(root, "live-nowait", KeyA, AppEventsService.CreateHandler(), endpoint, realClock: true))
        {
            rig.Start(newInstall: true, runLoop: true);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            rig.Service.OnManualActivation(KeyA);
            var activationMs = sw.Elapsed.TotalMilliseconds;
            rig.Service.LastWork.GetAwaiter().GetResult();
            Thread.Sleep(500);
            Action<string> label = rig.Service.OnLabelSentToPrinter;
            sw.Restart();
            AppEventsService.RaiseLabelSent(label, "ozon-accept");
            var firstPrintMs = sw.Elapsed.TotalMilliseconds;
            rig.Service.LastWork.GetAwaiter().GetResult();
            sw.Restart();
            for (int i = 0; i < 1000; i++)
                AppEventsService.RaiseLabelSent(label, "ozon-accept");
            var nextMs = sw.Elapsed.TotalMilliseconds;
            var inFlight = int.Parse(server("count"), CultureInfo.InvariantCulture);
            var ok = activationMs < 50 && firstPrintMs < 50 && nextMs < 20 && inFlight >= 1;
            r.Check(ok, "live-nowait: сервер молчит — активация и печать не ждут",
                $"активация {activationMs:F2} мс, первая этикетка {firstPrintMs:F2} мс, 1000 следующих {nextMs:F2} мс, запросов в полёте {inFlight}");
            r.Row("Печать и интерфейс не ждут (сервер стенда молчит 15 с, фоновый цикл)", ok,
                $"activated {activationMs:F2} мс, первая этикетка {firstPrintMs:F2} мс, 1000 следующих {nextMs:F2} мс");
            Collect(rig);
        }

        var logText = string.Join("\n", allLogs);
        var filesText = string.Join("\n", allFiles);
        // All collected log lines and files are scanned for both keys. logOk also needs at least
        // one log line, so an empty log cannot pass.
        var logOk = allLogs.Count > 0 && !LeaksKey(logText, KeyA, KeyB);
        var filesOk = !LeaksKey(filesText, KeyA, KeyB);
        r.Check(logOk, "журнал ADS.EVENT без ключа (и без маски)", $"{allLogs.Count} строк, пример: {allLogs.FirstOrDefault()}");
        r.Check(filesOk, "app_events.json без ключа");
        // The joined log is saved in outDir, the parent of root, next to the report.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(root)!, "appevents-log-sample.txt"), logText, new UTF8Encoding(false));
        r.Row("Журнал без открытого ключа", logOk && filesOk,
            $"{allLogs.Count} строк ADS.EVENT и все app_events.json: ни ключа, ни его частей; пример: `{allLogs.FirstOrDefault()}`");
    }
}
