/*
 * Describes the machine, its display, hardware, installed software and app usage as a flat object,
 * with each property bound to a fixed camelCase JSON name. Most details are kept as strings, so
 * the text format for lists such as printers or adapters, and for memory, uptime and boot time, is
 * set entirely by whatever code fills them. Only the counts, the 64-bit flag and the nested
 * UsageInfo have other types. Usage is nullable.
 */
using System;

namespace pridevio.Models
{
    public sealed class SystemInfo
    {
        // ── Device identification ─────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        // ── OS / locale ───────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("osVersion")]
        public string OsVersion { get; set; }

        /// <summary>
        /// Kept separately from OsVersion; this class puts no rule on how the two relate.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("windowsVersion")]
        public string WindowsVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("systemLanguage")]
        public string SystemLanguage { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("timeZone")]
        public string TimeZone { get; set; }

        // ── Display ───────────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("screenResolution")]
        public string ScreenResolution { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("primaryScreen")]
        public string PrimaryScreen { get; set; }

        /// <summary>
        /// An int that stays 0 when it is never filled, which is indistinguishable from a reported
        /// zero.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("screenCount")]
        public int ScreenCount { get; set; }

        // ── Machine ───────────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("machineName")]
        public string MachineName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("userName")]
        public string UserName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("processorCount")]
        public int ProcessorCount { get; set; }

        /// <summary>
        /// The JSON name keeps its exact mixed case, is64BitOS, because JsonPropertyName overrides
        /// any naming policy.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("is64BitOS")]
        public bool Is64BitOS { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("dotNetVersion")]
        public string DotNetVersion { get; set; }

        /// <summary>
        /// A string, so the unit and format are set by the code that fills it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("totalMemory")]
        public string TotalMemory { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("systemUptime")]
        public string SystemUptime { get; set; }

        /// <summary>
        /// Stored as text rather than DateTime, so deserializing never parses or validates it as a
        /// date.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("lastBootTime")]
        public string LastBootTime { get; set; }

        // ── Hardware IDs ──────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("cpuId")]
        public string CpuId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("motherboardId")]
        public string MotherboardId { get; set; }

        /// <summary>
        /// Like the CPU and motherboard IDs, this is opaque text that this class passes through
        /// without change.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("diskId")]
        public string DiskId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("gpuInfo")]
        public string GpuInfo { get; set; }

        // ── Security software ─────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("antivirusInfo")]
        public string AntivirusInfo { get; set; }

        // ── Peripherals ──────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("installedPrinters")]
        public string InstalledPrinters { get; set; }

        /// <summary>
        /// A single string, so several adapters have to be joined by the code that fills it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("networkAdapters")]
        public string NetworkAdapters { get; set; }

        // ── App-specific ──────────────────────────────────────────────────
        /// <summary>e.g. "2.4.0-BETA-f581b16"</summary>
        [System.Text.Json.Serialization.JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = "";

        // ── Usage info ────────────────────────────────────────────────
        [System.Text.Json.Serialization.JsonPropertyName("usage")]
        public UsageInfo? Usage { get; set; }
    }

    /// <summary>
    /// Defaults make a new instance report AutoPrint false and Profile "none" rather than null. The
    /// extension fields use the short JSON names extVersion and extBrowser and may be null.
    /// </summary>
    public sealed class UsageInfo
    {
        /// <summary>True when the user has switched auto-print mode on.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("autoPrint")]
        public bool AutoPrint { get; set; } = false;

        [System.Text.Json.Serialization.JsonPropertyName("profile")]
        public string Profile { get; set; } = "none";

        [System.Text.Json.Serialization.JsonPropertyName("extVersion")]
        public string? ExtensionVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("extBrowser")]
        public string? ExtensionBrowser { get; set; }
    }
}
