using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using static pridevio.Helpers.Messages;
using pridevio.Models;

namespace pridevio.Services
{
    /// <summary>
    /// One instance owns the HttpListener, the listen and cleanup tasks and every duplicate table,
    /// and Dispose tears them down. Request handlers run inside Task.Run, so NumberDetected,
    /// StatusChanged and MarketplaceOff can fire on thread-pool threads, not on the thread that
    /// created the service.
    /// </summary>
    public sealed class OzonMonitorService : IDisposable
    {
        /// <summary>
        /// Besides naming marketplaces in payloads and settings, these three values are joined with
        /// a "-" and a via or section suffix to form print source strings such as "ozon-dom" or
        /// "avito-accept", which IsBridgePrintSource recognises by prefix.
        /// </summary>
        public const string MarketplaceOzon = "ozon";
        public const string MarketplaceYandex = "yandex";
        public const string MarketplaceAvito = "avito";

        /// <summary>
        /// Used by FindRecentReceivingLabelLocked: a confirmed Ozon rescan is refused when a
        /// receiving label for the same article, or for the same cell when article ids are missing,
        /// was printed within these 10 seconds.
        /// </summary>
        private static readonly TimeSpan OzonRescanRepeatWindow = TimeSpan.FromSeconds(10);
        // Окно, в котором возврат того же артикула на ту же ячейку из другой вкладки считается дублем.
        private static readonly TimeSpan ApiPutCrossSessionWindow = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Section values stored on OzonSessionState by NormalizeSection; only these three can
        /// appear there, so IsShelf and IsReceiving checks compare against them ordinally.
        /// </summary>
        private const string SectionReceiving = "receiving";
        private static readonly string SectionShelf = "shelf-move";
        private const string SectionOther = "other";
        /// <summary>
        /// The next three "via" values classify receiving events that carry a scanId; they become
        /// part of the per-scan event key and of the print source, and PrintedReceivingScan records
        /// which one printed a scan.
        /// </summary>
        private const string ReceivingViaApiScan = "api-scan";
        private const string ReceivingViaApiPut = "api-put";
        private const string ReceivingViaRescanApi = "rescan-api";
        /// <summary>
        /// Source value "api" marks events from the extension's API interception; also the value a
        /// rescan must carry in its confirm field, and the via that makes a shelf event log-only.
        /// </summary>
        private const string ReceivingConfirmApi = "api";
        /// <summary>
        /// Fixed loopback port of the listener; IsAllowedHost builds the accepted Host header
        /// values from it, so changing it here changes both sides of that check.
        /// </summary>
        private const int BridgePort = 38947;

        // События старше этой отсечки не печатаем.
        private static readonly TimeSpan StaleCellAge = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Защита от входящих соединений: в слушателе закреплён только 127.0.0.1, но любая страница может
        /// отправить в мост fetch-запрос; ограничиваем размер тела, проверяем Host и Origin, не даём копить
        /// бесконечно параллельных обработчиков и прекращаем висящие соединения.
        /// </summary>
        private const int MaxRequestBodyBytes = 64 * 1024;
        /// <summary>
        /// At most 16 requests are handled at once; a request that waits longer than
        /// RequestSlotWaitMs for a slot gets 503, and one that runs past RequestDeadlineMs has its
        /// connection aborted.
        /// </summary>
        private const int MaxConcurrentRequests = 16;
        private const int RequestSlotWaitMs = 2000;
        private const int RequestDeadlineMs = 5000;

        /// <summary>
        /// Upper length, in characters, of a string value written by DescribeShapeValue after digit
        /// runs are collapsed.
        /// </summary>
        private const int ShapeValueMaxLength = 700;
        private const string AvitoStatePath = "/api/avito/state";
        private const string AvitoCellPath = "/api/avito/cell";
        /// <summary>
        /// ReadExtFirstAccepted drops a first-acceptance stamp whose source token equals this value
        /// and reports "src" instead of "ok".
        /// </summary>
        private const string ExtFirstAcceptedSrcReceive = "receive";
        /// <summary>
        /// Labels written as accept_time in logs and diagnostics: "ext" when the print time came
        /// from the extension's first-acceptance stamp, "scan" when it is the moment the bridge
        /// received the event.
        /// </summary>
        private const string AcceptTimeExt = "ext";
        private const string AcceptTimeScan = "scan";
        /// <summary>
        /// Capability strings matched case-insensitively in the hello payload's capabilities list;
        /// PrintPauseCapability is also reused as the diagnostic reason for pause skips.
        /// </summary>
        public const string PrintPauseCapability = "print-pause";
        public const string AvitoCapability = "avito";

        /// <summary>
        /// A tab counts as fresh only while its latest state message is younger than this;
        /// CleanupExpiredSessions deletes older ones, and every sender and latest-session check
        /// uses the same limit.
        /// </summary>
        private static readonly TimeSpan SessionTtl = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Period of CleanupLoopAsync and also the span after StopMonitoring during which the
        /// status text reads "stopped" before falling back to the session-based texts.
        /// </summary>
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How long a published or paused cell stays as the status text before
        /// CleanupExpiredSessions clears it.
        /// </summary>
        private static readonly TimeSpan CellFoundStatusTtl = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Duplicate window for events without a scanId, whose keys are only source, cell, article
        /// and barcode, so a genuine repeat of the same cell a second later still prints.
        /// </summary>
        private static readonly TimeSpan DuplicateEventWindow = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// Duplicate window for events keyed by scanId; it is also the age after which
        /// PruneReceivingScansLocked forgets a printed scan.
        /// </summary>
        private static readonly TimeSpan PerScanDuplicateWindow = TimeSpan.FromSeconds(60);
        /// <summary>
        /// After a per-scan print, events without a scanId arriving within two seconds are dropped,
        /// so a DOM echo of the same scan does not print a second label.
        /// </summary>
        private static readonly TimeSpan LegacyAfterPerScanWindow = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Collection window for DOM events of one tab; QueueDomCell restarts it for each new event
        /// and prints once it runs out.
        /// </summary>
        private static readonly TimeSpan DomPrintSettleDelay = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Delay used by PrintPendingApiCellAsync before an API cell prints; the pause check then
        /// looks back by the same amount to approximate the scan moment.
        /// </summary>
        private static readonly TimeSpan ApiPrintDelay = TimeSpan.FromMilliseconds(3600);
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive matching; the explicit flag keeps
        /// matching case-insensitive even if the defaults were swapped.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// An extension hello counts as fresh for 95 seconds; GetFreshHello and the Any…Granted
        /// checks ignore older ones, and CleanupExpiredSessions removes them.
        /// </summary>
        private static readonly TimeSpan HelloTtl = TimeSpan.FromSeconds(95);
        /// <summary>
        /// Window of PublishDetectedCell: the same cell from a different tab within 1.2 seconds is
        /// skipped unless both barcodes are known and differ.
        /// </summary>
        private static readonly TimeSpan CrossSessionDuplicateWindow = TimeSpan.FromMilliseconds(1200);
        /// <summary>
        /// Runs of four or more digits are replaced by "#" in SanitizePageText, after texts with
        /// seven or more digits in total were already dropped.
        /// </summary>
        private static readonly Regex s_pageLongDigits = new("\\d{4,}", RegexOptions.CultureInvariant);
        // Сегменты API-маршрута вроде v2 / api-v3 — не данные, их не маскируем.
        private static readonly Regex s_apiVersionSegment =
            new("^[A-Za-z][A-Za-z-]{0,9}\\d{1,2}$", RegexOptions.CultureInvariant);

        // Форматы штампа первой выдачи из расширения: ISO-8601 UTC с миллисекундами или без них.
        private static readonly string[] ExtFirstAcceptedFormats =
        [
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            "yyyy-MM-dd'T'HH:mm:ss'Z'"
        ];

        // Формат токенов в логе: короткие строчные латинские слова, прочее заменяется на «?».
        private static readonly Regex LogTokenPattern =
            new("^[a-z]{1,12}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Shared by all instances because it is static; every log line in this class goes through
        /// DebugLog, which writes to this file in the application data folder.
        /// </summary>
        private static readonly AsyncFileLogger s_debugLog =
            AsyncFileLogger.ForFile(Path.Combine(AppSettings.AppDataFolder, "ozon_debug.log"), 5 * 1024 * 1024, 3);
        /// <summary>
        /// Environment.TickCount64 of the last print that came from a scanId event; zero means none
        /// yet. Read and written under _stateLock and compared with LegacyAfterPerScanWindow.
        /// </summary>
        private long _lastPerScanPrintTicks;
        private readonly PrintService _printService;
        private readonly OzonBrowserEnvironmentService _browserEnvironment;
        /// <summary>
        /// Printed receiving scans keyed "sessionId|scanId", with cell, via and article; used to
        /// refuse a second print of the same scan and the rescan repeat, and pruned after
        /// PerScanDuplicateWindow. Guarded by _stateLock.
        /// </summary>
        private readonly Dictionary<string, PrintedReceivingScan> _printedReceivingScans = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed "articleId|cell", holding the tab and time of the last api-put print; entries
        /// older than ApiPutCrossSessionWindow are removed on each api-put event. Guarded by
        /// _stateLock.
        /// </summary>
        private readonly Dictionary<string, (string SessionId, DateTime PrintedAt)> _recentApiPutArticles = new(StringComparer.Ordinal);

        /// <summary>
        /// Latest page state per tab session id. Concurrent because request handlers, the cleanup
        /// loop and the AllowedMarketplaces setter all add and remove entries without taking
        /// _stateLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, OzonSessionState> _sessions = new(StringComparer.Ordinal);
        /// <summary>
        /// Last event key and time per tab; all three cell handlers compare incoming keys with it
        /// to drop repeats inside their duplicate window.
        /// </summary>
        private readonly Dictionary<string, OzonRecentEventState> _lastEventBySession = new(StringComparer.Ordinal);
        /// <summary>
        /// Delayed API prints per tab; an entry is replaced, cancelled or removed only under
        /// _stateLock, and its CancellationTokenSource is what the waiting task compares to know it
        /// is still current.
        /// </summary>
        private readonly Dictionary<string, OzonPendingApiEvent> _pendingApiEventsBySession = new(StringComparer.Ordinal);
        /// <summary>
        /// Pending DOM batches per tab, one OzonPendingDomPrint each; QueueDomCell appends to it
        /// and restarts the timer, PrintPendingDomCellAsync consumes it.
        /// </summary>
        private readonly Dictionary<string, OzonPendingDomPrint> _pendingDomPrintsBySession = new(StringComparer.Ordinal);
        /// <summary>
        /// Guards the plain dictionaries above and the last-found, last-printed and last-published
        /// fields; concurrent dictionaries and the volatile fields are used without it.
        /// </summary>
        private readonly object _stateLock = new();
        /// <summary>
        /// Cancelled by Dispose; the listen and cleanup loops and every pending print token are
        /// linked to it, so disposal stops all of them.
        /// </summary>
        private readonly CancellationTokenSource _bridgeCts = new();
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Slots taken by ProcessRequestAsync after the cheap header checks and released in its
        /// finally block.
        /// </summary>
        private readonly SemaphoreSlim _requestSlots = new(MaxConcurrentRequests, MaxConcurrentRequests);
        private Task? _listenTask;
        private Task? _cleanupTask;
        private bool _disposed;
        /// <summary>
        /// Set once by StartBridge: true only if the listener started. GetCurrentStatusText and
        /// CanStartMonitoring report the bridge as broken while it is false.
        /// </summary>
        private bool _bridgeAvailable;
        /// <summary>
        /// Message of the last listener or handler failure; shown in the status text only while
        /// _bridgeAvailable is false, and always reported by DescribeForPulse.
        /// </summary>
        private string? _bridgeError;
        private bool _isMonitoring;
        /// <summary>
        /// Last text raised through StatusChanged; PublishStatus without force skips raising it
        /// again when the new text is equal.
        /// </summary>
        private string? _lastPublishedStatusText;
        /// <summary>
        /// Cell shown in the status text until _lastFoundCellUntilUtc; _lastFoundCellPaused picks
        /// between the found and the skipped-by-pause wording.
        /// </summary>
        private string? _lastFoundCell;
        private DateTime _lastFoundCellUntilUtc = DateTime.MinValue;
        private bool _lastFoundCellPaused;

        /// <summary>
        /// Последняя ячейка, фактически отправленная на печать. Нужна для выбора ячейки из пачки
        /// DOM-событий; дедупликацию определяет <see cref="_lastPublishedCell"/> вместе с сессией и ШК.
        /// </summary>
        private string? _lastPrintedCell;
        /// <summary>
        /// These four fields describe the last cell handed to printing and feed the cross-tab check
        /// in PublishDetectedCell; all are updated together under _stateLock.
        /// </summary>
        private string? _lastPublishedCell;
        private string? _lastPublishedSessionId;
        private long _lastPublishedAtTicks;
        /// <summary>
        /// Replaced as a whole array by the AllowedMarketplaces setter, so readers that copy the
        /// reference see one consistent list. Null allows every marketplace, an empty array allows
        /// none.
        /// </summary>
        private volatile string[]? _allowedMarketplaces;
        /// <summary>
        /// Set by StopMonitoring so that the status text can read "stopped" for CleanupInterval;
        /// StartMonitoring resets it.
        /// </summary>
        private DateTime _lastManualStopUtc = DateTime.MinValue;
        private const int MaxExtensionHellos = 32;
        /// <summary>
        /// Extension hellos keyed case-insensitively by install id, or by browser name when the id
        /// is empty; HandleHelloPayload trims the dictionary back to MaxExtensionHellos by dropping
        /// the oldest.
        /// </summary>
        private readonly ConcurrentDictionary<string, ExtensionHello> _extensionHellos = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Момент последнего события ячейки от расширения — независимо от того, принято оно,
        /// отброшено по маршруту или отфильтровано как дубль. Показывается в диагностике.
        /// </summary>
        private long _lastCellTicks;
        /// <summary>
        /// Barcode of the last published cell; an empty value never counts as different, so the
        /// cross-tab duplicate check still applies to events without a barcode.
        /// </summary>
        private string _lastPublishedBarcode = string.Empty;
        /// <summary>
        /// Volatile because it is written by the UI-facing setter and read by the cleanup loop
        /// without a lock.
        /// </summary>
        private volatile bool _detectionEnabled = true;
        /// <summary>
        /// Volatile so that request threads see a change made by the setter without taking
        /// _stateLock.
        /// </summary>
        private volatile string _activeMarketplace = MarketplaceOzon;

        /// <summary>
        /// Keys "marketplace|sessionId" or "u|sessionId" already logged as rejected state messages,
        /// so each tab is logged once. Once 256 keys exist nothing more is added or logged until
        /// the AllowedMarketplaces setter clears the set.
        /// </summary>
        private const int MaxOffStateLogged = 256;
        private readonly ConcurrentDictionary<string, byte> _offStateLogged = new(StringComparer.Ordinal);

        /// <summary>
        /// In this class the flag only decides whether CleanupLoopAsync publishes the status every
        /// cycle; cell events are handled either way.
        /// </summary>
        public bool DetectionEnabled
        {
            get => _detectionEnabled;
            set
            {
                if (_detectionEnabled == value)
                {
                    return;
                }

                _detectionEnabled = value;
                if (value)
                {
                    // Turning detection back on forces one status publish on the thread pool, so
                    // StatusChanged is not raised inside the setter.
                    _ = Task.Run(() => PublishStatus(force: true));
                }
            }
        }

        /// <summary>
        /// Активный маркетплейс окна мониторинга. Смена сбрасывает состояние потока событий.
        /// </summary>
        public string ActiveMarketplace
        {
            get => _activeMarketplace;
            set
            {
                // Unknown or empty input becomes "ozon", so the comparison below never sees a
                // value outside the three constants.
                var normalized = NormalizeMarketplace(value);
                if (string.Equals(normalized, _activeMarketplace, StringComparison.Ordinal))
                {
                    return;
                }

                _activeMarketplace = normalized;
                // The status marketplace is moved right away so that the next status text is built
                // from the new marketplace's strings, without waiting for
                // RefreshStatusMarketplace.
                _statusMarketplace = normalized;
                // The minimum version depends on the active marketplace, so the browser
                // environment is told the new requirement before status is recomputed.
                _browserEnvironment.MinimumExtensionVersion = MinimumExtensionVersion;
                // Event keys, pending delayed prints and the found and printed cells all belong to
                // the previous marketplace's flow and are dropped together. The printed-scan
                // tables are kept and age out on their own.
                lock (_stateLock)
                {
                    _lastEventBySession.Clear();
                    CancelPendingApiEventsLocked();
                    CancelPendingDomPrintsLocked();
                    _lastFoundCell = null;
                    _lastFoundCellUntilUtc = DateTime.MinValue;
                    _lastPrintedCell = null;
                }
                _ = Task.Run(() => PublishStatus(force: true));
            }
        }

        /// <summary>Каноническое имя маркетплейса: регистр и пробелы не учитываются.</summary>
        public static string NormalizeMarketplace(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, MarketplaceYandex, StringComparison.OrdinalIgnoreCase))
            {
                return MarketplaceYandex;
            }

            return string.Equals(text, MarketplaceAvito, StringComparison.OrdinalIgnoreCase)
                ? MarketplaceAvito
                : MarketplaceOzon;
        }

        /// <summary>
        /// Какие маркетплейсы мост принимает сейчас. Null — ограничений нет. Сессии выключенных
        /// маркетплейсов удаляются, их сообщения отбрасываются.
        /// </summary>
        public IReadOnlyList<string>? AllowedMarketplaces
        {
            get => _allowedMarketplaces;
            set
            {
                // Duplicates are removed but order and case are kept, so the order-sensitive
                // comparison below treats ["ozon","yandex"] and ["yandex","ozon"] as a change.
                var normalized = value?.Distinct(StringComparer.Ordinal).ToArray();
                var current = _allowedMarketplaces;
                // The early return needs both lists non-null; setting null over null is applied
                // again, which also clears the off-state log set.
                if (current is not null && normalized is not null && current.AsSpan().SequenceEqual(normalized, StringComparer.Ordinal))
                {
                    return;
                }

                _allowedMarketplaces = normalized;
                // A new set of allowed marketplaces should log rejected tabs afresh, so the
                // once-per-tab log record is emptied.
                _offStateLogged.Clear();
                _browserEnvironment.MinimumExtensionVersion = MinimumExtensionVersion;
                DebugLog("ALLOWED mp=" + (normalized is null ? "all" : normalized.Length == 0 ? "-" : string.Join(',', normalized)));
                // Sessions of now-disabled marketplaces are dropped at once; removing entries
                // while enumerating a ConcurrentDictionary is allowed.
                if (normalized is not null)
                {
                    foreach (var pair in _sessions)
                    {
                        if (!IsMarketplaceAllowed(pair.Value.Marketplace))
                        {
                            _sessions.TryRemove(pair.Key, out _);
                        }
                    }
                }

                _ = Task.Run(() => PublishStatus(force: true));
            }
        }

        /// <summary>Включён ли маркетплейс настройками.</summary>
        public bool IsMarketplaceAllowed(string? marketplace)
        {
            // Reads the volatile field once so a concurrent setter cannot swap the list between
            // the null check and the lookup.
            var allowed = _allowedMarketplaces;
            return allowed is null || allowed.Contains(marketplace, StringComparer.Ordinal);
        }

        /// <summary>Сообщение по выключенному маркетплейсу было отброшено.</summary>
        public event EventHandler<string>? MarketplaceOff;

        /// <summary>
        /// The Ozon state and cell routes refuse an "avito" marketplace outright, because Avito
        /// traffic is expected on its own paths and handled by the Avito handlers.
        /// </summary>
        private static bool IsUnsupportedMarketplace(string? raw)
            => string.Equals(raw?.Trim(), MarketplaceAvito, StringComparison.OrdinalIgnoreCase);

        /// <summary>Минимальная версия расширения под текущий маркетплейс и включённые маркетплейсы.</summary>
        private string MinimumExtensionVersion
        {
            // Active "avito" requires "1.3.0". Otherwise "yandex" active, or "yandex" in the
            // allowed list, requires "1.1.0", and anything else requires "1.0.0". For example
            // active ozon with allowed ["ozon","yandex"] gives "1.1.0", while the same with
            // allowed null gives "1.0.0".
            get
            {
                if (string.Equals(_activeMarketplace, MarketplaceAvito, StringComparison.Ordinal))
                {
                    return "1.3.0";
                }
                var allowed = _allowedMarketplaces;
                var yandexExpected = string.Equals(_activeMarketplace, MarketplaceYandex, StringComparison.Ordinal) ||
                    (allowed is not null && allowed.Contains(MarketplaceYandex, StringComparer.Ordinal));
                return yandexExpected
                    ? "1.1.0"
                    : "1.0.0";
            }
        }

