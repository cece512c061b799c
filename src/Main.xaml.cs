/*
 * Runs the main window of the pickup-point tool. The constructor takes the shared services from
 * App.CurrentApp, hooks the window subclass, theme and size events, builds the UI and applies the
 * cached licence snapshot, then starts an asynchronous licence check. Width changes go from
 * MainGrid's SizeChanged to two places: UpdateResponsiveStates, which moves the header, cards and
 * footer, and UpdateMinHeightConstraintOnModeChange, which queues AutoFitWindowHeight to grow or
 * shrink the window to fit its content. The _autoFit* fields are shared between the fit and the
 * SizeChanged handler, so a fit waits for the layout its own resize caused. Licence results pass
 * through ApplyLicenseSnapshot, which stores the state at once and rebuilds the header status
 * button on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;

namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Looked up again through GetString on every read; it is never cached.
        /// </summary>
        private static string LicenseStatusTitle => GetString("MainWindow_LicenseStatusHeader");

        public void InitializeWindowSize()
        {
        }

        /// <summary>
        /// Compared ordinally, so keys that differ only in case are separate entries.
        /// </summary>
        private readonly HashSet<string> _extraHintShown = new HashSet<string>(StringComparer.Ordinal);
        private readonly LicenseLossWait _lossWait = new LicenseLossWait();
        private readonly List<(InfoBar Bar, long Ticks)> _rateBarWatch = new List<(InfoBar Bar, long Ticks)>();
        /// <summary>
        /// Captured during field initialisation on the thread that builds the window, so every
        /// TryEnqueue in this class posts work back to that UI thread.
        /// </summary>
        private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
        /// <summary>
        /// Stays true until the constructor has applied the licence, strings and profile.
        /// </summary>
        private bool _isInitializing = true;
        private string _currentRecognizedNumber = "";
        private string _tsplSupportStatusText = string.Empty;
        /// <summary>
        /// Key of the last applied responsive layout. Clearing it to empty makes the next
        /// UpdateResponsiveStates call reapply the layout even if the width class has not changed.
        /// </summary>
        private string _currentResponsiveState = "";
        /// <summary>
        /// Starts at -1 so that no measured width can match it.
        /// </summary>
        private double _lastRightInsetWidth = -1;
        private long _gateActivationErrorLoggedMs = long.MinValue;
        private string _monitorTrigger = "other";
        private string _lastLoggedCustomSize = string.Empty;

        public MainWindow()
        {
            InitializeComponent();
            
            // Placeholder that exists until the licence service is read further down. Anything
            // that looks at the snapshot in between sees a not-activated state rather than null.
            _currentLicenseSnapshot = new LicenseSnapshot(null, LicenseState.NotActivated(Messages.LicenseNotFound));
            
            Title = GetString("MainWindow_WindowTitle");
            // If this fails, the link keeps the address it was given in XAML.
            try { WebsiteLink.NavigateUri = pridevio.Helpers.SiteLinks.HomeUri(); } catch (Exception) { }
            
            // With content drawn into the title bar, the drag region must be configured here. It
            // is configured again after load and, debounced, on every resize.
            ExtendsContentIntoTitleBar = true;
            ConfigureDragRegion();

            try
            {
                // A theme change on the grid re-runs ConfigureTitleBar. Size changes feed the
                // responsive layout and the height fit below.
                MainGrid.ActualThemeChanged += (_, __) => { ConfigureTitleBar(); };
                MainGrid.SizeChanged += MainGrid_SizeChanged;
            }
            catch (Exception) { }

            try { pridevio.Services.Usage.UsageReporter.NoteMainWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)); } catch (Exception) { }

            try
            {
                // The subclass turns system window messages into callbacks. A bring-to-front
                // request activates this window. Maximize calls ToggleWindowWidth instead. The end
                // of a user drag or resize runs FitHeightAfterSizeMove. At session end,
                // _sessionEnding is set before OnSessionEnd runs. The hook is removed when the
                // window closes.
                _wndSubclass = new WindowSubclass(this);
                _wndSubclass.Install();
                _wndSubclass.RegisterBringToFrontHandler(() => { this.BringToForeground(); });
                _wndSubclass.RegisterMaximizeHandler(() => { this.ToggleWindowWidth(); });
                _wndSubclass.RegisterSizeMoveEndedHandler(this.FitHeightAfterSizeMove);
                _wndSubclass.RegisterSessionEndHandlers(() => { _sessionEnding = true; }, this.OnSessionEnd);
                this.Closed += (_, __) => { try { _wndSubclass?.Uninstall(); } catch (Exception) { } };
            }
            catch (Exception) { }

            try
            {
                // Applies the theme at once, then queues title-bar setup and a UISettings
                // subscription. The queued subscription replaces the UISettings instance that
                // ApplyThemeFromSystem may have just created.
                ApplyThemeFromSystem();
                _ui?.TryEnqueue(() => { ConfigureTitleBar(); });
                _ui?.TryEnqueue(() =>
                {
                    try
                    {
                        _uiSettings = new UISettings();
                        _uiSettings.ColorValuesChanged += (_, __) =>
                        {
                         // The colour-change handler only queues its work, so the grid and title
                         // bar are always updated on the UI thread.
                         _ui?.TryEnqueue(() => { try { ApplyThemeFromSystem(); ConfigureTitleBar(); } catch (Exception) { } });
                        };
                    }
                    catch (Exception) { }
                });
            }
            catch (Exception) { }

            // Every service field has to be assigned before the setup calls below use it.
            // DropNotOfferedExtraSources and SyncBridgeMarketplace come after both monitor
            // services are set.
            var app = App.CurrentApp;
            _captureService = app.CaptureService;
            _printService = app.PrintService;
            _settingsService = app.SettingsService;
            _tsplCapabilityService = app.TsplCapabilityService;
            _licenseService = app.LicenseService;
            _wbMonitorService = app.WbMonitorService;
            _ozonMonitorService = app.OzonMonitorService;
            DropNotOfferedExtraSources();
            SyncBridgeMarketplace();
            _updateService = app.UpdateService;
            // Replaces the placeholder with the licence service's current snapshot before any UI
            // reads it.
            _currentLicenseSnapshot = _licenseService.Snapshot;
            LoadLogo();
            InitializeVersionDisplay();
            InitializeLanguageSelector();
            SetWindowSize();
            SetWindowIcon();
            ConfigureTitleBar();
            SetupCloseConfirmation();
            InitializeUI();
            InitializeHotKeys();
            SubscribeToEvents();
            InitNoticeBars();
            InitStatusLine();
            InitPrintPause();
            InitRatePrompt();  
            InitHelperWindow();
            Activated += MainWindow_ActivatedCommitPrintRange;
            SetupTrayIntegration();
            // MainWindow_Loaded runs once. Normally it runs when the root element is loaded. If
            // the content is not a FrameworkElement, it runs on the first activation instead, with
            // null event args; the local flag stops later activations from repeating it.
            if (Content is FrameworkElement rootEl)
            {
                rootEl.Loaded += MainWindow_Loaded;
            }
            else
            {
                bool initialized = false;
                this.Activated += (s, e) =>
                {
                    if (!initialized)
                    {
                        initialized = true;
                        MainWindow_Loaded(s, null!);
                    }
                };
            }

            CheckScreenResolution();
            try { ApplySystemBackdrop(); } catch (Exception) { }
            
            // Sets _isLicensed from the cached snapshot. The gate check a few lines below reads
            // that value, not the result of the network check started at the end.
            ApplyLicenseSnapshot(_currentLicenseSnapshot);
            RefreshUIStrings();
            ApplyProfileUI(_settingsService.Settings.SelectedProfile);
            // Cleared only after the profile and strings are applied, and just before the status
            // line is marked ready.
            _isInitializing = false;
            StatusLineReady();

            // Queued rather than called, so the autostart attempt runs after the constructor has
            // returned.
            _ui.TryEnqueue(() => TryBootAutoStart("autostart-launch"));

            if (!_isLicensed)
            {
                // Waits 300 ms on the thread pool, then runs the licence gate on the UI thread, so
                // the window can finish opening first.
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(300));
                    _ui?.TryEnqueue(async () => await EnforceLicenseGateAsync());
                });
            }
            UpdateStatusIcons();
            UpdateHotKeyTexts();
            
            // Fire-and-forget: RefreshLicenseAsync catches its own exceptions and reports them
            // through the status bar.
            _ = RefreshLicenseAsync(showStatus: true, reason: "window-open");
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetupWindowSizeMonitoring();
                // Before the first layout pass MainGrid.ActualWidth is 0, so the AppWindow width
                // is used instead, or 0 if there is no AppWindow. The 720 cut-off for _wasWideMode
                // is the same width at which the footer switches to two columns.
                double initWidth = MainGrid.ActualWidth > 0 ? MainGrid.ActualWidth : GetAppWindow()?.Size.Width ?? 0;
                _wasWideMode = initWidth >= 720;
                ConfigureWindowSizeConstraints();
                UpdateWindowSizeIfNeeded();
                UpdateContentScaling();
                ConfigureDragRegion();
                UpdateResponsiveStates(initWidth);
                // After the first layout pass the measured width can differ from the guess above.
                // Clearing _currentResponsiveState makes UpdateResponsiveStates run the full
                // layout again instead of returning early.
                _ui?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    try
                    {
                        double w = MainGrid.ActualWidth > 0 ? MainGrid.ActualWidth : GetAppWindow()?.Size.Width ?? 0;
                        _currentResponsiveState = "";
                        UpdateResponsiveStates(w);
                    }
                    catch { }
                });
            }
            catch (Exception) { }
        }

        private void ApplySystemBackdrop()
        {
            try
            {
                // Build 22000 or later gets Mica. The grid background is made transparent so the
                // backdrop shows through.
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
                {
                    var micaBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop
                    {
                        Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base
                    };
                    SystemBackdrop = micaBackdrop;

                    if (MainGrid != null)
                    {
                        MainGrid.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else
                {
                    try
                    {
                        // Older builds try desktop acrylic. If that fails, the grid gets the
                        // theme's solid base brush, and that brush is used only when the resource
                        // exists and is a SolidColorBrush.
                        SystemBackdrop = new Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop();
                    }
                    catch
                    {
                        if (MainGrid != null && Application.Current.Resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var brush))
                        {
                            if (brush is SolidColorBrush solidBrush)
                            {
                                MainGrid.Background = solidBrush;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure in the branches above ends on the same solid-brush fallback.
                if (MainGrid != null && Application.Current.Resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var brush))
                {
                    if (brush is SolidColorBrush solidBrush)
                    {
                        MainGrid.Background = solidBrush;
                    }
                }
            }
        }

        private void ApplyThemeFromSystem()
        {
            try
            {
                // Created lazily because the constructor calls this before its queued UISettings
                // subscription has run.
                if (_uiSettings == null) _uiSettings = new UISettings();
                var bg = _uiSettings.GetColorValue(UIColorType.Background);
                // R+G+B ranges from 0 to 765, and 382 is about half of that. A background of
                // (32,32,32) sums to 96, which gives Dark; (243,243,243) sums to 729, which gives
                // Light.
                bool isDark = (bg.R + bg.G + bg.B) < 382;
                MainGrid.RequestedTheme = isDark ? ElementTheme.Dark : ElementTheme.Light;
                pridevio.Services.Usage.UsageReporter.NoteTheme(isDark);
            }
            catch { }
        }

        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Debounced, so a burst of size events rebuilds the drag region only once.
            ScheduleDragRegionUpdate();
            UpdateResponsiveStates(e.NewSize.Width);
            UpdateMinHeightConstraintOnModeChange(e.NewSize.Width);
            // A SizeChanged after AutoFitWindowHeight has resized the window means the resize has
            // now been laid out. A fit that was deferred while waiting is rescheduled here. A
            // shrink request saved during the deferral is still in _autoFitShrinkPending, so
            // passing false does not lose it.
            if (_autoFitLayoutPending)
            {
                _autoFitLayoutPending = false;
                if (_autoFitDeferred)
                {
                    _autoFitDeferred = false;
                    ScheduleAutoFitHeight(shrinkToContent: false);
                }
            }
        }

        private void UpdateMinHeightConstraintOnModeChange(double width)
        {
            // Width bands for the fit: 0 is below 720, 1 is 720 to 739, 2 is 740 up to
            // TwoColumnCardsThresholdEpx, and 3 is at or above that threshold. For example, 730
            // gives 1. A fit is queued only when the band changes.
            int mode = width >= TwoColumnCardsThresholdEpx ? 3 : (width >= 740 ? 2 : (width >= 720 ? 1 : 0));
            if (_lastFitMode == mode) return;
            _lastFitMode = mode;
            // While the user is still dragging the frame, the window is only grown, never shrunk.
            // _fitAfterSizeMove marks that FitHeightAfterSizeMove should fit again when the drag
            // ends.
            if (_wndSubclass?.IsInSizeMove == true)
            {
                _fitAfterSizeMove = true;
                ScheduleAutoFitHeight(shrinkToContent: false);
                return;
            }
            ScheduleAutoFitHeight(shrinkToContent: true);
        }

        private void ScheduleAutoFitHeight(bool shrinkToContent = false)
        {
            // The shrink request is sticky: once any caller asks for it, the next
            // AutoFitWindowHeight run shrinks, even if calls queued later did not ask.
            if (shrinkToContent) _autoFitShrinkPending = true;
            // Low priority, so the fit runs after pending layout work has measured the scroll
            // viewer.
            try { _ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, AutoFitWindowHeight); }
            catch { }
        }

        private void AutoFitWindowHeight()
        {
            // Stops a nested run while a resize from this method is still in progress.
            if (_autoFitBusy) return;
            bool shrink = _autoFitShrinkPending;
            _autoFitShrinkPending = false;
            try
            {
                var window = GetAppWindow();
                if (window == null || MainScrollViewer == null) return;
                // Only a restored overlapped window is resized; maximized, minimized and other
                // presenters are left alone.
                if (window.Presenter is not Microsoft.UI.Windowing.OverlappedPresenter pres) return;
                if (pres.State != Microsoft.UI.Windowing.OverlappedPresenterState.Restored) return;
                if (DeferAutoFitForLabelEditor(shrink)) return;

                double extent = MainScrollViewer.ExtentHeight;
                double viewport = MainScrollViewer.ViewportHeight;
                // The scroll viewer is not measured yet. The fit is retried up to 8 times and then
                // given up until the next request.
                if (extent <= 1 || viewport <= 1)
                {
                    if (_autoFitRetries < 8) { _autoFitRetries++; ScheduleAutoFitHeight(shrink); }
                    return;
                }
                _autoFitRetries = 0;

                // A previous resize has not been laid out yet, because the viewport is unchanged.
                // The fit is put off, up to 8 times in a row, and MainGrid_SizeChanged re-queues
                // it when the layout arrives.
                if (_autoFitLayoutPending && viewport == _autoFitPendingViewport && _autoFitDeferrals < 8)
                {
                    _autoFitDeferrals++;
                    _autoFitDeferred = true;
                    if (shrink) _autoFitShrinkPending = true;
                    return;
                }
                _autoFitLayoutPending = false;
                _autoFitDeferred = false;
                _autoFitDeferrals = 0;

                // Positive means content overflows, so the window grows; negative means empty
                // space, so it shrinks. With extent 900 and viewport 700, the window grows by 200
                // epx.
                var desired = extent - viewport;
                if (shrink && MainStackPanel != null)
                {
                    var m = MainStackPanel.DesiredSize.Height;
                    // When shrinking, the stack panel's desired height replaces the extent if it
                    // is smaller. With m = 600 and viewport 700, desired = -100 and the window
                    // shrinks by 100 epx.
                    if (m > 1 && m < extent) desired = m - viewport;
                }
                double delta = desired;
                // Changes under 2 epx are ignored, which avoids endless small adjustments.
                if (Math.Abs(delta) < 2) return;

                // Converts layout units to physical pixels. If there is no XamlRoot yet, the
                // window DPI is used.
                double scale = this.Content?.XamlRoot?.RasterizationScale ?? DpiHelper.GetWindowDpiScale(this);
                var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(window.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
                if (display == null) return;
                var work = display.WorkArea;
                var size = window.Size;
                var pos = window.Position;
                // Floor of 360 epx. At a scale of 1.5: 900 px + 200×1.5 = 1200 px, clamped into
                // the range from 540 px to the work-area height.
                int min = (int)Math.Round(360 * scale);
                int newH = Math.Clamp(size.Height + (int)Math.Round(delta * scale), min, work.Height);
                if (newH == size.Height) return;
                _autoFitBusy = true;
                // The minimum is lowered to the floor before the move, so that a shrink is not
                // blocked by an earlier fitted minimum.
                pres.PreferredMinimumHeight = min;

                // Moves the top up only as far as needed to keep the bottom on screen. With work.Y
                // 0, work height 1040, new height 800 and pos.Y 500, the result is min(500, 240) =
                // 240.
                int newY = Math.Clamp(pos.Y, work.Y, Math.Max(work.Y, work.Y + work.Height - newH));
                _autoFitLayoutPending = true;
                _autoFitPendingViewport = viewport;
                window.MoveAndResize(new global::Windows.Graphics.RectInt32(pos.X, newY, size.Width, newH));
                // If the size did not actually change, no SizeChanged will come, so nothing should
                // wait for one.
                if (window.Size.Height == size.Height) _autoFitLayoutPending = false;
                // Afterwards the user cannot drag the window shorter than the fitted height,
                // capped at the work-area height.
                pres.PreferredMinimumHeight = Math.Min(newH, work.Height);
            }
            catch (Exception)
            {
                // On any failure the pending wait is dropped, so later fits are not deferred
                // forever.
                _autoFitLayoutPending = false;
            }
            finally
            {
                _autoFitBusy = false;
            }
        }

        private void ScheduleDragRegionUpdate()
        {
            // A single non-repeating 50 ms timer is created once and reused.
            if (_dragRegionDebounceTimer == null)
            {
                _dragRegionDebounceTimer = _ui.CreateTimer();
                _dragRegionDebounceTimer.Interval = TimeSpan.FromMilliseconds(50);
                _dragRegionDebounceTimer.IsRepeating = false;
                _dragRegionDebounceTimer.Tick += (s, e) =>
                {
                    _isDragRegionUpdatePending = false;
                    ConfigureDragRegion();
                };
            }

            // Calls made while the timer is pending are ignored. The drag region is rebuilt 50 ms
            // after the first change in a burst, not after the last one.
            if (!_isDragRegionUpdatePending)
            {
                _isDragRegionUpdatePending = true;
                _dragRegionDebounceTimer.Start();
            }
        }

        private void UpdateResponsiveStates(double width)
        {
            if (HeaderActionsPanel == null || HeaderGrid == null) return;

            // The key encodes the width class, "2" for the two-column cards and "t" for the tight
            // print gap (two columns but under 858). For example, 730 gives "Large" and 800 gives
            // "Medium", each with "2" appended if at or above TwoColumnCardsThresholdEpx. The
            // layout is rebuilt only when the key changes.
            string newState = width >= 1020 ? "Wide" : (width >= 740 ? "Medium" : (width >= 720 ? "Large" : "Small"));
            if (width >= TwoColumnCardsThresholdEpx) newState += "2";
            bool tightPrintGap = width >= TwoColumnCardsThresholdEpx && width < 858;
            if (tightPrintGap) newState += "t";
            if (newState == _currentResponsiveState) return;
            _currentResponsiveState = newState;
            // Stored for LayoutControlRow, which runs at the end of this method.
            _printRangeTightGap = tightPrintGap;

            // At 740 and above, the action panel shares header row 1 on the right, beside a
            // 180-wide title-bar inset. The two wide branches differ only in margin and padding.
            if (width >= 1020)
            {
                if (TitleBarRightInsetColumn != null) TitleBarRightInsetColumn.Width = new GridLength(180);
                HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
                HeaderActionsPanel.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetRow(HeaderActionsPanel, 1);
                Grid.SetColumn(HeaderActionsPanel, 2);
                Grid.SetColumnSpan(HeaderActionsPanel, 2);
                HeaderActionsPanel.MinWidth = 0;
                if (UpdateColumn != null) UpdateColumn.Width = GridLength.Auto;
                if (CheckUpdateLink != null) CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Center;
                if (LanguageSelector != null) LanguageSelector.HorizontalAlignment = HorizontalAlignment.Center;
                PlaceWebsiteLink(true);
                HeaderGrid.Padding = new Thickness(16, 6, 16, 2);
            }
            else if (width >= 740)
            {
                if (TitleBarRightInsetColumn != null) TitleBarRightInsetColumn.Width = new GridLength(180);
                HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
                HeaderActionsPanel.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetRow(HeaderActionsPanel, 1);
                Grid.SetColumn(HeaderActionsPanel, 2);
                Grid.SetColumnSpan(HeaderActionsPanel, 2);
                HeaderActionsPanel.MinWidth = 0;
                if (UpdateColumn != null) UpdateColumn.Width = GridLength.Auto;
                if (CheckUpdateLink != null) CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Center;
                if (LanguageSelector != null) LanguageSelector.HorizontalAlignment = HorizontalAlignment.Center;
                PlaceWebsiteLink(true);
                HeaderGrid.Padding = new Thickness(14, 6, 14, 2);
            }
            else
            {
                // Below 740 the title-bar inset collapses. The actions move to their own row 2
                // across all four columns: the update link on the left and the language selector
                // on the right.
                if (TitleBarRightInsetColumn != null) TitleBarRightInsetColumn.Width = new GridLength(0);
                HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
                HeaderActionsPanel.Margin = new Thickness(0, 8, 0, 0);
                Grid.SetRow(HeaderActionsPanel, 2);
                Grid.SetColumn(HeaderActionsPanel, 0);
                Grid.SetColumnSpan(HeaderActionsPanel, 4);
                HeaderActionsPanel.MinWidth = 0; 
                if (UpdateColumn != null) UpdateColumn.Width = new GridLength(1, GridUnitType.Star);
                if (CheckUpdateLink != null) CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Left;
                if (LanguageSelector != null) LanguageSelector.HorizontalAlignment = HorizontalAlignment.Right;
                PlaceWebsiteLink(false);
                HeaderGrid.Padding = new Thickness(12, 6, 12, 2);
            }

            bool twoColumn = width >= TwoColumnCardsThresholdEpx;
            // The Manual profile forces the browser-only card layout whatever the width.
            bool forceBrowserOnly = _settingsService?.Settings.SelectedProfile == ProfileType.Manual;
            ApplyCardLayout(twoColumn, forceBrowserOnly);

            bool footerTwoColumn = width >= 720;
            ApplyFooterLayout(footerTwoColumn);

            LayoutControlRow();
        }

        private void ApplyFooterLayout(bool isWide)
        {
            // Wide layout: support on the left and licence on the right in one row, with the
            // second row collapsed to zero height. Narrow layout: both span the full width,
            // licence below support with an 8 px gap.
            if (isWide)
            {
                FooterSupportColumn.Width = GridLength.Auto;
                FooterSpacerColumn.Width = new GridLength(1, GridUnitType.Star);
                FooterLicenseColumn.Width = GridLength.Auto;
                FooterSecondRow.Height = new GridLength(0);

                Grid.SetColumn(FooterSupportSection, 0);
                Grid.SetColumnSpan(FooterSupportSection, 1);
                Grid.SetRow(FooterSupportSection, 0);

                Grid.SetColumn(FooterLicenseSection, 2);
                Grid.SetColumnSpan(FooterLicenseSection, 1);
                Grid.SetRow(FooterLicenseSection, 0);
                FooterLicenseSection.Margin = new Thickness(0);
                FooterSupportSection.Margin = new Thickness(0);
            }
            else
            {
                FooterSupportColumn.Width = new GridLength(1, GridUnitType.Star);
                FooterSpacerColumn.Width = new GridLength(0);
                FooterLicenseColumn.Width = new GridLength(0);
                FooterSecondRow.Height = GridLength.Auto; 

                Grid.SetColumn(FooterSupportSection, 0);
                Grid.SetColumnSpan(FooterSupportSection, 3);
                Grid.SetRow(FooterSupportSection, 0);

                Grid.SetColumn(FooterLicenseSection, 0);
                Grid.SetColumnSpan(FooterLicenseSection, 3);
                Grid.SetRow(FooterLicenseSection, 1);

                FooterSupportSection.Margin = new Thickness(0);
                FooterLicenseSection.Margin = new Thickness(0, 8, 0, 0);
            }
        }

        private async Task RefreshLicenseAsync(bool showStatus = false, string reason = "refresh")
        {
            try
            {
                // The loading indicator is always switched off in finally, whether the check
                // succeeds or fails.
                if (showStatus) ShowLicenseStatus(Messages.LicenseVerifying, InfoBarSeverity.Informational);
                SetLicenseLoading(true);
                // ConfigureAwait(false) means ApplyLicenseSnapshot may run off the UI thread. That
                // method queues all its element changes onto _ui.
                var snapshot = await _licenseService.VerifyAsync(reason).ConfigureAwait(false);
                ApplyLicenseSnapshot(snapshot);
            }
            catch (Exception)
            {
                // On failure, falls back to the service's last snapshot and shows a verify-error
                // warning.
                ApplyLicenseSnapshot(_licenseService.Snapshot);
                ShowLicenseStatus(Messages.LicenseVerifyError, InfoBarSeverity.Warning);
            }
            finally
            {
                SetLicenseLoading(false);
            }
        }

        private void UpdateLicenseUI()
        {
            ApplyLicenseSnapshot(_currentLicenseSnapshot);
        }

        /// <summary>
        /// The fields are updated straight away, so _isLicensed is correct for the caller. The
        /// visible controls are rebuilt later on the dispatcher.
        /// </summary>
        private void ApplyLicenseSnapshot(LicenseSnapshot snapshot)
        {
            _currentLicenseSnapshot = snapshot;
            _isLicensed = snapshot.State.IsLicensed;

            var license = snapshot.License;

            UpdateTrayStateForCurrentProfile();

            _ui?.TryEnqueue(() =>
            {
#if OTHER_HEADER_BUTTON // header status button of another window variant; its controls and types are not in this program (README)
                try
                {
                    var btn = SettingsButton;
                    if (btn != null)
                    {
                        btn.Label = GetString("MainWindow_SettingsMenu_Title");

                        // A new licence dot, content grid, marketplace glyphs and progress ring
                        // are built on every call. The overview dot, the status menu and
                        // _closeListener are built only once.
                        _licenseDot = new global::Microsoft.UI.Xaml.Shapes.Ellipse
                        {
                            Width = 8,
                            Height = 8,
                            Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        
                        if (_ovDot == null)
                        {
                            _ovDot = new global::Microsoft.UI.Xaml.Shapes.Ellipse
                            {
                                Width = 8,
                                Height = 8,
                                Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 6, 0),
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            try { _licenseToggle = new MenuFlyoutToggleItem { Text = GetString("License_Toggle_String") }; } catch { }
                            _statusMenu = new MenuFlyout();
                            _licenseToggle.Click += async (_, __) => await OpenLicenseSectionAsync();
                            _statusMenu.Items.Add(_licenseToggle);
                            var developItem = new MenuFlyoutItem { Text = GetString("MainWindow_DevelopSupportMenu_Text") };
                            // Opens the licence section for the current extra marketplace. When
                            // _currentExtraMarketplace is null, the Wildberries value of
                            // SupportMarketplace is used. A value read from the current user's
                            // registry is passed along with it, or null if that value is missing
                            // or not a string. Errors are swallowed.
                            developItem.Click += async (_, __) => { try { await LicenseSection.LaunchAsync(MarketplaceLabel.Single(_currentExtraMarketplace ?? pridevio.Models.SupportMarketplace.Wildberries), Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\numberries", "Key", null) as string).ConfigureAwait(false); } catch { } };
                            _statusMenu.Items.Add(developItem);
                            _statusMenu.Items.Add(new MenuFlyoutSeparator());
                            var refreshItem = new MenuFlyoutItem { Text = GetString("License_Refresh_Title") };
                            refreshItem.Click += async (_, __) => { try { await RefreshLicenseAsync(showStatus: false, reason: "branding-refresh").ConfigureAwait(false); } catch { } };
                            _statusMenu.Items.Add(refreshItem);
                        }
                        
                        // Hides the XAML text, because the rebuilt content below carries its own
                        // title.
                        SettingsButtonTextBlock.Visibility = Visibility.Collapsed;
                        
                        var leftPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
                        Grid.SetColumn(leftPanel, 0);
                        
                        var customContent = new Grid();
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); 
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); 
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); 
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); 
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); 
                        customContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        
                        Grid.SetColumn(_licenseDot, 0);
                        customContent.Children.Add(_licenseDot);
                        
                        Grid.SetColumn(_ovDot, 1);
                        customContent.Children.Add(_ovDot);
                        
                        var txt = new TextBlock { Text = GetString("MainWindow_SettingsMenu_Title"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(txt, 2);
                        customContent.Children.Add(txt);
                        
                        var spacer = new Border { Width = 4 };
                        Grid.SetColumn(spacer, 3);
                        customContent.Children.Add(spacer);
                        
                        // Marketplace status glyphs; their colours are set from the monitor states
                        // further down.
                        _wbRowGlyph = new TextBlock { Text = "₽".PadRight(2,'\u2000'), VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(_wbRowGlyph, 4);
                        customContent.Children.Add(_wbRowGlyph);
                        
                        _ozonRowGlyph = new TextBlock { Text = "ⓞ", VerticalAlignment = VerticalAlignment.Center };
                        ToolTipService.SetToolTip(_ozonRowGlyph, "ozon.ru");
                        Grid.SetColumn(_ozonRowGlyph, 5);
                        customContent.Children.Add(_ozonRowGlyph);
                        
                        _licenseLoadingArc = new ProgressRing
                        {
                            Width = 16,
                            Height = 16,
                            IsIndeterminate = true,
                            IsActive = false,
                            Visibility = Visibility.Collapsed,
                            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(_licenseLoadingArc, 6);
                        customContent.Children.Add(_licenseLoadingArc);
                        
                        leftPanel.Children.Add(customContent);
                        
                        // The badge wraps the whole custom content. -1 is the starting value, and
                        // the real value is set below from the licence state.
                        var notification = new BadgeNotification((Microsoft.UI.Xaml.FrameworkElement)customContent)
                        {
                            BadgeValue = -1,
                            BadgePlacementMode = BadgePlacementMode.TopRight,
                            Margin = new Thickness(-2, -2, 0, 0)
                        };
                        try
                        {
                            var systemAccentBrush = (Application.Current.Resources["SystemAccentColor"] as Microsoft.UI.Xaml.Media.SolidColorBrush) ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.CornflowerBlue);
                            var systemAttentionBrush = (Application.Current.Resources["SystemFillColorAttentionBrush"] as Microsoft.UI.Xaml.Media.SolidColorBrush) ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange);
                            notification.BadgeBorderBrush = systemAccentBrush;
                            notification.BadgeBackground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                            notification.BadgeForeground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemBaseHighColor"];
                        }
                        catch { }
                        _licenseBadgeNotification = notification; 
                        // The old content is replaced wholesale with the new panel.
                        var _prevLeft = btn.Content as UIElement; 
                        btn.Content = leftPanel;
                        btn.Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 12, 2);
                        
                        if (_closeListener == null)
                        {
                            _closeListener = new BadgeNotification(this.Content as Microsoft.UI.Xaml.FrameworkElement)
                            {
                                BadgeValue = -1,
                                BadgePlacementMode = BadgePlacementMode.TopRight,
                                Margin = new Thickness(-2, -2, 0, 0),
                                Width = 0,
                                Height = 0,
                                Visibility = Visibility.Collapsed 
                            };
                            try
                            {
                                var systemAccentBrush = (Application.Current.Resources["SystemAccentColor"] as Microsoft.UI.Xaml.Media.SolidColorBrush) ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.CornflowerBlue);
                                _closeListener.BadgeBorderBrush = systemAccentBrush;
                                _closeListener.BadgeBackground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                                _closeListener.BadgeForeground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemBaseHighColor"];
                            }
                            catch { }
                        }
                        
                        // Both dots are green when the snapshot has a licence object and red when
                        // it has none.
                        _licenseDot.Fill = license == null ? 
                            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed) : 
                            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.MediumSeaGreen);
                        _ovDot.Fill = license == null ? 
                            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed) : 
                            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.MediumSeaGreen);
                        
                        try
                        {
                            var normalGlyphBrush = Application.Current.Resources["TextFillColorPrimaryBrush"] as Microsoft.UI.Xaml.Media.Brush;
                            var dimmedGlyphBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(128, 255, 255, 255));
                            var zeroBadgeBrush = Application.Current.Resources["SystemFillColorCriticalBrush"] as Microsoft.UI.Xaml.Media.Brush;
                            var onBrush = Application.Current.Resources["SystemAccentColorLight3"] as Microsoft.UI.Xaml.Media.Brush;
                            var offBrush = Application.Current.Resources["SystemAccentColorDark3"] as Microsoft.UI.Xaml.Media.Brush;
                            var borderBrush = Application.Current.Resources["SystemAccentColorDark2"] as Microsoft.UI.Xaml.Media.Brush;
                            var pausedFg = Application.Current.Resources["SystemFillColorCautionBrush"] as Microsoft.UI.Xaml.Media.Brush;
                            
                            if (_wbRowGlyph != null)
                            {
                                // Monitor state strings map to brushes: "on" is light accent and
                                // "off" is dark accent. The pause state is "paused" for one
                                // monitor and "awaiting_login" for the other, and both get the
                                // caution brush. Any other value gets a half-transparent white.
                                switch (_wbMonitorService.State) {
                                    case "on":
                                        _wbRowGlyph.Foreground = onBrush;
                                        break;
                                    case "off":
                                        _wbRowGlyph.Foreground = offBrush;
                                        break;
                                    case "paused":
                                        _wbRowGlyph.Foreground = pausedFg;
                                        break;
                                    default:
                                        _wbRowGlyph.Foreground = dimmedGlyphBrush;
                                        break;
                                }
                            }
                            if (_ozonRowGlyph != null)
                            {
                                switch (_ozonMonitorService.State) {
                                    case "on":
                                        _ozonRowGlyph.Foreground = onBrush;
                                        break;
                                    case "off":
                                        _ozonRowGlyph.Foreground = offBrush;
                                        break;
                                    case "awaiting_login":
                                        _ozonRowGlyph.Foreground = pausedFg;
                                        break;
                                    default:
                                        _ozonRowGlyph.Foreground = dimmedGlyphBrush;
                                        break;
                                }
                            }

                            if (_licenseBadgeNotification != null)
                            {
                                // 0 only when a licence exists and the state reports licensed;
                                // otherwise -1.
                                int bv = (license == null || _isLicensed == false) ? -1 : 0;
                                _licenseBadgeNotification.BadgeValue = bv;
                            }
                        }
                        catch { }
                    }

                    // With no licence the status bar is hidden, and a warning appears only if the
                    // service says a refresh is required.
                    if (license == null)
                    {
                        HideLicenseStatus();
                        if (_licenseService.RefreshRequired)
                            ShowLicenseStatus(Messages.LicenseVerifyError, InfoBarSeverity.Warning);
                    }
                    else
                    {
                        // Levels 1 to 3 map to their own labels; any other value, including 0,
                        // shows the user label.
                        var levelKey = license!.Level switch
                        {
                            1 => "Account_LicenseLevel_Employee",
                            2 => "Account_LicenseLevel_Partner",
                            3 => "Account_LicenseLevel_Developer",
                            _ => "Account_LicenseLevel_User"
                        };
                        var levelText = Microsoft.Windows.ApplicationModel.Resources.ResourceLoader.GetForViewIndependentUse().GetString(levelKey);
                        // For a licence that is not lifetime, a missing EndsAt is formatted as the
                        // default value of its type.
                        var endText = license!.IsLifetime ? GetString("Account_LicenseStatus_Lifetime") : Messages.FormatLicenseStatusEnding(license.EndsAt ?? default);
                        ShowLicenseStatus(Messages.FormatLicenseStatus(GetString("MainWindow_LicenseStatus_Title"), levelText, endText), InfoBarSeverity.Success);
                    }
                }
                catch (Exception) { }
#else
                // The footer licence button names what it does now, the trial line and its
                // reminder follow the snapshot, and a lost licence stops the work.
                LicenseManageButtonText.Text = GetString(_isLicensed ? "MainWindow_LicenseEnter.Text" : "MainWindow_LicenseProtected.Text");
                ShowLicenseStatus(snapshot.State.Message, InferLicenseSeverity(snapshot.State.Message));
                ApplyTrialNotice(snapshot);
                if (IsLicenseLostState(snapshot.State.Kind))
                {
                    StopAllMonitorsForLicenseLoss(snapshot.State.Kind);
                }
                UpdateControlButtonState();
#endif
            });
        }
    }
}
