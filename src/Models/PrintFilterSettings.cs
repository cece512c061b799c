/*
 * Number-filter options: a printable number range, an Ozon QR switch and a hyphen-suffix rule that
 * Ozon keeps separately from every other profile.
 */
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class PrintFilterSettings
{
    [JsonPropertyName("ignoreHyphenSuffix")]
    public bool IgnoreHyphenSuffix { get; set; }

    /// <summary>
    /// Null means the value was never set, and IgnoreHyphenFor then treats Ozon as ignoring
    /// suffixes.
    /// </summary>
    [JsonPropertyName("ignoreHyphenSuffixOzon")]
    public bool? IgnoreHyphenSuffixOzon { get; set; }

    [JsonPropertyName("minPrintNumber")]
    public int MinPrintNumber { get; set; } = 1;

    [JsonPropertyName("maxPrintNumber")]
    public int MaxPrintNumber { get; set; } = 9999;

    [JsonPropertyName("printOzonQr")]
    public bool PrintOzonQr { get; set; } = true;

    /// <summary>
    /// Ozon reads its own nullable flag with a default of true; every other profile shares
    /// IgnoreHyphenSuffix.
    /// </summary>
    public bool IgnoreHyphenFor(ProfileType profile)
        => profile == ProfileType.Ozon
            ? IgnoreHyphenSuffixOzon ?? true
            : IgnoreHyphenSuffix;

    /// <summary>
    /// Setting the value for Ozon stores an explicit value, so the default of true no longer
    /// applies afterwards.
    /// </summary>
    public void SetIgnoreHyphenFor(ProfileType profile, bool value)
    {
        if (profile == ProfileType.Ozon)
        {
            IgnoreHyphenSuffixOzon = value;
            return;
        }

        IgnoreHyphenSuffix = value;
    }
}
