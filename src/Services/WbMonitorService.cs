/*
 * Watches barcode scans from the monitored app's workstation, decides from the app's local
 * database whether each scan is a fresh parcel acceptance, and raises NumberDetected and an
 * auto-print for the storage cell. Scans arrive on the scanner's event, go into a bounded queue,
 * and are handled one at a time on a single background worker thread. That thread also works
 * through four pending lists (late sticker scans, DBS scans, section checks and client-QR rescans)
 * and runs periodic housekeeping. The lists and the print history are shared under _lock.
 * StartMonitoring must open the database before the scanner and worker start, and StopMonitoring
 * must cancel, unhook and join before disposing them. Every print goes through Emit, which applies
 * the print pause, a 1.5 s duplicate guard and a per-cell auto-print circuit breaker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed class WbMonitorService : IDisposable
{
    /// <summary>
    /// In "rawinput" mode scans come from WbRawInputScanner through _scanQueue. "db" is the
    /// fallback when the scanner cannot be installed: there is then no queue, and Housekeeping only
    /// polls the database for new acceptance rows.
    /// </summary>
    private const string ModeRawInput = "rawinput";
    private const string ModeDbOnly = "db";
    /// <summary>
    /// The worker waits this long for a scan. After IdleTicksPerHousekeeping idle ticks in a row it
    /// runs Housekeeping, so 5 × 100 ms gives roughly one pass every 500 ms. Ticks that handle a
    /// scan do not count toward that streak.
    /// </summary>
    private const int IdleTickMs = 100;
    private const int IdleTicksPerHousekeeping = 5;
    /// <summary>
    /// An unresolved sticker scan stays in _lateScans this long after being queued. The same limit
    /// is the maximum age of a DB-only acceptance that still prints, and the hard expiry of a DBS
    /// scan whose reads never succeeded.
    /// </summary>
    private const int LateWindowMs = 20_000;
    /// <summary>
    /// A pending DBS scan gives up after this long, but only if its last database read succeeded.
    /// Otherwise it waits for LateWindowMs.
    /// </summary>
    private const int DbsWindowMs = 8_000;
    /// <summary>
    /// A stock rescan that comes within this long after a client QR is held until the QR time plus
    /// this value. This leaves time for the item to show up as on try-on before anything prints.
    /// </summary>
    private const int ClientQrWaitMs = 15_000;
    /// <summary>
    /// Cooldown given to a cell string once it reaches 20 auto-print attempts within 30 s. During
    /// the cooldown every attempt for that cell is skipped.
    /// </summary>
    private const int AutoPrintSuppressSeconds = 120;
    private const string DbsStatusPayload = "DBS";
    /// <summary>
    /// CodeShape keeps these characters as they are when keepMarks is set. Every other
    /// non-alphanumeric character becomes 'S'.
    /// </summary>
    private const string ShapeMarks = "*+/-.,#!_:;?@|~$%&^";
    private readonly PrintService _printService;
    /// <summary>
    /// Environment.TickCount64 deadline set by NoteSectionCheckHit for 10 minutes after repeated
    /// section-check hits. While it is in the future, HandleScan uses Unknown as the section, so an
    /// Issue or Returns reading cannot divert sticker scans. It is read and written through
    /// Interlocked because the pulse and status callers run on other threads.
    /// </summary>
    private long _sectionBlockingPausedUntilTicks;
    private bool IsSectionBlockingPaused =>
        Environment.TickCount64 < Interlocked.Read(ref _sectionBlockingPausedUntilTicks);
    /// <summary>
    /// The token source, worker thread, scanner, queue and database lookup belong to one monitoring
    /// session. StartMonitoring creates them and StopMonitoring disposes and nulls them.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Thread? _workerThread;
    private WbRawInputScanner? _scanner;
    private BlockingCollection<WbScanCapture>? _scanQueue;
    private WbDatabaseLookup? _dbLookup;
    private WbWindowState _windowState = WbWindowState.NotRunning;
    private RuntimeStatusKind _currentStatusKind = RuntimeStatusKind.Stopped;
    private string? _currentStatusPayload;
    private string? _lastPublishedStatusText;
    /// <summary>
    /// DB-only mode treats rows with an acceptance time at or above this watermark as new.
    /// _dbOnlySeenAtWatermark holds the item uids already handled exactly at the watermark, so rows
    /// that share that millisecond are not emitted twice.
    /// </summary>
    private long _dbOnlyWatermarkMs;
    /// <summary>
    /// Environment.TickCount64 of the last captured scan. It is set at start, so the 180 s
    /// foreground section-refresh window in Housekeeping counts from start before the first scan.
    /// </summary>
    private long _lastScanActivityTicks;
    /// <summary>
    /// _lastAcceptanceTicks is monotonic time, used against box scans in IsReturnsWorkflow.
    /// _lastAcceptanceWallMs is UTC Unix ms, so it can be compared with the return time the
    /// database reports.
    /// </summary>
    private long _lastAcceptanceTicks;
    private long _lastAcceptanceWallMs;
    /// <summary>
    /// A box-sticker scan marks the returns workflow for 5 minutes, unless an acceptance is
    /// recorded after it.
    /// </summary>
    private long _lastBoxScanTicks;
    /// <summary>
    /// Guards every dictionary, list and queue below. Database reads are always made outside it, on
    /// snapshots of the lists.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, Queue<long>> _recentAutoPrintTimes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _autoPrintSuppressedUntil = new(StringComparer.Ordinal);
    /// <summary>
    /// Item uid → Environment.TickCount64 of its last emit. It drives the 1.5 s duplicate guard,
    /// the 15 s reaccept checks, the section-check recent-print check and the exclusion of printed
    /// rows from DBS matching. ExpirePrintedItems drops entries after 10 minutes.
    /// </summary>
    private readonly Dictionary<string, long> _printedItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Item uid → time a reaccept label was recorded. A rescan within 15 s of it counts as the
    /// app's confirmation scan and prints nothing.
    /// </summary>
    private readonly Dictionary<string, long> _reacceptPrinted = new(StringComparer.Ordinal);
    /// <summary>
    /// Cell printed for each uid in _printedItems. IsReacceptAfterRecentPrint only treats a
    /// reaccept as already printed when the cell is unchanged.
    /// </summary>
    private readonly Dictionary<string, int> _printedCells = new(StringComparer.Ordinal);
    private readonly List<PendingScan> _lateScans = new();
    private readonly List<DbsScan> _dbsScans = new();
    private readonly List<SectionCheck> _sectionChecks = new();
    private readonly Queue<long> _sectionCheckHits = new();
    private string _activeMode = "none";
    private readonly HashSet<string> _dbOnlySeenAtWatermark = new(StringComparer.Ordinal);
    /// <summary>
    /// Scan sequence number, starting at 1 for the first handled scan. Emit and TryAutoPrint take 0
    /// to mean "no scan", which is how DB-only rows come in.
    /// </summary>
    private long _scanSeq;
    private long _lastScanTicks;
    /// <summary>
    /// Stopwatch timestamp of the most recent client QR, or 0 for none. MarkAcceptance resets it
    /// when an acceptance scan comes after the QR, which ends the deferral window.
    /// </summary>
    private long _lastClientQrTimestamp;
    /// <summary>
    /// Scan times on the Environment.TickCount64 basis of the latest acceptance scan and the latest
    /// non-acceptance scan. CaptureAcceptanceContext compares them to decide whether the operator
    /// is in an acceptance flow.
    /// </summary>
    private long _lastAcceptanceScanTicks;
    private long _lastNonAcceptanceScanTicks;
    private long _windowChangedTicks;
    /// <summary>
    /// _keepAliveTicks is when KeepAliveSectionWalk last requested a walk. _keepAliveWalks counts
    /// those requests for the pulse line.
    /// </summary>
    private long _keepAliveTicks;
    private long _keepAliveWalks;
    private readonly List<ClientQrRescan> _clientQrRescans = new();
    /// <summary>
    /// Readiness from the last background database resolution. _envCheckBusy makes it
    /// single-flight, and _envCheckResult holds one of the EnvCheck codes so GetBlockingErrorText
    /// can tell "never checked" apart from "missing".
    /// </summary>
    private volatile bool _wbEnvReady;
    private long _envCheckTicks;
    private int _envCheckBusy;
    private const int EnvCheckUnknown = 0, EnvCheckFound = 1, EnvCheckMissing = 2;
    private int _envCheckResult;
    /// <summary>
    /// Journal mode last reported, the next time a re-read is due, and the in-flight header read
    /// together with the lookup it was started for.
    /// </summary>
    private WbJournalMode _lastJournalMode;
    private long _nextJournalModeCheckTicks;
    private (WbDatabaseLookup Lookup, Task<WbJournalMode> Task)? _journalModeRead;
    /// <summary>
    /// Throttle deadlines. The first two are for CheckLateScans sweeps and full-scan fallbacks; the
    /// last is for RunDueLateChecks during DB polling.
    /// </summary>
    private long _nextLateFallbackTicks;
    private long _nextLateSweepTicks;
    private long _nextDueLateCheckTicks;
    /// <summary>
    /// Hash of the pick point id for log lines. It is computed once per process, and only when
    /// diagnostics are enabled at start.
    /// </summary>
    private static string? s_pvzHash;

    /// <summary>
    /// Result of RegisterAutoPrintAttempt. SuppressedNow is returned once, at the moment the limit
    /// trips. InCooldown is returned for every later attempt until the suppression expires.
    /// </summary>
    private enum AutoPrintGateResult
    {
        Allowed,
        SuppressedNow,
        InCooldown
    }

    /// <summary>
    /// None means no unprinted fresh row. Found means exactly one row to print. OldRow means the
    /// code matched an in-stock row that is not a fresh acceptance. Ambiguous means several fresh
    /// rows. Unavailable means the database has no DBS support.
    /// </summary>
    private enum DbsResult
    {
        None,
        Found,
        OldRow,
        Ambiguous,
        Unavailable
    }

    /// <summary>
    /// Kinds that carry a payload (cell, section name, status text) read _currentStatusPayload when
    /// GetCurrentStatusText builds the visible text.
    /// </summary>
    private enum RuntimeStatusKind
    {
        Stopped,
        Window,
        NotFound,
        Error,
        CellFound,
        AlreadyAccepted,
        CellNotFound,
        ScanIgnored,
        NotAcceptance,
        CourierReturn,
        OtherSection,
        PrintPaused
    }

    /// <summary>
    /// Shared file log in the app data folder. LogWbError writes to it, and StopMonitoring and
    /// FlushDiagLog flush it.
    /// </summary>
    private static readonly AsyncFileLogger s_log = AsyncFileLogger.ForFile(
        Path.Combine(AppSettings.AppDataFolder, "wb_monitor.log"),
        maxBytes: 5 * 1024 * 1024,
        keepHistory: 3);

    /// <summary>
    /// A sticker scan HandleScan could not settle, rechecked by CheckLateScans until
    /// ExpiresAtTicks. Unread stays true while no database read has succeeded for it. RowNotSeen
    /// records that HandleScan found no row. FullScanItem caches a row matched by the full-scan
    /// fallback, so a later pass whose lookup returns null can still use it.
    /// </summary>
    private sealed record PendingScan(
        string LookupText,
        long? LookupNumber,
        long ScanWallMs,
        long ExpiresAtTicks,
        long FinalizedTimestamp,
        long ScanNo)
    {
        public bool Unread { get; set; }
        public bool RowNotSeen { get; init; }
        public WbAcceptedItem? FullScanItem { get; set; }
        public AcceptanceContext Acceptance { get; init; }
    }

    /// <summary>
    /// Snapshot taken when the scan is handled, before any database wait: the raw section if it is
    /// at most 5 s old, whether an acceptance flow was running, and the ages of the last acceptance
    /// and last other work relative to the scan. AllowRescanPrint judges with it later, so deferred
    /// rescans are still judged by the moment of the scan.
    /// </summary>
    private readonly record struct AcceptanceContext(
        WbSection RawSection,
        bool Flow,
        long AcceptanceAgoMs,
        long OtherWorkAgoMs,
        long ScanTicks);

    /// <summary>
    /// Result of WaitWalkAfterScan: the section seen, whether a complete walk after the scan was
    /// seen, the time waited, how the wait ended ("full", "cut", "none"), and walk details for the
    /// log.
    /// </summary>
    private readonly record struct WalkWait(
        WbSection Section,
        bool Walked,
        long WaitedMs,
        string After,
        long AfterWalkMs,
        int AfterNodes,
        long CutWalks);

    /// <summary>
    /// A sticker or DBS scan made while the section read Issue or Returns. It is rechecked from 1.5
    /// s after queuing until DeadlineTicks (5 s). Unreadable reads get 5 s more. If the app
    /// accepted the item anyway, the section reading was wrong and the label is printed late.
    /// </summary>
    private sealed class SectionCheck
    {
        public SectionCheck(string lookupText, long? lookupNumber, long scanWallMs, long finalizedTimestamp,
            WbSection section)
        {
            LookupText = lookupText;
            LookupNumber = lookupNumber;
            ScanWallMs = scanWallMs;
            FinalizedTimestamp = finalizedTimestamp;
            Section = section;
        }

        public string LookupText { get; }
        public long? LookupNumber { get; }
        public long ScanWallMs { get; }
        public long FinalizedTimestamp { get; }
        public WbSection Section { get; }
        public long QueuedTicks { get; init; }
        public long NextCheckTicks { get; set; }
        public long DeadlineTicks { get; init; }
        public long ScanNo { get; init; }
        public bool Dbs { get; init; }

        /// <summary>
        /// DBS codes are not logged by value, so their log code is null.
        /// </summary>
        public string? LogCode => Dbs ? null : LookupText;
    }

    /// <summary>
    /// A DBS scan waiting for its acceptance row. AnyRead becomes true once any read in FindDbsRow
    /// succeeds, which decides the expiry rule in CheckDbsScans.
    /// </summary>
    private sealed class DbsScan
    {
        public DbsScan(string lookupText, long scanWallMs, long finalizedTimestamp, long scanNo)
        {
            LookupText = lookupText;
            ScanWallMs = scanWallMs;
            FinalizedTimestamp = finalizedTimestamp;
            ScanNo = scanNo;
        }

        public string LookupText { get; }
        public long ScanWallMs { get; }
        public long FinalizedTimestamp { get; }
        public long ScanNo { get; }
        public bool AnyRead { get; set; }
    }

    /// <summary>
    /// Outcome of FindDbsRow. Rows and Printed count the fresh DBS rows considered. ByCode tells
    /// whether the match came from the scanned code and not from the fresh-row scan. Read is false
    /// when a read was skipped.
    /// </summary>
    private readonly record struct DbsMatch(
        DbsResult Result,
        WbAcceptedItem? Item,
        int Rows,
        int Printed,
        bool ByCode,
        bool Read);

    /// <summary>
    /// A stock rescan held back after a client QR. It keeps everything needed to finish the
    /// decision later, including the original AcceptanceContext and the Stopwatch deadline, so
    /// FinishClientQrRescan can run in a later worker pass.
    /// </summary>
    private sealed class ClientQrRescan
    {
        public ClientQrRescan(WbAcceptedItem item, string lookupText, long? lookupNumber, long scanWallMs,
            long scanTimestamp, long scanNo, WbSection section, AcceptanceContext acceptance, long qrAgeMs,
            long deadlineTimestamp)
        {
            Acceptance = acceptance;
            Item = item;
            LookupText = lookupText;
            LookupNumber = lookupNumber;
            ScanWallMs = scanWallMs;
            ScanTimestamp = scanTimestamp;
            ScanNo = scanNo;
            Section = section;
            QrAgeMs = qrAgeMs;
            DeadlineTimestamp = deadlineTimestamp;
        }

        public AcceptanceContext Acceptance { get; }
        public WbAcceptedItem Item { get; }
        public string LookupText { get; }
        public long? LookupNumber { get; }
        public long ScanWallMs { get; }
        public long ScanTimestamp { get; }
        public long ScanNo { get; }
        public WbSection Section { get; }
        public long QrAgeMs { get; }
        public long DeadlineTimestamp { get; }
    }

    public long LastScanActivityTicks => Interlocked.Read(ref _lastScanActivityTicks);
    public WbMonitorSettings Settings { get; set; } = new();
    public bool IsMonitoring { get; private set; }
    public string? ResolvedDbPath { get; private set; }
    public string ActiveMode => _activeMode;

    /// <summary>
    /// Raised with the cell text for every emitted label, before the auto-print gates are checked.
    /// Subscribers therefore see cells even when printing is off or suppressed.
    /// </summary>
    public event EventHandler<string>? NumberDetected;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler? MonitoringStarted;
    public event EventHandler? MonitoringStopped;

    public WbMonitorService(PrintService printService)
    {
        _printService = printService;
    }

    /// <summary>
    /// A payload kind whose payload is empty or whitespace matches none of its arms and falls
    /// through to the stopped text.
    /// </summary>
    public string GetCurrentStatusText()
    {
        return _currentStatusKind switch
        {
            RuntimeStatusKind.Window => BuildWindowStatus(_windowState),
            RuntimeStatusKind.CellFound when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                string.Format(pridevio.Helpers.Messages.WbMonitor.CellFound, _currentStatusPayload),
            RuntimeStatusKind.AlreadyAccepted when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                pridevio.Helpers.Messages.WbMonitor.AlreadyAccepted(_currentStatusPayload),
            RuntimeStatusKind.CellNotFound when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                string.Format(pridevio.Helpers.Messages.WbMonitor.CellNotFound, _currentStatusPayload),
            RuntimeStatusKind.ScanIgnored => pridevio.Helpers.Messages.WbMonitor.ScanIgnored,
            RuntimeStatusKind.OtherSection when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                pridevio.Helpers.Messages.WbMonitor.OtherSection(_currentStatusPayload),
            RuntimeStatusKind.CourierReturn => pridevio.Helpers.Messages.WbMonitor.CourierReturn,
            RuntimeStatusKind.PrintPaused when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                pridevio.Helpers.Messages.PrintPause.CellSkipped(_currentStatusPayload),
            RuntimeStatusKind.NotAcceptance when !string.IsNullOrWhiteSpace(_currentStatusPayload) =>
                pridevio.Helpers.Messages.WbMonitor.NotAcceptance(_currentStatusPayload),
            RuntimeStatusKind.NotFound => pridevio.Helpers.Messages.WbMonitor.StatusNotFound,
            RuntimeStatusKind.Error when !string.IsNullOrWhiteSpace(_currentStatusPayload) => _currentStatusPayload,
            RuntimeStatusKind.Error => pridevio.Helpers.Messages.WbMonitor.StatusError,
            _ => pridevio.Helpers.Messages.WbMonitor.StatusStopped
        };
    }

    /// <summary>
    /// NotFound is hidden only while idle and after a background check has since found the
    /// database. Error is always returned. For any other kind, an idle monitor whose last
    /// background check found nothing still reports not-found.
    /// </summary>
    public string? GetBlockingErrorText()
    {
        var envCheck = Volatile.Read(ref _envCheckResult);
        return _currentStatusKind switch
        {
            RuntimeStatusKind.NotFound => !IsMonitoring && envCheck == EnvCheckFound
                ? null
                : pridevio.Helpers.Messages.WbMonitor.StatusNotFound,
            RuntimeStatusKind.Error => GetCurrentStatusText(),
            _ => !IsMonitoring && envCheck == EnvCheckMissing
                ? pridevio.Helpers.Messages.WbMonitor.StatusNotFound
                : null
        };
    }

    /// <summary>
    /// Builds one diagnostic line. When not monitoring, the window state is read live, because
    /// _windowState is only updated by the worker.
    /// </summary>
    public string DescribeForPulse()
    {
        var state = IsMonitoring ? _windowState : WbWindowLocator.GetState();
        var section = WbSectionSniffer.GetSection(out var age, out var hint);
        // A negative value means the section-blocking pause has already expired, so it is logged
        // as 0.
        var pausedMs = Interlocked.Read(ref _sectionBlockingPausedUntilTicks) - Environment.TickCount64;
        return new DiagFields()
            .Add("wb_mon", IsMonitoring)
            .Add("wb_mode", _activeMode)
            .Add("wb_state", state.ToString())
            .Add("wb_min", state == WbWindowState.NotForeground && WbWindowLocator.IsWbWindowMinimized())
            .Add("wb_journal", IsMonitoring
                ? WbDatabaseLookup.DescribeJournalMode(_lastJournalMode)
                : "-")
            .AddPairs(DescribeDbReadsForPulse())
            .Add("wb_section", section.ToString())
            .Add("wb_section_age_s", age == long.MaxValue ? "-" : (age / 1000).ToString(CultureInfo.InvariantCulture))
            .Add("wb_keepalive", Interlocked.Read(ref _keepAliveWalks))
            .Add("wb_paused_s", pausedMs > 0 ? pausedMs / 1000 : 0)
            .Add("wb_status", _currentStatusKind.ToString())
            .Add("last_acceptance", DiagLog.TicksToClock(_lastAcceptanceTicks))
            .Add("last_acceptance_age_s", DiagLog.TicksToAgeSeconds(_lastAcceptanceTicks))
            .Add("last_scan", DiagLog.TicksToClock(Interlocked.Read(ref _lastScanTicks)))
            .Add("last_scan_age_s", DiagLog.TicksToAgeSeconds(Interlocked.Read(ref _lastScanTicks)))
            .Add("scans_total", Interlocked.Read(ref _scanSeq))
            .ToString();
    }

    /// <summary>
    /// Returns null when idle, and AddPairs in the caller then adds nothing.
    /// </summary>
    private string? DescribeDbReadsForPulse()
    {
        var lookup = _dbLookup;
        if (!IsMonitoring || lookup == null) return null;
        var reads = lookup.ReadStats;
        return new DiagFields()
            .Add("db_read", lookup.ReadModeForLog)
            .Add("db_queries", reads.Reads)
            .Add("db_discarded", reads.Discarded)
            .Add("db_deferred", reads.Deferred)
            .Add("db_waits", reads.JournalWaits)
            .Add("db_interrupted", reads.Interrupted)
            .ToString();
    }

    /// <summary>
    /// Starting is allowed only after a background check has resolved a database, or while already
    /// monitoring.
    /// </summary>
    public bool CanStartMonitoring => IsMonitoring || _wbEnvReady;

    /// <summary>
    /// Re-resolves the database path in the background, at most once per 5 s (measured in UTC
    /// ticks) and never twice at once. While monitoring, the resolved path already proves
    /// readiness, so no check is started. StatusChanged is raised only when readiness or the stored
    /// result changes.
    /// </summary>
    public void RefreshEnvironmentReadinessAsync()
    {
        if (IsMonitoring)
        {
            _wbEnvReady = true;
            Volatile.Write(ref _envCheckResult, EnvCheckFound);
            return;
        }
        var now = DateTime.UtcNow.Ticks;
        // The time is stamped only after winning the busy flag, so a caller that loses the
        // CompareExchange does not push back the next allowed check.
        if (now - Interlocked.Read(ref _envCheckTicks) < TimeSpan.FromSeconds(5).Ticks) return;
        if (Interlocked.CompareExchange(ref _envCheckBusy, 1, 0) != 0) return;
        Interlocked.Exchange(ref _envCheckTicks, now);
        _ = Task.Run(() =>
        {
            bool found = false;
            // Any failure of the resolver counts as "not found". The busy flag is cleared in
            // finally, so a throwing resolver cannot block later checks.
            try { found = WbDatabaseResolver.Resolve(Settings.DbPath) != null; }
            catch { }
            finally { Interlocked.Exchange(ref _envCheckBusy, 0); }
            // Exchange returns the previous code. Comparing it with the new one lets the first
            // result after Unknown be published even when _wbEnvReady already had the same value.
            var code = Interlocked.Exchange(ref _envCheckResult,
                found ? EnvCheckFound : EnvCheckMissing);
            if (found != _wbEnvReady || code != (found ? EnvCheckFound : EnvCheckMissing))
            {
                _wbEnvReady = found;
                StatusChanged?.Invoke(this, GetCurrentStatusText());
            }
        });
    }

    /// <summary>
    /// Order matters. Settings are normalised, then the database is resolved and probed. Only then
    /// is the session state reset, the scanner installed and the worker started. A database failure
    /// returns before any thread or hook exists.
    /// </summary>
    public void StartMonitoring()
    {
        if (IsMonitoring) return;

        Settings.Normalize();
        ResolvedDbPath = WbDatabaseResolver.Resolve(Settings.DbPath);
        // No database was found: the monitor stays stopped and shows not-found.
        if (ResolvedDbPath == null)
        {
            DiagLog.Event("WB.MONITOR", "action=start result=db-not-found");
            Volatile.Write(ref _envCheckResult, EnvCheckMissing);
            SetStatus(RuntimeStatusKind.NotFound, null, force: true);
            return;
        }

        _dbLookup = new WbDatabaseLookup(ResolvedDbPath);
        long rows, writeWaitMs;
        WbJournalMode journalMode;
        try
        {
            // The journal mode is read first and re-read in the background every 30 s by
            // RecheckJournalMode. The row count waits for a quiet writer window, at most 700 ms.
            journalMode = _dbLookup.DetectJournalMode();
            _lastJournalMode = journalMode;
            _nextJournalModeCheckTicks = Environment.TickCount64 + 30_000;
            writeWaitMs = WaitForWriteWindow(CancellationToken.None, 0);
            rows = _dbLookup.GetRowCount();
            if (DiagLog.Enabled)
                s_pvzHash ??= ReadPvzHashForLog(_dbLookup);
            // The watermark is cleared here and set again by InitDbOnlyWatermark only if the
            // session falls back to DB-only mode.
            _dbOnlyWatermarkMs = 0;
            _dbOnlySeenAtWatermark.Clear();
        }
        catch (Exception ex)
        {
            if (DiagLog.Enabled)
            {
                DiagLog.Event("WB.MONITOR", new DiagFields()
                    .Add("action", "start")
                    .Add("result", "db-error")
                    .Add("db", DiagnosticsUploader.MaskUserPath(ResolvedDbPath ?? string.Empty))
                    .Add("journal", WbDatabaseLookup.DescribeJournalMode(_lastJournalMode))
                    .Add("type", ex.GetType().Name)
                    .Add("msg", DiagLog.Truncate(ex.Message, 300)));
            }
            // The lookup is disposed on failure so no database connection outlives the failed
            // start.
            _dbLookup.Dispose();
            _dbLookup = null;
            SetStatus(RuntimeStatusKind.Error, pridevio.Helpers.Messages.WbMonitor.StatusError, force: true);
            return;
        }

        _cts = new CancellationTokenSource();
        // Print history and pending lists are cleared so nothing from an earlier session can
        // suppress or trigger a print.
        lock (_lock)
        {
            _printedItems.Clear();
            _printedCells.Clear();
            _reacceptPrinted.Clear();
            _lateScans.Clear();
            _dbsScans.Clear();
            _sectionChecks.Clear();
            _sectionCheckHits.Clear();
            _clientQrRescans.Clear();
            ResetAutoPrintGateLocked();
        }
        _lastClientQrTimestamp = 0;
        Interlocked.Exchange(ref _sectionBlockingPausedUntilTicks, 0);
        // Set only on the first start. IsReturnsWorkflow ignores returns older than the last
        // acceptance, so returns recorded before monitoring ever began do not mark the returns
        // workflow.
        if (_lastAcceptanceWallMs == 0)
            _lastAcceptanceWallMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        IsMonitoring = true;
        // Counted from start, so Housekeeping treats the first 180 s as active and refreshes the
        // section.
        Interlocked.Exchange(ref _lastScanActivityTicks, Environment.TickCount64);
        _windowState = WbWindowLocator.GetState();
        _windowChangedTicks = Environment.TickCount64;
        SetStatus(RuntimeStatusKind.Window, null, force: true);

        // If the raw-input hook cannot be installed, the session continues in DB-only mode instead
        // of failing.
        try
        {
            StartRawInputMode();
        }
        catch (Exception ex)
        {
            if (DiagLog.Enabled)
            {
                DiagLog.Event("WB.MONITOR", new DiagFields()
                    .Add("event", "rawinput-failed")
                    .Add("fallback", ModeDbOnly)
                    .Add("type", ex.GetType().Name)
                    .Add("msg", DiagLog.Truncate(ex.Message, 300)));
            }
            _activeMode = ModeDbOnly;
        }

        // In DB-only mode the watermark is put past every existing row, so acceptances made before
        // start are never printed.
        if (_activeMode == ModeDbOnly)
            InitDbOnlyWatermark();

        // A background thread, so it cannot keep the process alive if StopMonitoring is never
        // called.
        _workerThread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "PRIDEVIO-WbWorker"
        };
        _workerThread.Start();

        if (DiagLog.Enabled)
        {
            DiagLog.Event("WB.MONITOR", new DiagFields()
                .Add("action", "start").Add("result", "ok")
                .Add("mode", _activeMode)
                .Add("build", AppBuild.Informational)
                .Add("pid", Environment.ProcessId)
                .Add("db", DiagnosticsUploader.MaskUserPath(ResolvedDbPath ?? string.Empty))
                .Add("pvz", s_pvzHash ?? "?")
                .Add("wb_point_ver", DiagnosticsUploader.GetWbPointVersionForLog())
                .Add("rows", rows).Add("write_wait_ms", writeWaitMs)
                .Add("journal", WbDatabaseLookup.DescribeJournalMode(journalMode))
                .Add("db_read", _dbLookup?.ReadModeForLog ?? "-")
                .Add("scan_wait_ms", Settings.ScanWaitMs)
                .Add("wb_window", _windowState.ToString()));
        }

        MonitoringStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the DB-only watermark one millisecond past the newest acceptance already in the
    /// database. For example, a newest acceptance at 5000 gives a watermark of 5001, so only rows
    /// accepted later are picked up. It waits for a quiet writer window first.
    /// </summary>
    private void InitDbOnlyWatermark()
    {
        var lookup = _dbLookup;
        if (lookup == null) return;

        var writeWaitMs = WaitForWriteWindow(CancellationToken.None, 0);
        var maxAcceptance = lookup.GetMaxAcceptanceUnixMs();
        _dbOnlyWatermarkMs = maxAcceptance + 1;
        _dbOnlySeenAtWatermark.Clear();
        if (DiagLog.Enabled)
        {
            DiagLog.Event("WB.MONITOR", new DiagFields()
                .Add("event", "dbonly-watermark")
                .Add("max_acceptance", maxAcceptance)
                .Add("write_wait_ms", writeWaitMs));
        }
    }

    /// <summary>
    /// Cancels first, so every WaitOne and TryTake in the worker wakes. Then it unhooks the scanner
    /// so no new captures arrive, joins the worker for up to 3 s, and only then disposes the queue
    /// and the lookup the worker used. Pending client-QR rescans are logged as cancelled before the
    /// lists are cleared.
    /// </summary>
    public void StopMonitoring()
    {
        if (!IsMonitoring) return;

        if (DiagLog.Enabled)
        {
            DiagLog.Event("WB.MONITOR", new DiagFields()
                .Add("action", "stop").Add("mode", _activeMode).Add("scans", Interlocked.Read(ref _scanSeq))
                .Add("last_scan", DiagLog.TicksToClock(Interlocked.Read(ref _lastScanTicks)))
                .Add("last_scan_age_s", DiagLog.TicksToAgeSeconds(Interlocked.Read(ref _lastScanTicks)))
                .Add("last_acceptance", DiagLog.TicksToClock(_lastAcceptanceTicks))
                .Add("last_acceptance_age_s", DiagLog.TicksToAgeSeconds(_lastAcceptanceTicks)));
        }

        _cts?.Cancel();

        if (_scanner != null)
        {
            // Unsubscribing before Dispose stops OnScanCaptured from running against a queue that
            // is about to be disposed.
            _scanner.ScanCaptured -= OnScanCaptured;
            try { _scanner.Dispose(); } catch { }
            _scanner = null;
        }

        _workerThread?.Join(3000);
        _workerThread = null;

        _cts?.Dispose();
        _cts = null;

        _scanQueue?.Dispose();
        _scanQueue = null;

        _dbLookup?.Dispose();
        _dbLookup = null;

        _activeMode = "none";
        IsMonitoring = false;
        DropClientQrRescans("monitor-stop");
        lock (_lock)
        {
            _printedItems.Clear();
            _printedCells.Clear();
            _reacceptPrinted.Clear();
            _lateScans.Clear();
            _dbsScans.Clear();
            _sectionChecks.Clear();
            ResetAutoPrintGateLocked();
        }

        _windowState = WbWindowState.NotRunning;
        SetStatus(RuntimeStatusKind.Stopped, null, force: true);
        MonitoringStopped?.Invoke(this, EventArgs.Empty);
        // The flush is bounded to 300 ms so stopping cannot hang on the log.
        s_log.Flush(300);
    }

    public void Dispose()
    {
        StopMonitoring();
    }

    /// <summary>
    /// The queue holds at most 100 captures. When it is full, OnScanCaptured drops scans and does
    /// not block the scanner's event. The scanner settings other than MinScanLength are passed as
    /// they stand.
    /// </summary>
    private void StartRawInputMode()
    {
        _scanQueue = new BlockingCollection<WbScanCapture>(boundedCapacity: 100);
        _scanner = new WbRawInputScanner(Settings.MinScanLength, 300, 450, 400);
        _scanner.ScanCaptured += OnScanCaptured;
        _scanner.Install();
        _activeMode = ModeRawInput;
    }

    /// <summary>
    /// Runs on the scanner's event, not on the worker. A print-pause code is applied here at once,
    /// so the pause takes effect even while the worker is busy polling. HandleScan sees the same
    /// code again later and only logs it.
    /// </summary>
    private void OnScanCaptured(object? sender, WbScanCapture scan)
    {
        Interlocked.Exchange(ref _lastScanActivityTicks, Environment.TickCount64);
        Interlocked.Exchange(ref _lastScanTicks, Environment.TickCount64);
        if (PrintPauseCodes.TryParse(scan.Code, out var pausePause, out var pauseHow))
        {
            PrintPause.Apply(pausePause, "raw", scan.FinalizedTimestamp, pauseHow);
        }

        var queue = _scanQueue;
        if (queue == null || queue.IsAddingCompleted) return;

        // TryAdd without a timeout never blocks the event. A full queue drops the scan, and the
        // drop is counted and logged only when diagnostics are on.
        if (!queue.TryAdd(scan) && DiagLog.Enabled)
        {
            DiagCounters.Skip();
            DiagLog.Event("WB.SCAN", new DiagFields()
                .Add("result", "dropped-queue-full")
                .AddPairs(DescribeCaptureForLog(scan)));
        }
    }

    /// <summary>
    /// Warms the database connection, then loops until cancelled. Each pass takes one scan for up
    /// to 100 ms and handles it. A pass with no scan runs the pending-list checks and, every fifth
    /// idle pass, Housekeeping. Unexpected exceptions are logged, and the loop backs off for 500 ms
    /// instead of ending.
    /// </summary>
    private void WorkerLoop()
    {
        var token = _cts?.Token ?? CancellationToken.None;
        int idleStreak = 0;

        try
        {
            WaitForWriteWindow(token, 0);
            _dbLookup?.Warmup();
        }
        catch
        {
            // Останов во время загрева — нормальный выход: сканов ещё не было.
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                var queue = _scanQueue;
                WbScanCapture? scan = null;
                if (queue != null && queue.TryTake(out scan, IdleTickMs, token) && scan != null)
                {
                    HandleScan(scan, token);
                    continue;
                }

                // DB-only mode has no queue, so without this sleep the loop would spin.
                if (queue == null)
                    Task.Delay(IdleTickMs, token).Wait(token);
                if (_windowState != WbWindowState.NotRunning)
                {
                    CheckLateScans(token);
                    CheckDbsScans(token);
                    CheckSectionChecks(token);
                    CheckClientQrRescans(token);
                }
                else
                {
                    // While the app is not running, nothing pending can resolve, so section checks
                    // are dropped and client-QR waits are cancelled.
                    lock (_lock) _sectionChecks.Clear();
                    DropClientQrRescans("wb-closed");
                }

                idleStreak++;
                if (idleStreak >= IdleTicksPerHousekeeping)
                {
                    idleStreak = 0;
                    Housekeeping(token);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (AggregateException aex) when (aex.InnerException is OperationCanceledException) { break; }
            catch (Exception ex)
            {
                DiagLog.Error("WB.worker", ex);
                // The back-off wait also observes cancellation. A cancel during it ends the loop.
                try { Task.Delay(500, token).Wait(token); } catch { break; }
            }
        }
        DiagLog.Event("WB.MONITOR", "event=worker-exit");
    }

    /// <summary>
    /// Periodic upkeep on the worker thread. It updates the window state, keeps section readings
    /// fresh, closes an idle connection, harvests or starts a journal-mode read, and expires old
    /// print history. In DB-only mode it polls for new rows. It also sets or clears the
    /// too-many-errors status. With the app closed, the database is released and polling is
    /// skipped.
    /// </summary>
    private void Housekeeping(CancellationToken token)
    {
        RefreshWindowState();

        // A foreground window that saw a scan within the last 3 minutes gets section readings at
        // most 2 s old. A foreground window with no recent scans only gets the slower keep-alive
        // walk.
        if (_windowState == WbWindowState.Foreground
            && Environment.TickCount64 - LastScanActivityTicks < 180_000)
        {
            RefreshSection(2000);
            if (WbSectionSniffer.ShouldWalkAfterScan())
                WbSectionSniffer.RefreshAsync(WbWindowLocator.GetForegroundWindowHandle());
        }
        else if (_windowState == WbWindowState.Foreground)
        {
            KeepAliveSectionWalk();
        }

        _dbLookup?.CloseIdleConnection();

        RecheckJournalMode();

        if (_windowState == WbWindowState.NotRunning)
        {
            _dbLookup?.ReleaseWhileWbClosed();
            ExpirePrintedItems();
            return;
        }

        ExpirePrintedItems();

        if (_activeMode == ModeDbOnly)
        {
            PollFreshAcceptances();
        }

        // Five consecutive read errors switch the status to Error. The recovery branch restores
        // Window only when the current error is this same message, so other errors stay on screen.
        if (_dbLookup != null && _dbLookup.ConsecutiveErrors >= 5)
        {
            DiagLog.Event("WB.DB", $"event=too-many-errors count={_dbLookup.ConsecutiveErrors} status=Error");
            SetStatus(RuntimeStatusKind.Error, pridevio.Helpers.Messages.WbMonitor.StatusTooManyErrors, force: false);
        }
        else if (_dbLookup != null && _dbLookup.ConsecutiveErrors == 0
                                    && _currentStatusKind == RuntimeStatusKind.Error
                                    && string.Equals(_currentStatusPayload, pridevio.Helpers.Messages.WbMonitor.StatusTooManyErrors, StringComparison.Ordinal))
        {
            DiagLog.Event("WB.DB", "event=reads-recovered status=Window");
            SetStatus(RuntimeStatusKind.Window, null, force: true);
        }
    }

    /// <summary>
    /// Requests a section walk when the window state changed since the last keep-alive, or when no
    /// walk (keep-alive or any other) has started for 30 s.
    /// </summary>
    private void KeepAliveSectionWalk()
    {
        var now = Environment.TickCount64;
        var windowChanged = _keepAliveTicks < _windowChangedTicks;
        var lastWalk = Math.Max(_keepAliveTicks, WbSectionSniffer.LastWalkStartTicks);
        if (!windowChanged && now - lastWalk < InitialSectionWalkIntervalMs) return;
        _keepAliveTicks = now;
        Interlocked.Increment(ref _keepAliveWalks);
        WbSectionSniffer.RefreshAsync(WbWindowLocator.GetForegroundWindowHandle());
    }

    /// <summary>
    /// Works in two phases, so the worker never blocks on the file header. One call starts a header
    /// read on the thread pool, at most every 30 s. A later call collects the result once the task
    /// has completed. The result is dropped if the lookup was replaced in the meantime or the task
    /// failed.
    /// </summary>
    private void RecheckJournalMode()
    {
        var lookup = _dbLookup;
        if (lookup == null) return;

        var read = _journalModeRead;
        if (read.HasValue)
        {
            if (!read.Value.Task.IsCompleted) return;
            _journalModeRead = null;

            if (!ReferenceEquals(read.Value.Lookup, lookup) || !read.Value.Task.IsCompletedSuccessfully) return;
            var mode = read.Value.Task.Result;
            lookup.ApplyJournalMode(mode);
            ReportJournalMode(mode);
            return;
        }

        var now = Environment.TickCount64;
        if (now < _nextJournalModeCheckTicks) return;
        _nextJournalModeCheckTicks = now + 30_000;
        _journalModeRead = (lookup, Task.Run(lookup.ReadJournalModeFromHeader));
    }

    /// <summary>
    /// Only a change is logged, so a steady mode adds nothing to the log.
    /// </summary>
    private void ReportJournalMode(WbJournalMode mode)
    {
        if (mode == _lastJournalMode) return;
        DiagLog.Event("WB.DB", new DiagFields()
            .Add("event", "journal-mode")
            .Add("was", WbDatabaseLookup.DescribeJournalMode(_lastJournalMode))
            .Add("now", WbDatabaseLookup.DescribeJournalMode(mode)));
        _lastJournalMode = mode;
    }

    /// <summary>
    /// Changes the visible status only when it shows window state or an ignored scan, or when the
    /// app loses the foreground. A cell result therefore stays on screen while the app keeps focus.
    /// </summary>
    private void RefreshWindowState()
    {
        var newState = WbWindowLocator.GetState();
        if (newState == _windowState)
        {
            return;
        }

        var oldState = _windowState;
        _windowState = newState;
        _windowChangedTicks = Environment.TickCount64;
        if (DiagLog.Enabled)
        {
            DiagLog.Event("WB.WINDOW", new DiagFields()
                .Add("state", newState.ToString())
                .Add("was", oldState.ToString())
                .Add("wb_min", newState == WbWindowState.NotForeground && WbWindowLocator.IsWbWindowMinimized())
                .Add("fg_proc", newState == WbWindowState.Foreground ? null : WbWindowLocator.GetForegroundProcessName()));
        }
        var kind = _currentStatusKind;
        if (kind is RuntimeStatusKind.Stopped or RuntimeStatusKind.Window or RuntimeStatusKind.ScanIgnored)
        {
            SetStatus(RuntimeStatusKind.Window, null, force: true);
            return;
        }

        if (newState != WbWindowState.Foreground)
        {
            SetStatus(RuntimeStatusKind.Window, null, force: true);
        }
    }

    /// <summary>
    /// Handles one scan on the worker. Checks run in this order: print-pause codes; rejection when
    /// the app is not in front; client and pack QR codes; Issue or Returns sections; DBS codes;
    /// non-sticker codes; and finally sticker lookup. A sticker is polled in the database for up to
    /// min(ScanWaitMs, 1200) ms. Every branch either settles the scan with a status, or puts it
    /// into _lateScans for CheckLateScans.
    /// </summary>
    private void HandleScan(WbScanCapture scan, CancellationToken token)
    {
        if (_dbLookup == null) return;
        var scanNo = Interlocked.Increment(ref _scanSeq);
        DiagCounters.WbScan(scan.MaxLagMs);
        WbSectionSniffer.NoteScan(scanNo);

        // The pause itself was already applied in OnScanCaptured, so here it is only logged.
        if (PrintPauseCodes.TryParse(scan.Code, out var pause, out var how))
        {
            if (DiagLog.Enabled)
            {
                var foreground = WbWindowLocator.IsForegroundWbWindow(out var foregroundProcess, out _);
                LogScan(scanNo, scan, WbScanKind.PrintPause, null, foreground, null,
                    new DiagFields().Add("fg_proc", foreground ? null : foregroundProcess));
                LogDecision(scanNo, null, pause ? "print-pause-on" : "print-pause-off", false, true,
                    new DiagFields().Add("db_read", false).Add("how", how).Add("paused", PrintPause.IsPaused));
            }
            return;
        }

        // Scans typed into another window are not parcel work for the monitored app and are
        // dropped without reading the database.
        if (!WbWindowLocator.IsForegroundWbWindow(out var otherProcess, out _))
        {
            if (DiagLog.Enabled)
            {
                LogScan(scanNo, scan, null, null, false, null,
                    new DiagFields().Add("fg_proc", otherProcess).Add("wb_min", WbWindowLocator.IsWbWindowMinimized()));
                LogDecision(scanNo, null, "rejected-not-fg", false, true, null);
            }
            return;
        }

        if (WbDatabaseLookup.IsClientQrCode(scan.Code))
        {
            HandleClientQr(scan, scanNo);
            return;
        }

        if (WbDatabaseLookup.IsPackQrCode(scan.Code))
        {
            HandlePackQr(scan, scanNo);
            return;
        }

        // While section blocking is paused after repeated section-check hits, the section is
        // forced to Unknown, so the Issue/Returns branch below cannot take this scan.
        var section = IsSectionBlockingPaused ? WbSection.Unknown : ResolveSectionForScan(token);
        // Captured before any database wait, so the Flow and age values describe the moment of the
        // scan.
        var acceptance = CaptureAcceptanceContext(scan.FinalizedTimestamp);

        // In Issue or Returns the scan is not printed. Stickers and DBS codes are still queued for
        // a section check, in case the section reading was wrong and the app accepted the item.
        if (section is WbSection.Issue or WbSection.Returns)
        {
            MarkNonAcceptance(scan.FinalizedTimestamp);
            var otherKind = WbDatabaseLookup.ClassifyScan(scan.Code, out var otherText, out var otherNumber, out var otherStickerFrom);
            var otherDbs = otherKind == WbScanKind.Dbs;
            var needsCheck = otherKind == WbScanKind.WbSticker || otherDbs;
            var logCode = needsCheck && !otherDbs ? otherText : null;
            if (DiagLog.Enabled)
            {
                LogScan(scanNo, scan, otherKind, logCode, true, section, StickerFromFields(otherKind, scan.Code, otherStickerFrom));
                LogDecision(scanNo, logCode, "skip-section", false, !needsCheck, new DiagFields()
                    .Add("section", section.ToString())
                    .Add("db_read", false)
                    .Add("next", needsCheck ? "section-check" : "-"));
            }
            // The payload is set directly, and SetStatus is then called with a null payload so it
            // keeps this value.
            _currentStatusPayload = section == WbSection.Returns ? "Возвраты" : "Выдача";
            SetStatus(RuntimeStatusKind.OtherSection, null, force: true);
            if (needsCheck)
                QueueSectionCheck(otherText, otherNumber, scan, section, scanNo, otherDbs);
            return;
        }

        var kind = WbDatabaseLookup.ClassifyScan(scan.Code, out var lookupText, out var lookupNumber, out var stickerFrom);
        if (kind == WbScanKind.Dbs)
        {
            HandleDbsScan(scan, scanNo, lookupText, section, token);
            return;
        }

        if (kind != WbScanKind.WbSticker)
        {
            // A box sticker marks the returns workflow, which blocks rescan printing for up to 5
            // minutes in IsReturnsWorkflow.
            var box = WbDatabaseLookup.IsBoxCode(scan.Code);
            if (box)
            {
                _lastBoxScanTicks = Environment.TickCount64;
                MarkNonAcceptance(scan.FinalizedTimestamp);
            }
            if (DiagLog.Enabled)
            {
                LogScan(scanNo, scan, kind, null, true, section, StickerFromFields(kind, scan.Code, stickerFrom));
                LogDecision(scanNo, null, "ignored", false, true, new DiagFields()
                    .Add("box", box)
                    .Add("note", box ? "приёмка закрыта (наклейка коробки)" : "не стикер WB"));
            }
            SetStatus(RuntimeStatusKind.ScanIgnored, null, force: true);
            return;
        }

        if (DiagLog.Enabled)
            LogScan(scanNo, scan, kind, lookupText, true, section, StickerFromFields(kind, scan.Code, stickerFrom));

        // A new scan of the same code replaces any section check still pending for it.
        lock (_lock)
            _sectionChecks.RemoveAll(check => string.Equals(check.LookupText, lookupText, StringComparison.Ordinal));

        var writeWaitMs = WaitForWriteWindow(token);
        var scanWallMs = scan.WallUnixMs;
        var startTicks = Environment.TickCount64;
        // Polling stops at the smaller of ScanWaitMs and 1200 ms. For example, ScanWaitMs 3000
        // gives 1200 ms and ScanWaitMs 800 gives 800 ms.
        var deadlineTicks = startTicks + Settings.ScanWaitMs;
        var fastDeadlineTicks = startTicks + Math.Min(Settings.ScanWaitMs, 1200);
        var polls = 0;
        WbAcceptedItem? found = null;
        var anyRead = false;
        long inStockSinceTicks = 0;
        var courierChecked = false;
        var courierLink = WbCourierLink.None;

        while (true)
        {
            token.ThrowIfCancellationRequested();
            // The fallback lookup is off here. A skipped read (readSkipped) leaves anyRead false,
            // which later marks the pending scan as Unread.
            var item = _dbLookup.FindByCode(lookupText, lookupNumber, false, out var readSkipped);
            if (!readSkipped) anyRead = true;
            if (item != null)
            {
                found = item;
                // The courier link is looked up once per scan. A row that already has a courier
                // status needs no lookup.
                if (!courierChecked)
                {
                    courierChecked = true;
                    if (!item.IsCourierStatus)
                        courierLink = _dbLookup.GetCourierLink(item.ItemUid);
                }

                // Courier work counts as non-acceptance, which ends any acceptance flow for later
                // rescans.
                if (courierLink != WbCourierLink.None || item.IsCourierStatus)
                {
                    MarkNonAcceptance(scan.FinalizedTimestamp);
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scanNo, lookupText, "courier-return", false, true, ItemFields(item, scanWallMs)
                            .Add("write_wait_ms", writeWaitMs)
                            .AddPairs(DescribeCourierForLog(item.ItemUid, courierLink)));
                    }
                    SetStatus(RuntimeStatusKind.CourierReturn, null, force: true);
                    return;
                }

                // The app asks for a second scan after a reaccept. A scan within 15 s of a
                // recorded reaccept print only shows the cell.
                if (IsReacceptConfirmScan(item, out var sinceReacceptMs))
                {
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scanNo, lookupText, "reaccept-confirm", false, true, ItemFields(item, scanWallMs)
                            .Add("since_reaccept_ms", sinceReacceptMs)
                            .Add("note", "подтверждение переприёмки — этикетка уже напечатана"));
                    }
                    _currentStatusPayload = item.Cell.ToString();
                    SetStatus(RuntimeStatusKind.CellFound, null, force: true);
                    return;
                }

                // A reaccepted row has no acceptance time of its own, so it needs this separate
                // test before the fresh-acceptance test.
                if (IsFreshReaccept(item, scanWallMs, lookupText, out var reacceptWhy))
                {
                    // If the same cell was printed for this item in the last 15 s, this reaccept
                    // is treated as its confirmation. IsReacceptAfterRecentPrint also records it
                    // so the next scan is a confirm.
                    if (IsReacceptAfterRecentPrint(item, out var sincePrintMs))
                    {
                        if (DiagLog.Enabled)
                        {
                            LogDecision(scanNo, lookupText, "reaccept-confirm", false, true, ItemFields(item, scanWallMs)
                                .Add("reaccept", reacceptWhy)
                                .Add("since_print_ms", sincePrintMs)
                                .Add("note", "подтверждение переприёмки — этикетка этой ячейки уже напечатана"));
                        }
                        _currentStatusPayload = item.Cell.ToString();
                        SetStatus(RuntimeStatusKind.CellFound, null, force: true);
                        return;
                    }

                    MarkAcceptance(scan.FinalizedTimestamp);
                    var reacceptFields = DiagLog.Enabled
                        ? ItemFields(item, scanWallMs)
                            .Add("item", MaskCode(item.ItemUid))
                            .Add("reaccept", reacceptWhy)
                            .Add("polls", polls)
                            .Add("lookup_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
                        : null;
                    EmitReaccept(item, scan.FinalizedTimestamp, scanNo, lookupText, "fresh-reaccept", reacceptFields);
                    return;
                }

                // A row accepted no earlier than 5 s before the scan prints at once, with source
                // "fresh".
                if (IsFreshAcceptance(item, scanWallMs))
                {
                    MarkAcceptance(scan.FinalizedTimestamp);
                    var freshFields = DiagLog.Enabled
                        ? ItemFields(item, scanWallMs)
                            .Add("item", MaskCode(item.ItemUid))
                            .Add("polls", polls)
                            .Add("write_wait_ms", writeWaitMs)
                            .Add("lookup_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
                        : null;
                    Emit(item, "fresh", scan.FinalizedTimestamp, scanNo, lookupText, "fresh", freshFields);
                    return;
                }

                if (!item.IsInStock) break;

                var nowTicks = Environment.TickCount64;
                if (inStockSinceTicks == 0) inStockSinceTicks = nowTicks;
                if (nowTicks >= inStockSinceTicks) break;
            }

            // fastDeadlineTicks is never later than deadlineTicks, so the first condition decides.
            if (Environment.TickCount64 >= fastDeadlineTicks || Environment.TickCount64 >= deadlineTicks) break;
            var queue = _scanQueue;
            // A waiting scan cuts polling short, so one slow lookup does not delay the next scan.
            // The unresolved scan goes to the late list.
            if (queue != null && queue.Count > 0) break;
            polls++;
            // The 40 ms wait is the poll interval and also wakes on cancellation.
            if (token.WaitHandle.WaitOne(40))
                token.ThrowIfCancellationRequested();
            // Pending lists keep moving during the poll, at most every 150 ms.
            RunDueLateChecks(token);
        }

        var handled = false;
        if (found != null)
        {
            // An in-stock row that is not fresh is a rescan of an item already in a cell. The
            // branches decide whether it is issue work (try-on, returns, courier) or a rescan
            // during acceptance that should print.
            if (found.IsInStock)
            {
                handled = true;
                if (_dbLookup.IsOnTryOn(found.ItemUid))
                {
                    MarkNonAcceptance(scan.FinalizedTimestamp);
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scanNo, lookupText, "rescan-tryon", false, true, ItemFields(found, scanWallMs)
                            .Add("write_wait_ms", writeWaitMs)
                            .AddPairs(DescribeCourierForLog(found.ItemUid)));
                    }
                    _currentStatusPayload = found.Cell.ToString();
                    SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
                }
                else if (IsReturnsWorkflow(out var returnsReason, section))
                {
                    MarkNonAcceptance(scan.FinalizedTimestamp);
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scanNo, lookupText, "rescan-returns", false, true, ItemFields(found, scanWallMs)
                            .Add("reason", returnsReason)
                            .Add("write_wait_ms", writeWaitMs)
                            .AddPairs(DescribeCourierForLog(found.ItemUid)));
                    }
                    _currentStatusPayload = "Возвраты";
                    SetStatus(RuntimeStatusKind.OtherSection, null, force: true);
                }
                else
                {
                    // Waits roughly 400–700 ms after the scan so the app has time to write a
                    // courier task, then reads the link again.
                    var link = RecheckCourierTask(found, scan, token, out var recheckMs, out var recheckSkipped);
                    var courierText = recheckSkipped || !DiagLog.Enabled
                        ? string.Empty
                        : DescribeCourierForLog(found.ItemUid, link);

                    DiagFields RecheckFields(WbAcceptedItem row) => ItemFields(row, scanWallMs)
                        .Add("recheck_ms", recheckMs)
                        .Add("recheck_skipped", recheckSkipped)
                        .Add("write_wait_ms", writeWaitMs)
                        .AddPairs(courierText);

                    var current = found;
                    // With no courier link found, a recent-row read refreshes the item. It is used
                    // only when it is the same uid, so a different parcel with the same code
                    // cannot replace it.
                    if (!recheckSkipped && link == WbCourierLink.None)
                    {
                        var recent = _dbLookup.FindRecentByCode(lookupText, lookupNumber, out var recentSkipped);
                        if (!recentSkipped && recent != null
                                           && string.Equals(recent.ItemUid, found.ItemUid, StringComparison.Ordinal))
                            current = recent;
                    }

                    if (link != WbCourierLink.None || current.IsCourierStatus)
                    {
                        MarkNonAcceptance(scan.FinalizedTimestamp);
                        if (DiagLog.Enabled)
                            LogDecision(scanNo, lookupText, "courier-task", false, true, RecheckFields(current));
                        SetStatus(RuntimeStatusKind.CourierReturn, null, force: true);
                    }
                    else if (!current.IsInStock)
                    {
                        // The row left stock during the wait. handled goes back to false, so the
                        // scan joins the late list and is decided again.
                        if (DiagLog.Enabled)
                            LogDecision(scanNo, lookupText, "rescan-changed", false, false, RecheckFields(current).Add("next", "late"));
                        handled = false;
                    }
                    else if (IsFreshAcceptance(current, scanWallMs))
                    {
                        MarkAcceptance(scan.FinalizedTimestamp);
                        var recheckFields = DiagLog.Enabled
                            ? RecheckFields(current).Add("item", MaskCode(current.ItemUid)).Add("was_cell", found.Cell)
                            : null;
                        Emit(current, "fresh", scan.FinalizedTimestamp, scanNo, lookupText, "fresh-recheck", recheckFields);
                    }
                    else if (!recheckSkipped && _dbLookup.IsOnTryOn(current.ItemUid))
                    {
                        MarkNonAcceptance(scan.FinalizedTimestamp);
                        if (DiagLog.Enabled)
                            LogDecision(scanNo, lookupText, "rescan-tryon-recheck", false, true, RecheckFields(current));
                        _currentStatusPayload = current.Cell.ToString();
                        SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
                    }
                    else if (!AllowRescanPrint(current, acceptance, "scan", token, out var skipKind, out var gate))
                    {
                        if (DiagLog.Enabled)
                        {
                            LogDecision(scanNo, lookupText, skipKind, false, true, RecheckFields(current)
                                .Add("acceptance_age_s", (scanWallMs - current.AcceptanceUnixMs.GetValueOrDefault(scanWallMs)) / 1000)
                                .AddPairs(gate?.ToString()));
                        }
                        _currentStatusPayload = current.Cell.ToString();
                        SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
                    }
                    else
                    {
                        var rescanFields = DiagLog.Enabled
                            ? RecheckFields(current)
                                .Add("acceptance_age_s", (scanWallMs - current.AcceptanceUnixMs.GetValueOrDefault(scanWallMs)) / 1000)
                                .AddPairs(gate?.ToString())
                            : null;
                        // A client QR in the last 15 s holds the print, because a try-on may
                        // follow. Otherwise the rescan prints now.
                        if (!TryDeferForClientQr(current, lookupText, lookupNumber, scanWallMs, scan.FinalizedTimestamp,
                                scanNo, section, acceptance, rescanFields))
                            Emit(current, "rescan", scan.FinalizedTimestamp, scanNo, lookupText, "rescan", rescanFields);
                    }
                }
            }
            else if (found.IsPendingAcceptance)
            {
                if (DiagLog.Enabled)
                {
                    LogDecision(scanNo, lookupText, "pending-no-cell", false, false, ItemFields(found, scanWallMs)
                        .Add("write_wait_ms", writeWaitMs)
                        .Add("next", "late"));
                }
                _currentStatusPayload = MaskCode(lookupText);
                SetStatus(RuntimeStatusKind.CellNotFound, null, force: true);
            }
            else
            {
                if (DiagLog.Enabled)
                {
                    LogDecision(scanNo, lookupText, "not-acceptance", false, false, ItemFields(found, scanWallMs)
                        .Add("status_text", WbStatusText.Describe(found.Status))
                        .Add("write_wait_ms", writeWaitMs)
                        .Add("next", "late"));
                }
                _currentStatusPayload = WbStatusText.Describe(found.Status);
                SetStatus(RuntimeStatusKind.NotAcceptance, null, force: true);
            }
        }
        else
        {
            if (DiagLog.Enabled)
            {
                LogDecision(scanNo, lookupText, "no-row", false, false, new DiagFields()
                    .Add("waited_ms", Environment.TickCount64 - startTicks)
                    .Add("polls", polls)
                    .Add("read", anyRead)
                    .Add("write_wait_ms", writeWaitMs)
                    .Add("next", "late")
                    .Add("late_window_ms", LateWindowMs)
                    .AddPairs(OtherFreshFields(scanWallMs, null).ToString()));
            }
            _currentStatusPayload = MaskCode(lookupText);
            SetStatus(RuntimeStatusKind.CellNotFound, null, force: true);
        }

        // Everything not settled above, including missing rows and non-stock statuses, is retried
        // by CheckLateScans for LateWindowMs.
        if (handled) return;

        lock (_lock)
        {
            _lateScans.Add(new PendingScan(lookupText, lookupNumber, scanWallMs,
                Environment.TickCount64 + LateWindowMs, scan.FinalizedTimestamp, scanNo)
            {
                Unread = found == null && !anyRead,
                RowNotSeen = found == null,
                Acceptance = acceptance
            });
        }
    }

    /// <summary>
    /// Lets long poll loops serve the pending lists without running them on every 40 ms poll. They
    /// run at most once per 150 ms.
    /// </summary>
    private void RunDueLateChecks(CancellationToken token)
    {
        var now = Environment.TickCount64;
        if (now < _nextDueLateCheckTicks) return;
        _nextDueLateCheckTicks = now + 150;
        CheckLateScans(token);
        CheckDbsScans(token);
        CheckSectionChecks(token);
        CheckClientQrRescans(token);
    }

    /// <summary>
    /// Re-reads every pending sticker scan from a snapshot taken under _lock, so database reads
    /// happen outside the lock. When every scan is within its last 10 s, passes are limited to one
    /// per 500 ms. The slower full-scan fallback is allowed at most every 400 ms, only when things
    /// are quiet, and only for scans at most 10 s old.
    /// </summary>
    private void CheckLateScans(CancellationToken token)
    {
        PendingScan[] pending;
        lock (_lock)
        {
            if (_lateScans.Count == 0) return;
            pending = _lateScans.ToArray();
        }

        var now = Environment.TickCount64;
        var anyFresh = false;
        foreach (var candidate in pending)
        {
            // ExpiresAtTicks is queue time + 20 s, so more than 10 s left means the scan was
            // queued less than 10 s ago and still gets every pass.
            if (candidate.ExpiresAtTicks - now > 10_000)
            {
                anyFresh = true;
                break;
            }
        }
        if (!anyFresh)
        {
            if (now < _nextLateSweepTicks) return;
            _nextLateSweepTicks = now + 500;
        }

        var fallbackDue = now >= _nextLateFallbackTicks;
        if (fallbackDue)
            _nextLateFallbackTicks = now + 400;

        foreach (var scan in pending)
        {
            token.ThrowIfCancellationRequested();
            if (_dbLookup == null) return;

            bool quiet;
            // With a WAL journal, the fallback runs only when this is the only pending scan and no
            // new scan is waiting. Otherwise the extra reads are allowed freely.
            if (_dbLookup.IsWal)
            {
                var queue = _scanQueue;
                quiet = pending.Length == 1 && !(queue != null && queue.Count > 0);
            }
            else
            {
                quiet = true;
            }

            var fallback = fallbackDue && quiet && ElapsedMillisecondsSince(scan.FinalizedTimestamp) <= 10_000;
            var item = _dbLookup.FindByCode(scan.LookupText, scan.LookupNumber, fallback, out var readSkipped);
            // The cached full-scan row stands in when the normal lookup finds nothing on this
            // pass.
            if (item == null && scan.FullScanItem != null)
                item = scan.FullScanItem;

            var done = false;
            // Only scans whose row HandleScan never saw can take a full-scan match as their row.
            var fullMatch = item != null && scan.RowNotSeen && IsFullScanMatch(item);
            if (fullMatch)
                scan.FullScanItem = item;

            if (item != null && IsReacceptConfirmScan(item, out var sinceReacceptMs))
            {
                if (DiagLog.Enabled)
                {
                    LogDecision(scan.ScanNo, scan.LookupText, "late-reaccept-confirm", false, true,
                        ItemFields(item, scan.ScanWallMs).Add("since_reaccept_ms", sinceReacceptMs));
                }
                done = true;
            }
            else if ((scan.Unread || fullMatch) && item != null && !IsFreshAcceptance(item, scan.ScanWallMs) && item.IsInStock)
            {
                done = TryLateRescan(scan, item, token, out var wait);
                // The scan is too young or the link read was skipped. It stays pending with its
                // cache for the next pass.
                if (wait) continue;
                scan.FullScanItem = null;
            }
            else if (item != null && item.IsInStock && !item.IsCourierStatus
                     && IsFreshReaccept(item, scan.ScanWallMs, scan.LookupText, out var reacceptWhy)
                     && _dbLookup.GetCourierLink(item.ItemUid) == WbCourierLink.None)
            {
                // As in HandleScan, a reaccept of an item printed to the same cell within 15 s is
                // only a confirmation.
                if (IsReacceptAfterRecentPrint(item, out var sincePrintMs))
                {
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scan.ScanNo, scan.LookupText, "late-reaccept-confirm", false, true,
                            ItemFields(item, scan.ScanWallMs).Add("reaccept", reacceptWhy).Add("since_print_ms", sincePrintMs));
                    }
                    lock (_lock) _lateScans.Remove(scan);
                    continue;
                }

                MarkAcceptance(scan.FinalizedTimestamp);
                var reacceptFields = DiagLog.Enabled
                    ? ItemFields(item, scan.ScanWallMs)
                        .Add("item", MaskCode(item.ItemUid))
                        .Add("reaccept", reacceptWhy)
                        .Add("late_delay_ms", now - (scan.ExpiresAtTicks - LateWindowMs))
                    : null;
                EmitReaccept(item, scan.FinalizedTimestamp, scan.ScanNo, scan.LookupText, "late-reaccept", reacceptFields);
                done = true;
            }
            else if (item != null && IsFreshAcceptance(item, scan.ScanWallMs))
            {
                // A fresh row can still be a courier return. The link is read only when the status
                // does not already show it.
                var link = item.IsCourierStatus ? WbCourierLink.None : _dbLookup.GetCourierLink(item.ItemUid);
                if (item.IsCourierStatus || link != WbCourierLink.None)
                {
                    MarkNonAcceptance(scan.FinalizedTimestamp);
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scan.ScanNo, scan.LookupText, "late-courier-return", false, true,
                            ItemFields(item, scan.ScanWallMs).AddPairs(DescribeCourierForLog(item.ItemUid, link)));
                    }
                    SetStatus(RuntimeStatusKind.CourierReturn, null, force: true);
                }
                else
                {
                    MarkAcceptance(scan.FinalizedTimestamp);
                    var lateFields = DiagLog.Enabled
                        ? ItemFields(item, scan.ScanWallMs)
                            .Add("item", MaskCode(item.ItemUid))
                            .Add("late_delay_ms", now - (scan.ExpiresAtTicks - LateWindowMs))
                        : null;
                    Emit(item, "late", scan.FinalizedTimestamp, scan.ScanNo, scan.LookupText, "late", lateFields);
                }
                done = true;
            }
            else if (now >= scan.ExpiresAtTicks)
            {
                if (DiagLog.Enabled)
                {
                    var expiredFields = item == null
                        ? new DiagFields().Add("row", false).Add("note", "строки так и не появилось")
                        : ItemFields(item, scan.ScanWallMs)
                            .Add("row", true)
                            .Add("status_text", WbStatusText.Describe(item.Status))
                            .Add("acceptance_age_s", (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - item.AcceptanceUnixMs.GetValueOrDefault()) / 1000)
                            .Add("note", "не приёмка");
                    LogDecision(scan.ScanNo, scan.LookupText, "late-expired", false, true, expiredFields
                        .AddPairs(OtherFreshFields(scan.ScanWallMs, item?.ItemUid).ToString())
                        .AddPairs(SurplusFields(scan, item).ToString()));
                }
                done = true;
            }

            // After the first successful read the scan is no longer Unread. A row that appears
            // later is then judged as a normal late acceptance and not as a rescan.
            if (!readSkipped)
                scan.Unread = false;

            if (done)
            {
                lock (_lock) _lateScans.Remove(scan);
            }
        }
    }

    /// <summary>
    /// Decides a late rescan only between 400 ms and 3000 ms after the scan. Before 400 ms, or when
    /// the courier-link read was skipped, it sets wait so the caller keeps the scan. After 3000 ms
    /// it returns false and the scan stays on the late list until expiry. It returns true once it
    /// has printed, deferred or skipped.
    /// </summary>
    private bool TryLateRescan(PendingScan scan, WbAcceptedItem item, CancellationToken token, out bool wait)
    {
        wait = false;
        var lookup = _dbLookup;
        var sinceScanMs = ElapsedMillisecondsSince(scan.FinalizedTimestamp);
        if (lookup == null) return false;

        if (sinceScanMs > 3000)
        {
            if (DiagLog.Enabled)
            {
                LogDecision(scan.ScanNo, scan.LookupText, "late-rescan-too-late", false, false,
                    ItemFields(item, scan.ScanWallMs).Add("since_scan_ms", sinceScanMs).Add("next", "late"));
            }
            return false;
        }

        if (sinceScanMs < 400)
        {
            wait = true;
            return false;
        }

        token.ThrowIfCancellationRequested();
        var linkSkipped = false;
        var link = item.IsCourierStatus ? WbCourierLink.None : lookup.GetCourierLink(item.ItemUid, out linkSkipped);
        if (linkSkipped)
        {
            wait = true;
            return false;
        }

        string kind;
        var print = false;
        // Courier work, try-on and the returns workflow each skip printing. Only the last case
        // goes on to the rescan gate.
        if (item.IsCourierStatus || link != WbCourierLink.None)
            kind = "late-rescan-courier";
        else if (lookup.IsOnTryOn(item.ItemUid))
            kind = "late-rescan-tryon";
        else if (IsReturnsWorkflow(out _, WbSection.Unknown))
            kind = "late-rescan-returns";
        else
        {
            kind = "late-rescan";
            print = true;
        }

        if (!print)
        {
            MarkNonAcceptance(scan.FinalizedTimestamp);
            if (DiagLog.Enabled)
            {
                LogDecision(scan.ScanNo, scan.LookupText, kind, false, true,
                    ItemFields(item, scan.ScanWallMs).Add("since_scan_ms", sinceScanMs));
            }
            return true;
        }

        if (!AllowRescanPrint(item, scan.Acceptance, "late", token, out var skipKind, out var gate))
        {
            if (DiagLog.Enabled)
            {
                LogDecision(scan.ScanNo, scan.LookupText, skipKind, false, true,
                    ItemFields(item, scan.ScanWallMs).Add("since_scan_ms", sinceScanMs).AddPairs(gate?.ToString()));
            }
            _currentStatusPayload = item.Cell.ToString();
            SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
            return true;
        }

        var fields = DiagLog.Enabled
            ? ItemFields(item, scan.ScanWallMs)
                .Add("item", MaskCode(item.ItemUid))
                .Add("since_scan_ms", sinceScanMs)
                .AddPairs(gate?.ToString())
            : null;
        // As in HandleScan, a recent client QR defers the print.
        if (!TryDeferForClientQr(item, scan.LookupText, scan.LookupNumber, scan.ScanWallMs, scan.FinalizedTimestamp,
                scan.ScanNo, WbSection.Unknown, scan.Acceptance, fields))
            Emit(item, "rescan", scan.FinalizedTimestamp, scan.ScanNo, scan.LookupText, kind, fields);
        return true;
    }

    /// <summary>
    /// Polls for the acceptance row that belongs to a DBS code for up to min(ScanWaitMs, 1200) ms.
    /// Any final DbsMatch ends it through TryFinishDbs. Otherwise the scan moves to _dbsScans and
    /// CheckDbsScans keeps looking.
    /// </summary>
    private void HandleDbsScan(WbScanCapture scan, long scanNo, string lookupText, WbSection section, CancellationToken token)
    {
        if (DiagLog.Enabled)
            LogScan(scanNo, scan, WbScanKind.Dbs, null, true, section, null);

        // A rescan of the same DBS code replaces a pending section check for it.
        lock (_lock)
            _sectionChecks.RemoveAll(check => string.Equals(check.LookupText, lookupText, StringComparison.Ordinal));

        var lookup = _dbLookup;
        if (lookup == null) return;

        var writeWaitMs = WaitForWriteWindow(token);
        var dbsScan = new DbsScan(lookupText, scan.WallUnixMs, scan.FinalizedTimestamp, scanNo);
        var startTicks = Environment.TickCount64;
        var deadlineTicks = startTicks + Math.Min(Settings.ScanWaitMs, 1200);
        var polls = 0;
        DbsMatch match;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            match = FindDbsRow(lookup, dbsScan);
            if (TryFinishDbs(dbsScan, match, false, writeWaitMs, polls)) return;
            if (Environment.TickCount64 >= deadlineTicks) break;
            var queue = _scanQueue;
            if (queue != null && queue.Count > 0) break;
            polls++;
            if (token.WaitHandle.WaitOne(40))
                token.ThrowIfCancellationRequested();
            RunDueLateChecks(token);
        }

        if (DiagLog.Enabled)
        {
            LogDecision(scanNo, null, "dbs-wait", false, false, new DiagFields()
                .Add("waited_ms", Environment.TickCount64 - startTicks)
                .Add("polls", polls)
                .Add("read", dbsScan.AnyRead)
                .Add("row", match.Item != null)
                .Add("dbs_printed", match.Printed)
                .Add("write_wait_ms", writeWaitMs)
                .Add("next", "late")
                .Add("dbs_window_ms", DbsWindowMs));
        }
        SetStatus(RuntimeStatusKind.ScanIgnored, null, force: true);
        lock (_lock) _dbsScans.Add(dbsScan);
    }

    /// <summary>
    /// Rechecks pending DBS scans from a snapshot. A scan ends when TryFinishDbs settles it. It
    /// expires after DbsWindowMs once its last read succeeded, or after LateWindowMs when reads
    /// kept being skipped.
    /// </summary>
    private void CheckDbsScans(CancellationToken token)
    {
        DbsScan[] pending;
        lock (_lock)
        {
            if (_dbsScans.Count == 0) return;
            pending = _dbsScans.ToArray();
        }

        var lookup = _dbLookup;
        if (lookup == null) return;

        foreach (var scan in pending)
        {
            token.ThrowIfCancellationRequested();
            var sinceScanMs = ElapsedMillisecondsSince(scan.FinalizedTimestamp);
            var match = FindDbsRow(lookup, scan);
            var done = TryFinishDbs(scan, match, true, 0, 0);
            var expired = sinceScanMs >= DbsWindowMs && (match.Read || sinceScanMs >= LateWindowMs);
            if (!done && expired)
            {
                if (DiagLog.Enabled)
                {
                    var fields = match.Item == null
                        ? new DiagFields().Add("row", false).Add("note", !match.Read
                            ? "базу так и не удалось прочитать (WB Point писал) — новой DBS-строки не видно"
                            : "новой DBS-строки за срок не появилось (скан на выдаче или WB Point товар не принял)")
                        : ItemFields(match.Item, scan.ScanWallMs)
                            .Add("row", true)
                            .Add("status_text", WbStatusText.Describe(match.Item.Status))
                            .Add("note", "строка с этим кодом есть, но это не новая приёмка");
                    LogDecision(scan.ScanNo, null, "dbs-no-row", false, true, fields
                        .Add("read", scan.AnyRead)
                        .Add("last_read", match.Read)
                        .Add("dbs_window_ms", DbsWindowMs)
                        .Add("dbs_rows", match.Rows)
                        .Add("dbs_printed", match.Printed)
                        .Add("since_scan_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
                        .AddPairs(OtherFreshFields(scan.ScanWallMs, null).ToString()));
                }
                done = true;
            }

            if (done)
            {
                lock (_lock) _dbsScans.Remove(scan);
            }
        }
    }

    /// <summary>
    /// First looks up the scanned code. A printed row gives None with Printed 1, a fresh row gives
    /// Found, and an old in-stock row gives OldRow. Otherwise it counts the fresh, unprinted DBS
    /// rows accepted since the scan. For example, rows A (printed), B and C (fresh) give Ambiguous
    /// with Printed 1. A single fresh row gives Found with that row.
    /// </summary>
    private DbsMatch FindDbsRow(WbDatabaseLookup lookup, DbsScan scan)
    {
        var byCode = lookup.FindRecentByCode(scan.LookupText, null, out var codeSkipped);
        if (byCode != null)
        {
            scan.AnyRead = true;
            if (IsPrintedItem(byCode.ItemUid))
                return new DbsMatch(DbsResult.None, byCode, 1, 1, true, true);
            if (IsFreshAcceptance(byCode, scan.ScanWallMs))
                return new DbsMatch(DbsResult.Found, byCode, 1, 0, true, true);
            if (byCode.IsInStock)
                return new DbsMatch(DbsResult.OldRow, byCode, 1, 0, true, true);
        }

        var rows = lookup.FindFreshDbsAcceptances(scan.ScanWallMs, out var freshSkipped);
        // read is true only when both reads ran, which the expiry rule in CheckDbsScans relies on.
        var read = !codeSkipped && !freshSkipped;
        if (read)
            scan.AnyRead = true;
        if (lookup.DbsUnavailable)
            return new DbsMatch(DbsResult.Unavailable, null, 0, 0, false, true);

        WbAcceptedItem? candidate = null;
        var fresh = 0;
        var printed = 0;
        foreach (var row in rows)
        {
            if (!IsFreshAcceptance(row, scan.ScanWallMs)) continue;
            if (IsPrintedItem(row.ItemUid))
            {
                printed++;
            }
            else
            {
                fresh++;
                candidate ??= row;
            }
        }

        var result = fresh switch
        {
            0 => DbsResult.None,
            1 => DbsResult.Found,
            _ => DbsResult.Ambiguous
        };
        return new DbsMatch(result, result == DbsResult.None ? null : candidate, rows.Count, printed, false, read);
    }

    /// <summary>
    /// Returns true when the match settles the scan: print, courier skip, old row, ambiguous or
    /// unavailable. None returns false so the caller keeps waiting. Labels are emitted with an
    /// empty code because DBS codes are not logged.
    /// </summary>
    private bool TryFinishDbs(DbsScan scan, DbsMatch match, bool late, long writeWaitMs, int polls)
    {
        var lookup = _dbLookup;
        if (lookup == null) return false;

        switch (match.Result)
        {
            case DbsResult.Found when match.Item is { } item:
            {
                var link = item.IsCourierStatus ? WbCourierLink.None : lookup.GetCourierLink(item.ItemUid);
                if (item.IsCourierStatus || link != WbCourierLink.None)
                {
                    MarkNonAcceptance(scan.FinalizedTimestamp);
                    if (DiagLog.Enabled)
                    {
                        LogDecision(scan.ScanNo, null, "dbs-courier", false, true,
                            DbsFields(item, scan, match).AddPairs(DescribeCourierForLog(item.ItemUid, link)));
                    }
                    SetStatus(RuntimeStatusKind.CourierReturn, null, force: true);
                    return true;
                }

                MarkAcceptance(scan.FinalizedTimestamp);
                var fields = DiagLog.Enabled
                    ? DbsFields(item, scan, match)
                        .Add("item", MaskCode(item.ItemUid))
                        .Add("polls", polls)
                        .Add("write_wait_ms", writeWaitMs)
                        .Add("lookup_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
                    : null;
                Emit(item, "dbs", scan.FinalizedTimestamp, scan.ScanNo, string.Empty, late ? "dbs-late" : "dbs-fresh", fields);
                return true;
            }
            case DbsResult.OldRow when match.Item is { } oldItem:
                if (DiagLog.Enabled)
                {
                    LogDecision(scan.ScanNo, null, "dbs-old-row", false, true, DbsFields(oldItem, scan, match)
                        .Add("note", "товар с этим кодом принят раньше — выдача или повтор, этикетку не печатаем"));
                }
                _currentStatusPayload = oldItem.Cell.ToString();
                SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
                return true;
            case DbsResult.Ambiguous:
                if (DiagLog.Enabled)
                {
                    LogDecision(scan.ScanNo, null, "dbs-ambiguous", false, true, new DiagFields()
                        .Add("dbs_rows", match.Rows)
                        .Add("dbs_printed", match.Printed)
                        .Add("since_scan_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
                        .Add("note", "новых DBS-строк несколько — чью ячейку печатать, не угадываем"));
                }
                _currentStatusPayload = DbsStatusPayload;
                SetStatus(RuntimeStatusKind.CellNotFound, null, force: true);
                return true;
            case DbsResult.Unavailable:
                if (DiagLog.Enabled)
                {
                    LogDecision(scan.ScanNo, null, "dbs-no-row", false, true, new DiagFields()
                        .Add("row", false)
                        .Add("note", "в этой версии WB Point нет колонки is_dbs — DBS-приёмку не найти"));
                }
                SetStatus(RuntimeStatusKind.ScanIgnored, null, force: true);
                return true;
        }

        return false;
    }

    private static DiagFields DbsFields(WbAcceptedItem item, DbsScan scan, DbsMatch match)
    {
        return ItemFields(item, scan.ScanWallMs)
            .Add("by_code", match.ByCode)
            .Add("dbs_rows", match.Rows)
            .Add("dbs_printed", match.Printed);
    }

    /// <summary>
    /// Printed here means emitted in the last 10 minutes, since ExpirePrintedItems removes older
    /// entries.
    /// </summary>
    private bool IsPrintedItem(string itemUid)
    {
        lock (_lock)
            return _printedItems.ContainsKey(itemUid);
    }

    /// <summary>
    /// Section check for a DBS scan made in Issue or Returns. It counts as accepted only for a
    /// Found row whose acceptance time is within 5 s of the scan, or has none. Accepted rows print
    /// unless they are courier work. Unread databases are retried every 250 ms until 5 s past the
    /// deadline.
    /// </summary>
    private void CheckDbsSectionCheck(SectionCheck check, WbDatabaseLookup lookup, long now)
    {
        var scan = new DbsScan(check.LookupText, check.ScanWallMs, check.FinalizedTimestamp, check.ScanNo);
        var match = FindDbsRow(lookup, scan);
        if (!scan.AnyRead && now < check.DeadlineTicks + 5000)
        {
            check.NextCheckTicks = now + 250;
            return;
        }

        var item = match.Item;
        var accepted = match.Result == DbsResult.Found && item != null
                       && (!item.AcceptanceUnixMs.HasValue
                           || Math.Abs(item.AcceptanceUnixMs.Value - check.ScanWallMs) <= 5000);
        if (accepted && item != null)
        {
            lock (_lock) _sectionChecks.Remove(check);
            var link = item.IsCourierStatus ? WbCourierLink.None : lookup.GetCourierLink(item.ItemUid);
            if (item.IsCourierStatus || link != WbCourierLink.None)
            {
                if (DiagLog.Enabled)
                {
                    LogDecision(check.ScanNo, null, "section-check-courier", false, true, DbsFields(item, scan, match)
                        .Add("dbs", true)
                        .Add("section", check.Section.ToString())
                        .AddPairs(DescribeCourierForLog(item.ItemUid, link)));
                }
                return;
            }

            // Each hit also counts toward pausing section blocking for 10 minutes.
            var hits = NoteSectionCheckHit(now, out var paused);
            var fields = DiagLog.Enabled
                ? DbsFields(item, scan, match)
                    .Add("dbs", true)
                    .Add("item", MaskCode(item.ItemUid))
                    .Add("section", check.Section.ToString())
                    .Add("window_errors", hits)
                    .Add("window_paused_min", paused ? 10 : 0)
                    .Add("delay_ms", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - check.ScanWallMs)
                : null;
            MarkAcceptance(check.FinalizedTimestamp);
            Emit(item, "section-check", check.FinalizedTimestamp, check.ScanNo, string.Empty, "section-check", fields);
            return;
        }

        var verdict = match.Result switch
        {
            DbsResult.Ambiguous => "ambiguous",
            DbsResult.OldRow => "old-row",
            DbsResult.Unavailable => "no-dbs-column",
            _ => null
        };
        // Without a verdict the check is retried at most every 1 s, and never past its deadline.
        if (verdict == null && now < check.DeadlineTicks)
        {
            check.NextCheckTicks = Math.Min(now + 1000, check.DeadlineTicks);
            return;
        }

        if (DiagLog.Enabled)
        {
            var fields = item == null ? new DiagFields() : ItemFields(item, check.ScanWallMs);
            fields.Add("dbs", true)
                .Add("section", check.Section.ToString())
                .Add("result", verdict ?? (!scan.AnyRead ? "db-unreadable" : item == null ? "no-row" : "not-accepted"))
                .Add("dbs_rows", match.Rows)
                .Add("dbs_printed", match.Printed)
                .Add("note", verdict == "ambiguous"
                    ? "новых DBS-строк несколько — не угадываем"
                    : !scan.AnyRead ? "базу так и не удалось прочитать" : $"раздел {check.Section} верный");
            LogDecision(check.ScanNo, null, verdict == "ambiguous" ? "section-check-ambiguous" : "section-check-ok", false, true, fields);
        }

        lock (_lock) _sectionChecks.Remove(check);
    }

    /// <summary>
    /// Records an acceptance for later Flow and returns decisions. An acceptance scan made after
    /// the last client QR clears that QR, so later rescans are no longer deferred by it.
    /// </summary>
    private void MarkAcceptance(long acceptedScanTimestamp)
    {
        _lastAcceptanceTicks = Environment.TickCount64;
        _lastAcceptanceWallMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var scanTicks = ScanTicks(acceptedScanTimestamp);
        if (scanTicks > _lastAcceptanceScanTicks)
            _lastAcceptanceScanTicks = scanTicks;
        if (acceptedScanTimestamp > _lastClientQrTimestamp)
            _lastClientQrTimestamp = 0;
    }

    /// <summary>
    /// Converts a Stopwatch timestamp to the Environment.TickCount64 basis by subtracting its age.
    /// For example, a scan 250 ms old while TickCount64 reads 100000 gives 99750.
    /// </summary>
    private static long ScanTicks(long scanTimestamp)
    {
        return Environment.TickCount64 - (long)ElapsedMillisecondsSince(scanTimestamp);
    }

    private void MarkNonAcceptance(long scanTimestamp)
    {
        var scanTicks = ScanTicks(scanTimestamp);
        if (scanTicks > _lastNonAcceptanceScanTicks)
            _lastNonAcceptanceScanTicks = scanTicks;
    }

    /// <summary>
    /// Flow is true when the latest acceptance scan is newer than the latest non-acceptance scan
    /// and at most 5 minutes before this scan. For example, an acceptance 60 s ago and a box scan
    /// 120 s ago give true; a box scan 30 s ago gives false. Ages are -1 when there was no such
    /// scan.
    /// </summary>
    private AcceptanceContext CaptureAcceptanceContext(long scanTimestamp)
    {
        var scanTicks = ScanTicks(scanTimestamp);
        var lastAcceptance = _lastAcceptanceScanTicks;
        var lastOther = _lastNonAcceptanceScanTicks;
        var flow = lastAcceptance > 0 && lastAcceptance > lastOther && scanTicks - lastAcceptance <= 300_000;
        return new AcceptanceContext(
            FreshRawSection(),
            flow,
            lastAcceptance > 0 ? scanTicks - lastAcceptance : -1,
            lastOther > 0 ? scanTicks - lastOther : -1,
            scanTicks);
    }

    /// <summary>
    /// Waits up to 1.5 s for a section walk that started at or after the scan and was not cut
    /// short, requesting a refresh every 20 ms. The cut-walk counter is recorded at the start so
    /// the result reports only walks cut during this wait.
    /// </summary>
    private static WalkWait WaitWalkAfterScan(long scanTicks, CancellationToken token)
    {
        var startTicks = Environment.TickCount64;
        WbSectionSniffer.GetRawSection(out _, out _, out _, out _, out var cutBefore);
        while (true)
        {
            var section = WbSectionSniffer.GetRawSection(out var walkTicks, out var cut, out var walkMs, out var nodes, out var cutWalks);
            var waitedMs = Environment.TickCount64 - startTicks;
            var afterScan = walkTicks > 0 && walkTicks >= scanTicks;
            if (afterScan && !cut)
                return new WalkWait(section, true, waitedMs, "full", walkMs, nodes, cutWalks - cutBefore);
            if (waitedMs >= 1500)
            {
                return new WalkWait(WbSection.Unknown, false, waitedMs, afterScan ? "cut" : "none",
                    afterScan ? walkMs : -1, afterScan ? nodes : -1, cutWalks - cutBefore);
            }
            WbSectionSniffer.RefreshAsync(WbWindowLocator.GetForegroundWindowHandle());
            if (token.WaitHandle.WaitOne(20))
                token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Accepts the last complete walk only if it showed Acceptance and no non-acceptance scan or
    /// window change has happened since it started.
    /// </summary>
    private bool LastFullWalkIsAcceptance(out WbSection full, out long fullAgeMs, out bool otherAfter, out bool windowAfter)
    {
        full = WbSectionSniffer.GetLastFullWalk(out var walkTicks);
        fullAgeMs = walkTicks > 0 ? Environment.TickCount64 - walkTicks : -1;
        otherAfter = walkTicks > 0 && _lastNonAcceptanceScanTicks >= walkTicks;
        windowAfter = walkTicks > 0 && _windowChangedTicks >= walkTicks;
        return full == WbSection.Acceptance && walkTicks > 0 && !otherAfter && !windowAfter;
    }

    /// <summary>
    /// A raw reading older than 5 s is treated as unknown.
    /// </summary>
    private static WbSection FreshRawSection()
    {
        WbSectionSniffer.GetSection(out var age, out _, out var raw, out _, out _);
        if (age > 5000) return WbSection.Unknown;
        return raw;
    }

    /// <summary>
    /// Decides whether an in-stock rescan may print. An open client order always blocks it.
    /// Otherwise the first gate that holds wins: "window" (raw section Acceptance at the scan or
    /// now), "flow", "window-after" (a walk after the scan), "window-last" (last full walk). The
    /// slow walk wait runs only when the cheap gates fail. With no gate, the skip kind is
    /// rescan-skip-section.
    /// </summary>
    private bool AllowRescanPrint(WbAcceptedItem item, AcceptanceContext acceptance, string via, CancellationToken token,
        out string skipKind, out DiagFields? gate)
    {
        skipKind = string.Empty;
        var orderUnknown = false;
        var openOrder = _dbLookup?.IsInOpenClientOrder(item.ItemUid, out orderUnknown) ?? false;
        var rawNow = FreshRawSection();
        var gateKind = openOrder
            ? "-"
            : acceptance.RawSection == WbSection.Acceptance || rawNow == WbSection.Acceptance
                ? "window"
                : acceptance.Flow ? "flow" : "-";
        WalkWait? walk = null;
        var full = WbSection.Unknown;
        long fullAgeMs = -1;
        var otherAfter = false;
        var windowAfter = false;
        if (!openOrder && gateKind == "-")
        {
            walk = WaitWalkAfterScan(acceptance.ScanTicks, token);
            if (walk.Value.Section == WbSection.Acceptance)
                gateKind = "window-after";
            else if (!walk.Value.Walked && LastFullWalkIsAcceptance(out full, out fullAgeMs, out otherAfter, out windowAfter))
                gateKind = "window-last";
        }

        gate = DiagLog.Enabled
            ? new DiagFields()
                .Add("gate", gateKind)
                .Add("via", via)
                .Add("raw_scan", acceptance.RawSection.ToString())
                .Add("raw_now", rawNow.ToString())
                .Add("raw_after", walk == null ? "-" : walk.Value.Section.ToString())
                .Add("wait_ms", walk == null ? "-" : walk.Value.WaitedMs.ToString(CultureInfo.InvariantCulture))
                .Add("acc_ago_s", acceptance.AcceptanceAgoMs < 0 ? "-" : (acceptance.AcceptanceAgoMs / 1000).ToString(CultureInfo.InvariantCulture))
                .Add("other_ago_s", acceptance.OtherWorkAgoMs < 0 ? "-" : (acceptance.OtherWorkAgoMs / 1000).ToString(CultureInfo.InvariantCulture))
                .Add("open_order", orderUnknown ? "?" : openOrder ? "1" : "0")
                .AddPairs(walk == null ? null : DescribeWalkWait(walk.Value, full, fullAgeMs, otherAfter, windowAfter))
            : null;

        if (openOrder)
        {
            skipKind = "rescan-skip-order";
            return false;
        }

        if (gateKind == "-")
        {
            skipKind = "rescan-skip-section";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A client QR means issuing. Its time is stored so TryDeferForClientQr can hold rescans for 15
    /// s. The section is refreshed for the log, and the database is not read.
    /// </summary>
    private void HandleClientQr(WbScanCapture scan, long scanNo)
    {
        var previousQr = _lastClientQrTimestamp;
        _lastClientQrTimestamp = scan.FinalizedTimestamp;
        MarkNonAcceptance(scan.FinalizedTimestamp);
        var section = RefreshSection(5000);
        if (DiagLog.Enabled)
        {
            int pending;
            lock (_lock) pending = _clientQrRescans.Count;
            LogScan(scanNo, scan, WbScanKind.ClientQr, null, true, section, null);
            LogDecision(scanNo, null, "client-qr", false, true, new DiagFields()
                .Add("prev_qr_age_ms", previousQr == 0
                    ? "-"
                    : ((long)((scan.FinalizedTimestamp - previousQr) * 1000d / Stopwatch.Frequency)).ToString(CultureInfo.InvariantCulture))
                .Add("tryon_wait_ms", ClientQrWaitMs)
                .Add("pending", pending)
                .Add("note", "QR клиента — выдача, базу не читаем"));
        }
        SetStatus(RuntimeStatusKind.ScanIgnored, null, force: true);
    }

    /// <summary>
    /// The pack QR counts as non-acceptance work but leaves the visible status unchanged.
    /// </summary>
    private void HandlePackQr(WbScanCapture scan, long scanNo)
    {
        MarkNonAcceptance(scan.FinalizedTimestamp);
        var section = RefreshSection(5000);
        if (DiagLog.Enabled)
        {
            LogScan(scanNo, scan, WbScanKind.PackQr, null, true, section, null);
            LogDecision(scanNo, null, "pack-qr", false, true, new DiagFields()
                .Add("db_read", false)
                .Add("note", "QR-код листовки WB Point (размер пакета) — не стикер, базу не читаем"));
        }
    }

    /// <summary>
    /// Holds a rescan print when a client QR was scanned within ClientQrWaitMs before it. The
    /// deadline is the QR time plus 15 s in Stopwatch units, so a QR 4 s before the scan leaves 11
    /// s of waiting. At most 20 rescans wait, and the oldest is dropped. Until the decision the
    /// screen shows the cell as already accepted.
    /// </summary>
    private bool TryDeferForClientQr(WbAcceptedItem item, string lookupText, long? lookupNumber, long scanWallMs,
        long scanTimestamp, long scanNo, WbSection section, AcceptanceContext acceptance, DiagFields? fields)
    {
        var qrTimestamp = _lastClientQrTimestamp;
        if (qrTimestamp == 0) return false;

        var qrAgeMs = (long)((scanTimestamp - qrTimestamp) * 1000d / Stopwatch.Frequency);
        if (qrAgeMs < 0 || qrAgeMs >= ClientQrWaitMs) return false;

        var deadlineTimestamp = qrTimestamp + (long)(ClientQrWaitMs * (Stopwatch.Frequency / 1000d));
        ClientQrRescan? dropped = null;
        lock (_lock)
        {
            _clientQrRescans.Add(new ClientQrRescan(item, lookupText, lookupNumber, scanWallMs, scanTimestamp, scanNo,
                section, acceptance, qrAgeMs, deadlineTimestamp));
            if (_clientQrRescans.Count > 20)
            {
                dropped = _clientQrRescans[0];
                _clientQrRescans.RemoveAt(0);
            }
        }

        if (DiagLog.Enabled)
        {
            LogDecision(scanNo, lookupText, "rescan-clientqr-wait", false, false, (fields ?? ItemFields(item, scanWallMs))
                .Add("qr_age_ms", qrAgeMs)
                .Add("wait_left_ms", ClientQrWaitMs - qrAgeMs)
                .Add("next", "clientqr"));
            if (dropped != null)
            {
                LogDecision(dropped.ScanNo, dropped.LookupText, "clientqr-dropped", false, true, new DiagFields()
                    .Add("note", "очередь ожидания примерки переполнена"));
            }
        }

        _currentStatusPayload = item.Cell.ToString();
        SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
        return true;
    }

    /// <summary>
    /// Finishes a held rescan as soon as the item is on try-on, or once its deadline has passed. If
    /// the try-on read was skipped, it allows up to 1 s past the deadline for a real read before
    /// deciding without one.
    /// </summary>
    private void CheckClientQrRescans(CancellationToken token)
    {
        ClientQrRescan[] pending;
        lock (_lock)
        {
            if (_clientQrRescans.Count == 0) return;
            pending = _clientQrRescans.ToArray();
        }

        var lookup = _dbLookup;
        if (lookup == null) return;

        foreach (var rescan in pending)
        {
            token.ThrowIfCancellationRequested();
            var onTryOn = lookup.IsOnTryOn(rescan.Item.ItemUid, out var tryOnSkipped);
            if (!onTryOn && Stopwatch.GetTimestamp() < rescan.DeadlineTimestamp) continue;
            if (!onTryOn && tryOnSkipped && ElapsedMillisecondsSince(rescan.DeadlineTimestamp) < 1000) continue;

            lock (_lock) _clientQrRescans.Remove(rescan);
            FinishClientQrRescan(rescan, lookup, onTryOn, tryOnSkipped, token);
        }
    }

    private void DropClientQrRescans(string reason)
    {
        ClientQrRescan[] dropped;
        lock (_lock)
        {
            if (_clientQrRescans.Count == 0) return;
            dropped = _clientQrRescans.ToArray();
            _clientQrRescans.Clear();
        }

        if (!DiagLog.Enabled) return;

        foreach (var rescan in dropped)
        {
            LogDecision(rescan.ScanNo, rescan.LookupText, "clientqr-cancelled", false, true,
                ItemFields(rescan.Item, rescan.ScanWallMs)
                    .Add("qr_age_ms", rescan.QrAgeMs)
                    .Add("waited_ms", (long)ElapsedMillisecondsSince(rescan.ScanTimestamp))
                    .Add("reason", reason));
        }
    }

    /// <summary>
    /// Makes the final decision for a held rescan. Try-on, courier work, a changed status or the
    /// returns workflow each skip the print. A row that became a fresh acceptance prints directly.
    /// Otherwise the usual rescan gate runs with the AcceptanceContext captured at the original
    /// scan.
    /// </summary>
    private void FinishClientQrRescan(ClientQrRescan rescan, WbDatabaseLookup lookup, bool onTryOn, bool tryOnSkipped,
        CancellationToken token)
    {
        var waitedMs = (long)ElapsedMillisecondsSince(rescan.ScanTimestamp);

        DiagFields Fields(WbAcceptedItem row) => ItemFields(row, rescan.ScanWallMs)
            .Add("qr_age_ms", rescan.QrAgeMs)
            .Add("waited_ms", waitedMs)
            .Add("tryon", onTryOn)
            .Add("tryon_skipped", tryOnSkipped);

        if (onTryOn)
        {
            MarkNonAcceptance(rescan.ScanTimestamp);
            if (DiagLog.Enabled)
                LogDecision(rescan.ScanNo, rescan.LookupText, "rescan-tryon-late", false, true, Fields(rescan.Item));
            _currentStatusPayload = rescan.Item.Cell.ToString();
            SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
            return;
        }

        var linkSkipped = false;
        var link = rescan.Item.IsCourierStatus
            ? WbCourierLink.None
            : lookup.GetCourierLink(rescan.Item.ItemUid, out linkSkipped);
        var current = rescan.Item;
        if (!linkSkipped && link == WbCourierLink.None)
        {
            var recent = lookup.FindRecentByCode(rescan.LookupText, rescan.LookupNumber, out var recentSkipped);
            if (!recentSkipped && recent != null
                               && string.Equals(recent.ItemUid, rescan.Item.ItemUid, StringComparison.Ordinal))
                current = recent;
        }

        if (link != WbCourierLink.None || current.IsCourierStatus)
        {
            MarkNonAcceptance(rescan.ScanTimestamp);
            if (DiagLog.Enabled)
            {
                LogDecision(rescan.ScanNo, rescan.LookupText, "clientqr-courier", false, true,
                    Fields(current).AddPairs(DescribeCourierForLog(current.ItemUid, link)));
            }
            SetStatus(RuntimeStatusKind.CourierReturn, null, force: true);
            return;
        }

        if (!current.IsInStock)
        {
            if (DiagLog.Enabled)
            {
                LogDecision(rescan.ScanNo, rescan.LookupText, "clientqr-changed", false, true,
                    Fields(current).Add("status_text", WbStatusText.Describe(current.Status)));
            }
            _currentStatusPayload = WbStatusText.Describe(current.Status);
            SetStatus(RuntimeStatusKind.NotAcceptance, null, force: true);
            return;
        }

        if (IsReturnsWorkflow(out var returnsReason, rescan.Section))
        {
            MarkNonAcceptance(rescan.ScanTimestamp);
            if (DiagLog.Enabled)
            {
                LogDecision(rescan.ScanNo, rescan.LookupText, "clientqr-returns", false, true,
                    Fields(current).Add("reason", returnsReason));
            }
            _currentStatusPayload = "Возвраты";
            SetStatus(RuntimeStatusKind.OtherSection, null, force: true);
            return;
        }

        if (IsFreshAcceptance(current, rescan.ScanWallMs))
        {
            MarkAcceptance(rescan.ScanTimestamp);
            Emit(current, "rescan", rescan.ScanTimestamp, rescan.ScanNo, rescan.LookupText, "fresh-clientqr",
                DiagLog.Enabled ? Fields(current).Add("link_skipped", linkSkipped) : null);
            return;
        }

        if (!AllowRescanPrint(current, rescan.Acceptance, "clientqr", token, out var skipKind, out var gate))
        {
            if (DiagLog.Enabled)
            {
                LogDecision(rescan.ScanNo, rescan.LookupText, skipKind, false, true,
                    Fields(current).AddPairs(gate?.ToString()));
            }
            _currentStatusPayload = current.Cell.ToString();
            SetStatus(RuntimeStatusKind.AlreadyAccepted, null, force: true);
            return;
        }

        Emit(current, "rescan", rescan.ScanTimestamp, rescan.ScanNo, rescan.LookupText, "rescan-clientqr",
            DiagLog.Enabled ? Fields(current).Add("link_skipped", linkSkipped).AddPairs(gate?.ToString()) : null);
    }

    /// <summary>
    /// Queues a section check. The first read is 1.5 s after queuing and the deadline is 5 s. At
    /// most 20 checks wait, and the oldest is dropped and logged.
    /// </summary>
    private void QueueSectionCheck(string lookupText, long? lookupNumber, WbScanCapture scan, WbSection section,
        long scanNo, bool dbs = false)
    {
        var now = Environment.TickCount64;
        SectionCheck? dropped = null;
        lock (_lock)
        {
            _sectionChecks.Add(new SectionCheck(lookupText, lookupNumber, scan.WallUnixMs, scan.FinalizedTimestamp, section)
            {
                QueuedTicks = now,
                NextCheckTicks = now + 1500,
                DeadlineTicks = now + 5000,
                ScanNo = scanNo,
                Dbs = dbs
            });
            if (_sectionChecks.Count > 20)
            {
                dropped = _sectionChecks[0];
                _sectionChecks.RemoveAt(0);
            }
        }

        if (dropped != null && DiagLog.Enabled)
        {
            LogDecision(dropped.ScanNo, dropped.LogCode, "section-check-dropped", false, true, new DiagFields()
                .Add("note", "очередь самопроверок переполнена"));
        }
    }

    /// <summary>
    /// Drops checks more than 5 s past their deadline, logging them only with diagnostics on. Then
    /// it runs the checks that are due, outside the lock. A sticker check counts as accepted when
    /// the row is in stock, not yet synced, and accepted within 5 s of the scan. It then prints
    /// unless it is courier work or was printed recently.
    /// </summary>
    private void CheckSectionChecks(CancellationToken token)
    {
        var now = Environment.TickCount64;
        SectionCheck[] due;
        SectionCheck[]? expired;
        lock (_lock)
        {
            if (_sectionChecks.Count == 0) return;
            expired = DiagLog.Enabled
                ? _sectionChecks.Where(check => now >= check.DeadlineTicks + 5000).ToArray()
                : null;
            _sectionChecks.RemoveAll(check => now >= check.DeadlineTicks + 5000);
            due = _sectionChecks.Where(check => now >= check.NextCheckTicks).ToArray();
        }

        if (expired != null)
        {
            foreach (var check in expired)
            {
                LogDecision(check.ScanNo, check.LogCode, "section-check-expired", false, true, new DiagFields()
                    .Add("note", "база была занята дольше срока"));
            }
        }

        if (due.Length == 0) return;

        foreach (var check in due)
        {
            token.ThrowIfCancellationRequested();
            var lookup = _dbLookup;
            if (lookup == null) return;

            if (check.Dbs)
            {
                CheckDbsSectionCheck(check, lookup, now);
                continue;
            }

            var item = lookup.FindRecentByCode(check.LookupText, check.LookupNumber, out var readSkipped);
            if (readSkipped && now < check.DeadlineTicks + 5000)
            {
                check.NextCheckTicks = now + 250;
                continue;
            }

            // HasSyncedColumn == false means the database cannot show sync state, so every row
            // counts as unsynced.
            var unsynced = lookup.HasSyncedColumn == false || (item != null && item.IsPendingAcceptance);
            var accepted = item != null && item.IsInStock && unsynced && item.AcceptanceUnixMs.HasValue
                           && Math.Abs(item.AcceptanceUnixMs.Value - check.ScanWallMs) <= 5000;

            if (accepted && item != null)
            {
                lock (_lock) _sectionChecks.Remove(check);
                var link = item.IsCourierStatus ? WbCourierLink.None : lookup.GetCourierLink(item.ItemUid);
                if (item.IsCourierStatus || link != WbCourierLink.None)
                {
                    if (DiagLog.Enabled)
                    {
                        LogDecision(check.ScanNo, check.LookupText, "section-check-courier", false, true,
                            ItemFields(item, check.ScanWallMs)
                                .Add("section", check.Section.ToString())
                                .AddPairs(DescribeCourierForLog(item.ItemUid, link)));
                    }
                    continue;
                }

                bool recentPrint;
                lock (_lock)
                {
                    // A print less than 15 s before the check was queued, or any time after it,
                    // means the label already exists.
                    recentPrint = _printedItems.TryGetValue(item.ItemUid, out var printedTicks)
                                  && printedTicks >= check.QueuedTicks - 15_000;
                }

                if (recentPrint)
                {
                    if (DiagLog.Enabled)
                    {
                        LogDecision(check.ScanNo, check.LookupText, "section-check-recent-print", false, true,
                            ItemFields(item, check.ScanWallMs).Add("section", check.Section.ToString()));
                    }
                    continue;
                }

                var hits = NoteSectionCheckHit(now, out var paused);
                var fields = DiagLog.Enabled
                    ? ItemFields(item, check.ScanWallMs)
                        .Add("item", MaskCode(item.ItemUid))
                        .Add("section", check.Section.ToString())
                        .Add("window_errors", hits)
                        .Add("window_paused_min", paused ? 10 : 0)
                        .Add("delay_ms", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - check.ScanWallMs)
                    : null;
                MarkAcceptance(check.FinalizedTimestamp);
                Emit(item, "section-check", check.FinalizedTimestamp, check.ScanNo, check.LookupText, "section-check", fields);
            }
            else if (now < check.DeadlineTicks)
            {
                check.NextCheckTicks = Math.Min(now + 1000, check.DeadlineTicks);
            }
            else
            {
                if (DiagLog.Enabled)
                {
                    var fields = item == null ? new DiagFields() : ItemFields(item, check.ScanWallMs);
                    fields.Add("section", check.Section.ToString())
                        .Add("result", readSkipped ? "db-unreadable" : item == null ? "no-row" : "not-accepted")
                        .Add("note", readSkipped ? "базу так и не удалось прочитать" : $"раздел {check.Section} верный");
                    LogDecision(check.ScanNo, check.LookupText, "section-check-ok", false, true, fields);
                }
                lock (_lock) _sectionChecks.Remove(check);
            }
        }
    }

    /// <summary>
    /// Records a section-check hit and counts the hits in the last 10 minutes. Two or more pause
    /// section blocking for 10 minutes from now. For example, hits at 0 and 4 minutes pause it
    /// until 14 minutes; a single hit after 11 quiet minutes counts as 1 and does not.
    /// </summary>
    private int NoteSectionCheckHit(long now, out bool pauseWindow)
    {
        int hits;
        lock (_lock)
        {
            _sectionCheckHits.Enqueue(now);
            while (_sectionCheckHits.Count > 0 && now - _sectionCheckHits.Peek() > 600_000)
                _sectionCheckHits.Dequeue();
            hits = _sectionCheckHits.Count;
        }

        pauseWindow = hits >= 2;
        if (pauseWindow)
            Interlocked.Exchange(ref _sectionBlockingPausedUntilTicks, now + 600_000);
        return hits;
    }

    /// <summary>
    /// DB-only polling. It reads up to 16 new rows from the watermark and drops those already
    /// handled at the watermark millisecond. It then advances the watermark to the newest
    /// acceptance time and remembers the uids at that time. More than 5 rows is a bulk sync and
    /// prints nothing. Otherwise each in-stock row accepted within the last 20 s is emitted. Its
    /// acceptance time decides the print pause, because there is no scan time.
    /// </summary>
    private void PollFreshAcceptances()
    {
        if (_dbLookup == null) return;

        var rows = _dbLookup.GetFreshAcceptances(_dbOnlyWatermarkMs, 16);
        // Rows exactly at the watermark may have been emitted already. Only uids recorded in
        // _dbOnlySeenAtWatermark are removed, so a new row sharing that millisecond still comes
        // through.
        rows.RemoveAll(row => row.AcceptanceUnixMs == _dbOnlyWatermarkMs && _dbOnlySeenAtWatermark.Contains(row.ItemUid));
        if (rows.Count == 0) return;

        var watermark = _dbOnlyWatermarkMs;
        foreach (var row in rows)
        {
            if (row.AcceptanceUnixMs.HasValue && row.AcceptanceUnixMs.Value > watermark)
                watermark = row.AcceptanceUnixMs.Value;
        }

        if (watermark != _dbOnlyWatermarkMs)
        {
            _dbOnlySeenAtWatermark.Clear();
            _dbOnlyWatermarkMs = watermark;
        }

        foreach (var row in rows)
        {
            if (row.AcceptanceUnixMs == watermark)
                _dbOnlySeenAtWatermark.Add(row.ItemUid);
        }

        // The watermark has already moved past these rows, so a skipped bulk batch is not read
        // again.
        if (rows.Count > 5)
        {
            DiagLog.Event("WB.DB", $"event=db-only-bulk rows={rows.Count} note=skipped-sync");
            return;
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var row in rows)
        {
            if (!row.IsInStock || !row.AcceptanceUnixMs.HasValue) continue;
            if (nowMs - row.AcceptanceUnixMs.Value > LateWindowMs) continue;
            var fields = DiagLog.Enabled ? ItemFields(row).Add("item", MaskCode(row.ItemUid)) : null;
            Emit(row, "db-only", Stopwatch.GetTimestamp(), 0, string.Empty, "db-only", fields,
                PrintPause.TicksFromUtc(row.AcceptanceUnixMs.Value));
        }
    }

    /// <summary>
    /// Scan handling waits at least 150 ms so the app has a chance to finish its write.
    /// </summary>
    private long WaitForWriteWindow(CancellationToken token)
    {
        return WaitForWriteWindow(token, 150);
    }

    /// <summary>
    /// Waits only when reads can block the app's writer. It returns once no write has been in
    /// progress for 60 ms and at least minMs has passed, or at 700 ms in any case. For example,
    /// with minMs 150 and a write running until 200 ms, quiet starts at 200 and it returns at about
    /// 260 ms.
    /// </summary>
    private long WaitForWriteWindow(CancellationToken token, int minMs)
    {
        if (_dbLookup?.ReadsCanBlockWriter != true) return 0;

        var startTicks = Environment.TickCount64;
        long quietSinceTicks = 0;
        while (true)
        {
            var nowTicks = Environment.TickCount64;
            var waitedMs = nowTicks - startTicks;
            if (waitedMs >= 700) return waitedMs;

            if (_dbLookup?.IsWriteInProgress() ?? false)
            {
                quietSinceTicks = 0;
            }
            else
            {
                if (quietSinceTicks == 0) quietSinceTicks = nowTicks;
                if (waitedMs >= minMs && nowTicks - quietSinceTicks >= 60) return waitedMs;
            }

            if (token.WaitHandle.WaitOne(15))
                token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Returns the section for a sticker scan. Issue or Returns readings older than 500 ms are not
    /// trusted: a fresh walk is requested and awaited for up to 700 ms. A timeout gives Unknown, so
    /// a stale reading cannot block an acceptance scan.
    /// </summary>
    private static WbSection ResolveSectionForScan(CancellationToken token)
    {
        var section = RefreshSection(5000);
        if (section is not (WbSection.Issue or WbSection.Returns)) return section;

        WbSectionSniffer.GetSection(out var oldAgeMs, out _);
        if (oldAgeMs <= 500) return section;

        var startTicks = Environment.TickCount64;
        WbSectionSniffer.RefreshAsync(WbWindowLocator.GetForegroundWindowHandle());
        while (Environment.TickCount64 - startTicks < 700)
        {
            if (token.WaitHandle.WaitOne(20))
                token.ThrowIfCancellationRequested();
            var current = WbSectionSniffer.GetSection(out var ageMs, out _);
            // A reading whose age is within the time waited was taken after the refresh began.
            if (ageMs <= Environment.TickCount64 - startTicks)
            {
                if (current != section)
                    DiagLog.Event("WB.SECTION", $"event=recheck was={section} now={current} old_age_ms={oldAgeMs}");
                return current;
            }
        }

        DiagLog.Event("WB.SECTION", $"event=recheck-timeout was={section} old_age_ms={oldAgeMs} used=Unknown");
        return WbSection.Unknown;
    }

    /// <summary>
    /// Requests a background refresh when the reading is older than maxAgeMs, but still returns it
    /// if it is at most 5 s old. The refresh only serves later calls.
    /// </summary>
    private static WbSection RefreshSection(int maxAgeMs)
    {
        var section = WbSectionSniffer.GetSection(out var ageMs, out _);
        if (ageMs > maxAgeMs)
            WbSectionSniffer.RefreshAsync(WbWindowLocator.GetForegroundWindowHandle());
        if (ageMs > 5000) return WbSection.Unknown;
        return section;
    }

    /// <summary>
    /// Returns workflow holds if a box sticker was scanned within 5 minutes and after the last
    /// acceptance (unless the section is Acceptance), or if the database logged a return within 2
    /// minutes that is newer than the last acceptance. reason is filled for the log either way.
    /// </summary>
    private bool IsReturnsWorkflow(out string reason, WbSection section = WbSection.Unknown)
    {
        var now = Environment.TickCount64;
        if (section != WbSection.Acceptance && _lastBoxScanTicks > _lastAcceptanceTicks && now - _lastBoxScanTicks <= 300_000)
        {
            reason = $"наклейку коробки сканировали {(now - _lastBoxScanTicks) / 1000} с назад";
            return true;
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var lastReturnMs = _dbLookup?.GetLastReturnUnixMs() ?? 0;
        if (lastReturnMs > 0)
        {
            var ageMs = nowMs - lastReturnMs;
            // ageMs below 0 means the return time is ahead of the clock, and it is ignored.
            if (ageMs >= 0 && ageMs <= 120_000 && lastReturnMs > _lastAcceptanceWallMs)
            {
                reason = $"WB Point уложил возврат {ageMs / 1000} с назад";
                return true;
            }
        }

        reason = "возвратов не видно";
        return false;
    }

    /// <summary>
    /// Delays the courier-link read until the app has had time to write a courier task. It waits
    /// until 700 ms after the scan, or 400 ms if no write is in progress, and stops early when
    /// another scan is waiting. Waits are 5–20 ms, so at 250 ms the step is clamp(150, 5, 20) = 20.
    /// The courier-link read runs once the wait ends.
    /// </summary>
    private WbCourierLink RecheckCourierTask(WbAcceptedItem item, WbScanCapture scan, CancellationToken token,
        out long elapsedMs, out bool skipped)
    {
        skipped = false;
        var lookup = _dbLookup;
        if (lookup == null || item.IsCourierStatus)
        {
            elapsedMs = (long)ElapsedMillisecondsSince(scan.FinalizedTimestamp);
            return WbCourierLink.None;
        }

        while (true)
        {
            var queue = _scanQueue;
            if (queue != null && queue.Count > 0) break;

            var sinceScanMs = ElapsedMillisecondsSince(scan.FinalizedTimestamp);
            if (sinceScanMs >= 700 || (sinceScanMs >= 400 && !lookup.IsWriteInProgress())) break;

            var waitMs = (int)Math.Clamp(400d - sinceScanMs, 5d, 20d);
            if (token.WaitHandle.WaitOne(waitMs))
                token.ThrowIfCancellationRequested();
            RunDueLateChecks(token);
        }

        elapsedMs = (long)ElapsedMillisecondsSince(scan.FinalizedTimestamp);
        return lookup.GetCourierLink(item.ItemUid, out skipped);
    }

    /// <summary>
    /// Courier details for the log. During an active write it does not read and returns "?", so
    /// logging cannot block the app. knownLink avoids a second link read.
    /// </summary>
    private string DescribeCourierForLog(string itemUid, WbCourierLink? knownLink = null)
    {
        var lookup = _dbLookup;
        if (!DiagnosticService.IsEnabled || lookup == null) return string.Empty;
        if (lookup.IsWriteInProgress()) return "courier=? courier_note=wb-writing";

        try
        {
            var link = knownLink ?? lookup.GetCourierLink(itemUid);
            var courier = link switch
            {
                WbCourierLink.DeliveryTask => "task " + lookup.DescribeCourierDelivery(itemUid),
                WbCourierLink.CourierGoods => "courier_goods",
                WbCourierLink.CourierDeclined => "declined",
                WbCourierLink.Returned => "returned",
                _ => "no"
            };
            var updatedMs = lookup.GetLastCourierDeliveryUpdateUnixMs();
            var updatedAge = updatedMs > 0
                ? ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - updatedMs) / 1000).ToString(CultureInfo.InvariantCulture)
                : "-";
            return "courier=" + courier + " cd_upd_age_s=" + updatedAge;
        }
        catch (Exception ex)
        {
            return "courier=? courier_note=" + ex.GetType().Name;
        }
    }

    private string DescribeSectionForLog(WbSection used)
    {
        var section = WbSectionSniffer.GetSection(out var ageMs, out var marker, out var raw, out var rawMarker, out var hint);
        var pausedMs = Interlocked.Read(ref _sectionBlockingPausedUntilTicks) - Environment.TickCount64;
        return new DiagFields()
            .Add("section", section.ToString())
            .Add("sec_marker", marker)
            .Add("sec_age_ms", ageMs == long.MaxValue ? "-" : ageMs.ToString(CultureInfo.InvariantCulture))
            .Add("raw", raw.ToString())
            .Add("raw_marker", rawMarker)
            .Add("paused_s", pausedMs > 0 ? pausedMs / 1000 : 0)
            .Add("hint", hint)
            .Add("used", used.ToString())
            .ToString();
    }

    /// <summary>
    /// Describes a capture without its value: length, character shape, timing and device.
    /// </summary>
    private static string DescribeCaptureForLog(WbScanCapture scan)
    {
        var fields = new DiagFields().Add("len", scan.Length).Add("shape", CodeShape(scan.Code));
        var format = CodeFormatForLog(scan.Code);
        return fields
            .AddPairs(format != null ? "fmt=" + format : null)
            .Add("scan_ms", scan.ScanDurationMs)
            .Add("finalize_gap_ms", scan.FinalizeGapMs)
            .Add("end", scan.EndReason)
            .Add("maxlag_ms", scan.MaxLagMs)
            .Add("mod_resets", scan.ModifierResets)
            .Add("dev", scan.Device)
            .ToString();
    }

    internal static string CodeShape(string? code)
    {
        return CodeShape(code, false);
    }

    /// <summary>
    /// Maps each of at most 64 characters to D (digit), U (upper), L (lower) or S (other), keeping
    /// ShapeMarks characters when keepMarks is set. For example "Ab1-" gives "ULDS", or "ULD-" with
    /// keepMarks.
    /// </summary>
    internal static string CodeShape(string? code, bool keepMarks)
    {
        if (string.IsNullOrEmpty(code)) return string.Empty;

        var length = Math.Min(code.Length, 64);
        var shape = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            var ch = code[i];
            shape.Append(char.IsDigit(ch) ? 'D'
                : char.IsUpper(ch) ? 'U'
                : char.IsLower(ch) ? 'L'
                : keepMarks && ShapeMarks.Contains(ch) ? ch
                : 'S');
        }
        return shape.ToString();
    }

    /// <summary>
    /// Adds a marked shape only for codes that are not 9 characters long and contain something
    /// other than letters and digits.
    /// </summary>
    private static string? CodeFormatForLog(string? code)
    {
        if (string.IsNullOrEmpty(code) || code.Length == 9 || code.All(char.IsLetterOrDigit))
            return null;
        return CodeShape(code, true);
    }

    private void LogScan(long scanNo, WbScanCapture scan, WbScanKind? kind, string? code, bool foreground,
        WbSection? section, DiagFields? extra)
    {
        var fields = new DiagFields()
            .Add("scan", scanNo)
            .Add("code", MaskCode(code))
            .Add("kind", kind?.ToString())
            .AddPairs(DescribeCaptureForLog(scan))
            .Add("queue_ms", ElapsedMillisecondsSince(scan.FinalizedTimestamp))
            .Add("wnd", foreground ? "fg" : "bg")
            .AddPairs(extra?.ToString());
        if (section.HasValue)
        {
            fields.AddPairs(DescribeSectionForLog(section.Value))
                .AddPairs(WbSectionSniffer.GetScreenForLog());
        }
        DiagLog.Event("WB.SCAN", fields);
    }

    /// <summary>
    /// Every final decision that does not print counts as a skip in DiagCounters.
    /// </summary>
    private void LogDecision(long scanNo, string? code, string kind, bool print, bool final, DiagFields? fields)
    {
        if (!print && final)
            DiagCounters.Skip();

        var lookup = _dbLookup;
        var reads = lookup?.ReadStats ?? default;
        DiagLog.Event("WB.DECISION", new DiagFields()
            .Add("scan", scanNo)
            .Add("code", MaskCode(code))
            .Add("kind", kind)
            .Add("print", print)
            .AddPairs(fields?.ToString())
            .Add("db_discarded", lookup == null ? "-" : reads.Discarded.ToString(CultureInfo.InvariantCulture))
            .Add("db_deferred", lookup == null ? "-" : reads.Deferred.ToString(CultureInfo.InvariantCulture)));
    }

    private static DiagFields ItemFields(WbAcceptedItem item)
    {
        return new DiagFields()
            .Add("cell", item.Cell)
            .Add("status", item.Status)
            .Add("synced", item.AcceptanceSynced)
            .Add("matched_by", item.MatchedBy);
    }

    /// <summary>
    /// Reports where a sticker was read from. Plain all-digit stickers report nothing, and other
    /// stickers without a source report "std".
    /// </summary>
    private static DiagFields? StickerFromFields(WbScanKind kind, string code, string? stickerFrom)
    {
        if (stickerFrom != null)
            return new DiagFields().Add("sticker_from", stickerFrom);
        if (kind != WbScanKind.WbSticker || code.Trim().All(char.IsAsciiDigit))
            return null;
        return new DiagFields().Add("sticker_from", "std");
    }

    /// <summary>
    /// acc_delta_ms is the acceptance time minus the scan time, so a value around 0 or positive
    /// suggests the row belongs to this scan.
    /// </summary>
    private static DiagFields ItemFields(WbAcceptedItem item, long scanWallMs)
    {
        return ItemFields(item).Add("acc_delta_ms", item.AcceptanceUnixMs.HasValue
            ? (item.AcceptanceUnixMs.Value - scanWallMs).ToString(CultureInfo.InvariantCulture)
            : "-");
    }

    /// <summary>
    /// The log keeps an 8-character hash of the pick point id, never the id itself.
    /// </summary>
    private static string? ReadPvzHashForLog(WbDatabaseLookup lookup)
    {
        var pickPointId = lookup.ReadPickPointIdForLog();
        if (pickPointId == null) return null;
        var hash = DiagLog.ShortHash(pickPointId, 8);
        DiagSession.RememberPvz(hash);
        return hash;
    }

    /// <summary>
    /// Lists up to 5 other acceptances from 5 s before the scan to 5 s ahead of now, as masked
    /// sticker @ cell, s or u for synced, and the delta to the scan. A failed read gives "?".
    /// </summary>
    private DiagFields OtherFreshFields(long scanWallMs, string? selfItemUid)
    {
        var fields = new DiagFields();
        var lookup = _dbLookup;
        if (lookup == null) return fields.Add("other_fresh", "?");

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rows = lookup.GetAcceptancesForLog(scanWallMs - 5000, nowMs + 5000, scanWallMs, 6);
        if (rows == null) return fields.Add("other_fresh", "?").Add("other_note", "not-read");

        var others = new List<string>(rows.Count);
        foreach (var row in rows)
        {
            if (others.Count >= 5) break;
            if (selfItemUid != null && string.Equals(row.ItemUid, selfItemUid, StringComparison.Ordinal)) continue;
            var deltaMs = row.AcceptanceUnixMs.GetValueOrDefault(scanWallMs) - scanWallMs;
            others.Add(MaskCode(row.Sticker) + "@" + row.Cell.ToString(CultureInfo.InvariantCulture)
                       + (row.Synced ? "s" : "u") + (deltaMs >= 0 ? "+" : string.Empty)
                       + deltaMs.ToString(CultureInfo.InvariantCulture));
        }

        return fields.Add("other_fresh", others.Count == 0 ? "none" : string.Join(",", others));
    }

    private DiagFields SurplusFields(PendingScan scan, WbAcceptedItem? item)
    {
        static string Flag(bool? value) => value.HasValue ? (value.Value ? "1" : "0") : "?";

        var info = _dbLookup?.GetSurplusInfoForLog(item?.ItemUid, scan.LookupText, scan.LookupNumber);
        return new DiagFields()
            .Add("has_pending", Flag(info?.Pending))
            .Add("has_surplus", Flag(info?.Surplus))
            .Add("surplus_cell0", info != null && info.Surplus == false ? "-" : Flag(info?.SurplusNoCell));
    }

    /// <summary>
    /// A reaccept applies only to an in-stock, synced, non-courier row with no acceptance time. The
    /// reaccept time is the pending acceptance time if present, otherwise the parsed status-updated
    /// time. It must be no earlier than 5 s before the scan and no more than 10 minutes ahead of
    /// now. why records the flags, the time source and the signed offset, for example
    /// "flag@pending_ts+120".
    /// </summary>
    private bool IsFreshReaccept(WbAcceptedItem item, long scanWallMs, string lookupText, out string why)
    {
        why = string.Empty;
        var lookup = _dbLookup;
        if (lookup == null || !item.IsInStock || item.AcceptanceUnixMs.HasValue || !item.AcceptanceSynced
            || item.IsCourierStatus)
            return false;

        var info = lookup.GetReacceptInfo(item.ItemUid, lookupText);
        if (info == null || !info.Any) return false;

        var reacceptMs = info.PendingAcceptanceUnixMs ?? ParseStatusUpdatedMs(item.StatusUpdated);
        if (!reacceptMs.HasValue) return false;

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (reacceptMs.Value < scanWallMs - 5000 || reacceptMs.Value > nowMs + 600_000) return false;

        var flag = info.NeedToShowInReaccept ? "flag" : string.Empty;
        var pending = info.Pending ? (info.NeedToShowInReaccept ? "+pending" : "pending") : string.Empty;
        why = flag + pending
                   + (info.PendingAcceptanceUnixMs.HasValue ? "@pending_ts" : "@status_updated")
                   + (reacceptMs.Value - scanWallMs).ToString("+0;-0", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Timestamps without an offset are read as UTC.
    /// </summary>
    private static long? ParseStatusUpdatedMs(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            return null;
        return parsed.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// An entry older than 15 s is removed when checked, so _reacceptPrinted clears itself.
    /// </summary>
    private bool IsReacceptConfirmScan(WbAcceptedItem item, out long ageMs)
    {
        ageMs = 0;
        lock (_lock)
        {
            if (!_reacceptPrinted.TryGetValue(item.ItemUid, out var printedTicks)) return false;
            ageMs = Environment.TickCount64 - printedTicks;
            if (ageMs <= 15_000) return true;
            _reacceptPrinted.Remove(item.ItemUid);
            return false;
        }
    }

    /// <summary>
    /// Treats a reaccept as already printed when the item got a label for the same cell within 15
    /// s. It then records the reaccept, so the app's confirmation scan is also recognised.
    /// </summary>
    private bool IsReacceptAfterRecentPrint(WbAcceptedItem item, out long ageMs)
    {
        ageMs = 0;
        var now = Environment.TickCount64;
        lock (_lock)
        {
            if (!_printedItems.TryGetValue(item.ItemUid, out var printedTicks)
                || !_printedCells.TryGetValue(item.ItemUid, out var printedCell)
                || printedCell != item.Cell)
                return false;
            ageMs = now - printedTicks;
            if (ageMs > 15_000) return false;
            _reacceptPrinted[item.ItemUid] = printedTicks;
            return true;
        }
    }

    /// <summary>
    /// The reaccept time is recorded only when the print is not paused, so a paused reaccept does
    /// not turn the next scan into a confirmation.
    /// </summary>
    private void EmitReaccept(WbAcceptedItem item, long scanTimestamp, long scanNo, string code, string kind,
        DiagFields? decision)
    {
        if (!PrintPause.IsPausedAt(scanTimestamp))
        {
            lock (_lock)
                _reacceptPrinted[item.ItemUid] = Environment.TickCount64;
        }
        Emit(item, "fresh", scanTimestamp, scanNo, code, kind, decision);
    }

    /// <summary>
    /// In stock and accepted no earlier than 5 s before the scan, and no more than 10 minutes ahead
    /// of now. A row with no acceptance time counts only while it is unsynced and pending. For
    /// example, with a scan at 10000, acceptance at 6000 is fresh and 4000 is not.
    /// </summary>
    private static bool IsFreshAcceptance(WbAcceptedItem item, long scanWallMs)
    {
        if (!item.IsInStock) return false;
        if (!item.AcceptanceUnixMs.HasValue)
            return !item.AcceptanceSynced && item.IsPendingAcceptance;
        var acceptedMs = item.AcceptanceUnixMs.Value;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return acceptedMs >= scanWallMs - 5000 && acceptedMs <= nowMs + 600_000;
    }

    /// <summary>
    /// The only path to a label. A print pause at the scan (or at pauseTimestamp) skips it and
    /// shows PrintPaused. The same uid within 1.5 s counts as a duplicate and only shows the cell.
    /// Otherwise the uid and cell are recorded under the lock before NumberDetected and
    /// TryAutoPrint, so a concurrent emit sees the duplicate.
    /// </summary>
    private void Emit(WbAcceptedItem item, string source, long scanTimestamp, long scanNo, string code, string kind,
        DiagFields? decision, long pauseTimestamp = 0)
    {
        var cell = item.Cell.ToString();
        var now = Environment.TickCount64;
        if (PrintPause.IsPausedAt(pauseTimestamp != 0 ? pauseTimestamp : scanTimestamp))
        {
            if (decision != null)
            {
                LogDecision(scanNo, code, kind, false, true, decision
                    .Add("print_pause", true)
                    .Add("emit_ms", ElapsedMillisecondsSince(scanTimestamp)));
            }
            var scanRef = scanNo > 0 ? "s" + scanNo.ToString(CultureInfo.InvariantCulture) : string.Empty;
            PrintPause.NoteSkipped("wb-" + source, scanRef, cell);
            _currentStatusPayload = cell;
            SetStatus(RuntimeStatusKind.PrintPaused, null, force: true);
            return;
        }

        const long duplicateWindowMs = 1500;
        lock (_lock)
        {
            if (_printedItems.TryGetValue(item.ItemUid, out var printedTicks) && now - printedTicks < duplicateWindowMs)
            {
                if (decision != null)
                {
                    LogDecision(scanNo, code, kind, false, true, decision
                        .Add("dup", true)
                        .Add("dup_age_ms", now - printedTicks)
                        .Add("emit_ms", ElapsedMillisecondsSince(scanTimestamp)));
                }
                _currentStatusPayload = cell;
                SetStatus(RuntimeStatusKind.CellFound, null, force: true);
                return;
            }

            _printedItems[item.ItemUid] = now;
            _printedCells[item.ItemUid] = item.Cell;
        }

        _currentStatusPayload = cell;
        SetStatus(RuntimeStatusKind.CellFound, null, force: true);
        if (decision != null)
            LogDecision(scanNo, code, kind, true, true, decision.Add("emit_ms", ElapsedMillisecondsSince(scanTimestamp)));
        NumberDetected?.Invoke(this, cell);
        TryAutoPrint(cell, source, scanNo, ResolveAcceptedAt(item, scanTimestamp));
    }

    /// <summary>
    /// Uses the row's acceptance time, capped at now, as the label time. It falls back to the scan
    /// time when there is no acceptance time, when it is 0 or below, or when it is more than 60 s
    /// ahead of now.
    /// </summary>
    private static DateTime ResolveAcceptedAt(WbAcceptedItem item, long scanTimestamp)
    {
        var scannedAt = DateTime.Now.AddMilliseconds(-ElapsedMillisecondsSince(scanTimestamp));
        if (!item.AcceptanceUnixMs.HasValue) return scannedAt;

        var acceptedMs = item.AcceptanceUnixMs.Value;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (acceptedMs > nowMs + 60_000 || acceptedMs <= 0) return scannedAt;
        return DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(acceptedMs, nowMs)).LocalDateTime;
    }

    /// <summary>
    /// Gates in order: auto-print setting, licence, cell filter, then the per-cell circuit breaker.
    /// Each skip is logged with its reason. Only the moment the breaker trips changes the visible
    /// status.
    /// </summary>
    private void TryAutoPrint(string cellStr, string source, long scanNo, DateTime acceptedAt)
    {
        var printSource = "wb-" + source;
        var scanRef = scanNo > 0 ? "s" + scanNo.ToString(CultureInfo.InvariantCulture) : string.Empty;
        if (!_printService.Settings.AutoPrint)
        {
            PrintService.LogPrintSkipped(printSource, scanRef, cellStr, "autoprint-off", null);
            return;
        }

        if (!_printService.IsLicensed)
        {
            PrintService.LogPrintSkipped(printSource, scanRef, cellStr, "license", null);
            return;
        }

        var (isValid, _, reason) = _printService.EvaluateNumber(cellStr);
        if (!isValid)
        {
            PrintService.LogPrintSkipped(printSource, scanRef, cellStr, "filter", reason ?? "invalid");
            return;
        }

        var gate = RegisterAutoPrintAttempt(cellStr);
        if (gate == AutoPrintGateResult.SuppressedNow)
        {
            PrintService.LogPrintSkipped(printSource, scanRef, cellStr, "circuit-breaker", $"{AutoPrintSuppressSeconds} s");
            SetStatus(RuntimeStatusKind.Error, pridevio.Helpers.Messages.WbMonitor.PrintSuppressed(cellStr), force: true);
            return;
        }

        if (gate == AutoPrintGateResult.InCooldown)
        {
            PrintService.LogPrintSkipped(printSource, scanRef, cellStr, "cooldown", null);
            return;
        }

        _printService.PrintNumberAsync(cellStr, printSource, scanRef, null, acceptedAt);
    }

    /// <summary>
    /// Keeps a 30 s sliding window of attempts per cell. With 20 attempts already in the window,
    /// this attempt trips a 120 s suppression. Later attempts get InCooldown until it expires, and
    /// then the history for that cell starts empty.
    /// </summary>
    private AutoPrintGateResult RegisterAutoPrintAttempt(string cellStr)
    {
        var now = Environment.TickCount64;
        lock (_lock)
        {
            if (_autoPrintSuppressedUntil.TryGetValue(cellStr, out var suppressedUntil))
            {
                if (now < suppressedUntil) return AutoPrintGateResult.InCooldown;
                _autoPrintSuppressedUntil.Remove(cellStr);
                _recentAutoPrintTimes.Remove(cellStr);
            }

            if (!_recentAutoPrintTimes.TryGetValue(cellStr, out var times))
            {
                times = new Queue<long>();
                _recentAutoPrintTimes[cellStr] = times;
            }

            while (times.Count > 0 && now - times.Peek() > 30_000)
                times.Dequeue();

            if (times.Count >= 20)
            {
                _autoPrintSuppressedUntil[cellStr] = now + AutoPrintSuppressSeconds * 1000L;
                return AutoPrintGateResult.SuppressedNow;
            }

            times.Enqueue(now);
            return AutoPrintGateResult.Allowed;
        }
    }

    /// <summary>
    /// The caller must hold _lock.
    /// </summary>
    private void ResetAutoPrintGateLocked()
    {
        _recentAutoPrintTimes.Clear();
        _autoPrintSuppressedUntil.Clear();
    }

    /// <summary>
    /// Drops print records older than 10 minutes, removing uid and cell together so the two
    /// dictionaries stay in step.
    /// </summary>
    private void ExpirePrintedItems()
    {
        var now = Environment.TickCount64;
        lock (_lock)
        {
            if (_printedItems.Count == 0) return;
            foreach (var itemUid in _printedItems.Where(p => now - p.Value > 600_000).Select(p => p.Key).ToList())
            {
                _printedItems.Remove(itemUid);
                _printedCells.Remove(itemUid);
            }
        }
    }

    /// <summary>
    /// A null payload keeps the current one. Without force, text identical to the last published
    /// text is not raised again.
    /// </summary>
    private void SetStatus(RuntimeStatusKind statusKind, string? payload, bool force)
    {
        _currentStatusKind = statusKind;
        if (payload != null)
            _currentStatusPayload = payload;

        var text = GetCurrentStatusText();
        if (!force && string.Equals(text, _lastPublishedStatusText, StringComparison.Ordinal)) return;
        _lastPublishedStatusText = text;
        StatusChanged?.Invoke(this, text);
    }

    private static string BuildWindowStatus(WbWindowState state)
    {
        return state switch
        {
            WbWindowState.NotRunning => pridevio.Helpers.Messages.WbMonitor.StatusWbNotRunning,
            WbWindowState.NotForeground => pridevio.Helpers.Messages.WbMonitor.StatusWbNotForeground,
            _ => pridevio.Helpers.Messages.WbMonitor.StatusWbReady
        };
    }

    internal static void LogWbError(string message)
    {
        s_log.Log(message);
    }

    internal static void FlushDiagLog(int timeoutMs)
    {
        if (DiagLog.Enabled)
            s_log.Flush(timeoutMs);
    }

    /// <summary>
    /// Keeps only the last 4 characters, so "12345678" becomes "****5678". Values of 4 characters
    /// or fewer are returned as they are.
    /// </summary>
    private static string MaskCode(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length > 4)
            return new string('*', value.Length - 4) + value.Substring(value.Length - 4);
        return value;
    }

    /// <summary>
    /// Milliseconds since a Stopwatch timestamp, converted with Stopwatch.Frequency.
    /// </summary>
    private static double ElapsedMillisecondsSince(long timestamp)
    {
        return (Stopwatch.GetTimestamp() - timestamp) * 1000d / Stopwatch.Frequency;
    }

    private static string DescribeWalkWait(WalkWait wait, WbSection full, long fullAgeMs, bool otherAfterFull,
        bool windowAfterFull)
    {
        var fields = new DiagFields()
            .Add("walk_after", wait.After)
            .Add("walk_ms", wait.AfterWalkMs)
            .Add("walk_nodes", wait.AfterNodes)
            .Add("walks_cut", wait.CutWalks);
        if (!wait.Walked)
        {
            fields.Add("last_full", full.ToString())
                .Add("last_full_age_s", fullAgeMs < 0 ? "-" : (fullAgeMs / 1000).ToString(CultureInfo.InvariantCulture))
                .Add("other_after_full", otherAfterFull)
                .Add("window_after_full", windowAfterFull);
        }
        return fields.ToString();
    }

    /// <summary>
    /// A row matched by one of these two full-code ways can be trusted as the scanned item even
    /// when the normal lookup missed it.
    /// </summary>
    private static bool IsFullScanMatch(WbAcceptedItem item)
    {
        return item.MatchedBy is "sticker_code/shk_code" or "scanned_code";
    }

    /// <summary>
    /// Keep-alive walks run at least this far apart unless the window state changes.
    /// </summary>
    private const int InitialSectionWalkIntervalMs = 30_000;
}
