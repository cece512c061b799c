/*
 * Collects the running program's environment for the usage block sent with licence verification:
 * theme and language noted by the window, DPI and monitor count of the main window's screen, the
 * printer's driver, port and default-printer relation, the fast-print probe, the extension that is
 * live, the print statistics, the program and WB Point database folders, and the values that must
 * never leave (licence key, device ids, user, machine, profile folder). The WB database is
 * searched in the background so verification never waits for the disk walk.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services.Usage;

/// <summary>
/// Блок usage (схема 2) для проверки лицензии из текущего состояния программы.
/// </summary>
public static class UsageReporter
{
    private static volatile string? s_lang;
    private static volatile string? s_theme;
    private static IntPtr s_mainWindow;

    /// <summary>Поиск базы WB Point в фоне (где её нашла бы сама программа), не чаще раза в час.</summary>
    private static readonly UsageBackgroundLookup s_wbDb = new(
        key => WbDatabaseResolver.Resolve(key.Length > 0 ? key : null), TimeSpan.FromHours(1));

    /// <summary>Язык интерфейса, действующий сейчас ("ru-RU" → "ru").</summary>
    public static void NoteLanguage(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return;
        var code = tag.Split('-', '_')[0].ToLowerInvariant();
        s_lang = code is "ru" or "en" ? code : s_lang;
    }

    public static void NoteTheme(bool isDark) => s_theme = isDark ? "dark" : "light";

    /// <summary>Главное окно: по нему читаются масштаб и число мониторов.</summary>
    public static void NoteMainWindow(IntPtr hwnd) => s_mainWindow = hwnd;

    /// <summary>
    /// Блок для запроса проверки или null, если собрать не удалось или блок не влезает.
    /// licenseKey и deviceIds попадают только в список того, что в блок уйти не должно.
    /// </summary>
    public static JsonObject? TryBuildForVerify(string? licenseKey, string?[] deviceIds)
    {
        try
        {
            var app = App.CurrentApp;
            var settings = app?.SettingsService?.Settings;
            if (settings == null) return null;
            var env = BuildEnvironment(app!, settings, licenseKey, deviceIds);
            var snapshot = UsageSnapshotBuilder.Build(new UsageSource(settings, settings.PrinterSettings, env));
            if (snapshot.Errors.Count > 0 && DiagLog.Enabled)
                DiagLog.Event("USAGE.BUILD", new DiagFields().Add("bytes", snapshot.Bytes)
                    .Add("errors", string.Join(",", snapshot.Errors)).Add("hash", snapshot.Hash));
            return snapshot.Usage;
        }
        catch (Exception ex)
        {
            DiagLog.Error("USAGE.build", ex);
            return null;
        }
    }

    private static UsageEnvironment BuildEnvironment(App app, AppSettings settings, string? licenseKey, string?[] deviceIds)
    {
        var printerName = settings.PrinterSettings.PrinterName;
        string? driver = null, port = null, windowsDefault = null;
        var printerKnown = false;
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            if (WindowsRawPrinterChannel.TryGetPrinterInfo(printerName, out var info, out _))
            {
                printerKnown = true;
                driver = info.Driver;
                port = info.Port;
            }
            windowsDefault = WindowsRawPrinterChannel.TryGetDefaultPrinterName(out var defaultName)
                ? string.IsNullOrWhiteSpace(defaultName) ? "none"
                : string.Equals(defaultName, printerName, StringComparison.OrdinalIgnoreCase) ? "same" : "other"
                : null;
        }

        var probe = string.IsNullOrWhiteSpace(printerName)
            ? null
            : app.TsplCapabilityService?.TryGetCached(printerName, settings.PrinterSettings.LabelWidthMm,
                settings.PrinterSettings.LabelHeightMm);
        var (extVersion, extBrowser, extYandex) = app.OzonMonitorService?.GetExtensionUsage() ?? (null, null, null);

        string? wbDbPath = null;
        var wbDbPending = false;
        if (settings.SelectedProfile == ProfileType.Wildberries)
        {
            // Свой путь, если файл есть; иначе найденная программой база (поиск в фоне).
            var own = settings.WbMonitorSettings.DbPath?.Trim();
            if (!string.IsNullOrEmpty(own) && File.Exists(own))
            {
                wbDbPath = own;
            }
            else
            {
                var (found, value) = s_wbDb.Get(string.Empty);
                wbDbPath = found ? value : null;
                wbDbPending = !found;
            }
        }

        var secrets = new List<string>();
        if (!string.IsNullOrWhiteSpace(licenseKey)) secrets.Add(licenseKey);
        secrets.AddRange(deviceIds.Where(id => !string.IsNullOrWhiteSpace(id))!);

        var (dpi, monitors) = ReadScreen();
        return new UsageEnvironment
        {
            Theme = s_theme,
            Lang = s_lang,
            Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Autostart = null,
            Diag = DiagLog.Enabled,
            Dpi = dpi,
            Monitors = monitors,
            WbPointVer = settings.SelectedProfile == ProfileType.Wildberries
                ? NullIfDash(DiagnosticsUploader.GetWbPointVersionForLog()) : null,
            ExtVersion = extVersion,
            ExtBrowser = extBrowser,
            ExtYandex = extYandex,
            PrinterInfoKnown = printerKnown,
            PrinterDriver = driver,
            PrinterPort = port,
            FastProbe = probe?.SupportLevel switch
            {
                TsplSupportLevel.Supported => "ok",
                TsplSupportLevel.Unsupported => "no",
                _ => null
            },
            LastChannel = NullIfDash(app.PrintService?.LastChannel),
            WindowsDefaultPrinter = windowsDefault,
            Print = UsagePrintStats.Shared.Snapshot(),
            AppFolder = AppContext.BaseDirectory.TrimEnd('\\', '/'),
            WbDbPath = wbDbPath,
            WbDbPending = wbDbPending,
            UserName = Environment.UserName,
            MachineName = Environment.MachineName,
            Secrets = secrets,
            ProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
    }

    private static string? NullIfDash(string? value) =>
        string.IsNullOrWhiteSpace(value) || value is "-" or "?" or "none" ? null : value;

    /// <summary>Масштаб главного окна в процентах и число мониторов; null — не прочитано.</summary>
    private static (int? Dpi, int? Monitors) ReadScreen()
    {
        try
        {
            var hwnd = s_mainWindow;
            int? dpi = hwnd != IntPtr.Zero ? (int)Math.Round(DpiHelper.GetWindowDpiScale(hwnd) * 100.0) : null;
            var monitors = System.Windows.Forms.Screen.AllScreens.Length;
            return (dpi, monitors > 0 ? monitors : null);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }
}
