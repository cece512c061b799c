/*
 * Decides which extra marketplaces a main shop profile may take numbers from, and marks numbers
 * with their source. ExtraSourcesSettings stores one flag set per main profile, and
 * ExtraSourceRules filters those flags through Offered, so a flag that is set but not offered
 * never counts as enabled. TrySplitMark and StripMark reverse the "MARK number" text built by
 * WithMark. Call Normalize, or a method that calls it, before relying on For to return non-null
 * for the four profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace pridevio.Models;

/// <summary>
/// The extra marketplaces one main profile draws from; a flag counts only when ExtraSourceRules
/// offers that marketplace to the profile.
/// </summary>
public sealed class ExtraSourceFlags
{
    [JsonPropertyName("ozon")]
    public bool Ozon { get; set; }

    [JsonPropertyName("yandex")]
    public bool Yandex { get; set; }

    [JsonPropertyName("avito")]
    public bool Avito { get; set; }
}

public sealed class ExtraSourcesSettings
{
    [JsonPropertyName("wildberries")]
    public ExtraSourceFlags Wildberries { get; set; } = new();

    [JsonPropertyName("ozon")]
    public ExtraSourceFlags Ozon { get; set; } = new();

    [JsonPropertyName("yandexMarket")]
    public ExtraSourceFlags YandexMarket { get; set; } = new();

    [JsonPropertyName("avito")]
    public ExtraSourceFlags Avito { get; set; } = new();

    /// <summary>
    /// A JSON null for a profile leaves that property null; this replaces each null with an
    /// all-false set.
    /// </summary>
    public void Normalize()
    {
        Wildberries ??= new ExtraSourceFlags();
        Ozon ??= new ExtraSourceFlags();
        YandexMarket ??= new ExtraSourceFlags();
        Avito ??= new ExtraSourceFlags();
    }

    /// <summary>
    /// Returns null for any profile outside the four, such as None.
    /// </summary>
    public ExtraSourceFlags? For(ProfileType profile) => profile switch
    {
        ProfileType.Wildberries => Wildberries,
        ProfileType.Ozon => Ozon,
        ProfileType.YandexMarket => YandexMarket,
        ProfileType.Avito => Avito,
        _ => null,
    };
}

public static class ExtraSourceRules
{
    /// <summary>
    /// These are declared before UsageValues, so they are already initialized when its initializer
    /// calls Offered.
    /// </summary>
    private static readonly string[] s_none = Array.Empty<string>();
    private static readonly string[] s_avitoOnly = { "avito" };
    private static readonly string[] s_order = { "ozon", "yandex", "avito" };

    public static IReadOnlyList<string> UsageValues { get; } = BuildUsageValues();

    /// <summary>
    /// Only "avito" is ever offered, and only to Wildberries, Ozon and Yandex Market; Avito and
    /// every other profile get an empty list.
    /// </summary>
    public static IReadOnlyList<string> Offered(ProfileType main)
        => main is ProfileType.Wildberries or ProfileType.Ozon or ProfileType.YandexMarket
            ? s_avitoOnly
            : s_none;

    /// <summary>
    /// Clears every set flag that Offered does not allow and reports each one as a pair, e.g.
    /// Wildberries with Ozon set yields (Wildberries, "ozon"), and Avito with Avito set yields
    /// (Avito, "avito"). The null-forgiving For call holds because Normalize has run and the loop
    /// covers only the four mapped profiles.
    /// </summary>
    public static IReadOnlyList<(ProfileType Profile, string Marketplace)> DropNotOffered(ExtraSourcesSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Normalize();

        var dropped = new List<(ProfileType, string)>();
        foreach (var profile in new[] { ProfileType.Wildberries, ProfileType.Ozon, ProfileType.YandexMarket, ProfileType.Avito })
        {
            var flags = settings.For(profile)!;
            var offered = Offered(profile);

            if (flags.Ozon && !offered.Contains("ozon", StringComparer.Ordinal))
            {
                flags.Ozon = false;
                dropped.Add((profile, "ozon"));
            }

            if (flags.Yandex && !offered.Contains("yandex", StringComparer.Ordinal))
            {
                flags.Yandex = false;
                dropped.Add((profile, "yandex"));
            }

            if (flags.Avito && !offered.Contains("avito", StringComparer.Ordinal))
            {
                flags.Avito = false;
                dropped.Add((profile, "avito"));
            }
        }

        return dropped;
    }

    public static bool IsAvailable(string marketplace) => true;

    public static IReadOnlyList<string> Visible(ProfileType main)
        => Offered(main).Where(IsAvailable).ToArray();

    /// <summary>
    /// Returns false for null settings, an unmapped profile or a marketplace that is not offered,
    /// even when its flag is true; an Ozon profile with its Ozon flag set still gives false.
    /// </summary>
    public static bool IsEnabled(ExtraSourcesSettings? settings, ProfileType main, string marketplace)
    {
        var flags = settings?.For(main);
        if (flags == null
            || !Offered(main).Contains(marketplace, StringComparer.Ordinal)
            || !IsAvailable(marketplace))
        {
            return false;
        }

        return marketplace switch
        {
            "ozon" => flags.Ozon,
            "yandex" => flags.Yandex,
            "avito" => flags.Avito,
            _ => false,
        };
    }

    /// <summary>
    /// Returns false and changes nothing when the marketplace is not offered to the profile; unlike
    /// IsEnabled, it normalizes first and throws on null settings.
    /// </summary>
    public static bool SetEnabled(ExtraSourcesSettings settings, ProfileType main, string marketplace, bool value)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Normalize();

        var flags = settings.For(main);
        if (flags == null || !Offered(main).Contains(marketplace, StringComparer.Ordinal))
            return false;

        switch (marketplace)
        {
            case "ozon":
                flags.Ozon = value;
                return true;
            case "yandex":
                flags.Yandex = value;
                return true;
            case "avito":
                flags.Avito = value;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The result follows s_order, however the flags were set.
    /// </summary>
    public static IReadOnlyList<string> Enabled(ExtraSourcesSettings? settings, ProfileType main)
        => s_order.Where(mp => IsEnabled(settings, main, mp)).ToArray();

    /// <summary>
    /// Comma-joined list of enabled marketplaces; with only avito offered, it is either empty or
    /// "avito", which are exactly the values in UsageValues.
    /// </summary>
    public static string UsageCode(ExtraSourcesSettings? settings, ProfileType main)
        => string.Join(",", Enabled(settings, main));

    public static string? MainMarketplace(ProfileType main) => main switch
    {
        ProfileType.Ozon => "ozon",
        ProfileType.YandexMarket => "yandex",
        ProfileType.Avito => "avito",
        _ => null,
    };

    /// <summary>
    /// Puts the profile's own marketplace first, then enabled extras without duplicates: Ozon with
    /// Avito enabled gives ["ozon","avito"], and Wildberries, which has no own entry, gets only its
    /// extras.
    /// </summary>
    public static IReadOnlyList<string> Allowed(ExtraSourcesSettings? settings, ProfileType main)
    {
        var allowed = new List<string>(3);
        var own = MainMarketplace(main);
        if (own != null)
            allowed.Add(own);

        foreach (var mp in Enabled(settings, main))
        {
            if (!allowed.Contains(mp, StringComparer.Ordinal))
                allowed.Add(mp);
        }

        return allowed;
    }

    /// <summary>
    /// Inverse of MainMarketplace; unknown text maps to None.
    /// </summary>
    public static ProfileType ProfileOf(string marketplace) => marketplace switch
    {
        "ozon" => ProfileType.Ozon,
        "yandex" => ProfileType.YandexMarket,
        "avito" => ProfileType.Avito,
        _ => ProfileType.None,
    };

    public static string? MarketplaceOf(ProfileType profile) => MainMarketplace(profile);

    public static string? MarkOf(string marketplace) => marketplace switch
    {
        "ozon" => "OZ",
        "yandex" => "ЯМ",
        "avito" => "АВ",
        _ => null,
    };

    public static string WithMark(string mark, string number) => mark + " " + number;

    /// <summary>
    /// Tries the marks in s_order against the trimmed label, case-sensitively, and needs the mark,
    /// one space and at least one more character. "OZ 12" gives mark "OZ", marketplace "ozon" and
    /// number "12"; "OZ" or "OZ12" fails and leaves all outputs empty.
    /// </summary>
    public static bool TrySplitMark(string? label, out string mark, out string marketplace, out string number)
    {
        mark = string.Empty;
        marketplace = string.Empty;
        number = string.Empty;

        var text = label?.Trim() ?? string.Empty;
        foreach (var mp in s_order)
        {
            var prefix = MarkOf(mp)!;
            if (text.Length > prefix.Length + 1
                && text.StartsWith(prefix, StringComparison.Ordinal)
                && text[prefix.Length] == ' ')
            {
                var rest = text.Substring(prefix.Length + 1).Trim();
                if (rest.Length == 0)
                    return false;

                mark = prefix;
                marketplace = mp;
                number = rest;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When no mark is found, the label is returned as given, untrimmed and possibly null.
    /// </summary>
    public static string? StripMark(string? label)
        => TrySplitMark(label, out _, out _, out var number) ? number : label;

    /// <summary>
    /// Collects the marketplaces offered to any ProfileType value, then lists every subset of them
    /// as a comma string in s_order order. With only "avito" offered, that gives two values: "" for
    /// bits 0 and "avito" for bits 1. The shift binds tighter than &amp;, so each test is bits
    /// &amp; (1 &lt;&lt; i).
    /// </summary>
    private static IReadOnlyList<string> BuildUsageValues()
    {
        var offered = s_order
            .Where(mp => Enum.GetValues<ProfileType>().Any(profile => Offered(profile).Contains(mp, StringComparer.Ordinal)))
            .ToArray();

        var values = new List<string>(1 << offered.Length);
        for (var bits = 0; bits < 1 << offered.Length; bits++)
        {
            values.Add(string.Join(",", offered.Where((_, i) => (bits & 1 << i) != 0)));
        }

        return values;
    }
}