        /// <summary>
        /// Strings follow _statusMarketplace, not the active marketplace, so status texts match the
        /// tab that RefreshStatusMarketplace chose.
        /// </summary>
        private BridgeMonitorStrings Strings => BridgeMonitor.ForMarketplace(_statusMarketplace);

        /// <summary>
        /// Маркетплейс, под который выводится статус: активной сессии приёмки или полки; без неё —
        /// прежний, пока у него есть свежая сессия, иначе маркетплейс самой свежей сессии или активный.
        /// </summary>
        private void RefreshStatusMarketplace()
        {
            var latest = GetLatestActiveReceivingSession() ?? GetLatestActiveShelfSession();
            if (latest is not null)
            {
                _statusMarketplace = latest.Marketplace;
                return;
            }

            var cutoff = DateTime.UtcNow - SessionTtl;
            var current = _statusMarketplace;
            if (!_sessions.Values.Any(session => session.ReceivedAtUtc >= cutoff &&
                    string.Equals(session.Marketplace, current, StringComparison.Ordinal)))
            {
                _statusMarketplace = GetLatestFreshSession()?.Marketplace ?? _activeMarketplace;
            }
        }

        public bool IsMonitoring => _isMonitoring;
        public OzonShelfTasksService? ShelfTasks { get; set; }
        public OzonPackPanelService? PackPanel { get; set; }
        public bool IsBridgeAvailable => _bridgeAvailable;

        /// <summary>
        /// Builds the one-line diagnostic summary. The tab field is "none" without a fresh session,
        /// "not-receiving" for a session in neither receiving nor shelf, then "minimized",
        /// "inactive" or "active" in that order of checks.
        /// </summary>
        public string DescribeForPulse()
        {
            var hello = GetFreshHello();
            // Prefers an active receiving tab, then an active shelf tab, then any fresh tab, the
            // same order used for the browser hint.
            var session = GetLatestActiveReceivingSession() ?? GetLatestActiveShelfSession() ?? GetLatestFreshSession();
            var tab = session is null
                ? "none"
                : !session.IsReceiving && !session.IsShelf
                    ? "not-receiving"
                    : IsSessionMinimized(session)
                        ? "minimized"
                        : !IsSessionActive(session)
                            ? "inactive"
                            : "active";
            var allowed = _allowedMarketplaces;
            return new DiagFields().Add("bridge_mon", _isMonitoring).Add("bridge_mp", _activeMarketplace)
                .Add("bridge_allowed", allowed is null ? "all" : allowed.Length == 0 ? "-" : string.Join(',', allowed))
                .Add("bridge_ok", _bridgeAvailable).Add("bridge_err", _bridgeError)
                .Add("ext", hello?.Version)
                .Add("ext_browser", hello?.BrowserName)
                .Add("ext_yandex", hello?.YandexGranted ?? false)
                .Add("ext_avito", hello is null ? "-" : !hello.SupportsAvito ? "no" : hello.AvitoGranted ? "granted" : "no-access")
                .Add("ext_installs", _extensionHellos.Count)
                .Add("ext_shelf", hello?.SupportsShelf ?? false)
                .Add("tab", tab).Add("tab_section", session?.Section).Add("tab_mp", session?.Marketplace)
                .Add("tab_script", session?.ScriptVersion)
                .Add("last_cell", DiagLog.TicksToClock(Interlocked.Read(ref _lastCellTicks)))
                .Add("last_cell_age_s", DiagLog.TicksToAgeSeconds(Interlocked.Read(ref _lastCellTicks))).ToString();
        }

        /// <summary>
        /// Checked in order: a fresh tab of that marketplace means Ready; for yandex, a fresh hello
        /// with no yandex grant anywhere means NeedsAccess; for avito, no extension with avito
        /// support means NeedsUpdate and no avito grant means NeedsAccess. Everything else waits
        /// for a tab.
        /// </summary>
        public ExtraSourceState GetExtraSourceState(string marketplace)
        {
            if (GetLatestFreshSession(marketplace) is not null)
            {
                return ExtraSourceState.Ready;
            }

            if (string.Equals(marketplace, MarketplaceYandex, StringComparison.Ordinal) &&
                GetFreshHello() is not null && !AnyFreshHelloYandexGranted())
            {
                return ExtraSourceState.NeedsAccess;
            }

            if (string.Equals(marketplace, MarketplaceAvito, StringComparison.Ordinal) && GetFreshHello() is not null)
            {
                if (!AnyFreshHelloSupportsAvito())
                {
                    return ExtraSourceState.NeedsUpdate;
                }

                if (!AnyFreshHelloAvitoGranted())
                {
                    return ExtraSourceState.NeedsAccess;
                }
            }

            return ExtraSourceState.WaitTab;
        }

        public bool HasFreshBrowserSession
            => GetLatestFreshSession() is not null;

        /// <summary>
        /// Any fresh receiving tab, even a minimized or unfocused one, unlike
        /// HasFreshActiveReceivingSession.
        /// </summary>
        public bool HasFreshReceivingSession
            => GetLatestReceivingSession() is not null;

        public bool HasFreshActiveReceivingSession
            => GetLatestActiveReceivingSession() is not null;
        public bool HasFreshActiveShelfSession
            => GetLatestActiveShelfSession() is not null;

        public void RefreshStatus()
        {
            // Forced publish on the thread pool, so a caller can ask for the current status text
            // even if it did not change.
            _ = Task.Run(() => PublishStatus(force: true));
        }

        public OzonBrowserTarget? CurrentBrowserTarget => GetCurrentBrowserTarget();

        /// <summary>
        /// True only for an installed browser with a configured store whose extension is not ready.
        /// Among those, an official extension that is installed, enabled and up to date is left
        /// out, since installing again would not help.
        /// </summary>
        public bool IsInstallFlowAvailable
        {
            get
            {
                var target = GetCurrentBrowserTarget();
                return target is not null && target.IsInstalled && target.StoreUrlConfigured && !target.IsExtensionReady &&
                       (!target.OfficialExtensionInstalled || !target.ExtensionDisabled || target.ExtensionOutdated);
            }
        }

        public bool CanOpenExtensionStore
        {
            get
            {
                var target = GetCurrentBrowserTarget();
                return target is not null && target.IsInstalled && target.StoreUrlConfigured &&
                       !string.IsNullOrWhiteSpace(target.ExecutablePath);
            }
        }

        /// <summary>
        /// Requires the listener to be running and the resolved browser target to report its
        /// extension as ready; a missing target counts as not ready.
        /// </summary>
        public bool CanStartMonitoring
        {
            get
            {
                if (!_bridgeAvailable)
                {
                    return false;
                }

                var target = GetCurrentBrowserTarget();
                return target?.IsExtensionReady == true;
            }
        }

        /// <summary>
        /// Raised with the normalized cell just before the print request is issued, from whichever
        /// thread handled the request.
        /// </summary>
        public event EventHandler<string>? NumberDetected;
        public event EventHandler<string>? StatusChanged;
        public event EventHandler? MonitoringStarted;
        public event EventHandler? MonitoringStopped;

        public OzonMonitorSettings Settings { get; set; } = new();

        /// <summary>Маркетплейс, по которому пришло последнее событие печати или пропуска.</summary>
        public string LastDetectedMarketplace { get; private set; } = MarketplaceOzon;

        /// <summary>Маркетплейс, под строки которого выставлен статус окна.</summary>
        private volatile string _statusMarketplace = MarketplaceOzon;

        // Последние напечатанные ярлыки Авито по посылке: повтор той же ячейки для той же посылки не печатается.
        private readonly Dictionary<string, (string Cell, string Via, DateTime AtUtc)> _recentAvitoLabels =
            new(StringComparer.Ordinal);

        /// <summary>
        /// The bridge starts inside the constructor; if the port cannot be taken the service still
        /// constructs and reports the bridge error through its status.
        /// </summary>
        public OzonMonitorService(PrintService printService, OzonBrowserEnvironmentService? browserEnvironment = null)
        {
            _printService = printService;
            _browserEnvironment = browserEnvironment ?? new OzonBrowserEnvironmentService();
            StartBridge();
            // Временные файлы истории, оставшиеся от процессов без штатного завершения, удаляем в фоне.
            Task.Run((Action)CleanupLegacyTempArtifacts);
            // The legacy acceptance-times file is removed in the background, from the default
            // application data folder.
            Task.Run(() => DeleteLegacyAcceptanceTimes());
        }

