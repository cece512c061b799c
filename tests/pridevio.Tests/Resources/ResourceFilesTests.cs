/*
 * The app shows every user-facing text by looking a key up in src/Strings/<language>/Resources.resw
 * (the PRI "Resources" map). These tests read the keys from the sources the build compiles and
 * check both language files against them.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace pridevio.Tests.Resources;

public class ResourceFilesTests
{
    private static readonly string[] Languages = { "ru-RU", "en-US" };

    private static readonly Lazy<Dictionary<string, KeyUse>> Keys = new(() =>
        SourceKeyScanner.Scan(Path.Combine(SourceKeyScanner.RepoRoot(), "src")));

    private static Dictionary<string, string> Resw(string language) =>
        SourceKeyScanner.ReadResw(Path.Combine(SourceKeyScanner.RepoRoot(), "src", "Strings", language, "Resources.resw"));

    [Fact]
    public void EveryKeyTheBuiltCodeLooksUp_HasTextInBothLanguages()
    {
        var keys = Keys.Value;
        // the scan itself must have found the lookups (Messages alone holds a few hundred)
        Assert.True(keys.Count > 300, $"only {keys.Count} keys found in the sources");

        var ru = Resw("ru-RU");
        var en = Resw("en-US");
        var missing = keys.Values
            .Where(k => !k.Optional)
            .SelectMany(k => new[] { ("ru-RU", ru), ("en-US", en) }
                .Where(l => !l.Item2.TryGetValue(k.Key, out var text) || string.IsNullOrWhiteSpace(text))
                .Select(l => $"{l.Item1}: {k.Key} ({k.Where})"))
            .ToList();
        Assert.True(missing.Count == 0, "missing texts:\n" + string.Join("\n", missing));

        // a language file holding a key the other lacks would show that text in one language only
        var oneSided = ru.Keys.Except(en.Keys).Select(k => "only ru-RU: " + k)
            .Concat(en.Keys.Except(ru.Keys).Select(k => "only en-US: " + k))
            .ToList();
        Assert.True(oneSided.Count == 0, string.Join("\n", oneSided));
    }

    [Fact]
    public void EachFormatText_HasExactlyThePlaceholdersItsCallsFill()
    {
        var problems = new List<string>();
        foreach (var language in Languages)
        {
            var texts = Resw(language);
            foreach (var use in Keys.Value.Values.Where(k => k.MinArgs is not null))
            {
                if (!texts.TryGetValue(use.Key, out var text))
                    continue; // reported by the key test (or an optional override)
                int min = use.MinArgs!.Value;
                var used = Placeholders(text);
                // every call must format without error, and the text must show each value the
                // call with the fewest values passes
                if (used is null || used.Any(i => i >= min) || Enumerable.Range(0, min).Any(i => !used.Contains(i)))
                    problems.Add($"{language}: {use.Key} takes {{0}}..{{{min - 1}}} ({use.Where}): \"{text}\"");
                else
                    _ = string.Format(CultureInfo.GetCultureInfo(language), text, Enumerable.Repeat((object)1, use.MaxArgs!.Value).ToArray());
            }
        }

        // a text looked up and formatted elsewhere must take the same values in both languages
        var ru = Resw("ru-RU");
        var en = Resw("en-US");
        foreach (var (key, ruText) in ru)
        {
            if (en.TryGetValue(key, out var enText)
                && !(Placeholders(ruText) ?? new()).SetEquals(Placeholders(enText) ?? new()))
                problems.Add($"{key}: ru-RU and en-US use different placeholders");
        }
        Assert.True(problems.Count == 0, string.Join("\n", problems));
    }

    /// <summary>
    /// The main window colours a licence message by keyword lists from the resources (lower-cased
    /// substrings; error before warning before success). The licence messages must land in their
    /// class in both languages.
    /// </summary>
    [Theory]
    [InlineData("ru-RU")]
    [InlineData("en-US")]
    public void LicenceMessages_MatchTheSeverityKeywordsOfTheirLanguage(string language)
    {
        var texts = Resw(language);
        string[] Keywords(string key) => texts[key].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k.ToLowerInvariant()).ToArray();
        var error = Keywords("MainWindow_LicenseKeywords_Error");
        var warning = Keywords("MainWindow_LicenseKeywords_Warning");
        var info = Keywords("MainWindow_LicenseKeywords_Info");
        string Severity(string key)
        {
            var text = string.Format(CultureInfo.GetCultureInfo(language), texts[key], "7").ToLowerInvariant();
            return error.Any(text.Contains) ? "error"
                : warning.Any(text.Contains) ? "warning"
                : info.Any(text.Contains) ? "success"
                : "info";
        }

        var expected = new Dictionary<string, string>
        {
            ["Messages_LicenseNotFound"] = "error",
            ["Messages_LicenseInvalid"] = "error",
            ["Messages_LicenseExpired"] = "error",
            ["Messages_LicenseExpiredOn_Format"] = "error",
            ["Messages_LicenseRevoked_Format"] = "error",
            ["Messages_LicenseRevokedPlain"] = "error",
            ["Messages_LicenseDisabled"] = "error",
            ["Messages_LicenseDeviceMismatch"] = "error",
            ["Messages_LicenseTimeShift"] = "error",
            ["Messages_LicenseVerifyError"] = "warning",
            ["Messages_LicenseVerifyTimeout"] = "error",
            ["Messages_LicenseRequestTimeout"] = "warning",
            ["Messages_NetworkError"] = "warning",
            ["Messages_ServerIncorrectResponse"] = "warning",
            ["Messages_LicenseActivated_Format"] = "success",
            ["Messages_LicenseValid_Format"] = "success",
            ["Messages_LicenseLoaded_Format"] = "success",
        };
        var wrong = expected.Where(e => Severity(e.Key) != e.Value)
            .Select(e => $"{e.Key} \"{texts[e.Key]}\" reads as {Severity(e.Key)}, not {e.Value}")
            .ToList();
        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    /// <summary>Indices of the placeholders in a composite format text; null when the braces are malformed.</summary>
    private static HashSet<int>? Placeholders(string text)
    {
        var found = new HashSet<int>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                if (i + 1 < text.Length && text[i + 1] == '{') { i++; continue; }
                var m = Regex.Match(text[i..], @"^\{(\d+)(,\s*-?\d+)?(:[^{}]*)?\}");
                if (!m.Success) return null;
                found.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                i += m.Length - 1;
            }
            else if (text[i] == '}')
            {
                if (i + 1 < text.Length && text[i + 1] == '}') { i++; continue; }
                return null;
            }
        }
        return found;
    }
}
