/*
 * Drives the label-and-monitoring section of the main window. Label appearance controls are filled
 * under a loading flag so that setting them in code doesn't write settings back; only user edits
 * reach _printService.Settings and are saved. Start/stop, its hotkey, boot auto-start and system
 * resume all pick one of three run paths from the selected profile: the Wildberries monitor, the
 * shared browser-bridge monitor for Ozon/Yandex/Avito, or screen capture. The hotkey dialogs write
 * captured keys straight into HotKeySettings and only record the print option, re-plan
 * registration and save on Save. Print-range boxes accept digits only and commit on Enter, focus
 * loss or window deactivation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Windows.Graphics;
using Windows.Graphics.Capture;
using pridevio.Helpers;
using pridevio.Services;
using pridevio.Services.Usage;
using pridevio.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT;
using static pridevio.Helpers.Constants;
using static pridevio.Helpers.Messages;

namespace pridevio;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Rebuilds the localized texts and density items, and may run again on an already filled
    /// window because Items is cleared before re-adding. While _isLoadingLabelAppearance is true,
    /// the Toggled and SelectionChanged handlers only refresh their labels and skip saving, so
    /// setting IsOn here records no usage and saves nothing.
    /// </summary>
    private void PopulateLabelAppearanceControls()
    {
        // These controls come from XAML, so a call before they exist does nothing.
        if (TsplDensityComboBox is null || AcceptanceTimeToggle is null) return;

        _isLoadingLabelAppearance = true;
        try
        {
            AcceptanceTimeLabel.Text = GetString("MainWindow_AcceptanceTimeLabel");
            AutomationProperties.SetName(AcceptanceTimeToggle, GetString("MainWindow_AcceptanceTimeA11yName"));
            UpdateAcceptanceTimeHint(_settingsService.Settings.SelectedProfile);
            // IsOn is set after the hint so that UpdateAcceptanceTimeState, called next, shows
            // text matching the stored value.
            AcceptanceTimeToggle.IsOn = _printService.Settings.PrintAcceptanceTime;
            UpdateAcceptanceTimeState();

            TsplDensityLabel.Text = GetString("MainWindow_TsplDensityLabel");
            TsplDensityHint.Text = GetString("MainWindow_TsplDensityHint");
            if (QrExtensionNoteRun is not null)
                QrExtensionNoteRun.Text = string.Format(CultureInfo.CurrentUICulture,
                    GetString("MainWindow_QrExtensionNote"), "1.2.4");
            if (TsplDensityTipText is not null)
                TsplDensityTipText.Text = GetString("MainWindow_TsplDensityTip");
            AutomationProperties.SetName(TsplDensityComboBox, GetString("MainWindow_TsplDensityA11yName"));
            AutomationProperties.SetHelpText(TsplDensityComboBox, GetString("MainWindow_TsplDensityTip"));
            // Clearing the items also leaves the combo box with no selection, so the selected
            // density is restored later from settings.
            TsplDensityComboBox.Items.Clear();
            foreach (int level in s_tsplDensityLevels)
                TsplDensityComboBox.Items.Add(new ComboBoxItem { Content = GetTsplDensityText(level), Tag = level });
            PopulateLabelEditorRow();
        }
        finally
        {
            // The flag is reset in finally so a throwing resource lookup can't leave both handlers
            // permanently muted.
            _isLoadingLabelAppearance = false;
        }

        // Runs after the flag is cleared because it sets its own guard around the selection
        // change.
        UpdateLabelAppearanceRows();
    }

    /// <summary>
    /// Makes the density combo box show the stored TsplDensity without saving it again. Returns
    /// early if the services aren't ready yet.
    /// </summary>
    private void UpdateLabelAppearanceRows()
    {
        if (TsplDensityComboBox is null || _settingsService is null || _printService is null) return;

        UpdateLabelEditorRow();
        // Идемпотентность: плотность не перевыставляется тем же значением.
        int index = TsplDensityComboBox.Items.Count > 0
            ? NearestTsplDensityIndex(_printService.Settings.TsplDensity)
            : -1;
        // When the selection already matches, nothing is assigned, so SelectionChanged doesn't
        // fire at all.
        if (TsplDensityComboBox.SelectedIndex == index) return;

        // The previous flag value is restored rather than forced to false, so a call made while
        // loading stays muted until the outer code finishes.
        bool wasLoading = _isLoadingLabelAppearance;
        _isLoadingLabelAppearance = true;
        try { TsplDensityComboBox.SelectedIndex = index; }
        finally { _isLoadingLabelAppearance = wasLoading; }
    }

    /// <summary>
    /// Only level 4 gets the light text; every other level in s_tsplDensityLevels is shown with the
    /// standard text.
    /// </summary>
    private static string GetTsplDensityText(int level) =>
        level == 4
            ? GetString("MainWindow_TsplDensity_Light")
            : GetString("MainWindow_TsplDensity_Standard");

    /// <summary>
    /// The stored density is snapped first, so an off-grid stored value still selects an item. If
    /// the snapped value isn't in s_tsplDensityLevels, IndexOf returns -1 and the selection is
    /// cleared.
    /// </summary>
    private static int NearestTsplDensityIndex(int density)
        => Array.IndexOf(s_tsplDensityLevels, PrinterSettings.SnapTsplDensity(density));

    private void UpdateAcceptanceTimeState()
    {
        if (AcceptanceTimeState is null || AcceptanceTimeToggle is null) return;

        AcceptanceTimeState.Text = GetString(
            AcceptanceTimeToggle.IsOn ? "MainWindow_ToggleOn" : "MainWindow_ToggleOff");
    }

    /// <summary>
    /// The on/off caption is refreshed even during loading, so it always matches the switch. Only a
    /// real user toggle records usage (old value, then new value) and persists PrintAcceptanceTime.
    /// </summary>
    private void AcceptanceTimeToggle_Toggled(object sender, RoutedEventArgs e)
    {
        UpdateAcceptanceTimeState();
        if (_isInitializing || _isLoadingLabelAppearance) return;

        NoteSettingChange(UsageRegistry.LabelDate, _printService.Settings.PrintAcceptanceTime, AcceptanceTimeToggle.IsOn);
        _printService.Settings.PrintAcceptanceTime = AcceptanceTimeToggle.IsOn;
        SaveSettings();
    }

    private void TsplDensityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _isLoadingLabelAppearance) return;
        // Items carry their level in Tag as an int. A cleared selection (SelectedItem null) or any
        // other item content fails the pattern and is ignored.
        if (TsplDensityComboBox.SelectedItem is not ComboBoxItem { Tag: int level }) return;

        // The usage note gets the previous density before it is overwritten.
        NoteSettingChange(UsageRegistry.PrintDensity, _printService.Settings.TsplDensity, level);
        _printService.Settings.TsplDensity = level;
        SaveSettings();
    }

    private void CustomSizeTextChanged(object sender, TextChangedEventArgs e) => ApplyCustomSizeFromBoxes();
    private void SizeNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => ApplyCustomSizeFromBoxes();

    /// <summary>
    /// Both the text box handler and the NumberBox handler land here, so every edit of width or
    /// height re-applies both dimensions. Nothing happens unless the custom size option is
    /// selected.
    /// </summary>
    private void ApplyCustomSizeFromBoxes()
    {
        if (_isInitializing || !_isCustomSizeSelected) return;

        LogCustomSizeChange();

        // Text that isn't a whole number (empty, "58.5", "abc") leaves that dimension unchanged,
        // but settings are still saved and the status rows refreshed. Usage is noted only when a
        // parsed value differs from the stored one.
        if (int.TryParse(WidthNumberBox.Text, out int w))
        {
            if (w != _printService.Settings.LabelWidthMm) UsageTouched.Note(_settingsService.Settings, UsageRegistry.LabelWidth);
            _printService.Settings.LabelWidthMm = w;
        }
        if (int.TryParse(HeightNumberBox.Text, out int h))
        {
            if (h != _printService.Settings.LabelHeightMm) UsageTouched.Note(_settingsService.Settings, UsageRegistry.LabelHeight);
            _printService.Settings.LabelHeightMm = h;
        }

        SaveSettings();
        UpdateLabelEditorRow();
        UpdateLabelSizeStatus();
        UpdateCaptureStatus();
        // The printer support probe is debounced rather than run on each keystroke.
        ScheduleTsplProbeRefresh();
    }

    /// <summary>
    /// Lazily creates a single one-shot dispatcher timer and restarts it on every call. For
    /// example, three edits 200 ms apart run RefreshTsplSupportAsync(true) once, 700 ms after the
    /// last edit.
    /// </summary>
    private void ScheduleTsplProbeRefresh()
    {
        if (_tsplProbeDebounceTimer is null)
        {
            _tsplProbeDebounceTimer = DispatcherQueue.CreateTimer();
            _tsplProbeDebounceTimer.Interval = TimeSpan.FromMilliseconds(700);
            _tsplProbeDebounceTimer.IsRepeating = false;
            // The Tick handler is attached only when the timer is created, so repeated calls never
            // stack handlers.
            _tsplProbeDebounceTimer.Tick += (_, _) => RefreshTsplSupportAsync(true);
        }
        _tsplProbeDebounceTimer.Stop();
        _tsplProbeDebounceTimer.Start();
    }

    /// <summary>
    /// The click is wrapped by RunWithTrigger with the trigger name "button" for that call.
    /// </summary>
    private void StartStopButton_Click(object sender, RoutedEventArgs e)
        => RunWithTrigger("button", StartStopButtonCore);

    /// <summary>
    /// Gate order matters: the license is checked first, and only that failure is logged with the
    /// profile code. A missing profile just shows the selection prompt and disables the button.
    /// </summary>
    private void StartStopButtonCore()
    {
        if (!EnsureLicensedOrShowMessage())
        {
            LogMonitorAction("toggle", DiagProfileCode(_settingsService.Settings.SelectedProfile), "no-license");
            return;
        }
        if (!IsProfileSelected())
        {
            StatusTextBlock.Text = Profile.SelectRequiredStatus;
            UpdateControlButtonState();
            return;
        }

        // The print pause and any transient status error are cleared before toggling, so a new run
        // starts without the previous run's message.
        ResetPrintPause("button");
        _transientStatusError = null;
        _transientStatusErrorOfInstall = false;
        // In the Wildberries profile, "running" also counts the bridge monitor, so Stop is chosen
        // whenever either monitor is active.
        if (_settingsService.Settings.SelectedProfile == ProfileType.Wildberries)
        {
            if (IsActiveProfileRunning()) StopWbMonitoring();
            else StartWbMonitoring();
        }
        else if (IsBridgeProfile())
        {
            // Bridge profiles toggle on the bridge monitor's own state; a null monitor counts as
            // stopped, so Start is attempted.
            if (_ozonMonitorService?.IsMonitoring == true) StopOzonMonitoring();
            else StartOzonMonitoring();
        }
        else
        {
            if (_captureService.IsCapturing) StopCapture();
            else StartCapture();
        }
        // Refreshes caption, style and status after the state may have changed.
        UpdateControlButtonState();
    }

    /// <summary>
    /// Recomputes everything shown on the start/stop button and the status line from current
    /// service state. The button shows Stop while active, and an active run can always be stopped;
    /// starting requires a license, no operation lock, and either monitor readiness (automatic
    /// profiles) or capture support plus a valid capture area (capture profile).
    /// </summary>
    private void UpdateControlButtonState()
    {
        // Records the license state this refresh was based on.
        _controlStateLicensed = _isLicensed;
        bool profileSelected = IsProfileSelected();
        bool isWb = IsWildberriesProfile();
        bool isBridge = IsBridgeProfile();
        bool automatic = isWb || isBridge;
        bool active = IsActiveProfileRunning();

        if (active)
        {
            StartStopText.Text = GetString("MainWindow_StopButtonText");
            StartStopIcon.Glyph = "\uE71A";
            // A style that isn't in the application resources leaves the button's current style in
            // place.
            if (Application.Current.Resources["StopButtonStyle"] is Style stopStyle)
                StartStopButton.Style = stopStyle;
        }
        else
        {
            StartStopText.Text = GetString("MainWindow_StartButtonText");
            StartStopIcon.Glyph = "\uE768";
            if (Application.Current.Resources["StartButtonStyle"] is Style startStyle)
                StartStopButton.Style = startStyle;
        }

        // The accessible name follows the visible Start/Stop caption.
        AutomationProperties.SetName(StartStopButton, StartStopText.Text);

        // With no profile, the button is disabled and the status shows the selection prompt, and
        // the readiness and extra-status refresh below is skipped.
        if (!profileSelected)
        {
            StartStopButton.IsEnabled = false;
            StatusTextBlock.Text = Profile.SelectRequiredStatus;
            return;
        }

        if (automatic)
        {
            // Readiness is refreshed without awaiting, so CanStartMonitoring below reads the value
            // as it stands now.
            if (isWb) _wbMonitorService?.RefreshEnvironmentReadinessAsync();
            bool canStart = (isWb ? _wbMonitorService?.CanStartMonitoring : _ozonMonitorService?.CanStartMonitoring) == true;
            StartStopButton.IsEnabled = _isLicensed && !IsOperationLocked && (active || canStart);
        }
        else
        {
            bool hasValidCaptureArea = _captureService.HasValidCaptureArea();
            StartStopButton.IsEnabled = _isLicensed && IsCaptureSupported && (active || hasValidCaptureArea) && !IsOperationLocked;
        }

        // Status priority: missing license, then unsupported capture (capture profile only), then
        // the monitor's own status text for automatic profiles, then capture state. A null monitor
        // falls back to a fixed stopped or not-detected string.
        if (!_isLicensed)
            StatusTextBlock.Text = GetString("MainWindow_LicenseRequired");
        else if (!automatic && !IsCaptureSupported)
            StatusTextBlock.Text = GetString("MainWindow_CaptureUnavailable");
        else if (isWb)
            StatusTextBlock.Text = _wbMonitorService?.GetCurrentStatusText() ?? Messages.WbMonitor.StatusStopped;
        else if (isBridge)
            StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText() ?? BridgeStrings.StatusBrowserNotDetected;
        else if (active)
        {
            // Захват идёт: распознанный номер не затираем, пока его не сменит следующий.
            if (string.IsNullOrEmpty(_currentRecognizedNumber))
                StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");
        }
        else StatusTextBlock.Text = _captureNotResumedNotice ? GetCaptureNotResumedText() : GetString("MainWindow_StatusStopped");

        // The extra status and error lines are refreshed on every path that gets past the profile
        // check.
        UpdateExtraStatus();
        UpdateStatusErrorLine();
    }

    private bool IsWildberriesProfile() => _settingsService?.Settings.SelectedProfile == ProfileType.Wildberries;

    private bool IsOzonProfile() => _settingsService?.Settings.SelectedProfile == ProfileType.Ozon;

    private bool IsYandexProfile() => _settingsService?.Settings.SelectedProfile == ProfileType.YandexMarket;

    private bool IsAvitoProfile() => _settingsService?.Settings.SelectedProfile == ProfileType.Avito;

    // Профиль-мост (Ozon/Яндекс/Avito): StartStop ведёт OzonMonitorService в режиме браузера, а не захват экрана.
    private bool IsBridgeProfile() => IsOzonProfile() || IsYandexProfile() || IsAvitoProfile();

    // С какой площадкой работает мост сейчас: в профиле-мосте — его площадка, в другом профиле — первый включённый доп. источник.
    private string CurrentBridgeMarketplace
        => IsYandexProfile() ? "yandex"
        : IsOzonProfile() ? "ozon"
        : IsAvitoProfile() ? "avito"
        : EnabledExtraSources().FirstOrDefault(mp => mp is "ozon" or "yandex" or "avito") ?? "ozon";

    /// <summary>
    /// Status strings are chosen by the same marketplace that CurrentBridgeMarketplace resolves, so
    /// the texts match the active bridge.
    /// </summary>
    private BridgeMonitorStrings BridgeStrings => BridgeMonitor.ForMarketplace(CurrentBridgeMarketplace);

    // Настройки моста активной площадки.
    private OzonMonitorSettings BridgeSettings => IsYandexProfile()
        ? _settingsService.Settings.YandexMonitorSettings
        : IsAvitoProfile() ? _settingsService.Settings.AvitoMonitorSettings : _settingsService.Settings.OzonMonitorSettings;

    // OzonMonitorService разделяют Ozon/Яндекс/Avito: выставляем активную площадку, какие вообще разрешены и включено ли обнаружение.
    private void SyncBridgeMarketplace()
    {
        if (_ozonMonitorService is null) return;
        // One monitor instance serves all three bridge marketplaces, so these fields must be
        // refreshed whenever the profile or extra sources change. Detection also stays on in a
        // non-bridge profile when browser extras are enabled.
        _ozonMonitorService.ActiveMarketplace = CurrentBridgeMarketplace;
        _ozonMonitorService.AllowedMarketplaces = ExtraSourceRules.Allowed(
            _settingsService.Settings.ExtraSources, _settingsService.Settings.SelectedProfile);
        _ozonMonitorService.DetectionEnabled = IsBridgeProfile() || HasBrowserExtras();
    }

    /// <summary>
    /// A null settings service counts as "no profile", which disables start everywhere.
    /// </summary>
    private bool IsProfileSelected() =>
        _settingsService is not null && _settingsService.Settings.SelectedProfile != ProfileType.None;

    /// <summary>
    /// Stored with Interlocked because IsOperatorBusy may read it from another thread.
    /// </summary>
    private void NoteOperatorActivity() => Interlocked.Exchange(ref _lastOperatorActivityTicks, Environment.TickCount64);

    // Занят = мониторинг запущен и с последнего взаимодействия или WB-скана прошло меньше порога простоя.
    // Берём максимум из маркеров; нет маркеров — не занят.
    public bool IsOperatorBusy()
    {
        try
        {
            // The last activity is kept as Environment.TickCount64 milliseconds; zero means no
            // activity was ever recorded.
            long last = Interlocked.Read(ref _lastOperatorActivityTicks);
            if (_wbMonitorService is not null && IsWildberriesProfile())
                last = Math.Max(last, _wbMonitorService.LastScanActivityTicks);
            if (last == 0 || !IsActiveProfileRunning()) return false;
            // For example, with the last marker at 100 000 ms and now at 130 000 ms, the operator
            // is busy only if ForcedUpdateIdleThreshold is longer than 30 s.
            return Environment.TickCount64 - last < Updates.ForcedUpdateIdleThreshold.TotalMilliseconds;
        }
        catch (Exception)
        {
            // Сбой проверки не должен ронять вызывающего: считаем, что оператор не занят.
            return false;
        }
    }

    /// <summary>
    /// Restarts Wildberries monitoring after resume, and only if it was running beforehand; both
    /// steps run through RunWithTrigger with the "resume" trigger. Other profiles are left as they
    /// are.
    /// </summary>
    public void OnSystemResumed()
    {
        try
        {
            if (IsWildberriesProfile() && _wbMonitorService?.IsMonitoring == true)
            {
                RunWithTrigger("resume", StopWbMonitoring);
                RunWithTrigger("resume", StartWbMonitoring);
            }
        }
        catch (Exception)
        {
            // Перезапуск после выхода из сна не должен ронять процесс.
        }
    }

    /// <summary>
    /// Starts monitoring once after boot for automatic profiles. _bootAutoStartPending stays set
    /// whenever the monitor isn't ready or is blocked, so a later trigger retries. It is cleared
    /// when the profile is not automatic or the monitor is already running, which is also how a
    /// later call clears it after a successful start.
    /// </summary>
    private void TryBootAutoStart(string trigger)
    {
        if (!_bootAutoStartPending || _isInitializing || _settingsService is null)
            return;

        if (!IsWildberriesProfile() && !IsBridgeProfile())
        {
            _bootAutoStartPending = false;
            return;
        }

        // The license state, the license gate, a required update and a below-minimum app version
        // each block the start without clearing the pending flag.
        if (LicenseLossWait.AutoStartBlocked(_licenseService.Snapshot.State.IsLicensed, _licenseGateActive,
            _updateService?.IsUpdateRequired == true, (Application.Current as App)?.IsBelowMinimumVersion == true))
            return;

        if (IsWildberriesProfile())
        {
            if (_wbMonitorService is null)
                return;

            if (_wbMonitorService.IsMonitoring)
            {
                _bootAutoStartPending = false;
                return;
            }

            // When not ready, a readiness refresh is kicked off and the start is left to a later
            // trigger.
            if (!_wbMonitorService.CanStartMonitoring)
            {
                _wbMonitorService.RefreshEnvironmentReadinessAsync();
                return;
            }

            RunWithTrigger(trigger, StartWbMonitoring);
        }
        else
        {
            if (_ozonMonitorService is null)
                return;

            if (_ozonMonitorService.IsMonitoring)
            {
                _bootAutoStartPending = false;
                return;
            }

            // The bridge monitor gets no readiness refresh here; the start waits for the next
            // trigger once CanStartMonitoring becomes true.
            if (!_ozonMonitorService.CanStartMonitoring)
                return;

            RunWithTrigger(trigger, StartOzonMonitoring);
        }
    }

    /// <summary>
    /// In the Wildberries profile, the bridge monitor running for extra sources also counts as
    /// active. The capture profile counts as active only when capture is supported and capturing.
    /// </summary>
    private bool IsActiveProfileRunning()
    {
        if (IsWildberriesProfile())
            return _wbMonitorService?.IsMonitoring == true || _ozonMonitorService?.IsMonitoring == true;

        return IsBridgeProfile() ? _ozonMonitorService?.IsMonitoring == true
            : IsCaptureSupported && _captureService.IsCapturing;
    }

    /// <summary>
    /// Pushes the running and licensed state to the tray, then lets the printer recheck timer
    /// follow the new state.
    /// </summary>
    private void UpdateTrayStateForCurrentProfile()
    {
        (Application.Current as App)?.TrayService?.UpdateState(IsActiveProfileRunning(), _isLicensed);
        UpdatePrinterRecheckTimer();
    }

    /// <summary>
    /// Same gate and toggle as the start/stop button, queued onto the UI thread. The trigger name
    /// is "hotkey:" followed by the current start/stop key text, read when the callback arrives.
    /// </summary>
    private void ToggleCaptureHotKey()
    {
        // Hotkey callback comes from a background thread — must NOT touch UI / busy-state
        // during the gate evaluation, so all gate checks run inside the UI dispatched closure.
        _ui.TryEnqueue(() => RunWithTrigger("hotkey:" + GetHotKeyDisplayText(_settingsService?.Settings.HotKeySettings?.StartStopCapture), () =>
        {
            _ = _settingsService?.Settings.SelectedProfile;
            _ = _wbMonitorService?.IsMonitoring;
            _ = _ozonMonitorService?.IsMonitoring;

            if (!EnsureLicensedOrShowMessage())
                return;

            if (!IsProfileSelected())
            {
                StatusTextBlock.Text = Profile.SelectRequiredStatus;
                UpdateControlButtonState();
                return;
            }

            // The print pause is reset with a hotkey trigger name, so the source of the reset can
            // be told apart.
            ResetPrintPause("hotkey");
            if (IsWildberriesProfile())
            {
                if (IsActiveProfileRunning()) StopWbMonitoring(); else StartWbMonitoring();
            }
            else if (IsBridgeProfile())
            {
                if (_ozonMonitorService?.IsMonitoring == true) StopOzonMonitoring(); else StartOzonMonitoring();
            }
            else
            {
                if (_captureService.IsCapturing) StopCapture(); else StartCapture();
            }

            UpdateControlButtonState();
        }));
    }

    /// <summary>
    /// Reprints whatever _printService holds as last printed, after the license and operational
    /// gates. With nothing printed yet, the log records an empty cell.
    /// </summary>
    private void ReprintLastNumberHotKey()
    {
        // Hotkey callback comes from a background thread — dispatch to UI first, then gate.
        _ui.TryEnqueue(() =>
        {
            if (!EnsureLicensedOrShowMessage()) return;
            if (BlockIfNotOperational()) return;
            if (DiagLog.Enabled) DiagLog.Event("UI.REPRINT", new DiagFields().Add("cell", _printService.LastPrintedNumber ?? string.Empty).Add("key", GetHotKeyDisplayText(_settingsService.Settings.HotKeySettings?.ReprintLastNumber)));
            _printService.ReprintLast("reprint-hotkey");
        });
    }

    /// <summary>
    /// Builds the combined hotkey dialog in code. Pressing a key on a capture button writes the new
    /// key into HotKeySettings at once, and Clear sets it to 0 at once; Save only stores the print
    /// checkbox, records usage and updates registration.
    /// </summary>
    private async void ConfigureHotkeysButton_Click(object sender, RoutedEventArgs e)
    {
#if INT_HOTKEY_MODEL // dialogs over an integer hotkey model this program does not hold (README)
        if (!EnsureLicensedOrShowMessage()) return;

        // Column gap between the label, key button, checkbox and Clear button, read from app
        // resources; the cast throws if the resource is missing or not a double.
        var gridGap = (double)Application.Current.Resources["SectionSpacing"];
        var panel = new StackPanel { Spacing = 10 };

        // — Row 1: Start/Stop capture + print (optional) —
        panel.Children.Add(SectionHeader("Hotkey_Panel_CaptureSectionTitle"));
        panel.Children.Add(new TextBlock
        {
            Text = GetString("Hotkey_Panel_CaptureSectionHint"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        });

        var captureLabel = new TextBlock
        {
            Text = GetString("Hotkey_Panel_StartStopCapture"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("DefaultTextBlockStyle", out var textStyle) && textStyle is Style ts)
            captureLabel.Style = ts;

        var captureBtn = new Button
        {
            Content = _settingsService.Settings.HotKeySettings.StartStopCapture.GetDisplayText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        // The key as it was when the dialog opened, kept so Save can tell whether the user changed
        // it.
        int captureHotKey = _settingsService.Settings.HotKeySettings.StartStopCapture;
        ToolTipService.SetToolTip(captureBtn, GetString("Hotkey_Panel_StartStopCapture_Tip"));
        AutomationProperties.SetHelpText(captureBtn, GetString("Hotkey_Panel_StartStopCapture_Tip"));
        CaptureOptionalHotKeyButton(captureBtn, () => _settingsService.Settings.HotKeySettings.StartStopCapture);
        // The callback receives the key and modifier data and stores the key built by
        // HotKeyService.BuildHotKey from vk, fsf and fsl; sp is not used.
        HotKeyCaptureControl.Infect((UIElement)captureBtn, (vk, sp, fsf, fsl) =>
            _settingsService.Settings.HotKeySettings.SetStartStopCapture(HotKeyService.BuildHotKey(vk, fsf, fsl)));

        var capturePrintCheck = new CheckBox
        {
            Content = new TextBlock
            {
                Text = GetString("MainWindow_PrintFoundNumberLabel"),
                TextWrapping = TextWrapping.Wrap
            },
            IsChecked = _settingsService.Settings.HotKeySettings.PrintFoundNumber,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -4, 0, -5),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"]
        };
        ToolTipService.SetToolTip(capturePrintCheck, GetString("MainWindow_PrintFoundNumberExample"));

        var captureClearBtn = new Button { Tag = "clear", Padding = new Thickness(10, 4, 10, 4) };
        var captureClearSp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var captureClearIcon = new FontIcon { Glyph = "\uE792", FontSize = 12 };
        var captureClearText = new TextBlock
        {
            Text = GetString("Common_Clear"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var capStyle) && capStyle is Style cs)
            captureClearText.Style = cs;
        captureClearSp.Children.Add(captureClearIcon);
        captureClearSp.Children.Add(captureClearText);
        captureClearBtn.Content = captureClearSp;
        // Zero is the "no key" value; the Save logging writes an empty string for it.
        captureClearBtn.Click += (_, _) => _settingsService.Settings.HotKeySettings.StartStopCapture = 0;

        // Five columns are defined but only four are used: label, a fixed 120 px key button, a
        // fixed 160 px checkbox, and Clear.
        var captureRow = new Grid { ColumnSpacing = gridGap, HorizontalAlignment = HorizontalAlignment.Left };
        captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        captureLabel.VerticalAlignment = VerticalAlignment.Center;
        captureClearBtn.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(captureLabel, 0);
        Grid.SetColumn(captureBtn, 1);
        Grid.SetColumn(capturePrintCheck, 2);
        Grid.SetColumn(captureClearBtn, 3);
        captureRow.Children.Add(captureLabel);
        captureRow.Children.Add(captureBtn);
        captureRow.Children.Add(capturePrintCheck);
        captureRow.Children.Add(captureClearBtn);
        panel.Children.Add(captureRow);

        // — Row 2: Reprint last number —
        panel.Children.Add(SectionHeader("Hotkey_Panel_CaptureSectionMoreTitle"));
        panel.Children.Add(new TextBlock
        {
            Text = GetString("Hotkey_Panel_CaptureSectionMoreHint"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        });

        var reprintLabel = new TextBlock
        {
            Text = GetString("Hotkey_Panel_ReprintLastNumber"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("DefaultTextBlockStyle", out var textStyle2) && textStyle2 is Style ts2)
            reprintLabel.Style = ts2;

        var reprintBtn = new Button
        {
            Content = _settingsService.Settings.HotKeySettings.ReprintLastNumber.GetDisplayText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        int reprintHotKey = _settingsService.Settings.HotKeySettings.ReprintLastNumber;
        ToolTipService.SetToolTip(reprintBtn, GetString("Hotkey_Panel_ReprintLastNumber_Tip"));
        AutomationProperties.SetHelpText(reprintBtn, GetString("Hotkey_Panel_ReprintLastNumber_Tip"));
        CaptureOptionalHotKeyButton(reprintBtn, () => _settingsService.Settings.HotKeySettings.ReprintLastNumber);
        HotKeyCaptureControl.Infect((UIElement)reprintBtn, (vk, sp, fsf, fsl) =>
            _settingsService.Settings.HotKeySettings.SetReprintLastNumber(HotKeyService.BuildHotKey(vk, fsf, fsl)));

        var reprintClearBtn = new Button { Tag = "clear", Padding = new Thickness(10, 4, 10, 4) };
        var reprintClearSp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var reprintClearIcon = new FontIcon { Glyph = "\uE792", FontSize = 12 };
        var reprintClearText = new TextBlock
        {
            Text = GetString("Common_Clear"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var capStyle2) && capStyle2 is Style cs2)
            reprintClearText.Style = cs2;
        reprintClearSp.Children.Add(reprintClearIcon);
        reprintClearSp.Children.Add(reprintClearText);
        reprintClearBtn.Content = reprintClearSp;
        reprintClearBtn.Click += (_, _) => _settingsService.Settings.HotKeySettings.ReprintLastNumber = 0;

        // Only three columns here, since the reprint row has no print checkbox.
        var reprintRow = new Grid { ColumnSpacing = gridGap, HorizontalAlignment = HorizontalAlignment.Left };
        reprintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        reprintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        reprintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        reprintLabel.VerticalAlignment = VerticalAlignment.Center;
        reprintClearBtn.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(reprintLabel, 0);
        Grid.SetColumn(reprintBtn, 1);
        Grid.SetColumn(reprintClearBtn, 2);
        reprintRow.Children.Add(reprintLabel);
        reprintRow.Children.Add(reprintBtn);
        reprintRow.Children.Add(reprintClearBtn);
        panel.Children.Add(reprintRow);

        // XamlRoot must be set for a ContentDialog in a WinUI 3 desktop window, otherwise
        // ShowAsync fails.
        var dialog = new ContentDialog
        {
            Title = GetString("Hotkey_Panel_Title"),
            Content = panel,
            PrimaryButtonText = GetString("Common_Save"),
            CloseButtonText = GetString("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootPanel.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var n = _settingsService.Settings.HotKeySettings;
            // The last argument is true only when both keys are the same as at dialog open.
            UsageTouched.Note(_settingsService.Settings, UsageRegistry.HotkeyWindow, n.StartStopCapture == captureHotKey && n.ReprintLastNumber == reprintHotKey);
            // The checkbox is read only on Save; closing the dialog discards its state.
            n.PrintFoundNumber = capturePrintCheck.IsChecked == true;

            // Registration is re-planned in this order: plan, claimable globals, awaiting flag,
            // and a second plan only when PublishFrozenForGlobalRetryReason is null. Settings are
            // saved before the tray and the registration update read them.
            n.BuildsGlobalRegistrationPlan();
            n.ChangesClaimableGlobalsOnly();
            n.AwaitsGlobalRegistration = true;
            if (n.PublishFrozenForGlobalRetryReason == null)
                n.BuildsGlobalRegistrationPlan();
            SaveSettings();

            _trayService?.UpdateCheckedState();
            SendHotkeyRegistrationUpdate();
            // The log writes keys in invariant form, or an empty string when a key is 0.
            if (DiagLog.Enabled) DiagLog.Event("UI.HOTKEYS", new DiagFields().Add("capture", n.StartStopCapture == 0 ? string.Empty : HotKeyService.ToInvariantString(n.StartStopCapture)).Add("print", n.PrintFoundNumber).Add("reprint", n.ReprintLastNumber == 0 ? string.Empty : HotKeyService.ToInvariantString(n.ReprintLastNumber)));
        }
#else
        // The dialogs of MainWindow.HotkeyDialogs.xaml.cs edit the HotKeyInfo model the settings hold.
        AskForHotKeys();
        await Task.CompletedTask;
#endif
    }

    /// <summary>
    /// Single-key version of the dialog for start/stop. The row layout comes from
    /// WrapHotKeyRowWithClear, and Save follows the same registration sequence as the combined
    /// dialog.
    /// </summary>
    private async void ConfigureStartStopHotKeyButton_Click(object sender, RoutedEventArgs e)
    {
#if INT_HOTKEY_MODEL // dialogs over an integer hotkey model this program does not hold (README)
        if (!EnsureLicensedOrShowMessage()) return;

        var panel = new StackPanel { Spacing = 10 };

        panel.Children.Add(SectionHeader("Hotkey_Panel_CaptureSectionTitle"));
        panel.Children.Add(new TextBlock
        {
            Text = GetString("Hotkey_Panel_CaptureSectionHint"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        });

        var captureBtn = new Button
        {
            Content = _settingsService.Settings.HotKeySettings.StartStopCapture.GetDisplayText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        // Baseline for the "unchanged" flag passed with UsageRegistry.HotkeyStartstop.
        int captureHotKey = _settingsService.Settings.HotKeySettings.StartStopCapture;
        ToolTipService.SetToolTip(captureBtn, GetString("Hotkey_Panel_StartStopCapture_Tip"));
        AutomationProperties.SetHelpText(captureBtn, GetString("Hotkey_Panel_StartStopCapture_Tip"));
        CaptureOptionalHotKeyButton(captureBtn, () => _settingsService.Settings.HotKeySettings.StartStopCapture);
        HotKeyCaptureControl.Infect((UIElement)captureBtn, (vk, sp, fsf, fsl) =>
            _settingsService.Settings.HotKeySettings.SetStartStopCapture(HotKeyService.BuildHotKey(vk, fsf, fsl)));

        var capturePrintCheck = new CheckBox
        {
            Content = new TextBlock
            {
                Text = GetString("MainWindow_PrintFoundNumberLabel"),
                TextWrapping = TextWrapping.Wrap
            },
            IsChecked = _settingsService.Settings.HotKeySettings.PrintFoundNumber,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -4, 0, -5),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"]
        };
        ToolTipService.SetToolTip(capturePrintCheck, GetString("MainWindow_PrintFoundNumberExample"));

        var captureClearBtn = new Button { Tag = "clear", Padding = new Thickness(10, 4, 10, 4) };
        var captureClearSp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var captureClearIcon = new FontIcon { Glyph = "\uE792", FontSize = 12 };
        var captureClearText = new TextBlock
        {
            Text = GetString("Common_Clear"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var capStyle) && capStyle is Style cs)
            captureClearText.Style = cs;
        captureClearSp.Children.Add(captureClearIcon);
        captureClearSp.Children.Add(captureClearText);
        captureClearBtn.Content = captureClearSp;
        captureClearBtn.Click += (_, _) => _settingsService.Settings.HotKeySettings.StartStopCapture = 0;

        panel.Children.Add(WrapHotKeyRowWithClear(captureBtn, captureClearBtn, capturePrintCheck));

        var dialog = new ContentDialog
        {
            Title = GetString("Hotkey_Panel_StartStopSingle_Title"),
            Content = panel,
            PrimaryButtonText = GetString("Common_Save"),
            CloseButtonText = GetString("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootPanel.XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var n = _settingsService.Settings.HotKeySettings;
            // True in the last argument means the start/stop key is the same as when the dialog
            // opened.
            UsageTouched.Note(_settingsService.Settings, UsageRegistry.HotkeyStartstop, n.StartStopCapture == captureHotKey);
            n.PrintFoundNumber = capturePrintCheck.IsChecked == true;
            n.BuildsGlobalRegistrationPlan();
            n.ChangesClaimableGlobalsOnly();
            n.AwaitsGlobalRegistration = true;
            if (n.PublishFrozenForGlobalRetryReason == null)
                n.BuildsGlobalRegistrationPlan();
            SaveSettings();
            _trayService?.UpdateCheckedState();
            SendHotkeyRegistrationUpdate();
            if (DiagLog.Enabled) DiagLog.Event("UI.HOTKEYS", new DiagFields().Add("capture", n.StartStopCapture == 0 ? string.Empty : HotKeyService.ToInvariantString(n.StartStopCapture)).Add("print", n.PrintFoundNumber));
        }
#else
        // The dialogs of MainWindow.HotkeyDialogs.xaml.cs edit the HotKeyInfo model the settings hold.
        AskForStartStopHotKey();
        await Task.CompletedTask;
#endif
    }

    /// <summary>
    /// Single-key version for reprint; it has no print checkbox, so Save only records usage,
    /// re-plans registration and saves.
    /// </summary>
    private async void ConfigureReprintHotKeyButton_Click(object sender, RoutedEventArgs e)
    {
#if INT_HOTKEY_MODEL // dialogs over an integer hotkey model this program does not hold (README)
        if (!EnsureLicensedOrShowMessage()) return;

        var panel = new StackPanel { Spacing = 10 };

        panel.Children.Add(SectionHeader("Hotkey_Panel_CaptureSectionMoreTitle"));
        panel.Children.Add(new TextBlock
        {
            Text = GetString("Hotkey_Panel_CaptureSectionMoreHint"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        });

        var reprintBtn = new Button
        {
            Content = _settingsService.Settings.HotKeySettings.ReprintLastNumber.GetDisplayText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        int reprintHotKey = _settingsService.Settings.HotKeySettings.ReprintLastNumber;
        ToolTipService.SetToolTip(reprintBtn, GetString("Hotkey_Panel_ReprintLastNumber_Tip"));
        AutomationProperties.SetHelpText(reprintBtn, GetString("Hotkey_Panel_ReprintLastNumber_Tip"));
        CaptureOptionalHotKeyButton(reprintBtn, () => _settingsService.Settings.HotKeySettings.ReprintLastNumber);
        HotKeyCaptureControl.Infect((UIElement)reprintBtn, (vk, sp, fsf, fsl) =>
            _settingsService.Settings.HotKeySettings.SetReprintLastNumber(HotKeyService.BuildHotKey(vk, fsf, fsl)));

        var reprintClearBtn = new Button { Tag = "clear", Padding = new Thickness(10, 4, 10, 4) };
        var reprintClearSp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var reprintClearIcon = new FontIcon { Glyph = "\uE792", FontSize = 12 };
        var reprintClearText = new TextBlock
        {
            Text = GetString("Common_Clear"),
            FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"],
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var capStyle) && capStyle is Style cs)
            reprintClearText.Style = cs;
        reprintClearSp.Children.Add(reprintClearIcon);
        reprintClearSp.Children.Add(reprintClearText);
        reprintClearBtn.Content = reprintClearSp;
        reprintClearBtn.Click += (_, _) => _settingsService.Settings.HotKeySettings.ReprintLastNumber = 0;

        panel.Children.Add(WrapHotKeyRowWithClear(reprintBtn, reprintClearBtn));

        var dialog = new ContentDialog
        {
            Title = GetString("Hotkey_Panel_Title"),
            Content = panel,
            PrimaryButtonText = GetString("Common_Save"),
            CloseButtonText = GetString("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootPanel.XamlRoot
        };
        // The content template comes from app resources; the cast throws if the key is missing.
        dialog.ContentTemplate = (DataTemplate)Application.Current.Resources["AppContentDialogTemplate"];

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Compares with the key read when the dialog opened.
            UsageTouched.Note(_settingsService.Settings, UsageRegistry.HotkeyReprint, _settingsService.Settings.HotKeySettings.ReprintLastNumber == reprintHotKey);
            _settingsService.Settings.HotKeySettings.BuildsGlobalRegistrationPlan();
            _settingsService.Settings.HotKeySettings.ChangesClaimableGlobalsOnly();
            _settingsService.Settings.HotKeySettings.AwaitsGlobalRegistration = true;
            if (_settingsService.Settings.HotKeySettings.PublishFrozenForGlobalRetryReason == null)
                _settingsService.Settings.HotKeySettings.BuildsGlobalRegistrationPlan();
            SaveSettings();
            SendHotkeyRegistrationUpdate();
            if (DiagLog.Enabled) DiagLog.Event("UI.HOTKEYS", new DiagFields().Add("reprint", _settingsService.Settings.HotKeySettings.ReprintLastNumber == 0 ? string.Empty : HotKeyService.ToInvariantString(_settingsService.Settings.HotKeySettings.ReprintLastNumber)));
        }
#else
        // The dialogs of MainWindow.HotkeyDialogs.xaml.cs edit the HotKeyInfo model the settings hold.
        AskForHotKey();
        await Task.CompletedTask;
#endif
    }

    // Ввод диапазона печати: только цифры; ввод или вставка с другими символами отменяется.
    private void PrintFilterBox_BeforeTextChanging(TextBox sender, TextBoxBeforeTextChangingEventArgs args)
        => args.Cancel = !string.IsNullOrEmpty(args.NewText) && !args.NewText.All(char.IsDigit);

    // Значение принимается только при потере фокуса / Enter.
    private void PrintRangeBox_LostFocus(object sender, RoutedEventArgs e) => CommitPrintRangeBox(sender as TextBox);

    private void PrintRangeBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter commits; other keys keep normal text editing.
        if (e.Key != VirtualKey.Enter) return;

        CommitPrintRangeBox(sender as TextBox);
        // Marked handled so the Enter doesn't reach other handlers.
        e.Handled = true;
    }

    // Уход из окна фиксирует оба поля диапазона.
    private void MainWindow_ActivatedCommitPrintRange(object sender, WindowActivatedEventArgs args)
    {
        // Deactivation commits both boxes; a box whose text already matches its stored value only
        // has its text normalized.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            CommitPrintRangeBox(MinPrintNumberBox);
            CommitPrintRangeBox(MaxPrintNumberBox);
        }
    }

    /// <summary>
    /// Commits one range box. The value must parse as plain digits in 1..9999, and when the stored
    /// range is in order (min ≤ max) it may not cross the other bound. Rejected input puts the
    /// stored value back into the box. For example, with min 10 and max 50, typing 60 into the From
    /// box is rejected and the box shows "10" again; typing "007" is accepted as 7 and shown as
    /// "7".
    /// </summary>
    private void CommitPrintRangeBox(TextBox? box)
    {
        if (_isInitializing || box == null || _settingsService == null) return;

        var filters = _settingsService.Settings.PrintFilterSettings;
        bool isFrom = box == MinPrintNumberBox;
        int before = isFrom ? filters.MinPrintNumber : filters.MaxPrintNumber;
        // NumberStyles.None with the invariant culture accepts only ASCII digits, so other digit
        // characters that char.IsDigit let through, and empty text, fail here and are reverted.
        bool accepted = int.TryParse(box.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            && value is >= 1 and <= 9999;

        // Корректный диапазон новое значение не переворачивает.
        if (accepted && filters.MinPrintNumber <= filters.MaxPrintNumber)
            accepted = isFrom ? value <= filters.MaxPrintNumber : value >= filters.MinPrintNumber;

        if (!accepted)
        {
            value = before;
        }
        else if (value != before)
        {
            // The usage note and save run only on a real change; the same value rewritten does
            // nothing but normalize the text.
            NoteSettingChange(isFrom ? UsageRegistry.FilterFrom : UsageRegistry.FilterTo, before, value);
            if (isFrom) filters.MinPrintNumber = value;
            else filters.MaxPrintNumber = value;
            SaveSettings();
        }

        string normalized = value.ToString(CultureInfo.InvariantCulture);
        // The text is assigned only when it differs, to avoid a needless TextChanged cycle.
        if (box.Text != normalized) box.Text = normalized;
    }

    /// <summary>
    /// The hyphen rule is stored per profile, picked by HyphenRuleProfile(). The state captions
    /// update even during loading, while only a real change is noted and saved.
    /// </summary>
    private void IgnoreHyphenToggle_Toggled(object sender, RoutedEventArgs e)
    {
        UpdateFilterToggleStates();
        if (_isInitializing || _isLoadingFilterToggles) return;
        var filters = _settingsService.Settings.PrintFilterSettings;
        var profile = HyphenRuleProfile();
        bool before = filters.IgnoreHyphenFor(profile);
        // A toggle to a value equal to the stored one returns before noting or saving.
        if (before == IgnoreHyphenToggle.IsOn) return;
        NoteSettingChange(UsageRegistry.FilterBeforeDash, before, IgnoreHyphenToggle.IsOn);
        filters.SetIgnoreHyphenFor(profile, IgnoreHyphenToggle.IsOn);
        SaveSettings();
    }

    /// <summary>
    /// Picks one of three hints: Ozon has its own, and Wildberries, Yandex or Avito switch to the
    /// bottom-Ozon variant when IsOzonPrinted() is true. Every other case, including no profile,
    /// uses the plain bottom hint.
    /// </summary>
    private void UpdateAcceptanceTimeHint(ProfileType profile)
    {
        if (AcceptanceTimeHint is null || AcceptanceTimeToggle is null)
            return;

        AcceptanceTimeHint.Text = GetString(
            profile == ProfileType.Ozon
                ? "MainWindow_AcceptanceTimeHint"
                : (profile == ProfileType.Wildberries
                    || profile == ProfileType.YandexMarket
                    || profile == ProfileType.Avito) && IsOzonPrinted()
                    ? "MainWindow_AcceptanceTimeHintBottomOzon"
                    : "MainWindow_AcceptanceTimeHintBottom");
        // The same text is exposed as the toggle's accessible help text.
        AutomationProperties.SetHelpText(AcceptanceTimeToggle, AcceptanceTimeHint.Text);
    }

    /// <summary>
    /// Moves the toggle to the stored value for the given profile under _isLoadingFilterToggles, so
    /// the Toggled handler doesn't treat it as a user change and save it.
    /// </summary>
    private void SyncIgnoreHyphenToggle(ProfileType profile)
    {
        if (IgnoreHyphenToggle is null || _settingsService is null) return;
        bool desired = _settingsService.Settings.PrintFilterSettings.IgnoreHyphenFor(profile);
        // Only a differing value is assigned, so an equal value raises no Toggled event.
        if (IgnoreHyphenToggle.IsOn != desired)
        {
            _isLoadingFilterToggles = true;
            try { IgnoreHyphenToggle.IsOn = desired; }
            finally { _isLoadingFilterToggles = false; }
        }
        // The state captions are refreshed even when the toggle was already correct.
        UpdateFilterToggleStates();
    }

    private void UpdateFilterToggleStates()
    {
        // Both captions come from XAML; before load nothing is updated.
        if (IgnoreHyphenState is null || PrintOzonQrState is null) return;
        string onText = GetString("MainWindow_ToggleOn");
        string offText = GetString("MainWindow_ToggleOff");

        IgnoreHyphenState.Text = IgnoreHyphenToggle.IsOn ? onText : offText;
        PrintOzonQrState.Text = PrintOzonQrToggle.IsOn ? onText : offText;
    }

    /// <summary>
    /// Reloads the Ozon QR and shelf reminder texts, then rebuilds the reminder summary, which
    /// depends on current settings.
    /// </summary>
    private void UpdateOzonLabelTexts()
    {
        PrintOzonQrText.Text = GetString("MainWindow_PrintOzonQrLabel");
        PrintOzonQrExample.Text = GetString("MainWindow_PrintOzonQrExample");
        ShelfReminderText.Text = GetString("MainWindow_HelperLabel");
        ShelfReminderButtonText.Text = GetString("MainWindow_HelperButton");
        UpdateShelfReminderRow();
    }

    // Состояние памятки — текстом в строке, включённые пункты через запятую в подсказке.
    private void UpdateShelfReminderRow()
    {
        // Gathers enabled reminder parts into a list, skipping parts whose feature constant is
        // off.
        if (ShelfReminderExample is null || _settingsService is null) return;
        var reminder = _settingsService.Settings.ShelfReminder;
        var parts = new List<string>(Constants.MainWindow.HelperPartsTotal);
        if (reminder.Dispatch) parts.Add(GetString("HelperPart_Dispatch"));
        if (reminder.BeforeShelf) parts.Add(GetString("HelperPart_BeforeShelf"));
        if (Constants.HelperWindow.SafePackQrEnabled && reminder.SafePackQr) parts.Add(GetString("HelperPart_SafePack"));
        if (Constants.HelperWindow.BagQrEnabled && reminder.BagQr) parts.Add(GetString("HelperPart_Bags"));
        // The reminder counts as on only if it is enabled and at least one part is selected.
        bool enabled = reminder.Enabled && parts.Count > 0;

        // Summary choice: reminder off, on with no parts, all HelperPartsTotal parts, or a count.
        // For example, with Dispatch and BeforeShelf on and the QR parts off, the count text gets
        // 2 and HelperPartsTotal.
        ShelfReminderExample.Text = !reminder.Enabled ? GetString("MainWindow_HelperSummaryOff")
            : parts.Count == 0 ? GetString("MainWindow_HelperSummaryNone")
            : parts.Count >= Constants.MainWindow.HelperPartsTotal ? GetString("MainWindow_HelperSummaryAll")
            : FormatString("MainWindow_HelperSummaryCount", parts.Count, Constants.MainWindow.HelperPartsTotal);
        string tooltip = enabled
            ? FormatString("MainWindow_HelperSummaryOn", string.Join(", ", parts))
            : ShelfReminderExample.Text;
        // A null tooltip removes it, so the off and empty states have no tooltip.
        ToolTipService.SetToolTip(ShelfReminderExample, enabled ? tooltip : null);
        // Тот же статус — в подсказке кнопки.
        ToolTipService.SetToolTip(ShelfReminderButton, enabled ? tooltip : null);
        // Screen readers always get help text: the part list when on, otherwise the summary text.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(ShelfReminderButton, enabled ? tooltip : ShelfReminderExample.Text);
    }

#if OLDER_REPEAT // empty older copy; the handler is in MainWindow.PreviewAndShelfReminder.xaml.cs (README)
    private void ShelfReminderButton_Click(object sender, RoutedEventArgs e)
    {
    }
#endif

    private void ResetHelperWindowPlace()
    {
        // Без сохранённого места сброс ничего не меняет — запись/лог были бы ложью.
        var reminder = _settingsService.Settings.ShelfReminder;
        // A position with either coordinate set is enough for the reset to run.
        if (reminder.X is null && reminder.Y is null) return;
        reminder.X = null;
        reminder.Y = null;
        // The event is logged before saving, so it appears even if the save throws.
        DiagLog.Event("SHELF.SETTING", "part=place reset=1");
        SaveSettings();
        _helperWindow?.UpdateView();
    }

    /// <summary>
    /// Makes the helper window once and hands it both Ozon panel services; it keeps its place in
    /// the shelf reminder settings and goes with the main window.
    /// </summary>
    private void InitHelperWindow()
    {
        _helperWindow = new pridevio.Windows.HelperWindow(_ozonMonitorService?.ShelfTasks, _ozonMonitorService?.PackPanel,
            () => _settingsService.Settings.ShelfReminder, SaveSettings);
        Closed += (_, _) => _helperWindow.Dispose();
    }
}
