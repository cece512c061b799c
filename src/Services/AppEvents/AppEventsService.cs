/*
 * Records two one-time milestones, a manual licence activation and the first label printed after
 * it, as pending records in a local file, then delivers each once by HTTP POST from a background
 * loop. Start wires the service to licence and print events and launches Initialize, which loads
 * or creates the file under _sync. OnManualActivation and OnLabelSentToPrinter wait for that init
 * task before calling RecordActivated or RecordFirstPrint, which save a pending record and release
 * _wake. LoopAsync calls PumpAsync, which drops records past their deadline or attempt budget and
 * sends those that are due, then sleeps until NextDueUtc or a wake signal. Every change replaces
 * _file with a saved clone, and results are matched back by record contents, so a stale attempt
 * cannot overwrite a newer record.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services.AppEvents;

/// <summary>
/// Owns the cancellation source, the wake semaphore and, only when a handler is supplied, its
/// HttpClient; Dispose cancels, unsubscribes and releases what it owns.
/// </summary>
public sealed class AppEventsService : IDisposable
{
    /// <summary>
    /// A loopback endpoint on this port is refused by IsAllowedEndpoint even when loopback is
    /// allowed.
    /// </summary>
    private const int BridgePort = 38947;
    /// <summary>
    /// Upper bound on one sleep of LoopAsync, so deadlines are re-checked at least this often even
    /// when NextDueUtc returns null.
    /// </summary>
    private static readonly TimeSpan MaxIdleWait = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Shared by every instance built without a handler, created once on first use and never
    /// disposed by Dispose, because _ownsClient stays false for it.
    /// </summary>
    private static readonly Lazy<HttpClient> s_productionClient = new(() =>
        new HttpClient(CreateHandler(),
                       disposeHandler: true)
        {
            Timeout = Constants.AppEvents.RequestTimeout,
        },
        LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Fixed order in which Initialize, NextDueUtc and PumpAsync visit records, so in one pump the
    /// activation is attempted before the first print.
    /// </summary>
    private static readonly string[] Names = ["activated", "first_print"];

    private readonly AppEventsOptions _options;
    private readonly AppEventsStore _store;
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    /// <summary>
    /// Produced at most once, on the first TryTag call; with ExecutionAndPublication a throwing
    /// delegate has its exception cached, so every later TryTag returns null.
    /// </summary>
    private readonly Lazy<string?> _machineKey;
    /// <summary>
    /// Guards _file, _runtime and every store write.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Scheduling state per pending event name, never saved, so it is rebuilt from the record's At
    /// time by Initialize or PumpAsync.
    /// </summary>
    private readonly Dictionary<string, Runtime> _runtime = new(StringComparer.Ordinal);
    /// <summary>
    /// Each successful Record call releases it once, so LoopAsync pumps at once instead of sleeping
    /// out its timeout.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private readonly CancellationTokenSource _cts = new();

    private AppEventsFile? _file;
    /// <summary>
    /// 1 while a first-print event can still be queued; read without the lock so printing never
    /// blocks, and cleared with Interlocked.Exchange so only one print triggers recording.
    /// </summary>
    private int _firstPrintArmed;
    /// <summary>
    /// Completed until StartBackground replaces it; handlers and the loop await it so nothing is
    /// recorded before the file is loaded.
    /// </summary>
    private Task _initTask = Task.CompletedTask;
    /// <summary>
    /// Holds only the most recently started handler task.
    /// </summary>
    private Task _lastWork = Task.CompletedTask;
    private Action? _unsubscribe;
    private volatile bool _disposed;

    internal AppEventsService(AppEventsOptions options)
    {
        // Rejects a bad endpoint before any state exists, so an instance always starts with an
        // allowed address.
        if (!IsAllowedEndpoint(options.Endpoint, options.AllowLoopbackEndpoint))
            throw new ArgumentException("app-events endpoint is not allowed", nameof(options));

        _options = options;
        _store = new AppEventsStore(options.Folder);
        _machineKey = new Lazy<string?>(options.MachineKey, LazyThreadSafetyMode.ExecutionAndPublication);

        // A supplied handler gets a private client that does not dispose the handler, so the
        // caller keeps ownership of it.
        if (options.Handler is null)
        {
            _http = s_productionClient.Value;
        }
        else
        {
            _http = new HttpClient(options.Handler, disposeHandler: false)
            {
                Timeout = Constants.AppEvents.RequestTimeout,
            };
            _ownsClient = true;
        }
    }

    /// <summary>
    /// Subscriptions are stored in _unsubscribe before the background starts so Dispose can detach
    /// them; any exception returns null and the app runs without the service.
    /// </summary>
    public static AppEventsService? Start(
        int launchCount,
        Services.LicenseService licenseService,
        Services.PrintService printService)
    {
        try
        {
            // Example: launch 1 with no licence gives true, launch 2 gives false even without a
            // licence. It matters only when no file exists yet, since Initialize otherwise keeps
            // the stored Eligible flag.
            var newInstall = launchCount == 1 && licenseService.Snapshot.License is null;
            var service = new AppEventsService(new AppEventsOptions
            {
                Folder = AppSettings.AppDataFolder,
                UtcNow = static () => DateTime.UtcNow,
                CurrentKey = () => licenseService.Snapshot.License?.Key,
                MachineKey = () => SystemInfoService.Instance.GenerateMachineKey(
                    "NMB-2026-PRIDEVIO-APP-EVENTS"),
                AppVersion = UpdateInfo.FullVersionString,
                Log = static line =>
                {
                    if (DiagLog.Enabled)
                        DiagLog.Event("ADS.EVENT", line);
                },
            });

            // Handlers are kept in locals so the same delegate instances can be removed later.
            EventHandler<string> onActivated = (_, key) => service.OnManualActivation(key);
            Action<string> onPrinted = service.OnLabelSentToPrinter;
            licenseService.ManualActivationSucceeded += onActivated;
            printService.LabelSentToPrinter += onPrinted;
            service._unsubscribe = () =>
            {
                licenseService.ManualActivationSucceeded -= onActivated;
                printService.LabelSentToPrinter -= onPrinted;
            };

            service.StartBackground(newInstall);
            return service;
        }
        catch
        {
            // Событие — побочный эффект. Ничто не должно ронять приложение.
            return null;
        }
    }

    /// <summary>
    /// Redirects are not followed, so a response can never move the request to another address; the
    /// connect timeout matches the whole-request timeout.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = Constants.AppEvents.RequestTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    // Только этот адрес вообще может куда-то идти. Он никогда не
    // берётся из файла и файл не может его расширить.
    internal static bool IsAllowedEndpoint(Uri? uri, bool allowLoopback)
    {
        // The bare path with no user info, query or fragment is required before either the
        // production or the loopback form is considered.
        if (uri is null || !uri.IsAbsoluteUri ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !string.Equals(uri.AbsolutePath, "/api/app-events", StringComparison.Ordinal))
        {
            return false;
        }

        // Default port only, so an explicit other port on the same host fails; the host comparison
        // ignores case.
        if (uri.Scheme == Uri.UriSchemeHttps &&
            uri.Port == 443 &&
            string.Equals(uri.Host, "welnozo.ru", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Loopback needs the explicit flag, plain HTTP, the literal IPv4 address and a port other
        // than BridgePort; a host name such as localhost fails because only the literal address
        // matches.
        return allowLoopback &&
               uri.Scheme == Uri.UriSchemeHttp &&
               uri.Host == "127.0.0.1" &&
               uri.Port > 0 &&
               uri.Port != BridgePort &&
               uri.IsLoopback;
    }

    // Ошибка подписчика не должна просачиваться в печать.
    internal static void RaiseLabelSent(Action<string>? handler, string source)
    {
        if (handler is null)
            return;
        // Every exception is swallowed, so the caller continues as if no subscriber had run.
        try
        {
            handler(source);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Called once, after the subscriptions; with RunLoop false only initialization runs, so
    /// records are queued but sent only if PumpAsync is called directly.
    /// </summary>
    internal void StartBackground(bool newInstall)
    {
        // Инициализация идёт с фона: запуск приложения и печать не
        // должны ждать диск.
        _initTask = Task.Run(() => Initialize(newInstall));

        // The loop awaits _initTask itself, so starting both at once is harmless.
        if (_options.RunLoop)
            _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>
    /// Read without the lock, so the value may be stale by the time the caller acts on it.
    /// </summary>
    internal bool FirstPrintArmed => Volatile.Read(ref _firstPrintArmed) == 1;

    internal Task LastWork => _lastWork;

    internal AppEventsFile? CurrentFile
    {
        // Returns a clone taken under the lock, so callers can inspect state without racing with
        // or changing _file.
        get { lock (_sync) return _file?.Clone(); }
    }

    // Чтение и запись — под одной блокировкой: событие активации может
    // прийти, пока файл ещё читается, и обгонять его нельзя.
    internal void Initialize(bool newInstall)
    {
        lock (_sync)
        {
            // Taken once and used for every record below.
            var now = _options.UtcNow();
            // Any status not listed in the switch keeps the file returned by Load unchanged.
            var status = _store.Load(out var file);
            switch (status)
            {
                case AppEventsLoadStatus.Missing:
                    // Only a missing file takes the newInstall decision; once saved, later
                    // launches read Eligible from disk.
                    file = new AppEventsFile { Eligible = newInstall };
                    if (!_store.TrySave(file))
                        file.Eligible = false;   // без файла решение не уцелеет
                    Log("init", "-", "init", newInstall ? "new-install" : "not-eligible", null, null, "-", file.Eligible);
                    break;

                case AppEventsLoadStatus.Corrupt:
                    // A corrupt file is replaced by an ineligible one, so nothing from this
                    // install is reported; the save result is ignored.
                    file = new AppEventsFile { Eligible = false };
                    _store.TrySave(file);
                    Log("init", "-", "init", "corrupt", null, null, "-", false);
                    break;

                case AppEventsLoadStatus.Newer:
                    // Файл от более новой сборки никогда не переписывается.
                    file = null;
                    Log("init", "-", "init", "newer-file", null, null, "-", false);
                    break;
            }

            // With _file null, every Record call and PumpAsync do nothing for this session.
            _file = file;
            if (file is null)
                return;

            foreach (var name in Names)
            {
                var record = file.Get(name);
                // Records not pending or with an unreadable time get no runtime here; PumpAsync
                // creates one for a pending record on its first pass.
                if (record is not { IsPending: true } ||
                    !AppEventsStore.TryParseTime(record.At, out var at))
                {
                    continue;
                }

                // A time in the future, such as after a clock change, is clamped to now so the
                // deadline cannot be pushed out. Example: anchor 10:00, N 1, and if offsets[1]
                // were one hour with now at 12:00, the 11:00 due time has passed, so NotBefore
                // becomes 12:00 plus the startup delay.
                var runtime = new Runtime { Anchor = at <= now ? at : now };

                // Если срок по расписанию уже прошёл, отправка откладывается
                // на стартовую задержку, а не идёт сразу при запуске.
                if (DueBySchedule(runtime, record) <= now)
                    runtime.NotBefore = now + Constants.AppEvents.StartupRetryDelay;

                // Replaces any runtime already stored under the name.
                _runtime[name] = runtime;
            }

            // Re-derives the flag from the loaded file, so a session after activation but before
            // the first print can still catch that print.
            ArmFirstPrintLocked();
        }
    }

    // Ручная активация ключа в этой сессии.
    public void OnManualActivation(string? licenseKey)
    {
        // Blank keys and calls after Dispose do nothing; otherwise the work is queued so the
        // activation path never waits for the disk or the lock.
        if (_disposed || string.IsNullOrWhiteSpace(licenseKey))
            return;

        // Exceptions die inside the task; a successful record releases _wake so the loop pumps
        // immediately.
        _lastWork = Task.Run(async () =>
        {
            try
            {
                await _initTask.ConfigureAwait(false);
                if (RecordActivated(licenseKey))
                    _wake.Release();
            }
            catch
            {
            }
        });
    }

    public void OnLabelSentToPrinter(string? source)
    {
        // A cheap read first, so ordinary prints return without any interlocked write.
        if (Volatile.Read(ref _firstPrintArmed) == 0)
            return;
        // Checked before the flag is cleared, so an ignored print leaves the event armed for the
        // next one.
        if (Array.IndexOf(_options.IgnoredFirstPrintSources, source) >= 0)
            return;
        // Two concurrent prints can both pass the read above; only the one that swaps 1 to 0
        // continues. If recording then fails, the flag stays cleared for this session.
        if (Interlocked.Exchange(ref _firstPrintArmed, 0) == 0)
            return;

        _lastWork = Task.Run(async () =>
        {
            try
            {
                await _initTask.ConfigureAwait(false);
                if (RecordFirstPrint())
                    _wake.Release();
            }
            catch
            {
            }
        });
    }

    internal bool RecordActivated(string? licenseKey)
    {
        // The tag is computed outside the lock, so the lock is never held while the machine key is
        // produced.
        var key = TryTag(licenseKey);

        lock (_sync)
        {
            // Checks run in this order, so a second activation logs already even if its key cannot
            // be tagged.
            if (_file is null || !_file.Eligible)
            {
                Log("activated", "-", "skip", "not-eligible");
                return false;
            }
            if (_file.Activated is not null)
            {
                Log("activated", "-", "skip", "already");
                return false;
            }
            if (key is null)
            {
                Log("activated", "-", "skip", "no-tag");
                return false;
            }
            // A failed save leaves the file and the flag unchanged.
            if (!AddPendingLocked("activated", key))
                return false;

            // После активации становится возможным событие первой печати.
            ArmFirstPrintLocked();
            return true;
        }
    }

    internal bool RecordFirstPrint()
    {
        // The key is the licence current at print time, read outside the lock, not the one stored
        // with the activation.
        var current = SafeCurrentKey();
        var key = current is null ? null : TryTag(current);

        lock (_sync)
        {
            // Requires an activation record in any status and no first-print record yet, so the
            // event is queued at most once per file.
            if (_file is null || !_file.Eligible || _file.Activated is null || _file.FirstPrint is not null)
            {
                Log("first_print", "-", "skip", "not-eligible");
                return false;
            }
            if (key is null)
            {
                Log("first_print", "-", "skip", "no-key", null, null, "none");
                return false;
            }

            return AddPendingLocked("first_print", key);
        }
    }

    private bool AddPendingLocked(string name, string key)
    {
        // Truncated so the stored At string and the in-memory anchor agree to the second;
        // 10:15:42.7 becomes 10:15:42.
        var at = TruncateToSeconds(_options.UtcNow());
        // Works on a clone so _file changes only after the save succeeds.
        var next = _file!.Clone();
        next.Set(name, new AppEventRecord
        {
            S = "pending",
            At = AppEventsStore.FormatTime(at),
            Ver = _options.AppVersion,
            K = key,
            N = 0,
        });

        if (!_store.TrySave(next))
        {
            // Без записанного на диск события его не видно: считать
            // подтверждённым было бы обманом.
            Log(name, "-", "skip", "write-failed");
            return false;
        }

        _file = next;
        // A fresh anchor with no NotBefore makes the first attempt due at Anchor plus offsets[0].
        _runtime[name] = new Runtime { Anchor = at };
        Log(name, "-", "queued", "-", 0, 0);
        return true;
    }

    private void ArmFirstPrintLocked()
    {
        var file = _file;
        var armed = file is { Eligible: true } &&
                    file.Activated is not null &&
                    file.FirstPrint is null;
        // Written volatile so the print path, reading without the lock, sees the latest value; it
        // can also disarm, such as when the file is ineligible.
        Volatile.Write(ref _firstPrintArmed, armed ? 1 : 0);
    }

    internal DateTime? NextDueUtc()
    {
        lock (_sync)
        {
            DateTime? best = null;
            foreach (var name in Names)
            {
                var record = _file?.Get(name);
                // Pending records without a runtime are skipped, so the loop's wait is capped only
                // by MaxIdleWait until PumpAsync creates one.
                if (record is not { IsPending: true } || !_runtime.TryGetValue(name, out var runtime))
                    continue;

                var due = DueLocked(runtime, record);
                // The earliest due time wins; null means nothing is scheduled.
                if (best is null || due < best.Value)
                    best = due;
            }
            return best;
        }
    }

    // Одна попытка всех готовых записей. Возвращает число сделанных
    // попыток: ноль означает, что отправлять пока нечего.
    internal async Task<int> PumpAsync(CancellationToken ct)
    {
        // Due records are collected under the lock and sent after it is released, so no network
        // call holds _sync.
        var due = new List<(string Name, AppEventRecord Record)>();
        lock (_sync)
        {
            if (_file is null)
                return 0;
            var now = _options.UtcNow();

            foreach (var name in Names)
            {
                var record = _file.Get(name);
                if (record is not { IsPending: true })
                    continue;

                if (!_runtime.TryGetValue(name, out var runtime))
                {
                    // Ожидание перешло с прежнего экземпляра: дедлайн
                    // считается от времени записи.
                    AppEventsStore.TryParseTime(record.At, out var at);
                    runtime = new Runtime { Anchor = at <= now ? at : now };
                    _runtime[name] = runtime;
                }

                // Pulls the anchor back if the clock moved behind it, so the elapsed age is never
                // negative.
                runtime.Anchor = now < runtime.Anchor ? now : runtime.Anchor;

                // Drops on deadline or when N is missing or has run past the offset table; the
                // deadline reason wins when both apply.
                if (now - runtime.Anchor >= Constants.AppEvents.MaxAge ||
                    record.N is not { } attempts || attempts >= Constants.AppEvents.AttemptOffsets.Length)
                {
                    FinishLocked(name, "dropped",
                        now - runtime.Anchor >= Constants.AppEvents.MaxAge ? "deadline" : "attempts", null, "-");
                    continue;
                }

                // Records not yet due stay pending for NextDueUtc to schedule.
                if (DueLocked(runtime, record) <= now)
                    due.Add((name, record));
            }
        }

        var made = 0;
        foreach (var (name, record) in due)
        {
            // Cancellation stops before the next record; one already in flight is handled inside
            // SendAsync.
            if (ct.IsCancellationRequested)
                break;
            // Records are attempted one after another, never in parallel.
            made += await AttemptAsync(name, record, ct).ConfigureAwait(false);
        }
        return made;
    }

    private async Task<int> AttemptAsync(string name, AppEventRecord record, CancellationToken ct)
    {
        // With no licence the attempt moves the schedule one step and returns 0, so it does not
        // count as made.
        var keyState = SafeCurrentKey();
        if (keyState is null)
        {
            ApplyRetry(name, record, "none", "no-key", "none");
            return 0;
        }

        // A tag failure now is treated the same as a changed key and drops the record.
        var currentTag = TryTag(keyState);
        if (currentTag is null || !string.Equals(currentTag, record.K, StringComparison.Ordinal))
        {
            // Ключ сменился: событие прежнего ключа не отправляем.
            lock (_sync)
            {
                // The record may have changed since it was collected; only the same record is
                // finished.
                if (IsSameRecordLocked(name, record))
                    FinishLocked(name, "dropped", "key-changed", null, keyState: "changed");
            }
            return 0;
        }

        // The plain current key is sent only after its tag matched the record.
        var (outcome, http, reason, retryAfter) = await SendAsync(name, record, keyState, ct)
            .ConfigureAwait(false);

        switch (outcome)
        {
            case Outcome.Sent:
                lock (_sync)
                {
                    if (IsSameRecordLocked(name, record))
                        FinishLocked(name, "sent", "-", keyState: "same", http: http);
                }
                break;

            case Outcome.Drop:
                lock (_sync)
                {
                    if (IsSameRecordLocked(name, record))
                        FinishLocked(name, "dropped", reason, keyState: "same", http: http);
                }
                break;

            case Outcome.Retry:
                ApplyRetry(name, record, http, reason, "same", retryAfter);
                break;

            case Outcome.Cancelled:
                // Cancellation leaves the record and its N untouched for a later pump.
                break;
        }
        // Every path that reached SendAsync counts as one attempt, cancellation included.
        return 1;
    }

    private enum Outcome { Sent, Drop, Retry, Cancelled }

    private async Task<(Outcome Outcome, string Http, string Reason, TimeSpan? RetryAfter)> SendAsync(
        string name, AppEventRecord record, string key, CancellationToken ct)
    {
        // Адрес проверяется не только при создании, но и перед каждой
        // отправкой.
        if (!IsAllowedEndpoint(_options.Endpoint, _options.AllowLoopbackEndpoint))
            return (Outcome.Drop, "none", "endpoint", null);

        // A separate timeout linked with the caller's token, so the catches below can tell the two
        // apart.
        using var timeout = new CancellationTokenSource(Constants.AppEvents.RequestTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint)
            {
                Content = new ByteArrayContent(BuildBody(key, name, record.At, record.Ver)),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The version is filtered so the header value stays parseable; TryParseAdd returns
            // false instead of throwing.
            request.Headers.UserAgent.TryParseAdd("Welnozo/" + SafeProductVersion(record.Ver));
            request.Headers.ExpectContinue = false;

            // Only headers are read; the body is never consumed.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);

            var code = (int)response.StatusCode;
            var http = code.ToString(CultureInfo.InvariantCulture);

            // 409 считается успешной доставкой.
            if ((code >= 200 && code < 300) || response.StatusCode == HttpStatusCode.Conflict)
                return (Outcome.Sent, http, "-", null);

            // 400 and 422 are final, so the same body is not sent again.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
                return (Outcome.Drop, http, $"http{http}", null);

            TimeSpan? retryAfter = null;
            // Retry-After is honoured only for 408, 425 and 429; other codes, such as 500, follow
            // the schedule.
            if (code is 408 or 425 or 429)
                retryAfter = ReadRetryAfter(response, _options.UtcNow());

            return (Outcome.Retry, http, $"http{http}", retryAfter);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Checked first, so a caller cancellation is not mistaken for the request timeout.
            return (Outcome.Cancelled, "cancelled", "-", null);
        }
        catch (OperationCanceledException)
        {
            // Собственный таймаут — временный сбой.
            return (Outcome.Retry, "timeout", "timeout", null);
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return (Outcome.Retry, "tls", "tls", null);
        }
        catch (HttpRequestException)
        {
            return (Outcome.Retry, "net", "net", null);
        }
        catch
        {
            return (Outcome.Retry, "error", "error", null);
        }
    }

    internal static byte[] BuildBody(string key, string eventName, string occurredAt, string appVersion)
    {
        using var stream = new MemoryStream();
        // Utf8JsonWriter escapes the values, so a key with quotes still gives valid JSON; the
        // writer is disposed, and so flushed, before ToArray.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("license_key", key);
            writer.WriteString("event", eventName);
            writer.WriteString("occurred_at", occurredAt);
            writer.WriteString("app_version", appVersion);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response, DateTime nowUtc)
    {
        var header = response.Headers.RetryAfter;
        // A delta form wins; a date form becomes a delay from nowUtc. Example: a date 90 seconds
        // ahead gives 90 seconds, a past date gives null, and anything above MaxRetryAfter is
        // clamped to it.
        TimeSpan? value = header?.Delta;

        if (value is null && header?.Date is { } at)
            value = at.UtcDateTime - nowUtc;

        if (value is null || value <= TimeSpan.Zero)
            return null;

        return value > Constants.AppEvents.MaxRetryAfter
            ? Constants.AppEvents.MaxRetryAfter
            : value;
    }

    // Бюджет попыток задаётся расписанием смещений от момента постановки
    // события в очередь.
    private void ApplyRetry(string name, AppEventRecord record, string http, string reason, string keyState,
        TimeSpan? retryAfter = null)
    {
        lock (_sync)
        {
            // Gives up if the record changed or was finished meanwhile.
            if (!IsSameRecordLocked(name, record) || !_runtime.TryGetValue(name, out var runtime))
                return;

            var now = _options.UtcNow();
            var offsets = Constants.AppEvents.AttemptOffsets;
            // Example: N 0 with now past Anchor plus offsets[1] and offsets[2] but not offsets[3]
            // gives step 3; a timely retry just moves to N plus 1.
            var nextStep = (record.N ?? 0) + 1;

            // Индекс берётся по календарю, а не подряд: после долгого
            // перерыва пропущенные шаги не повторяются.
            while (nextStep < offsets.Length && runtime.Anchor + offsets[nextStep] <= now)
                nextStep++;

            // Running past the last offset ends the record as dropped.
            if (nextStep >= offsets.Length)
            {
                FinishLocked(name, "dropped", "attempts", http: http, keyState: keyState);
                return;
            }

            var next = _file!.Clone();
            var updated = record.Clone();
            updated.N = nextStep;
            next.Set(name, updated);
            // The save result is ignored: the in-memory step advances even if the disk keeps the
            // older N.
            _store.TrySave(next);
            _file = next;

            // Reset on every retry, so an old Retry-After never outlives the attempt it came with.
            runtime.NotBefore = retryAfter is { } delay ? now + delay : null;
            var due = DueLocked(runtime, updated);
            Log(name, http, "retry", reason, nextStep, Math.Max(0, (long)(due - now).TotalSeconds), keyState);
        }
    }

    private void FinishLocked(string name, string status, string? reason, string? http, string keyState)
    {
        var next = _file!.Clone();
        var old = next.Get(name);
        // The done marker stops further attempts and keeps a second activation or first print from
        // being queued.
        next.Set(name, AppEventRecord.Done(status));
        _store.TrySave(next);
        _file = next;
        // Removing the runtime keeps NextDueUtc from waking for this name.
        _runtime.Remove(name);

        Log(name, http ?? "-", status == "sent" ? "sent" : "drop",
            reason, old?.N, keyState: keyState);
    }

    // Сверка по содержимому записи, а не по ссылке объекта.
    private bool IsSameRecordLocked(string name, AppEventRecord record)
    {
        var current = _file?.Get(name);
        // Comparing At, K and N means a record that moved to another step or was replaced no
        // longer matches, so stale results are ignored.
        return current is { IsPending: true } &&
               current.At == record.At &&
               current.K == record.K &&
               current.N == record.N;
    }

    private static DateTime DueBySchedule(Runtime runtime, AppEventRecord record)
    {
        var offsets = Constants.AppEvents.AttemptOffsets;
        // N is clamped so an out-of-range count still yields a time; PumpAsync drops such records
        // before sending.
        var step = Math.Clamp(record.N ?? 0, 0, offsets.Length - 1);
        return runtime.Anchor + offsets[step];
    }

    private static DateTime DueLocked(Runtime runtime, AppEventRecord record)
    {
        var due = DueBySchedule(runtime, record);
        // NotBefore can only delay the schedule, never bring it forward.
        if (runtime.NotBefore is { } later && later > due)
            due = later;

        // The deadline caps everything, so a record is looked at no later than its deadline and
        // dropped then.
        var deadline = runtime.Anchor + Constants.AppEvents.MaxAge;
        return due > deadline ? deadline : due;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            await _initTask.ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // Each pass pumps before it sleeps.
                await PumpAsync(ct).ConfigureAwait(false);

                var next = NextDueUtc();
                var wait = MaxIdleWait;
                if (next is { } due)
                {
                    // Example: due in 3 minutes gives a 3-minute wait, due in 20 minutes keeps 15,
                    // already due waits zero.
                    var until = due - _options.UtcNow();
                    if (until < wait)
                        wait = until < TimeSpan.Zero ? TimeSpan.Zero : until;
                }

                // A Release from a new record ends the wait early; each release lets one pass
                // through, so queued releases cause extra quick pumps.
                await _wake.WaitAsync(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Фон не должен ронять приложение.
        }
    }

    private string? SafeCurrentKey()
    {
        try
        {
            var key = _options.CurrentKey();
            // Trimmed, and a blank value counts as no key; a throwing delegate also gives null.
            return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }
        catch
        {
            return null;
        }
    }

    private string? TryTag(string? licenseKey)
    {
        try
        {
            // A null licence key, a null machine key or a throwing delegate all end in null, which
            // callers treat as no tag.
            return ComputeTag(_machineKey.Value, licenseKey!.Trim());
        }
        catch
        {
            return null;
        }
    }

    internal static string ComputeTag(string? machineKey, string licenseKey)
    {
        var bytes = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(machineKey!),
            Encoding.UTF8.GetBytes(licenseKey));
        // HMAC-SHA256 of the licence key under the machine key, keeping only the first 16 hex
        // digits in lowercase.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    private static string SafeProductVersion(string version)
    {
        var builder = new StringBuilder(version.Length);
        foreach (var c in version)
        {
            // Keeps ASCII letters, digits, dash, dot and underscore; 1.2.3 (beta) becomes
            // 1.2.3beta, and an empty result becomes 0.
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
                builder.Append(c);
        }
        return builder.Length == 0 ? "0" : builder.ToString();
    }

    // Время события храним с точностью до секунды.
    private static DateTime TruncateToSeconds(DateTime utc)
        => new(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    private void Log(string name, string http, string step, string? reason,
        int? n = null, long? nextSeconds = null, string keyState = "-", bool? eligible = null)
    {
        var sink = _options.Log;
        if (sink is null)
            return;

        // Fields come in a fixed key=value order; a null reason prints as an empty value.
        var line =
            $"event={name} step={step} http={http} n={n?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"next_s={nextSeconds?.ToString(CultureInfo.InvariantCulture) ?? "-"} reason={reason} key={keyState}" +
            (eligible is { } e ? $" eligible={(e ? 1 : 0)}" : string.Empty);

        // A failing sink is ignored so logging never breaks delivery.
        try { sink(line); }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing; the shared production client is never disposed here.
        if (_disposed)
            return;
        _disposed = true;

        try { _unsubscribe?.Invoke(); } catch { }
        // Cancelling stops the loop and any send in flight; tasks already queued by the handlers
        // are not awaited.
        try { _cts.Cancel(); } catch { }

        if (_ownsClient)
            _http.Dispose();
    }

    /// <summary>
    /// Anchor is where the schedule offsets and the MaxAge deadline count from; NotBefore only
    /// pushes the next attempt later.
    /// </summary>
    private sealed class Runtime
    {
        public DateTime Anchor;
        public DateTime? NotBefore;
    }
}
