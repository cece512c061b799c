/*
 * Keeps the licence state for the running app: the constructor loads the cached licence and judges
 * it offline, a background loop verifies it online at each heartbeat, and user calls activate,
 * reset or recover a key. Every outcome goes through ApplyStateAsync, which decides under one lock
 * whether the answer is still current, replaces the in-memory cache and snapshot, appends to a
 * bounded audit list, optionally persists under a semaphore, and raises the change events on the
 * UI dispatcher. Sequence numbers, an applied-answers counter and a store epoch stop a slow or
 * older answer from overwriting a newer one. Offline judgement measures the time since the last
 * successful online check against the policy limits. A monotonic-clock comparison catches a wall
 * clock that was set back. Marker files on disk keep a deliberate reset from being undone by
 * automatic recovery after an update.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services.Usage;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace pridevio.Services;

public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Minimum gap, counted from the cache's CachedAtUtc, before a background check retries when
    /// the offline state it evaluated is a network error.
    /// </summary>
    private static readonly TimeSpan NetworkRetryDelay = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Each async flow carries its own reason label, so the timer loop, user calls and the
    /// time-change handler tag their snapshots without overwriting one another; values set inside
    /// an awaited method do not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<string> s_reason = new();
    /// <summary>
    /// Set along the path a verify takes, then read by NewSnapshot in the same flow, so the
    /// snapshot records how its state was reached.
    /// </summary>
    private static readonly AsyncLocal<string> s_check = new(); // "online" | "offline" | "online-failed" | "none"

    /// <summary>
    /// Cap on the in-memory audit list; TruncateAudit drops the oldest entries beyond it.
    /// </summary>
    private const int MaxAuditEntries = 200;
    /// <summary>
    /// How far the wall clock may fall behind the monotonic clock between two samples before the
    /// change counts as the clock being set back.
    /// </summary>
    private static readonly TimeSpan BackwardsTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum wait, measured from the last completed network time check, before
    /// DetectTimeManipulation starts another one.
    /// </summary>
    private static readonly TimeSpan NtpCheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Запас для сверки: сервер сравнивает возраст с секундным округлением, клиент берёт разницу UTC.
    /// </summary>
    private static readonly TimeSpan UsageV2OfflineMargin = TimeSpan.FromMinutes(30);

    private readonly ILicenseStore _store;
    private readonly ILicenseBackend _backend;
    private readonly LicensePolicy _policy;
    private readonly TimeSpan _initialDelay;
    /// <summary>
    /// Guards _cache, _snapshot, the audit list and the sequence floor, counter and epoch fields;
    /// store I/O never runs while it is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Cancelled by Dispose to stop the monitor loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null when the constructing thread has no dispatcher; Notify then raises events on the
    /// calling thread.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher;
    private readonly System.Collections.Generic.List<LicenseAuditEntry> _auditTrail = new();
    /// <summary>
    /// Serialises store writes and resets, so a save and a reset cannot interleave on disk.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);

    /// <summary>
    /// UTC ticks of the last finished network time check, written from a background task and so
    /// read and written through Interlocked; zero means none has run yet.
    /// </summary>
    private long _lastNtpCheckTimeTicks = 0;
    /// <summary>
    /// Sticky: once set, DetectTimeManipulation keeps returning true until a successful online
    /// answer clears it.
    /// </summary>
    private volatile bool _timeManipulationDetected = false;
    /// <summary>
    /// Wall time and TickCount64 are sampled as a pair; the next sample compares how far each has
    /// moved since.
    /// </summary>
    private DateTime _lastValidatedTime = DateTime.UtcNow;
    private long _lastValidatedMonotonicMs = Environment.TickCount64;

    /// <summary>
    /// Incremented once for each online request, so a larger number means the request was issued
    /// later.
    /// </summary>
    private long _onlineSeq;
    /// <summary>
    /// Floor below which an online answer is refused as stale; raised by accepted answers and
    /// pushed past every issued number by a superseding action.
    /// </summary>
    private long _minAcceptedSeq;
    /// <summary>
    /// Counts accepted deciding answers and superseding actions; a path that copied the cache
    /// earlier compares it to learn whether something newer landed in between.
    /// </summary>
    private long _appliedAnswers;
    /// <summary>
    /// Bumped by superseding actions; a save whose state was accepted under an older epoch is
    /// skipped.
    /// </summary>
    private long _storeEpoch;

    private LicenseCache? _cache;
    private LicenseSnapshot _snapshot;
    private Task? _monitorTask;
    private bool _disposed;

    /// <summary>
    /// Test hook awaited right after VerifyAsync copies the cache and before any evaluation, so
    /// another operation can be interleaved at that point.
    /// </summary>
    internal Func<Task>? SelfTestAfterCacheCopy;

    public event EventHandler<LicenseSnapshot>? LicenseSnapshotChanged;

    /// <summary>
    /// Старый контракт «снимок изменился»: передаёт сообщение текущего состояния лицензии.
    /// </summary>
    public event EventHandler<string?>? LicenseStatusChanged;
    /// <summary>
    /// Raised only after a successful, non-revoked user activation, with the trimmed key;
    /// exceptions thrown by handlers are swallowed.
    /// </summary>
    public event EventHandler<string>? ManualActivationSucceeded;

    /// <summary>
    /// Reads the labels of the calling async flow; "-" stands in when a flow never set them.
    /// </summary>
    private static LicenseSnapshot NewSnapshot(License? license, LicenseState state) => new(license, state)
    {
        Reason = s_reason.Value ?? "-",
        Check = s_check.Value ?? "-",
    };

    /// <summary>
    /// Returns the current snapshot reference under the lock; the licence it holds is a clone, not
    /// the cached instance.
    /// </summary>
    public LicenseSnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                return _snapshot;
            }
        }
    }

    /// <summary>Минимальная поддерживаемая версия, которую сервер сообщил в запросе сверки.</summary>
    public string? CachedMinimumSupportedVersion
    {
        get
        {
            lock (_sync)
            {
                return _cache?.MinimumSupportedVersion;
            }
        }
    }

    /// <summary>
    /// Сохраняет минимально поддерживаемую версию в кэше лицензии, чтобы она была известна и без сети.
    /// Не меняет состояния лицензии.
    /// </summary>
    public async Task PersistMinimumSupportedVersionAsync(string? version, CancellationToken ct = default)
    {
        // A blank version is ignored, so a stored value is never cleared through this method.
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        LicenseCache? updated;
        lock (_sync)
        {
            if (_cache is null)
            {
                return;
            }

            // Compared without regard to case, so a value that differs only in letter case causes
            // no store write.
            if (string.Equals(_cache.MinimumSupportedVersion, version, StringComparison.OrdinalIgnoreCase))
            {
                return; // менять нечего — хранилище не трогаем
            }

            // The shared cache is replaced with a new instance instead of being changed in place,
            // so a copy another operation is working on stays as it was.
            updated = new LicenseCache(_cache)
            {
                License = _cache.License is null ? null : CloneLicense(_cache.License),
                MinimumSupportedVersion = version,
            };
            _cache = updated;
        }

        // Written outside the lock and not through ApplyStateAsync, so no snapshot changes and no
        // event is raised.
        await _store.SaveAsync(updated, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the current thread's dispatcher, so constructing on the UI thread makes later events
    /// marshal back to it.
    /// </summary>
    public LicenseService()
        : this(null, null, null, DispatcherQueue.GetForCurrentThread())
    {
    }

    /// <summary>
    /// Any null dependency falls back to the default store, backend or policy.
    /// </summary>
    internal LicenseService(ILicenseStore? store, ILicenseBackend? backend, LicensePolicy? policy, DispatcherQueue? dispatcher)
    {
        _store = store ?? CreateDefaultStore();
        _backend = backend ?? CreateDefaultBackend();
        _policy = policy ?? CreateDefaultPolicy();
        _dispatcher = dispatcher;
        _initialDelay = Constants.License.InitialCheckDelay;

        // Runs the load on the thread pool and blocks on it, so the store's awaits never need to
        // resume on a blocked UI thread.
        var cache = Task.Run(() => _store.LoadAsync()).GetAwaiter().GetResult();
        var state = EvaluateState(cache);
        if (cache != null)
        {
            cache.StateKind = state.Kind;
            // The evaluated last-check time is copied into the in-memory cache so grace is counted
            // from the last successful online check; nothing is saved here.
            if (state.LastCheckedAt is { } andSave)
            {
                // Грейс считается от последней удачной сверки.
                cache.LastOnlineCheckUtc = andSave;
            }
        }

        _cache = cache;
        // The first snapshot carries fixed labels instead of the async-local ones, since no
        // operation produced it.
        _snapshot = new LicenseSnapshot(cache?.License == null ? null : CloneLicense(cache.License), state)
        {
            Reason = "load",
            Check = "cache",
        };
        Notify(_snapshot);

        // A failed subscription is ignored; clock changes are then noticed only by the periodic
        // checks. SystemEvents exists on Windows only (elsewhere its window thread fails).
        try
        {
            if (OperatingSystem.IsWindows()) SystemEvents.TimeChanged += OnSystemTimeChanged;
        }
        catch
        {
        }
        // The monitor loop runs on the thread pool and is stopped through _cts in Dispose.
        _monitorTask = Task.Run(() => MonitorAsync(_cts.Token));
    }

    /// <summary>
    /// Shows an Activating state, asks the backend to activate the trimmed key for this device, and
    /// applies the outcome as a superseding answer so that any verify still in flight is discarded;
    /// failures of every kind end in an applied state rather than an exception, except a blank key.
    /// </summary>
    public async Task<LicenseSnapshot> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException(Messages.LicenseNotFound, nameof(licenseKey));
        }

        licenseKey = licenseKey.Trim();

        s_reason.Value = "user-activate";
        s_check.Value = "online";

        // Applied at once with sequence zero and never persisted, so the interface sees progress
        // whatever the floor is.
        await ApplyTransientStateAsync(LicenseState.Activating(Messages.LicenseActivating)).ConfigureAwait(false);

        var deviceId = SystemInfoService.Instance.GetOrCreateDeviceId();
        // Activation never sends the extra usage payload.
        var context = BuildContext(includeUsageV2: false);
        // Taken before the request, so answers issued later can still outrank this one.
        var seq = NextOnlineSeq();

        try
        {
            var result = await _backend.ActivateAsync(licenseKey, deviceId, context, ct).ConfigureAwait(false);
            if (!result.Success)
            {
                // With no real verdict (a 408, 429 or 5xx status, or no_response) the state is a
                // network error that keeps the cached expiry and last-check time; any other
                // failure is classified by CreateFailureState.
                var state = IsNoLicenseAnswer(result)
                    ? LicenseState.NetworkError(Messages.NetworkError, _cache?.License?.ExpiresAt, _cache?.LastOnlineCheckUtc)
                    : CreateFailureState(result, _cache);
                // Superseding raises the floor above every number issued so far and bumps the
                // epoch, so older answers and pending saves are dropped; the previous cache is
                // kept and nothing is written.
                await ApplyStateAsync(_cache, state, false, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
                return Snapshot;
            }

            if (!result.IsValid)
            {
                await ApplyStateAsync(_cache, BuildRejectedState(result, _cache?.License?.ExpiresAt), false, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
                return Snapshot;
            }

            // The key, device and check time are always set locally; ActivatedAt keeps the
            // server's value when it sent one.
            var license = result.License ?? new License();
            license.Key = licenseKey;
            license.DeviceId = deviceId;
            license.ActivatedAt ??= DateTime.UtcNow;
            license.LastOnlineCheck = DateTime.UtcNow;
            license.IsActive = !result.Revoked && result.IsValid;
            TrialPrices.KeepLast(license, result.License, _cache?.License);

            // A fresh cache replaces the old one, so rejection marks from an earlier key do not
            // carry over.
            var cache = new LicenseCache
            {
                License = CloneLicense(license),
                StateKind = result.Revoked ? LicenseStateKind.Revoked : LicenseStateKind.ActiveOnline,
                LastOnlineCheckUtc = DateTime.UtcNow,
                OfflineFailureCount = 0,
            };

            var state2 = result.Revoked
                ? LicenseState.Revoked(result.Message)
                : LicenseState.ActiveOnline(Messages.LicenseActivated(license.ExpiresAt), license.ExpiresAt, cache.LastOnlineCheckUtc);
            if (result.Revoked)
            {
                // A revoked answer is recorded in the cache so later offline evaluations return
                // Revoked without asking the server.
                MarkKeyRejected(cache, state2);
            }

            if (!result.Revoked)
            {
                // A successful activation restarts the clock baseline and clears any earlier
                // clock-tamper flag.
                ResetTimeManipulationAfterOnlineSuccess();
            }
            await ApplyStateAsync(cache, state2, true, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
            // Clearing the marker lets post-update recovery run again on a later start.
            ClearRecoverySuppressionMarker(); // пользовательская активация снимает флаг
            if (!result.Revoked)
            {
                RaiseManualActivationSucceeded(licenseKey);
            }

            return Snapshot;
        }
        catch (HttpRequestException ex)
        {
            // Transport failures leave the previous cache untouched and nothing is written; only
            // the shown state changes.
            LogError("Activate.Network", ex);
            var state = LicenseState.NetworkError(Messages.NetworkError, _cache?.License?.ExpiresAt, _cache?.LastOnlineCheckUtc);
            await ApplyStateAsync(_cache, state, false, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
            return Snapshot;
        }
        catch (TaskCanceledException)
        {
            // Both a timeout and cancellation through ct arrive here and are shown as a request
            // timeout.
            var state = LicenseState.NetworkError(Messages.LicenseRequestTimeout, _cache?.License?.ExpiresAt, _cache?.LastOnlineCheckUtc);
            await ApplyStateAsync(_cache, state, false, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
            return Snapshot;
        }
        catch (Exception ex)
        {
            LogError("Activate", ex);
            // Any other exception becomes a server error state instead of reaching the caller.
            var state = LicenseState.ServerError(Messages.LicenseActivationError);
            await ApplyStateAsync(_cache, state, false, ct, seq, supersedeInFlight: true).ConfigureAwait(false);
            return Snapshot;
        }
    }

    /// <summary>
    /// Public verifies are foreground: ShouldPerformOnlineCheck always lets them go online.
    /// </summary>
    public Task<LicenseSnapshot> VerifyAsync(CancellationToken ct = default) => VerifyAsync("verify", ct);

    public async Task<LicenseSnapshot> VerifyAsync(string? reason, CancellationToken ct = default)
    {
        // Set in this flow before the inner call, so the snapshot it produces carries the caller's
        // reason.
        s_reason.Value = reason;
        return await VerifyAsync(ct, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Recovers a licence from the server only after an update, when no suppression marker exists,
    /// nothing is cached and a device id file is present; otherwise it returns the current snapshot
    /// unchanged.
    /// </summary>
    public async Task<LicenseSnapshot> TryStartupRecoveryAsync(bool isAfterUpdate, CancellationToken ct = default)
    {
        if (!isAfterUpdate || IsRecoverySuppressionMarked())
        {
            return Snapshot;
        }

        LicenseCache? cache;
        lock (_sync)
        {
            // Copied under the lock so the check below reads a stable value.
            cache = _cache is null ? null : new LicenseCache(_cache) { License = _cache.License is null ? null : CloneLicense(_cache.License) };
        }

        if (cache?.License != null || !HasPersistedDeviceId())
        {
            return Snapshot;
        }

        s_reason.Value = "recovery-after-update";
        s_check.Value = "online";
        return await TryRecoverLicenseAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the backend to unbind the cached key for this device, then clears memory and the store
    /// and sets the suppression marker; if the unbind fails in a way that is not tolerated, an
    /// InvalidOperationException is thrown and local state is kept.
    /// </summary>
    public async Task ResetAsync(CancellationToken ct = default)
    {
        string? key;
        string deviceId;
        lock (_sync)
        {
            key = _cache?.License?.Key;
            // The device id is taken even without a key, for the log line and the request.
            deviceId = SystemInfoService.Instance.GetOrCreateDeviceId();
        }

        try
        {
            // Immediate server-side unbind for any cached key.
            if (!string.IsNullOrWhiteSpace(key))
            {
                var unbindLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
                AppendUnbindLog(unbindLogPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Attempting to reset license: key={SecurityLogger.MaskLicenseKey(key)}, device={SecurityLogger.MaskDeviceId(deviceId)}\n");
                
                // We catch server issues and throw exceptions so the UI can show an error message
                // instead of swallowing it and falsely reporting success.
                var unbindOk = await _backend.ResetAsync(key, deviceId, ct).ConfigureAwait(false);
                AppendUnbindLog(unbindLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Reset result: {unbindOk}\n");
            }
        }
        catch (SupabaseRpcException ex)
        {
            var unbindLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
            AppendUnbindLog(unbindLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SupabaseRpcException: StatusCode={ex.StatusCode}, Message={ex.Message}, SupabaseCode={ex.SupabaseCode}\n");
            
            // A not-found status or a message mentioning "function" is tolerated and the local
            // reset goes ahead; any other RPC error ends the reset here.
            if (ex.StatusCode != HttpStatusCode.NotFound && !(ex.Message?.Contains("function") ?? false))
            {
                LogError("Reset.ServerError", ex);
                throw new InvalidOperationException(Messages.LicenseService.UnbindServerError(ex.Message ?? string.Empty), ex);
            }
        }
        catch (Exception ex)
        {
            var unbindLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
            AppendUnbindLog(unbindLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n");
            
            LogError("Reset.Error", ex);
            throw new InvalidOperationException(Messages.LicenseService.UnbindError(ex.Message ?? string.Empty), ex);
        }

        s_reason.Value = "user-reset";
        s_check.Value = "online";
        var snapshot = NewSnapshot(null, LicenseState.NotActivated(Messages.LicenseReset));
        lock (_sync)
        {
            // Superseding with sequence zero drops every verify still in flight and bumps the
            // epoch, so a pending save cannot write the cleared licence back.
            AcceptOnlineAnswerLocked(0, supersedeInFlight: true); // сброс не должен вернуть устаревшую сверку в кэш
            _cache = null;
            _snapshot = snapshot;
            _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, LicenseStateKind.NotActivated.ToString(), snapshot.State.Message));
            TruncateAudit();
        }

        // The store is cleared after memory, under the gate, so it cannot interleave with another
        // save.
        await _storeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _store.ResetAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _storeGate.Release();
        }
        // Set after the store is cleared, so the next post-update start does not restore the key
        // from the server.
        MarkRecoverySuppressionMarker(); // явный сброс не должен сразу восстанавливаться с сервера

        Notify(snapshot);
    }

    /// <summary>
    /// Copies the cache, evaluates it offline, and either applies that result or asks the server;
    /// each outcome is applied with rules that decide whether a newer answer makes it obsolete.
    /// </summary>
    private async Task<LicenseSnapshot> VerifyAsync(CancellationToken ct, bool isBackground)
    {
        ct.ThrowIfCancellationRequested();

        LicenseCache? cache;
        long seq;
        long answersAtCopy;
        lock (_sync)
        {
            // The deep copy lets this method change failure counts and rejection marks freely; the
            // shared cache changes only if ApplyStateAsync accepts the result.
            cache = _cache == null
                ? null
                : new LicenseCache(_cache) { License = _cache.License == null ? null : CloneLicense(_cache.License) };
            // The sequence number is taken while the copy is made, even when the result turns out
            // to be offline and no request is sent.
            seq = NextOnlineSeq();
            // Offline results pass this back as answersAtCopy and are withheld if any deciding
            // answer was accepted after the copy.
            answersAtCopy = _appliedAnswers;
        }

        var selfTest = SelfTestAfterCacheCopy;
        if (selfTest != null)
        {
            await selfTest().ConfigureAwait(false);
        }

        if (cache?.License == null)
        {
            s_check.Value = "none";
            var state = LicenseState.NotActivated(Messages.LicenseNotFound);
            // No licence: NotActivated is applied with sequence zero and not persisted.
            await ApplyStateAsync(null, state, false, ct, 0, answersAtCopy: answersAtCopy).ConfigureAwait(false);
            return Snapshot;
        }

        var nowUtc = DateTime.UtcNow;
        // The offline result is both the fallback answer and an input to deciding whether to go
        // online.
        var offlineState = EvaluateOfflineState(cache, nowUtc, isBackground);
        if (!ShouldPerformOnlineCheck(cache, offlineState, nowUtc, isBackground))
        {
            s_check.Value = "offline";
            await ApplyStateAsync(cache, offlineState, false, ct, 0, answersAtCopy: answersAtCopy).ConfigureAwait(false);
            return Snapshot;
        }

        // The device id stored with the licence is preferred over the current machine's.
        var deviceId = cache.License.DeviceId ?? SystemInfoService.Instance.GetOrCreateDeviceId();
        // The usage payload is included only when CanAffordUsageV2 finds the licence active, the
        // clock trusted and the last check recent enough.
        var context = BuildContext(includeUsageV2: CanAffordUsageV2(cache, nowUtc), licenseKey: cache.License.Key, requestDeviceId: deviceId);
        s_check.Value = "online";
        try
        {
            var result = await _backend.VerifyAsync(cache.License.Key, deviceId, context, ct).ConfigureAwait(false);

            if (!result.Success)
            {
                var state = CreateFailureState(result, cache);
                // True when the server gave no verdict on the licence, such as a 5xx status or
                // no_response.
                var internet = IsNoLicenseAnswer(result);
                if (internet)
                {
                    s_check.Value = "online-failed";
                }

                // Revoked failures, and Invalid ones carrying one of four known messages, count as
                // a rejected key and are recorded in the copy.
                var keyRejected = IsKeyRejection(result, state);
                if (keyRejected)
                {
                    MarkKeyRejected(cache, state);
                }

                // Only terminal states are written; a no-verdict failure does not raise the floor,
                // and a key rejection is applied even if other answers landed after the copy.
                await ApplyStateAsync(cache, state, ShouldPersistState(state), ct, seq,
                    supersedeInFlight: false, raisesFloor: !internet, answersAtCopy: keyRejected ? null : answersAtCopy).ConfigureAwait(false);
                return Snapshot;
            }

            if (!result.IsValid)
            {
                // The device was unbound on the server side: if this answer is still current the
                // local licence is erased, otherwise nothing changes.
                if (result.FailureCode == "DEVICE_UNBOUND")
                {
                    bool deviceMoved;
                    lock(_sync)
                    {
                        // Acceptance here also raises the floor to this sequence, so older answers
                        // are refused afterwards.
                        deviceMoved = AcceptOnlineAnswerLocked(seq, supersedeInFlight: false);
                    }

                    if (!deviceMoved)
                    {
                        return Snapshot;
                    }

                    LogError("Verify.DeviceUnbound", new Exception("Device was forcibly unbound from license via website"));
                    // The marker is set before the store is cleared, so a crash in between cannot
                    // lead to automatic recovery.
                    MarkRecoverySuppressionMarker();
                    await _store.ResetAsync(ct).ConfigureAwait(false);

                    var unbindState = LicenseState.NotActivated(Messages.LicenseService.DeviceUnbound);
                    // Memory is cleared only after the store reset has finished.
                    lock (_sync)
                    {
                        _cache = null;
                        _snapshot = NewSnapshot(null, unbindState);
                        _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, "DeviceUnbound", unbindState.Message));
                        TruncateAudit();
                    }

                    Notify(Snapshot);
                    return Snapshot;
                }

                var state2 = BuildRejectedState(result, cache.License.ExpiresAt);
                // The licence is marked inactive in the copy whatever kind the rejection is.
                cache.License.IsActive = false;
                // The server's expiry is copied only when it has already passed, so an expired
                // answer never moves a future date in the cache.
                if (state2.Kind == LicenseStateKind.Expired && state2.ExpiresAt is { } serverExpires
                    && LicenseClock.HasEnded(serverExpires, DateTime.UtcNow))
                {
                    // сервер подтвердил истёкший срок — переносим его в кэш
                    cache.License.ExpiresAt = serverExpires;
                }

                TrialPrices.KeepLast(cache.License, result.License, cache.License);
                // An expiry is not a key rejection, so the mark is removed; Revoked and Invalid
                // are recorded so offline checks keep returning them.
                if (state2.Kind == LicenseStateKind.Expired)
                {
                    ClearKeyRejected(cache);
                }
                else
                {
                    MarkKeyRejected(cache, state2);
                }
                await ApplyStateAsync(cache, state2, true, ct, seq).ConfigureAwait(false);
                return Snapshot;
            }

            // With no licence in the answer, the cached copy is reused and restamped.
            var licenseFromServer = result.License ?? cache.License;
            licenseFromServer.Key = cache.License.Key;
            licenseFromServer.DeviceId = deviceId;
            licenseFromServer.IsActive = !result.Revoked && result.IsValid;
            licenseFromServer.LastOnlineCheck = DateTime.UtcNow;
            TrialPrices.KeepLast(licenseFromServer, result.License, cache.License);

            // The new cache starts with a zero failure count and a fresh online check time.
            var updatedCache = new LicenseCache(cache)
            {
                License = CloneLicense(licenseFromServer),
                StateKind = result.Revoked ? LicenseStateKind.Revoked : LicenseStateKind.ActiveOnline,
                LastOnlineCheckUtc = DateTime.UtcNow,
                OfflineFailureCount = 0,
            };

            var nextState = result.Revoked
                ? LicenseState.Revoked(result.Message)
                : LicenseState.ActiveOnline(Messages.LicenseValid(licenseFromServer.GetRemainingDays()), licenseFromServer.ExpiresAt, updatedCache.LastOnlineCheckUtc);
            if (result.Revoked)
            {
                MarkKeyRejected(updatedCache, nextState);
            }
            else
            {
                // A valid answer lifts any earlier rejection mark.
                ClearKeyRejected(updatedCache);
            }

            // The clock baseline is reset only if no newer answer has been accepted meanwhile; the
            // check does not raise the floor itself.
            if (!result.Revoked && IsOnlineAnswerFresh(seq))
            {
                // лицензия принята сервером — блокировку часов больше держать не на чем
                _timeManipulationDetected = false;
                _lastValidatedTime = DateTime.UtcNow;
                _lastValidatedMonotonicMs = Environment.TickCount64;
            }

            await ApplyStateAsync(updatedCache, nextState, true, ct, seq).ConfigureAwait(false);
            return Snapshot;
        }
        catch (HttpRequestException ex)
        {
            s_check.Value = "online-failed";
            // The count is raised on the copy only; it is saved only if the resulting state is
            // terminal, and ApplyStateAsync zeroes it for active states.
            cache.OfflineFailureCount++;
            LogError("Verify.Network", ex);
            // Network fallback means a tampered clock yields a monotonic time estimate instead of
            // an immediate Invalid.
            var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.NetworkError, networkFallback: true);
            await ApplyStateAsync(cache, state, ShouldPersistState(state), ct, seq, supersedeInFlight: false, raisesFloor: false, answersAtCopy: answersAtCopy).ConfigureAwait(false);
            return Snapshot;
        }
        catch (TaskCanceledException)
        {
            s_check.Value = "online-failed";
            cache.OfflineFailureCount++;
            var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.LicenseRequestTimeout, networkFallback: true);
            await ApplyStateAsync(cache, state, ShouldPersistState(state), ct, seq, supersedeInFlight: false, raisesFloor: false, answersAtCopy: answersAtCopy).ConfigureAwait(false);
            return Snapshot;
        }
        catch (Exception ex)
        {
            s_check.Value = "online-failed";
            LogError("Verify", ex);
            // Unlike the two cases above, the failure count is left unchanged here.
            var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.LicenseVerifyError, networkFallback: true);
            await ApplyStateAsync(cache, state, ShouldPersistState(state), ct, seq, supersedeInFlight: false, raisesFloor: false, answersAtCopy: answersAtCopy).ConfigureAwait(false);
            return Snapshot;
        }
    }

    /// <summary>
    /// Precedence is revoked, then expired, then invalid.
    /// </summary>
    private static LicenseState BuildRejectedState(LicenseBackendResult result, DateTime? cachedExpiresAt)
    {
        if (result.Revoked)
        {
            return LicenseState.Revoked(result.Message);
        }

        // The server's expiry is used when present, otherwise the cached one.
        var expiresAt = result.License?.ExpiresAt ?? cachedExpiresAt;
        if (IsExpiredRejection(result, expiresAt))
        {
            return LicenseState.Expired(Messages.LicenseExpiredOn(expiresAt), expiresAt);
        }

        return LicenseState.Invalid(result.Message ?? Messages.LicenseInvalid);
    }

    /// <summary>
    /// A failure code containing "EXPIR" (for example "KEY_EXPIRED"), a message containing an
    /// expiry word in English or in either Russian spelling, or an expiry already past all count as
    /// expiry.
    /// </summary>
    private static bool IsExpiredRejection(LicenseBackendResult result, DateTime? expiresAt)
    {
        if (!string.IsNullOrEmpty(result.FailureCode)
            && result.FailureCode.Contains("EXPIR", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(result.Message)
            && (result.Message.Contains("expired", StringComparison.OrdinalIgnoreCase)
                || result.Message.Contains("истёк", StringComparison.OrdinalIgnoreCase)
                || result.Message.Contains("истек", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return LicenseClock.HasEnded(expiresAt, DateTime.UtcNow);
    }

    /// <summary>
    /// Startup order: no licence, rejection mark, expiry by the real clock, inactive flag, then the
    /// offline time bands.
    /// </summary>
    private LicenseState EvaluateState(LicenseCache? cache)
    {
        if (cache?.License is null)
        {
            return LicenseState.NotActivated(Messages.LicenseNotFound);
        }

        if (KeyRejectedState(cache) is { } rejected)
        {
            return rejected;
        }

        if (LicenseClock.HasEnded(cache.License.ExpiresAt, DateTime.UtcNow))
        {
            return LicenseState.Expired(Messages.LicenseExpiredOn(cache.License.ExpiresAt), cache.License.ExpiresAt);
        }

        if (!cache.License.IsActive)
        {
            return LicenseState.Invalid(Messages.LicenseDisabled);
        }

        return EvaluateOfflineState(cache, DateTime.UtcNow, false);
    }

    /// <summary>
    /// Returns the state the licence would have without a server answer, from the rejection mark,
    /// expiry, active flag, the clock check and the time since the last online check.
    /// </summary>
    private LicenseState EvaluateOfflineState(LicenseCache cache, DateTime nowUtc, bool isBackground, string? overrideMessage = null, bool networkFallback = false)
    {
        var license = cache.License;
        if (license is null)
        {
            return LicenseState.NotActivated(Messages.LicenseNotFound);
        }

        if (KeyRejectedState(cache) is { } rejected)
        {
            return rejected;
        }

        // Expiry is checked against the real clock even when nowUtc was passed in, and before the
        // clock-tamper check.
        if (LicenseClock.HasEnded(license.ExpiresAt, DateTime.UtcNow))
        {
            // окончание срока не относится к манипуляциям со временем и проверяется раньше блокировки
            return LicenseState.Expired(Messages.LicenseExpiredOn(license.ExpiresAt), license.ExpiresAt);
        }

        if (!license.IsActive)
        {
            return LicenseState.Invalid(Messages.LicenseDisabled);
        }

        var effectiveNow = nowUtc;
        // When the clock is trusted, the call also advances the wall and monotonic baseline.
        if (DetectTimeManipulation(nowUtc))
        {
            LogError("TimeManipulation", new Exception("System time manipulation detected"));
            // Without network fallback a tampered clock makes the licence Invalid at once; with
            // fallback the monotonic estimate is used instead.
            if (!networkFallback)
            {
                return LicenseState.Invalid(Messages.LicenseTimeShift);
            }
            effectiveNow = MonotonicNowUtc();
        }

        // While the tamper flag is set, expiry and elapsed time use the estimate instead of the
        // wall clock.
        var effectiveNow2 = _timeManipulationDetected ? effectiveNow : DateTime.UtcNow;
        if (LicenseClock.HasEnded(license.ExpiresAt, effectiveNow2))
        {
            return LicenseState.Expired(Messages.LicenseExpiredOn(license.ExpiresAt), license.ExpiresAt);
        }

        // без онлайн-штампа кэша возраст берём от последней сверки из лицензии
        var lastCheck = cache.LastOnlineCheckUtc ?? license.LastOnlineCheck;
        var remainingMessage = BuildOfflineMessage(license, overrideMessage);
        // With no check time at all, the licence stays usable offline, but a foreground caller is
        // marked as needing an online check.
        if (lastCheck is null)
        {
            return LicenseState.ActiveOffline(remainingMessage, license.ExpiresAt, null, hasRequiredOnlineCheck: !isBackground);
        }

        // Example with a 3-day limit and 2 days of grace: 2 days elapsed gives ActiveOffline, 4
        // days OfflineGrace, 6 days Invalid; a check time later than now gives a negative value,
        // which falls in the first band.
        var elapsed = effectiveNow - lastCheck.Value;
        var offlineLimit = _policy.MaxOfflineWithoutCheck;
        var graceLimit = offlineLimit + _policy.OfflineGrace;

        if (elapsed <= offlineLimit)
        {
            return LicenseState.ActiveOffline(remainingMessage, license.ExpiresAt, lastCheck, hasRequiredOnlineCheck: false);
        }

        if (elapsed <= graceLimit)
        {
            return LicenseState.OfflineGrace(remainingMessage, license.ExpiresAt, lastCheck, hasRequiredOnlineCheck: true);
        }

        // A caller's message is appended in parentheses to the timeout text.
        return LicenseState.Invalid(string.IsNullOrWhiteSpace(overrideMessage)
            ? Messages.LicenseVerifyTimeout
            : Messages.LicenseVerifyTimeout + " (" + overrideMessage + ")");
    }

    /// <summary>
    /// A caller's message replaces the standard remaining-days text.
    /// </summary>
    private static string BuildOfflineMessage(License license, string? overrideMessage)
    {
        if (!string.IsNullOrWhiteSpace(overrideMessage))
        {
            return overrideMessage;
        }

        return Messages.LicenseValid(license.GetRemainingDays());
    }

    /// <summary>
    /// Only terminal states are written from verify failure paths; active offline states stay in
    /// memory.
    /// </summary>
    private static bool ShouldPersistState(LicenseState state)
        => state.Kind is LicenseStateKind.Expired or LicenseStateKind.Revoked or LicenseStateKind.Invalid;

    /// <summary>
    /// Order: no-verdict failures fall back to offline evaluation when a cache exists, then
    /// revoked, device mismatch, invalid, and finally a server error.
    /// </summary>
    private LicenseState CreateFailureState(LicenseBackendResult result, LicenseCache? cache)
    {
        if (IsNetworkFailure(result) && cache != null)
        {
            // A blank message or the timeout text is shown as the generic network error.
            var message = string.IsNullOrWhiteSpace(result.Message) || result.Message == Messages.LicenseRequestTimeout
                ? Messages.NetworkError
                : result.Message;
            return EvaluateOfflineState(cache, DateTime.UtcNow, false, message, networkFallback: true);
        }

        if (string.Equals(result.FailureCode, "no_response", StringComparison.OrdinalIgnoreCase))
        {
            if (cache != null)
            {
                // A no_response answer with a cache is judged offline with the incorrect-response
                // message.
                return EvaluateOfflineState(cache, DateTime.UtcNow, false, Messages.ServerIncorrectResponse, networkFallback: true);
            }

            return LicenseState.ServerError(string.IsNullOrWhiteSpace(result.Message) ? Messages.ServerIncorrectResponse : result.Message);
        }

        if (result.Revoked)
        {
            return LicenseState.Revoked(result.Message);
        }

        // A device mismatch, found by exact message or by substring, is shown as Revoked with the
        // standard mismatch message.
        if (result.Message == Messages.LicenseDeviceMismatch || (result.Message?.Contains("bound to another device") ?? false))
        {
            return LicenseState.Revoked(Messages.LicenseDeviceMismatch);
        }

        if (!result.IsValid)
        {
            return LicenseState.Invalid(result.Message ?? Messages.LicenseInvalid);
        }

        // Reached when the answer failed yet claims the licence valid.
        return LicenseState.ServerError(string.IsNullOrWhiteSpace(result.Message) ? Messages.ServerIncorrectResponse : result.Message);
    }

    /// <summary>
    /// Parses codes shaped like "http_503": 503 is a network failure, as are 408 and 429;
    /// "http_404" and "http_abc" are not.
    /// </summary>
    private static bool IsNetworkFailure(LicenseBackendResult result)
    {
        if (result.Success || string.IsNullOrWhiteSpace(result.FailureCode))
        {
            return false;
        }

        if (!result.FailureCode.StartsWith("http_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // AsSpan(5) skips the five-character "http_" prefix.
        if (!int.TryParse(result.FailureCode.AsSpan(5), out var statusCode))
        {
            return false;
        }

        return statusCode == 408 || statusCode == 429 || statusCode >= 500;
    }

    private static bool IsNoLicenseAnswer(LicenseBackendResult result)
        => IsNetworkFailure(result) || string.Equals(result.FailureCode, "no_response", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A key counts as rejected only when the server answered: Revoked always, Invalid only with
    /// one of the four known messages.
    /// </summary>
    private static bool IsKeyRejection(LicenseBackendResult result, LicenseState failureState)
    {
        if (IsNoLicenseAnswer(result))
        {
            return false;
        }

        if (failureState.Kind == LicenseStateKind.Revoked)
        {
            return true;
        }

        if (failureState.Kind != LicenseStateKind.Invalid)
        {
            return false;
        }

        // Ключ отозван, не найден, неверен или привязан к другому устройству.
        var message = result.Message;
        return string.Equals(message, Messages.LicenseRevoked(null), StringComparison.Ordinal)
            || string.Equals(message, Messages.LicenseNotFound, StringComparison.Ordinal)
            || string.Equals(message, Messages.SupabaseLicenseBackend.InvalidKey, StringComparison.Ordinal)
            || string.Equals(message, Messages.SupabaseLicenseBackend.AlreadyBound, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds the recorded rejection as a state, falling back to the standard messages when none
    /// was stored.
    /// </summary>
    private static LicenseState? KeyRejectedState(LicenseCache cache) => cache.KeyRejectedKind switch
    {
        LicenseStateKind.Revoked => LicenseState.Revoked(string.IsNullOrWhiteSpace(cache.KeyRejectedMessage) ? Messages.LicenseRevoked(null) : cache.KeyRejectedMessage),
        LicenseStateKind.Invalid => LicenseState.Invalid(string.IsNullOrWhiteSpace(cache.KeyRejectedMessage) ? Messages.LicenseDisabled : cache.KeyRejectedMessage),
        _ => null,
    };

    /// <summary>
    /// Only Revoked and Invalid are recorded; the licence is also set inactive.
    /// </summary>
    private static void MarkKeyRejected(LicenseCache cache, LicenseState state)
    {
        if (state.Kind is not (LicenseStateKind.Revoked or LicenseStateKind.Invalid))
        {
            return;
        }

        cache.KeyRejectedKind = state.Kind;
        cache.KeyRejectedMessage = string.IsNullOrWhiteSpace(state.Message) ? null : state.Message;
        if (cache.License != null)
        {
            cache.License.IsActive = false;
        }
    }

    /// <summary>
    /// IsActive is not restored here; the caller sets it from the server's answer.
    /// </summary>
    private static void ClearKeyRejected(LicenseCache cache)
    {
        cache.KeyRejectedKind = null;
        cache.KeyRejectedMessage = null;
    }

    /// <summary>
    /// Foreground verifies always go online; background ones go online only when the heartbeat has
    /// elapsed in active offline states, after the retry delay for network errors, and always for
    /// other states such as Invalid or Expired.
    /// </summary>
    private bool ShouldPerformOnlineCheck(LicenseCache cache, LicenseState offlineState, DateTime nowUtc, bool isBackground)
    {
        if (!isBackground)
        {
            return true;
        }

        if (offlineState.Kind == LicenseStateKind.NetworkError)
        {
            return nowUtc - cache.CachedAtUtc >= NetworkRetryDelay;
        }

        if (offlineState.Kind is LicenseStateKind.ActiveOffline or LicenseStateKind.OfflineGrace)
        {
            // Example with a 6-hour heartbeat: a last check 7 hours ago triggers an online check,
            // one 2 hours ago does not; no recorded check always triggers one.
            return cache.LastOnlineCheckUtc is not { } lastCheckUtc || nowUtc - lastCheckUtc >= _policy.HeartbeatInterval;
        }

        return true;
    }

    /// <summary>
    /// Shows a temporary state on a copy of the current cache, with sequence zero, no cancellation
    /// and no write.
    /// </summary>
    private async Task ApplyTransientStateAsync(LicenseState state)
    {
        LicenseCache? baseCache;
        lock (_sync)
        {
            baseCache = _cache is null ? null : new LicenseCache(_cache) { License = _cache.License is null ? null : CloneLicense(_cache.License) };
        }

        await ApplyStateAsync(baseCache, state, false, CancellationToken.None).ConfigureAwait(false);
    }

    private long NextOnlineSeq() => Interlocked.Increment(ref _onlineSeq);

    /// <summary>
    /// Must be called with _sync held; it both decides whether an online answer is current and
    /// records that it was taken.
    /// </summary>
    private bool AcceptOnlineAnswerLocked(long seq, bool supersedeInFlight, bool raisesFloor = true)
    {
        if (supersedeInFlight)
        {
            // Example: if 6 numbers have been issued, the floor becomes 7, so even answer 6 is
            // refused afterwards.
            _minAcceptedSeq = Interlocked.Read(ref _onlineSeq) + 1;
            _storeEpoch++; // любое сохранение в полёте становится устаревшим
            _appliedAnswers++;
            return true;
        }

        // Offline and transient results carry zero and are always accepted without moving the
        // floor or the counter.
        if (seq <= 0)
        {
            return true;
        }

        // Example: requests 5 and 6 are in flight; 6 lands first and sets the floor to 6, so 5 is
        // refused.
        if (seq < _minAcceptedSeq)
        {
            return false;
        }

        // No-verdict answers are accepted but neither raise the floor nor count as applied.
        if (raisesFloor)
        {
            _minAcceptedSeq = seq;
            _appliedAnswers++;
        }

        return true;
    }

    /// <summary>
    /// The same freshness test without side effects; the answer can still be refused later if
    /// another lands first.
    /// </summary>
    private bool IsOnlineAnswerFresh(long seq)
    {
        lock (_sync)
        {
            return seq <= 0 || seq >= _minAcceptedSeq;
        }
    }

    /// <summary>
    /// The single path by which a result reaches the shared state: it accepts or refuses the result
    /// under the lock, stamps and stores the cache and snapshot, optionally persists, then
    /// notifies.
    /// </summary>
    private async Task ApplyStateAsync(
        LicenseCache? cache,
        LicenseState state,
        bool persist,
        CancellationToken ct,
        long onlineSeq = 0,
        bool supersedeInFlight = false,
        bool raisesFloor = true,
        long? answersAtCopy = null)
    {
        LicenseSnapshot? snapshot;
        long refusedAgainst = 0;
        long storeEpoch;
        lock (_sync)
        {
            // Example: a copy taken when the counter was 4 is withheld if the counter is now 5,
            // because a newer answer landed after the copy.
            var withheld = answersAtCopy is { } copyAt && copyAt != _appliedAnswers;
            // When withheld, the acceptance check is skipped entirely, so the floor does not move.
            if (!withheld && AcceptOnlineAnswerLocked(onlineSeq, supersedeInFlight, raisesFloor))
            {
                // The epoch is captured at acceptance, so a later superseding action can cancel
                // this save.
                storeEpoch = _storeEpoch;
                if (cache != null)
                {
                    cache.StateKind = state.Kind;
                    cache.CachedAtUtc = DateTime.UtcNow;
                    if (state.LastCheckedAt is not null)
                    {
                        // Offline states carry the previous check time, so only an online success
                        // moves this stamp forward.
                        cache.LastOnlineCheckUtc = state.LastCheckedAt;
                    }

                    if (state.Kind is LicenseStateKind.ActiveOnline or LicenseStateKind.ActiveOffline or LicenseStateKind.OfflineGrace)
                    {
                        cache.OfflineFailureCount = 0;
                    }
                }

                // A null cache clears the in-memory licence.
                _cache = cache;
                // The snapshot gets its own clone, so handlers cannot change the cached licence.
                snapshot = NewSnapshot(cache?.License == null ? null : CloneLicense(cache.License), state);
                _snapshot = snapshot;
                _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, state.Kind.ToString(), state.Message));
                TruncateAudit();
            }
            else
            {
                snapshot = null;
                refusedAgainst = _minAcceptedSeq;
                storeEpoch = 0;
            }
        }

        // Refused results only emit a diagnostic event; the snapshot and listeners are left
        // untouched.
        if (snapshot is null)
        {
            if (Helpers.DiagLog.Enabled)
            {
                Helpers.DiagLog.Event("LICENSE", new Helpers.DiagFields()
                    .Add("event", "stale").Add("kind", state.Kind.ToString())
                    .Add("reason", s_reason.Value ?? "-").Add("seq", onlineSeq).Add("min", refusedAgainst).Add("copy", answersAtCopy ?? -1));
            }

            return;
        }

        if (persist)
        {
            await _storeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool currentEpoch;
                lock (_sync)
                {
                    // If a superseding action ran since acceptance, the write is skipped so it
                    // cannot overwrite the newer state.
                    currentEpoch = _storeEpoch == storeEpoch;
                }

                if (currentEpoch)
                {
                    if (cache is null)
                    {
                        // A null cache resets the store instead of saving.
                        await _store.ResetAsync(ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await _store.SaveAsync(cache, ct).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                _storeGate.Release();
            }

            lock (_sync)
            {
                // If another result replaced the snapshot during the write, this one is not
                // raised, so listeners never see an older state after a newer one.
                if (!ReferenceEquals(_snapshot, snapshot))
                {
                    return;
                }
            }
        }

        Notify(snapshot);
    }

    /// <summary>
    /// Waits the initial delay, then alternates a background verify and a heartbeat delay until
    /// cancelled; the whole loop runs under the "timer" reason.
    /// </summary>
    private async Task MonitorAsync(CancellationToken ct)
    {
        s_reason.Value = "timer";
        try
        {
            if (_initialDelay > TimeSpan.Zero)
            {
                await Task.Delay(_initialDelay, ct).ConfigureAwait(false);
            }

            while (!ct.IsCancellationRequested)
            {
                await VerifyAsync(ct, true).ConfigureAwait(false);
                await Task.Delay(_policy.HeartbeatInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Raises both events directly when there is no dispatcher or on its thread; otherwise queues
    /// them and ignores whether queuing succeeded.
    /// </summary>
    private void Notify(LicenseSnapshot snapshot)
    {
        void Raise()
        {
            // The snapshot event fires before the message event, with the same snapshot.
            LicenseSnapshotChanged?.Invoke(this, snapshot);
            LicenseStatusChanged?.Invoke(this, snapshot.State.Message);
        }

        if (_dispatcher is null)
        {
            Raise();
            return;
        }

        if (_dispatcher.HasThreadAccess)
        {
            Raise();
            return;
        }

        _dispatcher.TryEnqueue(() => Raise());
    }

    /// <summary>
    /// Places license.dat in the app's local data folder, migrates a legacy file first, and opens
    /// the secure store with a key derived from SystemInfoService's machine key.
    /// </summary>
    private static ILicenseStore CreateDefaultStore()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "license.dat");

        static string KeyProvider() => SystemInfoService.Instance.GenerateMachineKey("YOUR_LICENSE_SALT");

        TryMigrateLegacyStore(path, KeyProvider);
        return new SecureLicenseStore(path, KeyProvider);
    }

    private static ILicenseBackend CreateDefaultBackend()
        => new SupabaseLicenseBackend();

    private static LicensePolicy CreateDefaultPolicy()
        => new(Constants.License.CheckInterval, Constants.License.OfflineGracePeriod, Constants.License.MaxOfflineWithoutCheck);

    /// <summary>
    /// Handler exceptions are swallowed so a finished activation still returns its snapshot.
    /// </summary>
    private void RaiseManualActivationSucceeded(string licenseKey)
    {
        try
        {
            ManualActivationSucceeded?.Invoke(this, licenseKey);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Copies every field and a new UserInfo so the snapshot and the cache never share mutable
    /// instances; a field added to License but not here is lost on every clone.
    /// </summary>
    internal static License CloneLicense(License source)
    {
        return new License
        {
            Key = source.Key,
            ActivatedAt = source.ActivatedAt,
            ExpiresAt = source.ExpiresAt,
            DurationDays = source.DurationDays,
            DeviceId = source.DeviceId,
            IsActive = source.IsActive,
            LastOnlineCheck = source.LastOnlineCheck,
            IsTrial = source.IsTrial,
            PriceMonthlyRub = source.PriceMonthlyRub,
            PriceYearlyRub = source.PriceYearlyRub,
            User = source.User is null ? null : new UserInfo
            {
                Name = source.User.Name,
                Email = source.User.Email,
                Company = source.User.Company,
            },
        };
    }

    /// <summary>
    /// Uses the same last-check fallback as the offline evaluation.
    /// </summary>
    private bool CanAffordUsageV2(LicenseCache cache, DateTime nowUtc)
        => CanAffordUsageV2(cache.License, cache.LastOnlineCheckUtc ?? cache.License?.LastOnlineCheck,
            _timeManipulationDetected, _policy.MaxOfflineWithoutCheck, nowUtc, DateTime.Now);

    /// <summary>
    /// Example with a 3-day limit and the 30-minute margin: the last check must be between 0 and 2
    /// days 23.5 hours old, and expiry more than 30 minutes away; a missing check time or a suspect
    /// clock gives false.
    /// </summary>
    internal static bool CanAffordUsageV2(License? license, DateTime? lastCheckUtc, bool timeSuspect, TimeSpan maxOffline, DateTime nowUtc, DateTime localNow)
    {
        if (license is null || !license.IsActive || timeSuspect)
        {
            return false;
        }

        if (license.ExpiresAt is { } expiresAt)
        {
            var expiresUtc = LicenseClock.ToUtc(expiresAt);
            if (expiresUtc <= LicenseClock.ToUtc(nowUtc) + UsageV2OfflineMargin)
            {
                return false;
            }
        }

        if (lastCheckUtc is not { } checkedUtc)
        {
            return false;
        }

        var age = nowUtc - checkedUtc;

        return age >= TimeSpan.Zero && age <= maxOffline - UsageV2OfflineMargin;
    }

    /// <summary>
    /// Collects system information at every call, stamps the app version and fills in a missing
    /// device id; the usage payload is offered both the request's device id and the system one.
    /// </summary>
    private static LicenseActivationContext BuildContext(bool includeUsageV2 = false, string? licenseKey = null, string? requestDeviceId = null)
    {
        var sysInfo = SystemInfoService.Instance.GetSystemInfo();
        sysInfo.AppVersion = UpdateInfo.FullVersionString;
        sysInfo.DeviceId ??= SystemInfoService.Instance.GetOrCreateDeviceId();

        sysInfo.Usage = BuildUsageInfo();
        JsonObject? usageV2 = includeUsageV2
            ? UsageReporter.TryBuildForVerify(licenseKey, new[] { requestDeviceId, sysInfo.DeviceId })
            : null;
        return new LicenseActivationContext(UpdateInfo.FullVersionString, sysInfo)
        {
            UsageV2 = usageV2,
        };
    }

    /// <summary>
    /// Maps the selected profile to a short code, with "none" for any other value, and returns null
    /// on missing settings or any exception.
    /// </summary>
    private static UsageInfo? BuildUsageInfo()
    {
        try
        {
            var bootstrap = App.CurrentApp;
            var settings = bootstrap.SettingsService?.Settings;

            if (settings == null)
            {
                return null;
            }

            var (extVersion, extBrowser) = bootstrap.OzonMonitorService?.GetExtensionSummary() ?? (null, null);

            return new UsageInfo
            {
                Profile = settings.SelectedProfile switch
                {
                    ProfileType.Wildberries => "wb",
                    ProfileType.Ozon => "ozon",
                    ProfileType.YandexMarket => "yandex",
                    ProfileType.Avito => "avito",
                    ProfileType.Manual => "manual",
                    _ => "none",
                },
                AutoPrint = settings.PrinterSettings.AutoPrint,
                ExtensionVersion = extVersion,
                ExtensionBrowser = extBrowser,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes only when diagnostics are enabled; file errors are not caught here and reach the
    /// caller.
    /// </summary>
    private static void AppendUnbindLog(string path, string text)
    {
        if (DiagnosticService.IsEnabled)
        {
            File.AppendAllText(path, text);
        }
    }

    /// <summary>
    /// Logging failures are ignored; entries use local time.
    /// </summary>
    private void LogError(string tag, Exception ex)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "Logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "license_errors.log"), $"[{DateTime.Now}] {tag}: {ex.Message}\r\n{ex.StackTrace}\r\n\r\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called with _sync held; keeps the newest entries, for example 203 entries lose the first 3.
    /// </summary>
    private void TruncateAudit()
    {
        if (_auditTrail.Count <= MaxAuditEntries)
        {
            return;
        }

        var removeCount = _auditTrail.Count - MaxAuditEntries;
        _auditTrail.RemoveRange(0, removeCount);
    }

    /// <summary>
    /// Example: 20 minutes of monotonic time but only 5 minutes of wall time since the last sample
    /// gives 5 &lt; 20 - 5, so the flag is set; forward jumps are not flagged here.
    /// </summary>
    private bool DetectTimeManipulation(DateTime currentTime)
    {
        if (_timeManipulationDetected)
        {
            return true;
        }

        var monoNow = Environment.TickCount64;
        // Math.Max stops a baseline newer than the current tick from giving a negative span.
        var monoElapsed = TimeSpan.FromMilliseconds(Math.Max(0, monoNow - _lastValidatedMonotonicMs));
        var wallElapsed = currentTime - _lastValidatedTime;

        // Wall clock moving backwards relative to the monotonic step is a tamper signal.
        if (wallElapsed < monoElapsed - BackwardsTolerance)
        {
            _timeManipulationDetected = true;
            LogError("TimeManipulation", new Exception($"Wall clock moved backwards: wall={wallElapsed}, monotonic={monoElapsed}"));
            return true;
        }

        // A network time check starts in the background when none has finished yet or the last one
        // finished over an hour ago; its result is only logged and never sets the tamper flag.
        var ntpTicks = Interlocked.Read(ref _lastNtpCheckTimeTicks);
        var lastNtpCheck = ntpTicks != 0 ? (DateTime?)new DateTime(ntpTicks, DateTimeKind.Utc) : null;
        if (lastNtpCheck is null || currentTime - lastNtpCheck.Value > NtpCheckInterval)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var isValid = await NtpTimeProvider.ValidateSystemTimeAsync(3, CancellationToken.None);
                    if (!isValid)
                    {
                        LogError("NtpCheck", new Exception("NTP validation failed - system time differs from network time"));
                    }

                    // Stamped only when the check ran without an exception, so a failed check is
                    // retried on the next call.
                    Interlocked.Exchange(ref _lastNtpCheckTimeTicks, DateTime.UtcNow.Ticks);
                }
                catch (Exception ex)
                {
                    LogError("NtpCheck", ex);
                }
            });
        }

        // The baseline moves forward only while the clock is trusted; once flagged, it stays at
        // the last good sample.
        _lastValidatedTime = currentTime;
        _lastValidatedMonotonicMs = monoNow;
        return false;
    }

    /// <summary>
    /// Best-effort UTC derived from a captured wall sample advanced by the monotonic clock.
    /// A backwards wall move cannot undo the monotonic baseline, so it stays a usable clock.
    /// </summary>
    private DateTime MonotonicNowUtc()
    {
        var delta = Math.Max(0, Environment.TickCount64 - _lastValidatedMonotonicMs);
        return _lastValidatedTime + TimeSpan.FromMilliseconds(delta);
    }

    /// <summary>
    /// Gives the clock check a fresh baseline that the server has just confirmed.
    /// </summary>
    private void ResetTimeManipulationAfterOnlineSuccess()
    {
        _timeManipulationDetected = false;
        _lastValidatedTime = DateTime.UtcNow;
        _lastValidatedMonotonicMs = Environment.TickCount64;
    }

    /// <summary>
    /// Wall clock changed (NTP correction or manual change): re-verify the license.
    /// </summary>
    private void OnSystemTimeChanged(object? sender, EventArgs e)
    {
        LogError("SystemTimeChanged", new Exception("System time changed (NTP/manual); re-verifying license"));

        lock (_sync)
        {
            if (_cache?.License == null)
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await VerifyAsync("time-changed", CancellationToken.None);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Only an existing file that is not yet in the secure format and holds a licence is migrated:
    /// it is backed up, then rewritten in place by the secure store; failures are appended to a
    /// migration log.
    /// </summary>
    private static void TryMigrateLegacyStore(string path, Func<string> keyProvider)
    {
        if (!File.Exists(path))
        {
            return;
        }

        if (SecureLicenseStore.LooksLikeSecureStoreFile(path))
        {
            return;
        }

        try
        {
            var legacyStore = new FileLicenseStore(path, keyProvider);
            var cache = legacyStore.LoadAsync().GetAwaiter().GetResult();
            if (cache?.License == null)
            {
                return;
            }

            // ChangeExtension turns "license.dat" into "license.legacy.bak", overwriting any
            // earlier backup.
            File.Copy(path, Path.ChangeExtension(path, ".legacy.bak"), true);
            var secureStore = new SecureLicenseStore(path, keyProvider);
            secureStore.SaveAsync(cache).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            try
            {
                var dir = GetAppDataDirectory();
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "license_migration.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Migration failed: {ex.Message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }

    private static string GetAppDataDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");

    /// <summary>
    /// Recovery needs this file, since the server is queried by device id.
    /// </summary>
    private static bool HasPersistedDeviceId()
        => File.Exists(Path.Combine(GetAppDataDirectory(), "device_id.dat"));

    private static string GetRecoverySuppressionMarkerPath()
        => Path.Combine(GetAppDataDirectory(), "license.recovery-suppressed");

    private static bool IsRecoverySuppressionMarked()
        => File.Exists(GetRecoverySuppressionMarkerPath());

    private static void MarkRecoverySuppressionMarker()
    {
        try
        {
            Directory.CreateDirectory(GetAppDataDirectory());
            // Only the file's existence matters; the timestamp inside is not read back.
            File.WriteAllText(GetRecoverySuppressionMarkerPath(), DateTime.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    private static void ClearRecoverySuppressionMarker()
    {
        try
        {
            var path = GetRecoverySuppressionMarkerPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Asks the server for a licence bound to this device id; only the default backend supports
    /// this, and any failure leaves the snapshot as it was.
    /// </summary>
    private async Task<LicenseSnapshot> TryRecoverLicenseAsync(CancellationToken ct)
    {
        try
        {
            var deviceId = SystemInfoService.Instance.GetOrCreateDeviceId();
            var context = BuildContext(includeUsageV2: false);

            if (_backend is SupabaseLicenseBackend supabase)
            {
                var seq = NextOnlineSeq();
                var result = await supabase.RecoverByDeviceIdAsync(deviceId, context, ct).ConfigureAwait(false);
                if (result.Success && result.License != null)
                {
                    // A recovered licence gets a new cache, which is persisted as an
                    // online-confirmed state.
                    var cache = new LicenseCache
                    {
                        License = CloneLicense(result.License),
                        StateKind = LicenseStateKind.ActiveOnline,
                        LastOnlineCheckUtc = DateTime.UtcNow,
                        OfflineFailureCount = 0,
                    };

                    var state = LicenseState.ActiveOnline(Messages.LicenseValid(result.License.GetRemainingDays()), result.License.ExpiresAt, DateTime.UtcNow);
                    // The clock baseline is reset before the result is applied.
                    _timeManipulationDetected = false;
                    _lastValidatedTime = DateTime.UtcNow;
                    _lastValidatedMonotonicMs = Environment.TickCount64;

                    await ApplyStateAsync(cache, state, true, ct, seq).ConfigureAwait(false);
                    ClearRecoverySuppressionMarker();
                    return Snapshot;
                }
            }
        }
        catch (Exception ex)
        {
            LogError("RecoverLicense", ex);
        }

        return Snapshot;
    }

    /// <summary>
    /// Safe to call twice: it unsubscribes from clock changes, cancels the monitor loop, waits up
    /// to two seconds for it, then disposes the token source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (OperatingSystem.IsWindows()) SystemEvents.TimeChanged -= OnSystemTimeChanged;
        }
        catch (Exception)
        {
        }

        _cts.Cancel();
        try
        {
            _monitorTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _cts.Dispose();
    }
}
