/*
 * Settings model serialized to settings.json in the application data folder, with JSON key names
 * fixed by the attributes. Property initializers supply the defaults, so keys missing from the
 * file keep them, nested settings objects included. Print modes live in ProfilePrintModes, and
 * GetPrintMode and SetPrintMode reach them by profile. The Normalize methods clamp some values
 * into range, but only when they are called; assignment and deserialization alone do not clamp
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using pridevio.Helpers;

namespace pridevio.Models;

public sealed class AppSettings
{
    [JsonPropertyName("launchCount")]
    public int LaunchCount { get; set; }

    [JsonPropertyName("autoStartCapture")]
    public bool AutoStartCapture { get; set; }

    [JsonPropertyName("preferredLanguage")]
    public string? PreferredLanguage { get; set; }

    [JsonPropertyName("windowBounds")]
    public WindowBounds? WindowBounds { get; set; }

    [JsonPropertyName("onboardingCompleted")]
    public bool OnboardingCompleted { get; set; }

    [JsonPropertyName("lastShownVersion")]
    public string? LastShownVersion { get; set; }

    /// <summary>Закрытие окна сворачивает программу в трей без вопроса о выходе.</summary>
    [JsonPropertyName("minimizeToTrayOnClose")]
    public bool MinimizeToTrayOnClose { get; set; }

    /// <summary>Адрес сведений о последней версии (JSON UpdateInfo), который читает UpdateService.</summary>
    [JsonPropertyName("updateUrl")]
    public string UpdateUrl { get; set; } = "https://site.example/update/latest.json";

    /// <summary>Страница загрузки на сайте; пусто — страница по умолчанию.</summary>
    [JsonPropertyName("downloadPageUrl")]
    public string? DownloadPageUrl { get; set; }

    [JsonIgnore]
    public string ResolvedDownloadUrl => string.IsNullOrWhiteSpace(DownloadPageUrl) ? "https://site.example/download" : DownloadPageUrl!;

    /// <summary>
    /// Local time from DateTime.Now, taken when an instance is created; a value in the file
    /// replaces it.
    /// </summary>
    [JsonPropertyName("lastUsed")]
    public DateTime LastUsed { get; set; } = DateTime.Now;

    /// <summary>
    /// Nested objects start as new instances, so a missing key yields their defaults, but an
    /// explicit null in the JSON still leaves the property null.
    /// </summary>
    [JsonPropertyName("printerSettings")]
    public PrinterSettings PrinterSettings { get; set; } = new();

    [JsonPropertyName("captureSettings")]
    public CaptureSettings CaptureSettings { get; set; } = new();

    [JsonPropertyName("hotKeySettings")]
    public HotKeySettings HotKeySettings { get; set; } = new();

    [JsonPropertyName("printFilterSettings")]
    public PrintFilterSettings PrintFilterSettings { get; set; } = new();

    /// <summary>Выбранный профиль маркетплейса.</summary>
    [JsonPropertyName("selectedProfile")]
    public ProfileType SelectedProfile { get; set; } = ProfileType.None;

    /// <summary>Отдельный режим печати на каждый профиль.</summary>
    [JsonPropertyName("profilePrintModes")]
    public ProfilePrintModes ProfilePrintModes { get; set; } = new();

    [JsonPropertyName("wbMonitorSettings")]
    public WbMonitorSettings WbMonitorSettings { get; set; } = new();

    [JsonPropertyName("ozonMonitorSettings")]
    public OzonMonitorSettings OzonMonitorSettings { get; set; } = new();

    /// <summary>
    /// Uses the same type as the property above, which holds only AutoStart; the next property does
    /// the same.
    /// </summary>
    [JsonPropertyName("yandexMonitorSettings")]
    public OzonMonitorSettings YandexMonitorSettings { get; set; } = new();

    [JsonPropertyName("avitoMonitorSettings")]
    public OzonMonitorSettings AvitoMonitorSettings { get; set; } = new();

    [JsonPropertyName("shelfReminder")]
    public ShelfReminderSettings ShelfReminder { get; set; } = new();

    [JsonPropertyName("extraSources")]
    public ExtraSourcesSettings ExtraSources { get; set; } = new();

    [JsonPropertyName("ratePrompt")]
    public RatePromptSettings RatePrompt { get; set; } = new();

    [JsonPropertyName("printPauseCodes")]
    public string? PrintPauseCodes { get; set; }

    [JsonPropertyName("usageTouchedSince")]
    public string? UsageTouchedSince { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, unless the file sets it to null.
    /// </summary>
    [JsonPropertyName("usageTouched")]
    public List<string> UsageTouched { get; set; } = [];

    /// <summary>Режим печати для профиля (без профиля — «Вручную»).</summary>
    public PrintSpeedMode GetPrintMode(ProfileType profile) => profile switch
    {
        ProfileType.Wildberries => ProfilePrintModes.Wildberries,
        ProfileType.Ozon => ProfilePrintModes.Ozon,
        ProfileType.YandexMarket => ProfilePrintModes.YandexMarket,
        ProfileType.Avito => ProfilePrintModes.Avito,
        _ => ProfilePrintModes.Manual,
    };

    /// <summary>
    /// Mirrors GetPrintMode: None and any unlisted value go to Manual, so setting a mode for None
    /// and then reading None returns that same mode. A new profile has to be added to both switches
    /// and to ProfilePrintModes.
    /// </summary>
    public void SetPrintMode(ProfileType profile, PrintSpeedMode mode)
    {
        switch (profile)
        {
            case ProfileType.Wildberries:
                ProfilePrintModes.Wildberries = mode;
                break;
            case ProfileType.Ozon:
                ProfilePrintModes.Ozon = mode;
                break;
            case ProfileType.YandexMarket:
                ProfilePrintModes.YandexMarket = mode;
                break;
            case ProfileType.Avito:
                ProfilePrintModes.Avito = mode;
                break;
            default:
                ProfilePrintModes.Manual = mode;
                break;
        }
    }

    /// <summary>Папка данных приложения в LocalAppData.</summary>
    [JsonIgnore]
    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");

    /// <summary>Путь к settings.json в папке данных приложения.</summary>
    [JsonIgnore]
    public static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// Creates the folder named by AppDataFolder along with any missing parents. The path is
    /// rebuilt from LocalApplicationData on every access, so it follows the current user.
    /// </summary>
    public static void EnsureAppDataFolderExists()
    {
        if (!Directory.Exists(AppDataFolder))
            Directory.CreateDirectory(AppDataFolder);
    }
}

/// <summary>Отдельный режим печати на каждый профиль.</summary>
public sealed class ProfilePrintModes
{
    /// <summary>
    /// A mode absent from the file keeps the enum default, value 0.
    /// </summary>
    [JsonPropertyName("manual")]
    public PrintSpeedMode Manual { get; set; }

    [JsonPropertyName("wildberries")]
    public PrintSpeedMode Wildberries { get; set; }

    [JsonPropertyName("ozon")]
    public PrintSpeedMode Ozon { get; set; }

    [JsonPropertyName("yandexMarket")]
    public PrintSpeedMode YandexMarket { get; set; }

    [JsonPropertyName("avito")]
    public PrintSpeedMode Avito { get; set; }
}

public sealed class WbMonitorSettings
{
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; } = true;

    /// <summary>
    /// Both timing defaults lie inside the ranges that Normalize enforces.
    /// </summary>
    [JsonPropertyName("pollIntervalMs")]
    public int PollIntervalMs { get; set; } = 100;

    [JsonPropertyName("scanWaitMs")]
    public int ScanWaitMs { get; set; } = 3000;

    [JsonPropertyName("dbPath")]
    public string? DbPath { get; set; }

    [JsonPropertyName("minScanLength")]
    public int MinScanLength { get; set; } = 6;

    /// <summary>
    /// Clamps only the two timing values: PollIntervalMs 20 becomes 50 and ScanWaitMs 10000 becomes
    /// 8000. AutoStart, DbPath and MinScanLength are left as they are.
    /// </summary>
    public void Normalize()
    {
        PollIntervalMs = Math.Clamp(PollIntervalMs, 50, 500);
        ScanWaitMs = Math.Clamp(ScanWaitMs, 500, 8000);
    }
}

public sealed class OzonMonitorSettings
{
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; } = true;
}

public sealed class ShelfReminderSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Nullable, so a coordinate that was never stored is distinct from 0.
    /// </summary>
    [JsonPropertyName("x")]
    public int? X { get; set; }

    [JsonPropertyName("y")]
    public int? Y { get; set; }

    [JsonPropertyName("dispatch")]
    public bool Dispatch { get; set; } = true;

    [JsonPropertyName("beforeShelf")]
    public bool BeforeShelf { get; set; } = true;

    [JsonPropertyName("safePackQr")]
    public bool SafePackQr { get; set; } = true;

    [JsonPropertyName("bagQr")]
    public bool BagQr { get; set; } = true;
}

/// <summary>Плашка «оцените программу»: счётчик этикеток, число показов и признак завершения.</summary>
public sealed class RatePromptSettings
{
    [JsonPropertyName("labels")]
    public int Labels { get; set; }

    [JsonPropertyName("shown")]
    public int Shown { get; set; }

    [JsonPropertyName("done")]
    public bool Done { get; set; }

    /// <summary>
    /// Keeps Labels within 0–30 and Shown at 0 or more: Labels 45 becomes 30, −3 becomes 0, and
    /// Done is left untouched.
    /// </summary>
    public void Normalize()
    {
        Labels = Math.Clamp(Labels, 0, 30);
        Shown = Math.Max(0, Shown);
    }
}

public sealed class WindowBounds
{
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }
}

public sealed class CaptureSettings
{
    /// <summary>
    /// Defaults to Rectangle.Empty, with zero position and size.
    /// </summary>
    [JsonPropertyName("captureArea")]
    public System.Drawing.Rectangle CaptureArea { get; set; } = System.Drawing.Rectangle.Empty;

    [JsonPropertyName("captureIntervalMs")]
    public int CaptureIntervalMs { get; set; } = Constants.Capture.DefaultIntervalMilliseconds;

    /// <summary>
    /// The frame counts and percentages below get no range checks in this class, and the
    /// percentages are doubles.
    /// </summary>
    [JsonPropertyName("stabilityFramesCount")]
    public int StabilityFramesCount { get; set; } = 1;

    [JsonPropertyName("minDisappearanceFrames")]
    public int MinDisappearanceFrames { get; set; } = 1;

    [JsonPropertyName("changeThresholdPercent")]
    public double ChangeThresholdPercent { get; set; } = 10.0;

    [JsonPropertyName("stopThresholdPercent")]
    public double StopThresholdPercent { get; set; } = 85.0;

    [JsonPropertyName("framesAboveStopThresholdBeforePause")]
    public int FramesAboveStopThresholdBeforePause { get; set; } = 8;

    [JsonPropertyName("framesBelowResumeThreshold")]
    public int FramesBelowResumeThreshold { get; set; } = 3;

    [JsonPropertyName("minDuplicateChangePercent")]
    public double MinDuplicateChangePercent { get; set; } = 4.0;

    /// <summary>
    /// This default and the next come from TimeSpan constants, and the int cast drops any
    /// fractional milliseconds.
    /// </summary>
    [JsonPropertyName("minDuplicateIntervalMs")]
    public int MinDuplicateIntervalMs { get; set; } = (int)Constants.Delays.MinDuplicateInterval.TotalMilliseconds;

    [JsonPropertyName("postPrintIgnoreMs")]
    public int PostPrintIgnoreMs { get; set; } = (int)Constants.Delays.PostPrintIgnore.TotalMilliseconds;

    /// <summary>
    /// Включить OCR чтение этикеток.
    /// </summary>
    [JsonPropertyName("useOcr")]
    public bool UseOcr { get; set; } = true;
}
