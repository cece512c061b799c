/*
 * Declares the settings object graph that is serialized with System.Text.Json under explicit JSON
 * names, and locates settings.json in a folder under local application data. AppSettings is the
 * root and owns one instance of each section. Per-profile values such as the print mode and the
 * hyphen-suffix filter are reached through helper methods that map ProfileType to a field, with a
 * default slot for unlisted profiles. Some sections have methods that clamp or snap stored
 * numbers. PrinterSettings keeps static tables linking label sizes in millimetres to preset ids
 * and display names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using pridevio.Helpers;
using pridevio.Helpers.Messages;

namespace pridevio.Models;

/// <summary>
/// Root of the settings file. Every nested section starts as a new default instance, so a section
/// missing from the JSON keeps its defaults instead of being null.
/// </summary>
public sealed class AppSettings
{
    [JsonPropertyName("launchCount")]
    public int LaunchCount { get; set; }

    [JsonPropertyName("lastUsed")]
    public DateTime LastUsed { get; set; } = DateTime.Now;

    [JsonPropertyName("autoStartCapture")]
    public bool AutoStartCapture { get; set; } = false;

    [JsonPropertyName("printerSettings")]
    public PrinterSettings PrinterSettings { get; set; } = new();

    [JsonPropertyName("captureSettings")]
    public CaptureSettings CaptureSettings { get; set; } = new();

    [JsonPropertyName("hotKeySettings")]
    public HotKeySettings HotKeySettings { get; set; } = new();

    [JsonPropertyName("printFilterSettings")]
    public PrintFilterSettings PrintFilterSettings { get; set; } = new();

    [JsonPropertyName("profilePrintModes")]
    public ProfilePrintModes ProfilePrintModes { get; set; } = new();

    /// <summary>
    /// None is the starting profile, and GetPrintMode maps it to the Manual slot.
    /// </summary>
    [JsonPropertyName("selectedProfile")]
    public ProfileType SelectedProfile { get; set; } = ProfileType.None;

    [JsonPropertyName("wbMonitorSettings")]
    public WbMonitorSettings WbMonitorSettings { get; set; } = new();

    [JsonPropertyName("ozonMonitorSettings")]
    public OzonMonitorSettings OzonMonitorSettings { get; set; } = new();

    /// <summary>
    /// Reuses OzonMonitorSettings as its type, so this section holds only AutoStart.
    /// </summary>
    [JsonPropertyName("yandexMonitorSettings")]
    public OzonMonitorSettings YandexMonitorSettings { get; set; } = new();

    [JsonPropertyName("preferredLanguage")]
    public string? PreferredLanguage { get; set; }

    [JsonPropertyName("windowBounds")]
    public WindowBounds? WindowBounds { get; set; }

    [JsonPropertyName("onboardingCompleted")]
    public bool OnboardingCompleted { get; set; }

    [JsonPropertyName("lastShownVersion")]
    public string? LastShownVersion { get; set; }

    /// <summary>
    /// Holds names recorded by UsageTouched.Note, which replaces this list with a grown copy rather
    /// than adding to it in place.
    /// </summary>
    [JsonPropertyName("usageTouched")]
    public List<string> UsageTouched { get; set; } = [];

    [JsonPropertyName("usageTouchedSince")]
    public string? UsageTouchedSince { get; set; }

    /// <summary>
    /// None and any other unlisted profile read the Manual slot. SetPrintMode writes through the
    /// same mapping, so a mode set for None shares that slot with every other unlisted profile.
    /// </summary>
    public PrintSpeedMode GetPrintMode(ProfileType profile)
        => profile switch
        {
            ProfileType.Wildberries => ProfilePrintModes.Wildberries,
            ProfileType.Ozon => ProfilePrintModes.Ozon,
            ProfileType.YandexMarket => ProfilePrintModes.YandexMarket,
            _ => ProfilePrintModes.Manual
        };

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
            default:
                ProfilePrintModes.Manual = mode;
                break;
        }
    }

    [JsonIgnore]
    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");

    [JsonIgnore]
    public static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// Call this before writing SettingsFilePath. AppDataFolder is rebuilt from the environment on
    /// every access, and nothing here creates the folder implicitly.
    /// </summary>
    public static void EnsureAppDataFolderExists()
    {
        if (!Directory.Exists(AppDataFolder))
        {
            Directory.CreateDirectory(AppDataFolder);
        }
    }
}

public sealed class ProfilePrintModes
{
    [JsonPropertyName("manual")]
    public PrintSpeedMode Manual { get; set; }

    [JsonPropertyName("wildberries")]
    public PrintSpeedMode Wildberries { get; set; }

    [JsonPropertyName("ozon")]
    public PrintSpeedMode Ozon { get; set; }

    [JsonPropertyName("yandexMarket")]
    public PrintSpeedMode YandexMarket { get; set; }
}

/// <summary>
/// Holds timing and scan-length values; only the two timings are range-checked, by Normalize.
/// </summary>
public sealed class WbMonitorSettings
{
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; } = true;

    [JsonPropertyName("pollIntervalMs")]
    public int PollIntervalMs { get; set; } = 100;

    [JsonPropertyName("scanWaitMs")]
    public int ScanWaitMs { get; set; } = 3000;

    [JsonPropertyName("minScanLength")]
    public int MinScanLength { get; set; } = 6;

    [JsonPropertyName("dbPath")]
    public string? DbPath { get; set; }

    /// <summary>
    /// Must be called explicitly because deserialization does not run it. For example, 20 ms
    /// polling becomes 50, a 10000 ms scan wait becomes 8000, and MinScanLength is left as it is.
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

/// <summary>
/// Stays absent from AppSettings until assigned, since that property is nullable and has no
/// initializer.
/// </summary>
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
    /// Rectangle.Empty, with zero position and size, is the default until an area is stored.
    /// </summary>
    [JsonPropertyName("captureArea")]
    public Rectangle CaptureArea { get; set; } = Rectangle.Empty;

    [JsonPropertyName("captureIntervalMs")]
    public int CaptureIntervalMs { get; set; } = Constants.Capture.DefaultIntervalMilliseconds;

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
    /// The delay defaults come from Constants TimeSpans and are truncated to whole milliseconds by
    /// the int cast.
    /// </summary>
    [JsonPropertyName("minDuplicateIntervalMs")]
    public int MinDuplicateIntervalMs { get; set; } = (int)Constants.Delays.MinDuplicateInterval.TotalMilliseconds;

    [JsonPropertyName("postPrintIgnoreMs")]
    public int PostPrintIgnoreMs { get; set; } = (int)Constants.Delays.PostPrintIgnore.TotalMilliseconds;

    [JsonPropertyName("useOcr")]
    public bool UseOcr { get; set; } = true;
}

/// <summary>
/// Holds label and printer options plus static preset tables. Presets are keyed two ways: by id in
/// SizePresetDefinitions and by localized display name in PredefinedSizes.
/// </summary>
public sealed class PrinterSettings
{
    [JsonPropertyName("printerName")]
    public string PrinterName { get; set; } = string.Empty;

    [JsonPropertyName("copies")]
    public int Copies { get; set; } = 1;

    [JsonPropertyName("labelWidthMm")]
    public int LabelWidthMm { get; set; } = 40;

    [JsonPropertyName("labelHeightMm")]
    public int LabelHeightMm { get; set; } = 30;

    [JsonPropertyName("isLandscape")]
    public bool IsLandscape { get; set; } = false;

    [JsonPropertyName("rotate180")]
    public bool Rotate180 { get; set; } = false;

    [JsonPropertyName("fontSize")]
    public int FontSize { get; set; } = 0;

    [JsonPropertyName("tsplDensity")]
    public int TsplDensity { get; set; } = 12;

    [JsonPropertyName("printAcceptanceTime")]
    public bool PrintAcceptanceTime { get; set; } = true;

    [JsonPropertyName("sizePresetId")]
    public string SizePresetId { get; set; } = string.Empty;

    /// <summary>
    /// Holds a display name, not an id like SizePresetId. The default is resolved from LabelSizes
    /// each time a PrinterSettings is constructed.
    /// </summary>
    [JsonPropertyName("selectedSizePreset")]
    public string SelectedSizePreset { get; set; } = GetDefaultSizePreset();

    /// <summary>
    /// The custom entry is 0×0 to mark no fixed size. FindSizePresetIdByDimensions skips it, so no
    /// dimensions can map to it.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<(string Id, int Width, int Height)> SizePresetDefinitions { get; } =
    [
        ("30x20", 30, 20),
        ("40x30", 40, 30),
        ("40x40", 40, 40),
        ("58x40", 58, 40),
        ("custom", 0, 0)
    ];

    /// <summary>Resolves a size preset id to its display name.</summary>
    public static string GetSizePresetDisplayName(string id) => id switch
    {
        "30x20" => LabelSizes.Size_30x20,
        "40x30" => LabelSizes.Size_40x30,
        "40x40" => LabelSizes.Size_40x40,
        "58x40" => LabelSizes.Size_58x40,
        _ => LabelSizes.SizeCustom
    };

    /// <summary>True if <paramref name="id"/> is one of the size preset ids.</summary>
    public static bool IsKnownSizePresetId(string? id)
        => id != null && SizePresetDefinitions.Any(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Returns the preset <c>Id</c> whose sizes match exactly (width × height), or null if there is no such
    /// preset.
    /// </summary>
    public static string? FindSizePresetIdByDimensions(int widthMm, int heightMm)
    {
        // The first exact match wins: 40×30 gives "40x30", 30×40 or 41×30 give null, and 0×0 gives
        // null because custom is skipped.
        foreach (var def in SizePresetDefinitions)
        {
            // Skip "custom" (0×0).
            if (def.Width <= 0 || def.Height <= 0)
            {
                continue;
            }

            if (def.Width == widthMm && def.Height == heightMm)
            {
                return def.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a display name, matching how SelectedSizePreset is keyed in PredefinedSizes.
    /// </summary>
    private static string GetDefaultSizePreset() => LabelSizes.Size_40x30;

    /// <summary>
    /// Size presets keyed by their localized display names.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyDictionary<string, (int Width, int Height)> PredefinedSizes => GetPredefinedSizes();

    /// <summary>
    /// A new dictionary is built on every PredefinedSizes read, so its keys follow the current
    /// LabelSizes texts. Indexer initializers overwrite, so two equal display names would leave one
    /// entry without an error.
    /// </summary>
    private static IReadOnlyDictionary<string, (int Width, int Height)> GetPredefinedSizes()
        => new ReadOnlyDictionary<string, (int Width, int Height)>(new Dictionary<string, (int Width, int Height)>
        {
            [LabelSizes.Size_30x20] = (30, 20),
            [LabelSizes.Size_40x30] = (40, 30),
            [LabelSizes.Size_40x40] = (40, 40),
            [LabelSizes.Size_58x40] = (58, 40),
            [LabelSizes.SizeCustom] = (0, 0)
        });

    [JsonPropertyName("boldFont")]
    public bool BoldFont { get; set; } = true;

    [JsonPropertyName("autoPrint")]
    public bool AutoPrint { get; set; } = true;

    [JsonPropertyName("printTransportMode")]
    public PrintTransportMode PrintTransportMode { get; set; } = PrintTransportMode.Gdi;

    [JsonPropertyName("defaultTestNumber")]
    public string DefaultTestNumber { get; set; } = "00001";

    [JsonPropertyName("maxHistoryItems")]
    public int MaxHistoryItems { get; set; } = 100;

    [JsonPropertyName("printHistory")]
    public List<PrintHistoryItem> PrintHistory { get; set; } = [];

    /// <summary>
    /// Snaps <see cref="TsplDensity"/> to one of the supported values (12 or 4). Returns true if anything was changed.
    /// </summary>
    public bool NormalizeLabelAppearance()
    {
        var changed = false;

        // SnapTsplDensity returns 12 above 6 and 4 otherwise: 8 becomes 12, while 6 or any
        // negative value becomes 4. Only a differing result sets changed, so a stored 12 or 4
        // returns false.
        var snapped = SnapTsplDensity(TsplDensity);
        if (snapped != TsplDensity)
        {
            TsplDensity = snapped;
            changed = true;
        }

        return changed;
    }

    /// <summary>Snaps arbitrary density to a value on our scale (12 / 4).</summary>
    public static int SnapTsplDensity(int density) => density > 6 ? 12 : 4;

    /// <summary>
    /// Static, so one value is shared by the whole process, and System.Text.Json does not write it
    /// with the instance.
    /// </summary>
    public static string WebsiteText { get; set; } = "welnozo.example";
}

/// <summary>
/// Represents one history entry. Its properties are init-only, so an entry is fixed once it is
/// created or deserialized.
/// </summary>
public sealed class PrintHistoryItem
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens. Each new instance gets a fresh id unless the
    /// JSON supplies one.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("number")]
    public string Number { get; init; } = string.Empty;

    [JsonPropertyName("printedAt")]
    public DateTime PrintedAt { get; init; } = DateTime.Now;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// With this public parameterless constructor present, System.Text.Json uses it and then fills
    /// the init properties from the JSON.
    /// </summary>
    public PrintHistoryItem()
    {
    }

    /// <summary>
    /// Id and PrintedAt keep their initializers: a new GUID and the current local time.
    /// </summary>
    public PrintHistoryItem(string number, bool success, string? error = null)
    {
        Number = number;
        Success = success;
        Error = error;
    }

    /// <summary>
    /// Failed entries show "ERR: " followed by Error, so a null Error leaves just the tag, e.g. "…
    /// • 00123 • ERR: ".
    /// </summary>
    public override string ToString() => $"{this.PrintedAt:u} • {this.Number} • {(this.Success ? "OK" : "ERR: " + this.Error)}";
}

public sealed class PrintFilterSettings
{
    [JsonPropertyName("ignoreHyphenSuffix")]
    public bool IgnoreHyphenSuffix { get; set; } = false;

    /// <summary>
    /// Ozon-only override of <see cref="IgnoreHyphenSuffix"/>. Null means the suffix is dropped.
    /// </summary>
    [JsonPropertyName("ignoreHyphenSuffixOzon")]
    public bool? IgnoreHyphenSuffixOzon { get; set; }

    /// <summary>Configured "drop <c>-suffix</c> before print/search" flag for the given profile.</summary>
    public bool IgnoreHyphenFor(ProfileType profile)
    {
        // A null Ozon override counts as true. With IgnoreHyphenSuffix false and the override
        // unset, the Ozon profile drops the suffix while every other profile keeps it.
        if (profile == ProfileType.Ozon)
        {
            return IgnoreHyphenSuffixOzon ?? true;
        }

        return IgnoreHyphenSuffix;
    }

    /// <summary>Writes the per-profile "drop suffix" flag back to the appropriate field.</summary>
    public void SetIgnoreHyphenFor(ProfileType profile, bool value)
    {
        if (profile == ProfileType.Ozon)
        {
            // After the first write, the Ozon value no longer falls back to true and is stored as
            // an explicit bool.
            IgnoreHyphenSuffixOzon = value;
        }
        else
        {
            IgnoreHyphenSuffix = value;
        }
    }

    [JsonPropertyName("minPrintNumber")]
    public int MinPrintNumber { get; set; } = 1;

    [JsonPropertyName("maxPrintNumber")]
    public int MaxPrintNumber { get; set; } = 9999;

    [JsonPropertyName("printOzonQr")]
    public bool PrintOzonQr { get; set; } = true;
}

public sealed class HotKeyInfo
{
    [JsonPropertyName("keyCode")]
    public uint KeyCode { get; set; }

    [JsonPropertyName("useCtrl")]
    public bool UseCtrl { get; set; }

    [JsonPropertyName("useAlt")]
    public bool UseAlt { get; set; }

    [JsonPropertyName("useShift")]
    public bool UseShift { get; set; }

    [JsonPropertyName("useWin")]
    public bool UseWin { get; set; }

    /// <summary>
    /// Combines the Win32Api modifier flags with bitwise OR; with no modifier keys set it returns
    /// 0.
    /// </summary>
    public uint GetModifiers()
    {
        var mod = 0u;
        if (UseAlt)
        {
            mod |= Win32Api.MOD_ALT;
        }

        if (UseCtrl)
        {
            mod |= Win32Api.MOD_CONTROL;
        }

        if (UseShift)
        {
            mod |= Win32Api.MOD_SHIFT;
        }

        if (UseWin)
        {
            mod |= Win32Api.MOD_WIN;
        }

        return mod;
    }

    /// <summary>
    /// Modifiers appear in Ctrl, Alt, Shift, Win order before the key: Ctrl and Shift with KeyCode
    /// 0x78 give "Ctrl+Shift+F9".
    /// </summary>
    public override string ToString()
    {
        List<string> parts = new(4);
        if (UseCtrl)
        {
            parts.Add("Ctrl");
        }

        if (UseAlt)
        {
            parts.Add("Alt");
        }

        if (UseShift)
        {
            parts.Add("Shift");
        }

        if (UseWin)
        {
            parts.Add("Win");
        }

        var key = ResolveKeyName();
        parts.Add(key);
        return string.Join('+', parts);
    }

    /// <summary>
    /// ResolveKeyName consults this table only after its range checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, string> FriendlyKeyNames = new Dictionary<uint, string>
    {
        [0x08] = "Backspace",
        [0x09] = "Tab",
        [0x0D] = "Enter",
        [0x10] = "Shift",
        [0x11] = "Ctrl",
        [0x12] = "Alt",
        [0x14] = "CapsLock",
        [0x1B] = "Esc",
        [0x20] = "Space",
        [0x21] = "PageUp",
        [0x22] = "PageDown",
        [0x23] = "End",
        [0x24] = "Home",
        [0x25] = "Left",
        [0x26] = "Up",
        [0x27] = "Right",
        [0x28] = "Down",
        [0x2D] = "Insert",
        [0x2E] = "Delete",
        [0x2C] = "PrintScreen",
        [0x5B] = "Win",
        [0x5C] = "Win",
        [0x5D] = "Menu",
        [0x60] = "Num0",
        [0x61] = "Num1",
        [0x62] = "Num2",
        [0x63] = "Num3",
        [0x64] = "Num4",
        [0x65] = "Num5",
        [0x66] = "Num6",
        [0x67] = "Num7",
        [0x68] = "Num8",
        [0x69] = "Num9",
        [0x6A] = "Num*",
        [0x6B] = "Num+",
        [0x6D] = "Num-",
        [0x6E] = "Num.",
        [0x6F] = "Num/",
        [0x90] = "NumLock",
        [0x91] = "ScrollLock",
        [0xBA] = ";",
        [0xBB] = "=",
        [0xBC] = ",",
        [0xBD] = "-",
        [0xBE] = ".",
        [0xBF] = "/",
        [0xC0] = "`",
        [0xDB] = "[",
        [0xDC] = "\\",
        [0xDD] = "]",
        [0xDE] = "'"
    };

    /// <summary>
    /// The ranges are tested before the dictionary. A code that matches none of them and is missing
    /// from FriendlyKeyNames falls back to its decimal value, so 0xFF gives "255".
    /// </summary>
    private string ResolveKeyName()
    {
        if (this.KeyCode >= 0x70 && this.KeyCode <= 0x7B)
        {
            // Computes the F-key number as an offset: 0x78 − 0x70 + 1 = 9 gives "F9", and 0x7B
            // gives "F12".
            return "F" + ((this.KeyCode - 0x70) + 1);
        }

        // Digit and letter key codes equal their character codes, so the cast yields the label
        // directly: 0x41 gives "A".
        if (this.KeyCode >= 0x30 && this.KeyCode <= 0x39)
        {
            return ((char)this.KeyCode).ToString();
        }

        if (this.KeyCode >= 0x41 && this.KeyCode <= 0x5A)
        {
            return ((char)this.KeyCode).ToString();
        }

        if (this.KeyCode >= 0x60 && this.KeyCode <= 0x69)
        {
            return "Num" + (this.KeyCode - 0x60);
        }

        if (FriendlyKeyNames.TryGetValue(this.KeyCode, out var friendly))
        {
            return friendly;
        }

        return this.KeyCode.ToString();
    }
}

/// <summary>
/// The defaults set only KeyCode, so both hotkeys have no modifiers and GetModifiers returns 0 for
/// them.
/// </summary>
public sealed class HotKeySettings
{
    [JsonPropertyName("startStopCapture")]
    public HotKeyInfo StartStopCapture { get; set; } = new() { KeyCode = 0x78 }; // F9

    [JsonPropertyName("reprintLastNumber")]
    public HotKeyInfo ReprintLastNumber { get; set; } = new() { KeyCode = 0x79 }; // F10
}

/// <summary>
/// Holds feedback form fields. Category defaults to "other", and logs are included unless turned
/// off.
/// </summary>
public sealed class FeedbackData
{
    [JsonPropertyName("userEmail")]
    public string? UserEmail { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; } = "other";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("includeLogs")]
    public bool IncludeLogs { get; set; } = true;
}
