/*
 * Sets up the main window and keeps its layout responsive to width. The constructor takes its
 * services from App.CurrentApp, hooks window messages through a subclass, applies theme and
 * backdrop, and pushes the work that needs a finished layout onto the UI dispatcher queue.
 * Localized strings come from a lazily built resource context and cached keyword lists, which
 * SetResourceLanguage drops so the next lookup uses the new language. Grid size changes feed three
 * paths: a debounced drag-region refresh, a switch between header layouts, and a deferred auto-fit
 * of the window height when the column mode changes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using pridevio.Licensing;
using pridevio.Services;
using pridevio.Helpers;
using pridevio.Models;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Windows.ApplicationModel.Resources;
using System.Globalization;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Captured on the thread that builds the window, so the window must be created on a UI thread;
    /// all deferred work in this class is enqueued here.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private bool _isInitializing = true;
    private string _currentRecognizedNumber = "";
    private string _tsplSupportStatusText = string.Empty;
    /// <summary>
    /// Name of the last applied responsive state; an empty string makes the next
    /// UpdateResponsiveStates call apply its layout again.
    /// </summary>
    private string _currentResponsiveState = "";
    /// <summary>
    /// -1 is below any real inset width, so the first comparison always sees a change.
    /// </summary>
    private double _lastRightInsetWidth = -1;
    private string _monitorTrigger = "other";

    private static ResourceManager ResourceManager => _resourceManager ??= new ResourceManager();
    private static ResourceMap ResourceMap => _resourceMap ??= ResourceManager.MainResourceMap.GetSubtree("Resources");
    /// <summary>
    /// Each keyword list is split once and cached until SetResourceLanguage clears it, so the next
    /// read uses the new language.
    /// </summary>
    private static string[] LicenseErrorKeywords => _licenseErrorKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Error");
    private static string[] LicenseWarningKeywords => _licenseWarningKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Warning");
    private static string[] LicenseInfoKeywords => _licenseInfoKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Info");
    private static bool IsCaptureSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);

    /// <summary>
    /// The language qualifier is set only when the context is created, so a language change takes
    /// effect only after the cached context is set to null.
    /// </summary>
    private static ResourceContext GetOrCreateResourceContext()
    {
        if (_resourceContext is null)
        {
            _resourceContext = ResourceManager.CreateResourceContext();
            _resourceContext.QualifierValues["Language"] = _currentLanguageTag;
        }
        return _resourceContext;
    }

    /// <summary>
    /// Clearing the context and the keyword caches makes GetOrCreateResourceContext and
    /// SplitKeywords rebuild from the new tag on their next use.
    /// </summary>
    private static void SetResourceLanguage(string languageTag)
    {
        _currentLanguageTag = languageTag;
        Services.Usage.UsageReporter.NoteLanguage(languageTag);
        _resourceContext = null;
        Helpers.Messages.SetLanguage(languageTag);
        CultureInfo.CurrentUICulture = new CultureInfo(languageTag);
        TrySetPrimaryLanguageOverride(languageTag);
        _licenseErrorKeywords = null;
        _licenseWarningKeywords = null;
        _licenseInfoKeywords = null;
    }

    [DebuggerNonUserCode]
    [DebuggerDisableUserUnhandledExceptions]
    private static void TrySetPrimaryLanguageOverride(string languageTag)
    {
        try
        {
            global::Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = languageTag;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
        }
        catch
        {
        }
    }

    [DebuggerNonUserCode]
    [DebuggerDisableUserUnhandledExceptions]
    private void ApplySystemBackdrop()
    {
        try
        {
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                var backdrop = new MicaBackdrop();
                backdrop.Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base;
                this.SystemBackdrop = backdrop;
                if (MainGrid != null)
                    MainGrid.Background = new SolidColorBrush(Colors.Transparent);
            }
            else
            {
                try
                {
                    this.SystemBackdrop = new DesktopAcrylicBackdrop();
                }
                catch
                {
                    if (MainGrid != null && Application.Current.Resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var brush) && brush is SolidColorBrush solidBrush)
                        MainGrid.Background = solidBrush;
                }
            }
        }
        catch
        {
            if (MainGrid != null && Application.Current.Resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var fallbackBrush) && fallbackBrush is SolidColorBrush fallbackSolidBrush)
                MainGrid.Background = fallbackSolidBrush;
        }
    }

    [DebuggerNonUserCode]
    [DebuggerDisableUserUnhandledExceptions]
    private void ApplyThemeFromSystem()
    {
        try
        {
            _uiSettings ??= new UISettings();
            var bg = _uiSettings.GetColorValue(UIColorType.Background);
            // The channel sum runs from 0 to 765, and 382 is about half of that. Black (0) gives
            // dark, white (765) gives light, and mid gray 128,128,128 sums to 384, which gives
            // light.
            var isDark = (bg.R + bg.G + bg.B) < 382;
            MainGrid.RequestedTheme = isDark ? ElementTheme.Dark : ElementTheme.Light;
            Services.Usage.UsageReporter.NoteTheme(isDark);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lookup order is the key, then key + ".Text", then the key itself. A missing resource
    /// therefore shows its raw key and never null.
    /// </summary>
    private static string GetString(string key)
    {
        return TryGetResource(key) ?? TryGetResource(key + ".Text") ?? key;
    }

    [DebuggerNonUserCode]
    [DebuggerDisableUserUnhandledExceptions]
    private static string? TryGetResource(string resourceKey)
    {
        var value = LookupResourceString(resourceKey);
        if (!string.IsNullOrEmpty(value))
            return value;

        // A dotted key is retried with slashes, so "Foo.Text" is also looked up as "Foo/Text".
        if (resourceKey.Contains('.'))
        {
            value = LookupResourceString(resourceKey.Replace('.', '/'));
            if (!string.IsNullOrEmpty(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Uses the current UI culture, so number and date formatting follow the chosen language. A
    /// missing key formats the key text itself.
    /// </summary>
    private static string FormatString(string key, params object[] args)
    {
        var fmt = GetString(key);
        return string.Format(CultureInfo.CurrentUICulture, fmt, args);
    }

    [DebuggerNonUserCode]
    [DebuggerDisableUserUnhandledExceptions]
    private static T? TryGetAppResource<T>(string key) where T : class
    {
        try
        {
            if (Application.Current?.Resources?.TryGetValue(key, out var v) == true)
                return v as T;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// For example, "Expired; Invalid ;;" becomes ["expired", "invalid"]. Empty parts are dropped
    /// and whitespace is trimmed before lowercasing.
    /// </summary>
    private static string[] SplitKeywords(string key)
        => GetString(key).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .Select(k => k.ToLowerInvariant()).ToArray();

    private static string EnterLicenseKeyMessage => GetString("MainWindow_EnterLicenseKeyMessage");
    private static string LicenseActivatedTitle => GetString("MainWindow_LicenseActivatedTitle");
    private static string LicenseActivatedBody => GetString("MainWindow_LicenseActivatedBody");
    private static string LicenseStatusTitle => GetString("MainWindow_LicenseStatusHeader");

    public void InitializeWindowSize()
    {
    }

    private string _lastLoggedCustomSize = string.Empty;

    /// <summary>
    /// Order matters: the UI tree, title bar and hooks come first. The service fields must be set
    /// before the license snapshot, profile and string calls that read them. _isInitializing stays
    /// true until all of that is done.
    /// </summary>
    public MainWindow()
    {
        this.InitializeComponent();

        // A placeholder "not activated" snapshot until the license service is read below.
        _currentLicenseSnapshot = new LicenseSnapshot(null, LicenseState.NotActivated(Helpers.Messages.LicenseNotFound));

        this.Title = GetString("MainWindow_WindowTitle");

        // Content extends under the title bar, so the drag region is set here and set again once
        // layout has real sizes.
        this.ExtendsContentIntoTitleBar = true;

        ConfigureDragRegion();

        try
        {
            MainGrid!.ActualThemeChanged += (_, __) => ConfigureTitleBar();
            MainGrid!.SizeChanged += MainGrid_SizeChanged;
        }
        catch (Exception) { }

        try
        {
            Services.Usage.UsageReporter.NoteMainWindow(WindowNative.GetWindowHandle(this));
        }
        catch (Exception)
        {
        }

        try
        {
            _wndSubclass = new WindowSubclass(this);
            _wndSubclass.Install();

            _wndSubclass.RegisterBringToFrontHandler(() => BringToForeground());
            _wndSubclass.RegisterMaximizeHandler(() => ToggleWindowWidth());
            // The first callback only raises the _sessionEnding flag; the second runs
            // OnSessionEnd.
            _wndSubclass.RegisterSessionEndHandlers(() => _sessionEnding = true, OnSessionEnd);

            this.Closed += (_, __) =>
            {
                // Hooks are removed when the window closes; a failure there is ignored.
                try { _wndSubclass?.Uninstall(); } catch (Exception) { }
            };
        }
        catch (Exception)
        {
        }

        try
        {
            ApplyThemeFromSystem();
            // Title bar setup runs again after the constructor returns, when the queue first
            // drains.
            _ui?.TryEnqueue(() =>
            {
                ConfigureTitleBar();
            });

            _ui?.TryEnqueue(() =>
            {
                try
                {
                    _uiSettings = new UISettings();
                    // The handler re-enqueues onto _ui before touching MainGrid or the title bar.
                    _uiSettings.ColorValuesChanged += (_, __) =>
                    {
                        _ui?.TryEnqueue(() =>
                        {
                            try { ApplyThemeFromSystem(); ConfigureTitleBar(); }
                            catch (Exception) { }
                        });
                    };
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }

        // The service fields are read from the app object before any call below that uses them.
        var app = App.CurrentApp;
        this._captureService = app.CaptureService;
        this._printService = app.PrintService;
        this._settingsService = app.SettingsService;
        this._tsplCapabilityService = app.TsplCapabilityService;
        this._licenseService = app.LicenseService;
        this._wbMonitorService = app.WbMonitorService;
        this._ozonMonitorService = app.OzonMonitorService;
        SyncBridgeMarketplace();
        this._updateService = app.UpdateService;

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
        this.Activated += MainWindow_ActivatedCommitPrintRange;
        SetupTrayIntegration();

        // Prefer the content's Loaded event. Without a FrameworkElement root, the first Activated
        // event runs the same handler once, guarded by the captured flag.
        if (Content is FrameworkElement content)
        {
            content.Loaded += MainWindow_Loaded;
        }
        else
        {
            bool initialized = false;
            Activated += (s, e) =>
            {
                if (!initialized)
                {
                    initialized = true;
                    // MainWindow_Loaded does not read its event args, so null is passed.
                    MainWindow_Loaded(s, null!);
                }
            };
        }

        CheckScreenResolution();

        try { ApplySystemBackdrop(); } catch (Exception) { }

        ApplyLicenseSnapshot(_currentLicenseSnapshot);

        RefreshUIStrings();

        ApplyProfileUI(_settingsService.Settings.SelectedProfile);

        _isInitializing = false;

        _ui.TryEnqueue(() =>
        {
            TryBootAutoStart("autostart-launch");
        });

        if (!_isLicensed)
        {
            // Waits 300 ms on the thread pool, then returns to the UI queue, so the license gate
            // runs only after the constructor has returned.
            Task.Run(async () =>
            {
                await Task.Delay(300);
                _ui?.TryEnqueue(async () => await EnforceLicenseGateAsync());
            });
        }

        UpdateStatusIcons();
        UpdateHotKeyTexts();

        // Started without awaiting; "window-open" is the trigger name passed with the forced
        // refresh.
        RefreshLicenseAsync(force: true, trigger: "window-open");
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            SetupWindowSizeMonitoring();

            // ActualWidth is 0 before the first layout pass, so the AppWindow width is used
            // instead. The 720 cutoff matches the footer and fit-mode threshold.
            double w = MainGrid.ActualWidth > 0 ? MainGrid.ActualWidth : this.GetAppWindow()?.Size.Width ?? 0;
            _wasWideMode = w >= 720;

            ConfigureWindowSizeConstraints();
            UpdateWindowSizeIfNeeded(isInitial: false);
            UpdateContentScaling();

            ConfigureDragRegion();

            UpdateResponsiveStates(w);

            // A low-priority second pass after layout settles. Clearing the cached state bypasses
            // the same-state early return, so the layout is applied again with the final width.
            _ui?.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                try
                {
                    double w2 = MainGrid.ActualWidth > 0 ? MainGrid.ActualWidth : this.GetAppWindow()?.Size.Width ?? 0;
                    _currentResponsiveState = ""; // force recompute
                    UpdateResponsiveStates(w2);
                }
                catch
                {
                }
            });

        }
        catch (Exception)
        {
        }
    }

    private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleDragRegionUpdate();

        UpdateResponsiveStates(e.NewSize.Width);

        // Height fitting is scheduled only when the column mode actually changes, not on every
        // resize.
        UpdateMinHeightConstraintOnModeChange(e.NewSize.Width);
    }

    private void UpdateMinHeightConstraintOnModeChange(double width)
    {
        // Modes are 0 below 720, 1 from 720 up, and 2 at the two-column threshold. Widening from
        // 700 to 730 moves 0 to 1 and schedules a fit; 730 to 735 does nothing.
        int mode = width >= TwoColumnCardsThresholdEpx ? 2
                 : width >= 720 ? 1
                 : 0;
        if (_lastFitMode == mode) return;
        _lastFitMode = mode;

        ScheduleAutoFitHeight(shrinkToContent: false);
    }

    private void ScheduleAutoFitHeight(bool shrinkToContent = false)
    {
        // The shrink request stays set until AutoFitWindowHeight consumes it, so several schedules
        // before a run merge into one shrink.
        if (shrinkToContent) _autoFitShrinkPending = true;
        try { _ui.TryEnqueue(DispatcherQueuePriority.Low, AutoFitWindowHeight); }
        catch { }
    }

    private void AutoFitWindowHeight()
    {
        // Skips while a resize from this method is in progress; the finally block always clears
        // the flag.
        if (_autoFitBusy) return;
        bool shrink = _autoFitShrinkPending;
        _autoFitShrinkPending = false;
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow is null || MainScrollViewer is null) return;

            if (appWindow.Presenter is not OverlappedPresenter presenter) return;
            // Only a restored window is resized; maximized or minimized windows are left alone.
            if (presenter.State != OverlappedPresenterState.Restored) return;

            double actual = MainScrollViewer.ExtentHeight;
            double viewport = MainScrollViewer.ViewportHeight;
            // A size of 1 or less means layout has not measured yet. The fit is retried up to 8
            // times, each as a new low-priority enqueue, and the counter resets after a real
            // measurement.
            if (actual <= 1 || viewport <= 1)
            {
                if (_autoFitRetries < 8)
                {
                    _autoFitRetries++;
                    ScheduleAutoFitHeight(shrink);
                }
                return;
            }
            _autoFitRetries = 0;

            // When shrinking, the panel's desired height replaces the scroll extent if it is
            // smaller, so the window can become shorter than its current content area.
            if (shrink && MainStackPanel is not null)
            {
                var want = MainStackPanel.DesiredSize.Height;
                if (want > 1 && want < actual) actual = want;
            }

            // The gap is in DIPs and converted to pixels by the scale. For example, extent 820,
            // viewport 700 and scale 1.5 add 180 px. The result is clamped between 540 px (360 ×
            // 1.5) and the work-area height. Gaps under 2 DIPs are ignored.
            double dipDelta = actual - viewport;
            if (Math.Abs(dipDelta) < 2) return;

            double scale = Content?.XamlRoot?.RasterizationScale is double r
                ? r : DpiHelper.GetWindowDpiScale(this);
            var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            if (display is null) return;
            var workArea = display.WorkArea;

            var size = appWindow.Size;
            var pos = appWindow.Position;
            int minH = (int)Math.Round(360 * scale);
            int newH = Math.Clamp(size.Height + (int)Math.Round(dipDelta * scale), minH, workArea.Height);
            if (newH == size.Height) return;

            _autoFitBusy = true;
            // The minimum is lowered before the move so the presenter allows a shrink. Afterwards
            // it becomes the new height, capped at the work area.
            presenter.PreferredMinimumHeight = minH;
            // Keeps the bottom edge inside the work area. With Y 0, height 1040, newH 900 and
            // pos.Y 300, newY becomes 140. Math.Max stops the upper bound from dropping below
            // workArea.Y.
            int newY = Math.Clamp(pos.Y, workArea.Y, Math.Max(workArea.Y, workArea.Y + workArea.Height - newH));
            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(pos.X, newY, size.Width, newH));
            presenter.PreferredMinimumHeight = Math.Min(newH, workArea.Height);
        }
        catch (Exception)
        {
        }
        finally
        {
            _autoFitBusy = false;
        }
    }

    /// <summary>
    /// A one-shot 50 ms timer, created on first use. The pending flag folds any calls made during
    /// the wait into a single ConfigureDragRegion.
    /// </summary>
    private void ScheduleDragRegionUpdate()
    {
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

        if (!_isDragRegionUpdatePending)
        {
            _isDragRegionUpdatePending = true;
            _dragRegionDebounceTimer.Start();
        }
    }

    private void UpdateResponsiveStates(double width)
    {
        if (HeaderActionsPanel is null || HeaderGrid is null)
            return;

        // 1020 and up is Wide, 740 to 1019 is Medium, 720 to 739 is Large, and below 720 is Small.
        // "2" is appended at the two-column threshold, so 800 gives "Medium" or "Medium2".
        var responsiveState = width >= 1020 ? "Wide" : width >= 740 ? "Medium" : width >= 720 ? "Large" : "Small";
        if (width >= TwoColumnCardsThresholdEpx) responsiveState += "2";
        if (responsiveState == _currentResponsiveState)
            return;

        _currentResponsiveState = responsiveState;

        // Wide and Medium differ only in margin and padding. Large uses the Small layout below,
        // because that branch starts at 740.
        if (width >= 1020)
        {
            if (TitleBarRightInsetColumn is not null) TitleBarRightInsetColumn.Width = new GridLength(140);
            HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
            HeaderActionsPanel.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetRow(HeaderActionsPanel, 1);
            Grid.SetColumn(HeaderActionsPanel, 2);
            Grid.SetColumnSpan(HeaderActionsPanel, 2);
            HeaderActionsPanel.MinWidth = 0;

            if (UpdateColumn is not null)
                UpdateColumn.Width = GridLength.Auto;

            if (CheckUpdateLink is not null)
                CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Center;
            if (LanguageSelector is not null)
                LanguageSelector.HorizontalAlignment = HorizontalAlignment.Center;
            PlaceWebsiteLink(true);

            HeaderGrid.Padding = new Thickness(16, 6, 16, 2);
        }
        else if (width >= 740)
        {
            if (TitleBarRightInsetColumn is not null) TitleBarRightInsetColumn.Width = new GridLength(140);
            HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
            HeaderActionsPanel.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetRow(HeaderActionsPanel, 1);
            Grid.SetColumn(HeaderActionsPanel, 2);
            Grid.SetColumnSpan(HeaderActionsPanel, 2);
            HeaderActionsPanel.MinWidth = 0;

            if (UpdateColumn is not null)
                UpdateColumn.Width = GridLength.Auto;

            if (CheckUpdateLink is not null)
                CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Center;
            if (LanguageSelector is not null)
                LanguageSelector.HorizontalAlignment = HorizontalAlignment.Center;
            PlaceWebsiteLink(true);

            HeaderGrid.Padding = new Thickness(14, 6, 14, 2);
        }
        else
        {
            // In narrow layouts the title bar inset column collapses, and the actions move to row
            // 2, spanning all four columns.
            if (TitleBarRightInsetColumn is not null) TitleBarRightInsetColumn.Width = new GridLength(0);
            HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
            HeaderActionsPanel.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(HeaderActionsPanel, 2);
            Grid.SetColumn(HeaderActionsPanel, 0);
            Grid.SetColumnSpan(HeaderActionsPanel, 4);
            HeaderActionsPanel.MinWidth = 0;

            if (UpdateColumn is not null)
                UpdateColumn.Width = new GridLength(1, GridUnitType.Star);

            if (CheckUpdateLink is not null)
                CheckUpdateLink.HorizontalAlignment = HorizontalAlignment.Left;
            if (LanguageSelector is not null)
                LanguageSelector.HorizontalAlignment = HorizontalAlignment.Right;
            PlaceWebsiteLink(false);

            HeaderGrid.Padding = new Thickness(12, 6, 12, 2);
        }

        // Cards, footer and control row are rearranged only when the state name changed. The
        // manual profile puts the control row after recognition.
        bool twoCol = width >= TwoColumnCardsThresholdEpx;
        bool footerHorizontal = width >= 720;
        ApplyCardLayout(twoColumns: twoCol,
                        controlRowFollowsRecognition: _settingsService?.Settings.SelectedProfile == pridevio.Models.ProfileType.Manual);
        ApplyFooterLayout(footerHorizontal);
        LayoutControlRow();
    }
}
