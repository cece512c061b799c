/*
 * Holds the public entry points of the licence service. The constructor loads the stored cache
 * synchronously and evaluates it into an initial snapshot. It then subscribes to system time
 * changes and starts the background monitor loop. Activation, verification, recovery after an
 * update, and reset each set the async-local reason and check labels first. Activation,
 * verification and recovery publish their results through ApplyStateAsync. Reset writes its result
 * to the cache, snapshot and audit trail directly. The recovery-suppression marker links them:
 * reset sets it, and a successful activation clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class LicenseService
    {
        /// <summary>
        /// Events are marshalled to the dispatcher of the thread that creates the service; on a
        /// thread with no dispatcher queue this is null and Notify raises events inline.
        /// </summary>
        public LicenseService() : this(null, null, null, Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()) { }

        private readonly object _sync = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly List<LicenseAuditEntry> _auditTrail = new();
        /// <summary>
        /// These two fields, wall-clock time and Environment.TickCount64, form the anchor pair that
        /// DetectTimeManipulation and MonotonicNowUtc measure elapsed time from.
        /// </summary>
        private DateTime _lastValidatedTime = DateTime.UtcNow;
        private long _lastValidatedMonotonicMs = Environment.TickCount64;

        internal LicenseService(
            ILicenseStore? store,
            ILicenseBackend? backend,
            LicensePolicy? policy,
            Microsoft.UI.Dispatching.DispatcherQueue? dispatcher)
        {
            _store = store ?? CreateDefaultStore();
            _backend = backend ?? CreateDefaultBackend();
            _policy = policy ?? CreateDefaultPolicy();
            _dispatcher = dispatcher;
            _initialDelay = Helpers.Constants.License.InitialCheckDelay;

            // Blocks the constructor until the load finishes; running it on the thread pool keeps
            // the load's continuations off the calling thread while that thread waits.
            var cache = Task.Run(() => _store.LoadAsync()).GetAwaiter().GetResult();
            // The first EvaluateState call also runs DetectTimeManipulation against the anchors
            // just set by the field initialisers.
            var state = EvaluateState(cache);
            if (cache != null)
            {
                // Only the in-memory copy is updated here; nothing is written back to the store
                // during construction.
                cache.StateKind = state.Kind;
                if (state.LastCheckedAt != null)
                {
                    cache.LastOnlineCheckUtc = state.LastCheckedAt;
                }
            }

            _cache = cache;
            // The labels are set directly because no caller has set the async-local ones at
            // construction time.
            _snapshot = new LicenseSnapshot(cache?.License == null ? null : CloneLicense(cache.License), state)
            {
                Reason = "load",
                Check = "cache"
            };
            Notify(_snapshot);

            // Отслеживаем изменение системного времени (NTP, часовой пояс, ручная правка) -
            // пересчитываем состояние лицензии мгновенно, не дожидаясь следующего тика.
            try { SystemEvents.TimeChanged += OnSystemTimeChanged; }
            catch {  }

            // Started last so the first background verification sees the fully initialised cache
            // and snapshot.
            _monitorTask = Task.Run(() => MonitorAsync(_cts.Token));
        }

        public async Task<LicenseSnapshot> ActivateAsync(string licenseKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new ArgumentException(Messages.LicenseNotFound, nameof(licenseKey));
            }

            // The trimmed key is both sent to the backend and stored in the cached licence.
            licenseKey = licenseKey.Trim();
            s_reason.Value = "user-activate";
            s_check.Value = "online";
            // Publishes an Activating state on a copy of the current cache before the network
            // call, so listeners see progress; nothing is persisted.
            await ApplyTransientStateAsync(LicenseState.Activating(Messages.LicenseActivating)).ConfigureAwait(false);

            string deviceId = SystemInfoService.Instance.GetOrCreateDeviceId();
            var context = BuildContext();

            try
            {
                var result = await _backend.ActivateAsync(licenseKey, deviceId, context, ct).ConfigureAwait(false);
                if (!result.Success)
                {
                    // Failed activations are never persisted, so the stored licence file stays as
                    // it was.
                    var failureState = CreateFailureState(result, _cache);
                    await ApplyStateAsync(_cache, failureState, persist: false, ct).ConfigureAwait(false);
                    return Snapshot;
                }

                if (!result.IsValid)
                {
                    // EXPIRED (истекла) vs INVALID (неверный ключ).
                    var rejectedState = BuildRejectedState(result, _cache?.License?.ExpiresAt);
                    await ApplyStateAsync(_cache, rejectedState, persist: false, ct).ConfigureAwait(false);
                    return Snapshot;
                }

                // If the backend returns no licence object, an empty one is filled in with the key
                // and device.
                var license = result.License ?? new License();
                license.Key = licenseKey;
                license.DeviceId = deviceId;
                // The server's activation time is kept when given; otherwise the local UTC time is
                // used.
                license.ActivatedAt ??= DateTime.UtcNow;
                license.LastOnlineCheck = DateTime.UtcNow;
                // A revoked result is still cached and persisted, with IsActive false and the
                // Revoked state kind.
                license.IsActive = !result.Revoked && result.IsValid;

                var cache = new LicenseCache
                {
                    License = CloneLicense(license),
                    StateKind = result.Revoked ? LicenseStateKind.Revoked : LicenseStateKind.ActiveOnline,
                    LastOnlineCheckUtc = DateTime.UtcNow,
                    OfflineFailureCount = 0
                };
                var state = result.Revoked
                    ? LicenseState.Revoked(result.Message)
                    : LicenseState.ActiveOnline(Messages.LicenseActivated(license.ExpiresAt), license.ExpiresAt, DateTime.UtcNow);

                if (!result.Revoked)
                {
                    // Only a non-revoked answer counts as proof that the clock can be re-anchored.
                    ResetTimeManipulationAfterOnlineSuccess();
                }

                await ApplyStateAsync(cache, state, persist: true, ct).ConfigureAwait(false);
                // Clearing the marker lets startup recovery run again after a later update.
                ClearRecoverySuppressionMarker();
                return Snapshot;
            }
            catch (HttpRequestException ex)
            {
                LogError("Activate.Network", ex);
                // The network error state keeps the known expiry and last online check so the UI
                // can still show them.
                var state = LicenseState.NetworkError(Messages.NetworkError, _cache?.License?.ExpiresAt, _cache?.LastOnlineCheckUtc);
                await ApplyStateAsync(_cache, state, persist: false, ct).ConfigureAwait(false);
                return Snapshot;
            }
            catch (TaskCanceledException)
            {
                var state = LicenseState.NetworkError(Messages.LicenseRequestTimeout, _cache?.License?.ExpiresAt, _cache?.LastOnlineCheckUtc);
                await ApplyStateAsync(_cache, state, persist: false, ct).ConfigureAwait(false);
                return Snapshot;
            }
            catch (Exception ex)
            {
                LogError("Activate", ex);
                var state = LicenseState.ServerError(Messages.LicenseActivationError);
                await ApplyStateAsync(_cache, state, persist: false, ct).ConfigureAwait(false);
                return Snapshot;
            }
        }

        /// <summary>
        /// The parameterless overload labels its snapshots with the reason "verify".
        /// </summary>
        public Task<LicenseSnapshot> VerifyAsync(CancellationToken ct = default) => VerifyAsync("verify", ct);

        public async Task<LicenseSnapshot> VerifyAsync(string reason, CancellationToken ct = default)
        {
            s_reason.Value = reason;
            return await VerifyAsync(ct, isBackground: false).ConfigureAwait(false);
        }

        /// <summary>
        /// После обновления приложения пробуем восстановить лицензию по device_id,
        /// если кэша лицензии нет.
        /// </summary>
        public async Task<LicenseSnapshot> TryStartupRecoveryAsync(bool isAfterUpdate, CancellationToken ct = default)
        {
            if (!isAfterUpdate)
            {
                return Snapshot;
            }

            // The marker is written by ResetAsync and by a DEVICE_UNBOUND answer, so a deliberate
            // unbind is not undone by recovery.
            if (IsRecoverySuppressionMarked())
            {
                return Snapshot;
            }

            LicenseCache? cache;
            lock (_sync)
            {
                // A copy is taken under the lock; only the presence of a licence is checked
                // afterwards.
                cache = _cache == null
                    ? null
                    : new LicenseCache(_cache) { License = _cache.License == null ? null : CloneLicense(_cache.License) };
            }

            if (cache?.License != null)
            {
                return Snapshot;
            }

            // Recovery is attempted only when a device id file already exists on disk.
            if (!HasPersistedDeviceId())
            {
                return Snapshot;
            }

            s_reason.Value = "recovery-after-update";
            s_check.Value = "online";
            return await TryRecoverLicenseAsync(ct).ConfigureAwait(false);
        }

        public async Task ResetAsync(CancellationToken ct = default)
        {
            string? key;
            string deviceIdToReset;
            lock (_sync)
            {
                key = _cache?.License?.Key;
                // The device id comes from the system info service, not from the cached licence.
                deviceIdToReset = SystemInfoService.Instance.GetOrCreateDeviceId();
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
                    AppendUnbindLog(logPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Attempting to reset license: key={SecurityLogger.MaskLicenseKey(key)}, device={SecurityLogger.MaskDeviceId(deviceIdToReset)}\n");
                    
                    // The boolean result is only logged; false does not stop the local reset
                    // below.
                    bool resetOk = await _backend.ResetAsync(key, deviceIdToReset, ct).ConfigureAwait(false);
                    AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Reset result: {resetOk}\n");
                }
            }
            catch (SupabaseRpcException rpc)
            {
                AppendUnbindLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SupabaseRpcException: StatusCode={rpc.StatusCode}, Message={rpc.Message}, SupabaseCode={rpc.SupabaseCode}\n");
                // Сервер до деплоя RPC: деактивация через него недоступна, продолжаем локальный сброс.
                if (rpc.StatusCode != HttpStatusCode.NotFound && !(rpc.Message?.Contains("function") ?? false))
                {
                    LogError("Reset.ServerError", rpc);
                    // An exception thrown inside this catch is not caught by the sibling catch
                    // below; it reaches the caller unchanged.
                    throw new InvalidOperationException(Messages.LicenseService.UnbindServerError(rpc.Message ?? string.Empty), rpc);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including an IO error from AppendUnbindLog inside the try,
                // becomes an InvalidOperationException, and the local licence is kept.
                AppendUnbindLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n");
                LogError("Reset.Error", ex);
                throw new InvalidOperationException(Messages.LicenseService.UnbindError(ex.Message ?? string.Empty), ex);
            }

            // The local store is cleared only after the server step has succeeded or been skipped;
            // then the marker is set and memory is cleared.
            await _store.ResetAsync(ct).ConfigureAwait(false);
            MarkRecoverySuppressionMarker();
            s_reason.Value = "user-reset";
            s_check.Value = "online";
            var snapshot = NewSnapshot(null, LicenseState.NotActivated(Messages.LicenseReset));

            lock (_sync)
            {
                _cache = null;
                _snapshot = snapshot;
                // The reset is written straight to the audit trail and snapshot, without going
                // through ApplyStateAsync, because there is no cache to stamp.
                _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, LicenseStateKind.NotActivated.ToString(), snapshot.State.Message));
                TruncateAudit();
            }

            Notify(snapshot);
        }
    }
}
