/*
 * Keeps the service's shared state and publishes the minimum supported version without changing
 * the licence state. The cache, snapshot and audit trail are guarded by _sync, which is declared
 * in the constructor file, and readers copy them under that lock.
 * PersistMinimumSupportedVersionAsync swaps in an updated copy of the cache and then saves it.
 * Snapshots take their reason and check labels from two async-local values that callers set before
 * each state change.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class LicenseService : IDisposable
    {
        /// <summary>
        /// TruncateAudit keeps only the newest 200 entries: at 203 it drops the 3 oldest.
        /// </summary>
        private const int MaxAuditEntries = 200;

        /// <summary>
        /// Used only by background checks in the NetworkError state, which go online again once 2
        /// minutes have passed since the cache was last stamped.
        /// </summary>
        private static readonly TimeSpan NetworkRetryDelay = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Wall-clock time may lag monotonic time by up to 5 minutes between checks before a
        /// rollback is flagged.
        /// </summary>
        private static readonly TimeSpan BackwardsTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The NTP validation is started again only when more than an hour of UTC time has passed
        /// since the last one finished.
        /// </summary>
        private static readonly TimeSpan NtpCheckInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Applied twice in CanAffordUsageV2, both before licence expiry and before the offline
        /// limit, so usage v2 stops 30 minutes short of either boundary.
        /// </summary>
        private static readonly TimeSpan UsageV2OfflineMargin = TimeSpan.FromMinutes(30);

        private readonly ILicenseStore _store;
        private readonly ILicenseBackend _backend;
        private readonly LicensePolicy _policy;
        private readonly DispatcherQueue? _dispatcher;
        private readonly TimeSpan _initialDelay;
        /// <summary>
        /// Sticky flag: once set, DetectTimeManipulation returns true at once until
        /// ResetTimeManipulationAfterOnlineSuccess clears it after a non-revoked online answer.
        /// </summary>
        private volatile bool _timeManipulationDetected;
        /// <summary>
        /// A background task writes this while other threads read it, hence Interlocked; 0 means no
        /// NTP check has finished yet.
        /// </summary>
        private long _lastNtpCheckTimeTicks;
        /// <summary>
        /// A null value means no licence is known; callers copy it under _sync before changing
        /// fields, and ApplyStateAsync swaps in the new instance.
        /// </summary>
        private LicenseCache? _cache;
        /// <summary>
        /// The last published snapshot; it is replaced as a whole under _sync and never mutated.
        /// </summary>
        private LicenseSnapshot _snapshot;
        private Task? _monitorTask;
        private bool _disposed;

        public event EventHandler<LicenseSnapshot>? LicenseSnapshotChanged;
        public event EventHandler<string>? LicenseStatusChanged;

        public LicenseSnapshot Snapshot { get { lock (_sync) return _snapshot; } }

        /// <summary>Самая новая minimum_supported_version, сохранённая в кэше лицензии.</summary>
        public string? CachedMinimumSupportedVersion { get { lock (_sync) return _cache?.MinimumSupportedVersion; } }

        /// <summary>
        /// Мягко обновляет ТОЛЬКО сохранённую minimum_supported_version - без смены
        /// лицензионного состояния, аудита или уведомлений (в отличие от ApplyStateAsync).
        /// Если кэша нет (лицензия не активирована), ничего не делает.
        /// </summary>
        public async Task PersistMinimumSupportedVersionAsync(string version, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            LicenseCache? snapshot;
            lock (_sync)
            {
                if (_cache == null)
                {
                    return;
                }
                if (string.Equals(_cache.MinimumSupportedVersion, version, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The License is cloned explicitly so the new cache shares no License object with
                // the one it replaces.
                snapshot = new LicenseCache(_cache)
                {
                    License = _cache.License == null ? null : CloneLicense(_cache.License),
                    MinimumSupportedVersion = version
                };
                _cache = snapshot;
            }

            // Saved outside the lock; snapshot is always assigned on the only path that reaches
            // here.
            await _store.SaveAsync(snapshot!, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Метки причины и типа проверки ("check") для снимков лицензии. Асинк-локальные.
        /// </summary>
        private static readonly AsyncLocal<string?> s_reason = new();
        /// <summary>
        /// Labels seen here include "cache", "online", "offline", "none" and "online-failed"; a
        /// value set inside an async method reaches the methods it awaits but not its caller.
        /// </summary>
        private static readonly AsyncLocal<string?> s_check = new();

        /// <summary>Строит снимок с текущими меткой причины и проверки в корреляции.</summary>
        private static LicenseSnapshot NewSnapshot(License? license, LicenseState state) => new(license, state)
        {
            Reason = s_reason.Value ?? "-",
            Check = s_check.Value ?? "-"
        };
    }
}
