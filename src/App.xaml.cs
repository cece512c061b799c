/*
 * The application object. OnLaunched creates the shared services once (settings, licence, print
 * with the licence resolver, capture, the WB and Ozon monitors with the extension's shelf-task and
 * pack-panel services, update, app events, the diagnostics log, pulse and upload) and hands them
 * out through App.CurrentApp. While onboarding is not completed the first-run wizard is shown
 * first; the main window opens after it, together with the tray icon. A start from Windows
 * autostart (command-line switch --autostart) or the first start after an update (the stored
 * LastShownVersion differs from the running version) is passed on to the main window, and after an
 * update the licence's startup recovery runs. Closing the main window saves the settings and
 * shuts the services down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.AppEvents;
using pridevio.Windows.Wizard;

namespace pridevio;

public partial class App : Application
{
    /// <summary>Command-line switch the autostart entry passes when Windows starts the program.</summary>
    public const string AutostartSwitch = "--autostart";

    /// <summary>Set in the constructor, before any window or service reads it.</summary>
    public static App CurrentApp { get; private set; } = null!;

    public SettingsService SettingsService { get; private set; } = null!;
    public LicenseService LicenseService { get; private set; } = null!;
    public TsplCapabilityService TsplCapabilityService { get; private set; } = null!;
    public PrintService PrintService { get; private set; } = null!;
    public CaptureService CaptureService { get; private set; } = null!;
    public WbMonitorService? WbMonitorService { get; private set; }
    public OzonMonitorService? OzonMonitorService { get; private set; }
    public UpdateService UpdateService { get; private set; } = null!;
    public TrayService? TrayService { get; private set; }
    public AppEventsService? AppEvents { get; private set; }

    /// <summary>
    /// True when the licence server has reported a minimum supported version above the running one.
    /// </summary>
    public bool IsBelowMinimumVersion
    {
        get
        {
            var min = LicenseService?.CachedMinimumSupportedVersion;
            return !string.IsNullOrWhiteSpace(min)
                && new UpdateInfo { Version = min! }.IsNewer();
        }
    }

    /// <summary>True while an update is being downloaded or its installer is being started.</summary>
    public bool IsUpdateInProgress => UpdateService?.IsInstalling == true;

    private MainWindow? _mainWindow;
    private WelcomeWizardWindow? _wizardWindow;
    private bool _launchedFromAutostart;
    private bool _launchedAfterUpdate;
    private int _shutdownDone;

    public App()
    {
        CurrentApp = this;
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            try { DiagLog.Error("APP.unhandled", e.Exception); } catch { }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _launchedFromAutostart = Environment.GetCommandLineArgs()
            .Any(a => string.Equals(a, AutostartSwitch, StringComparison.OrdinalIgnoreCase));

        try { DiagSession.BeginSession(out _); } catch { }
        DiagnosticService.Instance.Initialize();

        CreateServices();

        // The first start of a new version: the stored version is remembered at once, so the
        // post-update steps run only on this one start.
        var settings = SettingsService.Settings;
        _launchedAfterUpdate = !string.IsNullOrEmpty(settings.LastShownVersion)
            && !string.Equals(settings.LastShownVersion, UpdateInfo.FullVersionString, StringComparison.Ordinal);
        if (settings.LastShownVersion != UpdateInfo.FullVersionString)
        {
            settings.LastShownVersion = UpdateInfo.FullVersionString;
            try { SettingsService.Save(); } catch { }
        }

        if (!settings.OnboardingCompleted)
            ShowWizard();
        else
            _ = ShowMainWindowAsync();
    }

    private void CreateServices()
    {
        SettingsService = new SettingsService();
        var settings = SettingsService.Settings;
        LicenseService = new LicenseService();
        TsplCapabilityService = new TsplCapabilityService();
        // Printing is gated by the licence through the resolver; mode, filters and profile are
        // read from the current settings on every job.
        PrintService = new PrintService(
            TsplCapabilityService,
            () => settings.GetPrintMode(settings.SelectedProfile),
            () => settings.PrintFilterSettings,
            () => LicenseService.Snapshot.State.IsLicensed,
            () => settings.SelectedProfile);
        CaptureService = new CaptureService(PrintService, SettingsService);
        SettingsService.ApplySettings(PrintService, CaptureService);
        WbMonitorService = new WbMonitorService(PrintService) { Settings = settings.WbMonitorSettings };
        // The panels are on while Ozon labels are printed (the Ozon profile or Ozon as an extra
        // source, as the window offers the shelf reminder), as far as its settings allow.
        Func<bool> ozonPrinted = () => settings.SelectedProfile == ProfileType.Ozon
            || ExtraSourceRules.IsEnabled(settings.ExtraSources, settings.SelectedProfile, "ozon");
        OzonMonitorService = new OzonMonitorService(PrintService)
        {
            ShelfTasks = new OzonShelfTasksService { IsActive = ozonPrinted, SettingsProvider = () => settings.ShelfReminder },
            PackPanel = new OzonPackPanelService { IsActive = ozonPrinted, SettingsProvider = () => settings.ShelfReminder },
        };
        UpdateService = new UpdateService(() => settings.UpdateUrl);
        AppEvents = AppEventsService.Start(settings.LaunchCount, LicenseService, PrintService);

        DiagnosticsUploader.StartIfEnabled();
        DiagnosticsPulse.Start(() =>
            (WbMonitorService?.DescribeForPulse() ?? "") + " " + (OzonMonitorService?.DescribeForPulse() ?? ""));
    }

    private void ShowWizard()
    {
        // The wizard is the only window: its closing must not end the event loop before the main
        // window opens; Shutdown ends the program explicitly on both paths below.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        _wizardWindow = new WelcomeWizardWindow();
        // CompleteWizard marks onboarding completed and closes the wizard; closing it any other
        // way ends the program without opening the main window.
        _wizardWindow.Closed += (_, _) =>
        {
            _wizardWindow = null;
            if (SettingsService.Settings.OnboardingCompleted)
                _ = ShowMainWindowAsync();
            else
                Shutdown("wizard-closed");
        };
        _wizardWindow.Activate();
    }

    private async Task ShowMainWindowAsync()
    {
        if (_launchedAfterUpdate)
        {
            // Re-creates a licence from the server when the update lost the local cache.
            try { await LicenseService.TryStartupRecoveryAsync(isAfterUpdate: true); }
            catch (Exception ex) { DiagLog.Error("APP.startup-recovery", ex); }
        }

        _mainWindow = new MainWindow();
        TrayService = new TrayService(_mainWindow);
        TrayService.UpdateState(false, LicenseService.Snapshot.State.IsLicensed);
        _mainWindow.Closed += (_, _) => Shutdown("main-window-closed");
        // After sleep the window restarts a running WB monitor.
        var ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        Microsoft.Win32.PowerModeChangedEventHandler onPower = (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                ui.TryEnqueue(() => _mainWindow?.OnSystemResumed());
        };
        Microsoft.Win32.SystemEvents.PowerModeChanged += onPower;
        _mainWindow.Closed += (_, _) => Microsoft.Win32.SystemEvents.PowerModeChanged -= onPower;

        _mainWindow.Activate();
        // The main window decides which profile resumes after a start with Windows.
        if (_launchedFromAutostart)
            _mainWindow.OnLaunchedFromWindowsAutostart();

        if (_launchedAfterUpdate)
        {
            _mainWindow.OnLaunchedAfterUpdate();
            _mainWindow.ShowUpdateSuccessNotification();
        }

        // Below the minimum version the window offers the update it finds, or the check.
        if (IsBelowMinimumVersion)
        {
            await UpdateService.CheckForUpdateAsync(false, "below-min-start");
            await _mainWindow.RunUpdateStartupFlowAsync(UpdateService.GetLatestUpdateInfo());
        }
        else
        {
            _ = UpdateService.CheckForUpdateAsync(false, "startup");
        }
    }

    /// <summary>
    /// Windows log-off or shutdown: the settings and the clean-exit mark are written while the
    /// process still may.
    /// </summary>
    public void SaveStateBeforeSessionEnd()
    {
        try { SettingsService?.SaveOnExit(PrintService, CaptureService); } catch { }
        try { DiagSession.MarkCleanExit(); } catch { }
    }

    private void Shutdown(string reason)
    {
        if (System.Threading.Interlocked.Exchange(ref _shutdownDone, 1) == 1) return;
        DiagLog.Event("APP.EXIT", "reason=" + reason + " stage=shutdown");
        try { if (CaptureService?.IsCapturing == true) CaptureService.StopCapture(); } catch { }
        try { WbMonitorService?.StopMonitoring(); } catch { }
        try { OzonMonitorService?.StopMonitoring(); } catch { }
        try { SettingsService?.SaveOnExit(PrintService, CaptureService); } catch { }
        try { TrayService?.Dispose(); } catch { }
        try { AppEvents?.Dispose(); } catch { }
        try { DiagnosticsPulse.Stop(); } catch { }
        try { DiagnosticsUploader.ShutdownOnExit(); } catch { }
        try { LicenseService?.Dispose(); } catch { }
        Exit();
    }
}
