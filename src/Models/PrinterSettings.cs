/*
 * Persisted label-printer configuration, read and written by System.Text.Json under fixed
 * camelCase names. Size presets exist in two forms: as stable ids in SizePresetDefinitions and as
 * display-name keyed dimensions in PredefinedSizes, and the static helpers translate between ids,
 * display names and millimetre sizes. Per-printer layout data lives in one LabelLayoutSettings
 * object, which is replaced as a whole through volatile access and reaches JSON through a separate
 * nullable property. The instance also carries the print history list and the transport, density
 * and font choices.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using pridevio.Helpers;

namespace pridevio.Models;

public sealed class PrinterSettings
{
    /// <summary>
    /// Starts as Empty, and the setter turns null into Empty, so readers never need a null check.
    /// </summary>
    private LabelLayoutSettings _labelLayouts = LabelLayoutSettings.Empty;

    /// <summary>
    /// The "custom" entry has zero dimensions, so a dimension lookup never matches it.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<(string Id, int WidthMm, int HeightMm)> SizePresetDefinitions { get; } = new[]
    {
        ("30x20", 30, 20),
        ("40x30", 40, 30),
        ("40x40", 40, 40),
        ("58x40", 58, 40),
        ("custom", 0, 0),
    };

    /// <summary>
    /// A static property, so System.Text.Json neither writes nor reads it with an instance.
    /// </summary>
    public static string WebsiteText { get; set; } = "welnozo.example";

    [JsonPropertyName("printerName")]
    public string PrinterName { get; set; } = "";

    [JsonPropertyName("copies")]
    public int Copies { get; set; } = 1;

    [JsonPropertyName("labelWidthMm")]
    public int LabelWidthMm { get; set; } = 40;

    [JsonPropertyName("labelHeightMm")]
    public int LabelHeightMm { get; set; } = 30;

    [JsonPropertyName("isLandscape")]
    public bool IsLandscape { get; set; }

    [JsonPropertyName("rotate180")]
    public bool Rotate180 { get; set; }

    /// <summary>
    /// Written only when non-null, so the key disappears from saved JSON once this is cleared.
    /// </summary>
    [JsonPropertyName("labelShiftXTenthMm")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(LegacyTenthMmConverter))]
    public int? LegacyLabelShiftXTenthMm { get; set; }

    [JsonPropertyName("labelShiftYTenthMm")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(LegacyTenthMmConverter))]
    public int? LegacyLabelShiftYTenthMm { get; set; }

    [JsonIgnore]
    public LabelLayoutSettings LabelLayouts
    {
        // Volatile access lets another thread swap in a whole new layout object, and readers see
        // either the old reference or the new one; a null read falls back to Empty.
        get => Volatile.Read(ref _labelLayouts) ?? LabelLayoutSettings.Empty;
        set => Volatile.Write(ref _labelLayouts, value ?? LabelLayoutSettings.Empty);
    }

    /// <summary>
    /// JSON-facing view of LabelLayouts: empty layouts read as null, so WhenWritingNull drops the
    /// key, and a missing or null key on read becomes Empty.
    /// </summary>
    [JsonPropertyName("labelLayouts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public LabelLayoutSettings? LabelLayoutsJson
    {
        get
        {
            var layouts = LabelLayouts;
            return layouts.IsEmpty ? null : layouts;
        }
        set => LabelLayouts = value ?? LabelLayoutSettings.Empty;
    }

    [JsonPropertyName("tsplDensity")]
    public int TsplDensity { get; set; } = 12;

    [JsonPropertyName("fontSize")]
    public int FontSize { get; set; }

    [JsonPropertyName("printAcceptanceTime")]
    public bool PrintAcceptanceTime { get; set; } = true;

    [JsonPropertyName("sizePresetId")]
    public string SizePresetId { get; set; } = "";

    /// <summary>
    /// The default is the display name of the 40x30 preset, not its id, which matches the keys that
    /// PredefinedSizes uses.
    /// </summary>
    [JsonPropertyName("selectedSizePreset")]
    public string SelectedSizePreset { get; set; } = GetDefaultSizePreset();

    [JsonPropertyName("autoPrint")]
    public bool AutoPrint { get; set; } = true;

    [JsonPropertyName("printTransportMode")]
    public PrintTransportMode PrintTransportMode { get; set; } = PrintTransportMode.Gdi;

    [JsonPropertyName("boldFont")]
    public bool BoldFont { get; set; } = true;

    [JsonPropertyName("defaultTestNumber")]
    public string DefaultTestNumber { get; set; } = "00001";

    [JsonPropertyName("maxHistoryItems")]
    public int MaxHistoryItems { get; set; } = 100;

    [JsonPropertyName("printHistory")]
    public List<PrintHistoryItem> PrintHistory { get; set; } = new();

    /// <summary>
    /// Builds a new read-only dictionary on every access.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyDictionary<string, (int, int)> PredefinedSizes => GetPredefinedSizes();

    /// <summary>
    /// Looks up the layout stored under this instance's key and falls back to the identity frame
    /// when none is stored.
    /// </summary>
    public LabelFrame CurrentLabelFrame()
        => LabelLayouts.Find(LabelLayoutSettings.KeyFor(this))?.Frame ?? LabelFrame.Identity;

    public LabelEditMarks CurrentLabelEditMarks()
        => LabelLayouts.EditMarks(LabelLayoutSettings.KeyFor(this), PrinterName);

    /// <summary>
    /// Any id not listed, including "custom" and unknown text, maps to the custom display name.
    /// </summary>
    public static string GetSizePresetDisplayName(string id) => id switch
    {
        "30x20" => Messages.LabelSizes.Size_30x20,
        "40x30" => Messages.LabelSizes.Size_40x30,
        "40x40" => Messages.LabelSizes.Size_40x40,
        "58x40" => Messages.LabelSizes.Size_58x40,
        _ => Messages.LabelSizes.SizeCustom,
    };

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and "custom" counts as a known id.
    /// </summary>
    public static bool IsKnownSizePresetId(string? id)
        => id != null && SizePresetDefinitions.Any(d => string.Equals(d.Id, id, System.StringComparison.Ordinal));

    /// <summary>
    /// Matches width, then height, without swapping orientation: 40 and 30 give "40x30", while 30
    /// and 40 give null.
    /// </summary>
    public static string? FindSizePresetIdByDimensions(int widthMm, int heightMm)
    {
        foreach (var (id, width, height) in SizePresetDefinitions)
        {
            if (width > 0 && height > 0 && width == widthMm && height == heightMm)
                return id;
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the density changed, e.g. 8 becomes 12 and 5 becomes 4; the default
    /// of 12 returns false.
    /// </summary>
    public bool NormalizeLabelAppearance()
    {
        var snapped = SnapTsplDensity(TsplDensity);
        if (snapped == TsplDensity)
            return false;

        TsplDensity = snapped;
        return true;
    }

    /// <summary>
    /// Values above 6 snap to 12; everything else, including zero and negative values, snaps to 4.
    /// </summary>
    public static int SnapTsplDensity(int density) => density > 6 ? 12 : 4;

    private static string GetDefaultSizePreset() => Messages.LabelSizes.Size_40x30;

    private static IReadOnlyDictionary<string, (int, int)> GetPredefinedSizes()
        => new ReadOnlyDictionary<string, (int, int)>(new Dictionary<string, (int, int)>
        {
            [Messages.LabelSizes.Size_30x20] = (30, 20),
            [Messages.LabelSizes.Size_40x30] = (40, 30),
            [Messages.LabelSizes.Size_40x40] = (40, 40),
            [Messages.LabelSizes.Size_58x40] = (58, 40),
            [Messages.LabelSizes.SizeCustom] = (0, 0),
        });
}
