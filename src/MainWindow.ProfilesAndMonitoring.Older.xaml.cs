/*
 * Manages the main window's title bar, the profile selector and the start, stop and event handling
 * of the Wildberries and Ozon monitors. The title bar is themed, and its drag region is sized from
 * the caption-button inset and the DPI scale. InitializeUI fills every control from the saved
 * settings. Choosing a profile stops any running capture and both monitors, resets per-session
 * state, saves the profile and rebuilds the card layout through ApplyProfileUI. Monitor events can
 * arrive off the UI thread, so each handler queues its control updates through _ui.TryEnqueue.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace pridevio;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// Makes TitleBarDragRegion the drag area and widens the right-hand column so content stays
    /// clear of the caption buttons. It returns quietly until XamlRoot, the named elements and
    /// title bar customization are all available, and it swallows every exception, so calling it
    /// early or repeatedly does no harm.
    /// </summary>
    private void ConfigureDragRegion()
    {
        try
        {
            if (Content?.XamlRoot == null || TitleBarDragRegion == null || TitleBarRightInsetColumn == null)
            {
                return;
            }

            var appWindow = GetAppWindow();
            var titleBar = appWindow?.TitleBar;
            if (titleBar == null || !AppWindowTitleBar.IsCustomizationSupported())
            {
                return;
            }

            // SetTitleBar runs only once per window; the _titleBarInitialized latch stops later
            // calls from setting it again.
            if (!_titleBarInitialized)
            {
                SetTitleBar(TitleBarDragRegion);
                _titleBarInitialized = true;
            }

            // Fall back to the window DPI while XamlRoot.RasterizationScale is not yet finite.
            var scale = Content.XamlRoot.RasterizationScale;
            if (!double.IsFinite(scale) || scale <= 0)
            {
                scale = DpiHelper.GetWindowDpiScale(this);
            }

            // RightInset comes in physical pixels, and dividing by the scale turns it into
            // effective pixels. For example, 276 px at scale 1.5 gives 184. Math.Max keeps a tiny
            // or zero scale from blowing the result up.
            var rightInset = titleBar.RightInset / Math.Max(0.1, scale);

            // Only update the column when the caption geometry changes.
            var requiredWidth = Math.Max(180, rightInset + 12);
            // With a 184 inset the required width is max(180, 196) = 196. A change of 1 or less
            // from the last applied width is ignored, so sub-pixel jitter does not keep resetting
            // the column and triggering layout.
            if (Math.Abs(requiredWidth - _lastRightInsetWidth) > 1)
            {
                _lastRightInsetWidth = requiredWidth;
                TitleBarRightInsetColumn.Width = new GridLength(requiredWidth);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Extends the content into the title bar and picks caption colours that contrast with the
    /// current theme. The two attributes make the debugger treat this method as non-user code, so
    /// exceptions caught here do not stop a debugging session.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerDisableUserUnhandledExceptions]
    private void ConfigureTitleBar()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null) return;

            var titleBar = appWindow.TitleBar;
            if (titleBar == null) return;

            // Resolve the title bar colors from the actual theme and keep the
            // caption controls readable in the inactive window state.
            bool useDarkTitleBarColors;
            try
            {
                // MainGrid can still be null this early, and then the theme is taken as Default,
                // which falls through to the system palette check below.
                var theme = MainGrid?.ActualTheme ?? ElementTheme.Default;
                if (theme == ElementTheme.Dark)
                {
                    useDarkTitleBarColors = true;
                }
                else if (theme == ElementTheme.Light)
                {
                    useDarkTitleBarColors = false;
                }
                else
                {
                    // Default follows the OS; evaluate the system palette here.
                    var uiSettings = new UISettings();
                    var bgColor = uiSettings.GetColorValue(UIColorType.Background);
                    // The channel sum runs from 0 to 765, and 382 is just under half of that. A
                    // background of (32, 32, 32) sums to 96 and selects dark colours, while white
                    // sums to 765 and selects light colours.
                    useDarkTitleBarColors = (bgColor.R + bgColor.G + bgColor.B) < 382;
                }
            }
            catch (Exception)
            {
                // If the theme or palette cannot be read, the light scheme with black captions is
                // used.
                useDarkTitleBarColors = false;
            }

            // This is set before the colours so that the transparent backgrounds below let the
            // window content show through behind the caption buttons.
            titleBar.ExtendsContentIntoTitleBar = true;

            if (useDarkTitleBarColors)
            {
                titleBar.ForegroundColor = Colors.White;
                titleBar.BackgroundColor = Colors.Transparent;
                titleBar.ButtonForegroundColor = Colors.White;
                titleBar.ButtonBackgroundColor = Colors.Transparent;
                titleBar.ButtonHoverForegroundColor = Colors.White;
                // Hover and pressed states use white at alpha 30 and alpha 20, a faint overlay
                // that works on any dark background.
                titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(30, 255, 255, 255);
                titleBar.ButtonPressedForegroundColor = Colors.White;
                titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(20, 255, 255, 255);
                // In the inactive window state the captions turn mid-grey (160) instead of white,
                // so they look dimmed but stay readable.
                titleBar.InactiveForegroundColor = ColorHelper.FromArgb(255, 160, 160, 160);
                titleBar.InactiveBackgroundColor = Colors.Transparent;
                titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 160, 160, 160);
                titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            }
            else
            {
                titleBar.ForegroundColor = Colors.Black;
                titleBar.BackgroundColor = Colors.Transparent;
                titleBar.ButtonForegroundColor = Colors.Black;
                titleBar.ButtonBackgroundColor = Colors.Transparent;
                titleBar.ButtonHoverForegroundColor = Colors.Black;
                // In the light scheme, hover and pressed states use black at alpha 30 and alpha
                // 20.
                titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(30, 0, 0, 0);
                titleBar.ButtonPressedForegroundColor = Colors.Black;
                titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(20, 0, 0, 0);
                // The light scheme dims inactive captions to a darker grey (99), so they stay
                // legible on a light background.
                titleBar.InactiveForegroundColor = ColorHelper.FromArgb(255, 99, 99, 99);
                titleBar.InactiveBackgroundColor = Colors.Transparent;
                titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 99, 99, 99);
                titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Prefers the Window.AppWindow property. If that property throws or returns null, the method
    /// resolves the window handle to a WindowId and looks the AppWindow up from that. It returns
    /// null when the handle or id is zero or the lookup throws, so callers must check for null.
    /// </summary>
    private AppWindow? GetAppWindow()
    {
        try
        {
            var appWindow = AppWindow;
            if (appWindow != null)
            {
                return appWindow;
            }
        }
        catch (Exception)
        {
        }

        var windowHandle = WindowNative.GetWindowHandle(this);
        if (windowHandle == IntPtr.Zero)
        {
            return null;
        }

        var windowId = Win32Interop.GetWindowIdFromWindow(windowHandle);
        if (windowId.Value == 0)
        {
            return null;
        }

        try
        {
            return AppWindow.GetFromWindowId(windowId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order matters here: the combo boxes are populated before their Sync calls select a value,
    /// and the TextChanged handlers are attached only after the initial width and height text is
    /// set. That way, loading the settings does not fire CustomSizeTextChanged.
    /// </summary>
    private void InitializeUI()
    {
        LoadProfileComboBox();
        LoadPrinters();
        PopulatePrintSpeedModeComboBox();
        SyncPrintSpeedModeComboBox();
        LoadSizePresets();
        PopulateOrientationComboBox();
        SyncOrientationControls();
        PopulateLabelAppearanceControls();
        UpdateControlButtonState();

        // Set initial custom size values
        WidthNumberBox.Text = _printService.Settings.LabelWidthMm.ToString();
        HeightNumberBox.Text = _printService.Settings.LabelHeightMm.ToString();
        WidthNumberBox.TextChanged += CustomSizeTextChanged;
        HeightNumberBox.TextChanged += CustomSizeTextChanged;

        // The filter limits and the Ozon QR toggle are read from the settings service, while the
        // label size above comes from the print service's own settings.
        var filter = _settingsService.Settings.PrintFilterSettings;
        MinPrintNumberBox.Text = filter.MinPrintNumber.ToString();
        MaxPrintNumberBox.Text = filter.MaxPrintNumber.ToString();

        SyncIgnoreHyphenToggle(_settingsService.Settings.SelectedProfile);

        PrintOzonQrToggle.IsOn = filter.PrintOzonQr;

        // The filter toggle states are refreshed only after every filter value has been loaded.
        UpdateFilterToggleStates();
        IgnoreHyphenText.Text = GetString("MainWindow_IgnoreHyphenLabel");
        IgnoreHyphenExample.Text = GetString("MainWindow_IgnoreHyphenExample");
        UpdateOzonLabelTexts();
        UpdateAutomationNames();
        RefreshTsplSupportAsync();
    }

    /// <summary>
    /// Rebuilds the profile list and selects the saved profile. _isLoadingProfile is raised around
    /// Clear, Add and the SelectedIndex change so that ProfileComboBox_SelectionChanged ignores
    /// these programmatic changes and does not treat them as a profile switch.
    /// </summary>
    private void LoadProfileComboBox()
    {
        ProfileCardTitle.Text = Messages.Profile.CardTitle;
        ProfileComboBox.PlaceholderText = Messages.Profile.SelectPlaceholder;
        // The ComboBox is visually labeled by the card header (ProfileCardTitle),
        // so give it the same accessible name explicitly; otherwise screen readers
        // fall back to the text of the selected item.
        AutomationProperties.SetName(ProfileComboBox, Messages.Profile.CardTitle);
        _isLoadingProfile = true;
        ProfileComboBox.Items.Clear();

        // Tag = stable identifier; Content = localized display string. Tag is
        // resolved back to the enum in ProfileComboBox_SelectionChanged, so
        // localizing Content doesn't break the dispatch.
        var manual = new ComboBoxItem { Content = Messages.Profile.ManualTitle, Tag = ProfileType.Manual };
        var wb = new ComboBoxItem { Content = Messages.Profile.WildberriesTitle, Tag = ProfileType.Wildberries };
        var ozon = new ComboBoxItem { Content = Messages.Profile.OzonTitle, Tag = ProfileType.Ozon };
        var ym = new ComboBoxItem { Content = Messages.Profile.YandexMarketTitle, Tag = ProfileType.YandexMarket };
        
        // The order of the Add calls sets the indices used by the switch below: Manual 0,
        // Wildberries 1, Ozon 2, YandexMarket 3.
        ProfileComboBox.Items.Add(manual);
        ProfileComboBox.Items.Add(wb);
        ProfileComboBox.Items.Add(ozon);
        ProfileComboBox.Items.Add(ym);

        var selected = _settingsService.Settings.SelectedProfile;
        // Any other saved value, such as ProfileType.None, maps to -1. That leaves nothing
        // selected, so the placeholder text shows.
        ProfileComboBox.SelectedIndex = selected switch
        {
            ProfileType.Wildberries => 1,
            ProfileType.Ozon => 2,
            ProfileType.YandexMarket => 3,
            ProfileType.Manual => 0,
            _ => -1
        };
        _isLoadingProfile = false;
    }

    /// <summary>
    /// Handles a profile switch by the operator. It stops all capture and monitoring, clears
    /// per-session state, persists the new profile and then re-applies the UI and the capture
    /// settings.
    /// </summary>
    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes fired during window initialization or while LoadProfileComboBox
        // refills the list are ignored.
        if (_isInitializing || _isLoadingProfile) return;

        // Only items whose Tag holds a ProfileType take part in the switch, so the localized
        // Content is never parsed.
        if (ProfileComboBox.SelectedItem is ComboBoxItem item
            && item.Tag is ProfileType profile)
        {
            var previousProfile = _settingsService.Settings.SelectedProfile;
            if (DiagLog.Enabled)
            {
                DiagLog.Event("UI.PROFILE",
                    new DiagFields()
                        .Add("from", DiagProfileCode(previousProfile))
                        .Add("to", DiagProfileCode(profile))
                        .Add("was_running", IsActiveProfileRunning()));
            }
            // Stop services cleanly before switching profile
            try
            {
                // Each stop call has its own try block, so a failure in one service still lets the
                // others stop and the switch go ahead.
                if (_captureService.IsCapturing) _captureService.StopCapture();
            }
            catch (Exception)
            {
            }
            try
            {
                if (_wbMonitorService?.IsMonitoring == true) _wbMonitorService.StopMonitoring();
            }
            catch (Exception)
            {
            }
            try
            {
                if (_ozonMonitorService?.IsMonitoring == true) _ozonMonitorService.StopMonitoring();
            }
            catch (Exception)
            {
            }
            // Session state from the old profile is cleared. The activity timestamp is zeroed with
            // Interlocked because it is written through an atomic exchange rather than a plain
            // assignment.
            _bootAutoStartPending = false;
            _currentRecognizedNumber = "";
            _captureNotResumedNotice = false;
            System.Threading.Interlocked.Exchange(ref _lastOperatorActivityTicks, 0);

            _settingsService.Settings.SelectedProfile = profile;
            SyncBridgeMarketplace();
            // AutoStartCapture is cleared for every marketplace profile and for any real change of
            // profile. It survives only when Manual is selected again while Manual was already the
            // profile.
            if (profile is ProfileType.Wildberries or ProfileType.Ozon or ProfileType.YandexMarket
                || previousProfile != profile)
            {
                _settingsService.Settings.AutoStartCapture = false;
            }
            // The setting is saved before ApplyProfileUI, so the persisted profile already matches
            // what the UI shows.
            _settingsService.Save();
            ApplyProfileUI(profile);
            try
            {
                // Print and capture settings are pushed only when capture is supported, and
                // failures there do not undo the profile switch.
                if (IsCaptureSupported)
                {
                    _settingsService.ApplySettings(_printService, _captureService);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Shows or hides cards and rows for the given profile, refreshes every dependent control and
    /// then forces a responsive layout pass and a height re-fit.
    /// </summary>
    private void ApplyProfileUI(ProfileType profile)
    {
        bool isProfileActive = profile != ProfileType.None;
        bool isManual = profile == ProfileType.Manual;
        bool isWb = profile == ProfileType.Wildberries;
        bool isOzon = profile == ProfileType.Ozon;
        bool isYm = profile == ProfileType.YandexMarket;

        // The capture card exists only in the Manual profile, while the hotkeys card is always
        // shown.
        CaptureCard.Visibility = isManual ? Visibility.Visible : Visibility.Collapsed;
        HotkeysCard.Visibility = Visibility.Visible;
        // hide the ignore hyphens row in wb and ym, show it everywhere else
        IgnoreHyphenRow.Visibility = (isWb || isYm) ? Visibility.Collapsed : Visibility.Visible;
        SyncIgnoreHyphenToggle(profile);
        UpdateAcceptanceTimeHint(profile);

        // only display printing ozon qr label in ozon profile
        PrintOzonQrRow.Visibility = isOzon ? Visibility.Visible : Visibility.Collapsed;

        LayoutControlRow();
        StartStopButton.Visibility = Visibility.Visible;

        // Two columns once MainGrid is wide enough. Before the first layout pass
        // ActualWidth is 0, so the single-column layout is used.
        ApplyCardLayout(MainGrid.ActualWidth >= TwoColumnCardsThresholdEpx, isManual);

        PrintSpeedModeLabel.Visibility = Visibility.Collapsed;
        PrintSpeedModeComboBox.Visibility = Visibility.Visible;
        PrintSpeedModeStatusText.Visibility = Visibility.Visible;
        // The speed-mode selector stays visible for every profile but is disabled when no profile
        // is chosen.
        PrintSpeedModeComboBox.IsEnabled = isProfileActive;

        UpdateOzonInstallPanel();

        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
        SyncPrintSpeedModeComboBox();
        UpdateHotKeyTexts();
        RefreshTsplSupportAsync();

        // Flip the wide-mode latch and clear the responsive state so the
        // layout is re-applied, then request a fresh fit.
        _wasWideMode = !_wasWideMode;
        _currentResponsiveState = string.Empty;
        try { UpdateResponsiveStates(MainGrid.ActualWidth); }
        catch { /* layout may not be ready yet */ }
        // This is the same forced re-fit that ControlCard_SizeChanged requests, so the window
        // height follows the cards that were just shown or hidden.
        ScheduleAutoFitHeight(force: true);
    }


    /// <summary>
    /// Places the status text above Start/Stop and the profile panel beside the button.
    /// </summary>
    private void LayoutControlRow()
    {
        // If any of the three elements is missing, nothing is moved.
        if (StartStopButton == null || StatusTextBlock == null || HeaderProfilePanel == null) return;

        // In the resulting grid, row 0 holds the status text across all three columns, and row 1
        // holds Start/Stop in column 0 and the profile panel across columns 1 and 2.
        Grid.SetRow(StatusTextBlock, 0);
        Grid.SetColumn(StatusTextBlock, 0);
        Grid.SetColumnSpan(StatusTextBlock, 3);
        StatusTextBlock.VerticalAlignment = VerticalAlignment.Center;
        // Tight gap above Start/Stop.
        StatusTextBlock.Margin = new Thickness(0, 0, 0, 2);

        Grid.SetRow(StartStopButton, 1);
        Grid.SetColumn(StartStopButton, 0);
        StartStopButton.HorizontalAlignment = HorizontalAlignment.Left;
        StartStopButton.Margin = new Thickness(0, 4, 0, 0);

        Grid.SetRow(HeaderProfilePanel, 1);
        Grid.SetColumn(HeaderProfilePanel, 1);
        Grid.SetColumnSpan(HeaderProfilePanel, 2);
    }

    /// <summary>
    /// Puts each card into MainGrid's row and column layout. The capture card is placed only in
    /// Manual, where it is the only visible card besides the other three.
    /// </summary>
    private void ApplyCardLayout(bool twoColumns, bool isManual)
    {
        // In one-column Manual mode the capture card takes row 0 and the other cards move down.
        int row0 = isManual ? 1 : 0;

        // In two-column Manual mode, capture and printer sit side by side in row 0, and label size
        // and hotkeys take rows 1 and 2 at full width.
        if (twoColumns && isManual)
        {
            PlaceCard(CaptureCard, 0, 0, 1, 1);
            PlaceCard(PrinterCard, 0, 1, 1, 1);
            PlaceCard(LabelSizeCard, 1, 0, 2, 1);
            PlaceCard(HotkeysCard, 2, 0, 2, 1);
            return;
        }

        // In two-column mode without capture, printer and hotkeys share row 0 and label size fills
        // row 1.
        if (twoColumns)
        {
            PlaceCard(PrinterCard, 0, 0, 1, 1);
            PlaceCard(HotkeysCard, 0, 1, 1, 1);
            PlaceCard(LabelSizeCard, 1, 0, 2, 1);
            return;
        }

        if (isManual)
        {
            PlaceCard(CaptureCard, 0, 0, 2, 1);
        }
        // In single-column mode, Manual gives capture 0, printer 1, label size 2 and hotkeys 3.
        // Other profiles use printer 0, label size 1 and hotkeys 2.
        PlaceCard(PrinterCard, row0, 0, 2, 1);
        PlaceCard(LabelSizeCard, row0 + 1, 0, 2, 1);
        PlaceCard(HotkeysCard, row0 + 2, 0, 2, 1);
    }

    // WB monitoring methods
    private void StartWbMonitoring()
    {
        // The pending boot auto-start is cancelled even if the start is then blocked, so a refused
        // start cannot be retried automatically later.
        _bootAutoStartPending = false;
        if (BlockIfNotOperational())
        {
            LogMonitorAction("start", "wb", "blocked");
            return;
        }
        // Starting monitoring is an explicit operator action, so the boot-time
        // one-shot bit is no longer needed. Clear it so it can't fire later and
        // start a session the operator stopped.
        if (_settingsService.Settings.AutoStartCapture)
        {
            _settingsService.Settings.AutoStartCapture = false;
            _settingsService.Save();
        }
        // IsMonitoring is read after the call, so the log records whether the start actually took
        // effect rather than just that it was requested.
        _wbMonitorService?.StartMonitoring();
        LogMonitorAction("start", "wb", _wbMonitorService?.IsMonitoring == true ? "started" : "not-started");
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    private void StopWbMonitoring()
    {
        _bootAutoStartPending = false;
        // The running state is captured before stopping, so the log can tell a real stop apart
        // from a stop request while nothing was running.
        bool wasRunning = _wbMonitorService?.IsMonitoring == true;
        _wbMonitorService?.StopMonitoring();
        LogMonitorAction("stop", "wb", wasRunning ? "stopped" : "not-running");
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    // Ozon monitoring methods
    private void StartOzonMonitoring()
    {
        _bootAutoStartPending = false;
        // Ozon actions are logged under the tag "bridge". Like the WB start, a blocked start
        // returns before any settings change.
        if (BlockIfNotOperational())
        {
            LogMonitorAction("start", "bridge", "blocked");
            return;
        }
        // A null service also fails this check. The operator then sees the service status, or the
        // browser-not-detected text when there is no service, and the install panel and buttons
        // are refreshed to match.
        if (_ozonMonitorService?.CanStartMonitoring != true)
        {
            LogMonitorAction("start", "bridge", "not-ready");
            StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText() ?? BridgeStrings.StatusBrowserNotDetected;
            UpdateOzonInstallPanel();
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
            return;
        }
        // Explicit user start — discard any pending boot/env-triggered resume.
        if (_settingsService.Settings.AutoStartCapture)
        {
            _settingsService.Settings.AutoStartCapture = false;
            _settingsService.Save();
        }
        // A number left over from an earlier session is cleared before the new one starts.
        _currentRecognizedNumber = string.Empty;
        _ozonMonitorService?.StartMonitoring();
        LogMonitorAction("start", "bridge", _ozonMonitorService?.IsMonitoring == true ? "started" : "not-started");
        UpdateCaptureStatus();
        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    private void StopOzonMonitoring()
    {
        _bootAutoStartPending = false;
        _currentRecognizedNumber = string.Empty;
        bool wasRunning = _ozonMonitorService?.IsMonitoring == true;
        _ozonMonitorService?.StopMonitoring();
        LogMonitorAction("stop", "bridge", wasRunning ? "stopped" : "not-running");
        UpdateCaptureStatus();
        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    /// <summary>
    /// Operator activity is noted on the thread that raised the event, and only the UI updates are
    /// queued. If TryEnqueue fails, that update is dropped.
    /// </summary>
    private void WbMonitorService_NumberDetected(object? sender, string number)
    {
        NoteOperatorActivity();
        _ = _ui.TryEnqueue(() =>
        {
            _currentRecognizedNumber = number;
            StatusTextBlock.Text = string.Format(Messages.WbMonitor.CellFound, number);
        });
    }

    private void WbMonitorService_StatusChanged(object? sender, string status)
    {
        // Every WB status change also retries the boot auto-start, tagged autostart-env. The
        // button state is refreshed only while Wildberries is the selected profile.
        _ = _ui.TryEnqueue(() =>
        {
            StatusTextBlock.Text = status;
            if (IsWildberriesProfile())
            {
                UpdateControlButtonState();
            }
            TryBootAutoStart("autostart-env");
        });
    }

    /// <summary>
    /// Refreshes the button and tray state on the UI thread whenever WB monitoring starts.
    /// </summary>
    private void WbMonitorService_MonitoringStarted(object? sender, EventArgs e)
    {
        _ = _ui.TryEnqueue(() =>
        {
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        });
    }

    private void OzonMonitorService_NumberDetected(object? sender, string number)
    {
        NoteOperatorActivity();
        _ = _ui.TryEnqueue(() =>
        {
            // The number is stored even when another profile is selected, but the status text
            // changes only in the bridge profile.
            _currentRecognizedNumber = number;
            if (IsBridgeProfile())
            {
                StatusTextBlock.Text = string.Format(BridgeStrings.CellFound, number);
                UpdateCaptureStatus();
            }
        });
    }

    /// <summary>
    /// In this handler the Ozon status and the boot auto-start retry both apply only in the bridge
    /// profile, so events from an inactive monitor cannot change the status line.
    /// </summary>
    private void OzonMonitorService_StatusChanged(object? sender, string status)
    {
        _ = _ui.TryEnqueue(() =>
        {
            if (IsBridgeProfile())
            {
                StatusTextBlock.Text = status;
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                TryBootAutoStart("autostart-bridge");
            }
        });
    }

    private void OzonMonitorService_MonitoringStarted(object? sender, EventArgs e)
    {
        _ = _ui.TryEnqueue(() =>
        {
            if (IsBridgeProfile())
            {
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                UpdateTrayStateForCurrentProfile();
            }
        });
    }

    /// <summary>
    /// Refreshes the bridge status, install panel, buttons and tray once Ozon monitoring stops, but
    /// only if the bridge profile is still selected.
    /// </summary>
    private void OzonMonitorService_MonitoringStopped(object? sender, EventArgs e)
    {
        _ = _ui.TryEnqueue(() =>
        {
            if (IsBridgeProfile())
            {
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                UpdateTrayStateForCurrentProfile();
            }
        });
    }

    /// <summary>
    /// The null checks let this run before the services or controls exist. The button is shown and
    /// enabled only in the bridge profile when the service reports an install flow, and its text,
    /// tooltip and accessible name are refreshed only while it is visible.
    /// </summary>
    private void UpdateOzonInstallPanel()
    {
        if (InstallOzonExtensionButton == null || _ozonMonitorService == null || _settingsService == null)
            return;

        bool visible = IsBridgeProfile() && _ozonMonitorService.IsInstallFlowAvailable;

        InstallOzonExtensionButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        InstallOzonExtensionButton.IsEnabled = visible;

        if (visible)
        {
            var buttonText = _ozonMonitorService.GetInstallButtonText();
            var helpText = _ozonMonitorService.GetInstallHintText();
            InstallOzonExtensionButtonText.Text = buttonText;
            ToolTipService.SetToolTip(InstallOzonExtensionButton, helpText);
            AutomationProperties.SetName(InstallOzonExtensionButton, buttonText);
            AutomationProperties.SetHelpText(InstallOzonExtensionButton, helpText);
        }

    }


    // Re-fit on any noticeable card height change.
    private void ControlCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The first layout, where PreviousSize is 0, is skipped. A change from 300 to 305 is
        // ignored, while a change from 300 to 312 forces a re-fit.
        if (e.PreviousSize.Height > 0
            && Math.Abs(e.NewSize.Height - e.PreviousSize.Height) >= 8)
            ScheduleAutoFitHeight(force: true);
    }


    /// <summary>
    /// Launches a browser executable with the extension store address, using a request from the
    /// Ozon service. A null request means no install is possible, so the current status is shown
    /// and the panel is refreshed instead.
    /// </summary>
    private void InstallOzonExtensionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var request = _ozonMonitorService?.CreateInstallRequest();
            if (request == null)
            {
                StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText() ?? BridgeStrings.StatusBrowserNotDetected;
                UpdateOzonInstallPanel();
                return;
            }

            // With UseShellExecute off, ExecutablePath must name a program that can be run
            // directly rather than a document or URL.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = request.ExecutablePath,
                UseShellExecute = false
            };

            // The profile switch is added only when a directory is given. ArgumentList quotes each
            // entry on its own, so a name containing spaces stays a single argument.
            if (!string.IsNullOrWhiteSpace(request.ProfileDirectory))
            {
                psi.ArgumentList.Add($"--profile-directory={request.ProfileDirectory}");
            }

            psi.ArgumentList.Add(request.StoreUrl);
            System.Diagnostics.Process.Start(psi);

            StatusTextBlock.Text = _ozonMonitorService?.GetLaunchStatusText() ?? BridgeStrings.StatusLaunching;
            UpdateOzonInstallPanel();
        }
        catch (Exception ex)
        {
            // Any launch failure, including a missing executable, is reported in the status line
            // through the capture error resource string.
            StatusTextBlock.Text = FormatString("MainWindow_ErrorStartingCapture", ex.Message);
        }
    }

    /// <summary>
    /// Unlike the Ozon handlers, this one refreshes the buttons and tray without checking which
    /// profile is selected.
    /// </summary>
    private void WbMonitorService_MonitoringStopped(object? sender, EventArgs e)
    {
        _ = _ui.TryEnqueue(() =>
        {
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        });
    }
}