        /// <summary>
        /// Удаляет временные файлы истории Ozon, оставленные процессами без штатного Dispose.
        /// Занятый файл пропускается.
        /// </summary>
        private static void CleanupLegacyTempArtifacts()
        {
            try
            {
                var tempPath = Path.GetTempPath();
                if (!Directory.Exists(tempPath))
                {
                    return;
                }

                // The second pattern is wider than the first and also matches its file names;
                // since it is listed after it, the first loop has already removed those files.
                string[] patterns = ["numberries-ozon-history-*.sqlite", "numberries-ozon-*.sqlite"];
                foreach (var pattern in patterns)
                {
                    string[] files;
                    try
                    {
                        // A pattern whose listing fails is skipped; the other pattern is still
                        // tried.
                        files = Directory.GetFiles(tempPath, pattern);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            // Файл занят другим процессом — это не мусор.
                        }
                    }
                }
            }
            catch
            {
                // Уборка не обязана шуметь при ошибках доступа к temp.
            }
        }

        /// <summary>
        /// Удаляет оставленный предыдущей версией файл acceptance_times.json (и его .tmp).
        /// Папка передаётся параметром ради проверки.
        /// </summary>
        internal static void DeleteLegacyAcceptanceTimes(string? folder = null)
        {
            var removed = 0;
            string? lastError = null;
            try
            {
                // The folder parameter lets a caller aim at another directory; by default the
                // application data folder is used.
                var legacy = Path.Combine(folder ?? AppSettings.AppDataFolder, "acceptance_times.json");
                foreach (var path in new[] { legacy, legacy + ".tmp" })
                {
                    try
                    {
                        if (!File.Exists(path))
                        {
                            continue;
                        }
                        File.Delete(path);
                        removed++;
                    }
                    catch (Exception exception)
                    {
                        // Only the first failure is kept, as exception type and HRESULT; later
                        // ones are ignored.
                        lastError ??= $"{exception.GetType().Name} hr=0x{exception.HResult:X8}";
                    }
                }
            }
            catch (Exception exception)
            {
                lastError ??= $"{exception.GetType().Name} hr=0x{exception.HResult:X8}";
            }

            // Nothing is logged when no file existed and no error happened, which is the usual
            // case after the first cleanup.
            if (removed > 0 || lastError is not null)
            {
                DebugLog($"ACCEPT-TIMES cleanup removed={removed}" + (lastError is null ? string.Empty : " error=" + lastError));
            }
        }

        public string GetCurrentStatusText()
            => GetCurrentStatusText(out _);

        // Текст статуса, если он блокирует работу; иначе null.
        public string? GetBlockingErrorText()
        {
            // Returns the text only when it stops the work, such as a bridge, browser, extension
            // or permission problem; informational states give null.
            var text = GetCurrentStatusText(out var blocking);
            return blocking ? text : null;
        }

        /// <summary>
        /// Checks in priority order: listener, installed browser, extension readiness, yandex and
        /// avito permissions, then informational states. Blocking stays true for the first group
        /// and is reset before the informational ones; only the outdated shelf extension sets it
        /// again.
        /// </summary>
        private string GetCurrentStatusText(out bool blocking)
        {
            blocking = true;
            if (!_bridgeAvailable)
            {
                return !string.IsNullOrWhiteSpace(_bridgeError)
                    ? string.Format(Strings.StatusBridgeError, _bridgeError)
                    : Strings.StatusBridgeErrorGeneric;
            }

            var target = GetCurrentBrowserTarget();
            // Both a supported browser anywhere and an installed target are needed; a null target
            // fails the second check.
            if (!_browserEnvironment.HasSupportedBrowserInstalled() || target?.IsInstalled != true)
            {
                return Strings.StatusSupportedBrowserNotFound;
            }

            if (!target.IsExtensionReady)
            {
                // Among the not-ready reasons, a legacy extension is reported first, then disabled
                // or awaiting permissions, outdated, store not configured, and otherwise missing.
                if (target.LegacyExtensionInstalled)
                {
                    return Strings.StatusLegacyExtensionInstalledForBrowser(target.DisplayName);
                }
                if (target.OfficialExtensionInstalled && target.ExtensionDisabled)
                {
                    return target.ExtensionAwaitingPermissions
                        ? Strings.StatusExtensionAwaitingPermissionsForBrowser(target.DisplayName)
                        : Strings.StatusExtensionDisabledForBrowser(target.DisplayName);
                }
                if (target.ExtensionOutdated)
                {
                    return Strings.StatusExtensionOutdatedForBrowser(target.DisplayName);
                }
                if (!target.StoreUrlConfigured)
                {
                    return Strings.StatusStoreNotConfiguredForBrowser(target.DisplayName);
                }
                return Strings.StatusExtensionMissingForBrowser(target.DisplayName);
            }

            var hello = GetFreshHello();
            // A yandex permission problem counts only while no fresh yandex tab exists, because a
            // fresh tab proves the extension already reaches the site.
            if (string.Equals(_activeMarketplace, MarketplaceYandex, StringComparison.Ordinal) &&
                hello is not null && !AnyFreshHelloYandexGranted() &&
                GetLatestFreshSession(MarketplaceYandex) is null)
            {
                return BridgeMonitor.YandexPermissionRequired;
            }
            // The avito permission text requires an extension that supports avito; one without
            // support is reported through GetExtraSourceState as needing an update instead.
            if (string.Equals(_activeMarketplace, MarketplaceAvito, StringComparison.Ordinal) &&
                hello is not null && AnyFreshHelloSupportsAvito() && !AnyFreshHelloAvitoGranted() &&
                GetLatestFreshSession(MarketplaceAvito) is null)
            {
                return BridgeMonitor.AvitoPermissionRequired;
            }

            blocking = false;
            // The stopped text lasts only CleanupInterval after a manual stop and then gives way
            // to the session-based texts.
            if (!_isMonitoring && DateTime.UtcNow - _lastManualStopUtc <= CleanupInterval)
            {
                return Strings.StatusStopped;
            }

            // A recent found or paused cell wins over session texts until CellFoundStatusTtl runs
            // out.
            if (_lastFoundCellUntilUtc > DateTime.UtcNow && !string.IsNullOrWhiteSpace(_lastFoundCell))
            {
                return _lastFoundCellPaused
                    ? Helpers.Messages.PrintPause.CellSkipped(_lastFoundCell)
                    : string.Format(Strings.CellFound, _lastFoundCell);
            }

            // An active receiving tab gives the ready text while monitoring is off and the
            // monitoring text while it is on; the shelf branch below does the same for shelf tabs.
            if (GetLatestActiveReceivingSession() is not null)
            {
                if (!_isMonitoring)
                {
                    return Strings.StatusReady;
                }

                return Strings.StatusMonitoring;
            }

            if (GetLatestActiveShelfSession() is not null)
            {
                return _isMonitoring ? Strings.StatusShelfMonitoring : Strings.StatusShelfReady;
            }

            // Without an active tab the freshest tab of the status marketplace is preferred, then
            // the freshest of any marketplace, to explain why nothing is ready.
            var latestSession = GetLatestFreshSession(_statusMarketplace) ?? GetLatestFreshSession();
            if (latestSession is not null)
            {
                if (IsSessionMinimized(latestSession))
                {
                    return Strings.StatusOzonMinimized;
                }

                if (!IsSessionActive(latestSession))
                {
                    return Strings.StatusOzonTabInactive;
                }

                // A shelf route in a tab whose extension is below 1.2.0 turns into a blocking
                // message naming the browser and that version.
                if (IsShelfPageWithOutdatedExtension(latestSession))
                {
                    blocking = true;
                    return Strings.StatusShelfExtensionOutdatedForBrowser(target.DisplayName, "1.2.0");
                }

                // A fresh receiving tab that reached this point gets the tab-inactive text; a
                // fresh tab in any other section gets the not-in-receiving text.
                return latestSession.IsReceiving
                    ? Strings.StatusOzonTabInactive
                    : Strings.StatusNotInReceiving;
            }

            // No fresh tab at all: the extension is ready, so the text invites opening the
            // marketplace page in that browser.
            return Strings.StatusExtensionInstalledForBrowser(target.DisplayName);
        }

        public string GetInstallButtonText()
        {
            var target = GetCurrentBrowserTarget();
            // Without an installed target the generic userscript wording is used; otherwise the
            // text names the target browser.
            return target?.IsInstalled != true
                ? Strings.InstallUserscriptButton
                : Strings.InstallExtensionForBrowser(target.DisplayName);
        }

        public string GetInstallHintText()
        {
            var target = GetCurrentBrowserTarget();
            return target?.IsInstalled != true
                ? Strings.InstallHint
                : Strings.InstallHintForBrowser(target.DisplayName);
        }

        public string GetLaunchStatusText()
        {
            var target = GetCurrentBrowserTarget();
            return target?.IsInstalled != true
                ? Strings.StatusLaunching
                : Strings.StatusLaunchingForBrowser(target.DisplayName);
        }

        /// <summary>
        /// The browser environment builds the request from the same session hint used to resolve
        /// the current browser target.
        /// </summary>
        public OzonExtensionInstallRequest? CreateInstallRequest()
            => _browserEnvironment.CreateInstallRequest(GetLatestSessionHint());

        /// <summary>
        /// Idempotent. Clears the manual-stop time so the stopped text disappears, then publishes
        /// status and raises MonitoringStarted on the caller's thread.
        /// </summary>
        public void StartMonitoring()
        {
            if (_isMonitoring)
            {
                return;
            }

            _isMonitoring = true;
            _lastManualStopUtc = DateTime.MinValue;
            PublishStatus(force: true);
            MonitoringStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Idempotent. Drops event keys, pending delayed prints and the found cell so nothing
        /// queued before the stop prints afterwards; the printed-scan tables are kept and age out
        /// by themselves.
        /// </summary>
        public void StopMonitoring()
        {
            if (!_isMonitoring)
            {
                return;
            }

            _isMonitoring = false;
            _lastManualStopUtc = DateTime.UtcNow;
            lock (_stateLock)
            {
                _lastEventBySession.Clear();
                CancelPendingApiEventsLocked();
                CancelPendingDomPrintsLocked();
                _lastFoundCell = null;
                _lastFoundCellUntilUtc = DateTime.MinValue;
            }

            PublishStatus(force: true);
            MonitoringStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Order matters: the token is cancelled first so both loops and pending prints stop, then
        /// the listener is stopped to release GetContextAsync, each loop task gets up to a second,
        /// and only then are the listener and token source disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _bridgeCts.Cancel();
            // Pending prints are cancelled under the lock so that a timer finishing at the same
            // moment finds its entry gone and returns.
            lock (_stateLock)
            {
                CancelPendingApiEventsLocked();
                CancelPendingDomPrintsLocked();
            }

            try
            {
                if (_listener.IsListening)
                {
                    _listener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                _listenTask?.Wait(1000);
                _cleanupTask?.Wait(1000);
            }
            catch
            {
            }

            try
            {
                _listener.Close();
            }
            catch
            {
            }

            _bridgeCts.Dispose();
        }

        /// <summary>
        /// Listens only on the loopback address with the fixed port. Any exception from adding the
        /// prefix or starting leaves _bridgeAvailable false with its message kept, and no loops are
        /// started.
        /// </summary>
        private void StartBridge()
        {
            try
            {
                _listener.Prefixes.Add($"http://127.0.0.1:{BridgePort}/");
                _listener.Start();
                _bridgeAvailable = true;
                _bridgeError = null;
                _listenTask = Task.Run(() => ListenLoopAsync(_bridgeCts.Token));
                _cleanupTask = Task.Run(() => CleanupLoopAsync(_bridgeCts.Token));
            }
            catch (Exception exception)
            {
                _bridgeAvailable = false;
                _bridgeError = exception.Message;
            }

            // Status is published in both outcomes, on the thread pool, so the first text already
            // reflects whether the bridge came up.
            _ = Task.Run(() => PublishStatus(force: true));
        }

        /// <summary>
        /// Accepts connections one after another and hands each to ProcessRequestAsync on its own
        /// task without awaiting it, so a slow request never delays accepting the next;
        /// _requestSlots bounds the work instead.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext? context = null;
                try
                {
                    context = await _listener.GetContextAsync().WaitAsync(cancellationToken)
                        .ConfigureAwait(false);
                    _ = Task.Run(() => ProcessRequestAsync(context, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    // A listener error while it is still listening is treated as a single failed
                    // accept, and the loop goes straight back to waiting.
                    if (!_listener.IsListening)
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    // Any other failure is recorded and published, and the loop waits 250 ms
                    // before accepting again so a repeating error does not spin.
                    _bridgeError = exception.Message;
                    PublishStatus(force: true);
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Every CleanupInterval expires sessions, the found cell and old hellos, then publishes
        /// status only if it changed, and only while detection is enabled.
        /// </summary>
        private async Task CleanupLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(CleanupInterval, cancellationToken).ConfigureAwait(false);
                    CleanupExpiredSessions();
                    if (_detectionEnabled)
                    {
                        PublishStatus(force: false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each expired tab is removed from _sessions and then, under the lock, its last event key
        /// and pending API and DOM prints are dropped, so a late timer cannot print for a tab that
        /// has gone away.
        /// </summary>
        private void CleanupExpiredSessions()
        {
            var now = DateTime.UtcNow;
            foreach (var pair in _sessions)
            {
                if (now - pair.Value.ReceivedAtUtc > SessionTtl)
                {
                    _sessions.TryRemove(pair.Key, out _);
                    lock (_stateLock)
                    {
                        _lastEventBySession.Remove(pair.Key);
                        CancelPendingApiEventLocked(pair.Key);
                        CancelPendingDomPrintLocked(pair.Key);
                    }
                }
            }

            lock (_stateLock)
            {
                if (_lastFoundCellUntilUtc <= now)
                {
                    _lastFoundCell = null;
                    _lastFoundCellUntilUtc = DateTime.MinValue;
                }
            }

            // Hellos older than HelloTtl are removed; tabs and hellos expire on separate clocks.
            foreach (var pair in _extensionHellos)
            {
                if (now - pair.Value.ReceivedAtUtc > HelloTtl)
                {
                    _extensionHellos.TryRemove(pair.Key, out _);
                }
            }
        }

        /// <summary>
        /// Cheap header checks run before a slot is taken, so rejected requests never use one: Host
        /// gives 400, Origin 403, OPTIONS 204, other non-POST 404, non-JSON 415 and a declared
        /// oversize body 413. Only then are a slot and the deadline applied and the path routed.
        /// </summary>
        private async Task ProcessRequestAsync(HttpListenerContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;
            var response = context.Response;
            response.Headers["Cache-Control"] = "no-store";

            var origin = request.Headers["Origin"];
            if (!IsAllowedHost(request.UserHostName))
            {
                LogRejected("host=" + SanitizeForLog(request.UserHostName));
                CloseWithStatus(response, HttpStatusCode.BadRequest);
                return;
            }

            // A missing Origin passes, and a present one must use an extension scheme, so ordinary
            // web pages get 403.
            if (!IsAllowedOrigin(origin))
            {
                LogRejected("origin=" + SanitizeForLog(origin) + " path=" + SanitizeForLog(request.Url?.AbsolutePath));
                CloseWithStatus(response, HttpStatusCode.Forbidden);
                return;
            }

            if (!string.IsNullOrEmpty(origin))
            {
                // The allowed origin is echoed rather than "*", and Vary tells caches that the
                // answer depends on it.
                response.Headers["Access-Control-Allow-Origin"] = origin;
                response.Headers["Vary"] = "Origin";
            }

            // CORS preflight: only POST with a Content-Type header is allowed; the Origin check
            // above has already run for it.
            if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
                response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                CloseWithStatus(response, HttpStatusCode.NoContent);
                return;
            }

            if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                CloseWithStatus(response, HttpStatusCode.NotFound);
                return;
            }

            // Requiring application/json also makes any cross-origin fetch go through a CORS
            // preflight, because that content type is not on the simple-request list.
            if (!IsJsonContentType(request.ContentType))
            {
                LogRejected("content-type=" + SanitizeForLog(request.ContentType));
                CloseWithStatus(response, HttpStatusCode.UnsupportedMediaType);
                return;
            }

            // Объявленный Content-Length проверяем до чтения тела.
            if (request.ContentLength64 > MaxRequestBodyBytes)
            {
                // ContentLength64 is -1 when no length is declared; such bodies pass here and are
                // limited while reading.
                LogRejected($"too-large length={request.ContentLength64}");
                CloseWithStatus(response, HttpStatusCode.RequestEntityTooLarge);
                return;
            }

            // Ограничиваем число параллельных обработчиков; при перегрузке отвечаем 503.
            bool slotTaken;
            try
            {
                // Waits up to two seconds for a slot; bridge shutdown during the wait aborts the
                // connection instead of answering.
                slotTaken = await _requestSlots.WaitAsync(RequestSlotWaitMs, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                AbortQuietly(response);
                return;
            }

            // All slots busy for two seconds: the client gets 503 and no slot was taken, so the
            // finally block below is never reached for it.
            if (!slotTaken)
            {
                LogRejected("busy (503)");
                CloseWithStatus(response, HttpStatusCode.ServiceUnavailable);
                return;
            }

            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The deadline is linked to the bridge token, so it fires both on timeout and on
                // Dispose.
                deadline.CancelAfter(RequestDeadlineMs);
                // По тайм-ауту рвём соединение, не дожидаясь конца чтения тела.
                using var abortOnDeadline = deadline.Token.Register(() =>
                {
                    // The timeout is logged only when the bridge is not shutting down; in both
                    // cases the connection is aborted so a blocked body read ends.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LogRejected($"timeout {RequestDeadlineMs} ms");
                    }

                    AbortQuietly(response);
                });
                // Both the /api/ozon and the /api/bridge spellings of the state and cell paths
                // lead to the same handlers.
                var path = request.Url?.AbsolutePath ?? "/";
                if (string.Equals(path, "/api/ozon/state", StringComparison.Ordinal) ||
                    string.Equals(path, "/api/bridge/state", StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<OzonStatePayload>(body, JsonOptions);
                    // A state message without a session id cannot be tied to a tab and gets 400.
                    if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    HandleStatePayload(payload);
                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                if (string.Equals(path, "/api/ozon/cell", StringComparison.Ordinal) ||
                    string.Equals(path, "/api/bridge/cell", StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<OzonCellPayload>(body, JsonOptions);
                    if (payload is null ||
                        string.IsNullOrWhiteSpace(payload.SessionId) ||
                        string.IsNullOrWhiteSpace(payload.Value))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    // HandleCellPayload returns true only when the cell passed every check but the
                    // print pause skipped it; the JSON reply lets the extension show that.
                    if (HandleCellPayload(payload))
                    {
                        // Ячейка принята, но печать на паузе.
                        CloseWithJson(response, "{\"v\":1,\"printPaused\":true}");
                        return;
                    }

                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                if (string.Equals(path, AvitoStatePath, StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<OzonStatePayload>(body, JsonOptions);
                    if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    // Avito state uses the same payload shape, but its handler forces the
                    // marketplace to avito instead of reading it from the body.
                    HandleAvitoStatePayload(payload);
                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                if (string.Equals(path, AvitoCellPath, StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<AvitoCellPayload>(body, JsonOptions);
                    if (payload is null ||
                        string.IsNullOrWhiteSpace(payload.SessionId) ||
                        string.IsNullOrWhiteSpace(payload.Value))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    if (HandleAvitoCellPayload(payload))
                    {
                        CloseWithJson(response, "{\"v\":1,\"printPaused\":true}");
                        return;
                    }

                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                if (string.Equals(path, "/api/bridge/pause", StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<BridgePausePayload>(body, JsonOptions);
                    if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    // The handler returns a JSON text for a recognized action or code and null
                    // otherwise.
                    var pauseResponse = HandlePausePayload(payload);
                    if (pauseResponse is null)
                    {
                        // Действие не распознано.
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    CloseWithJson(response, pauseResponse);
                    return;
                }

                if (string.Equals(path, "/api/ozon/page", StringComparison.Ordinal))
                {
                    // Слепок страницы нужен только для диагностики.
                    if (!DiagLog.Enabled)
                    {
                        // Without diagnostics the body is never read and the extension still gets
                        // 204.
                        CloseWithStatus(response, HttpStatusCode.NoContent);
                        return;
                    }

                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<OzonPagePayload>(body, JsonOptions);
                    if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    LogPageFingerprint(payload);
                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                // With no ShelfTasks attached the request falls through the remaining path checks
                // and ends at the 404 below; the pack path behaves the same with PackPanel.
                if (string.Equals(path, "/api/ozon/tasks", StringComparison.Ordinal))
                {
                    var shelfTasks = ShelfTasks;
                    if (shelfTasks is not null)
                    {
                        var body = await ReadRequestBodyAsync(request, deadline.Token).ConfigureAwait(false);
                        CloseWithJson(response, shelfTasks.HandleRequest(body));
                        return;
                    }
                }

                if (string.Equals(path, "/api/ozon/pack", StringComparison.Ordinal))
                {
                    var packPanel = PackPanel;
                    if (packPanel is not null)
                    {
                        var body = await ReadRequestBodyAsync(request, deadline.Token).ConfigureAwait(false);
                        CloseWithJson(response, packPanel.HandleRequest(body));
                        return;
                    }
                }

                // Long poll: the deadline is extended to 15 seconds, the body is read and
                // discarded, and WaitCommandAsync waits up to 10 seconds. Null means no command
                // came in time and is answered with 204.
                if (string.Equals(path, "/api/ozon/commands", StringComparison.Ordinal))
                {
                    var commandSource = ShelfTasks;
                    if (commandSource is not null)
                    {
                        // Длинный опрос команд ждёт дольше обычного запроса.
                        deadline.CancelAfter(15000);
                        await ReadRequestBodyAsync(request, deadline.Token).ConfigureAwait(false);
                        var waited = await commandSource.WaitCommandAsync(10000, deadline.Token).ConfigureAwait(false);
                        if (waited is null)
                        {
                            CloseWithStatus(response, HttpStatusCode.NoContent);
                            return;
                        }

                        CloseWithJson(response, waited);
                        return;
                    }
                }

                // A hello must carry a version; the extension id is taken from the Origin header,
                // not from the body.
                if (string.Equals(path, "/api/bridge/hello", StringComparison.Ordinal))
                {
                    var body = await ReadRequestBodyAsync(request, deadline.Token)
                        .ConfigureAwait(false);
                    var payload = JsonSerializer.Deserialize<BridgeHelloPayload>(body, JsonOptions);
                    if (payload is null || string.IsNullOrWhiteSpace(payload.Version))
                    {
                        CloseWithStatus(response, HttpStatusCode.BadRequest);
                        return;
                    }

                    // The id from the Origin lets HandleHelloPayload tell which store the
                    // extension came from.
                    HandleHelloPayload(payload, OzonExtensionDistributionInfo.ExtensionIdFromOrigin(origin));
                    CloseWithStatus(response, HttpStatusCode.NoContent);
                    return;
                }

                // Any other path, or a tasks, pack or commands path with no service attached, ends
                // here with 404.
                CloseWithStatus(response, HttpStatusCode.NotFound);
            }
            catch (OperationCanceledException)
            {
                // Запрос мог оборваться по нашему тайм-ауту или по остановке моста.
                AbortQuietly(response);
            }
            catch (BridgeRequestTooLargeException)
            {
                // Raised by ReadRequestBodyAsync when a body without a declared length exceeds the
                // limit.
                LogRejected("too-large body");
                CloseWithStatus(response, HttpStatusCode.RequestEntityTooLarge);
            }
            catch (JsonException)
            {
                // Malformed JSON in any body is a client error and gets 400.
                CloseWithStatus(response, HttpStatusCode.BadRequest);
            }
            catch (Exception exception) when (exception is HttpListenerException || exception is IOException || exception is ObjectDisposedException)
            {
                AbortQuietly(response);
            }
            catch (Exception exception)
            {
                // Unexpected failures are recorded in _bridgeError and answered with 500. The
                // status text shows that message only while the bridge is unavailable, but
                // DescribeForPulse reports it always.
                _bridgeError = exception.Message;
                CloseWithStatus(response, HttpStatusCode.InternalServerError);
                PublishStatus(force: true);
            }
            finally
            {
                // Reached only after a slot was taken, since every earlier return sits before this
                // try block.
                _requestSlots.Release();
            }
        }

        /// <summary>
        /// Writes the body with an explicit length and closes; failures are swallowed because the
        /// client may already be gone.
        /// </summary>
        private static void CloseWithJson(HttpListenerResponse response, string json)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                response.StatusCode = (int)HttpStatusCode.OK;
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch
            {
                // Соединение могло закрыться раньше ответа.
            }
        }

        private static void CloseWithStatus(HttpListenerResponse response, HttpStatusCode status)
        {
            try
            {
                response.StatusCode = (int)status;
                response.Close();
            }
            catch
            {
                // Соединение могло закрыться раньше ответа.
            }
        }

        /// <summary>
        /// Abort drops the connection without a status code; used on timeout, on shutdown and on
        /// transport errors.
        /// </summary>
        private static void AbortQuietly(HttpListenerResponse response)
        {
            try
            {
                response.Abort();
            }
            catch
            {
                // Уже закрыто.
            }
        }

        // Отклонения пишутся не чаще раза в секунду; число подавленных записей добавляется к следующей.
        private static long s_lastRejectLogTicks;
        /// <summary>
        /// Shared by all instances, since the log file is shared; updated with Interlocked
        /// operations instead of a lock.
        /// </summary>
        private static int s_suppressedRejects;

        /// <summary>
        /// Writes at most one reject line per second. Example: rejects at 0, 200, 500 and 1100 ms
        /// log the first, count the next two, and log the fourth with the note that two were
        /// suppressed.
        /// </summary>
        private static void LogRejected(string reason)
        {
            var ticks = Environment.TickCount64;
            if (ticks - Interlocked.Read(ref s_lastRejectLogTicks) < 1000)
            {
                Interlocked.Increment(ref s_suppressedRejects);
                return;
            }

            Interlocked.Exchange(ref s_lastRejectLogTicks, ticks);
            var suppressed = Interlocked.Exchange(ref s_suppressedRejects, 0);
            DebugLog(suppressed > 0
                ? $"REJECT {reason} (подавлено с прошлой записи: {suppressed})"
                : "REJECT " + reason);
        }

        private static bool IsAllowedHost(string? host)
            => string.Equals(host, $"127.0.0.1:{BridgePort}", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(host, $"localhost:{BridgePort}", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Empty or missing Origin is allowed, which covers requests that send no Origin; otherwise
        /// the value must start with one of the two extension schemes.
        /// </summary>
        private static bool IsAllowedOrigin(string? origin)
        {
            if (string.IsNullOrEmpty(origin))
            {
                return true;
            }

            return origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ||
                   origin.StartsWith("extension://", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsJsonContentType(string? contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
            {
                return false;
            }

            // Parameters after ";" are ignored, so "application/json; charset=utf-8" is accepted
            // and "text/plain" is not.
            return string.Equals(contentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes request-derived text safe for one log line: CR and LF become spaces and the result
        /// is cut to 64 characters. Null and empty both give an empty string.
        /// </summary>
        private static string SanitizeForLog(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sanitized = value.Replace('\r', ' ').Replace('\n', ' ');
            return sanitized.Length > 64 ? sanitized[..64] : sanitized;
        }

        /// <summary>
        /// The buffer is the declared length plus one, or the limit plus one when no length is
        /// declared. Reading stops at EOF or a full buffer. Example: no declared length and a 70
        /// 000-byte body fill 65 537 bytes, which is over 65 536 and throws.
        /// </summary>
        private static async Task<string> ReadRequestBodyAsync(
            HttpListenerRequest request,
            CancellationToken cancellationToken)
        {
            // Буфер на байт больше лимита позволяет отличить «ровно в пределах лимита» от превышения.
            var declared = request.ContentLength64;
            var capacity = declared is >= 0 and <= MaxRequestBodyBytes ? (int)declared + 1 : MaxRequestBodyBytes + 1;
            var buffer = new byte[capacity];
            var total = 0;
            var stream = request.InputStream;
            while (total < buffer.Length)
            {
                var read = await stream
                    .ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            // With a declared length at or below the limit the total cannot exceed the limit, so
            // this throw only happens for bodies sent without a length.
            if (total > MaxRequestBodyBytes)
            {
                throw new BridgeRequestTooLargeException();
            }

            // BOM UTF-8 отрезаем.
            var offset = total >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
            return request.ContentEncoding.GetString(buffer, offset, total - offset);
        }

        /// <summary>
        /// Private marker so that ProcessRequestAsync can answer an oversize body with 413 rather
        /// than 500.
        /// </summary>
        private sealed class BridgeRequestTooLargeException : Exception
        {
        }

        /// <summary>
        /// Turns one state message into a fresh OzonSessionState. An avito marketplace is refused,
        /// a disabled marketplace removes the tab, and otherwise the tab is replaced, its route
        /// change logged, optional diagnostics written and the status republished if it changed.
        /// </summary>
        private void HandleStatePayload(OzonStatePayload payload)
        {
            var nowUtc = DateTime.UtcNow;
            if (IsUnsupportedMarketplace(payload.Marketplace))
            {
                // Logged once per tab id, and only while the off-state set is below its cap.
                if (_offStateLogged.Count < MaxOffStateLogged && _offStateLogged.TryAdd("u|" + payload.SessionId, 0))
                {
                    DebugLog("REJECT mp-unsupported state marketplace=" + SanitizeForLog(payload.Marketplace));
                }
                return;
            }

            var marketplace = NormalizeMarketplace(payload.Marketplace);
            // Выключенный маркетплейс: сессию не заводим.
            if (!IsMarketplaceAllowed(marketplace))
            {
                // A tab of a disabled marketplace is forgotten, so it cannot count as a sender or
                // appear in status.
                _sessions.TryRemove(payload.SessionId, out _);
                if (_offStateLogged.Count < MaxOffStateLogged && _offStateLogged.TryAdd(marketplace + "|" + payload.SessionId, 0))
                {
                    DebugLog("REJECT mp-off state marketplace=" + marketplace);
                }
                return;
            }

            // Every state message replaces the whole record and resets ReceivedAtUtc to now, which
            // is what keeps a tab fresh; a missing SentAtUtc falls back to the receive time.
            var state = new OzonSessionState(
                SessionId: payload.SessionId,
                Marketplace: marketplace,
                BrowserFamily: payload.BrowserFamily ?? string.Empty,
                BrowserName: payload.BrowserName ?? string.Empty,
                ScriptVersion: payload.ScriptVersion ?? string.Empty,
                PageUrl: payload.PageUrl ?? string.Empty,
                RoutePath: payload.RoutePath ?? string.Empty,
                IsReceiving: payload.IsReceiving,
                Section: NormalizeSection(payload.Section, payload.IsReceiving, marketplace),
                WindowState: payload.WindowState ?? string.Empty,
                WindowFocused: payload.WindowFocused,
                TabActive: payload.TabActive,
                SentAtUtc: payload.SentAtUtc ?? nowUtc,
                ReceivedAtUtc: nowUtc);

            // The previous record is read only to decide whether the route changed; two messages
            // racing for one tab simply leave the later write in place.
            _sessions.TryGetValue(payload.SessionId, out var previous);
            _sessions[payload.SessionId] = state;
            LogRouteChange(previous, state);
            // Scan reports and shapes cost log space, so they are written only while diagnostics
            // are enabled.
            if (DiagLog.Enabled && payload.ScanReports is { } scanReports)
            {
                LogScanReports(scanReports);
            }
            if (DiagLog.Enabled && payload.RecvShapes is { } recvShapes)
            {
                LogRecvShapes(recvShapes);
            }

            PublishStatus(force: false);
        }

        /// <summary>
        /// Диагностические отчёты сканирования от расширения: не больше 20 отчётов и 24 полей,
        /// пишутся только поля с короткими латинскими именами и сокращёнными значениями.
        /// </summary>
        private static void LogScanReports(JsonElement reports)
        {
            if (reports.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            const int ReportsPerSession = 20;
            var emitted = 0;
            foreach (var report in reports.EnumerateArray())
            {
                // The counter rises before the check, so exactly the first 20 reports are written.
                if (++emitted > ReportsPerSession)
                {
                    break;
                }

                if (report.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var builder = new StringBuilder("SCAN");
                var fields = 0;
                foreach (var field in report.EnumerateObject())
                {
                    if (++fields > 24)
                    {
                        break;
                    }
                    var key = field.Name;
                    // Keys longer than 16 characters or with other than ASCII letters and digits
                    // are skipped, while the field still counts towards the 24-field limit.
                    if (key.Length != 0 && key.Length <= 16 &&
                        key.All(ch => char.IsAsciiLetterOrDigit(ch)))
                    {
                        builder.Append(' ').Append(key).Append('=').Append(DescribeScanReportValue(field.Value));
                    }
                }

                DebugLog(builder.ToString());
            }
        }

        /// <summary>
        /// Диагностические формы области приёмки от расширения: не больше 20 форм и 12 полей.
        /// </summary>
        private static void LogRecvShapes(JsonElement shapes)
        {
            if (shapes.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            const int ShapesPerSession = 20;
            var emitted = 0;
            foreach (var shape in shapes.EnumerateArray())
            {
                if (++emitted > ShapesPerSession)
                {
                    break;
                }

                if (shape.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var builder = new StringBuilder("SHAPE");
                var fields = 0;
                foreach (var field in shape.EnumerateObject())
                {
                    if (++fields > 12)
                    {
                        break;
                    }
                    var key = field.Name;
                    // Same key filter as the scan reports, with a limit of 12 fields per shape.
                    if (key.Length != 0 && key.Length <= 16 && key.All(char.IsAsciiLetterOrDigit))
                    {
                        builder.Append(' ').Append(key).Append('=').Append(DescribeShapeValue(field.Value));
                    }
                }

                DebugLog(builder.ToString());
            }
        }

        /// <summary>
        /// Значение формы: строка без управляющих символов и двойных кавычек, группы из пяти и более
        /// цифр сворачиваются в «#», длина ограничена; строка с пробелами берётся в кавычки.
        /// Числа и логические значения — как есть, остальное — «-».
        /// </summary>
        private static string DescribeShapeValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    var text = new string((value.GetString() ?? string.Empty)
                        .Select(ch => char.IsControl(ch) ? ' ' : ch == '"' ? '\'' : ch).ToArray()).Trim();
                    // Example: the string "box 123456" becomes "box #", and since it contains a
                    // space it is written as "box #" in double quotes.
                    text = Regex.Replace(text, "\\d{5,}", "#");
                    if (text.Length > ShapeValueMaxLength)
                    {
                        text = text[..ShapeValueMaxLength];
                    }
                    if (text.Length == 0)
                    {
                        return "-";
                    }
                    // Double quotes were replaced by single quotes above, so the added quotes
                    // cannot be confused with quotes inside the value.
                    return text.Contains(' ') ? "\"" + text + "\"" : text;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetRawText();
                default:
                    return "-";
            }
        }

        /// <summary>
        /// Значение поля отчёта сканирования: строка сокращается, пробелы заменяются на «_»;
        /// массив строк — до пяти замаскированных маршрутов через запятую.
        /// </summary>
        private static string DescribeScanReportValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    // Example: "route changed\n" becomes "route_changed_", since the line break
                    // turns into a space and the spaces into underscores.
                    var text = SanitizeForLog(value.GetString()).Replace(' ', '_');
                    return text.Length == 0 ? "-" : text;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetRawText();
                case JsonValueKind.Array:
                    const int maxRequests = 5;
                    var requests = new List<string>(maxRequests);
                    foreach (var request in value.EnumerateArray())
                    {
                        if (requests.Count >= maxRequests)
                        {
                            break;
                        }
                        if (request.ValueKind == JsonValueKind.String)
                        {
                            // Commas and spaces become underscores so that the joined list can be
                            // split on commas again and stays one token.
                            requests.Add(SanitizeForLog(MaskRoute(request.GetString())).Replace(',', '_').Replace(' ', '_'));
                        }
                    }
                    return requests.Count == 0 ? "-" : string.Join(',', requests);
                default:
                    return "-";
            }
        }

        /// <summary>
        /// Receiving wins over any section name. Otherwise only the ozon marketplace can be
        /// "shelf-move": a yandex tab sending "shelf-move" becomes "other".
        /// </summary>
        private static string NormalizeSection(string? section, bool isReceiving, string marketplace)
        {
            if (isReceiving)
            {
                return SectionReceiving;
            }

            // Раздел полки есть только у Ozon.
            return string.Equals(section?.Trim(), SectionShelf, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(marketplace, MarketplaceOzon, StringComparison.Ordinal)
                ? SectionShelf
                : SectionOther;
        }

        /// <summary>
        /// Logs only when the route or section changed, or for a tab seen for the first time, so
        /// periodic state messages do not flood the log.
        /// </summary>
        private static void LogRouteChange(OzonSessionState? previous, OzonSessionState current)
        {
            if (previous is not null &&
                string.Equals(previous.RoutePath, current.RoutePath, StringComparison.Ordinal) &&
                string.Equals(previous.Section, current.Section, StringComparison.Ordinal))
            {
                return;
            }

            var maskedRoute = MaskRoute(current.RoutePath);
            DebugLog($"ROUTE mp={current.Marketplace} section={current.Section} route={maskedRoute} ext={current.ScriptVersion}");
            if (DiagLog.Enabled)
            {
                DiagLog.Event("BRIDGE.ROUTE", new DiagFields()
                    .Add("mp", current.Marketplace).Add("section", current.Section)
                    .Add("route", maskedRoute).Add("ext", current.ScriptVersion));
            }
        }

        private static void LogPageFingerprint(OzonPagePayload payload)
        {
            var fields = FormatPageFingerprint(payload);
            DebugLog("PAGE " + fields);
            DiagLog.Event("BRIDGE.PAGE", fields);
        }

        /// <summary>
        /// Each field gets a length-limited token, sanitized text or clamped count; counts are
        /// clamped to 0..100000 so odd numbers cannot flood the log.
        /// </summary>
        private static string FormatPageFingerprint(OzonPagePayload payload)
        {
            var detect = SanitizePageToken(payload.DetectPath, 12) + ":" + SanitizePageToken(payload.DetectReason, 32);
            return new DiagFields()
                .Add("route", MaskRoute(payload.RoutePath)).Add("frame", SanitizePageToken(payload.Frame, 8))
                .Add("vis", SanitizePageToken(payload.Visibility, 10)).Add("section", SanitizePageToken(payload.Section, 16))
                .Add("det", detect)
                .Add("title", payload.DetectTitle)
                .Add("move", SanitizePageText(payload.MoveTab))
                .Add("tab", SanitizePageToken(payload.TabState, 10) + "/" + SanitizePageText(payload.TabBy))
                .Add("hdr", SanitizePageText(payload.Header)).Add("box", SanitizePageToken(payload.Container, 10))
                .Add("tabs", JoinPageTexts(payload.Tabs)).Add("active", JoinPageTexts(payload.Active))
                .Add("heads", JoinPageTexts(payload.Headings)).Add("cols", JoinPageTexts(payload.Columns))
                .Add("btns", JoinPageTexts(payload.Buttons)).Add("nav", JoinPageTexts(payload.Nav))
                .Add("rows", Math.Clamp(payload.Rows, 0, 100000)).Add("st", JoinPageTexts(payload.Statuses))
                .Add("shelf", JoinPageTexts(payload.ShelfCells)).Add("shelfN", Math.Clamp(payload.ShelfTotal, 0, 100000))
                .Add("plain", JoinPageTexts(payload.PlainCells)).Add("plainN", Math.Clamp(payload.PlainTotal, 0, 100000))
                .Add("ext", SanitizePageToken(payload.ScriptVersion, 16)).ToString();
        }

        // Текст страницы для диагностики: без адресов почты, длинных чисел и похожих на имена строк.
        internal static string SanitizePageText(string? raw)
        {
            // An "@" anywhere drops the whole text, since such a string may hold an email address.
            var text = WbUiText.Normalize(raw);
            if (text.Length == 0 || text.Contains('@'))
            {
                return string.Empty;
            }

            if (text.Length > 48)
            {
                text = text[..48];
            }

            // Example: a text with seven digits in total, such as "A1B2C3D4E5F6G7", is dropped
            // whole; "Box 12345" has five and becomes "Box #" in the next step.
            if (text.Count(char.IsDigit) >= 7)
            {
                return string.Empty;
            }

            text = s_pageLongDigits.Replace(text, "#");
            // Texts that mention the marketplace by name are kept even if they look like a name,
            // so headers with its name survive.
            if (!(text.Contains("ozon", StringComparison.OrdinalIgnoreCase) ||
                  text.Contains("озон", StringComparison.OrdinalIgnoreCase)) &&
                WbUiText.IsNameLike(text))
            {
                return string.Empty;
            }

            // The pipe is the separator of JoinPageTexts, so it is replaced inside a single text.
            return text.Replace('|', '/');
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and _-:=./ and stops at maxLength kept characters.
        /// Example: "ab c!d" with limit 3 gives "abc", since the space and "!" are dropped and "d"
        /// is past the limit.
        /// </summary>
        private static string SanitizePageToken(string? raw, int maxLength)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(Math.Min(raw.Length, maxLength));
            foreach (var c in raw)
            {
                if (builder.Length >= maxLength)
                {
                    break;
                }

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') || c == '_' || c == '-' || c == ':' || c == '=' ||
                    c == '.' || c == '/')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sanitizes up to 24 items, skips the ones that come out empty and joins the rest with
        /// "|"; the item that would push the result past 400 characters ends the list.
        /// </summary>
        private static string JoinPageTexts(string[]? items)
        {
            if (items is null || items.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var item in items.Take(24))
            {
                var text = SanitizePageText(item);
                if (text.Length == 0)
                {
                    continue;
                }

                if (builder.Length + text.Length + 1 > 400)
                {
                    break;
                }

                if (builder.Length > 0)
                {
                    builder.Append('|');
                }

                builder.Append(text);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Маскирует маршрут для лога: строка запроса отрезается, сегменты с цифрами (кроме
        /// версий API) и длинные сегменты заменяются на ':id'.
        /// </summary>
        internal static string MaskRoute(string? routePath)
        {
            var path = (routePath ?? string.Empty).Trim();
            var queryIndex = path.IndexOfAny(['?', '#']);
            if (queryIndex >= 0)
            {
                path = path[..queryIndex];
            }

            if (path.Length == 0)
            {
                return "/";
            }

            var segments = path.Split('/');
            for (var i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                if (s_apiVersionSegment.IsMatch(segment))
                {
                    continue;
                }

                // A trailing version like "_v2" or "-v12" is ignored when looking for digits:
                // "batch_v2" stays, while "batch7_v2" becomes ":id". Segments over 24 characters
                // are masked regardless.
                var noVersionSuffix = Regex.Replace(segment, "(?:^|[-_])v\\d{1,2}$", string.Empty);
                if (segment.Length <= 24 && !noVersionSuffix.Any(char.IsDigit))
                {
                    continue;
                }

                segments[i] = ":id";
            }

            var masked = string.Join('/', segments);
            return masked.Length > 120 ? masked[..120] : masked;
        }

        /// <summary>
        /// Only for ozon tabs that are not already in the shelf section: the route must contain one
        /// of the shelf route hints. Example: version "1.1.5" or an unparsable version counts as
        /// outdated against 1.2.0.
        /// </summary>
        private static bool IsShelfPageWithOutdatedExtension(OzonSessionState session)
        {
            if (session.IsShelf ||
                !string.Equals(session.Marketplace, MarketplaceOzon, StringComparison.Ordinal))
            {
                return false;
            }

            var route = session.RoutePath ?? string.Empty;
            if (route.Length == 0 ||
                !Constants.OzonShelf.RouteHints.Any(
                    hint => route.Contains(hint, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Страница полки открыта, но версия расширения не умеет её разбирать.
            return !Version.TryParse(session.ScriptVersion?.Trim(), out var version) ||
                   !Version.TryParse("1.2.0", out var minimum) ||
                   version < minimum;
        }

        /// <summary>
        /// Handles a receiving or shelf cell from Ozon or Yandex tabs. It returns true only when
        /// the cell passed every check and was skipped because printing is paused; every other
        /// outcome, printed or rejected, returns false.
        /// </summary>
        private bool HandleCellPayload(OzonCellPayload payload)
        {
            if (IsUnsupportedMarketplace(payload.Marketplace))
            {
                DebugLog("REJECT mp-unsupported marketplace=" + SanitizeForLog(payload.Marketplace) +
                         " source=" + SanitizeForLog(payload.Source));
                return false;
            }

            var marketplace = NormalizeMarketplace(payload.Marketplace);
            // Only events that carry sentAtUtc can be stale. Example: one sent 12 seconds ago is
            // over the 10-second limit and is dropped with a rate-limited log line.
            if (payload.SentAtUtc is { } sentAt &&
                DateTime.UtcNow - sentAt.ToUniversalTime() > StaleCellAge)
            {
                var ageSeconds = (DateTime.UtcNow - sentAt.ToUniversalTime()).TotalSeconds;
                LogRejected($"stale cell={SanitizeForLog(payload.Value)} age={ageSeconds.ToString("F1", CultureInfo.InvariantCulture)}s");
                return false;
            }

            // Маркетплейс выключен в настройках: событие отбрасываем и сообщаем об этом.
            if (!IsMarketplaceAllowed(marketplace))
            {
                // The shelf flag is computed only for the log and diagnostic source name; the
                // event is dropped either way.
                var shelfEvent = IsShelfEventPayload(payload);
                DebugLog($"REJECT mp-off marketplace={marketplace} source={SanitizeForLog(payload.Source)} via={SanitizeForLog(payload.Via)} value={SanitizeForLog(payload.Value)} scanId={SanitizeForLog(payload.ScanId)} shelf={shelfEvent}{(shelfEvent ? " kind=" + ReadShelfCellKind(payload.CellKind) : string.Empty)}");
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("BRIDGE.CELL", new DiagFields()
                        .Add("src", marketplace + "-" + (shelfEvent ? ShelfPrintSourceSuffix(ReadShelfCellKind(payload.CellKind)) : AcceptTimeScan))
                        .Add("cell", DiagLog.Truncate(payload.Value, 40))
                        .Add("print", false).Add("reason", "mp-off")
                        .Add("mp", marketplace));
                }
                // Raised for every dropped event of a disabled marketplace, on the request thread,
                // so listeners can tell the user the marketplace is off.
                MarketplaceOff?.Invoke(this, marketplace);
                return false;
            }

            // Полка Ozon обрабатывается отдельным путём.
            if (IsShelfEventPayload(payload))
            {
                return HandleShelfCellPayload(payload, marketplace);
            }

            // Отправитель должен быть страницей приёмки; для Ozon допускается свежая сессия,
            // чей адрес страницы указывает на приёмку.
            if (!IsSenderReceiving(payload.SessionId))
            {
                // The sender's state is described for the log; the event may still be accepted
                // when the ozon tab is fresh and the URL in the event points at the receiving
                // route.
                var senderState = DescribeSenderState(payload.SessionId, out var senderAgeMs, out var senderFresh, out var senderMp);
                if (senderFresh && string.Equals(marketplace, MarketplaceOzon, StringComparison.Ordinal) &&
                    string.Equals(senderMp, MarketplaceOzon, StringComparison.Ordinal) &&
                    IsReceivingPageUrl(payload.PageUrl))
                {
                    DebugLog($"ACCEPT route-from-cell source={payload.Source} via={SanitizeForLog(payload.Via)} state_route={senderState} state_age_ms={senderAgeMs}");
                }
                else
                {
                    DebugLog("REJECT sender-not-receiving source=" + payload.Source +
                             " value=" + payload.Value +
                             " via=" + SanitizeForLog(payload.Via) +
                             " state_route=" + (senderState ?? "none") +
                             " state_age_ms=" + (senderAgeMs?.ToString(CultureInfo.InvariantCulture) ?? "-") +
                             " page=" + (IsReceivingPageUrl(payload.PageUrl) ? SectionReceiving : SectionOther));
                    return false;
                }
            }

            // Shelf-format cells arriving through the receiving path are refused; they print only
            // through HandleShelfCellPayload.
            var cellNumber = CellNumber.Parse(payload.Value);
            // Ячейки полки вне раздела полки не печатаем.
            if (cellNumber.IsOzonShelf || cellNumber.IsOzonShelfClient)
            {
                DebugLog("REJECT shelf-cell-outside-shelf source=" + payload.Source + " value=" + payload.Value);
                return false;
            }
            // The cell must reduce to one to four digits with an optional dash and one to three
            // digits; see TryNormalizeCell.
            if (!TryNormalizeCell(payload.Value, out var normalizedCell))
            {
                DebugLog("REJECT normalize-failed source=" + payload.Source + " value=" + payload.Value);
                return false;
            }

            var normalizedSource = (payload.Source ?? string.Empty).Trim();
            var normalizedArticleId = (payload.ArticleId ?? string.Empty).Trim();
            var normalizedBarcode = (payload.Barcode ?? string.Empty).Trim();
            // A shipment code is read only for ozon events; other marketplaces pass null to
            // printing.
            var shipmentBarcode = string.Equals(marketplace, MarketplaceOzon, StringComparison.OrdinalIgnoreCase)
                ? Constants.OzonQr.ShipmentQrPayload(payload.ShipmentBarcode)
                : null;
            var normalizedScanId = (payload.ScanId ?? string.Empty).Trim();
            var via = (payload.Via ?? string.Empty).Trim();
            var hasScanId = normalizedScanId.Length > 0;
            // Three per-scan kinds: an api-scan has source "api"; an api-put has any other source;
            // a confirmed rescan also needs the rescan flag and confirm "api". Events matching
            // none of these but carrying a scanId are treated as DOM per-scan events.
            var isOzonApi = hasScanId &&
                string.Equals(normalizedSource, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(via, ReceivingViaApiScan, StringComparison.OrdinalIgnoreCase);
            var isApiPutDefect = hasScanId &&
                !string.Equals(normalizedSource, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(via, ReceivingViaApiPut, StringComparison.OrdinalIgnoreCase);
            // Подтверждённое повторное сканирование Ozon: via=rescan-api и confirm=api.
            var confirm = (payload.Confirm ?? string.Empty).Trim();
            var ozonRescan = hasScanId &&
                payload.Rescan &&
                !string.Equals(normalizedSource, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(via, ReceivingViaRescanApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(confirm, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase);
            var normalizedKind = SanitizeForLog((payload.Kind ?? string.Empty).Trim());
            // Example: no scanId, source "dom", cell "12-3" and barcode "X" give "dom|12-3|X";
            // scanId "s1" with via api-put gives "scan|api-put|s1|12-3" whatever the source was.
            var eventKey = !hasScanId
                ? BuildEventKey(normalizedSource, normalizedCell, normalizedArticleId, normalizedBarcode)
                : $"scan|{(isOzonApi ? ReceivingViaApiScan : isApiPutDefect ? ReceivingViaApiPut : normalizedSource)}|{normalizedScanId}|{normalizedCell}";
            // Per-scan keys hold for 60 seconds, since the same scanId should never print twice;
            // keys without a scanId hold for only 700 ms.
            var duplicateWindow = hasScanId ? PerScanDuplicateWindow : DuplicateEventWindow;
            var v = string.IsNullOrWhiteSpace(payload.Ret) ? string.Empty : " ret=" + SanitizeForLog(payload.Ret.Trim()).Replace(' ', '_');
            var nowUtc = DateTime.UtcNow;
            // Штамп первой выдачи разбираем везде, кроме api-put Ozon.
            DateTime? firstAcceptedUtc = null;
            // Ozon api-put events skip the first-acceptance stamp and log "put"; all others parse
            // it, and a stamp marked with the "receive" source is discarded.
            var firstAccepted = !isApiPutDefect || !string.Equals(marketplace, MarketplaceOzon, StringComparison.Ordinal)
                ? ReadExtFirstAccepted(payload, nowUtc, out firstAcceptedUtc)
                : "put";
            v += $" first={firstAccepted}";
            v += $" src={LogToken(payload.FirstAcceptedSrc)}";
            v += $" hist={LogToken(payload.Hist)}";
            v += $" hist_ms={DescribeHistMs(payload.HistMs)}";

            DebugLog($"RECV source={normalizedSource} via={SanitizeForLog(via)} kind={normalizedKind} link={SanitizeForLog(payload.Link)} confirm={SanitizeForLog(confirm)} marketplace={marketplace} rescan={payload.Rescan} scanId={normalizedScanId} cell={normalizedCell} articleId={DiagLog.Mask(normalizedArticleId)} barcode={DiagLog.Mask(normalizedBarcode)} ship={DiagLog.Mask(shipmentBarcode)} isMonitoring={_isMonitoring}{v}");
            DiagCounters.BridgeCell();
            // Recorded before the duplicate and monitoring checks, so diagnostics show that the
            // extension is sending even when nothing prints.
            Interlocked.Exchange(ref _lastCellTicks, Environment.TickCount64);

            // Время принятия: штамп первой выдачи расширения, а без него — момент получения события.
            var acceptedAt = nowUtc.ToLocalTime();
            var extAtText = firstAcceptedUtc is null ? null : LogToken(payload.FirstAcceptedSrc);

            lock (_stateLock)
            {
                // The key is stored even while monitoring is off, so an event seen before
                // StartMonitoring still counts as a duplicate right after it.
                if (_lastEventBySession.TryGetValue(payload.SessionId, out var previous) &&
                    string.Equals(previous.EventKey, eventKey, StringComparison.Ordinal) &&
                    nowUtc - previous.ReceivedAtUtc <= duplicateWindow)
                {
                    DebugLog($"REJECT duplicate-within-{duplicateWindow.TotalMilliseconds}ms source={normalizedSource} cell={normalizedCell} scanId={normalizedScanId}");
                    return false;
                }

                _lastEventBySession[payload.SessionId] = new OzonRecentEventState(eventKey, nowUtc);
            }

            // Мониторинг выключен: событие учтено, печати нет.
            if (!_isMonitoring)
            {
                PublishStatus(force: false);
                return false;
            }

            // API-событие без идентификатора скана только отменяет ожидающую API-печать.
            if (string.Equals(normalizedSource, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase) && !isOzonApi)
            {
                // Only api events with no scanId or another via reach here: they cancel the tab's
                // delayed API print and never print themselves.
                DebugLog($"API event - cancelling pending api, no print. cell={normalizedCell}");
                CancelPendingApiEvent(payload.SessionId);
                PublishStatus(force: false);
                return false;
            }

            // Any other accepted event also replaces a pending delayed API print of the same tab.
            CancelPendingApiEvent(payload.SessionId);

            // Пауза печати проверяется на момент сканирования.
            var printingPaused = PrintPause.IsPausedAt(ResolveScanTicks(payload.ScanAtUtc, payload.SentAtUtc, nowUtc));

            if (hasScanId)
            {
                // Per-scan memory is keyed by tab and scanId, so the same scanId from another tab
                // is a different scan here.
                var receivingScanKey = payload.SessionId + "|" + normalizedScanId;
                // Print source suffix for logs and printing: api-scan, api-put, rescan-api, or
                // "scan" for DOM per-scan events.
                var printVia = isOzonApi ? ReceivingViaApiScan : isApiPutDefect ? ReceivingViaApiPut : ozonRescan ? ReceivingViaRescanApi : AcceptTimeScan;
                lock (_stateLock)
                {
                    // Old printed scans are dropped first so that neither the rescan check nor the
                    // lookups below see entries past the 60-second window.
                    PruneReceivingScansLocked(nowUtc);

                    // Повторное сканирование Ozon печатается только при подтверждении и без недавней печати того же товара.
                    if (payload.Rescan && string.Equals(marketplace, MarketplaceOzon, StringComparison.Ordinal))
                    {
                        // Any ozon rescan that is not the confirmed api form is refused.
                        if (!ozonRescan)
                        {
                            DebugLog($"REJECT ozon-rescan cell={normalizedCell} scanId={normalizedScanId} via={SanitizeForLog(via)} confirm={SanitizeForLog(confirm)}");
                            return false;
                        }

                        // Example: article A printed to cell 12 five seconds ago; a confirmed
                        // rescan of article A, even to another cell, is refused. Without article
                        // ids the match is by cell instead.
                        var legacyPrinted = FindRecentReceivingLabelLocked(normalizedArticleId, normalizedCell, nowUtc);
                        if (legacyPrinted is not null)
                        {
                            DebugLog($"REJECT ozon-rescan-repeat cell={normalizedCell} prev={legacyPrinted.Cell} by={legacyPrinted.Via} ago_ms={(long)(nowUtc - legacyPrinted.AtUtc).TotalMilliseconds} articleId={DiagLog.Mask(normalizedArticleId)} scanId={normalizedScanId}");
                            return false;
                        }
                    }

                    // A scan already printed in this tab: a second api-scan is always refused; an
                    // api-put to the same cell is refused; an api-put to a different cell may
                    // print again.
                    if (_printedReceivingScans.TryGetValue(receivingScanKey, out var printed))
                    {
                        if (isOzonApi)
                        {
                            DebugLog("REJECT api-scan-already-printed cell=" + normalizedCell + " scanId=" + normalizedScanId);
                            return false;
                        }

                        // Возврат api-put на ту же ячейку уже напечатан.
                        if (isApiPutDefect && string.Equals(printed.Cell, normalizedCell, StringComparison.Ordinal))
                        {
                            DebugLog($"REJECT api-put-already-printed cell={normalizedCell} scanId={normalizedScanId} by={printed.Via}");
                            return false;
                        }

                        // DOM-событие после печати через api-put или rescan-api того же скана не печатаем.
                        if (!isApiPutDefect)
                        {
                            if (string.Equals(printed.Via, ReceivingViaApiPut, StringComparison.Ordinal) ||
                                string.Equals(printed.Via, ReceivingViaRescanApi, StringComparison.Ordinal))
                            {
                                DebugLog($"REJECT dom-after-api-put cell={normalizedCell} printed={printed.Cell} scanId={normalizedScanId} via={SanitizeForLog(via)}");
                                return false;
                            }
                        }
                    }

                    // Тот же артикул на ту же ячейку из другой вкладки в коротком окне — дубль.
                    if (isApiPutDefect && normalizedArticleId.Length > 0)
                    {
                        // Another tab printing the same article to the same cell within
                        // ApiPutCrossSessionWindow counts as a duplicate, while a repeat from the
                        // same tab is left to the per-scan checks.
                        var main = normalizedArticleId + "|" + normalizedCell;
                        foreach (var expired in _recentApiPutArticles
                                     .Where(pair => nowUtc - pair.Value.PrintedAt > ApiPutCrossSessionWindow)
                                     .Select(static pair => pair.Key).ToList())
                        {
                            _recentApiPutArticles.Remove(expired);
                        }

                        if (_recentApiPutArticles.TryGetValue(main, out var recent) &&
                            !string.Equals(recent.SessionId, payload.SessionId, StringComparison.Ordinal))
                        {
                            DebugLog($"REJECT api-put-other-tab cell={normalizedCell} articleId={DiagLog.Mask(normalizedArticleId)} scanId={normalizedScanId}");
                            return false;
                        }

                        // Paused events are not recorded, so after the pause ends the same article
                        // can print again.
                        if (!printingPaused)
                        {
                            _recentApiPutArticles[main] = (payload.SessionId, nowUtc);
                        }
                    }

                    // Recording happens only when a print will follow; the via stored here is what
                    // later DOM events of the same scan are compared against.
                    if (!printingPaused)
                    {
                        var printedVia = isApiPutDefect
                            ? ReceivingViaApiPut
                            : isOzonApi
                                ? ReceivingViaApiScan
                                : ozonRescan ? ReceivingViaRescanApi : "dom";
                        _printedReceivingScans[receivingScanKey] = new PrintedReceivingScan(
                            nowUtc,
                            normalizedCell,
                            printedVia,
                            normalizedArticleId);
                        // Every pending DOM batch of every tab is cancelled, since a per-scan
                        // print supersedes the slower DOM path.
                        CancelPendingDomPrintsLocked();
                        // Starts LegacyAfterPerScanWindow for events without a scanId.
                        _lastPerScanPrintTicks = Environment.TickCount64;
                    }
                }

                if (printingPaused)
                {
                    SkipForPrintPause(
                        normalizedCell,
                        payload.SessionId,
                        marketplace,
                        printVia,
                        "scanId=" + normalizedScanId);
                    // True tells the extension the cell was accepted but printing is paused.
                    return true;
                }

                DebugLog(isOzonApi
                    ? $"API-SCAN event - print now ({normalizedCell}, scanId={normalizedScanId}, rescan={payload.Rescan})"
                    : isApiPutDefect
                        ? $"API-PUT event - print now ({normalizedCell}, kind={normalizedKind}, scanId={normalizedScanId}, rescan={payload.Rescan})"
                        : ozonRescan
                            ? $"RESCAN-API event - print now ({normalizedCell}, kind={normalizedKind}, scanId={normalizedScanId}, articleId={DiagLog.Mask(normalizedArticleId)})"
                            : $"DOM event - print now ({normalizedCell}, scanId={normalizedScanId}, rescan={payload.Rescan})");
                // The extension's first-acceptance time, converted to local time, becomes the
                // print time when present; otherwise the receive time is used. The accept labels
                // go only to the log.
                PublishDetectedCell(normalizedCell, payload.SessionId, normalizedBarcode, printVia, shipmentBarcode,
                    firstAcceptedUtc is { } extUtc ? extUtc.ToLocalTime() : acceptedAt,
                    firstAcceptedUtc is null ? AcceptTimeScan : AcceptTimeExt,
                    extAtText);
                return false;
            }

            lock (_stateLock)
            {
                // Example: per-scan print at tick 10 000, DOM event without scanId at 11 500; 1
                // 500 ms is under 2 000, so the event is dropped.
                if (_lastPerScanPrintTicks != 0 &&
                    Environment.TickCount64 - _lastPerScanPrintTicks < LegacyAfterPerScanWindow.TotalMilliseconds)
                {
                    DebugLog("REJECT legacy event right after per-scan print cell=" + normalizedCell);
                    return false;
                }
            }

            DebugLog($"DOM event - QueueDomCell({normalizedCell}, rescan={payload.Rescan})");
            // The rescan flag travels as force, which makes the batch print its last cell even if
            // it equals the cell printed last.
            QueueDomCell(payload.SessionId, normalizedCell, marketplace, payload.Rescan, normalizedBarcode, shipmentBarcode,
                extFirstAt: firstAcceptedUtc?.ToLocalTime(),
                extSrc: extAtText);
            return false;
        }

        /// <summary>
        /// Scans printed within OzonRescanRepeatWindow are checked and the newest match wins. A
        /// match needs the same article when one is given, or the same cell when either side has no
        /// article id.
        /// </summary>
        private PrintedReceivingScan? FindRecentReceivingLabelLocked(string? articleId, string normalizedCell, DateTime nowUtc)
        {
            PrintedReceivingScan? newest = null;
            foreach (var printed in _printedReceivingScans.Values)
            {
                if (nowUtc - printed.AtUtc > OzonRescanRepeatWindow)
                {
                    continue;
                }

                if (newest is not null && printed.AtUtc <= newest.AtUtc)
                {
                    continue;
                }

                var sameArticle = !string.IsNullOrEmpty(articleId) &&
                                    string.Equals(printed.ArticleId, articleId, StringComparison.OrdinalIgnoreCase);
                var sameCell = (string.IsNullOrEmpty(articleId) || string.IsNullOrEmpty(printed.ArticleId)) &&
                                string.Equals(printed.Cell, normalizedCell, StringComparison.Ordinal);
                if (sameArticle || sameCell)
                {
                    newest = printed;
                }
            }

            return newest;
        }

        /// <summary>
        /// Removes printed scans older than PerScanDuplicateWindow; keys are copied into a list
        /// first because a Dictionary cannot be changed while enumerated.
        /// </summary>
        private void PruneReceivingScansLocked(DateTime nowUtc)
        {
            if (_printedReceivingScans.Count == 0)
            {
                return;
            }

            foreach (var expired in _printedReceivingScans
                         .Where(pair => nowUtc - pair.Value.AtUtc > PerScanDuplicateWindow)
                         .Select(static pair => pair.Key)
                         .ToList())
            {
                _printedReceivingScans.Remove(expired);
            }
        }

        /// <summary>Событие полки: источник или раздел «shelf-move».</summary>
        private static bool IsShelfEventPayload(OzonCellPayload payload)
            => string.Equals(payload.Source?.Trim(), SectionShelf, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(payload.Section?.Trim(), SectionShelf, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shelf events must come from a fresh shelf tab, have kind "shelf" or "client", parse to a
        /// matching shelf cell and carry a scanId. They then pass duplicate, monitoring, api-log,
        /// packing-rescan and pause checks before printing with source "shelf" or "shelf-client".
        /// </summary>
        private bool HandleShelfCellPayload(OzonCellPayload payload, string marketplace)
        {
            var cellKind = ReadShelfCellKind(payload.CellKind);
            var isClientSlot = string.Equals(cellKind, "client", StringComparison.Ordinal);
            var shelfPrintSource = ShelfPrintSourceSuffix(cellKind);
            var printSource = MarketplaceOzon + "-" + shelfPrintSource;
            var scanId = (payload.ScanId ?? string.Empty).Trim();
            var barcode = (payload.Barcode ?? string.Empty).Trim();
            // Via defaults to "dom" and is lower-cased so that the "api" comparisons below do not
            // depend on case.
            var via = string.IsNullOrWhiteSpace(payload.Via) ? "dom" : payload.Via.Trim().ToLowerInvariant();
            var confirm = (payload.Confirm ?? string.Empty).Trim();
            // Отправитель должен быть свежей сессией полки.
            if (!IsSenderShelf(payload.SessionId))
            {
                RejectShelf(printSource, payload.Value, "sender-not-shelf",
                    $"marketplace={marketplace} scanId={scanId} kind={cellKind}");
                return false;
            }

            // A kind outside "shelf" and "client", read as "?", is refused.
            if (!isClientSlot && !string.Equals(cellKind, "shelf", StringComparison.Ordinal))
            {
                RejectShelf(printSource, payload.Value, "shelf-kind-unknown", $"scanId={scanId}");
                return false;
            }

            CellNumber shelfNumber;
            if (isClientSlot)
            {
                if (!CellNumber.TryParseOzonShelfClientValue(payload.Value, out shelfNumber))
                {
                    RejectShelf(printSource, payload.Value, "shelf-client-format", $"scanId={scanId}");
                    return false;
                }
            }
            else
            {
                shelfNumber = CellNumber.Parse(payload.Value);
                if (!shelfNumber.IsOzonShelf)
                {
                    RejectShelf(printSource, payload.Value, "non-shelf-cell-in-shelf", $"scanId={scanId}");
                    return false;
                }
            }

            // Printing and duplicate keys use the parsed full cell text, not the raw value from
            // the page.
            var normalizedCell = shelfNumber.Full;
            // Without a scanId a shelf event cannot be deduplicated reliably, so it is refused.
            if (scanId.Length == 0)
            {
                RejectShelf(printSource, normalizedCell, "shelf-no-scanid", null);
                return false;
            }

            var normalizedSource = SanitizeForLog(payload.Signal?.Trim());
            var apiPaths = DescribeApiPaths(payload.ApiPaths);
            var shipmentQr = Constants.OzonQr.ShipmentQrPayload(payload.ShipmentBarcode);
            // Logged as "ok" when a valid shipment code was parsed, "none" when the field was
            // empty, and "bad" otherwise.
            var shipmentStatus = shipmentQr is not null
                ? "ok"
                : string.IsNullOrWhiteSpace(payload.ShipmentBarcode) ? "none" : "bad";
            var shipmentDetail = shipmentQr is not null
                ? DiagLog.Mask(shipmentQr)
                : shipmentStatus == "bad" ? "bad" : string.Empty;
            var nowUtc = DateTime.UtcNow;
            var shelfArticleId = ReadShelfArticleId(payload.ArticleId);
            DebugLog($"RECV SHELF kind={cellKind} via={via} confirm={SanitizeForLog(confirm)} signal={normalizedSource} rescan={payload.Rescan} scanId={scanId} cell={normalizedCell} barcode={DiagLog.Mask(barcode)} ship={shipmentDetail} qr={(shipmentQr is not null ? "yes" : "no")} shipMatch={LogToken(payload.ShipMatch)} articleId={DiagLog.Mask(shelfArticleId)} api={apiPaths} isMonitoring={_isMonitoring}");
            if (DiagLog.Enabled)
            {
                DiagLog.Event("BRIDGE.SHELF", new DiagFields()
                    .Add("cell", normalizedCell).Add("kind", cellKind)
                    .Add("via", via).Add("confirm", SanitizeForLog(confirm))
                    .Add("signal", normalizedSource).Add("rescan", payload.Rescan)
                    .Add("api", apiPaths).Add("ship", shipmentStatus)
                    .Add("art", shelfArticleId.Length > 0));
            }
            DiagCounters.BridgeCell();
            Interlocked.Exchange(ref _lastCellTicks, Environment.TickCount64);

            // The key uses the fixed section name, so shelf keys never collide with receiving keys
            // in the shared per-tab table.
            var eventKey = $"scan|{"shelf-move"}|{scanId}|{normalizedCell}";
            // Повторное сканирование при упаковке не печатается.
            var skipPrint = payload.Rescan && HasPackingApiPath(payload.ApiPaths);

            lock (_stateLock)
            {
                // Same 60-second rule as receiving per-scan events, against the tab's last stored
                // key.
                if (_lastEventBySession.TryGetValue(payload.SessionId, out var previous) &&
                    string.Equals(previous.EventKey, eventKey, StringComparison.Ordinal) &&
                    nowUtc - previous.ReceivedAtUtc <= PerScanDuplicateWindow)
                {
                    RejectShelf(printSource, normalizedCell, "duplicate", $"scanId={scanId}");
                    return false;
                }

                // Api-only and packing-rescan events are not stored, so they cannot make the
                // matching DOM event look like a duplicate.
                if (!string.Equals(via, ReceivingConfirmApi, StringComparison.Ordinal) && !skipPrint)
                {
                    _lastEventBySession[payload.SessionId] = new OzonRecentEventState(eventKey, nowUtc);
                }
            }

            // Мониторинг выключен: событие учтено, печати нет.
            if (!_isMonitoring)
            {
                PublishStatus(force: false);
                return false;
            }

            if (string.Equals(via, ReceivingConfirmApi, StringComparison.Ordinal))
            {
                // Shelf events reported through the api via are only logged and never printed.
                RejectShelf(printSource, normalizedCell, "api-log-only", $"scanId={scanId}");
                return false;
            }

            if (skipPrint)
            {
                // The signal and confirm values are passed on so that diagnostics show why a
                // packing rescan was skipped.
                RejectShelf(printSource, normalizedCell, "shelf-rescan-packing",
                    $"scanId={scanId} signal={normalizedSource} confirm={SanitizeForLog(confirm)}",
                    normalizedSource, SanitizeForLog(confirm));
                return false;
            }

            if (PrintPause.IsPausedAt(ResolveScanTicks(payload.ScanAtUtc, payload.SentAtUtc, nowUtc)))
            {
                SkipForPrintPause(
                    normalizedCell,
                    payload.SessionId,
                    marketplace,
                    shelfPrintSource,
                    detail: "scanId=" + scanId);
                return true;
            }

            DebugLog($"SHELF event - print now ({normalizedCell}, kind={cellKind}, scanId={scanId}, rescan={payload.Rescan})");
            // No acceptance time is given, so PublishDetectedCell prints with the current local
            // time.
            PublishDetectedCell(normalizedCell, payload.SessionId, barcode, shelfPrintSource,
                shipmentQr, acceptedAt: null, AcceptTimeScan, null);
            return false;
        }

        /// <summary>Вид ячейки полки: без поля — «shelf», «client» — клиентская, прочее — «?».</summary>
        private static string ReadShelfCellKind(JsonElement? value)
        {
            // A missing or null field means an ordinary shelf cell.
            if (value is not { } element || element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
            {
                return "shelf";
            }

            // Longer than 16 characters or not a string reads as null and becomes "?".
            var text = ReadPayloadString(element, 16);
            if (text is null)
            {
                return "?";
            }

            return text.Length == 0 || string.Equals(text, "shelf", StringComparison.Ordinal) ? "shelf" :
                string.Equals(text, "client", StringComparison.Ordinal) ? "client" : "?";
        }

        private static string ShelfPrintSourceSuffix(string cellKind)
            => string.Equals(cellKind, "client", StringComparison.Ordinal) ? "shelf-client" : "shelf";

        /// <summary>
        /// Same as HandleStatePayload, except the marketplace is always avito and there is no
        /// unsupported-marketplace check; the section can be receiving or other but never shelf.
        /// </summary>
        private void HandleAvitoStatePayload(OzonStatePayload payload)
        {
            var nowUtc = DateTime.UtcNow;
            if (!IsMarketplaceAllowed(MarketplaceAvito))
            {
                _sessions.TryRemove(payload.SessionId, out _);
                if (_offStateLogged.Count < MaxOffStateLogged && _offStateLogged.TryAdd(MarketplaceAvito + "|" + payload.SessionId, 0))
                {
                    DebugLog("REJECT mp-off state marketplace=" + MarketplaceAvito);
                }
                return;
            }

            var state = new OzonSessionState(
                SessionId: payload.SessionId,
                Marketplace: MarketplaceAvito,
                BrowserFamily: payload.BrowserFamily ?? string.Empty,
                BrowserName: payload.BrowserName ?? string.Empty,
                ScriptVersion: payload.ScriptVersion ?? string.Empty,
                PageUrl: payload.PageUrl ?? string.Empty,
                RoutePath: payload.RoutePath ?? string.Empty,
                IsReceiving: payload.IsReceiving,
                Section: NormalizeSection(payload.Section, payload.IsReceiving, MarketplaceAvito),
                WindowState: payload.WindowState ?? string.Empty,
                WindowFocused: payload.WindowFocused,
                TabActive: payload.TabActive,
                SentAtUtc: payload.SentAtUtc ?? nowUtc,
                ReceivedAtUtc: nowUtc);

            _sessions.TryGetValue(payload.SessionId, out var previous);
            _sessions[payload.SessionId] = state;
            LogRouteChange(previous, state);
            PublishStatus(force: false);
        }

        /// <summary>
        /// Avito cells need a fresh avito sender tab, a via of "accept" or "place", a cell of one
        /// to four digits and a parcel id. Duplicates are checked per scanId and repeats per parcel
        /// and cell before printing with the parcel as barcode.
        /// </summary>
        private bool HandleAvitoCellPayload(AvitoCellPayload payload)
        {
            var nowUtc = DateTime.UtcNow;
            var via = (payload.Via ?? string.Empty).Trim().ToLowerInvariant();
            // The scanId is reduced to token characters, so odd input cannot break the log line or
            // the event key.
            var normalizedScanId = SanitizePageToken(payload.ScanId, 64);
            var parcel = (payload.Parcel ?? string.Empty).Trim();
            // A parcel over 40 characters or containing control characters is cleared, and the
            // event is then refused further down as having no parcel.
            if (parcel.Length > 40 || parcel.Any(char.IsControl))
            {
                parcel = string.Empty;
            }

            if (payload.SentAtUtc is { } sentAt &&
                nowUtc - sentAt.ToUniversalTime() > StaleCellAge)
            {
                var ageSeconds = (nowUtc - sentAt.ToUniversalTime()).TotalSeconds;
                LogRejected($"stale avito cell={SanitizeForLog(payload.Value)} age={ageSeconds.ToString("F1", CultureInfo.InvariantCulture)}s");
                return false;
            }

            if (!IsMarketplaceAllowed(MarketplaceAvito))
            {
                DebugLog($"REJECT mp-off marketplace={MarketplaceAvito} source=avito via={SanitizeForLog(via)} value={SanitizeForLog(payload.Value)} scanId={normalizedScanId}");
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("BRIDGE.CELL", new DiagFields()
                        .Add("src", MarketplaceAvito + "-" + (via.Length == 0 ? "?" : SanitizePageToken(via, 12)))
                        .Add("cell", DiagLog.Truncate(payload.Value, 40))
                        .Add("print", false).Add("reason", "mp-off")
                        .Add("mp", MarketplaceAvito));
                }
                MarketplaceOff?.Invoke(this, MarketplaceAvito);
                return false;
            }

            // Печатаем только события приёмки и размещения.
            if (!string.Equals(via, "accept", StringComparison.Ordinal) &&
                !string.Equals(via, "place", StringComparison.Ordinal))
            {
                DebugLog($"REJECT avito-via via={SanitizeForLog(via)} value={SanitizeForLog(payload.Value)} scanId={normalizedScanId}");
                return false;
            }

            // The sender only has to be a fresh avito tab; no section check is made, unlike the
            // Ozon receiving path.
            var senderState = DescribeSenderState(payload.SessionId, out var senderAgeMs, out var senderFresh, out var senderMp);
            if (!senderFresh || !string.Equals(senderMp, MarketplaceAvito, StringComparison.Ordinal))
            {
                DebugLog($"REJECT avito-sender via={via} value={SanitizeForLog(payload.Value)} state_route={senderState ?? "none"} state_mp={SanitizeForLog(senderMp)} state_age_ms={(senderAgeMs?.ToString(CultureInfo.InvariantCulture) ?? "-")}");
                return false;
            }

            if (!TryNormalizeAvitoCell(payload.Value, out var normalizedCell))
            {
                DebugLog($"REJECT avito-cell-format via={via} value={SanitizeForLog(payload.Value)} scanId={normalizedScanId}");
                return false;
            }

            if (parcel.Length == 0)
            {
                DebugLog($"REJECT avito-no-parcel via={via} cell={normalizedCell} scanId={normalizedScanId}");
                return false;
            }

            var prevCell = SanitizePageToken(payload.PrevCell, 8);
            DebugLog($"RECV source=avito via={via} marketplace={MarketplaceAvito} rescan={payload.Rescan} auto={payload.Auto} scanId={normalizedScanId} cell={normalizedCell} prev={(prevCell.Length == 0 ? "-" : prevCell)} parcel={DiagLog.Mask(parcel)} route={MaskRoute(payload.RoutePath)} isMonitoring={_isMonitoring}");
            DiagCounters.BridgeCell();
            Interlocked.Exchange(ref _lastCellTicks, Environment.TickCount64);

            // Key of via, scanId and cell, so accept and place of the same scan are different
            // events.
            var eventKey = $"avito|{via}|{normalizedScanId}|{normalizedCell}";

            lock (_stateLock)
            {
                // Without a scanId the duplicate check is skipped, but the key is still stored.
                if (normalizedScanId.Length > 0 &&
                    _lastEventBySession.TryGetValue(payload.SessionId, out var previous) &&
                    string.Equals(previous.EventKey, eventKey, StringComparison.Ordinal) &&
                    nowUtc - previous.ReceivedAtUtc <= PerScanDuplicateWindow)
                {
                    DebugLog($"REJECT duplicate-within-{PerScanDuplicateWindow.TotalMilliseconds}ms source=avito cell={normalizedCell} scanId={normalizedScanId}");
                    return false;
                }

                _lastEventBySession[payload.SessionId] = new OzonRecentEventState(eventKey, nowUtc);
            }

            // Мониторинг выключен: событие учтено, печати нет.
            if (!_isMonitoring)
            {
                PublishStatus(force: false);
                return false;
            }

            var printingPaused = PrintPause.IsPausedAt(ResolveScanTicks(payload.ScanAtUtc, payload.SentAtUtc, nowUtc));

            lock (_stateLock)
            {
                // Avito repeats are pruned with their own window from Constants.Avito rather than
                // the per-scan window.
                foreach (var expired in _recentAvitoLabels
                             .Where(pair => nowUtc - pair.Value.AtUtc > Constants.Avito.RepeatWindow)
                             .Select(static pair => pair.Key).ToList())
                {
                    _recentAvitoLabels.Remove(expired);
                }

                // Only the same parcel to the same cell repeats; moving the parcel to a new cell
                // prints and overwrites the entry.
                if (_recentAvitoLabels.TryGetValue(parcel, out var recent) &&
                    string.Equals(recent.Cell, normalizedCell, StringComparison.Ordinal))
                {
                    DebugLog($"REJECT avito-repeat cell={normalizedCell} by={recent.Via} ago_ms={(long)(nowUtc - recent.AtUtc).TotalMilliseconds} via={via} rescan={payload.Rescan} parcel={DiagLog.Mask(parcel)} scanId={normalizedScanId}");
                    if (DiagLog.Enabled)
                    {
                        DiagLog.Event("BRIDGE.CELL", new DiagFields()
                            .Add("src", "avito-" + via).Add("cell", normalizedCell)
                            .Add("print", false).Add("reason", "avito-repeat"));
                    }
                    return false;
                }

                if (!printingPaused)
                {
                    // At 512 entries the oldest is evicted first, which bounds memory if a pause
                    // never comes and labels keep flowing.
                    if (_recentAvitoLabels.Count >= 512)
                    {
                        _recentAvitoLabels.Remove(_recentAvitoLabels.OrderBy(static pair => pair.Value.AtUtc).First().Key);
                    }

                    _recentAvitoLabels[parcel] = (normalizedCell, via, nowUtc);
                }
            }

            if (printingPaused)
            {
                SkipForPrintPause(normalizedCell, payload.SessionId, MarketplaceAvito, via, "scanId=" + normalizedScanId);
                return true;
            }

            DebugLog($"AVITO event - print now ({normalizedCell}, via={via}, scanId={normalizedScanId}, rescan={payload.Rescan})");
            // The parcel goes in the barcode slot, so PublishDetectedCell lets two different
            // parcels to one cell from two tabs both print.
            PublishDetectedCell(normalizedCell, payload.SessionId, parcel, via, null, null, AcceptTimeScan, null);
            return false;
        }

        /// <summary>Номер ячейки Авито: от одной до четырёх цифр, без ведущих нулей, не меньше 1.</summary>
        private static bool TryNormalizeAvitoCell(string? value, out string cell)
        {
            cell = string.Empty;
            var text = (value ?? string.Empty).Trim();
            // Example: "0012" is four digits and becomes "12"; "0" fails the minimum; "12345" and
            // "12a" fail the length and digit checks.
            if (text.Length is 0 or > 4 || !text.All(char.IsAsciiDigit))
            {
                return false;
            }

            var number = int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
            if (number < 1)
            {
                return false;
            }

            cell = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Article ids over 64 characters are treated as absent, not cut.
        /// </summary>
        private static string ReadShelfArticleId(string? value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length <= 64 ? trimmed : string.Empty;
        }

        /// <summary>
        /// Штамп первой выдачи от расширения: ISO-8601 UTC. Возвращает «ok», «none» или «bad»;
        /// штамп раньше 2024 года или из будущего считается неверным.
        /// </summary>
        private static string ParseExtFirstAccepted(JsonElement? value, DateTime nowUtc, out DateTime? firstUtc)
        {
            firstUtc = null;
            var text = ReadPayloadString(value, 32);
            // A string that is too long or blank-padded past 32 characters reads as null and is
            // "bad"; a missing or non-string value reads as null too but is "none".
            if (value is { } element && element.ValueKind == JsonValueKind.String && text is null)
            {
                return "bad";
            }

            if (string.IsNullOrEmpty(text))
            {
                return "none";
            }

            // Only the two exact UTC forms, with or without milliseconds and with a trailing "Z",
            // are accepted; any offset or other layout is "bad".
            if (!DateTime.TryParseExact(text, ExtFirstAcceptedFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return "bad";
            }

            parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            // A stamp before the fixed minimum year, or later than now plus the tolerance from
            // Constants.FirstAcceptance, is rejected as "bad".
            if (parsed.Year < 2024 || parsed > nowUtc + Constants.FirstAcceptance.FutureTolerance)
            {
                return "bad";
            }

            firstUtc = parsed;
            return "ok";
        }

        /// <summary>
        /// Штамп первой выдачи события; штамп с источником «receive» не используется.
        /// </summary>
        private static string ReadExtFirstAccepted(OzonCellPayload payload, DateTime nowUtc, out DateTime? firstUtc)
        {
            var res = ParseExtFirstAccepted(payload.FirstAcceptedAtUtc, nowUtc, out firstUtc);

            // The stamp is parsed first so its validity is known, then dropped when its source
            // token is "receive", and "src" is logged instead.
            if (firstUtc is not null && string.Equals(LogToken(payload.FirstAcceptedSrc), ExtFirstAcceptedSrcReceive, StringComparison.Ordinal))
            {
                firstUtc = null;
                return "src";
            }

            return res;
        }

        /// <summary>Длительность запроса истории расширением — грубым интервалом для лога.</summary>
        private static string DescribeHistMs(JsonElement? value)
        {
            // Anything but a number from 0 to 600 000 logs "-". Example: 300 gives "<500ms" and
            // 1200 gives "<1.5s".
            if (value is not { } element || element.ValueKind != JsonValueKind.Number ||
                !element.TryGetDouble(out var ms) || double.IsNaN(ms) || ms < 0 || ms > 600_000)
            {
                return "-";
            }

            if (ms < 250)
            {
                return "<250ms";
            }

            if (ms < 500)
            {
                return "<500ms";
            }

            if (ms < 1000)
            {
                return "<1s";
            }

            return ms < 1500 ? "<1.5s" : ">=1.5s";
        }

        /// <summary>
        /// Строковое поле JSON-события без пробелов по краям; не строка или длиннее предела — null.
        /// </summary>
        private static string? ReadPayloadString(JsonElement? value, int max = 64)
        {
            // Trims and returns the string; non-strings and strings longer than max after trimming
            // give null. Example: "  ok  " gives "ok", while 17 characters with max 16 give null.
            if (value is not { } element || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var text = element.GetString()?.Trim() ?? string.Empty;
            return text.Length > max ? null : text;
        }

        /// <summary>
        /// Токен события для лога: допустимое короткое слово как есть, отсутствие — «-», прочее — «?».
        /// </summary>
        private static string LogToken(JsonElement? value)
        {
            // Example: missing or null gives "-", "" gives "-", "receive" is kept, and "Receive"
            // or "x1" fail the lowercase pattern and give "?".
            if (value is not { } element ||
                element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
            {
                return "-";
            }

            var text = ReadPayloadString(element, 16);
            if (text is not null && text.Length == 0)
            {
                return "-";
            }

            if (text is null || !LogTokenPattern.IsMatch(text))
            {
                return "?";
            }

            return text;
        }

        /// <summary>
        /// Список API-адресов события для лога: до пяти замаскированных маршрутов, без них — «-».
        /// </summary>
        private static string DescribeApiPaths(JsonElement? apiPaths)
        {
            // Keeps up to five non-empty string entries, each masked and cut for the log, with
            // commas replaced by spaces so the joined list stays splittable.
            if (apiPaths is not { } element || element.ValueKind != JsonValueKind.Array)
            {
                return "-";
            }

            var requests = new List<string>(5);
            foreach (var request in element.EnumerateArray())
            {
                if (requests.Count >= 5)
                {
                    break;
                }

                if (request.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var path = request.GetString()?.Trim() ?? string.Empty;
                var safe = path.Length == 0 ? string.Empty : SanitizeForLog(MaskRoute(path)).Replace(',', ' ');
                if (safe.Length > 0)
                {
                    requests.Add(safe);
                }
            }

            return requests.Count == 0 ? "-" : string.Join(',', requests);
        }

        /// <summary>
        /// Есть ли среди API-адресов события адрес упаковки.
        /// </summary>
        private static bool HasPackingApiPath(JsonElement? apiPaths)
        {
            // Accepts a single string or an array; only the first 20 array entries are examined.
            if (apiPaths is not { } element)
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                return IsPackingApiPath(element.GetString());
            }

            if (element.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var checked_ = 0;
            foreach (var request in element.EnumerateArray())
            {
                if (++checked_ > 20)
                {
                    break;
                }

                if (request.ValueKind == JsonValueKind.String && IsPackingApiPath(request.GetString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test for the packing segment in the path.
        /// </summary>
        private static bool IsPackingApiPath(string? path)
            => path?.Contains("/article-packing/", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Отклонение события полки: запись в лог и диагностическое событие без печати.
        /// </summary>
        private static void RejectShelf(
            string printSource,
            string cell,
            string reason,
            string? detail,
            string? signal = null,
            string? confirm = null)
        {
            // TrimEnd removes the trailing space left when detail is null.
            DebugLog($"REJECT {reason} source=shelf-move value={SanitizeForLog(cell)} {detail}".TrimEnd());
            if (DiagLog.Enabled)
            {
                var fields = new DiagFields().Add("src", printSource)
                    .Add("cell", DiagLog.Truncate(cell, 40))
                    .Add("print", false).Add("reason", reason);
                if (signal is not null)
                {
                    fields.Add("signal", signal);
                }

                if (confirm is not null)
                {
                    fields.Add("confirm", confirm);
                }

                DiagLog.Event("BRIDGE.CELL", fields);
            }
        }

        /// <summary>
        /// Flattens line breaks so every record stays one line, and swallows logging failures so
        /// diagnostics cannot break request handling.
        /// </summary>
        private static void DebugLog(string message)
        {
            try
            {
                s_debugLog.Log(message.Replace('\r', ' ').Replace('\n', ' '));
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Final step before printing. A cell equal to the last one from another tab within 1.2
        /// seconds is skipped unless both barcodes exist and differ. Otherwise it updates the
        /// last-published and found-cell fields, publishes status, raises NumberDetected and prints
        /// if auto-print is on and licensed.
        /// </summary>
        private void PublishDetectedCell(
            string normalizedCell,
            string sessionId,
            string? barcode,
            string via,
            string? shipmentBarcode = null,
            DateTime? acceptedAt = null,
            string? acceptTime = null,
            string? acceptSrc = null)
        {
            // The sender tab's marketplace decides the print source and printer profile; if the
            // tab has already expired, the active marketplace is used.
            var payloadMarketplace = _sessions.TryGetValue(sessionId, out var printSession)
                ? printSession.Marketplace
                : _activeMarketplace;
            var printSource = payloadMarketplace + "-" + via;
            lock (_stateLock)
            {
                var nowTicks = Environment.TickCount64;
                var sameCell = string.Equals(normalizedCell, _lastPublishedCell, StringComparison.Ordinal);
                var isOtherSession = !string.Equals(sessionId, _lastPublishedSessionId, StringComparison.Ordinal);
                // Та же ячейка из другой вкладки в коротком окне — дубль, если только ШК не отличается.
                var distinctBarcode = !string.IsNullOrEmpty(barcode) &&
                    !string.IsNullOrEmpty(_lastPublishedBarcode) &&
                    !string.Equals(barcode, _lastPublishedBarcode, StringComparison.Ordinal);
                // Example: cell "15" from tab A, then from tab B 800 ms later, both without
                // barcodes: the second is skipped. With barcodes "X" and "Y" it prints. The same
                // tab sending again is not checked here.
                if (sameCell && isOtherSession && !distinctBarcode &&
                    nowTicks - _lastPublishedAtTicks < CrossSessionDuplicateWindow.TotalMilliseconds)
                {
                    DebugLog($"SKIP duplicate-within-{CrossSessionDuplicateWindow.TotalMilliseconds}ms cell={normalizedCell}");
                    if (DiagLog.Enabled)
                    {
                        DiagCounters.Skip();
                        DiagLog.Event("BRIDGE.CELL", new DiagFields()
                            .Add("src", printSource).Add("cell", normalizedCell)
                            .Add("print", false).Add("reason", "dup-other-tab"));
                    }
                    return;
                }

                _lastPublishedCell = normalizedCell;
                _lastPublishedSessionId = sessionId;
                _lastPublishedBarcode = barcode ?? string.Empty;
                _lastPublishedAtTicks = nowTicks;
                _lastFoundCell = normalizedCell;
                _lastFoundCellUntilUtc = DateTime.UtcNow + CellFoundStatusTtl;
                _lastFoundCellPaused = false;
                _lastPrintedCell = normalizedCell;
            }

            DebugLog($"PRINT cell={normalizedCell} autoPrint={_printService.Settings.AutoPrint} licensed={_printService.IsLicensed}"
                     + (acceptTime is null ? string.Empty : " accept_time=" + acceptTime)
                     + (acceptSrc is null ? string.Empty : " accept_src=" + acceptSrc));
            if (DiagLog.Enabled)
            {
                DiagLog.Event("BRIDGE.CELL", new DiagFields()
                    .Add("src", printSource).Add("cell", normalizedCell).Add("print", true)
                    .Add("accept_time", acceptTime).Add("accept_src", acceptSrc));
            }
            // Status is forced before NumberDetected, so listeners see the found-cell text already
            // set.
            PublishStatus(force: true);
            LastDetectedMarketplace = payloadMarketplace;
            NumberDetected?.Invoke(this, normalizedCell);
            if (_printService.Settings.AutoPrint)
            {
                if (!_printService.IsLicensed)
                {
                    // Без лицензии печать не выполняется, пропуск записывается.
                    PrintService.LogPrintSkipped(printSource, string.Empty, normalizedCell, "license", null);
                    return;
                }
                // Printing is started without awaiting it, so request handling does not wait for
                // the printer.
                _ = _printService.PrintNumberAsync(normalizedCell, printSource, string.Empty, shipmentBarcode,
                    acceptedAt ?? DateTime.Now, ExtraSourceRules.ProfileOf(payloadMarketplace));
                return;
            }

            // With auto-print off the cell is still shown and NumberDetected still fires; only the
            // print is recorded as skipped.
            PrintService.LogPrintSkipped(printSource, string.Empty, normalizedCell, "autoprint-off", null);
        }

        /// <summary>
        /// Collects DOM cells of one tab in a batch. Each event appends its cell, keeps force if
        /// any event had it, cancels the previous timer and starts a new DomPrintSettleDelay.
        /// Example: "5" then "6" within 200 ms leave one batch ["5","6"] and one live timer.
        /// </summary>
        private void QueueDomCell(string sessionId, string normalizedCell, string marketplace, bool force,
            string? barcode, string? shipmentBarcode, DateTime? extFirstAt, string? extSrc)
        {
            // Linked to the bridge token so that Dispose also cancels a waiting batch.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_bridgeCts.Token);
            lock (_stateLock)
            {
                // DOM-события одной вкладки собираются в пачку; печать откладывается до её завершения.
                List<string> cells;
                if (_pendingDomPrintsBySession.TryGetValue(sessionId, out var pending))
                {
                    cells = pending.Cells;
                    cells.Add(normalizedCell);
                    force |= pending.Force;
                    CancelPendingDomPrintLocked(sessionId);
                }
                else
                {
                    cells = [normalizedCell];
                }

                // Barcode, shipment code, first-acceptance stamp and event time are taken from the
                // newest event, so they match the last cell of the batch.
                _pendingDomPrintsBySession[sessionId] = new OzonPendingDomPrint(cells, marketplace, force, barcode, shipmentBarcode, DateTime.Now, extFirstAt, extSrc, cancellation);
            }

            _ = PrintPendingDomCellAsync(sessionId, cancellation);
        }

        /// <summary>
        /// After the delay, the batch is taken only if the stored entry still carries this task's
        /// token source; a newer event has replaced it otherwise, and this task just returns.
        /// </summary>
        private async Task PrintPendingDomCellAsync(string sessionId, CancellationTokenSource cancellation)
        {
            try
            {
                await Task.Delay(DomPrintSettleDelay, cancellation.Token).ConfigureAwait(false);
                string? normalizedCell;
                string? barcode;
                string? shipmentBarcode;
                DateTime eventAt;
                string pendingMarketplace;
                DateTime acceptAt;
                string acceptTime;
                string? acceptSrc;
                lock (_stateLock)
                {
                    if (!_pendingDomPrintsBySession.TryGetValue(sessionId, out var pending) ||
                        !ReferenceEquals(pending.Cancellation, cancellation))
                    {
                        return;
                    }

                    _pendingDomPrintsBySession.Remove(sessionId);
                    eventAt = pending.EventAt;
                    pendingMarketplace = pending.Marketplace;
                    normalizedCell = SelectDomCellToPrintLocked(pending.Cells, pending.Marketplace, pending.Force);
                    barcode = pending.Barcode;
                    shipmentBarcode = pending.ShipmentBarcode;
                    acceptAt = pending.EventAt;
                    acceptTime = AcceptTimeScan;
                    acceptSrc = null;
                    // Штамп расширения относится только к последней ячейке пачки.
                    if (pending.ExtFirstAt is { } extFirstAt && normalizedCell is not null &&
                        string.Equals(normalizedCell, pending.Cells[^1], StringComparison.Ordinal))
                    {
                        acceptAt = extFirstAt;
                        acceptTime = AcceptTimeExt;
                        acceptSrc = pending.ExtSrc;
                    }
                }

                // Null comes back when every cell in the batch equals the cell printed last.
                if (string.IsNullOrWhiteSpace(normalizedCell))
                {
                    return;
                }

                // The tab is checked again when the batch prints: it must be receiving, or be a
                // fresh ozon tab, matching the URL-based acceptance in HandleCellPayload.
                if (!_isMonitoring || (!IsSenderReceiving(sessionId) &&
                    !(string.Equals(pendingMarketplace, MarketplaceOzon, StringComparison.Ordinal) && IsSenderFreshOzon(sessionId))))
                {
                    return;
                }

                // The pause is judged at the time of the newest event in the batch, not at the end
                // of the delay.
                if (PrintPause.IsPausedAt(PrintPause.TicksFromUtc(new DateTimeOffset(eventAt).ToUnixTimeMilliseconds())))
                {
                    SkipForPrintPause(normalizedCell, sessionId, pendingMarketplace, "dom", "legacy");
                    return;
                }

                PublishDetectedCell(normalizedCell, sessionId, barcode, "dom", shipmentBarcode, acceptAt, acceptTime, acceptSrc);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // The token source is disposed when the task ends; the cancel helpers swallow any
                // exception from cancelling it afterwards.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Example: batch ["7","8","8"] with "8" printed last and no force gives "7", the newest
        /// cell that differs. With force, or for yandex, it gives "8".
        /// </summary>
        private string? SelectDomCellToPrintLocked(IReadOnlyList<string> cells, string marketplace, bool force)
        {
            // При принудительной печати и для Яндекса берём последнюю ячейку пачки; иначе — последнюю,
            // отличную от уже напечатанной.
            if (cells.Count == 0)
            {
                return null;
            }

            if (force || string.Equals(marketplace, MarketplaceYandex, StringComparison.Ordinal))
            {
                return cells[^1];
            }

            for (var index = cells.Count - 1; index >= 0; index--)
            {
                var candidate = cells[index];
                if (!string.Equals(candidate, _lastPrintedCell, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Schedules a cell to print after ApiPrintDelay, replacing any pending API print of the
        /// tab; PrintPendingApiCellAsync prints it only if the entry is still this one.
        /// </summary>
        private void QueueApiCell(string sessionId, string normalizedCell)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_bridgeCts.Token);
            lock (_stateLock)
            {
                CancelPendingApiEventLocked(sessionId);
                _pendingApiEventsBySession[sessionId] = new OzonPendingApiEvent(normalizedCell, cancellation);
            }

            _ = PrintPendingApiCellAsync(sessionId, normalizedCell, cancellation);
        }

        /// <summary>
        /// The entry must still hold the same token source and cell; the tab must still be
        /// receiving and monitoring must be on when the delay ends.
        /// </summary>
        private async Task PrintPendingApiCellAsync(string sessionId, string normalizedCell, CancellationTokenSource cancellation)
        {
            try
            {
                await Task.Delay(ApiPrintDelay, cancellation.Token).ConfigureAwait(false);
                lock (_stateLock)
                {
                    if (!_pendingApiEventsBySession.TryGetValue(sessionId, out var pending) ||
                        !ReferenceEquals(pending.Cancellation, cancellation) ||
                        !string.Equals(pending.Cell, normalizedCell, StringComparison.Ordinal))
                    {
                        return;
                    }

                    _pendingApiEventsBySession.Remove(sessionId);
                }

                if (!_isMonitoring || !IsSenderReceiving(sessionId))
                {
                    return;
                }

                // Subtracting the delay approximates the moment the event arrived, so a pause set
                // during the delay does not stop it.
                if (PrintPause.IsPausedAt(PrintPause.TicksFromUtc(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)ApiPrintDelay.TotalMilliseconds)))
                {
                    SkipForPrintPause(normalizedCell, sessionId, _activeMarketplace, ReceivingConfirmApi, "legacy");
                    return;
                }

                PublishDetectedCell(normalizedCell, sessionId, string.Empty, ReceivingConfirmApi);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                cancellation.Dispose();
            }
        }

        private void CancelPendingApiEvent(string sessionId)
        {
            lock (_stateLock)
            {
                CancelPendingApiEventLocked(sessionId);
            }
        }

        /// <summary>
        /// Removing the entry before cancelling makes the waiting task's lookup fail even if
        /// cancellation is observed late.
        /// </summary>
        private void CancelPendingApiEventLocked(string sessionId)
        {
            if (_pendingApiEventsBySession.Remove(sessionId, out var pending))
            {
                try
                {
                    pending.Cancellation.Cancel();
                }
                catch
                {
                }
            }
        }

        private void CancelPendingApiEventsLocked()
        {
            foreach (var pending in _pendingApiEventsBySession.Values)
            {
                try
                {
                    pending.Cancellation.Cancel();
                }
                catch
                {
                }
            }

            // Cleared after cancelling so that no timer that wakes up finds its entry.
            _pendingApiEventsBySession.Clear();
        }

        private void CancelPendingDomPrintLocked(string sessionId)
        {
            if (_pendingDomPrintsBySession.Remove(sessionId, out var pending))
            {
                try
                {
                    pending.Cancellation.Cancel();
                }
                catch
                {
                }
            }
        }

        private void CancelPendingDomPrintsLocked()
        {
            foreach (var pending in _pendingDomPrintsBySession.Values)
            {
                try
                {
                    pending.Cancellation.Cancel();
                }
                catch
                {
                }
            }

            _pendingDomPrintsBySession.Clear();
        }

        /// <summary>
        /// CellNumber splits the value, and its Core must match one to four digits with an optional
        /// dash and one to three digits. Example: "1234-567" passes, "12345" and "12-3456" fail.
        /// The out value is Full even on failure.
        /// </summary>
        private static bool TryNormalizeCell(string? value, out string normalizedValue)
        {
            var parsed = CellNumber.Parse(value);
            normalizedValue = parsed.Full;

            if (string.IsNullOrWhiteSpace(parsed.Core))
            {
                return false;
            }

            return Regex.IsMatch(parsed.Core, @"^\d{1,4}(?:-\d{1,3})?$");
        }

        /// <summary>
        /// Example: source "api", article "A", barcode "B", cell "7" give "api|A|B|7"; any other
        /// source gives "dom|7|B", or "dom|7" with no barcode.
        /// </summary>
        private static string BuildEventKey(string? source, string cell, string? articleId, string? barcode)
        {
            if (string.Equals(source, ReceivingConfirmApi, StringComparison.OrdinalIgnoreCase))
            {
                return $"api|{articleId}|{barcode}|{cell}";
            }

            return !string.IsNullOrEmpty(barcode) ? "dom|" + cell + "|" + barcode : "dom|" + cell;
        }

        private OzonBrowserTarget? GetCurrentBrowserTarget()
            => _browserEnvironment.ResolveTarget(GetLatestSessionHint());

        /// <summary>
        /// The hint comes from an active receiving or shelf tab first, then any fresh tab, then the
        /// freshest hello; with none of these the hint is null.
        /// </summary>
        private OzonBrowserSessionHint? GetLatestSessionHint()
        {
            var activeSession = GetLatestActiveReceivingSession() ?? GetLatestActiveShelfSession();
            if (activeSession is not null)
            {
                return BuildSessionHint(activeSession, true);
            }

            var latestSession = GetLatestFreshSession();
            if (latestSession is not null)
            {
                return BuildSessionHint(latestSession, false);
            }

            var hello = GetFreshHello();
            return hello is null
                ? null
                : new OzonBrowserSessionHint(
                    OzonBrowserEnvironmentService.BrowserNameToKind(hello.BrowserName),
                    hello.BrowserName,
                    false,
                    hello.Version,
                    IsExtensionVersionOutdated(hello.Version),
                    DateTime.UtcNow,
                    hello.ReceivedAtUtc);
        }

        /// <summary>
        /// The second flag tells the environment whether the hint comes from an active receiving or
        /// shelf tab; both times are the tab's last receive time.
        /// </summary>
        private OzonBrowserSessionHint BuildSessionHint(OzonSessionState session, bool isActiveReceiving)
            => new(
                OzonBrowserEnvironmentService.BrowserNameToKind(session.BrowserName),
                session.BrowserName,
                isActiveReceiving,
                session.ScriptVersion,
                IsExtensionVersionOutdated(session.ScriptVersion),
                session.ReceivedAtUtc,
                session.ReceivedAtUtc);

        /// <summary>
        /// Empty or unparsable versions count as outdated. Example: with minimum "1.1.0", "1.1"
        /// parses with an undefined build number and compares lower, so it is outdated too.
        /// </summary>
        private bool IsExtensionVersionOutdated(string? versionText)
        {
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return true;
            }

            var minimumVersionText = MinimumExtensionVersion;
            return !Version.TryParse(versionText.Trim(), out var version) ||
                   !Version.TryParse(minimumVersionText, out var minimumVersion) ||
                   version < minimumVersion;
        }

        private static bool IsSessionMinimized(OzonSessionState session)
            => string.Equals(session.WindowState, "minimized", StringComparison.OrdinalIgnoreCase);

        // Неизвестное состояние вкладки или окна считается активным.
        private static bool IsSessionActive(OzonSessionState session)
            => (session.TabActive ?? true) && (session.WindowFocused ?? true);

        /// <summary>
        /// Records the extension's version, browser, grants, capabilities and store, replaces the
        /// entry for its install, trims the set to MaxExtensionHellos, logs only when something
        /// changed, and republishes status.
        /// </summary>
        private void HandleHelloPayload(BridgeHelloPayload payload, string? extensionId = null)
        {
            var supportsShelf = payload.Capabilities?.Any(
                c => string.Equals(c?.Trim(), SectionShelf, StringComparison.OrdinalIgnoreCase)) == true;
            var supportsPause = payload.Capabilities?.Any(
                c => string.Equals(c?.Trim(), PrintPauseCapability, StringComparison.OrdinalIgnoreCase)) == true;
            var supportsAvito = payload.Capabilities?.Any(
                c => string.Equals(c?.Trim(), AvitoCapability, StringComparison.OrdinalIgnoreCase)) == true;
            var hello = new ExtensionHello(
                Version: payload.Version!.Trim(),
                BrowserName: (payload.BrowserName ?? string.Empty).Trim(),
                YandexGranted: payload.YandexGranted,
                ReceivedAtUtc: DateTime.UtcNow,
                InstallId: (payload.InstallId ?? string.Empty).Trim(),
                SupportsShelf: supportsShelf,
                SupportsPrintPause: supportsPause,
                SupportsAvito: supportsAvito,
                AvitoGranted: supportsAvito && payload.AvitoGranted,
                Store: OzonExtensionDistributionInfo.StoreOf(extensionId));
            // Ключ — идентификатор установки, без него — имя браузера.
            var key = !string.IsNullOrEmpty(hello.InstallId) ? hello.InstallId : string.IsNullOrEmpty(hello.BrowserName) ? "?" : hello.BrowserName;
            // Two installs in one browser name but with different install ids are kept apart;
            // without ids they share one entry keyed by the browser name, or "?" when that is
            // empty too.
            _extensionHellos.TryGetValue(key, out var prevHello);
            _extensionHellos[key] = hello;
            // When over the limit, the oldest hellos by receive time are removed until
            // MaxExtensionHellos remain.
            if (_extensionHellos.Count > MaxExtensionHellos)
            {
                foreach (var stale in _extensionHellos
                             .OrderBy(static pair => pair.Value.ReceivedAtUtc)
                             .Take(_extensionHellos.Count - MaxExtensionHellos)
                             .Select(static pair => pair.Key).ToList())
                {
                    _extensionHellos.TryRemove(stale, out _);
                }
            }

            // Hellos repeat periodically, so only changes of version, browser, grants,
            // capabilities or store are logged.
            if (prevHello is null || !string.Equals(prevHello.Version, hello.Version, StringComparison.Ordinal) ||
                !string.Equals(prevHello.BrowserName, hello.BrowserName, StringComparison.Ordinal) ||
                prevHello.YandexGranted != hello.YandexGranted || prevHello.SupportsShelf != hello.SupportsShelf ||
                prevHello.SupportsPrintPause != hello.SupportsPrintPause || prevHello.SupportsAvito != hello.SupportsAvito ||
                prevHello.AvitoGranted != hello.AvitoGranted || prevHello.Store != hello.Store)
            {
                DebugLog($"HELLO version={hello.Version} browser={hello.BrowserName} yandexGranted={hello.YandexGranted} shelf={hello.SupportsShelf} pause={hello.SupportsPrintPause} avito={hello.SupportsAvito} avitoGranted={hello.AvitoGranted} store={OzonExtensionDistributionInfo.StoreCode(hello.Store)}");
            }

            PublishStatus(force: false);
        }

        /// <summary>
        /// Поддерживает ли свежее расширение паузу печати; null — свежего приветствия нет.
        /// </summary>
        internal bool? ExtensionSupportsPrintPause()
            => GetFreshHello()?.SupportsPrintPause;

        /// <summary>
        /// Момент сканирования для проверки паузы: время скана, иначе отправки, иначе получения;
        /// момент из будущего заменяется временем получения.
        /// </summary>
        private static long ResolveScanTicks(DateTime? scanAtUtc, DateTime? sentAtUtc, DateTime receivedUtc)
        {
            var moment = scanAtUtc?.ToUniversalTime() ?? sentAtUtc?.ToUniversalTime() ?? receivedUtc;
            if (moment > receivedUtc + TimeSpan.FromMilliseconds(2000))
            {
                moment = receivedUtc;
            }

            return PrintPause.TicksFromUtc(new DateTimeOffset(DateTime.SpecifyKind(moment, DateTimeKind.Utc))
                .ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Records a cell skipped because of the print pause: logs it, shows the skipped-cell
        /// status for CellFoundStatusTtl, reports it to PrintPause and forces a status publish. It
        /// never prints.
        /// </summary>
        private void SkipForPrintPause(string normalizedCell, string sessionId, string marketplace, string via, string detail)
        {
            var payloadMarketplace = _sessions.TryGetValue(sessionId, out var pauseSession)
                ? pauseSession.Marketplace
                : marketplace;
            var sourceText = payloadMarketplace + "-" + via;

            DebugLog($"SKIP print-pause cell={normalizedCell} src={sourceText} {detail}");
            if (DiagLog.Enabled)
            {
                DiagLog.Event("BRIDGE.CELL", new DiagFields().Add("src", sourceText).Add("cell", normalizedCell)
                    .Add("print", false).Add("reason", PrintPauseCapability));
            }

            lock (_stateLock)
            {
                _lastFoundCell = normalizedCell;
                _lastFoundCellUntilUtc = DateTime.UtcNow + CellFoundStatusTtl;
                _lastFoundCellPaused = true;
            }

            LastDetectedMarketplace = payloadMarketplace;
            PrintPause.NoteSkipped(sourceText, string.Empty, normalizedCell);
            PublishStatus(force: true);
        }

        /// <summary>
        /// Команда расширения поставить печать на паузу или снять её.
        /// </summary>
        /// <returns>JSON-ответ; null, если действие не распознано.</returns>
        private string? HandlePausePayload(BridgePausePayload payload)
        {
            var action = (payload.Action ?? string.Empty).Trim().ToLowerInvariant();
            bool pause;
            // "pause" or "on" pause, "start" or "off" resume; any other action falls back to
            // PrintPauseCodes, and if that fails too the caller answers 400.
            if (action is "pause" or "on")
            {
                pause = true;
            }
            else if (action is "start" or "off")
            {
                pause = false;
            }
            else if (!PrintPauseCodes.TryParse(payload.Code, out pause, out _))
            {
                return null;
            }

            var marketplace = NormalizeMarketplace(payload.Marketplace);
            var scanId = SanitizeForLog((payload.ScanId ?? string.Empty).Trim());
            var nowUtc = DateTime.UtcNow;
            // The time of the change is the payload's atUtc, else its sentAtUtc, else now; a value
            // more than two seconds ahead is replaced by now.
            var dataUtc = payload.AtUtc is { } applied
                ? applied.ToUniversalTime()
                : payload.SentAtUtc is { } sent
                    ? sent.ToUniversalTime()
                    : nowUtc;
            // Момент из будущего заменяется текущим.
            if (dataUtc > nowUtc + TimeSpan.FromMilliseconds(2000))
            {
                dataUtc = nowUtc;
            }

            var ageMs = (long)(nowUtc - dataUtc).TotalMilliseconds;
            var accepted = false;
            string result;
            // Commands are accepted only while monitoring and no older than 10 seconds; otherwise
            // the answer is "stopped" or "stale" and the pause state is not touched.
            if (!_isMonitoring)
            {
                result = "stopped";
            }
            else if (ageMs > 10000)
            {
                result = "stale";
            }
            else
            {
                // PrintPause decides from the change time whether the command changes the state,
                // repeats it or arrives late; the marketplace and scanId travel along as the note.
                var outcome = PrintPause.Apply(pause, "ext", PrintPause.TicksFromUtc(new DateTimeOffset(DateTime.SpecifyKind(dataUtc, DateTimeKind.Utc))
                    .ToUnixTimeMilliseconds()), marketplace + " " + scanId);
                accepted = true;
                result = outcome switch
                {
                    PrintPauseOutcome.Changed => "changed",
                    PrintPauseOutcome.Repeat => "repeat",
                    PrintPauseOutcome.Late => "late",
                    _ => "ignored"
                };
            }

            var paused = PrintPause.IsPaused;
            DebugLog($"PAUSE action={(pause ? "pause" : "start")} marketplace={marketplace} scanId={scanId} age_ms={ageMs} result={result} paused={paused} isMonitoring={_isMonitoring}");
            if (DiagLog.Enabled)
            {
                DiagLog.Event("BRIDGE.PAUSE", new DiagFields().Add("action", pause ? "pause" : "start")
                    .Add("mp", marketplace).Add("scan", scanId).Add("age_ms", ageMs)
                    .Add("result", result).Add("paused", paused));
            }

            if (accepted)
            {
                PublishStatus(force: true);
            }

            // Example reply: accepted true, paused true, result "changed" and monitoring true,
            // with version 1; the same shape is sent for refused commands with accepted false.
            return FormattableString.Invariant(
                $"{{\"v\":1,\"accepted\":{(accepted ? "true" : "false")},\"paused\":{(paused ? "true" : "false")},\"result\":\"{result}\",\"monitoring\":{(_isMonitoring ? "true" : "false")}}}");
        }

        /// <summary>
        /// For yandex or avito, hellos with that marketplace's grant come first, then for avito
        /// those that support it, then the freshest. Example: with yandex active, a granted hello a
        /// minute old beats an ungranted one from a second ago.
        /// </summary>
        private ExtensionHello? GetFreshHello()
        {
            // Для Яндекса и Авито предпочитаем расширение с выданным доступом, затем самое свежее.
            var cutoff = DateTime.UtcNow - HelloTtl;
            var preferGranted = string.Equals(_activeMarketplace, MarketplaceYandex, StringComparison.Ordinal);
            var preferAvito = string.Equals(_activeMarketplace, MarketplaceAvito, StringComparison.Ordinal);
            return _extensionHellos.Values
                .Where(h => h.ReceivedAtUtc >= cutoff)
                .OrderByDescending(h => (preferGranted && h.YandexGranted) || (preferAvito && h.AvitoGranted))
                .ThenByDescending(h => preferAvito && h.SupportsAvito)
                .ThenByDescending(h => h.ReceivedAtUtc)
                .FirstOrDefault();
        }

        private bool AnyFreshHelloSupportsAvito()
        {
            var cutoff = DateTime.UtcNow - HelloTtl;
            return _extensionHellos.Values.Any(h => h.ReceivedAtUtc >= cutoff && h.SupportsAvito);
        }

        private bool AnyFreshHelloAvitoGranted()
        {
            var cutoff = DateTime.UtcNow - HelloTtl;
            return _extensionHellos.Values.Any(h => h.ReceivedAtUtc >= cutoff && h.AvitoGranted);
        }

        internal (string? Version, string? BrowserName) GetExtensionSummary()
        {
            var hello = GetFreshHello();
            return (hello?.Version, string.IsNullOrEmpty(hello?.BrowserName) ? null : hello.BrowserName);
        }

        internal (string? Version, string? BrowserName, bool? YandexGranted) GetExtensionUsage()
        {
            var hello = GetFreshHello();
            return (hello?.Version, string.IsNullOrEmpty(hello?.BrowserName) ? null : hello.BrowserName, hello?.YandexGranted);
        }

        /// <summary>
        /// Only hellos whose store was recognised from the extension id count; the freshest of
        /// those wins.
        /// </summary>
        private ExtensionHello? GetFreshStoreHello()
        {
            var cutoff = DateTime.UtcNow - HelloTtl;
            return _extensionHellos.Values
                .Where(h => h.ReceivedAtUtc >= cutoff && h.Store != ExtensionStore.None)
                .OrderByDescending(h => h.ReceivedAtUtc)
                .FirstOrDefault();
        }

        internal ExtensionStore GetOnlineStoreExtension()
            => GetFreshStoreHello()?.Store ?? ExtensionStore.None;

        /// <summary>
        /// Uses the fresh store hello's store or, without one, the store the prompt was shown for.
        /// An empty reviews URL means no request; a browser is attached only when one with the
        /// extension is found.
        /// </summary>
        internal OzonExtensionRateRequest? CreateRateRequest(ExtensionStore shownFor)
        {
            var hello = GetFreshStoreHello();
            var store = hello?.Store ?? shownFor;
            var url = OzonExtensionDistributionInfo.ReviewsUrl(store);
            if (url.Length == 0)
            {
                return null;
            }

            var browser = hello is null
                ? null
                : _browserEnvironment.FindBrowserWithExtension(OzonBrowserEnvironmentService.BrowserNameToKind(hello.BrowserName));
            return new OzonExtensionRateRequest(store, url, browser?.Item1, browser?.Item2);
        }

        /// <summary>
        /// Example: "ozon-dom", "yandex-scan" and "avito-place" are bridge sources; null or a
        /// source without one of these prefixes is not.
        /// </summary>
        internal static bool IsBridgePrintSource(string? source)
            => source is not null &&
               (source.StartsWith(MarketplaceOzon + "-", StringComparison.Ordinal) ||
                source.StartsWith(MarketplaceYandex + "-", StringComparison.Ordinal) ||
                source.StartsWith(MarketplaceAvito + "-", StringComparison.Ordinal));

        private bool AnyFreshHelloYandexGranted()
        {
            var cutoff = DateTime.UtcNow - HelloTtl;
            return _extensionHellos.Values.Any(h => h.ReceivedAtUtc >= cutoff && h.YandexGranted);
        }

        /// <summary>Отправитель — свежая сессия раздела полки.</summary>
        private bool IsSenderShelf(string sessionId)
            => _sessions.TryGetValue(sessionId, out var s) && s.IsShelf && DateTime.UtcNow - s.ReceivedAtUtc <= SessionTtl;

        /// <summary>
        /// Самая свежая активная (не свёрнутая, в фокусе) сессия полки.
        /// </summary>
        private OzonSessionState? GetLatestActiveShelfSession()
        {
            var minUtc = DateTime.UtcNow - SessionTtl;
            return _sessions.Values
                .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
                .Where(session => session.ReceivedAtUtc >= minUtc && session.IsShelf)
                .Where(session => !IsSessionMinimized(session) && IsSessionActive(session))
                .OrderByDescending(session => session.ReceivedAtUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// The sender must be known, fresh within SessionTtl and in the receiving section; focus
        /// and minimized state are not checked here.
        /// </summary>
        private bool IsSenderReceiving(string sessionId)
            => _sessions.TryGetValue(sessionId, out var s) && s.IsReceiving && DateTime.UtcNow - s.ReceivedAtUtc <= SessionTtl;

        /// <summary>Отправитель — свежая сессия Ozon (приёмка подтверждена адресом страницы события).</summary>
        private bool IsSenderFreshOzon(string sessionId)
            => _sessions.TryGetValue(sessionId, out var s) && DateTime.UtcNow - s.ReceivedAtUtc <= SessionTtl &&
               string.Equals(s.Marketplace, MarketplaceOzon, StringComparison.Ordinal);

        /// <summary>
        /// Маршрут, раздел, возраст и маркетплейс последнего состояния сессии-отправителя для лога.
        /// </summary>
        private string? DescribeSenderState(string sessionId, out long? ageMs, out bool fresh, out string marketplace)
        {
            ageMs = null;
            fresh = false;
            marketplace = string.Empty;
            if (!_sessions.TryGetValue(sessionId, out var state))
            {
                return null;
            }

            var age = DateTime.UtcNow - state.ReceivedAtUtc;
            ageMs = (long)age.TotalMilliseconds;
            fresh = age <= SessionTtl;
            marketplace = state.Marketplace;
            return MaskRoute(state.RoutePath) + "|" + SanitizeForLog(state.Section);
        }

        /// <summary>
        /// Compared with the absolute path of the URL sent with a cell event.
        /// </summary>
        private const string OzonReceivingRoutePrefix = "/receiving-v2";

        /// <summary>
        /// Является ли адрес страницы адресом приёмки.
        /// </summary>
        private static bool IsReceivingPageUrl(string? pageUrl)
            => Uri.TryCreate((pageUrl ?? string.Empty).Trim(), UriKind.Absolute, out var uri) &&
               uri.AbsolutePath.StartsWith(OzonReceivingRoutePrefix, StringComparison.Ordinal);

        /// <summary>
        /// The freshest tab of one marketplace regardless of section or focus, or null when none is
        /// fresh.
        /// </summary>
        private OzonSessionState? GetLatestFreshSession(string marketplace)
        {
            var cutoff = DateTime.UtcNow - SessionTtl;
            return _sessions.Values
                .Where(session => !string.IsNullOrWhiteSpace(session.SessionId) &&
                    string.Equals(session.Marketplace, marketplace, StringComparison.Ordinal))
                .Where(session => session.ReceivedAtUtc >= cutoff)
                .OrderByDescending(session => session.ReceivedAtUtc)
                .FirstOrDefault();
        }

        private OzonSessionState? GetLatestFreshSession()
        {
            var cutoff = DateTime.UtcNow - SessionTtl;
            return _sessions.Values
                .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
                .Where(session => session.ReceivedAtUtc >= cutoff)
                .OrderByDescending(session => session.ReceivedAtUtc)
                .FirstOrDefault();
        }

        private OzonSessionState? GetLatestReceivingSession()
        {
            var cutoff = DateTime.UtcNow - SessionTtl;
            return _sessions.Values
                .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
                .Where(session => session.ReceivedAtUtc >= cutoff && session.IsReceiving)
                .OrderByDescending(session => session.ReceivedAtUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Самая свежая активная (не свёрнутая, в фокусе) сессия приёмки.
        /// </summary>
        private OzonSessionState? GetLatestActiveReceivingSession()
        {
            var cutoff = DateTime.UtcNow - SessionTtl;
            return _sessions.Values
                .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
                .Where(session => session.ReceivedAtUtc >= cutoff && session.IsReceiving)
                .Where(session => !IsSessionMinimized(session) && IsSessionActive(session))
                .OrderByDescending(session => session.ReceivedAtUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Recomputes the status marketplace and text; without force, a text equal to the last
        /// published one is not raised again. Every caller runs this, including the cleanup loop
        /// every CleanupInterval.
        /// </summary>
        private void PublishStatus(bool force)
        {
            RefreshStatusMarketplace();
            var text = GetCurrentStatusText();
            if (!force && string.Equals(text, _lastPublishedStatusText, StringComparison.Ordinal))
            {
                return;
            }

            _lastPublishedStatusText = text;
            StatusChanged?.Invoke(this, text);
        }

        /// <summary>
        /// Immutable snapshot of one tab's last state message; each message replaces the record,
        /// and ReceivedAtUtc is the bridge's own clock used for every freshness check.
        /// </summary>
        private sealed record OzonSessionState(
            string SessionId,
            string Marketplace,
            string BrowserFamily,
            string BrowserName,
            string ScriptVersion,
            string PageUrl,
            string RoutePath,
            bool IsReceiving,
            string Section,
            string WindowState,
            bool? WindowFocused,
            bool? TabActive,
            DateTime SentAtUtc,
            DateTime ReceivedAtUtc)
        {
            /// <summary>
            /// True only for the "shelf-move" section, which NormalizeSection gives to ozon tabs
            /// alone.
            /// </summary>
            public bool IsShelf => string.Equals(Section, SectionShelf, StringComparison.Ordinal);
        }

        /// <summary>
        /// Body of the state routes; SessionId defaults to empty so a missing value is caught by
        /// the caller's blank check rather than by null handling.
        /// </summary>
        private sealed class OzonStatePayload
        {
            [JsonPropertyName("marketplace")]
            public string? Marketplace { get; set; }

            [JsonPropertyName("browserFamily")]
            public string? BrowserFamily { get; set; }

            [JsonPropertyName("browserName")]
            public string? BrowserName { get; set; }

            [JsonPropertyName("scriptVersion")]
            public string? ScriptVersion { get; set; }

            [JsonPropertyName("pageUrl")]
            public string? PageUrl { get; set; }

            [JsonPropertyName("routePath")]
            public string? RoutePath { get; set; }

            [JsonPropertyName("isReceiving")]
            public bool IsReceiving { get; set; }

            [JsonPropertyName("section")]
            public string? Section { get; set; }

            [JsonPropertyName("windowState")]
            public string? WindowState { get; set; }

            [JsonPropertyName("windowFocused")]
            public bool? WindowFocused { get; set; }

            [JsonPropertyName("tabActive")]
            public bool? TabActive { get; set; }

            [JsonPropertyName("sentAtUtc")]
            public DateTime? SentAtUtc { get; set; }

            /// <summary>
            /// Kept as raw JSON because their shape varies; they are read only for diagnostic
            /// logging.
            /// </summary>
            [JsonPropertyName("scanReports")]
            public JsonElement? ScanReports { get; set; }

            [JsonPropertyName("recvShapes")]
            public JsonElement? RecvShapes { get; set; }

            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Body of the cell routes. Fields whose type can vary are kept as JsonElement and read
        /// through ReadPayloadString or LogToken, so a wrong type does not fail deserialization of
        /// the whole event.
        /// </summary>
        private sealed class OzonCellPayload
        {
            [JsonPropertyName("marketplace")]
            public string? Marketplace { get; set; }

            [JsonPropertyName("source")]
            public string? Source { get; set; }

            [JsonPropertyName("articleId")]
            public string? ArticleId { get; set; }

            [JsonPropertyName("barcode")]
            public string? Barcode { get; set; }

            [JsonPropertyName("shipmentBarcode")]
            public string? ShipmentBarcode { get; set; }

            [JsonPropertyName("rescan")]
            public bool Rescan { get; set; }

            [JsonPropertyName("scanId")]
            public string? ScanId { get; set; }

            [JsonPropertyName("section")]
            public string? Section { get; set; }

            [JsonPropertyName("via")]
            public string? Via { get; set; }

            [JsonPropertyName("confirm")]
            public string? Confirm { get; set; }

            [JsonPropertyName("cellKind")]
            public JsonElement? CellKind { get; set; }

            [JsonPropertyName("kind")]
            public string? Kind { get; set; }

            [JsonPropertyName("link")]
            public string? Link { get; set; }

            [JsonPropertyName("ret")]
            public string? Ret { get; set; }

            [JsonPropertyName("signal")]
            public string? Signal { get; set; }

            [JsonPropertyName("apiPaths")]
            public JsonElement? ApiPaths { get; set; }

            [JsonPropertyName("pageUrl")]
            public string? PageUrl { get; set; }

            [JsonPropertyName("sentAtUtc")]
            public DateTime? SentAtUtc { get; set; }

            [JsonPropertyName("scanAtUtc")]
            public DateTime? ScanAtUtc { get; set; }

            [JsonPropertyName("firstAcceptedAtUtc")]
            public JsonElement? FirstAcceptedAtUtc { get; set; }

            [JsonPropertyName("firstAcceptedSrc")]
            public JsonElement? FirstAcceptedSrc { get; set; }

            [JsonPropertyName("hist")]
            public JsonElement? Hist { get; set; }

            [JsonPropertyName("histMs")]
            public JsonElement? HistMs { get; set; }

            [JsonPropertyName("shipMatch")]
            public JsonElement? ShipMatch { get; set; }

            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; } = string.Empty;

            [JsonPropertyName("value")]
            public string Value { get; set; } = string.Empty;
        }

        /// <summary>
        /// Diagnostic page snapshot; every field passes through SanitizePageText,
        /// SanitizePageToken, MaskRoute or a clamp before it is logged.
        /// </summary>
        private sealed class OzonPagePayload
        {
            [JsonPropertyName("scriptVersion")]
            public string? ScriptVersion { get; set; }

            [JsonPropertyName("routePath")]
            public string? RoutePath { get; set; }

            [JsonPropertyName("frame")]
            public string? Frame { get; set; }

            [JsonPropertyName("visibility")]
            public string? Visibility { get; set; }

            [JsonPropertyName("section")]
            public string? Section { get; set; }

            [JsonPropertyName("detectPath")]
            public string? DetectPath { get; set; }

            [JsonPropertyName("detectReason")]
            public string? DetectReason { get; set; }

            [JsonPropertyName("detectTitle")]
            public bool DetectTitle { get; set; }

            [JsonPropertyName("moveTab")]
            public string? MoveTab { get; set; }

            [JsonPropertyName("header")]
            public string? Header { get; set; }

            [JsonPropertyName("container")]
            public string? Container { get; set; }

            [JsonPropertyName("tabState")]
            public string? TabState { get; set; }

            [JsonPropertyName("tabBy")]
            public string? TabBy { get; set; }

            [JsonPropertyName("tabs")]
            public string[]? Tabs { get; set; }

            [JsonPropertyName("active")]
            public string[]? Active { get; set; }

            [JsonPropertyName("headings")]
            public string[]? Headings { get; set; }

            [JsonPropertyName("buttons")]
            public string[]? Buttons { get; set; }

            [JsonPropertyName("nav")]
            public string[]? Nav { get; set; }

            [JsonPropertyName("columns")]
            public string[]? Columns { get; set; }

            [JsonPropertyName("rows")]
            public int Rows { get; set; }

            [JsonPropertyName("statuses")]
            public string[]? Statuses { get; set; }

            [JsonPropertyName("shelfCells")]
            public string[]? ShelfCells { get; set; }

            [JsonPropertyName("shelfTotal")]
            public int ShelfTotal { get; set; }

            [JsonPropertyName("plainCells")]
            public string[]? PlainCells { get; set; }

            [JsonPropertyName("plainTotal")]
            public int PlainTotal { get; set; }

            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; } = string.Empty;
        }

        /// <summary>
        /// One extension install as last reported; the optional flags default to false for hellos
        /// that did not declare them.
        /// </summary>
        private sealed record ExtensionHello(
            string Version,
            string BrowserName,
            bool YandexGranted,
            DateTime ReceivedAtUtc,
            string InstallId,
            bool SupportsShelf = false,
            bool SupportsPrintPause = false,
            bool SupportsAvito = false,
            bool AvitoGranted = false,
            ExtensionStore Store = ExtensionStore.None);

        /// <summary>
        /// Body of the Avito cell route; Marketplace and V are deserialized but the handler does
        /// not read them.
        /// </summary>
        private sealed class AvitoCellPayload
        {
            [JsonPropertyName("v")]
            public int V { get; set; }

            [JsonPropertyName("marketplace")]
            public string? Marketplace { get; set; }

            [JsonPropertyName("via")]
            public string? Via { get; set; }

            [JsonPropertyName("parcel")]
            public string? Parcel { get; set; }

            [JsonPropertyName("auto")]
            public bool Auto { get; set; }

            [JsonPropertyName("rescan")]
            public bool Rescan { get; set; }

            [JsonPropertyName("prevCell")]
            public string? PrevCell { get; set; }

            [JsonPropertyName("scanId")]
            public string? ScanId { get; set; }

            [JsonPropertyName("pageUrl")]
            public string? PageUrl { get; set; }

            [JsonPropertyName("routePath")]
            public string? RoutePath { get; set; }

            [JsonPropertyName("sentAtUtc")]
            public DateTime? SentAtUtc { get; set; }

            [JsonPropertyName("scanAtUtc")]
            public DateTime? ScanAtUtc { get; set; }

            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; } = string.Empty;

            [JsonPropertyName("value")]
            public string Value { get; set; } = string.Empty;
        }

        /// <summary>
        /// Body of the pause route; either Action or Code selects the command, and AtUtc or
        /// SentAtUtc dates it.
        /// </summary>
        private sealed class BridgePausePayload
        {
            [JsonPropertyName("v")]
            public int V { get; set; }

            [JsonPropertyName("marketplace")]
            public string? Marketplace { get; set; }

            [JsonPropertyName("action")]
            public string? Action { get; set; }

            [JsonPropertyName("code")]
            public string? Code { get; set; }

            [JsonPropertyName("atUtc")]
            public DateTime? AtUtc { get; set; }

            [JsonPropertyName("scanId")]
            public string? ScanId { get; set; }

            [JsonPropertyName("sentAtUtc")]
            public DateTime? SentAtUtc { get; set; }

            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Body of the hello route; Version is required, and capabilities are matched against the
        /// shelf, print-pause and avito strings.
        /// </summary>
        private sealed class BridgeHelloPayload
        {
            [JsonPropertyName("installId")]
            public string? InstallId { get; set; }

            [JsonPropertyName("version")]
            public string? Version { get; set; }

            [JsonPropertyName("browserFamily")]
            public string? BrowserFamily { get; set; }

            [JsonPropertyName("browserName")]
            public string? BrowserName { get; set; }

            [JsonPropertyName("yandexGranted")]
            public bool YandexGranted { get; set; }

            [JsonPropertyName("avitoGranted")]
            public bool AvitoGranted { get; set; }

            [JsonPropertyName("capabilities")]
            public string[]? Capabilities { get; set; }

            [JsonPropertyName("sentAtUtc")]
            public DateTime? SentAtUtc { get; set; }
        }

        /// <summary>
        /// Last event key of a tab and when it arrived, compared against the handlers' duplicate
        /// windows.
        /// </summary>
        private sealed record OzonRecentEventState(string EventKey, DateTime ReceivedAtUtc);

        /// <summary>
        /// Printed receiving scan: when, which normalized cell, through which via, and the article
        /// id, which may be empty.
        /// </summary>
        private sealed record PrintedReceivingScan(DateTime AtUtc, string Cell, string Via, string ArticleId);

        private sealed record OzonPendingApiEvent(string Cell, CancellationTokenSource Cancellation);

        /// <summary>
        /// Pending DOM batch of one tab: cells in arrival order, the sticky force flag, data from
        /// the newest event and the token source that identifies the live timer.
        /// </summary>
        private sealed record OzonPendingDomPrint(
            List<string> Cells,
            string Marketplace,
            bool Force,
            string? Barcode,
            string? ShipmentBarcode,
            DateTime EventAt,
            DateTime? ExtFirstAt,
            string? ExtSrc,
            CancellationTokenSource Cancellation);

        /// <summary>
        /// Readiness of an extra marketplace source as reported by GetExtraSourceState.
        /// </summary>
        public enum ExtraSourceState
        {
            Ready = 0,
            WaitTab = 1,
            NeedsAccess = 2,
            NeedsUpdate = 3,
        }
    }
}
