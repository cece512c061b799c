/*
 * Holds the helpers the service's flows share. They build the default store, backend and policy,
 * and migrate an old licence file to the secure store format. Other helpers clone licences and
 * assemble the system and usage context sent with backend calls. A clock-rollback check compares
 * wall-clock time with monotonic time and can supply a monotonic "now". Small file helpers manage
 * the recovery-suppression marker and the device id check. Logging, audit truncation, startup
 * recovery and disposal are also here.
 */
using System;
using System.IO;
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
        /// The licence file is %LocalAppData%\PRIDEVIO\license.dat; a legacy file is migrated in
        /// place before the secure store opens the same path.
        /// </summary>
        private static ILicenseStore CreateDefaultStore()
        {
            string legacyDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");
            Directory.CreateDirectory(legacyDataDirectory);
            var legacyFilePath = Path.Combine(legacyDataDirectory, "license.dat");
            // The store receives a function rather than a key, so the key is produced whenever the
            // store asks for it.
            Func<string> keyProvider = () => SystemInfoService.Instance.GenerateMachineKey("MACHINE-KEY-SALT-PLACEHOLDER");

            TryMigrateLegacyStore(legacyFilePath, keyProvider);
            return new SecureLicenseStore(legacyFilePath, keyProvider);
        }

        private static ILicenseBackend CreateDefaultBackend()
        {
            return new SupabaseLicenseBackend();
        }

        private static LicensePolicy CreateDefaultPolicy()
        {
            return new LicensePolicy(
                Helpers.Constants.License.CheckInterval,
                Helpers.Constants.License.OfflineGracePeriod,
                Helpers.Constants.License.MaxOfflineWithoutCheck);
        }

        /// <summary>
        /// Deep copy, including UserInfo; a field added to License must be added here too, or it
        /// will be lost whenever a cache or snapshot is cloned.
        /// </summary>
        private static License CloneLicense(License source) => new()
        {
            Key = source.Key,
            ActivatedAt = source.ActivatedAt,
            ExpiresAt = source.ExpiresAt,
            DurationDays = source.DurationDays,
            DeviceId = source.DeviceId,
            IsActive = source.IsActive,
            LastOnlineCheck = source.LastOnlineCheck,
            User = source.User == null
                ? null
                : new UserInfo
                {
                    Name = source.User.Name,
                    Email = source.User.Email,
                    Company = source.User.Company
                }
        };

        /// <summary>
        /// Можно ли дополнить heartbeat usage v2: только пока лицензия активна, время не под
        /// подозрением, до окончания лицензии есть запас и последняя онлайн-проверка достаточно свежа.
        /// </summary>
        private bool CanAffordUsageV2(LicenseCache cache, DateTime nowUtc) => CanAffordUsageV2(
            cache.License,
            cache.LastOnlineCheckUtc ?? cache.License?.LastOnlineCheck,
            _timeManipulationDetected,
            _policy.MaxOfflineWithoutCheck,
            nowUtc,
            DateTime.Now);

        /// <summary>
        /// Returns true only if every gate passes. With a 24-hour offline limit, a check 23 hours
        /// old passes, but one 23 hours 45 minutes old fails, because the limit is 24 h minus 30
        /// min.
        /// </summary>
        internal static bool CanAffordUsageV2(
            License? license,
            DateTime? lastCheckUtc,
            bool timeSuspect,
            TimeSpan maxOffline,
            DateTime nowUtc,
            DateTime localNow)
        {
            if (license == null || !license.IsActive || timeSuspect)
            {
                return false;
            }

            // Expiry is compared with local time, as elsewhere in the service. With an expiry at
            // 12:00 and local time 11:40, 11:40 plus 30 min is 12:10, which is past 12:00, so the
            // check fails.
            if (license.ExpiresAt is { } expires && expires <= localNow + UsageV2OfflineMargin)
            {
                return false;
            }

            if (lastCheckUtc == null)
            {
                return false;
            }

            var age = nowUtc - lastCheckUtc.Value;
            // A negative age, where the clock is behind the last check, also fails.
            return age >= TimeSpan.Zero && age <= maxOffline - UsageV2OfflineMargin;
        }

        private static LicenseActivationContext BuildContext(
            bool includeUsageV2 = false,
            string? licenseKey = null,
            string? requestDeviceId = null)
        {
            var systemInfo = SystemInfoService.Instance.GetSystemInfo();
            systemInfo.AppVersion = UpdateInfo.FullVersionString;
            // The device id is filled in only if system info did not already provide one.
            systemInfo.DeviceId ??= SystemInfoService.Instance.GetOrCreateDeviceId();

            systemInfo.Usage = BuildUsageInfo();
            // Опционально: ошибка снимка usage не ломает проверку лицензии.
            // На верификации дополняем heartbeat v2.
            System.Text.Json.Nodes.JsonObject? usageV2 = includeUsageV2
                ? Services.Usage.UsageReporter.TryBuildForVerify(licenseKey, new[] { requestDeviceId, systemInfo.DeviceId })
                : null;
            return new LicenseActivationContext(UpdateInfo.FullVersionString, systemInfo) { UsageV2 = usageV2 };
        }

        /// <summary>
        /// Данные использования для сервера: активный профиль, автопечать,
        /// версия и браузер расширения. Любой сбой возвращает null.
        /// </summary>
        private static UsageInfo? BuildUsageInfo()
        {
            try
            {
                App app = App.CurrentApp;
                AppSettings? settings = app.SettingsService?.Settings;
                if (settings == null)
                {
                    return null;
                }

                (string? version, string? browser) = app.OzonMonitorService?.GetExtensionSummary() ?? (null, null);

                // Each known profile type maps to a short lowercase code; any other value gives
                // "none".
                string profile = settings.SelectedProfile switch
                {
                    ProfileType.Wildberries => "wb",
                    ProfileType.Ozon => "ozon",
                    ProfileType.YandexMarket => "yandex",
                    ProfileType.Manual => "manual",
                    _ => "none",
                };

                return new UsageInfo
                {
                    Profile = profile,
                    AutoPrint = settings.PrinterSettings.AutoPrint,
                    ExtensionVersion = version,
                    ExtensionBrowser = browser
                };
            }
            catch
            {
                return null;
            }
        }

        private static void AppendUnbindLog(string path, string text)
        {
            // Writes only when diagnostics are on; an IO error here is not caught and propagates
            // to the caller.
            if (DiagnosticService.IsEnabled)
            {
                File.AppendAllText(path, text);
            }
        }

        /// <summary>
        /// Failures to write the log are swallowed so logging never changes the outcome of a
        /// licence operation.
        /// </summary>
        private void LogError(string tag, Exception ex)
        {
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "Logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "license_errors.log"), $"[{DateTime.Now}] {tag}: {ex.Message}\r\n{ex.StackTrace}\r\n\r\n");
            }
            catch
            {
                // Ignore errors in logging
            }
        }

        /// <summary>
        /// Callers hold _sync when calling this.
        /// </summary>
        private void TruncateAudit()
        {
            if (_auditTrail.Count > MaxAuditEntries)
            {
                int removeCount = _auditTrail.Count - MaxAuditEntries;
                _auditTrail.RemoveRange(0, removeCount);
            }
        }

        /// <summary>
        /// Compares wall-clock time elapsed since the last anchor with monotonic time elapsed. For
        /// example, with an anchor at 10:00 and 60 monotonic minutes since, a wall time of 10:30
        /// gives 30 &lt; 55, so a rollback is flagged, while 10:57 passes. Forward jumps are not
        /// flagged here.
        /// </summary>
        private bool DetectTimeManipulation(DateTime currentTime)
        {
            if (_timeManipulationDetected)
            {
                return true;
            }

            long nowMonotonicMs = Environment.TickCount64;
            // Clamped at zero so a tick value below the anchor cannot produce a negative span.
            var elapsedMonotonic = TimeSpan.FromMilliseconds(Math.Max(0, nowMonotonicMs - _lastValidatedMonotonicMs));
            var elapsedWall = currentTime - _lastValidatedTime;

            // A real backward clock jump is large and sudden. Small rollbacks are covered by
            // BackwardsTolerance below, so suspending slightly backwards does not trip the fraud path.
            if (elapsedWall < elapsedMonotonic - BackwardsTolerance)
            {
                _timeManipulationDetected = true;
                LogError("TimeManipulation", new Exception($"Wall clock moved backwards: wall={elapsedWall}, monotonic={elapsedMonotonic}"));
                return true;
            }

            // Проверяем NTP не чаще раза в час
            long lastNtpTicks = System.Threading.Interlocked.Read(ref _lastNtpCheckTimeTicks);
            // currentTime is UTC from the callers, matching the UTC ticks stored here.
            DateTime? lastNtpCheck = lastNtpTicks != 0 ? new DateTime(lastNtpTicks, DateTimeKind.Utc) : null;
            
            if (!lastNtpCheck.HasValue || (currentTime - lastNtpCheck.Value) > NtpCheckInterval)
            {
                // The NTP result is only logged and never sets the manipulation flag; the
                // timestamp is stored only when the check completes without an exception.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool isValid = await NtpTimeProvider.ValidateSystemTimeAsync(3, CancellationToken.None);
                        if (!isValid)
                        {
                            LogError("NtpCheck", new Exception("NTP validation failed - system time differs from network time"));
                        }

                        System.Threading.Interlocked.Exchange(ref _lastNtpCheckTimeTicks, DateTime.UtcNow.Ticks);
                    }
                    catch (Exception ex)
                    {
                        LogError("NtpCheck", ex);
                    }
                });
            }

            // Обновляем последнюю проверку
            _lastValidatedTime = currentTime;
            _lastValidatedMonotonicMs = nowMonotonicMs;

            return false;
        }

        /// <summary>
        /// For example, with an anchor at 10:00 UTC and 90 minutes of ticks since, this returns
        /// 11:30 UTC whatever the wall clock says.
        /// </summary>
        private DateTime MonotonicNowUtc()
        {
            long elapsedMs = Math.Max(0, Environment.TickCount64 - _lastValidatedMonotonicMs);
            return _lastValidatedTime + TimeSpan.FromMilliseconds(elapsedMs);
        }

        /// <summary>
        /// Re-anchors both timelines to the current wall clock, since a successful server answer
        /// was just received.
        /// </summary>
        private void ResetTimeManipulationAfterOnlineSuccess()
        {
            _timeManipulationDetected = false;
            _lastValidatedTime = DateTime.UtcNow;
            _lastValidatedMonotonicMs = Environment.TickCount64;
        }

        /// <summary>
        /// SystemEvents raises this off the UI thread; the verification is offloaded, and its
        /// exceptions are dropped.
        /// </summary>
        private void OnSystemTimeChanged(object? sender, EventArgs e)
        {
            // Системное время изменилось (NTP-синхронизация, ручная правка, смена часового пояса).
            // Пересчитываем состояние лицензии сразу, не дожидаясь следующего тика таймера.
            LogError("SystemTimeChanged", new Exception("System time changed (NTP/manual); re-verifying license"));
            bool hasLicense;
            lock (_sync) { hasLicense = _cache?.License != null; }
            if (hasLicense)
            {
                _ = Task.Run(async () =>
                {
                    try { await VerifyAsync("time-changed", CancellationToken.None); }
                    catch (Exception) { }
                });
            }
        }

        private static void TryMigrateLegacyStore(string path, Func<string> keyProvider)
        {
            // Returns when there is no file or it is already in the secure format, so the
            // migration runs at most once for a given file.
            if (!File.Exists(path) || SecureLicenseStore.LooksLikeSecureStoreFile(path))
            {
                return;
            }

            try
            {
                var legacyStore = new FileLicenseStore(path, keyProvider);
                var legacyCache = legacyStore.LoadAsync().GetAwaiter().GetResult();
                if (legacyCache?.License == null)
                {
                    return;
                }

                // For license.dat the backup is license.legacy.bak, and it is overwritten on each
                // migration.
                File.Copy(path, Path.ChangeExtension(path, ".legacy.bak"), overwrite: true);

                var secureStore = new SecureLicenseStore(path, keyProvider);
                // The secure store rewrites the same path with the loaded cache.
                secureStore.SaveAsync(legacyCache).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Failures are only logged, so construction goes on with whatever file is present.
                try
                {
                    var dir = GetAppDataDirectory();
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "license_migration.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Migration failed: {ex.Message}{Environment.NewLine}");
                }
                catch
                {
                    // best-effort logging only
                }
            }
        }

        private static string GetAppDataDirectory() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");

        private static bool HasPersistedDeviceId()
        {
            var dir = GetAppDataDirectory();
            return File.Exists(Path.Combine(dir, "device_id.dat"));
        }

        private static string GetRecoverySuppressionMarkerPath() =>
            Path.Combine(GetAppDataDirectory(), "license.recovery-suppressed");

        private static bool IsRecoverySuppressionMarked() =>
            File.Exists(GetRecoverySuppressionMarkerPath());

        private static void MarkRecoverySuppressionMarker()
        {
            try
            {
                Directory.CreateDirectory(GetAppDataDirectory());
                // Only the file's existence matters; the timestamp is informational.
                File.WriteAllText(GetRecoverySuppressionMarkerPath(), DateTime.UtcNow.ToString("O"));
            }
            catch
            {
                // best-effort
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
                // best-effort
            }
        }

        /// <summary>
        /// Recovery runs only with the concrete server backend; other backends, a failed result or
        /// any exception return the current snapshot without publishing a new state.
        /// </summary>
        private async Task<LicenseSnapshot> TryRecoverLicenseAsync(CancellationToken ct)
        {
            try
            {
                var deviceId = SystemInfoService.Instance.GetOrCreateDeviceId();
                var context = BuildContext();

                if (_backend is SupabaseLicenseBackend supabaseBackend)
                {
                    var recoveryResult = await supabaseBackend.RecoverByDeviceIdAsync(deviceId, context, ct).ConfigureAwait(false);
                    if (recoveryResult.Success && recoveryResult.License != null)
                    {
                        var cache = new LicenseCache
                        {
                            License = CloneLicense(recoveryResult.License),
                            StateKind = LicenseStateKind.ActiveOnline,
                            LastOnlineCheckUtc = DateTime.UtcNow,
                            OfflineFailureCount = 0
                        };
                        // Recovered licences are treated as freshly checked online, so the clock
                        // is re-anchored and the new state is persisted.
                        var state = LicenseState.ActiveOnline(Messages.LicenseValid(recoveryResult.License.GetRemainingDays()), recoveryResult.License.ExpiresAt, DateTime.UtcNow);
                        ResetTimeManipulationAfterOnlineSuccess();
                        await ApplyStateAsync(cache, state, persist: true, ct).ConfigureAwait(false);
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

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;

            // SystemEvents.TimeChanged is a static event, so without this unsubscribe the service
            // would stay referenced.
            try { SystemEvents.TimeChanged -= OnSystemTimeChanged; } catch (Exception) { }
            _cts.Cancel();
            // Waits up to 2 seconds for the monitor loop to notice cancellation before the token
            // source is disposed.
            try { _monitorTask?.Wait(TimeSpan.FromSeconds(2)); } catch {  }
            _cts.Dispose();
        }
    }
}
