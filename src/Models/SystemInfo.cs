/*
 * Snapshot of device, operating system, hardware, screen, network and printer details sent with
 * reports. Most values are preformatted nullable strings, so unknown fields can stay empty.
 * UsageInfo nests the active profile, the auto-print state and browser extension details under the
 * "usage" key.
 */
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class SystemInfo
{
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; set; }

    [JsonPropertyName("windowsVersion")]
    public string? WindowsVersion { get; set; }

    [JsonPropertyName("systemLanguage")]
    public string? SystemLanguage { get; set; }

    [JsonPropertyName("timeZone")]
    public string? TimeZone { get; set; }

    [JsonPropertyName("screenResolution")]
    public string? ScreenResolution { get; set; }

    [JsonPropertyName("primaryScreen")]
    public string? PrimaryScreen { get; set; }

    /// <summary>
    /// Zero when not filled in, as with ProcessorCount.
    /// </summary>
    [JsonPropertyName("screenCount")]
    public int ScreenCount { get; set; }

    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("processorCount")]
    public int ProcessorCount { get; set; }

    [JsonPropertyName("is64BitOS")]
    public bool Is64BitOS { get; set; }

    [JsonPropertyName("dotNetVersion")]
    public string? DotNetVersion { get; set; }

    [JsonPropertyName("totalMemory")]
    public string? TotalMemory { get; set; }

    [JsonPropertyName("systemUptime")]
    public string? SystemUptime { get; set; }

    [JsonPropertyName("lastBootTime")]
    public string? LastBootTime { get; set; }

    [JsonPropertyName("cpuId")]
    public string? CpuId { get; set; }

    [JsonPropertyName("motherboardId")]
    public string? MotherboardId { get; set; }

    [JsonPropertyName("diskId")]
    public string? DiskId { get; set; }

    [JsonPropertyName("gpuInfo")]
    public string? GpuInfo { get; set; }

    [JsonPropertyName("antivirusInfo")]
    public string? AntivirusInfo { get; set; }

    [JsonPropertyName("installedPrinters")]
    public string? InstalledPrinters { get; set; }

    [JsonPropertyName("networkAdapters")]
    public string? NetworkAdapters { get; set; }

    [JsonPropertyName("usage")]
    public UsageInfo? Usage { get; set; }

    /// <summary>
    /// Never null: it defaults to an empty string, unlike the other text fields.
    /// </summary>
    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "";
}

public sealed class UsageInfo
{
    /// <summary>
    /// Defaults to "none" when no profile is set.
    /// </summary>
    [JsonPropertyName("profile")]
    public string Profile { get; set; } = "none";

    [JsonPropertyName("autoPrint")]
    public bool AutoPrint { get; set; }

    [JsonPropertyName("extVersion")]
    public string? ExtensionVersion { get; set; }

    [JsonPropertyName("extBrowser")]
    public string? ExtensionBrowser { get; set; }
}
