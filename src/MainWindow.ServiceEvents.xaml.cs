/*
 * Sets up the main window's background behaviour: global hotkeys, subscriptions to the capture,
 * print, license, update and marketplace-monitor services, the license gate, the update and
 * minimum-version dialogs, and the feedback sender. Service events may be raised on any thread, so
 * the handlers move their work onto the UI dispatcher (`_ui` or `DispatcherQueue`) before they
 * touch controls. A license snapshot is logged without repeats, stops every monitor on a hard
 * loss, refreshes the UI and then runs the license gate. An update offer goes through
 * `EnterUpdateRequiredMode` into a prompt-and-install loop, and `_updateInstallFlowActive` keeps
 * that loop from running twice at once. Hotkeys are registered again from settings after a full
 * cleanup, and any combination that would clash with scanner input is skipped.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using System;
using System.Buffers.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using pridevio;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Licensing;
using Microsoft.UI.Xaml.Hosting;
using Windows.UI;
using System.Runtime.CompilerServices;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    #region Initialization

    private void InitializeHotKeys()
    {
        // The Closed handler is attached before `Initialize` runs, so `Cleanup` still runs at
        // close even when initialization below throws halfway.
        Closed += (s, e) =>
        {
            HotKeyManager.Cleanup();
        };

        try
        {
            // `RegisterHotKeysFromSettings` calls `Cleanup` and `Initialize` again itself, so
            // registration always starts from a freshly initialized manager. Any exception from
            // here, including one that `RegisterHotKeyFromSettings` lets through, is swallowed.
            HotKeyManager.Initialize(this);
            RegisterHotKeysFromSettings();
        }
        catch (Exception)
        {
            // If initialization fails, the hotkeys stay unavailable.
        }

        // A hotkey left owned by a since-installed scanner was replaced at load —
        // say so on the main screen.
        _hotKeyReplacements = SettingsService.TakeHotKeyReplacements();
        // The replacements are kept in `_hotKeyReplacements` so that `FormatHotKeyReplacements`
        // can show them on screen later. The log gets three comma-joined columns built from the
        // same list in the same order, so the nth name pairs with the nth from and to values.
        if (_hotKeyReplacements is not null && DiagLog.Enabled)
        {
            DiagLog.Event("HOTKEY.MIGRATE", new DiagFields()
                .Add("name", string.Join(',', _hotKeyReplacements.Select(r => r.Name)))
                .Add("from", string.Join(',', _hotKeyReplacements.Select(r => r.From.ToString())))
                .Add("to", string.Join(',', _hotKeyReplacements.Select(r => r.To.ToString()))));
        }
    }

    /// <summary>
    /// Capture events are wired only when capture is supported, and each marketplace monitor only
    /// when it exists. All of these are plain `+=` subscriptions with no guard, so this must run
    /// once, or every handler would fire twice.
    /// </summary>
    private void SubscribeToEvents()
    {
        if (IsCaptureSupported)
        {
            _captureService.StatusChanged += CaptureService_StatusChanged;
            _captureService.CaptureStarted += CaptureService_CaptureStarted;
            _captureService.CaptureStopped += CaptureService_CaptureStopped;
            _captureService.NumberDetected += CaptureService_NumberDetected;
            _captureService.ErrorChanged += CaptureService_ErrorChanged;
        }

        _printService.PrintStatusChanged += PrintService_PrintStatusChanged;
        _printService.PrintCompleted += PrintService_PrintCompleted;

        _licenseService.LicenseSnapshotChanged += LicenseService_LicenseSnapshotChanged;
        // The license recheck timer is set up right after the snapshot subscription. Any
        // `VerifyAsync` it triggers then reports through `LicenseService_LicenseSnapshotChanged`.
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
            // Only the second monitor raises `MarketplaceOff`; the first has no such event wired
            // here.
            _ozonMonitorService.MarketplaceOff += OzonMonitorService_MarketplaceOff;
        }
    }

    /// <summary>
    /// When `_ui` is null, or the call already runs on the UI thread, the snapshot is handled
    /// inline. Otherwise it is queued, and the `TryEnqueue` result is not checked.
    /// </summary>
    private void LicenseService_LicenseSnapshotChanged(object? sender, LicenseSnapshot snapshot)
    {
        if (_ui is not null && !_ui.HasThreadAccess)
        {
            _ui.TryEnqueue(() => HandleLicenseSnapshotChanged(snapshot));
            return;
        }

        HandleLicenseSnapshotChanged(snapshot);
    }

    private void HandleLicenseSnapshotChanged(LicenseSnapshot snapshot)
    {
        // A line is logged only when the snapshot is a different object from the last one logged,
        // and either its text changed or at least 50 ms have passed since the last log. For
        // example, the same text 30 ms later is skipped, but after 80 ms it is logged again. The
        // same snapshot object is never logged twice in a row.
        if (DiagLog.Enabled)
        {
            string line = new DiagFields()
                .Add(ErrorSourceEvent, "state")
                .Add("kind", snapshot.State.Kind.ToString())
                .Add("licensed", snapshot.State.IsLicensed)
                .Add("hard_loss", snapshot.State.IsHardLoss)
                .Add("reason", snapshot.Reason)
                .Add("check", snapshot.Check)
                .ToString();

            // `TickCount64` counts milliseconds, is 64-bit and does not wrap in practice, so the
            // subtraction below stays positive.
            long now = Environment.TickCount64;
            if (!ReferenceEquals(snapshot, _lastLoggedLicenseSnapshot)
                && (!string.Equals(line, _lastLoggedLicenseLine, StringComparison.Ordinal)
                    || now - _lastLoggedLicenseTicks >= 50))
            {
                DiagLog.Event("LICENSE", line);
                _lastLoggedLicenseSnapshot = snapshot;
                _lastLoggedLicenseLine = line;
                _lastLoggedLicenseTicks = now;
            }
        }

        // Monitors stop before the UI reflects the snapshot, so no new number is processed while
        // the loss is being shown. What was running is noted first, for the resume after renewal.
        if (IsLicenseLostState(snapshot.State.Kind))
        {
            NoteWorkBeforeLicenseLoss(snapshot.State.Kind);
            StopAllMonitorsForLicenseLoss(snapshot.State.Kind);
        }

        // Each UI step has its own try, so if `ApplyLicenseSnapshot` fails, the loss dialog and
        // the status line still run.
        try
        {
            ApplyLicenseSnapshot(snapshot);
        }
        catch (Exception)
        {
        }

        try
        {
            HandleLossDialogSnapshot(snapshot);
        }
        catch (Exception)
        {
        }

        // The severity is inferred from the message text itself, not from the state kind.
        ShowLicenseStatus(snapshot.State.Message, InferLicenseSeverity(snapshot.State.Message));

        // A license loss also runs the blocking license gate.
        if (IsLicenseLostState(snapshot.State.Kind))
            _ = EnforceLicenseGateAsync();
    }

    // Lets the default button captions of a dialog wrap instead of being clipped.
    private static void WrapDialogButtonLabels(ContentDialog dialog)
    {
        // Any failure leaves the dialog with its default, unwrapped captions.
        try
        {
            // Each named button is looked up in the dialog's visual tree. A button that is
            // missing, or whose content is not a non-empty string, is left as it is.
            foreach (string name in new[] { "PrimaryButton", "SecondaryButton", "CloseButton" })
            {
                Button? button = FindDescendant<Button>(dialog, name);
                if (button is null)
                    continue;

                if (button.Content is not string caption || caption.Length is 0)
                    continue;

                // The plain-string caption becomes a wrapping `TextBlock`. Because the content is
                // then no longer a string, the type check above skips this button on a second
                // call.
                button.Content = new TextBlock
                {
                    Text = caption,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };

                // The accessible name is set to the caption explicitly, because the button's
                // content is now an element and not plain text.
                AutomationProperties.SetName(button, caption);
                // Stretching lets the button grow in height when the wrapped caption takes two or
                // more lines.
                button.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The URL is passed through `SiteLinks.ForBrowser` first. Any launch failure is swallowed, so
    /// a click that opens nothing shows no error.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = SiteLinks.ForBrowser(url), UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Modal store page for a client below the supported minimum version.</summary>
    /// <remarks>Also stops the work so no number written now reaches the label printer.</remarks>
    public async Task HandleBelowMinimumVersionAsync(UpdateInfo? info)
    {
        // Work is stopped before any UI is built, so no number reaches the printer even if the
        // dialog fails or is closed.
        StopAllActiveProfiles();

        var panel = new StackPanel { Spacing = Constants.UI.ElementSpacingNormal, MaxWidth = 420.0 };
        panel.Children.Add(new TextBlock
        {
            Text = GetString("MainWindow_MinimumVersionTitle"),
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.InvariantCulture, GetString("MainWindow_MinimumVersionMessage"),
                UpdateInfo.FullVersionString),
            TextWrapping = TextWrapping.Wrap,
        });
        var openBtn = new Button { Content = GetString("MainWindow_OpenStore"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var closeBtn = new Button { Content = GetString("MainWindow_Close") };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = Constants.UI.ElementSpacingNormal * 2.0,
            Children = { openBtn, closeBtn },
        });
        // Spacer absorbs the remainder height on resize.
        panel.Children.Add(new Border { Height = Constants.UI.ElementSpacingNormal });

        // The dialog sets no button text, so it has none of its own buttons. `closeBtn` calling
        // `Hide` is the only way shown here to end the await below.
        var dlg = new ContentDialog
        {
            Content = panel,
            IsSecondaryButtonEnabled = false,
            CloseButtonText = null,
            XamlRoot = Content?.XamlRoot,
        };

        // The download page from the settings is opened.
        openBtn.Click += (_, _) => OpenExternalUrl(_settingsService.Settings.ResolvedDownloadUrl);
        // Closing only hides the dialog; the work stays stopped.
        closeBtn.Click += (_, _) => dlg.Hide();

        _ = await dlg.ShowAsync().AsTask();
    }

    /// <summary>
    /// A hard loss is decided by `LicenseState.IsHardLossKind`. This method and the snapshot
    /// handler both use it, so they always agree.
    /// </summary>
    static bool IsLicenseLostState(LicenseStateKind kind) => LicenseState.IsHardLossKind(kind);

    /// <summary>
    /// This may be called from any thread. The work runs inline when there is no dispatcher or when
    /// already on the UI thread, and is queued otherwise.
    /// </summary>
    void StopAllMonitorsForLicenseLoss(LicenseStateKind kind)
    {
        // A license loss stops every monitor; the Start button and the tray menu follow the
        // cleared licence flag.
        void StopAll()
        {
            if (DiagLog.Enabled)
                DiagLog.Event("LICENSE.monitor_stop", new DiagFields().Add("kind", kind.ToString()));
            RunWithTrigger("license-loss", StopAllActiveProfiles);
            _isLicensed = false;
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        }

        if (_ui is null || _ui.HasThreadAccess)
        {
            StopAll();
            return;
        }

        _ui.TryEnqueue(StopAll);
    }

    /// <summary>
    /// Each source is stopped only if it is running, so idle services are left alone. Button and
    /// tray state are refreshed once at the end, not after each stop.
    /// </summary>
    void StopAllActiveProfiles()
    {
        if (IsCaptureSupported && _captureService.IsCapturing)
        {
            _captureService.StopCapture();
            LogMonitorAction("stop", ErrorSourceCapture, "stopped");
        }
        if (_wbMonitorService?.IsMonitoring ?? false)
            StopWbMonitoring();
        if (_ozonMonitorService?.IsMonitoring ?? false)
            StopOzonMonitoring();

        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    /// <summary>
    /// The same thread handling as the license handler: run inline on the UI thread, queue
    /// otherwise.
    /// </summary>
    public void EnterUpdateRequiredMode(UpdateInfo? updateInfo)
    {
        if (_ui is not null && !_ui.HasThreadAccess)
        {
            _ui.TryEnqueue(() => EnterUpdateRequiredModeCore(updateInfo));
            return;
        }

        EnterUpdateRequiredModeCore(updateInfo);
    }

    /// <summary>
    /// The cached latest update info is used when none is passed. If there is still none, a fresh
    /// check runs with the reason "forced-screen" and no dialog is shown from here. All exceptions
    /// are swallowed, and `_updateDialogShowing` is cleared on every exit path.
    /// </summary>
    private async Task ShowForcedUpdateAsync(UpdateInfo? updateInfo)
    {
        try
        {
            if (updateInfo is null)
                updateInfo = _updateService.GetLatestUpdateInfo();

            if (updateInfo is not null)
            {
                await ShowUpdateDialogAsync(updateInfo);
                return;
            }

            await _updateService.CheckForUpdateAsync(false, "forced-screen");
        }
        catch (Exception)
        {
        }
        finally
        {
            _updateDialogShowing = false;
        }
    }

    /// <summary>True when the app cannot operate: an update is required, the version is below
    /// the supported minimum, or the license is lost.</summary>
    private bool BlockIfNotOperational()
    {
        // Update-required and the minimum-version gate are the two hard blocks.
        // A license loss blocks as well, but its dialogs are shown elsewhere.
        if (_updateService?.IsUpdateRequired ?? false)
        {
            // Update-required is checked first. When both hard blocks apply, only update-required
            // mode is entered and the minimum-version dialog is not shown.
            EnterUpdateRequiredMode(_updateService.GetLatestUpdateInfo());
            return true;
        }
        // A missing `App` instance counts as not below the minimum.
        if ((Microsoft.UI.Xaml.Application.Current as App)?.IsBelowMinimumVersion ?? false)
        {
            // The dialog is started without awaiting it, so the caller gets true at once while the
            // dialog is still open.
            _ = HandleBelowMinimumVersionAsync(_updateService?.GetLatestUpdateInfo());
            return true;
        }

        // A hard license loss returns true without showing anything, because the snapshot handler
        // already handles those dialogs. If there is no license service, the result is false.
        return _licenseService != null && IsLicenseLostState(_licenseService.Snapshot.State.Kind);
    }

    /// <summary>
    /// The same two hard blocks as `BlockIfNotOperational`, but with no dialogs and no license
    /// check, so it can be read freely as a property.
    /// </summary>
    private bool IsOperationLocked =>
        (_updateService?.IsUpdateRequired ?? false) ||
        ((Microsoft.UI.Xaml.Application.Current as App)?.IsBelowMinimumVersion ?? false);

    /// <summary>
    /// The timer is created only once; later calls return at the guard. It ticks on this window's
    /// dispatcher, so the tick handler runs on the UI thread.
    /// </summary>
    private void SetupLicenseRecheckTimer()
    {
        if (_licenseRecheckTimer is not null)
            return;

        _licenseRecheckTimer = DispatcherQueue.CreateTimer();
        _licenseRecheckTimer.Interval = Constants.License.ActiveRecheckInterval;
        _licenseRecheckTimer.IsRepeating = true;
        _licenseRecheckTimer.Tick += (_, _) =>
        {
            // Idle ticks do nothing, so the active recheck runs only while a profile is running.
            // `VerifyAsync` is not awaited, and its result arrives through the snapshot event.
            if (IsActiveProfileRunning())
                _licenseService.VerifyAsync("active-recheck");
        };
        _licenseRecheckTimer.Start();
    }

    /// <summary>Registers the customizable global hotkeys from the current settings.</summary>
    /// <example>Registered on startup so the chosen shortcuts (Ctrl/Alt/Shift + choice) work at any time.</example>
    private void RegisterHotKeysFromSettings()
    {
        // Unregister all previously registered hotkeys and reset the coordinator
        // before registering new ones. This ensures clean state when settings change,
        // preventing conflicts between old and new hotkey registrations.
        HotKeyManager.Cleanup();
        // The manager is initialized again right after the cleanup. Registering new keys before
        // that cleanup could leave old and new bindings both active.
        HotKeyManager.Initialize(this);

        // `??=` stores a default `HotKeySettings` on the live settings object, so later reads in
        // `UpdateHotKeyTexts` see the same instance.
        var settings = _settingsService.Settings;
        settings.HotKeySettings ??= new HotKeySettings();

        // A hotkey that interferes with the scanner is skipped.
        RegisterHotKeyFromSettings(settings.HotKeySettings.StartStopCapture,
            "startStop", ToggleCaptureHotKey, "MainWindow_HotkeyStartStopName");
        // The two bindings are registered independently, so if one fails or is skipped, the other
        // is still registered.
        RegisterHotKeyFromSettings(settings.HotKeySettings.ReprintLastNumber,
            "reprint", ReprintLastNumberHotKey, "MainWindow_HotkeyReprintName");
    }

    /// <summary>
    /// A null hotkey or a key code of 0 means the hotkey is not assigned, so nothing is registered.
    /// Only a `Win32Exception` is caught here; any other exception reaches the caller.
    /// </summary>
    private void RegisterHotKeyFromSettings(HotKeyInfo? hotKey, string logName, Action action, string nameKey)
    {
        if (hotKey is null || hotKey.KeyCode == 0)
            return;

        if (HotKeyPolicy.InterferesWithScanner(hotKey))
        {
            // The keys the scanner sends stay free for the scanner.
            if (DiagLog.Enabled)
            {
                DiagLog.Event("HOTKEY.SKIP", new DiagFields()
                    .Add("name", logName)
                    .Add("key", hotKey.ToString())
                    .Add("reason", "scanner"));
            }
            return;
        }

        try
        {
            // The localized name is passed along with the action and is resolved at registration
            // time, so a language change needs another registration to update it.
            HotKeyManager.RegisterHotKey(hotKey.KeyCode, hotKey.GetModifiers(), action, GetString(nameKey));
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A global hotkey usually fails because another program already owns that exact combination.
            if (DiagLog.Enabled)
            {
                DiagLog.Event("HOTKEY.FAIL", new DiagFields()
                    .Add("name", logName)
                    .Add("key", hotKey.ToString())
                    .Add("err", ex.NativeErrorCode));
            }
        }
    }

    /// <summary>Refreshes the hotkey texts. Called when settings are updated.</summary>
    private void UpdateHotKeyTexts()
    {
        // Any failure leaves the previous texts on screen.
        try
        {
            var settings = _settingsService.Settings;
            settings.HotKeySettings ??= new HotKeySettings();

            // This reads through `_settingsService` again, which is the same object as `settings`
            // above and so already has non-null `HotKeySettings`.
            var startStopHotKey = _settingsService.Settings.HotKeySettings.StartStopCapture;
            var reprintHotKey = _settingsService.Settings.HotKeySettings.ReprintLastNumber;

            // An unassigned binding shows the localized "not assigned" text, not an empty string.
            var startStopText = GetHotKeyDisplayText(startStopHotKey);
            var reprintText = GetHotKeyDisplayText(reprintHotKey);

            // Mirror the two bindings into the compact summary line.
            StartStopHotkeyText.Text = FormatString("MainWindow_HotkeyStartStopDisplay", startStopText);
            ReprintHotkeyText.Text = FormatString("MainWindow_HotkeyReprintDisplay", reprintText);
            // The summary line is null-checked, so the two detail texts still update without it.
            if (HotkeysSummaryText != null)
                HotkeysSummaryText.Text = StartStopHotkeyText.Text + "   ·   " + ReprintHotkeyText.Text;
            UpdateHotkeyFields(startStopHotKey, reprintHotKey);

            // Note about the hotkeys replaced at load, hidden when there is none.
            if (HotkeysReplacedText != null)
            {
                // An empty string from the formatter collapses the note, so the line takes no
                // space when no hotkey was replaced.
                HotkeysReplacedText.Text = FormatHotKeyReplacements();
                HotkeysReplacedText.Visibility = HotkeysReplacedText.Text.Length > 0
                                                 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (Exception)
        {
        }
    }

    // Text about the hotkeys replaced at load; "" when none were replaced.
    private string FormatHotKeyReplacements()
    {
        // A local copy is read, and null or an empty list both mean there is nothing to report.
        var replacements = _hotKeyReplacements;
        if (replacements is null || replacements.Count == 0)
            return string.Empty;

        // A count of 1 uses the single-entry template. Any larger count uses only the first two
        // entries, passed as both "from" keys and then both "to" keys. For example, [F2→F5, F3→F6]
        // gives the arguments F2, F3, F5, F6.
        return replacements.Count == 1
            ? FormatString("MainWindow_HotkeysScannerReplacedOne",
                GetHotKeyDisplayText(replacements[0].From),
                GetHotKeyDisplayText(replacements[0].To))
            : FormatString("MainWindow_HotkeysScannerReplacedTwo",
                GetHotKeyDisplayText(replacements[0].From),
                GetHotKeyDisplayText(replacements[1].From),
                GetHotKeyDisplayText(replacements[0].To),
                GetHotKeyDisplayText(replacements[1].To));
    }

    /// <summary>Gets display text for a hotkey. Returns <c>"Not assigned"</c> if hotKeyInfo is null or KeyCode is zero.</summary>
    /// <param name="info">Optional hotkey info; can be null for unassigned hotkeys.</param>
    /// <returns>Formatted display text like "Ctrl+Alt+Shift+F2" or "Not assigned".</returns>
    private string GetHotKeyDisplayText(HotKeyInfo? info)
    {
        // Key code 0 is the unassigned marker, the same as in `RegisterHotKeyFromSettings`.
        if (info == null || info.KeyCode == 0)
            return GetString("MainWindow_HotkeyNotAssigned");

        // Modifiers always appear in the fixed order Ctrl, Alt, Shift, each followed by "+". For
        // example, `UseCtrl` and `UseShift` with key code 0x71 give "Ctrl+Shift+F2", with the
        // localized modifier names.
        var text = "";
        if (info.UseCtrl)
            text += GetString("Hotkey_Ctrl") + "+";
        if (info.UseAlt)
            text += GetString("Hotkey_Alt") + "+";
        if (info.UseShift)
            text += GetString("Hotkey_Shift") + "+";

        var keyText = GetKeyName(info.KeyCode);
        return text + keyText;
    }
    /// <summary>
    /// Virtual-key codes for letters and digits match their ASCII characters, so those codes are
    /// cast straight to a char: 0x41 gives "A" and 0x35 gives "5".
    /// </summary>
    private string GetKeyName(uint keyCode)
    {
        // Letters
        if (keyCode >= 0x41 && keyCode <= 0x5A)
            return ((char)keyCode).ToString();

        // Numbers
        if (keyCode >= 0x30 && keyCode <= 0x39)
            return ((char)keyCode).ToString();

        // Function keys (0x70..0x7B = F1..F12)
        if (keyCode >= 0x70 && keyCode <= 0x7B)
            return $"F{keyCode - 0x70 + 1}";

        // Any other key falls back to `HotKeyInfo.ToString` with only the key code set, so no
        // modifier text is added twice.
        return new HotKeyInfo { KeyCode = keyCode }.ToString();
    }
    #endregion

    #region Event Handlers

    private void UpdateService_StatusChanged(object? sender, string message)
    {
        _ui.TryEnqueue(() =>
        {
            // Updater stays silent. The app only says something when there is a concrete user-facing result:
            // update available, update error, or successful completion.
        });
    }

    /// <summary>
    /// `_updateInstallFlowActive` is read when the queued work runs, not when the error is raised.
    /// </summary>
    private void UpdateService_Error(object? sender, string errorMessage)
    {
        _ui.TryEnqueue(() =>
        {
            // Во время скачивания и установки ошибка не показывается второй модалью:
            // её выводит update-диалог.
            if (_updateInstallFlowActive)
                return;

            // Any other time, the updater's message is shown under the general update-error title.
            ShowErrorMessage(GetString("MainWindow_ErrorUpdateGeneral"), errorMessage);
        });
    }

    /// <summary>
    /// Every update-available event goes to update-required mode and never to an optional offer.
    /// The queueing here only delays the call, because `EnterUpdateRequiredMode` handles threads
    /// itself.
    /// </summary>
    private void UpdateService_UpdateAvailable(object? sender, UpdateInfo updateInfo)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            EnterUpdateRequiredMode(updateInfo);
        });
    }

    private async Task ShowUpdateDialogAsync(UpdateInfo updateInfo)
    {
        // Не подкладывается второй диалог «доступно обновление» пока первый открыт или установка идёт.
        if (_updateInstallFlowActive)
            return;

        // The flag is set before the first await, so a second call that arrives while this one is
        // awaiting returns at the guard above.
        _updateInstallFlowActive = true;
        try
        {
            // After a failed install the offer is shown again, together with the error.
            string? lastError = null;
            // The loop has no other exit: the prompt returns only after the install click, so it
            // ends only when the installer starts or an exception is thrown.
            for (int attempt = 1; ; attempt++)
            {
                LogDialog("update-prompt", "shown", $"{updateInfo.Version} attempt={attempt}");
                await ShowUpdatePromptAsync(updateInfo, lastError);

                LogDialog("update-prompt", "install-clicked", updateInfo.Version);
                if (await RunUpdateInstallAsync())
                {
                    LogDialog("update-install", "installer-started", updateInfo.Version);
                    return;
                }

                // Installer did not start: say it plainly on the next offer.
                lastError = _updateService.LastDownloadError
                                ?? GetString("MainWindow_ErrorUpdateGeneral");
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("UI.DIALOG", new DiagFields()
                        .Add("dialog", "update-install").Add("action", "failed")
                        .Add("detail", updateInfo.Version)
                        .Add("err", DiagLog.Truncate(lastError, 300)));
                }
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop with a single error message, and the finally block then
            // releases the flow flag.
            DiagLog.Error("UI.update-dialog", ex);
            ShowErrorMessage(GetString("MainWindow_ErrorUpdateGeneral"), ex.Message);
        }
        finally
        {
            _updateInstallFlowActive = false;
        }
    }

    /// <summary>Shows the update offer; returns only once the user has chosen to install.</summary>
    private async Task ShowUpdatePromptAsync(UpdateInfo updateInfo, string? lastError)
    {
        // `displayedVersion` is the offered version, and `FullVersionString` is the running
        // version, for the message templates.
        var displayedVersion = updateInfo.Version;

        // One note per line of the release notes.
        var noteLines = (updateInfo.ReleaseNotes ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string message;
        // The normal template gets the displayed version and the full version in that order. The
        // after-error template puts the error text first, so the two resource strings differ in
        // their placeholder positions.
        if (lastError is null)
        {
            message = string.Format(
                CultureInfo.InvariantCulture,
                GetString("MainWindow_UpdateAvailableMessage"),
                displayedVersion,
                UpdateInfo.FullVersionString);
        }
        else
        {
            // Second pass after a failed install: the error is shown in the offer itself.
            message = string.Format(
                CultureInfo.InvariantCulture,
                GetString("MainWindow_UpdateAvailableMessageAfterError"),
                lastError,
                displayedVersion,
                UpdateInfo.FullVersionString);
        }

        var panel = new StackPanel { Spacing = Constants.UI.ElementSpacingCompact, MaxWidth = 460.0 };
        panel.Children.Add(new TextBlock
        {
            Text = GetString("MainWindow_UpdateAvailableTitle"),
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        // Each note becomes its own wrapping caption line with a leading bullet. When there are no
        // notes, no notes panel is added.
        if (noteLines.Length > 0)
        {
            var notes = new StackPanel { Spacing = Constants.UI.ElementSpacingTight };
            foreach (var note in noteLines)
            {
                notes.Children.Add(new TextBlock
                {
                    Text = "• " + note,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                });
            }

            panel.Children.Add(notes);
        }
        var installBtn = new Button { Content = GetString("MainWindow_UpdateNow"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var siteBtn = new Button { Content = GetString("MainWindow_UpdateOnWebsite") };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = Constants.UI.ElementSpacingNormal * 2.0,
            Children = { installBtn, siteBtn },
        });
        // Spacer absorbs the remainder height on resize.
        panel.Children.Add(new Border { Height = Constants.UI.ElementSpacingNormal });

        // No button text is set, so only the two buttons built in the panel can act. Only
        // `installBtn` ends the await below.
        var dialog = new ContentDialog
        {
            Content = panel,
            IsSecondaryButtonEnabled = false,
            CloseButtonText = null,
            // Pin above the XAML window (HandleBelowMinimumVersionAsync does the same).
            XamlRoot = Content?.XamlRoot
        };

        // Hiding the dialog is the install choice: the method returns and the caller starts the
        // install.
        installBtn.Click += (_, _) => dialog.Hide();
        // The website button opens the download page and leaves the dialog open, so the user still
        // has to choose install to go on.
        siteBtn.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = SiteLinks.ForBrowser(_settingsService.Settings.ResolvedDownloadUrl),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DiagLog.Error("UI.update-site", ex);
            }
        };

        WrapDialogButtonLabels(dialog);

        _ = await dialog.ShowAsync().AsTask();
    }

    /// <summary>Downloads and runs the installer behind a modal progress dialog. Returns true if it launched.</summary>
    private async Task<bool> RunUpdateInstallAsync()
    {
        // The range is 0 to 100 because progress arrives as integer percentages from
        // `DownloadProgressChanged`.
        var progressBar = new ProgressBar
        {
            Minimum = 0.0,
            Maximum = 100.0,
            Value = 0.0,
            IsIndeterminate = false,
            Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
        };
        var statusText = new TextBlock
        {
            Text = GetString("MainWindow_UpdatePreparingStatus"),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 14.0
        };

        var progressDialog = new ContentDialog
        {
            Title = GetString("MainWindow_UpdateInstallingTitle"),
            Content = new StackPanel { Spacing = 10.0, Children = { progressBar, statusText } },
            // Pin above the XAML window (see ShowUpdatePromptAsync).
            XamlRoot = Content.XamlRoot,
            IsPrimaryButtonEnabled = false,
            IsSecondaryButtonEnabled = false
        };

        // Closing is cancelled until `allowClose` is set, so the user cannot dismiss the dialog
        // during a download. Only the failure path below sets it.
        var allowClose = false;
        progressDialog.Closing += (_, args) =>
        {
            if (!allowClose)
                args.Cancel = true;
        };

        // The handlers are kept in locals so that the finally block can remove exactly these
        // delegates. Updates are queued because they may come from a worker thread.
        EventHandler<int> progressHandler = (_, progress) =>
            DispatcherQueue.TryEnqueue(() => progressBar.Value = progress);
        EventHandler<string> statusHandler = (_, status) =>
            DispatcherQueue.TryEnqueue(() => statusText.Text = status);

        _updateService.DownloadProgressChanged += progressHandler;
        _updateService.StatusChanged += statusHandler;

        // `shown` stays null if `ShowAsync` throws, and the failure path then skips the await on
        // it.
        Task<ContentDialogResult>? shown = null;
        bool started = false;
        try
        {
            try
            {
                // `ShowAsync` is not awaited here, so the dialog stays open while the download
                // runs below.
                shown = progressDialog.ShowAsync().AsTask();
            }
            catch (Exception)
            {
                // If the progress dialog cannot be shown, the install can still proceed without it.
            }

            // If this throws, `started` stays false, the failure cleanup still runs, and the
            // exception reaches the catch in `ShowUpdateDialogAsync`.
            started = await _updateService.DownloadAndInstallUpdateAsync();
            return started; // Installer started: the progress dialog is left open.
        }
        finally
        {
            _updateService.DownloadProgressChanged -= progressHandler;
            _updateService.StatusChanged -= statusHandler;

            // On success the dialog is left open and cannot be closed, because `allowClose` stays
            // false.
            if (!started)
            {
                // Download/checksum/launch failed: dismiss the progress dialog and let the caller offer a retry.
                allowClose = true;
                try
                {
                    progressDialog.Hide();
                }
                catch (Exception)
                {
                    // Dialog may already be closed — harmless.
                }

                if (shown is not null)
                {
                    try
                    {
                        // Awaiting the closed dialog makes sure it is fully gone before the caller
                        // shows the next prompt, since WinUI allows only one `ContentDialog` open
                        // at a time.
                        await shown;
                    }
                    catch (Exception)
                    {
                        // A failure of the closed dialog is harmless here.
                    }
                }
            }
        }
    }

    /// <summary>Shows a "Program updated to version X" dialog after an update completes.</summary>
    public void ShowUpdateSuccessNotification()
    {
        // Only a failure to enqueue is caught here; failures inside the dialog are caught in the
        // lambda.
        try
        {
            // Queuing onto the dispatcher lets callers on any thread use this method.
            DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    LogDialog("update-completed", "shown", UpdateInfo.FullVersionString);
                    await pridevio.Helpers.DialogHelper.ShowMessageAsync(
                        GetString("MainWindow_UpdateCompletedTitle"),
                        FormatString("MainWindow_UpdateCompletedMessage", UpdateInfo.FullVersionString),
                        Content.XamlRoot,
                        GetString("Common_OK"));
                }
                catch (Exception)
                {
                    // The notification is cosmetic — a failed dialog must never surface
                    // as a crash of the completed-update path.
                }
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Checks for an application update on user request.</summary>
    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeated clicks are ignored while a check is running.
        if (!CheckUpdateLink.IsEnabled)
            return;

        // The disabled link is the re-entry guard, and the finally block always enables it again.
        CheckUpdateLink.IsEnabled = false;

        try
        {
            if (_updateService == null)
            {
                ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"),
                    GetString("MainWindow_UpdateErrorServiceNotInitialized"));
                return;
            }

            // When an update is available, nothing is shown from this method.
            var isUpdateAvailable = await _updateService.CheckForUpdateAsync(true, "user");

            if (DiagLog.Enabled)
            {
                DiagLog.Event("UI.DIALOG", new DiagFields()
                    .Add("dialog", "check-update").Add("action", "clicked")
                    .Add("available", isUpdateAvailable)
                    .Add("err", DiagLog.Truncate(_updateService.LastCheckError, 300)));
            }

            if (!isUpdateAvailable)
            {
                // Failed check vs confirmed "latest" must read differently.
                var checkError = _updateService.LastCheckError;
                // A non-null `LastCheckError` means the check failed rather than confirming the
                // current version, so it is shown as an error.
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
            // RPC failures read as "server unavailable", HTTP failures as "connection problem",
            // and anything else as a generic check failure.
            ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"),
                GetString("MainWindow_UpdateErrorServerUnavailable"));
        }
        catch (HttpRequestException)
        {
            ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"),
                GetString("MainWindow_UpdateErrorConnectionProblem"));
        }
        catch (Exception)
        {
            ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"),
                GetString("MainWindow_UpdateErrorCheckFailed"));
        }
        finally
        {
            CheckUpdateLink.IsEnabled = true;
        }
    }

    /// <summary>
    /// The disabled link blocks repeated sends, and the finally block always enables it again.
    /// </summary>
    private async void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
#if FEEDBACK_FLYOUT // inline feedback of another variant; Feedback, FeedbackLog and FeedbackSender are not in this program (README)
        if (!FeedbackLink.IsEnabled)
            return;

        FeedbackLink.IsEnabled = false;
        try
        {
            // Only trailing whitespace is trimmed, so leading indentation in the text is kept.
            var text = FeedbackInput.Text.TrimEnd();
            string? attachmentNote = null;
            string? attachmentUri = null;
            string? attachmentError = null;

            // The latest screenshot is attached to the feedback, unless it is too large.
            if (_lastScreenshotBytes is not null)
            {
                // An oversized screenshot is not saved. The error text goes on to the sender so
                // the report can mention it.
                if (_lastScreenshotBytes.Length > Constants.Feedback.MaxAttachmentBytes)
                {
                    DiagLog.Event("FEEDBACK.attachment", new DiagFields()
                        .Add("bytes", _lastScreenshotBytes.Length)
                        .Add("reason", "too-large"));
                    attachmentError = GetString("Feedback_AttachmentTooLarge");
                }
                else
                    attachmentNote = pridevio.Helpers.FeedbackSender.SaveAttachment(
                        _lastScreenshotPathPrefix, _lastScreenshotBytes);

                // Under the lock, the uploaded screenshot objects are deleted and the cached
                // screenshot is cleared. The screenshot is therefore used once, whether or not
                // text is sent.
                await _lastScreenshotBytesLock.WaitAsync();
                try
                {
                    await pridevio.Helpers.FeedbackSender.DeleteScreenshotObjectsAsync(_screenshotObjectNames);
                    _screenshotObjectNames.Clear();
                    _lastScreenshotBytes = null;
                    _lastScreenshotPathPrefix = null;
                }
                finally
                {
                    _lastScreenshotBytesLock.Release();
                }
            }

            // A blank message with a saved attachment is sent with the attachment note as its
            // text.
            if (string.IsNullOrWhiteSpace(text) && attachmentNote is not null)
                text = attachmentNote;
            // If the text is still blank, nothing is logged, saved or sent, and the flyout just
            // closes.
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Stamp before the files are written so the saved log carries the same note
                // the Send button reads from this very entry.
                var entry = pridevio.Helpers.Feedback.EntryText(text,
                    pridevio.Helpers.FeedbackLog.SessionCounters,
                    pridevio.Helpers.FeedbackLog.LicenseSession);
                // The log records the committed XML mode and a metrics line built from the same
                // entry that is saved and sent.
                DiagLog.Event("FEEDBACK.modal", new DiagFields()
                    .Add("xml_mode", _committedXmlMode ? "on" : "off")
                    .Add("entry", pridevio.Helpers.Feedback.MetricsLine(entry)));

                // Backup log first, then the user's entry appended to the same file.
                var backup = pridevio.Helpers.FeedbackLog.SaveBackup();
                // The suffix adds the backup file name in brackets, for example " (name)", or
                // nothing when no backup was made.
                var logSuffix = backup is null ? "" : $" ({pridevio.Helpers.FeedbackLog.FileName(backup)})";
                var saveNote = pridevio.Helpers.FeedbackLog.Append(entry);
                // The log upload is not awaited, so the send below can start before it finishes.
                pridevio.Helpers.FeedbackLog.UploadAsync();
                // The screenshot uploads after the log (its name is recorded in the log by then)
                // and reports its own success or failure as a status line.
                if (pridevio.Helpers.FeedbackSender.ShouldUploadScreenshot(null, attachmentError))
                    pridevio.Helpers.FeedbackSender.UploadAttachmentAndReportAsync();
                // A note returned by `Append` replaces the default saved notice, and the backup
                // suffix is added in both cases.
                var saved = saveNote is null ? $"{GetString("Feedback_SavedNotice")}{logSuffix}" : $"{saveNote}{logSuffix}";
                // `HasUploaded` is read before the send below, so it reflects earlier uploads, not
                // this one.
                var sent = pridevio.Helpers.FeedbackSender.HasUploaded
                    ? $" {string.Format(CultureInfo.CurrentCulture, GetString("Feedback_HadUploaded"), GetString("App_Name"))}"
                    : "";

                // Send straight away; the saved notice is shown when the send asks for it.
                var announce = await pridevio.Helpers.FeedbackSender.SendLogFilesAsync(
                    text: entry,
                    preferredProfile: _committedRecommendedProfile,
                    attachmentError: attachmentError);
                saved = $"{saved}{sent}";
                if (announce)
                    await ShowSuccessMessage(GetString("Feedback_SavedTitle"), saved);
            }

            // The input box is cleared, so the flyout opens empty next time.
            FeedbackInput.Text = string.Empty;
            FeedbackFlyout.Hide();
        }
        finally
        {
            FeedbackLink.IsEnabled = true;
        }
#else
        // The feedback window sends the report through FeedbackService.
        LogDialog("feedback", "shown");
        new pridevio.Windows.FeedbackWindow().Activate();
        await Task.CompletedTask;
#endif
    }
    #endregion

    #region Capture Service Event Handlers

    private void CaptureService_StatusChanged(object? sender, string status)
    {
        // The profile check runs when the queued work executes. While `IsWildberriesProfile` or
        // `IsBridgeProfile` is true, capture status is kept off `StatusTextBlock`.
        _ui.TryEnqueue(() =>
        {
            if (IsWildberriesProfile() || IsBridgeProfile())
                return;
            StatusTextBlock.Text = status;
        });
    }

    private void CaptureService_CaptureStarted(object? sender, EventArgs e)
    {
        _ui.TryEnqueue(() =>
        {
            if (IsWildberriesProfile() || IsBridgeProfile())
                return;
            // Both start and stop clear `_currentRecognizedNumber`, so no number survives across
            // capture sessions.
            UpdateControlButtonState();
            _currentRecognizedNumber = "";
            StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");
            UpdateCaptureStatus();
            UpdateTrayStateForCurrentProfile();
        });
    }

    private void CaptureService_CaptureStopped(object? sender, EventArgs e)
    {
        _ui.TryEnqueue(() =>
        {
            if (IsWildberriesProfile() || IsBridgeProfile())
                return;
            UpdateControlButtonState();
            _currentRecognizedNumber = "";
            StatusTextBlock.Text = GetString("MainWindow_StatusStopped");
            UpdateCaptureStatus();
            UpdateTrayStateForCurrentProfile();
        });
    }

    private void CaptureService_NumberDetected(object? sender, string number)
    {
        _ui.TryEnqueue(() =>
        {
            // Numbers found while another profile is active are dropped here, and they do not
            // count as operator activity.
            if (IsWildberriesProfile() || IsBridgeProfile())
                return;
            // Activity is noted before the number is stored, for every detection under a capture
            // profile.
            NoteOperatorActivity();
            _currentRecognizedNumber = number;
            StatusTextBlock.Text = FormatString("MainWindow_ControlStatus_Seeing", number);
        });
    }
    #endregion

    #region Print Service Event Handlers

    private void PrintService_PrintStatusChanged(object? sender, string status)
    {
        _ui.TryEnqueue(() =>
        {
            // Only the "no printer selected" status reaches the status line; every other print
            // status is ignored here.
            if (status != Messages.Print.NoPrinterSelected)
                return;
            StatusTextBlock.Text = status;
        });
    }
    #endregion
}
