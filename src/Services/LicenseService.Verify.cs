/*
 * Verifies the cached licence and maps the result onto a licence state. VerifyAsync copies the
 * cache and publishes NotActivated when there is no licence. It evaluates the offline state, which
 * also runs the clock-rollback check, and for background calls may settle on that state without
 * going online. Online results become active, revoked, expired, invalid or unbound states.
 * Exceptions fall back to offline evaluation in network-fallback mode. The remaining methods
 * classify backend results and compute the offline windows. On failure paths only the terminal
 * state kinds are persisted.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class LicenseService
    {
        private async Task<LicenseSnapshot> VerifyAsync(CancellationToken ct, bool isBackground)
        {
            // Throws before anything is read or published.
            ct.ThrowIfCancellationRequested();

            LicenseCache? cache;
            lock (_sync)
            {
                // Later changes to this copy, such as the failure count and IsActive, reach _cache
                // only when ApplyStateAsync swaps it in.
                cache = _cache == null
                    ? null
                    : new LicenseCache(_cache) { License = _cache.License == null ? null : CloneLicense(_cache.License) };
            }

            if (cache?.License == null)
            {
                s_check.Value = "none";
                var state = LicenseState.NotActivated(Messages.LicenseNotFound);
                // Clears the in-memory cache without touching the store, because persist is false.
                await ApplyStateAsync(null, state, persist: false, ct).ConfigureAwait(false);
                return Snapshot;
            }

            var nowUtc = DateTime.UtcNow;
            // Computed even for online checks: it runs the clock check and is the result used when
            // a background check stays offline.
            var offlineState = EvaluateOfflineState(cache, nowUtc, isBackground);
            if (!ShouldPerformOnlineCheck(cache, offlineState, nowUtc, isBackground))
            {
                s_check.Value = "offline";
                await ApplyStateAsync(cache, offlineState, persist: false, ct).ConfigureAwait(false);
                return Snapshot;
            }

            // The device id bound in the cached licence takes precedence over the current one.
            string deviceId = cache.License.DeviceId ?? SystemInfoService.Instance.GetOrCreateDeviceId();
            var context = BuildContext(CanAffordUsageV2(cache, nowUtc), cache.License.Key, deviceId);

            s_check.Value = "online";
            try
            {
                var result = await _backend.VerifyAsync(cache.License.Key, deviceId, context, ct).ConfigureAwait(false);
                if (!result.Success)
                {
                    var failureState = CreateFailureState(result, cache);
                    await ApplyStateAsync(cache, failureState, ShouldPersistState(failureState), ct).ConfigureAwait(false);
                    return Snapshot;
                }

                if (!result.IsValid)
                {
                    // The server reports a forced unbind: the marker is set before the store is
                    // cleared so startup recovery won't rebind this device.
                    if (result.FailureCode == "DEVICE_UNBOUND")
                    {
                        LogError("Verify.DeviceUnbound", new Exception("Device was forcibly unbound from license via website"));
                        MarkRecoverySuppressionMarker();

                        await _store.ResetAsync(ct).ConfigureAwait(false);

                        var unboundState = LicenseState.NotActivated(Messages.LicenseService.DeviceUnbound);
                        lock (_sync)
                        {
                            _cache = null;
                            _snapshot = NewSnapshot(null, unboundState);
                            // The audit kind here is the literal "DeviceUnbound", not a
                            // LicenseStateKind name.
                            _auditTrail.Add(new LicenseAuditEntry(DateTime.UtcNow, "DeviceUnbound", unboundState.Message));
                            TruncateAudit();
                        }
                        Notify(Snapshot);
                        return Snapshot;
                    }

                    var rejectedState = BuildRejectedState(result, cache.License?.ExpiresAt);
                    // Persisting IsActive false makes later offline evaluations return Invalid, or
                    // Expired, without asking the server.
                    cache.License.IsActive = false;
                    await ApplyStateAsync(cache, rejectedState, persist: true, ct).ConfigureAwait(false);
                    return Snapshot;
                }

                // The server's licence object is used when present, but the cached key is always
                // kept.
                var license = result.License ?? cache.License;
                license.Key = cache.License.Key;
                license.DeviceId = deviceId;
                license.IsActive = !result.Revoked && result.IsValid;
                license.LastOnlineCheck = DateTime.UtcNow;

                var updatedCache = new LicenseCache(cache)
                {
                    License = CloneLicense(license),
                    StateKind = result.Revoked ? LicenseStateKind.Revoked : LicenseStateKind.ActiveOnline,
                    LastOnlineCheckUtc = DateTime.UtcNow,
                    OfflineFailureCount = 0
                };

                var onlineState = result.Revoked
                    ? LicenseState.Revoked(result.Message)
                    : LicenseState.ActiveOnline(Messages.LicenseValid(license.GetRemainingDays()), license.ExpiresAt, DateTime.UtcNow);

                // A revoked answer leaves the clock flag and anchors untouched.
                if (!result.Revoked)
                {
                    ResetTimeManipulationAfterOnlineSuccess();
                }

                await ApplyStateAsync(updatedCache, onlineState, persist: true, ct).ConfigureAwait(false);
                return Snapshot;
            }
            catch (HttpRequestException ex)
            {
                s_check.Value = "online-failed";
                // The increment outlives ApplyStateAsync only when the fallback state is not one
                // of the active kinds, which reset the count to zero.
                cache.OfflineFailureCount++;
                LogError("Verify.Network", ex);
                var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.NetworkError, networkFallback: true);
                await ApplyStateAsync(cache, state, ShouldPersistState(state), ct).ConfigureAwait(false);
                return Snapshot;
            }
            catch (TaskCanceledException)
            {
                s_check.Value = "online-failed";
                cache.OfflineFailureCount++;
                // Timeouts and cancellations of ct arrive here and are counted as a network
                // failure.
                var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.LicenseRequestTimeout, networkFallback: true);
                await ApplyStateAsync(cache, state, ShouldPersistState(state), ct).ConfigureAwait(false);
                return Snapshot;
            }
            catch (Exception ex)
            {
                s_check.Value = "online-failed";
                LogError("Verify", ex);
                // Other errors go through the same fallback, but the failure count is not
                // increased.
                var state = EvaluateOfflineState(cache, DateTime.UtcNow, isBackground, Messages.LicenseVerifyError, networkFallback: true);
                await ApplyStateAsync(cache, state, ShouldPersistState(state), ct).ConfigureAwait(false);
                return Snapshot;
            }
        }

        /// <summary>
        /// Revoked wins first; the expiry date comes from the server licence, or else the cached
        /// one, to tell Expired apart from Invalid.
        /// </summary>
        private static LicenseState BuildRejectedState(LicenseBackendResult result, DateTime? cachedExpiresAt)
        {
            if (result.Revoked)
            {
                return LicenseState.Revoked(result.Message);
            }

            var expiresAt = result.License?.ExpiresAt ?? cachedExpiresAt;
            if (IsExpiredRejection(result, expiresAt))
            {
                return LicenseState.Expired(Messages.LicenseExpiredOn(expiresAt), expiresAt);
            }

            return LicenseState.Invalid(result.Message ?? Messages.LicenseInvalid);
        }

        /// <summary>Код отказа с 'EXPIR', явная причина в сообщении или уже прошедшая дата окончания.</summary>
        private static bool IsExpiredRejection(LicenseBackendResult result, DateTime? expiresAt)
        {
            if (!string.IsNullOrEmpty(result.FailureCode) &&
                result.FailureCode!.Contains("EXPIR", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(result.Message) &&
                (result.Message!.Contains("expired", StringComparison.OrdinalIgnoreCase)
                 || result.Message.Contains("истёк", StringComparison.OrdinalIgnoreCase)
                 || result.Message.Contains("истек", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            // The date fallback uses local time, as the licence expiry checks elsewhere do.
            return expiresAt.HasValue && expiresAt.Value <= DateTime.Now;
        }

        /// <summary>
        /// Used by the constructor; the expiry and IsActive checks are repeated inside
        /// EvaluateOfflineState.
        /// </summary>
        private LicenseState EvaluateState(LicenseCache? cache)
        {
            if (cache?.License == null)
            {
                return LicenseState.NotActivated(Messages.LicenseNotFound);
            }

            if (cache.License.ExpiresAt is { } expiresAt && expiresAt <= DateTime.Now)
            {
                return LicenseState.Expired(Messages.LicenseExpiredOn(cache.License.ExpiresAt), cache.License.ExpiresAt);
            }

            if (!cache.License.IsActive)
            {
                return LicenseState.Invalid(Messages.LicenseDisabled);
            }

            return EvaluateOfflineState(cache, DateTime.UtcNow, isBackground: false);
        }

        /// <summary>
        /// Checks run in this order: no licence, expired, disabled, clock rollback, then the
        /// offline windows. With a 7-day limit and 3 days of grace, 5 days offline is
        /// ActiveOffline, 8 days is OfflineGrace and 11 days is Invalid.
        /// </summary>
        private LicenseState EvaluateOfflineState(LicenseCache cache, DateTime nowUtc, bool isBackground, string? overrideMessage = null, bool networkFallback = false)
        {
            var license = cache.License;
            if (license == null)
            {
                return LicenseState.NotActivated(Messages.LicenseNotFound);
            }

            if (license.ExpiresAt is { } expiresAt && expiresAt <= DateTime.Now)
            {
                return LicenseState.Expired(Messages.LicenseExpiredOn(license.ExpiresAt), license.ExpiresAt);
            }

            if (!license.IsActive)
            {
                return LicenseState.Invalid(Messages.LicenseDisabled);
            }

            // On a foreground or background check this also moves the anchors forward whenever no
            // rollback is found.
            if (DetectTimeManipulation(nowUtc))
            {
                LogError("TimeManipulation", new Exception("System time manipulation detected"));
                // Without a fresh network answer a rollback blocks the licence; on the fallback
                // path the monotonic timeline is used instead.
                if (!networkFallback)
                {
                    return LicenseState.Invalid(Messages.LicenseTimeShift);
                }

                // The network response just proved the account exists. After clock tampering, continue
                // using the monotonic timeline from the last validated wall-clock anchor instead of
                // shortening the offline grace to seconds and immediately blocking an active license.
                nowUtc = MonotonicNowUtc();
            }

            // When the flag is set, expiry is compared against the local view of the monotonic
            // time rather than the wall clock.
            var localNow = _timeManipulationDetected ? nowUtc.ToLocalTime() : DateTime.Now;
            if (license.ExpiresAt is { } expiresAtAfterTimeCheck && expiresAtAfterTimeCheck <= localNow)
            {
                return LicenseState.Expired(Messages.LicenseExpiredOn(license.ExpiresAt), license.ExpiresAt);
            }

            var lastCheck = cache.LastOnlineCheckUtc ?? license.LastOnlineCheck;
            var message = BuildOfflineMessage(license, overrideMessage);

            if (lastCheck == null)
            {
                // With no online check ever recorded, a foreground call is marked as needing
                // online verification; a background one is not.
                return LicenseState.ActiveOffline(message, license.ExpiresAt, lastCheck, requiresOnlineVerification: !isBackground);
            }

            var offlineDuration = nowUtc - lastCheck.Value;
            var maxOffline = _policy.MaxOfflineWithoutCheck;
            var grace = maxOffline + _policy.OfflineGrace;

            if (offlineDuration <= maxOffline)
            {
                return LicenseState.ActiveOffline(message, license.ExpiresAt, lastCheck, requiresOnlineVerification: false);
            }

            if (offlineDuration <= grace)
            {
                return LicenseState.OfflineGrace(message, license.ExpiresAt, lastCheck, requiresOnlineVerification: true);
            }

            // The override message, such as a network error, is appended in parentheses.
            return LicenseState.Invalid(string.IsNullOrWhiteSpace(overrideMessage)
                ? Messages.LicenseVerifyTimeout
                : $"{Messages.LicenseVerifyTimeout} ({overrideMessage})");
        }

        private static string BuildOfflineMessage(License license, string? overrideMessage)
        {
            if (!string.IsNullOrWhiteSpace(overrideMessage))
            {
                return overrideMessage;
            }

            return Messages.LicenseValid(license.GetRemainingDays());
        }

        /// <summary>
        /// Only terminal kinds are written on failure paths, so a failed check never overwrites the
        /// stored last-online time with a temporary state.
        /// </summary>
        private static bool ShouldPersistState(LicenseState state) =>
            state.Kind is LicenseStateKind.Revoked or LicenseStateKind.Expired or LicenseStateKind.NotActivated;

        private LicenseState CreateFailureState(LicenseBackendResult result, LicenseCache? cache)
        {
            // A network-type failure with a cache falls back to the offline windows; activation
            // with no cache skips this and continues down the checks.
            if (IsNetworkFailure(result) && cache != null)
            {
                // A timeout message is replaced by the generic network error message.
                var networkMessage = string.IsNullOrWhiteSpace(result.Message) || result.Message == Messages.LicenseRequestTimeout
                    ? Messages.NetworkError
                    : result.Message;
                return EvaluateOfflineState(cache, DateTime.UtcNow, isBackground: false, overrideMessage: networkMessage, networkFallback: true);
            }

            if (string.Equals(result.FailureCode, "no_response", StringComparison.OrdinalIgnoreCase))
            {
                if (cache != null)
                {
                    return EvaluateOfflineState(cache, DateTime.UtcNow, isBackground: false, overrideMessage: Messages.ServerIncorrectResponse, networkFallback: true);
                }

                return LicenseState.ServerError(string.IsNullOrWhiteSpace(result.Message) ? Messages.ServerIncorrectResponse : result.Message);
            }

            if (result.Revoked)
            {
                return LicenseState.Revoked(result.Message);
            }

            // A device mismatch, given as the exact message or containing the English phrase, is
            // reported as Revoked.
            if (result.Message == Messages.LicenseDeviceMismatch ||
                (result.Message?.Contains("bound to another device") ?? false))
            {
                return LicenseState.Revoked(Messages.LicenseDeviceMismatch);
            }

            if (!result.IsValid)
            {
                return LicenseState.Invalid(result.Message ?? Messages.LicenseInvalid);
            }

            return LicenseState.ServerError(string.IsNullOrWhiteSpace(result.Message)
                ? Messages.ServerIncorrectResponse
                : result.Message);
        }

        /// <summary>
        /// "http_503" parses 503 and returns true; so does "http_408"; "http_404" and "http_abc"
        /// return false. AsSpan(5) skips the "http_" prefix.
        /// </summary>
        private static bool IsNetworkFailure(LicenseBackendResult result)
        {
            if (result.Success)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(result.FailureCode))
            {
                return false;
            }

            if (!result.FailureCode.StartsWith("http_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!int.TryParse(result.FailureCode.AsSpan(5), out var statusCode))
            {
                return false;
            }

            if (statusCode == 408)
            {
                return true;
            }

            if (statusCode >= 500)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Foreground calls always go online; background calls go online for every kind except the
        /// active offline kinds and NetworkError, which each wait for their interval.
        /// </summary>
        private bool ShouldPerformOnlineCheck(LicenseCache cache, LicenseState offlineState, DateTime nowUtc, bool isBackground)
        {
            if (!isBackground)
            {
                return true;
            }

            // Если сеть недоступна, повторяем через короткий интервал, а не ждём полный heartbeat
            if (offlineState.Kind == LicenseStateKind.NetworkError)
            {
                return (nowUtc - cache.CachedAtUtc) >= NetworkRetryDelay;
            }

            if (offlineState.Kind is LicenseStateKind.ActiveOffline or LicenseStateKind.OfflineGracePeriod)
            {
                // A missing last-check time counts as an infinite gap, so an online check is due.
                var elapsed = cache.LastOnlineCheckUtc == null
                    ? TimeSpan.MaxValue
                    : nowUtc - cache.LastOnlineCheckUtc.Value;

                return elapsed >= _policy.HeartbeatInterval;
            }

            return true;
        }
    }
}
