/*
 * Every licence state change goes through ApplyStateAsync. It stamps the cache it is given, swaps
 * it in under _sync, adds an audit entry, optionally persists the cache and finally notifies
 * listeners. ApplyTransientStateAsync feeds it a copy of the current cache for short-lived states.
 * MonitorAsync runs the background verify loop until the service's token is cancelled. Notify
 * raises both events on the UI dispatcher when one exists.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class LicenseService
    {
        /// <summary>
        /// Works on a copy of the current cache, which then becomes _cache with the transient state
        /// kind; nothing is persisted.
        /// </summary>
        private async Task ApplyTransientStateAsync(LicenseState state)
        {
            LicenseCache? cache;
            lock (_sync)
            {
                cache = _cache == null
                    ? null
                    : new LicenseCache(_cache) { License = _cache.License == null ? null : CloneLicense(_cache.License) };
            }

            await ApplyStateAsync(cache, state, persist: false, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Mutates the cache it is given, so callers pass a copy or a new object; a null cache
        /// clears the in-memory licence and, when persist is true, resets the store.
        /// </summary>
        private async Task ApplyStateAsync(LicenseCache? cache, LicenseState state, bool persist, CancellationToken ct)
        {
            LicenseSnapshot snapshot;
            lock (_sync)
            {
                if (cache != null)
                {
                    cache.StateKind = state.Kind;
                    // CachedAtUtc is the time of the last applied state and is what the
                    // NetworkError retry delay is measured from.
                    cache.CachedAtUtc = DateTime.UtcNow;

                    if (state.LastCheckedAt != null)
                    {
                        cache.LastOnlineCheckUtc = state.LastCheckedAt;
                    }

                    // The three active kinds end a failure streak, so the counter is zeroed even
                    // after a network fallback.
                    if (state.Kind is LicenseStateKind.ActiveOnline or LicenseStateKind.ActiveOffline or LicenseStateKind.OfflineGracePeriod)
                    {
                        cache.OfflineFailureCount = 0;
                    }
                }

                _cache = cache;
                // Listeners get a clone, so changes they make to the licence cannot reach the
                // cache.
                snapshot = NewSnapshot(cache?.License == null ? null : CloneLicense(cache.License), state);
                _snapshot = snapshot;
                _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, state.Kind.ToString(), state.Message));
                TruncateAudit();
            }

            // Persistence happens outside the lock, and Notify comes after it, so a persisted
            // state is on disk before listeners hear of it.
            if (persist)
            {
                if (cache == null)
                {
                    await _store.ResetAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    await _store.SaveAsync(cache, ct).ConfigureAwait(false);
                }
            }

            Notify(snapshot);
        }

        private async Task MonitorAsync(CancellationToken ct)
        {
            // Set once on this async flow, so every background verification it starts carries the
            // reason "timer".
            s_reason.Value = "timer";
            try
            {
                if (_initialDelay > TimeSpan.Zero)
                {
                    await Task.Delay(_initialDelay, ct).ConfigureAwait(false);
                }

                while (!ct.IsCancellationRequested)
                {
                    await VerifyAsync(ct, isBackground: true).ConfigureAwait(false);
                    // Runs every heartbeat, but ShouldPerformOnlineCheck decides whether a given
                    // tick goes online or only re-evaluates offline.
                    await Task.Delay(_policy.HeartbeatInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown.
            }
        }

        /// <summary>
        /// Raises events inline when there is no dispatcher or when already on its thread;
        /// otherwise it queues them, and the queued handlers read the event fields when they run.
        /// </summary>
        private void Notify(LicenseSnapshot snapshot)
        {
            if (_dispatcher == null)
            {
                LicenseSnapshotChanged?.Invoke(this, snapshot);
                LicenseStatusChanged?.Invoke(this, snapshot.State.Message);
                return;
            }

            if (_dispatcher.HasThreadAccess)
            {
                LicenseSnapshotChanged?.Invoke(this, snapshot);
                LicenseStatusChanged?.Invoke(this, snapshot.State.Message);
                return;
            }

            _dispatcher.TryEnqueue(() =>
            {
                LicenseSnapshotChanged?.Invoke(this, snapshot);
                LicenseStatusChanged?.Invoke(this, snapshot.State.Message);
            });
        }
    }
}
