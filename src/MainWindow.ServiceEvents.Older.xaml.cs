/*
 * Connects the main window to its services, turning their events into status text, button and tray
 * refreshes, hotkey registration and the update flow. Service events can arrive on any thread, so
 * most handlers either queue work onto the `_ui` dispatcher or check `HasThreadAccess` first. When
 * a license snapshot reports a hard loss, every running profile is stopped before the snapshot is
 * applied and the license gate is enforced. Update availability switches the window into
 * update-required mode. The install dialog loop then reprompts with the last download error until
 * an installer starts. `_updateInstallFlowActive` and `_hotKeyReplacements` are shared between
 * these handlers and the hotkey text code.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using NumberRecognizerWinUI.Services;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Licensing;
using pridevio.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI;

namespace pridevio
{
    /// <summary>
    /// Главное окно с улучшением UI и горячими клавишами
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Sets up global hotkeys and records any hotkey replacements reported by settings. A
        /// failure during registration is swallowed, so the window keeps working without global
        /// hotkeys.
        /// </summary>
        private void InitializeHotKeys()
        {
            // Hooked before the try so that `HotKeyManager.Cleanup` still runs on close even if
            // initialization throws below.
            Closed += (_, _) => HotKeyManager.Cleanup();
            try
            {
                HotKeyManager.Initialize(this);
                // `RegisterHotKeysFromSettings` calls `Cleanup` and `Initialize` again before
                // registering. An exception from either call, or any non-Win32 exception from a
                // registration, lands in the catch below.
                RegisterHotKeysFromSettings();
            }
            catch (Exception) { /* глобальные хоткеи недоступны — работаем без них */ }
            // Read outside the try, so replacements are known even when hotkey registration
            // failed. The stored list is what `FormatHotKeyReplacements` later shows to the user.
            _hotKeyReplacements = SettingsService.TakeHotKeyReplacements();
            if (_hotKeyReplacements != null && DiagLog.Enabled)
            {
                // Logs three parallel comma-joined lists, where position i in name, from and to
                // belongs to the same replacement. For example, two replacements give two entries
                // in each field.
                DiagLog.Event("HOTKEY.MIGRATE", new DiagFields()
                    .Add("name", string.Join(',', _hotKeyReplacements.Select(r => r.Name)))
                    .Add("from", string.Join(',', _hotKeyReplacements.Select(r => r.From.ToString())))
                    .Add("to", string.Join(',', _hotKeyReplacements.Select(r => r.To.ToString()))));
            }
        }
        /// <summary>
        /// Attaches the window's handlers to every service event. Capture events are wired only
        /// when capture is supported, and the two monitor services only when they exist.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (IsCaptureSupported)
            {
                _captureService.StatusChanged += CaptureService_StatusChanged;
                _captureService.CaptureStarted += CaptureService_CaptureStarted;
                _captureService.CaptureStopped += CaptureService_CaptureStopped;
                _captureService.NumberDetected += CaptureService_NumberDetected;
            }
            _printService.PrintStatusChanged += PrintService_PrintStatusChanged;
            _printService.PrintCompleted += PrintService_PrintCompleted;
            _licenseService.LicenseSnapshotChanged += LicenseService_LicenseSnapshotChanged;
            // Also starts the periodic license recheck. It sits next to the license subscription
            // because the timer's verification results come back through `LicenseSnapshotChanged`.
            SetupLicenseRecheckTimer();
            _updateService.UpdateStatusChanged += UpdateService_StatusChanged;
            _updateService.UpdateError += UpdateService_Error;
            _updateService.UpdateAvailable += UpdateService_UpdateAvailable;
            if (_wbMonitorService != null)
            {
                _wbMonitorService.NumberDetected += WbMonitorService_NumberDetected;
                _wbMonitorService.StatusChanged += WbMonitorService_StatusChanged;
                _wbMonitorService.MonitoringStarted += WbMonitorService_MonitoringStarted;
                _wbMonitorService.MonitoringStopped += WbMonitorService_MonitoringStopped;
            }
            if (_ozonMonitorService != null)
            {
                _ozonMonitorService.NumberDetected += OzonMonitorService_NumberDetected;
                _ozonMonitorService.StatusChanged += OzonMonitorService_StatusChanged;
                _ozonMonitorService.MonitoringStarted += OzonMonitorService_MonitoringStarted;
                _ozonMonitorService.MonitoringStopped += OzonMonitorService_MonitoringStopped;
            }
        }
        /// <summary>
        /// Marshals license snapshots onto the UI thread. If `_ui` is null, the snapshot is handled
        /// inline on whatever thread raised the event.
        /// </summary>
        private void LicenseService_LicenseSnapshotChanged(object? sender, LicenseSnapshot snapshot)
        {
            if (_ui != null && !_ui.HasThreadAccess)
            {
                _ui.TryEnqueue(() => HandleLicenseSnapshotChanged(snapshot));
                return;
            }
            HandleLicenseSnapshotChanged(snapshot);
        }
        private void HandleLicenseSnapshotChanged(LicenseSnapshot snapshot)
        {
            // Diagnostic logging is deduplicated. A snapshot is skipped when it is the same
            // instance as the last logged one, or when its formatted line equals the last line and
            // arrived within 50 ms.
            if (DiagLog.Enabled)
            {
                var line = new DiagFields()
                    .Add("event", "state").Add("kind", snapshot.State.Kind.ToString())
                    .Add("licensed", snapshot.State.IsLicensed)
                    .Add("hard_loss", snapshot.State.IsHardLoss)
                    .Add("reason", snapshot.Reason).Add("check", snapshot.Check).ToString();
                var now = Environment.TickCount64;
                // Worked example: a new snapshot object with identical text 30 ms after the last
                // log is skipped. The same text arriving 80 ms later is logged and becomes the new
                // baseline.
                if (!ReferenceEquals(snapshot, _lastLoggedLicenseSnapshot) &&
                    !(string.Equals(line, _lastLoggedLicenseLine, StringComparison.Ordinal) && now - _lastLoggedLicenseTicks < 50))
                {
                    DiagLog.Event("LICENSE", line);
                    _lastLoggedLicenseSnapshot = snapshot;
                    _lastLoggedLicenseLine = line;
                    _lastLoggedLicenseTicks = now;
                }
            }
            // Order matters here. Running profiles are stopped first, then the snapshot is applied
            // and its message shown, and the gate is enforced last, so the UI never shows an
            // active profile under a lost license.
            if (IsLicenseLostState(snapshot.State.Kind))
            {
                StopAllMonitorsForLicenseLoss();
            }
            // Failures while applying the snapshot are ignored so that the status message and the
            // gate below still run.
            try { ApplyLicenseSnapshot(snapshot); } catch (Exception) { }
            // Severity is inferred from the message text, not from the state kind.
            ShowLicenseStatus(snapshot.State.Message, InferLicenseSeverity(snapshot.State.Message));
            if (IsLicenseLostState(snapshot.State.Kind))
            {
                // Fire-and-forget: the gate task is not awaited, so this handler returns before
                // the gate finishes.
                _ = EnforceLicenseGateAsync();
            }
        }

        /// <summary>
        /// Shell execution hands the string to the system's default handler. Any failure to launch
        /// is silently ignored.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception) { }
        }
        /// <summary>
        /// A license counts as lost only for the kinds that `LicenseState` classes as hard loss.
        /// </summary>
        private static bool IsLicenseLostState(LicenseStateKind kind) =>
            LicenseState.IsHardLossKind(kind);
        /// <summary>
        /// Stops every profile and marks the window unlicensed, always on the UI thread. Exceptions
        /// inside are swallowed so that a failing stop cannot abort license handling.
        /// </summary>
        private void StopAllMonitorsForLicenseLoss()
        {
            void Run()
            {
                try
                {
                    // The "license-loss" trigger tags the stop actions so they can be told apart
                    // from stops the user starts.
                    RunWithTrigger("license-loss", StopAllActiveProfiles);
                    _isLicensed = false;
                    // `StopAllActiveProfiles` already refreshes the button and tray, but that
                    // happens before `_isLicensed` is cleared. These calls repeat the refresh so
                    // both reflect the unlicensed state.
                    UpdateControlButtonState();
                    UpdateTrayStateForCurrentProfile();
                }
                catch (Exception) { }
            }
            if (_ui != null && !_ui.HasThreadAccess)
            {
                _ui.TryEnqueue(() => Run());
                return;
            }
            Run();
        }
        /// <summary>
        /// Stops only what is actually running. Capture is stopped only when supported and active,
        /// and a missing monitor service is skipped by the null-conditional check. Button and tray
        /// state are refreshed afterwards in every case.
        /// </summary>
        private void StopAllActiveProfiles()
        {
            if (IsCaptureSupported && _captureService.IsCapturing)
            {
                _captureService.StopCapture();
                LogMonitorAction("stop", "capture", "stopped");
            }
            if (_wbMonitorService?.IsMonitoring == true)
            {
                StopWbMonitoring();
            }
            if (_ozonMonitorService?.IsMonitoring == true)
            {
                StopOzonMonitoring();
            }
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        }
        /// <summary>
        /// Public entry point that is safe to call from any thread. It applies update-required mode
        /// on the UI thread, or inline when `_ui` is null.
        /// </summary>
        public void EnterUpdateRequiredMode(UpdateInfo? updateInfo)
        {
            if (_ui != null && !_ui.HasThreadAccess)
            {
                _ui.TryEnqueue(() => ApplyUpdateRequiredMode(updateInfo));
                return;
            }
            ApplyUpdateRequiredMode(updateInfo);
        }
        /// <summary>
        /// If no update info is passed, falls back to the service's latest cached info. If that is
        /// also null, it triggers an automatic check tagged "forced-screen" instead of showing a
        /// dialog. Errors are swallowed, and `_updateDialogShowing` is cleared on every exit path.
        /// </summary>
        private async Task ShowForcedUpdateAsync(UpdateInfo? updateInfo)
        {
            try
            {
                if (updateInfo == null)
                {
                    updateInfo = _updateService.GetLatestUpdateInfo();
                }
                if (updateInfo != null)
                {
                    await ShowUpdateDialogAsync(updateInfo);
                    return;
                }
                await _updateService.CheckForUpdateAsync(manual: false, trigger: "forced-screen");
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                _updateDialogShowing = false;
            }
        }
        /// <summary>
        /// Returns true when a user action must be refused. It checks, in order, a required update,
        /// a version below the minimum, and a lost license. The first two also start their UI flow,
        /// while a lost license only blocks, because the gate is raised from the snapshot handler.
        /// </summary>
        private bool BlockIfNotOperational()
        {
            if (_updateService?.IsUpdateRequired == true)
            {
                EnterUpdateRequiredMode(_updateService.GetLatestUpdateInfo());
                return true;
            }
            if ((Microsoft.UI.Xaml.Application.Current as App)?.IsBelowMinimumVersion == true)
            {
                _ = HandleBelowMinimumVersionAsync(_updateService?.GetLatestUpdateInfo());
                return true;
            }
            if (_licenseService != null && IsLicenseLostState(_licenseService.Snapshot.State.Kind))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A side-effect-free check covering only the update conditions. Unlike
        /// `BlockIfNotOperational`, it ignores the license state.
        /// </summary>
        private bool IsOperationLocked
        {
            get
            {
                if (!(_updateService?.IsUpdateRequired == true))
                {
                    return (Microsoft.UI.Xaml.Application.Current as App)?.IsBelowMinimumVersion == true;
                }
                return true;
            }
        }

        /// <summary>
        /// Регулярная сверка лицензии, только пока пользователь РАБОТАЕТ (мониторинг/распознавание
        /// запущены).
        /// </summary>
        private void SetupLicenseRecheckTimer()
        {
            // Idempotent: a second call keeps the existing timer, so there is never more than one
            // recheck timer.
            if (_licenseRecheckTimer != null)
            {
                return;
            }
            // A `DispatcherQueue` timer raises `Tick` on the UI thread, so the profile check
            // inside runs there.
            _licenseRecheckTimer = DispatcherQueue.CreateTimer();
            _licenseRecheckTimer.Interval = Constants.License.ActiveRecheckInterval;
            _licenseRecheckTimer.IsRepeating = true;
            _licenseRecheckTimer.Tick += (_, _) =>
            {
                // Idle ticks do nothing, so the service is queried only while a profile is
                // running. The verification task is not awaited, and its outcome arrives through
                // `LicenseSnapshotChanged`.
                if (IsActiveProfileRunning())
                {
                    _ = _licenseService.VerifyAsync("active-recheck");
                }
            };
            _licenseRecheckTimer.Start();
        }
        private void RegisterHotKeysFromSettings()
        {
            // Clearing and reinitializing first drops any previously registered combinations, so
            // calling this again after a settings change does not leave stale hotkeys behind.
            HotKeyManager.Cleanup();
            HotKeyManager.Initialize(this);
            // Guarantees a settings object, so the two property reads below cannot hit null.
            _settingsService.Settings.HotKeySettings ??= new HotKeySettings();
            RegisterHotKeyFromSettings(_settingsService.Settings.HotKeySettings.StartStopCapture, "startStop", ToggleCaptureHotKey, "MainWindow_HotkeyStartStopName");
            RegisterHotKeyFromSettings(_settingsService.Settings.HotKeySettings.ReprintLastNumber, "reprint", ReprintLastNumberHotKey, "MainWindow_HotkeyReprintName");
        }
        private void RegisterHotKeyFromSettings(HotKeyInfo? hotKey, string logName, System.Action action, string nameKey)
        {
            // A null hotkey or a `KeyCode` of 0 means unassigned, and it is skipped without
            // logging.
            if (hotKey == null || hotKey.KeyCode == 0) return;
            // Combinations that interfere with the scanner are never registered. The skip is
            // logged with reason "scanner".
            if (HotKeyPolicy.InterferesWithScanner(hotKey))
            {
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("HOTKEY.SKIP", new DiagFields()
                        .Add("name", logName).Add("key", hotKey.ToString()).Add("reason", "scanner"));
                }
                return;
            }
            try
            {
                // The localized display name is passed along with the action. Only
                // `Win32Exception` is caught and logged with its native error code, so other
                // exceptions reach the caller.
                HotKeyManager.RegisterHotKey(hotKey.KeyCode, hotKey.GetModifiers(), action, GetString(nameKey));
            }
            catch (Win32Exception ex)
            {
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("HOTKEY.FAIL", new DiagFields()
                        .Add("name", logName).Add("key", hotKey.ToString()).Add("err", ex.NativeErrorCode));
                }
            }
        }
        /// <summary>
        /// Rebuilds the hotkey labels from current settings, including the notice about scanner
        /// replacements. Any exception is swallowed, so the labels keep their previous text on
        /// failure.
        /// </summary>
        private void UpdateHotKeyTexts()
        {
            try
            {
                _settingsService.Settings.HotKeySettings ??= new HotKeySettings();
                var startStopHotKey = _settingsService.Settings.HotKeySettings.StartStopCapture;
                var reprintHotKey = _settingsService.Settings.HotKeySettings.ReprintLastNumber;
                var startStopText = GetHotKeyDisplayText(startStopHotKey);
                var reprintText = GetHotKeyDisplayText(reprintHotKey);
                StartStopHotkeyText.Text = FormatString("MainWindow_HotkeyStartStopDisplay", startStopText);
                ReprintHotkeyText.Text = FormatString("MainWindow_HotkeyReprintDisplay", reprintText);
                // The summary and replacement elements are null-checked before use, unlike the two
                // labels above.
                if (HotkeysSummaryText != null)
                {
                    HotkeysSummaryText.Text = StartStopHotkeyText.Text + "   ·   " + ReprintHotkeyText.Text;
                }
                if (HotkeysReplacedText != null)
                {
                    HotkeysReplacedText.Text = FormatHotKeyReplacements();
                    // The replacement notice is visible only when `FormatHotKeyReplacements`
                    // produced text, which means at least one replacement was recorded.
                    HotkeysReplacedText.Visibility = HotkeysReplacedText.Text.Length > 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns an empty string for no replacements and a single-pair message for one. With two
        /// or more, only the first two entries are formatted.
        /// </summary>
        private string FormatHotKeyReplacements()
        {
            var replacements = _hotKeyReplacements;
            if (replacements is not { Count: > 0 })
            {
                return "";
            }
            if (replacements.Count == 1)
            {
                return FormatString("MainWindow_HotkeysScannerReplacedOne",
                    GetHotKeyDisplayText(replacements[0].From),
                    GetHotKeyDisplayText(replacements[0].To));
            }
            // Arguments go both "from" keys first, then both "to" keys, matching the format
            // string's placeholders.
            return FormatString("MainWindow_HotkeysScannerReplacedTwo",
                GetHotKeyDisplayText(replacements[0].From),
                GetHotKeyDisplayText(replacements[1].From),
                GetHotKeyDisplayText(replacements[0].To),
                GetHotKeyDisplayText(replacements[1].To));
        }
        /// <summary>
        /// Builds text such as "Ctrl+Shift+A" from localized modifier names, always in the order
        /// Ctrl, Alt, Shift. Unassigned keys show the "not assigned" string.
        /// </summary>
        private string GetHotKeyDisplayText(HotKeyInfo? info)
        {
            if (info == null || info.KeyCode == 0)
            {
                return GetString("MainWindow_HotkeyNotAssigned");
            }
            var parts = "";
            if (info.UseCtrl) parts += GetString("Hotkey_Ctrl") + "+";
            if (info.UseAlt) parts += GetString("Hotkey_Alt") + "+";
            if (info.UseShift) parts += GetString("Hotkey_Shift") + "+";
            string keyName = GetKeyName(info.KeyCode);
            return parts + keyName;
        }
        private string GetKeyName(uint keyCode)
        {
            // Function-key range: 0x70 - 0x6F = 1 gives "F1", and 0x7B gives "F12".
            if (keyCode >= 0x70 && keyCode <= 0x7B)
            {
                return $"F{keyCode - 0x6F}";
            }
            // Digit range: 0x35 - 0x30 gives "5".
            if (keyCode >= 0x30 && keyCode <= 0x39)
            {
                return $"{keyCode - 0x30}";
            }
            // Letter range: the code equals the uppercase letter's character code, so 0x41 casts
            // to "A".
            if (keyCode >= 0x41 && keyCode <= 0x5A)
            {
                return ((char)keyCode).ToString();
            }
            // Any other key falls back to `HotKeyInfo`'s own `ToString`, with no modifiers set.
            return new HotKeyInfo { KeyCode = keyCode }.ToString();
        }
        private void UpdateService_StatusChanged(object? sender, string message)
        {
            // Queues an empty action, so update status messages change nothing in this window.
            _ui.TryEnqueue(() =>
            {
                // Статус обновления больше не показывается в общей строке статуса.
            });
        }
        /// <summary>
        /// Errors are suppressed while the install dialog loop is active, because that loop shows
        /// the failure inside its own prompt through `lastError`.
        /// </summary>
        private void UpdateService_Error(object? sender, string? errorMessage)
        {
            _ui.TryEnqueue(() =>
            {
                if (_updateInstallFlowActive) return;
                ShowErrorMessage(GetString("MainWindow_ErrorUpdateGeneral"), errorMessage);
            });
        }
        private void UpdateService_UpdateAvailable(object? sender, UpdateInfo updateInfo)
        {
            // Goes through the window's `DispatcherQueue`, and `EnterUpdateRequiredMode` would
            // also marshal if needed.
            DispatcherQueue.TryEnqueue(() =>
            {
                EnterUpdateRequiredMode(updateInfo);
            });
        }
        /// <summary>
        /// Loops until an installer starts or an exception occurs. Each round shows the prompt with
        /// the previous error and then runs the install. `_updateInstallFlowActive` blocks re-entry
        /// and silences `UpdateService_Error` for the whole loop.
        /// </summary>
        private async Task ShowUpdateDialogAsync(UpdateInfo updateInfo)
        {
            if (_updateInstallFlowActive) return;
            _updateInstallFlowActive = true;
            try
            {
                string? lastError = null;
                int attempt = 0;
                while (true)
                {
                    // The attempt number goes only into the log, so a retry count can be seen in
                    // diagnostics.
                    attempt++;
                    LogDialog("update-prompt", "shown", $"{updateInfo.Version} attempt={attempt}");
                    await ShowUpdatePromptAsync(updateInfo, lastError);
                    LogDialog("update-prompt", "install-clicked", updateInfo.Version);
                    // On success the loop returns, and the finally block clears the active flag.
                    if (await RunUpdateInstallAsync())
                    {
                        LogDialog("update-install", "installer-started", updateInfo.Version);
                        return;
                    }
                    // Prefers the service's download error, otherwise a generic message. It is
                    // passed to the next prompt.
                    lastError = _updateService.LastDownloadError ?? GetString("MainWindow_ErrorUpdateGeneral");
                    if (DiagLog.Enabled)
                    {
                        DiagLog.Event("UI.DIALOG", new DiagFields()
                            .Add("dialog", "update-install").Add("action", "failed")
                            .Add("detail", updateInfo.Version).Add("err", DiagLog.Truncate(lastError, 300)));
                    }
                }
            }
            catch (Exception ex)
            {
                DiagLog.Error("UI.update-dialog", ex);
                ShowErrorMessage(GetString("MainWindow_ErrorUpdateGeneral"), ex.Message);
            }
            finally
            {
                _updateInstallFlowActive = false;
            }
        }
        /// <summary>
        /// Shows a non-closable progress dialog while the service downloads and starts the
        /// installer. Returns whether the installer started.
        /// </summary>
        private async Task<bool> RunUpdateInstallAsync()
        {
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                IsIndeterminate = false,
                Margin = new Thickness(0, 0, 0, 10)
            };
            var statusText = new TextBlock
            {
                Text = GetString("MainWindow_UpdatePreparingStatus"),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14
            };
            var progressDialog = new ContentDialog
            {
                Title = GetString("MainWindow_UpdateInstallingTitle"),
                Content = new StackPanel
                {
                    Spacing = 10,
                    Children = { progressBar, statusText }
                },
                XamlRoot = Content.XamlRoot,
                IsPrimaryButtonEnabled = false,
                IsSecondaryButtonEnabled = false
            };
            // Окно прогресса нельзя закрыть во время установки, пока не разрешено allowClose.
            bool allowClose = false;
            // Blocks every close attempt, including Escape, until the failure path sets
            // `allowClose`.
            progressDialog.Closing += (_, e) => { if (!allowClose) e.Cancel = true; };

            // Service progress events may come from background threads, so each update is queued
            // onto the UI thread before touching the controls.
            EventHandler<int> progressHandler = (_, progress) =>
                DispatcherQueue.TryEnqueue(() => progressBar.Value = progress);
            EventHandler<string> statusHandler = (_, status) =>
                DispatcherQueue.TryEnqueue(() => statusText.Text = status);

            // Subscribed only for this run and always removed in the finally block, so handlers
            // from earlier attempts never accumulate.
            _updateService.DownloadProgressChanged += progressHandler;
            _updateService.StatusChanged += statusHandler;
            Task<ContentDialogResult>? shown = null;
            bool started = false;
            try
            {
                // `ShowAsync` is not awaited here, so the download runs while the dialog is open.
                // If the dialog cannot be shown, the install still proceeds.
                try { shown = progressDialog.ShowAsync().AsTask(); }
                catch (Exception) { /* Диалог только для отображения. */ }
                started = await _updateService.DownloadAndInstallUpdateAsync();
                return started;
            }
            finally
            {
                _updateService.DownloadProgressChanged -= progressHandler;
                _updateService.StatusChanged -= statusHandler;
                // On success the dialog is left open while the installer takes over. On failure it
                // is allowed to close, hidden and awaited, so it is fully gone before the next
                // prompt opens, since WinUI allows only one open `ContentDialog` at a time.
                if (!started)
                {
                    allowClose = true;
                    try { progressDialog.Hide(); } catch (Exception) { }
                    if (shown != null)
                    {
                        try { await shown; } catch (Exception) { }
                    }
                }
            }
        }
        /// <summary>
        /// Queues the "update completed" message with the current full version. Errors from queuing
        /// or from the dialog are both swallowed.
        /// </summary>
        public void ShowUpdateSuccessNotification()
        {
            try
            {
                DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        LogDialog("update-completed", "shown", UpdateInfo.FullVersionString);
                        await DialogHelper.ShowMessageAsync(
                            GetString("MainWindow_UpdateCompletedTitle"),
                            FormatString("MainWindow_UpdateCompletedMessage", UpdateInfo.FullVersionString),
                            Content.XamlRoot, GetString("Common_OK"));
                    }
                    catch (Exception) { }
                });
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Disabling the link serves as the re-entry guard, and the finally block always turns it
        /// back on. Known exception types map to specific messages, and everything else gets a
        /// generic one.
        /// </summary>
        private async void CheckUpdateButton_Click(object _, RoutedEventArgs _2)
        {
            if (!CheckUpdateLink.IsEnabled)
            {
                return;
            }
            CheckUpdateLink.IsEnabled = false;
            try
            {
                if (_updateService == null)
                {
                    ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), GetString("MainWindow_UpdateErrorServiceNotInitialized"));
                    return;
                }
                var hasUpdate = await _updateService.CheckForUpdateAsync(manual: true, trigger: "user");
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("UI.DIALOG", new DiagFields()
                        .Add("dialog", "check-update").Add("action", "clicked")
                        .Add("available", hasUpdate)
                        .Add("err", DiagLog.Truncate(_updateService.LastCheckError, 300)));
                }
                // When no update is found, a recorded check error takes precedence. Only when
                // there is none does the user see the "latest version" message. An available
                // update is handled by the `UpdateAvailable` event, not here.
                if (!hasUpdate)
                {
                    var checkError = _updateService.LastCheckError;
                    if (checkError != null)
                    {
                        ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), checkError);
                    }
                    else
                    {
                        await ShowSuccessMessage(GetString("MainWindow_UpdateTitle"),
                            GetString("MainWindow_UpdateLatestVersion"));
                    }
                }
            }
            catch (SupabaseRpcException)
            {
                ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), GetString("MainWindow_UpdateErrorServerUnavailable"));
            }
            catch (HttpRequestException)
            {
                ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), GetString("MainWindow_UpdateErrorConnectionProblem"));
            }
            catch (Exception)
            {
                ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), GetString("MainWindow_UpdateErrorCheckFailed"));
            }
            finally
            {
                CheckUpdateLink.IsEnabled = true;
            }
        }
        private void CaptureService_StatusChanged(object? _, string status)
        {
            _ui.TryEnqueue(() =>
            {
                // Capture events are ignored while either of the profiles checked here is
                // selected, so they cannot overwrite that profile's status text.
                if (IsWildberriesProfile() || IsBridgeProfile())
                {
                    return;
                }
                StatusTextBlock.Text = status;
            });
        }
        private void CaptureService_CaptureStarted(object? _, EventArgs __)
        {
            _ui.TryEnqueue(() =>
            {
                if (IsWildberriesProfile() || IsBridgeProfile())
                {
                    return;
                }
                UpdateControlButtonState();
                // The current number is cleared on both start and stop, so a stale number never
                // survives a capture restart.
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");
                UpdateCaptureStatus();
                UpdateTrayStateForCurrentProfile();
            });
        }
        private void CaptureService_CaptureStopped(object? _, EventArgs __)
        {
            _ui.TryEnqueue(() =>
            {
                if (IsWildberriesProfile() || IsBridgeProfile())
                {
                    return;
                }
                UpdateControlButtonState();
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_StatusStopped");
                UpdateCaptureStatus();
                UpdateTrayStateForCurrentProfile();
            });
        }
        private void CaptureService_NumberDetected(object? _, string number)
        {
            _ui.TryEnqueue(() =>
            {
                if (IsWildberriesProfile() || IsBridgeProfile())
                {
                    return;
                }
                // A detected number counts as operator activity. It is stored as the current
                // number and shown as the value being seen.
                NoteOperatorActivity();
                _currentRecognizedNumber = number;
                StatusTextBlock.Text = FormatString("MainWindow_ControlStatus_Seeing", number);
            });
        }
        private void PrintService_PrintStatusChanged(object? _, string status)
        {
            _ui.TryEnqueue(() =>
            {
                // Only the "no printer selected" status reaches the status bar. All other print
                // statuses are dropped.
                if (status == Messages.Print.NoPrinterSelected)
                {
                    StatusTextBlock.Text = status;
                }
            });
        }
        private void PrintService_PrintCompleted(object? _, PrintHistoryItem item)
        {
            _ui.TryEnqueue(() =>
            {
                NoteOperatorActivity();
                // A failed print shows the error text in both the status bar and the tray, with a
                // null error replaced by an empty string.
                if (!item.Success)
                {
                    var text = Messages.Print.PrintError(item.Number, item.Error ?? "");
                    StatusTextBlock.Text = text;
                    (Microsoft.UI.Xaml.Application.Current as App)?.TrayService?.ShowPrintError(text);
                }
                else
                {
                    StatusTextBlock.Text = FormatString("MainWindow_ControlStatus_Printed", item.Number);

                    // After a successful print in any mode other than Legacy, TSPL support is
                    // refreshed without awaiting.
                    if (item.Success && _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) != Models.PrintMode.Legacy)
                    {
                        RefreshTsplSupportAsync(false);
                    }
                }
            });
        }
        /// <summary>
        /// Derives the taskbar's height from the gap between a display's outer bounds and its work
        /// area. Examples: outer 1080, work 1032, same top gives 48 (bottom bar). A work area
        /// starting at Y 40 gives 40 (top bar). A side bar gives 0. If reading the display fails, a
        /// fixed height chosen by OS build number is returned.
        /// </summary>
        private int GetTaskbarHeight(DisplayArea displayArea)
        {
            try
            {
                var outerBounds = displayArea.OuterBounds;
                var workArea = displayArea.WorkArea;

                // Если рабочая область меньше внешних границ, значит есть панель задач
                int taskbarHeight = 0;
                if (outerBounds.Height > workArea.Height && workArea.Y == outerBounds.Y)
                {
                    // Панель задач внизу
                    taskbarHeight = outerBounds.Height - workArea.Height;
                }
                else if (outerBounds.Height > workArea.Height && workArea.Y > outerBounds.Y)
                {
                    // Панель задач вверху
                    taskbarHeight = workArea.Y - outerBounds.Y;
                }
                else if (outerBounds.Width > workArea.Width)
                {
                    // Панель слева или справа
                    taskbarHeight = 0; // В этом случае panel не занимает высоту
                }

                return Math.Max(taskbarHeight, 0);
            }
            catch (Exception)
            {
                // При ошибке возвращаем стандартную высоту
            }

            // Стандартная высота панели задач в Windows 11: 48px
            // В Windows 10: 40px
            return Environment.OSVersion.Version.Build >= 22000 ? 48 : 40; // Windows 11 : Windows 10
        }
        /// <summary>
        /// Kept as an alias, so every status refresh goes through `UpdateAllStatuses`.
        /// </summary>
        private void UpdateStatusIcons()
        {
            UpdateAllStatuses();
        }
        /// <summary>
        /// Refreshes every status indicator in turn: capture area, printer, print speed mode, label
        /// size and capture state.
        /// </summary>
        private void UpdateAllStatuses()
        {
            UpdateCaptureAreaStatus();
            UpdatePrinterStatus();
            UpdatePrintSpeedModeStatus();
            UpdateLabelSizeStatus();
            UpdateCaptureStatus();
        }
    }
}
