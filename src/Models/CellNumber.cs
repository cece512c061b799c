/*
 * Splits a storage-cell label into a prefix and a core number and rebuilds the text through Full.
 * Parse tries three formats in order: a two-word shelf label with a number, a client number
 * starting with П, then a short letter prefix that must normalize to КГТ. If none matches, it
 * keeps the whole trimmed text as the core with no prefix. ParseLabel first lets
 * ExtraSourceRules.TrySplitMark split off a mark, then attaches that mark to the parsed result.
 * TryParseOzonShelfClientValue takes a bare digit value and gives it the П prefix.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace pridevio.Models;

/// <summary>
/// Парсер номера ячейки с сохранением префикса отдельно от основной части.
/// </summary>
public readonly record struct CellNumber(string Prefix, string Core)
{
    public const string KgtPrefix = "КГТ";
    public const string OzonShelfPrefix = "Ozon Полка";
    public const string OzonShelfClientPrefix = "П";

    /// <summary>
    /// The prefix is 1–6 letters, then optional spaces and at most one hyphen or dash variant, then
    /// a core that must start with a digit.
    /// </summary>
    private static readonly Regex PrefixRegex = new(
        @"^(?<prefix>\p{L}{1,6})\s*[-‐‑‒–—−]?\s*(?<core>\d.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // «Ozon Полка 5842»: два буквенных слова + число. Слова сравниваются после
    // сведения похожих латинских и кириллических букв.
    private static readonly Regex OzonShelfRegex = new(
        @"^(?<w1>\p{L}{4})\s*(?<w2>\p{L}{5})\s*[-‐‑‒–—−]?\s*(?<num>[0-9]+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // П-номер клиента: «П77», «П12-34».
    private static readonly Regex OzonShelfClientRegex = new(
        @"^П(?<a>[0-9]{1,4})(?:-(?<b>[0-9]{1,4}))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Значение позиции без буквы: 1–4 цифры, при необходимости через тире ещё 1–4.
    private static readonly Regex OzonShelfClientValueRegex = new(
        @"^(?<a>[0-9]{1,4})(?:\s*[-‐‑‒–—−]\s*(?<b>[0-9]{1,4}))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Извлекает полный П-номер из текстового значения позиции.
    /// </summary>
    public static bool TryParseOzonShelfClientValue(string value, out CellNumber cell)
    {
        cell = default;
        // Null becomes empty. For example, "12 – 034" gives core "12-34", while "0" fails.
        var match = OzonShelfClientValueRegex.Match((value ?? string.Empty).Trim());
        if (!match.Success || !TryClientCore(match, out var core))
            return false;
        cell = new CellNumber(OzonShelfClientPrefix, core);
        return true;
    }

    /// <summary>
    /// Used by both client regexes, which must name their groups a and b. Leading zeros are dropped
    /// from each part, and a part made only of zeros rejects the whole value: "007-010" gives
    /// "7-10", while "00" and "5-000" fail.
    /// </summary>
    private static bool TryClientCore(Match match, out string core)
    {
        core = string.Empty;
        var primary = match.Groups["a"].Value.TrimStart('0');
        if (primary.Length == 0)
            return false;

        if (!match.Groups["b"].Success)
        {
            core = primary;
            return true;
        }

        var secondary = match.Groups["b"].Value.TrimStart('0');
        if (secondary.Length == 0)
            return false;

        core = primary + '-' + secondary;
        return true;
    }

    private static bool TryParseOzonShelf(string text, out CellNumber cell)
    {
        cell = default;
        var match = OzonShelfRegex.Match(text);
        if (!match.Success)
            return false;
        // For example, "OZON ПOЛKA 05842" gives "ozon" for the first word, "полка" after mapping
        // the Latin o, k and a, and core "5842".
        if (!string.Equals(NormalizeShelfWord(match.Groups["w1"].Value, toCyrillic: false), "ozon", StringComparison.Ordinal) ||
            !string.Equals(NormalizeShelfWord(match.Groups["w2"].Value, toCyrillic: true), "полка", StringComparison.Ordinal))
        {
            return false;
        }
        // An all-zero number fails here, and Parse then goes on to the later formats.
        var number = match.Groups["num"].Value.TrimStart('0');
        if (number.Length == 0)
            return false;
        cell = new CellNumber(OzonShelfPrefix, number);
        return true;
    }

    // Слово приводится к строчным буквам, похожие буквы другого алфавита заменяются:
    //   toCyrillic: латинские o, k, a, n, p, l → кириллические о, к, а, п, п, л;
    //   иначе: кириллическая «о» → латинская «o».
    private static string NormalizeShelfWord(string word, bool toCyrillic)
    {
        var builder = new StringBuilder(word.Length);
        foreach (var original in word.ToLowerInvariant())
        {
            var c = original;
            if (toCyrillic)
            {
                c = c switch
                {
                    'o' => 'о',
                    'k' => 'к',
                    'a' => 'а',
                    'n' => 'п',
                    'p' => 'п',
                    'l' => 'л',
                    _ => c,
                };
            }
            else
            {
                c = c switch
                {
                    'о' => 'o',
                    _ => c,
                };
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    private static string? NormalizePrefix(string raw)
    {
        // Upper-cases the text, then swaps Latin K, T and G for Cyrillic К, Т and Г, so both "kgt"
        // and "КГT" give КГТ; any other prefix returns null.
        var normalized = raw.ToUpperInvariant()
            .Replace('K', 'К')
            .Replace('T', 'Т')
            .Replace('G', 'Г');
        return normalized == KgtPrefix ? KgtPrefix : null;
    }

    public static CellNumber ParseLabel(string? value)
    {
        if (ExtraSourceRules.TrySplitMark(value, out var mark, out _, out var main))
        {
            // Mark is an init property outside the positional pair and is set through with; it
            // still takes part in record equality.
            return Parse(main) with { Mark = mark };
        }
        return Parse(value);
    }

    public bool HasPrefix => Prefix.Length > 0;
    public string? Mark { get; init; }
    public bool HasMark => !string.IsNullOrEmpty(Mark);
    public bool IsKgt => string.Equals(Prefix, KgtPrefix, StringComparison.Ordinal);
    public bool IsOzonShelf => string.Equals(Prefix, OzonShelfPrefix, StringComparison.Ordinal);
    public bool IsOzonShelfClient => string.Equals(Prefix, OzonShelfClientPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Client numbers are joined without a dash and other prefixes with one: ("П", "12-34") gives
    /// "П12-34", ("КГТ", "15") gives "КГТ-15", and with no prefix the result is the core alone.
    /// </summary>
    public string Full => IsOzonShelfClient
        ? Prefix + Core
        : HasPrefix
            ? Prefix + "-" + Core
            : Core;

    public static CellNumber Parse(string? value)
    {
        // Null or blank input gives an empty prefix and an empty core, since no regex matches an
        // empty string.
        var text = (value ?? string.Empty).Trim();
        if (TryParseOzonShelf(text, out var shelf))
            return shelf;

        var clientMatch = OzonShelfClientRegex.Match(text);
        // Needs a Cyrillic П, a plain hyphen and no spaces. If the core is rejected, as with "П0",
        // the text moves on to the prefix regex; "П" is not КГТ there, so the result is ("",
        // "П0").
        if (clientMatch.Success && TryClientCore(clientMatch, out var clientCore))
            return new CellNumber(OzonShelfClientPrefix, clientCore);

        var match = PrefixRegex.Match(text);
        if (!match.Success)
            return new CellNumber(string.Empty, text);

        var prefix = NormalizePrefix(match.Groups["prefix"].Value);
        // Letter prefixes other than КГТ are not split off, so "АБ-12" stays whole as the core.
        if (prefix is null)
            return new CellNumber(string.Empty, text);

        // For example, "kgt — 15" gives ("КГТ", "15").
        return new CellNumber(prefix, match.Groups["core"].Value.Trim());
    }
}
