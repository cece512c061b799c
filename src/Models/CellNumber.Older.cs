/*
 * Parses a cell label into a canonical prefix and a core string. Parse trims the input and first
 * tries the fixed two-word shelf form. That form's words are matched across Latin and Cyrillic
 * lookalikes, and its number must fall in 1–144. Otherwise Parse tries a generic
 * letters-then-digits form and keeps the letters only if they normalize to KgtPrefix. Any other
 * input becomes a prefix-less value whose Core is the whole trimmed text, and null gives an empty
 * Core.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace pridevio.Models;

public readonly record struct CellNumber(string Prefix, string Core)
{
    public const string KgtPrefix = "КГТ";
    public const string OzonShelfPrefix = "Ozon Полка";

    /// <summary>
    /// Matches up to six letters, then an optional hyphen, Unicode dash or minus with optional
    /// spaces around it, then a core that must start with a digit.
    /// </summary>
    private static readonly Regex PrefixRegex = new(
        @"^(?<prefix>\p{L}{1,6})\s*[-‐‑‒–—−]?\s*(?<core>\d.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex OzonShelfRegex = new(
        @"^(?<w1>\p{L}{4})\s*(?<w2>\p{L}{5})\s*[-‐‑‒–—−]?\s*(?<num>\d{1,4})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public bool HasPrefix => Prefix.Length > 0;

    public bool IsKgt => string.Equals(Prefix, KgtPrefix, StringComparison.Ordinal);

    public bool IsOzonShelf => string.Equals(Prefix, OzonShelfPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Always joins with a plain hyphen whatever dash the input used: "kgt – 15" parses to КГТ and
    /// 15 and gives "КГТ-15".
    /// </summary>
    public string Full => HasPrefix ? $"{Prefix}-{Core}" : Core;

    public static CellNumber Parse(string? value)
    {
        var src = (value ?? string.Empty).Trim();

        if (TryParseOzonShelf(src, out var ozonCell))
        {
            return ozonCell;
        }

        var match = PrefixRegex.Match(src);
        if (!match.Success)
        {
            return new CellNumber(string.Empty, src);
        }

        var rawPrefix = match.Groups["prefix"].Value;
        var normalizedPrefix = NormalizePrefix(rawPrefix);
        // Letters that don't canonicalize to KgtPrefix are not split off, so "AB-15" yields Prefix
        // "" and Core "AB-15".
        if (normalizedPrefix == null)
        {
            return new CellNumber(string.Empty, src);
        }

        var core = match.Groups["core"].Value.Trim();
        return new CellNumber(normalizedPrefix, core);
    }

    private static bool TryParseOzonShelf(string text, out CellNumber cell)
    {
        cell = default;
        var m = OzonShelfRegex.Match(text);
        if (!m.Success)
        {
            return false;
        }

        var w1 = NormalizeShelfWord(m.Groups["w1"].Value, toCyrillic: false);
        var w2 = NormalizeShelfWord(m.Groups["w2"].Value, toCyrillic: true);
        if (!string.Equals(w1, "ozon", StringComparison.Ordinal) ||
            !string.Equals(w2, "полка", StringComparison.Ordinal))
        {
            return false;
        }

        // Leading zeros vanish, so "0012" gives Core "12". A value of 0 or 145 rejects the shelf
        // form, and Parse moves on to PrefixRegex.
        if (!int.TryParse(m.Groups["num"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ||
            n < 1 || n > 144)
        {
            return false;
        }

        cell = new CellNumber(OzonShelfPrefix, n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Lowercases first so the switch cases only need lowercase letters.
    /// </summary>
    private static string NormalizeShelfWord(string word, bool toCyrillic)
    {
        var sb = new System.Text.StringBuilder(word.Length);
        var lower = word.ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if (toCyrillic)
            {
                switch (c)
                {
                    case 'o':
                        c = 'о';
                        break;
                    case 'k':
                        c = 'к';
                        break;
                    case 'a':
                        c = 'а';
                        break;
                    case 'n':
                    case 'p':
                        c = 'п';
                        break;
                    case 'l':
                        c = 'л';
                        break;
                }
            }
            else
            {
                if (c == 'о')
                {
                    c = 'o';
                }
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static string? NormalizePrefix(string raw)
    {
        // Latin lookalikes → Cyrillic.
        var canon = raw.ToUpperInvariant()
            .Replace('K', 'К')
            .Replace('T', 'Т')
            .Replace('G', 'Г');

        return string.Equals(canon, KgtPrefix, StringComparison.Ordinal) ? KgtPrefix : null;
    }
}
