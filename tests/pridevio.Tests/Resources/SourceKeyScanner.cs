/*
 * Reads the C# sources that the app build compiles (src/**.cs minus the csproj's Compile Remove
 * entries) and finds every resource key they look up, with the number of arguments each format
 * call fills. Keys are found at test time, so a key added to the code is checked without editing
 * a list here:
 *  - a key is a string literal shaped like Prefix_Name (optionally .Property) or Prefix.Property
 *    whose prefix is also seen in a direct lookup call (GetString, Translate, Format, ...); this
 *    covers keys that the code picks in a ternary, a switch or a table before the lookup;
 *  - the bridge monitor strings compose their keys from a base prefix and a member name
 *    ("OzonMonitor_" + name) or a per-marketplace prefix; the base key is required, the prefixed
 *    ones are optional overrides;
 *  - a format call is Format/FormatString/TranslateFormat/F("key", args...) or
 *    string.Format(..., GetString("key"), args...).
 * Comments, string contents and char literals are masked before the call structure is read.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace pridevio.Tests.Resources;

/// <summary>One resource key looked up by the built code.</summary>
internal sealed class KeyUse
{
    public required string Key { get; init; }
    /// <summary>Smallest argument count of the format calls that fill this key; null if no format call does.</summary>
    public int? MinArgs { get; set; }
    /// <summary>Largest argument count of those calls.</summary>
    public int? MaxArgs { get; set; }
    /// <summary>Optional per-marketplace override of a base bridge key (the base key answers when it is missing).</summary>
    public bool Optional { get; set; }
    public string Where { get; set; } = "";
}

internal static class SourceKeyScanner
{
    private static readonly Regex KeyShape = new(@"^[A-Z][a-z][A-Za-z0-9]*(_[A-Za-z0-9_]+(\.[A-Za-z]+)?|\.[A-Z][A-Za-z]+)$", RegexOptions.CultureInvariant);
    private static readonly Regex NameShape = new(@"^[A-Z][A-Za-z0-9]*$", RegexOptions.CultureInvariant);

    /// <summary>Calls that take a key as their first argument and look it up.</summary>
    private static readonly HashSet<string> LookupCalls = new(StringComparer.Ordinal)
    {
        "GetString", "Translate", "TranslateFormat", "Format", "FormatString", "SplitKeywords", "T", "F", "text",
    };

    /// <summary>Calls that look a key up and format it with the arguments after the key.</summary>
    internal static readonly HashSet<string> FormatCalls = new(StringComparer.Ordinal)
    {
        "Format", "FormatString", "TranslateFormat", "F",
    };

    public static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string thisFile = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(thisFile), AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "src", "pridevio.csproj")))
                    return dir;
            }
        }
        throw new DirectoryNotFoundException("src/pridevio.csproj not found above the test sources");
    }

    /// <summary>The .cs files the app build compiles, relative to src with '/' separators.</summary>
    public static List<string> BuiltFiles(string srcDir)
    {
        var csproj = XDocument.Load(Path.Combine(srcDir, "pridevio.csproj"));
        var removed = csproj.Descendants()
            .Where(e => e.Name.LocalName == "Compile" && e.Attribute("Remove") != null)
            .SelectMany(e => e.Attribute("Remove")!.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Concat(new[] { "bin/**", "obj/**" })
            .Select(GlobToRegex)
            .ToList();
        return Directory.EnumerateFiles(srcDir, "*.cs", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(srcDir, f).Replace('\\', '/'))
            .Where(f => !removed.Any(r => r.IsMatch(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }

    private static Regex GlobToRegex(string glob)
    {
        var g = glob.Replace('\\', '/');
        var sb = new StringBuilder("^");
        for (int i = 0; i < g.Length; i++)
        {
            if (g[i] == '*' && i + 1 < g.Length && g[i + 1] == '*')
            {
                sb.Append(".*");
                i++;
                if (i + 1 < g.Length && g[i + 1] == '/') i++;
            }
            else if (g[i] == '*') sb.Append("[^/]*");
            else if (g[i] == '?') sb.Append("[^/]");
            else sb.Append(Regex.Escape(g[i].ToString()));
        }
        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>All keys the built code looks up, by key.</summary>
    public static Dictionary<string, KeyUse> Scan(string srcDir)
    {
        var files = BuiltFiles(srcDir)
            .Select(f => (Name: f, Src: new LexedSource(File.ReadAllText(Path.Combine(srcDir, f)))))
            .ToList();

        // Prefixes of keys passed straight to a lookup call.
        var prefixes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, src) in files)
        {
            foreach (var lit in src.Literals.Where(l => KeyShape.IsMatch(l.Value)))
            {
                var call = src.EnclosingCall(lit.Start);
                if (call != null && call.ArgIndex == 0 && LookupCalls.Contains(call.ShortName))
                    prefixes.Add(Prefix(lit.Value));
            }
        }

        var keys = new Dictionary<string, KeyUse>(StringComparer.Ordinal);
        // Properties whose body is a lookup ("string CellFound => GetString(...)"), for format
        // calls that take the property as their format string.
        var properties = new List<LookupProperty>();
        foreach (var (name, src) in files)
        {
            foreach (var lit in src.Literals.Where(l => KeyShape.IsMatch(l.Value)))
            {
                if (!prefixes.Contains(Prefix(lit.Value)))
                    continue;
                var use = Get(keys, lit.Value, name, src, lit.Start, optional: false);
                Note(use, src.FormatArgCount(lit.Start));
                if (src.EnclosingCall(lit.Start) is { ArgIndex: 0 } call && LookupCalls.Contains(call.ShortName)
                    && src.PropertyOf(call) is { } prop)
                    properties.Add(new LookupProperty(prop.Property, prop.Class, use));
            }

            ScanBridgeStrings(name, src, keys, properties);
        }

        foreach (var (_, src) in files)
        {
            foreach (var (format, values) in src.StringFormatCalls())
            {
                if (!Regex.IsMatch(format, @"^[A-Za-z_][\w.]*$"))
                    continue;
                var parts = format.Split('.');
                var matches = properties.Where(p => p.Property == parts[^1]).ToList();
                var owned = matches.Where(p => parts[..^1].Contains(p.Class)).ToList();
                foreach (var p in owned.Count > 0 ? owned : matches)
                    Note(p.Use, values);
            }
        }
        return keys;
    }

    private static string Prefix(string key) => key[..key.IndexOfAny(new[] { '_', '.' })];

    private sealed record LookupProperty(string Property, string Class, KeyUse Use);

    /// <summary>
    /// A lookup like GetString("Base_" + name) inside a per-marketplace string set: the member names
    /// passed to S("Name") / F("Name", args) give the base keys, and the prefixes passed to the
    /// set's constructors give the optional overrides.
    /// </summary>
    private static void ScanBridgeStrings(string name, LexedSource src, Dictionary<string, KeyUse> keys, List<LookupProperty> properties)
    {
        var basePrefixes = src.Literals
            .Where(l => l.Value.EndsWith('_') && KeyShape.IsMatch(l.Value + "X"))
            .Where(l => src.FollowedByConcatenation(l) && src.EnclosingCall(l.Start) is { ArgIndex: 0 } c && LookupCalls.Contains(c.ShortName))
            .Select(l => l.Value)
            .Distinct()
            .ToList();
        if (basePrefixes.Count == 0)
            return;

        var setPrefixes = src.Literals
            .Where(l => NameShape.IsMatch(l.Value) && src.EnclosingCall(l.Start) is { ShortName: "new", ArgIndex: 0 })
            .Select(l => l.Value)
            .Distinct()
            .ToList();

        foreach (var lit in src.Literals.Where(l => NameShape.IsMatch(l.Value)))
        {
            var call = src.EnclosingCall(lit.Start);
            if (call == null || call.ArgIndex != 0 || call.ShortName is not ("S" or "F"))
                continue;
            int? args = call.ShortName == "F" ? src.ArgsAfterFirst(call) : null;
            var prop = src.PropertyOf(call);
            var uses = basePrefixes.Select(basePrefix => Get(keys, basePrefix + lit.Value, name, src, lit.Start, optional: false))
                .Concat(setPrefixes.Select(setPrefix => Get(keys, setPrefix + "_" + lit.Value, name, src, lit.Start,
                    optional: !basePrefixes.Contains(setPrefix + "_"))))
                .ToList();
            foreach (var use in uses)
            {
                Note(use, args);
                if (prop is { } p)
                    properties.Add(new LookupProperty(p.Property, p.Class, use));
            }
        }
    }

    private static KeyUse Get(Dictionary<string, KeyUse> keys, string key, string file, LexedSource src, int pos, bool optional)
    {
        if (!keys.TryGetValue(key, out var use))
        {
            use = new KeyUse { Key = key, Optional = optional, Where = $"{file}:{src.LineOf(pos)}" };
            keys[key] = use;
        }
        else if (use.Optional && !optional)
        {
            use.Optional = false;
        }
        return use;
    }

    private static void Note(KeyUse use, int? args)
    {
        if (args is not int n)
            return;
        use.MinArgs = use.MinArgs is int m ? Math.Min(m, n) : n;
        use.MaxArgs = use.MaxArgs is int x ? Math.Max(x, n) : n;
    }

    /// <summary>The name/value pairs of a .resw file; a repeated name fails the read.</summary>
    public static Dictionary<string, string> ReadResw(string path)
    {
        var doc = XDocument.Load(path);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var data in doc.Root!.Elements("data"))
        {
            var key = (string)data.Attribute("name")!;
            if (!map.TryAdd(key, (string?)data.Element("value") ?? ""))
                throw new InvalidDataException($"{path}: duplicate entry {key}");
        }
        return map;
    }
}

/// <summary>A string literal of the source: its start offset and its value.</summary>
internal readonly record struct Literal(int Start, int End, string Value);

/// <summary>A call around a position: its name, the '(' offset, and the argument the position is in.</summary>
internal sealed record Call(string Name, int NameStart, int Open, int Close, int ArgIndex, int ArgCount)
{
    public string ShortName => Name[(Name.LastIndexOf('.') + 1)..];
}

/// <summary>
/// The source with comments, string contents and char literals masked (same length, so offsets
/// match), plus the plain string literals it holds. Code inside interpolation holes stays visible.
/// </summary>
internal sealed class LexedSource
{
    private const char Mask = '~';
    private readonly string _src;
    private readonly char[] _code;
    public List<Literal> Literals { get; } = new();

    public LexedSource(string source)
    {
        _src = source;
        _code = source.ToCharArray();
        int i = 0;
        LexCode(ref i, inHole: false);
    }

    public int LineOf(int pos) => 1 + _src.AsSpan(0, pos).Count('\n');

    private void MaskRange(int from, int to)
    {
        for (int k = from; k < to && k < _code.Length; k++)
            if (_code[k] != '\n') _code[k] = Mask;
    }

    /// <summary>Code until the end (or the '}' closing an interpolation hole, at nesting zero).</summary>
    private void LexCode(ref int i, bool inHole)
    {
        int braces = 0;
        var s = _src;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                int e = s.IndexOf('\n', i);
                if (e < 0) e = s.Length;
                MaskRange(i, e);
                i = e;
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                e = e < 0 ? s.Length : e + 2;
                MaskRange(i, e);
                i = e;
            }
            else if (c == '\'')
            {
                int j = i + 1;
                while (j < s.Length && s[j] != '\'') j += s[j] == '\\' ? 2 : 1;
                MaskRange(i, j + 1);
                i = j + 1;
            }
            else if (c == '"' || ((c == '$' || c == '@') && StringAhead(i)))
            {
                LexString(ref i);
            }
            else if (inHole && c == '{') { braces++; i++; }
            else if (inHole && c == '}')
            {
                if (braces == 0) return;
                braces--;
                i++;
            }
            else if (inHole && c == ':' && braces == 0 && HoleDepth(i) == 0)
            {
                // format clause of the hole: text up to the closing '}'
                int e = s.IndexOf('}', i);
                if (e < 0) e = s.Length;
                MaskRange(i, e);
                i = e;
            }
            else i++;
        }
    }

    private int _holeStart = -1;

    private int HoleDepth(int pos)
    {
        int depth = 0;
        for (int k = _holeStart; k < pos; k++)
        {
            if (_code[k] is '(' or '[') depth++;
            else if (_code[k] is ')' or ']') depth--;
        }
        return depth;
    }

    private bool StringAhead(int i)
    {
        int j = i;
        while (j < _src.Length && (_src[j] == '$' || _src[j] == '@')) j++;
        return j < _src.Length && _src[j] == '"' && j - i <= 4;
    }

    private void LexString(ref int i)
    {
        var s = _src;
        int start = i;
        int dollars = 0;
        bool verbatim = false;
        while (s[i] == '$' || s[i] == '@')
        {
            if (s[i] == '$') dollars++; else verbatim = true;
            i++;
        }
        int quotes = 0;
        while (i + quotes < s.Length && s[i + quotes] == '"') quotes++;
        if (quotes >= 3)
        {
            // raw string literal: ends at the same run of quotes
            var close = new string('"', quotes);
            int e = s.IndexOf(close, i + quotes, StringComparison.Ordinal);
            e = e < 0 ? s.Length : e + quotes;
            if (dollars == 0)
                Literals.Add(new Literal(start, e, s[(i + quotes)..Math.Max(i + quotes, e - quotes)]));
            MaskRange(start, e);
            i = e;
            return;
        }
        i++; // opening quote
        var value = new StringBuilder();
        int textFrom = start;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '"')
            {
                if (verbatim && i + 1 < s.Length && s[i + 1] == '"') { value.Append('"'); i += 2; continue; }
                i++;
                break;
            }
            if (!verbatim && c == '\\')
            {
                value.Append(i + 1 < s.Length ? s[i + 1] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '0' => '\0', var x => x } : '\\');
                i += 2;
                continue;
            }
            if (dollars > 0 && c == '{')
            {
                if (i + 1 < s.Length && s[i + 1] == '{') { value.Append('{'); i += 2; continue; }
                MaskRange(textFrom, i + 1);
                i++;
                int outerHole = _holeStart;
                _holeStart = i;
                LexCode(ref i, inHole: true);
                _holeStart = outerHole;
                textFrom = i; // the closing '}' is masked with the next text run
                i++;
                continue;
            }
            if (!verbatim && c == '\n') break; // unterminated: stop at the line end
            value.Append(c);
            i++;
        }
        MaskRange(textFrom, i);
        if (dollars == 0)
            Literals.Add(new Literal(start, i, value.ToString()));
    }

    /// <summary>Whether the literal is followed by '+' (a key built from it and a name).</summary>
    public bool FollowedByConcatenation(Literal lit)
    {
        int j = lit.End;
        while (j < _code.Length && char.IsWhiteSpace(_code[j])) j++;
        return j < _code.Length && _code[j] == '+';
    }

    /// <summary>
    /// The innermost call whose argument list holds the position; null when the position stands in
    /// a statement of its own (assignment, return, block).
    /// </summary>
    public Call? EnclosingCall(int pos)
    {
        int depth = 0;
        int open = -1;
        for (int j = pos - 1; j >= 0; j--)
        {
            char c = _code[j];
            if (c is ')' or ']' or '}') depth++;
            else if (c is '(' or '[' or '{')
            {
                if (depth > 0) { depth--; continue; }
                if (c == '(') { open = j; break; }
                if (c == '[') continue;
                // '{' of a switch expression or an array initializer is part of the argument
                if (PrecedingWord(j) is "switch" || PrecedingChar(j) == ']') continue;
                return null;
            }
            else if (c == ';' && depth == 0) return null;
        }
        if (open < 0) return null;

        int nameEnd = open;
        while (nameEnd > 0 && char.IsWhiteSpace(_code[nameEnd - 1])) nameEnd--;
        int nameStart = nameEnd;
        while (nameStart > 0 && (char.IsLetterOrDigit(_code[nameStart - 1]) || _code[nameStart - 1] is '_' or '.' or '?' or '@'))
            nameStart--;
        var name = new string(_code, nameStart, nameEnd - nameStart).Replace("?", "", StringComparison.Ordinal).Replace("@", "", StringComparison.Ordinal);

        int argIndex = 0;
        int d = 0;
        for (int j = open + 1; j < pos; j++)
        {
            char c = _code[j];
            if (c is '(' or '[' or '{') d++;
            else if (c is ')' or ']' or '}') d--;
            else if (c == ',' && d == 0) argIndex++;
        }
        var (close, count) = ArgsOf(open);
        return new Call(name, nameStart, open, close, argIndex, count);
    }

    private (int Close, int Count) ArgsOf(int open)
    {
        int d = 0, commas = 0;
        bool any = false;
        for (int j = open + 1; j < _code.Length; j++)
        {
            char c = _code[j];
            if (c is '(' or '[' or '{') d++;
            else if (c is ')' or ']' or '}')
            {
                if (d == 0) return (j, any ? commas + 1 : 0);
                d--;
            }
            else if (c == ',' && d == 0) commas++;
            if (!char.IsWhiteSpace(c)) any = true;
        }
        return (_code.Length, any ? commas + 1 : 0);
    }

    private string PrecedingWord(int j)
    {
        int e = j;
        while (e > 0 && char.IsWhiteSpace(_code[e - 1])) e--;
        int b = e;
        while (b > 0 && char.IsLetter(_code[b - 1])) b--;
        return new string(_code, b, e - b);
    }

    private char PrecedingChar(int j)
    {
        int e = j;
        while (e > 0 && char.IsWhiteSpace(_code[e - 1])) e--;
        return e > 0 ? _code[e - 1] : '\0';
    }

    /// <summary>The text of each top-level argument of the call opened at <paramref name="open"/>.</summary>
    public List<string> Args(int open)
    {
        var args = new List<string>();
        int d = 0, from = open + 1;
        for (int j = open + 1; j < _code.Length; j++)
        {
            char c = _code[j];
            if (c is '(' or '[' or '{') d++;
            else if (c is ')' or ']' or '}')
            {
                if (d == 0)
                {
                    var last = new string(_code, from, j - from);
                    if (args.Count > 0 || last.Trim().Length > 0) args.Add(last);
                    return args;
                }
                d--;
            }
            else if (c == ',' && d == 0)
            {
                args.Add(new string(_code, from, j - from));
                from = j + 1;
            }
        }
        return args;
    }

    /// <summary>
    /// Arguments after the first one of a call; a lone "new object[] { a, b }" / "new[] { ... }"
    /// counts its elements, as params does.
    /// </summary>
    public int ArgsAfterFirst(Call call)
    {
        var args = Args(call.Open);
        if (args.Count == 2)
        {
            var m = Regex.Match(args[1].Trim(), @"^new\s*(object\s*)?\[\s*\]\s*\{(?<items>.*)\}$", RegexOptions.Singleline);
            if (m.Success)
                return m.Groups["items"].Value.Trim().Length == 0 ? 0 : SplitTopLevel(m.Groups["items"].Value).Count;
        }
        return args.Count - 1;
    }

    private static List<string> SplitTopLevel(string text)
    {
        var parts = new List<string>();
        int d = 0, from = 0;
        for (int j = 0; j < text.Length; j++)
        {
            char c = text[j];
            if (c is '(' or '[' or '{') d++;
            else if (c is ')' or ']' or '}') d--;
            else if (c == ',' && d == 0) { parts.Add(text[from..j]); from = j + 1; }
        }
        parts.Add(text[from..]);
        return parts;
    }

    /// <summary>
    /// The format argument of a string.Format call (its index and text): the first argument, or
    /// the second after a culture / format provider.
    /// </summary>
    public static (int Index, string Text)? FormatArgument(List<string> args)
    {
        if (args.Count == 0) return null;
        if (args.Count > 1 && Regex.IsMatch(args[0], @"Culture|[Pp]rovider")) return (1, args[1].Trim());
        return (0, args[0].Trim());
    }

    /// <summary>
    /// How many arguments the format call around a key literal fills: Format("key", a, b) gives 2,
    /// string.Format(culture, GetString("key"), a) gives 1; null when the key is not formatted there.
    /// </summary>
    public int? FormatArgCount(int literalStart)
    {
        var call = EnclosingCall(literalStart);
        if (call == null || call.ArgIndex != 0)
            return null;
        if (SourceKeyScanner.FormatCalls.Contains(call.ShortName))
            return ArgsAfterFirst(call);
        if (call.ShortName == "FallbackString")
            return call.ArgCount - 2;
        if (!LookupCallNames.Contains(call.ShortName))
            return null;
        var outer = EnclosingCall(call.NameStart);
        if (outer is not { Name: "string.Format" or "String.Format" })
            return null;
        var args = Args(outer.Open);
        return FormatArgument(args) is { } f && f.Index == outer.ArgIndex ? args.Count - f.Index - 1 : null;
    }

    /// <summary>string.Format calls of the source: the format argument's text and the number of values after it.</summary>
    public IEnumerable<(string Format, int Values)> StringFormatCalls()
    {
        foreach (Match m in Regex.Matches(new string(_code), @"\b[Ss]tring\.Format\s*\("))
        {
            var args = Args(m.Index + m.Length - 1);
            if (FormatArgument(args) is { } f)
                yield return (f.Text, args.Count - f.Index - 1);
        }
    }

    /// <summary>
    /// The property a lookup call is the body of ("string Name => GetString(...)"), with the
    /// innermost class around it; null when the call is not a property body.
    /// </summary>
    public (string Property, string Class)? PropertyOf(Call call)
    {
        var before = new string(_code, 0, call.NameStart);
        var m = Regex.Match(before, @"\bstring\s+(\w+)\s*=>\s*$");
        if (!m.Success) return null;
        return (m.Groups[1].Value, ClassAt(call.NameStart));
    }

    private string ClassAt(int pos)
    {
        string best = "";
        int bestStart = -1;
        foreach (Match m in Regex.Matches(new string(_code, 0, pos), @"\bclass\s+(\w+)"))
        {
            int open = Array.IndexOf(_code, '{', m.Index);
            if (open < 0 || open > pos) continue;
            int d = 0, close = _code.Length;
            for (int j = open; j < _code.Length; j++)
            {
                if (_code[j] == '{') d++;
                else if (_code[j] == '}' && --d == 0) { close = j; break; }
            }
            if (close > pos && open > bestStart) { best = m.Groups[1].Value; bestStart = open; }
        }
        return best;
    }

    private static readonly HashSet<string> LookupCallNames = new(StringComparer.Ordinal)
    {
        "GetString", "Translate", "T", "text",
    };
}
