/*
 * Drives the main window's title bar, profile selector, card arrangement and the start and stop
 * paths for Wildberries screen monitoring and the browser-extension bridge. Choosing a profile in
 * the combo box stops every running capture and monitor, resets per-profile state and saves the
 * choice. It then rebuilds the visible UI through ApplyProfileUI, which lays out the cards and
 * refreshes the buttons, hotkeys and tray state. Monitor service events arrive on whatever thread
 * raised them and are queued through _ui.TryEnqueue before they touch controls. Shared fields such
 * as _bootAutoStartPending, _currentRecognizedNumber and the AutoStartCapture setting are cleared
 * by explicit starts, stops and profile switches, and the title-bar code gives up silently when no
 * AppWindow is available.
 */
using Windows.System;
using Windows.UI.Popups;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using System;
using System.Linq;
using System.Windows.Forms;
using WinRT.Interop;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sizes the right-hand title bar column so the draggable region stays clear of the system
    /// caption buttons. Every failure, including content that has not loaded yet, returns quietly,
    /// so calling it early does no harm.
    /// </summary>
    private void ConfigureDragRegion()
    {
        try
        {
            // Without a XamlRoot there is no rasterization scale to convert the inset, so nothing
            // is done until content is loaded.
            if (Content?.XamlRoot == null ||
                TitleBarDragRegion == null ||
                TitleBarRightInsetColumn == null)
            {
                return;
            }

            var appWindow = GetAppWindow();
            if (appWindow?.TitleBar == null || !AppWindowTitleBar.IsCustomizationSupported())
            {
                return;
            }

            // SetTitleBar runs only once; after that, _titleBarInitialized limits later calls to
            // the width update.
            if (!_titleBarInitialized)
            {
                SetTitleBar(TitleBarDragRegion);
                _titleBarInitialized = true;
            }

            // Before the first layout pass RasterizationScale can be 0 or not finite, so the
            // window's Win32 DPI scale is used in that case.
            double rasterizationScale = Content.XamlRoot.RasterizationScale;
            if (!double.IsFinite(rasterizationScale) || rasterizationScale <= 0)
                rasterizationScale = pridevio.Helpers.DpiHelper.GetWindowDpiScale(this);

            // RightInset is in physical pixels while GridLength takes effective pixels, hence the
            // division; Math.Max(0.1, …) keeps a bad scale from dividing by zero. Example: an
            // inset of 276 px at scale 1.5 gives 184 epx, and with the 12 epx margin that is 196,
            // above the 180 floor. At scale 1.0 an inset of 138 gives 150, so the 180 floor wins.
            var rightInset = appWindow.TitleBar.RightInset / Math.Max(0.1, rasterizationScale);
            var desiredWidth = Math.Max(180, rightInset + 12);

            // Differences of 1 epx or less are dropped, so rounding jitter between DPI readings
            // does not reassign the column width and force another layout pass.
            if (Math.Abs(desiredWidth - _lastRightInsetWidth) <= 1)
            {
                return;
            }

            _lastRightInsetWidth = desiredWidth;
            TitleBarRightInsetColumn.Width = new GridLength(desiredWidth);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Colours the caption text and buttons for the current theme after extending content into the
    /// title bar. Any exception leaves the colours that were already set.
    /// </summary>
    private void ConfigureTitleBar()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null)
            {
                return;
            }

            var titleBar = appWindow.TitleBar;
            if (titleBar == null)
            {
                return;
            }

            bool isDarkTheme;
            try
            {
                // Default is reached when MainGrid is null, among other cases; the system
                // background colour decides then.
                var currentTheme = MainGrid?.ActualTheme ?? ElementTheme.Default;
                if (currentTheme == ElementTheme.Dark)
                    isDarkTheme = true;
                else if (currentTheme == ElementTheme.Light)
                    isDarkTheme = false;
                else
                {
                    // Auto theme, fall back to system settings.
                    var uiSettings = new global::Windows.UI.ViewManagement.UISettings();
                    var background = uiSettings.GetColorValue(global::Windows.UI.ViewManagement.UIColorType.Background);
                    // The channel sum runs from 0 to 765, and anything under 382, about half of
                    // that, counts as dark. Black sums to 0 and is dark, white sums to 765 and is
                    // light, and mid-grey 128,128,128 sums to 384 and is treated as light.
                    isDarkTheme = ((int)background.R + background.G + background.B) < 382;
                }
            }
            catch (Exception)
            {
                // If reading the theme or UISettings throws, the light palette is used.
                isDarkTheme = false;
            }

            // Extending content into the title bar lets the transparent backgrounds set below show
            // the window's own backdrop behind the caption area.
            titleBar.ExtendsContentIntoTitleBar = true;

            if (isDarkTheme)
            {
                // Dark theme: use white buttons with a dark backdrop.
                titleBar.ForegroundColor = Colors.White;
                titleBar.BackgroundColor = Colors.Transparent;

                titleBar.ButtonForegroundColor = Colors.White;
                titleBar.ButtonBackgroundColor = Colors.Transparent;

                titleBar.ButtonHoverForegroundColor = Colors.White;
                // Hover uses a white overlay at alpha 30 and pressed uses alpha 20, so the pressed
                // state is a fainter overlay while the glyphs stay white.
                titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(30, 255, 255, 255);

                titleBar.ButtonPressedForegroundColor = Colors.White;
                titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(20, 255, 255, 255);

                // Grey 160 for the inactive caption text and buttons makes loss of focus visible
                // against the white active state.
                titleBar.InactiveForegroundColor = ColorHelper.FromArgb(255, 160, 160, 160);
                titleBar.InactiveBackgroundColor = Colors.Transparent;
                titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 160, 160, 160);
                titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            }
            else
            {
                // Light theme: use black buttons with a light backdrop.
                titleBar.ForegroundColor = Colors.Black;
                titleBar.BackgroundColor = Colors.Transparent;

                titleBar.ButtonForegroundColor = Colors.Black;
                titleBar.ButtonBackgroundColor = Colors.Transparent;

                titleBar.ButtonHoverForegroundColor = Colors.Black;
                // Mirrors the dark branch with black overlays: alpha 30 on hover and 20 when
                // pressed.
                titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(30, 0, 0, 0);

                titleBar.ButtonPressedForegroundColor = Colors.Black;
                titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(20, 0, 0, 0);

                // Grey 99 for inactive captions keeps contrast on a light backdrop while differing
                // from the active black.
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
    /// Prefers the Window.AppWindow property and falls back to the HWND route when it is null or
    /// throws. It returns null rather than throwing, so callers can simply return.
    /// </summary>
    private AppWindow? GetAppWindow()
    {
        try
        {
            var appWindow = this.AppWindow;
            if (appWindow != null)
            {
                return appWindow;
            }
        }
        catch (Exception)
        {
        }

        // The fallback goes from HWND to WindowId to AppWindow.GetFromWindowId; a zero handle or a
        // zero id means there is no native window to ask.
        var hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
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
    /// Fills the main controls from the print and settings services in a single pass, ending with
    /// the profile-independent strings and automation names.
    /// </summary>
    private void InitializeUI()
    {
        // Localize profile selector.
        LoadProfileComboBox();

        // Load printers.
        LoadPrinters();

        // Print speed mode.
        PopulatePrintSpeedModeComboBox();
        SyncPrintSpeedModeComboBox();

        // Load size presets.
        LoadSizePresets();

        // Layout.
        PopulateOrientationComboBox();
        SyncOrientationControls();
        PopulateLabelAppearanceControls();

        UpdateControlButtonState();

        // Custom dimensions.
        WidthNumberBox.Text = _printService.Settings.LabelWidthMm.ToString();
        HeightNumberBox.Text = _printService.Settings.LabelHeightMm.ToString();
        WidthNumberBox.TextChanged += CustomSizeTextChanged;
        HeightNumberBox.TextChanged += CustomSizeTextChanged;

        // Print filter settings.
        var filterSettings = _settingsService.Settings.PrintFilterSettings;
        MinPrintNumberBox.Text = filterSettings.MinPrintNumber.ToString();
        MaxPrintNumberBox.Text = filterSettings.MaxPrintNumber.ToString();
        SyncIgnoreHyphenToggle(HyphenRuleProfile());
        PrintOzonQrToggle.IsOn = filterSettings.PrintOzonQr;
        UpdateFilterToggleStates();

        // Localize the strings.
        IgnoreHyphenText.Text = IgnoreHyphenLabelText();
        IgnoreHyphenExample.Text = GetString("MainWindow_IgnoreHyphenExample");
        UpdateOzonLabelTexts();

        // Accessibility names keyed off UI culture.
        UpdateAutomationNames();

        // Detect TSPL-capable printers.
        RefreshTsplSupportAsync(false);
    }

    #region Profiles.

    /// <summary>
    /// Rebuilds the profile list from localized strings and selects the saved profile.
    /// _isLoadingProfile is held true the whole time, so ProfileComboBox_SelectionChanged ignores
    /// the SelectedIndex change made here.
    /// </summary>
    private void LoadProfileComboBox()
    {
        ProfileCardTitle.Text = Messages.Profile.CardTitle;
        ProfileComboBox.PlaceholderText = Messages.Profile.SelectPlaceholder;

        // Name the box for accessibility and tooltips.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(ProfileComboBox, Messages.Profile.CardTitle);
        ToolTipService.SetToolTip(ProfileComboBox, Messages.Profile.CardTitle);

        // Populate the list.
        _isLoadingProfile = true;
        ProfileComboBox.Items.Clear();

        // Each item carries its ProfileType in Tag, which is what the selection handler reads;
        // Content is only display text.
        var manualItem = new ComboBoxItem { Content = Messages.Profile.ManualTitle, Tag = ProfileType.Manual };
        var wbItem = new ComboBoxItem { Content = Messages.Profile.WildberriesTitle, Tag = ProfileType.Wildberries };
        var ozonItem = new ComboBoxItem { Content = Messages.Profile.OzonTitle, Tag = ProfileType.Ozon };
        var ymItem = new ComboBoxItem { Content = Messages.Profile.YandexMarketTitle, Tag = ProfileType.YandexMarket };
        var avitoItem = new ComboBoxItem { Content = Messages.Profile.AvitoTitle, Tag = ProfileType.Avito };

        ProfileComboBox.Items.Add(manualItem);
        ProfileComboBox.Items.Add(wbItem);
        ProfileComboBox.Items.Add(ozonItem);
        ProfileComboBox.Items.Add(ymItem);
        ProfileComboBox.Items.Add(avitoItem);

        // Restore the saved selection; unset entries start empty.
        var selectedProfile = _settingsService.Settings.SelectedProfile;
        // The indexes must match the Add order above: Manual 0, Wildberries 1, Ozon 2,
        // YandexMarket 3, Avito 4. Any other stored value, such as None, gives -1, which leaves
        // nothing selected so the placeholder shows.
        ProfileComboBox.SelectedIndex = selectedProfile switch
        {
            ProfileType.Wildberries => 1,
            ProfileType.Ozon => 2,
            ProfileType.YandexMarket => 3,
            ProfileType.Avito => 4,
            ProfileType.Manual => 0,
            _ => -1
        };

        _isLoadingProfile = false;
    }

    /// <summary>
    /// Skipped while either the window or the list itself is being filled, so only a user change
    /// reaches the teardown below.
    /// </summary>
    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _isLoadingProfile)
        {
            return;
        }

        // A cleared selection or an item without a ProfileType tag makes the handler do nothing.
        if (ProfileComboBox.SelectedItem is ComboBoxItem selectedItem &&
            selectedItem.Tag is ProfileType profile)
        {
            // The old profile is read before it is overwritten, because the log line and the
            // auto-start check both need it.
            var oldProfile = _settingsService.Settings.SelectedProfile;
            if (DiagLog.Enabled)
                DiagLog.Event("UI.PROFILE", new DiagFields()
                    .Add("from", DiagProfileCode(oldProfile))
                    .Add("to", DiagProfileCode(profile))
                    .Add("was_running", IsActiveProfileRunning()));

            // Switching profiles stops any running capture or monitoring.
            try { if (_captureService.IsCapturing) _captureService.StopCapture(); }
            catch (Exception) { }

            // Each stop has its own try, so a failure stopping one source still lets the others
            // stop.
            try { if (_wbMonitorService?.IsMonitoring == true) _wbMonitorService.StopMonitoring(); }
            catch (Exception) { }

            try { if (_ozonMonitorService?.IsMonitoring == true) _ozonMonitorService.StopMonitoring(); }
            catch (Exception) { }

            // Clear print-pause state from the previous profile.
            ResetPrintPause(ErrorSourceProfile);

            // A pending boot auto-start must not fire on a new selection.
            _bootAutoStartPending = false;
            // Cleared so a number found under the old profile is not carried over to the new one.
            _currentRecognizedNumber = "";

            _captureNotResumedNotice = false;
            _transientStatusError = null;
            _transientStatusErrorOfInstall = false;
            _extraSourceError = null;
            _extraSourceNeedsUpdate = false;
            _lossWait.ResetResume();
            // Written with Interlocked because the monitor event handlers call
            // NoteOperatorActivity on the raising thread, not through _ui.
            System.Threading.Interlocked.Exchange(ref _lastOperatorActivityTicks, 0);

            // Assigned first, so the bridge sync and the save that follow run with the new profile
            // already in settings.
            _settingsService.Settings.SelectedProfile = profile;
            SyncBridgeMarketplace();
            // Leaving for another profile clears the auto-start flag.
            if ((uint)profile - 1u <= 3u || oldProfile != profile)
                _settingsService.Settings.AutoStartCapture = false;
            // Saves the profile and the AutoStartCapture change together. In the condition above,
            // unsigned subtraction wraps an underlying value of 0 to 4294967295, so only values 1
            // to 4 pass the first test; for example, value 3 gives 2 ≤ 3. Any actual change of
            // profile also clears the flag.
            _settingsService.Save();

            // The hint is for the profile it appeared on.
            CloseExtraSourceHint();

            // The rating prompt is for the marketplace we left.
            EvaluateRatePrompt(false);

            // The UI is rebuilt only after the settings are saved, so everything it reads reflects
            // the new profile.
            ApplyProfileUI(profile);

            // Reapply settings for the new profile.
            try
            {
                // Settings are reapplied to the print and capture services only when capture is
                // supported. Errors are swallowed, so the switch already made stays in place.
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
    /// Shows and hides cards and rows for the chosen profile, then refreshes the control row,
    /// install panel, tray, hotkey texts and window height.
    /// </summary>
    private void ApplyProfileUI(ProfileType profile)
    {
        // Manual counts as supported here; only None disables the print speed combo below.
        bool isSupportedMarketplace = profile != ProfileType.None;
        bool isManualMode = profile == ProfileType.Manual;
        bool isOzonMode = profile == ProfileType.Ozon;

        // Manual: Snipping Tool capture card.
        CaptureCard.Visibility = isManualMode ? Visibility.Visible : Visibility.Collapsed;

        // Hotkeys are always visible.
        HotkeysCard.Visibility = Visibility.Visible;

        UpdateIgnoreHyphenRow();

        // Ozon labels only - only printed when that feature is on.
        bool isOzonLabelMode = isOzonMode || IsOzonPrinted();
        // The Ozon QR and shelf reminder rows show for the Ozon profile, and under any other
        // profile whenever IsOzonPrinted returns true.
        PrintOzonQrRow.Visibility = isOzonLabelMode ? Visibility.Visible : Visibility.Collapsed;
        ShelfReminderRow.Visibility = isOzonLabelMode ? Visibility.Visible : Visibility.Collapsed;

        // Pause after N labels (manual capture only).
        UpdatePrintPauseRow(profile);

        // Additional sources panel.
        UpdateExtraSourcesUI();

        // Print speed mode only for supported marketplaces.
        LayoutControlRow();
        StartStopButton.Visibility = Visibility.Visible;       // every mode now has a switch
        // Two columns are used once the grid is at least TwoColumnCardsThresholdEpx wide.
        ApplyCardLayout(MainGrid.ActualWidth >= TwoColumnCardsThresholdEpx,
                         isManualMode);
        PrintSpeedModeLabel.Visibility = Visibility.Collapsed;
        PrintSpeedModeComboBox.Visibility = Visibility.Visible;
        PrintSpeedModeStatusText.Visibility = Visibility.Visible;
        PrintSpeedModeComboBox.IsEnabled = isSupportedMarketplace;

        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();

        SyncPrintSpeedModeComboBox();
        UpdateHotKeyTexts();

        RefreshTsplSupportAsync(false);

        // Layout shifted, so recompute the narrow/wide state.
        _wasWideMode = !_wasWideMode;
        // Inverting _wasWideMode and emptying _currentResponsiveState leave neither cached value
        // matching the layout just built, so the call below does not start from the state recorded
        // before the switch.
        _currentResponsiveState = string.Empty;
        try { UpdateResponsiveStates(MainGrid.ActualWidth); }
        catch { }

        // The height is refitted after all the visibility changes above have been made.
        ScheduleAutoFitHeight(true);
    }

    /// <summary>
    /// Puts the start and stop button wherever there is room for it.
    /// </summary>
    private void LayoutControlRow()
    {
        // Returns before the named elements exist; PlaceControlRow is reached only when all four
        // are present.
        if (StartStopButton == null || StatusTextBlock == null ||
            HeaderProfilePanel == null || ProfileComboBox == null)
        {
            return;
        }

        PlaceControlRow();
    }

    /// <summary>Arranges the controls cards for the current layout and profile.</summary>
    private void ApplyCardLayout(bool twoColumns, bool isManual)
    {
        // In the single-column layout, shift moves Printer, Size and Hotkeys down one row to make
        // room for the Capture card.
        int shift = isManual ? 1 : 0;   // Manual adds a card at the top.

        // Place takes row, column, column span and row span. In the two-column Manual case,
        // Capture and Printer share row 0, while Size and Hotkeys span both columns on rows 1 and
        // 2.
        if (twoColumns && isManual)
        {
            // two columns, four cards:
            //   Capture | Printer
            //   Size (full width)
            //   Hotkeys (full width)
            Place(CaptureCard, 0, 0, 1, 1);
            Place(PrinterCard, 0, 1, 1, 1);
            Place(LabelSizeCard, 1, 0, 2, 1);
            Place(HotkeysCard, 2, 0, 2, 1);
        }
        else if (twoColumns)
        {
            // two columns, three cards:
            //   Printer | Hotkeys
            //   Size (full width)
            Place(PrinterCard, 0, 0, 1, 1);
            Place(HotkeysCard, 0, 1, 1, 1);
            Place(LabelSizeCard, 1, 0, 2, 1);
        }
        else
        {
            // one column:
            //   Capture?
            //   Printer
            //   Size
            //   Hotkeys
            if (isManual)
            {
                // In a single column every card spans both columns. With Manual, shift is 1, so
                // the rows run Capture 0, Printer 1, Size 2, Hotkeys 3; otherwise they run Printer
                // 0, Size 1, Hotkeys 2.
                Place(CaptureCard, 0, 0, 2, 1);
            }
            Place(PrinterCard, 0 + shift, 0, 2, 1);
            Place(LabelSizeCard, 1 + shift, 0, 2, 1);
            Place(HotkeysCard, 2 + shift, 0, 2, 1);
        }

        // The tab-order call after this gets true only for the two-column layout without the
        // Capture card.
        ApplyLabelRowsLayout(twoColumns);

        // Keep the tab order in step with the card layout.
        OrderCardsForTab(twoColumns && !isManual);

        // All four attached properties are set on every call, so a value from a previous layout,
        // such as a column span of 2, never lingers.
        void Place(FrameworkElement element, int row, int column, int span, int rowSpan)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
            Grid.SetRowSpan(element, rowSpan);
        }
    }

    #endregion

    #region Wildberries monitoring.

    /// <summary>
    /// Starts WB number monitoring.
    /// </summary>
    private void StartWbMonitoring()
    {
        // An explicit start cancels a pending boot auto-start.
        _bootAutoStartPending = false;

        // A blocked start returns before the auto-start flag is touched, so AutoStartCapture stays
        // as it was.
        if (BlockIfNotOperational())
        {
            LogMonitorAction("start", ErrorSourceWb, "blocked");
            return;
        }

        // A user press shows the state on its own; the flag is only the boot path.
        if (_settingsService.Settings.AutoStartCapture)
        {
            // Clearing and saving only when the flag is set avoids a settings write on every
            // manual start.
            _settingsService.Settings.AutoStartCapture = false;
            _settingsService.Save();
        }

        _wbMonitorService?.StartMonitoring();

        // IsMonitoring is read back after StartMonitoring, so the log records whether the service
        // actually started.
        LogMonitorAction("start", ErrorSourceWb,
                         (_wbMonitorService?.IsMonitoring ?? false) ? "started" : "not-started");

        if (_wbMonitorService?.IsMonitoring ?? false)
        {
            // The bridge starts only when WB monitoring is really running.
            StartBridgeWithWb();
        }

        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    private void StopWbMonitoring()
    {
        _bootAutoStartPending = false;

        // Captured before stopping, so the log can tell a real stop from stopping an idle monitor.
        bool wasRunning = _wbMonitorService?.IsMonitoring ?? false;
        _wbMonitorService?.StopMonitoring();

        LogMonitorAction("stop", ErrorSourceWb, wasRunning ? "stopped" : "not-running");

        // Called even when WB was not running.
        StopBridgeWithWb();

        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    /// <summary>
    /// Starts the bridge for the current marketplace.
    /// </summary>
    private void StartOzonMonitoring()
    {
        _bootAutoStartPending = false;

        if (BlockIfNotOperational())
        {
            LogMonitorAction("start", ErrorSourceBridge, "blocked");
            return;
        }

        // The readiness check comes before the flag is cleared. A not-ready start shows the bridge
        // status, refreshes the install button and controls, and leaves AutoStartCapture set.
        if (_ozonMonitorService?.CanStartMonitoring != true)
        {
            LogMonitorAction("start", ErrorSourceBridge, "not-ready");
            // Falls back to the browser-not-detected text when the service is null or returns no
            // status.
            StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText()
                                     ?? BridgeStrings.StatusBrowserNotDetected;
            UpdateOzonInstallPanel();
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
            return;
        }

        if (_settingsService.Settings.AutoStartCapture)
        {
            _settingsService.Settings.AutoStartCapture = false;
            _settingsService.Save();
        }

        // Cleared before starting, so a number from an earlier run is not carried into the new
        // one.
        _currentRecognizedNumber = string.Empty;
        _ozonMonitorService?.StartMonitoring();

        LogMonitorAction("start", ErrorSourceBridge,
                         (_ozonMonitorService?.IsMonitoring ?? false) ? "started" : "not-started");

        UpdateCaptureStatus();
        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    private void StopOzonMonitoring()
    {
        _bootAutoStartPending = false;
        // Cleared on stop as well, so no number outlives the run that found it.
        _currentRecognizedNumber = string.Empty;

        bool wasRunning = _ozonMonitorService?.IsMonitoring ?? false;
        _ozonMonitorService?.StopMonitoring();

        LogMonitorAction("stop", ErrorSourceBridge, wasRunning ? "stopped" : "not-running");

        UpdateCaptureStatus();
        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        UpdateTrayStateForCurrentProfile();
    }

    private void WbMonitorService_NumberDetected(object? sender, string number)
    {
        // NoteOperatorActivity runs on the raising thread; only the field and text updates are
        // queued to the UI thread, with the number captured by the lambda.
        NoteOperatorActivity();

        _ui.TryEnqueue(() =>
        {
            _currentRecognizedNumber = number;
            StatusTextBlock.Text = string.Format(Messages.WbMonitor.CellFound, number);
        });
    }

    private void WbMonitorService_StatusChanged(object? sender, string status)
    {
        _ui.TryEnqueue(() =>
        {
            StatusTextBlock.Text = status;
            UpdateStatusErrorLine();
            // The button state is refreshed only under the WB profile, but TryBootAutoStart runs
            // on every WB status change under the "autostart-env" tag.
            if (IsWildberriesProfile())
                UpdateControlButtonState();
            TryBootAutoStart("autostart-env");
        });
    }

    private void WbMonitorService_MonitoringStarted(object? sender, EventArgs e)
    {
        _ui.TryEnqueue(() =>
        {
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        });
    }
    
    // Ozon events.

    private void OzonMonitorService_NumberDetected(object? sender, string number)
    {
        NoteOperatorActivity();

        // BridgeLabel is built on the raising thread, with LastDetectedMarketplace read at event
        // time; "ozon" is used when the service or its marketplace is null.
        string shown = BridgeLabel(number,
                                   _ozonMonitorService?.LastDetectedMarketplace ?? "ozon");

        _ui.TryEnqueue(() =>
        {
            // The number is stored under any profile; the status text changes only for a bridge
            // profile, or for WB with browser extras on.
            _currentRecognizedNumber = shown;

            if (IsBridgeProfile())
            {
                StatusTextBlock.Text = string.Format(BridgeStrings.CellFound, shown);
                UpdateCaptureStatus();
            }
            else if (IsWildberriesProfile() && HasBrowserExtras())
            {
                StatusTextBlock.Text = string.Format(Messages.WbMonitor.CellFound, shown);
            }
        });
    }

    private void OzonMonitorService_StatusChanged(object? sender, string status)
    {
        _ui.TryEnqueue(() =>
        {
            // Bridge status text is shown only under a bridge profile; WB only re-evaluates the
            // install panel and, when extras are on, the extra status.
            if (IsBridgeProfile())
            {
                StatusTextBlock.Text = status;
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                TryBootAutoStart("autostart-bridge");
            }
            else if (IsWildberriesProfile())
            {
                // Extension data arriving re-evaluates the WB run condition.
                UpdateOzonInstallPanel();
                if (HasBrowserExtras())
                    UpdateExtraStatus();
            }
        });
    }

    private void OzonMonitorService_MonitoringStarted(object? sender, EventArgs e)
    {
        _ui.TryEnqueue(() =>
        {
            // Only the bridge and WB profiles react; under other profiles the event changes
            // nothing.
            if (IsBridgeProfile() || IsWildberriesProfile())
            {
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                UpdateTrayStateForCurrentProfile();
            }
        });
    }

    private void OzonMonitorService_MonitoringStopped(object? sender, EventArgs e)
    {
        _ui.TryEnqueue(() =>
        {
            if (IsBridgeProfile() || IsWildberriesProfile())
            {
                UpdateCaptureStatus();
                UpdateOzonInstallPanel();
                UpdateControlButtonState();
                UpdateTrayStateForCurrentProfile();
            }
        });
    }

    /// <summary>
    /// Keeps the install button in step with the bridge and with which sources are switched on.
    /// </summary>
    private void UpdateOzonInstallPanel()
    {
        // Returns while the button or the services are not yet assigned.
        if (InstallOzonExtensionButton == null || _ozonMonitorService == null ||
            _settingsService == null)
        {
            return;
        }

        // && binds tighter than ||, so this is true for a bridge profile, or for WB with browser
        // extras, and in either case only when the install flow is available.
        bool wantsInstallButton = (IsBridgeProfile() ||
                                   IsWildberriesProfile() && HasBrowserExtras()) &&
                                  _ozonMonitorService.IsInstallFlowAvailable;
        // Both wanted states are kept in fields; this method does not set the button's visibility
        // itself.
        _installButtonWanted = wantsInstallButton;

        // Reopen the store page after an extension update.
        bool wantsUpdateButton = _extraSourceNeedsUpdate &&
                                  HasBrowserExtras() &&
                                  _ozonMonitorService.CanOpenExtensionStore;
        _extraInstallButtonWanted = wantsUpdateButton;

        // Text, tooltip, automation name and help text are refreshed only when a button is wanted;
        // otherwise the previous values stay.
        if (wantsInstallButton || wantsUpdateButton)
        {
            string text = _ozonMonitorService.GetInstallButtonText();
            string hint = _ozonMonitorService.GetInstallHintText();
            InstallOzonExtensionButtonText.Text = text;
            ToolTipService.SetToolTip(InstallOzonExtensionButton, hint);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
                InstallOzonExtensionButton, text);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(
                InstallOzonExtensionButton, hint);
        }

        // Collapsing the button grows the flexible hint; re-wrap to the new width.
        UpdateStatusErrorLine();
    }

    /// <summary>
    /// Re-fits the window after a card gains or loses a line (install button, folded Error).
    /// </summary>
    private void ControlCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Height <= 0)
            return;                         // pre-first-layout noise
        // Small resizes are ignored.
        if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 8)
            return;
        // Reached only for height changes of 8 epx or more, such as 120 to 140. A 4 epx wobble, or
        // a previous height of 0 from the first measurement, returns above.
        ScheduleAutoFitHeight(true);
    }

    /// <summary>Reopens the Browser extension store page.</summary>
    private void InstallOzonExtensionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null request means no usable browser, so the current status is shown and the panel
            // refreshed instead.
            var request = _ozonMonitorService?.CreateInstallRequest();
            if (request == null)
            {
                StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText()
                                         ?? BridgeStrings.StatusBrowserNotDetected;
                UpdateOzonInstallPanel();
                return;
            }

            // UseShellExecute false starts the browser executable directly, and ArgumentList
            // passes each argument separately, so a profile directory containing spaces stays one
            // argument.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = request.ExecutablePath,
                UseShellExecute = false,
            };

            // The profile switch is added only when non-blank, and the store URL always goes last.
            if (!string.IsNullOrWhiteSpace(request.ProfileDirectory))
            {
                psi.ArgumentList.Add("--profile-directory=" + request.ProfileDirectory);
            }

            psi.ArgumentList.Add(request.StoreUrl);
            System.Diagnostics.Process.Start(psi);

            StatusTextBlock.Text = _ozonMonitorService?.GetLaunchStatusText()
                                    ?? BridgeStrings.StatusLaunching;
            SetTransientStatusError(null, false);   // a fresh launch supersedes the old message
            UpdateOzonInstallPanel();
        }
        catch (Exception ex)
        {
            // Any failure, including Process.Start, shows the exception message and records it as
            // a transient error with the true flag.
            StatusTextBlock.Text = FormatString("MainWindow_ErrorStartingCapture", ex.Message);
            SetTransientStatusError(StatusTextBlock.Text, true);
        }
    }

    private void WbMonitorService_MonitoringStopped(object? sender, EventArgs e)
    {
        // IsMonitoring is checked inside the queued callback, so if WB was restarted before the
        // callback ran, the bridge is kept.
        _ui.TryEnqueue(() =>
        {
            // Stop the bridge along with WB unless WB is monitoring again.
            if (_wbMonitorService?.IsMonitoring != true)
                StopBridgeWithWb();
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
        });
    }
    #endregion
}
