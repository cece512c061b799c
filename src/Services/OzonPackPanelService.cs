/*
 * Holds the state of the packaging-choice panels that a web page reports, and turns it into a view
 * of pack codes for an overlay. A page calls HandleRequest with a JSON body: an open report for an
 * enabled kind stores or replaces that kind's PackState, and any other report removes it.
 * ChooseShownLocked then drops stale or disabled states and picks the most recently opened panel
 * as the shown one. GetView repeats that choice before building the code list, so a panel also
 * goes away when no new report arrives. Changed fires only when the described content differs, and
 * all diagnostic output passes through length caps and character filters first.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed class OzonPackPanelService
{
    /// <summary>
    /// Caps how many elements of the "sizes" array are read; elements past the eighth are ignored
    /// even if they are not strings.
    /// </summary>
    private const int MaxSizes = 8;
    /// <summary>
    /// Any coordinate or size whose absolute value is above this limit is read as missing.
    /// </summary>
    private const double MaxCoordinate = 100000;

    /// <summary>
    /// The catalog order for each kind; ParseSizes returns sizes in this order, whatever order the
    /// page sends them in.
    /// </summary>
    private static readonly string[] s_safeOrder = { "S", "M", "XL", "XS" };
    /// <summary>
    /// Used when no known size arrives for the safe kind; XS appears here only if the page names
    /// it.
    /// </summary>
    private static readonly string[] s_safeDefault = { "S", "M", "XL" };
    private static readonly string[] s_bagOrder = { "M", "L" };
    /// <summary>
    /// The only kinds accepted anywhere; NormalizeKind maps every other value to an empty string.
    /// </summary>
    private static readonly string[] s_kinds = { "safe", "bag" };
    private readonly object _lock = new();
    /// <summary>
    /// One state per kind; every field below is read and written only under _lock.
    /// </summary>
    private readonly Dictionary<string, PackState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Null when no panel is shown; otherwise a key that ChooseShownLocked has just confirmed is in
    /// _states.
    /// </summary>
    private string? _shownKind;
    /// <summary>
    /// Value of _serial taken when the shown kind last switched; it is not reset when the panel is
    /// hidden.
    /// </summary>
    private long _shownSerial;
    private long _serial;
    /// <summary>
    /// Counter that gives each newly opened kind a rising open order, so the newest panel wins the
    /// choice.
    /// </summary>
    private long _opened;
    /// <summary>
    /// Last DescribeLocked text; Apply compares against it to decide whether to raise Changed.
    /// </summary>
    private string _contentSignature = string.Empty;
    /// <summary>
    /// Last logged signature per kind, so a report that repeats the previous one adds no log line.
    /// </summary>
    private readonly Dictionary<string, string> _logSignatures = new(StringComparer.Ordinal);

    public static IReadOnlyList<string> AllCodes { get; } = new[]
    {
        "*NBSP-S", "*NBSP-M", "*NBSP-XL", "*NBSP-XS", "*NBPK-M", "*NBPK-L"
    };

    public Func<bool>? IsActive { get; set; }
    public Func<ShelfReminderSettings?>? SettingsProvider { get; set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Returns true only when settings exist and are enabled, IsActive returns true, and both the
    /// build flag and the user setting for that kind are on; a throwing delegate also gives false.
    /// </summary>
    public bool IsPartOn(string kind)
    {
        try
        {
            var settings = SettingsProvider?.Invoke();
            if (settings == null || !settings.Enabled || IsActive?.Invoke() != true) return false;
            return kind switch
            {
                "safe" => Constants.HelperWindow.SafePackQrEnabled && settings.SafePackQr,
                "bag" => Constants.HelperWindow.BagQrEnabled && settings.BagQr,
                _ => false
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for any kind and size pair outside the catalogs, and GetView leaves such sizes
    /// out.
    /// </summary>
    public static string? CodeFor(string kind, string size) => (kind, size) switch
    {
        ("safe", "S") => "*NBSP-S",
        ("safe", "M") => "*NBSP-M",
        ("safe", "XL") => "*NBSP-XL",
        ("safe", "XS") => "*NBSP-XS",
        ("bag", "M") => "*NBPK-M",
        ("bag", "L") => "*NBPK-L",
        _ => null
    };

    /// <summary>
    /// Always answers with JSON of the form {"v":1,"on":…,"diag":…}, where "on" tells the page
    /// whether its kind is enabled; malformed JSON gives "on":false and nothing is logged.
    /// </summary>
    public string HandleRequest(string? body)
    {
        var shownOn = false;
        var changed = false;
        try
        {
            // A null or blank body is parsed as an empty object, so it changes nothing instead of
            // throwing.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var kind = NormalizeKind(GetString(root, "kind", 16));

                // Диагностический режим: страница присылает только состав пачки для журнала.
                if (GetBool(root, "diagOnly"))
                {
                    LogStructure(root, kind);
                }
                else if (kind.Length > 0)
                {
                    shownOn = IsPartOn(kind);
                    changed = Apply(root, kind, shownOn);
                    LogScan(root, kind);
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (Exception ex)
        {
            DiagLog.Event("SHELF.PACK", "error=" + ex.GetType().Name);
        }

        // Raised after the try block so that a throwing handler cannot turn a processed report
        // into an error log entry.
        if (changed) RaiseChanged();
        return "{\"v\":1,\"on\":" + (shownOn ? "true" : "false")
            + ",\"diag\":" + (DiagLog.Enabled ? "true" : "false") + "}";
    }

    // Значения из страницы попадают в диагностику только ограниченными
    // и очищенными от посторонних символов.
    private static void LogScan(JsonElement root, string kind)
    {
        // Skips all work when diagnostics are off, so page values are not even read.
        if (!DiagLog.Enabled || !root.TryGetProperty("scan", out var scan)
            || scan.ValueKind != JsonValueKind.Object) return;
        // A missing value, a non-integer or a value beyond int range gives 0; for example 90000 is
        // clamped to 60000.
        var ms = scan.TryGetProperty("ms", out var msElement)
            && msElement.ValueKind == JsonValueKind.Number
            && msElement.TryGetInt32(out var millis) ? Math.Clamp(millis, 0, 60000) : 0;
        DiagLog.Event("SHELF.PACKSCAN", new DiagFields()
            .Add("kind", kind)
            .Add("size", DiagToken(GetString(scan, "size", 4), 4))
            .Add("res", DiagToken(GetString(scan, "res", 20), 20))
            .Add("via", DiagToken(GetString(scan, "via", 24), 24))
            .Add("how", DiagToken(GetString(scan, "how", 16), 16))
            .Add("ms", ms));
    }

    private const int StructLinesMax = 40;
    private const int StructLineMax = 200;

    // Состав пачки в диагностику. Цифровая серия из пяти и более цифр внутри
    // строки сворачивается в '#', чтобы по ней нельзя было опознать заказ.
    private static void LogStructure(JsonElement root, string kind)
    {
        if (!DiagLog.Enabled || !root.TryGetProperty("struct", out var lines)
            || lines.ValueKind != JsonValueKind.Array) return;
        var what = DiagToken(GetString(root, "what", 16), 16);
        var route = DiagToken(GetString(root, "route", 64), 64);
        var stats = new List<string>();
        // At most 16 integer entries are kept, with negatives raised to 0, for example {"rows":-3}
        // gives "rows:0"; entries that are not integers are skipped and do not count toward the
        // cap.
        if (root.TryGetProperty("stats", out var stats1) && stats1.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in stats1.EnumerateObject())
            {
                if (stats.Count >= 16) break;
                if (property.Value.ValueKind == JsonValueKind.Number
                    && property.Value.TryGetInt32(out var number))
                {
                    stats.Add(DiagToken(property.Name, 24) + ":"
                        + Math.Max(0, number).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        // Only the first 40 string items are kept; non-string items are skipped without taking a
        // slot.
        var normalized = new List<string>(StructLinesMax);
        foreach (var item in lines.EnumerateArray())
        {
            if (normalized.Count >= StructLinesMax) break;
            if (item.ValueKind != JsonValueKind.String) continue;
            normalized.Add(StructLine(item.GetString()));
        }

        // One summary event gives the line count and stats, then one event per line numbered from
        // 1, all tagged with the same "what" so they can be grouped.
        DiagLog.Event("SHELF.PACKDIAG", new DiagFields()
            .Add("kind", kind.Length > 0 ? kind : "-")
            .Add("what", what)
            .Add("route", route)
            .Add("lines", normalized.Count)
            .Add("stats", string.Join(',', stats)));
        for (int index = 0; index < normalized.Count; index++)
            DiagLog.Event("SHELF.PACKDIAG", new DiagFields()
                .Add("what", what).Add("n", index + 1).Add("s", normalized[index]));
    }

    /// <summary>
    /// Copies at most 200 characters, turns control characters and '@' into spaces, and collapses
    /// every run of five or more digits into a single '#'.
    /// </summary>
    private static string StructLine(string? raw)
    {
        var value = raw ?? string.Empty;
        var builder = new StringBuilder(Math.Min(value.Length, StructLineMax));
        int run = 0;
        foreach (var ch in value)
        {
            if (builder.Length >= StructLineMax) break;
            if (char.IsDigit(ch))
            {
                run++;
                // On the fifth digit the four digits already copied are removed and replaced by
                // '#', and later digits of the run are dropped: "ab1234567c" becomes "ab#c".
                if (run == 5)
                {
                    builder.Length -= 4;
                    builder.Append('#');
                }
                else if (run < 5) builder.Append(ch);
            }
            else
            {
                run = 0;
                builder.Append(char.IsControl(ch) || ch == '@' ? ' ' : ch);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and the characters # - . / : _ up to max; an input left
    /// empty becomes "-", so a log field is never blank.
    /// </summary>
    private static string DiagToken(string value, int max)
    {
        var builder = new StringBuilder(Math.Min(value.Length, max));
        foreach (var ch in value)
        {
            if (builder.Length >= max) break;
            if (char.IsAsciiLetterOrDigit(ch) || ch is '#' or '-' or '.' or '/' or ':' or '_')
                builder.Append(ch);
        }
        return builder.Length == 0 ? "-" : builder.ToString();
    }

    /// <summary>
    /// Returns true when the described content changed; it updates state, picks the shown panel and
    /// logs under _lock, then writes the logs after releasing it.
    /// </summary>
    private bool Apply(JsonElement root, string kind, bool on)
    {
        var now = Environment.TickCount64;
        var open = GetBool(root, "open");
        // Read before taking the lock so the settings delegates never run while _lock is held; the
        // current kind's value is overwritten with the one HandleRequest already worked out.
        var parts = PartsOn();
        parts[kind] = on;
        string signature;
        bool changed;
        List<string> dropped;
        lock (_lock)
        {
            if (on && open)
            {
                var sizes = ParseSizes(root, kind);
                var selected = NormalizeSize(GetString(root, "selected", 8));
                // A kind that is already open keeps its open order, so repeated reports from one
                // panel do not push it ahead of a panel opened later.
                var opened = _states.TryGetValue(kind, out var old) ? old.Opened : ++_opened;
                _states[kind] = new PackState(
                    kind,
                    sizes,
                    sizes.Contains(selected, StringComparer.Ordinal) ? selected : null,
                    ParseRect(root, "rect"),
                    ParseBrowser(root, "screen"),
                    now,
                    opened);
            }
            else
            {
                _states.Remove(kind);
            }

            // Runs on every report, so other kinds that have gone stale or been disabled are
            // dropped here as well.
            dropped = ChooseShownLocked(now, parts);

            var content = DescribeLocked();
            // Only the presence of rect and geometry goes into the description, so a report that
            // changes only coordinates returns false.
            changed = !string.Equals(content, _contentSignature, StringComparison.Ordinal);
            _contentSignature = content;
            signature = $"kind={kind} open={(open ? "1" : "0")} on={(on ? "1" : "0")} " +
                        $"{content} windows={string.Join(',', s_kinds.Where(_states.ContainsKey))}";
            // With diagnostics off the per-kind cache is not updated and the signature is cleared,
            // so nothing is logged.
            if (DiagLog.Enabled
                && (!_logSignatures.TryGetValue(kind, out var previous)
                    || !string.Equals(previous, signature, StringComparison.Ordinal)))
                _logSignatures[kind] = signature;
            else
                signature = string.Empty;
        }

        LogDropped(dropped);
        if (signature.Length > 0) DiagLog.Event("SHELF.PACK", signature);
        return changed;
    }

    /// <summary>
    /// Calls IsPartOn once for each kind, giving ChooseShownLocked a snapshot of the settings.
    /// </summary>
    private Dictionary<string, bool> PartsOn()
    {
        var parts = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var key in s_kinds) parts[key] = IsPartOn(key);
        return parts;
    }

    // Выбирает показанное окно под _lock и возвращает одну строку на каждое
    // снятое окно.
    private List<string> ChooseShownLocked(long now, IReadOnlyDictionary<string, bool> parts)
    {
        var dropped = new List<string>();
        // Copied to a list because entries are removed while iterating; a state is dropped after
        // more than 10000 ms without a report or when its kind is off.
        foreach (var state in _states.Values.ToList())
        {
            var expired = now - state.Tick > 10000;
            var turnedOff = !parts.TryGetValue(state.Kind, out var on) || !on;
            if (expired || turnedOff)
            {
                _states.Remove(state.Kind);
                dropped.Add($"kind={state.Kind} hide=" + (expired ? "silence" : "off"));
            }
        }

        var old = _shownKind != null && _states.TryGetValue(_shownKind, out var existing)
            ? existing
            : null;
        // Starts from the shown state so a tie keeps it; a state with a higher open order replaces
        // it, for example a bag panel opened after a safe panel takes over the overlay.
        PackState? latest = old;
        foreach (var state in _states.Values)
            if (latest == null || state.Opened > latest.Opened) latest = state;

        if (latest == null)
        {
            _shownKind = null;
        }
        else if (!ReferenceEquals(latest, old))
        {
            _shownKind = latest.Kind;
            _shownSerial = ++_serial;
        }

        return dropped;
    }

    private static void LogDropped(List<string> dropped)
    {
        foreach (var line in dropped) DiagLog.Event("SHELF.PACK", line);
    }

    // Состояние этого рендерера: какое окно показано и с какими кодами.
    private string DescribeLocked()
    {
        // "shown=0" is also the text stored by Clear.
        if (_shownKind == null || !_states.TryGetValue(_shownKind, out var state))
            return "shown=0";
        return $"shown={state.Kind} sizes={string.Join(',', state.Sizes)} " +
               $"selected={state.Selected ?? "-"} rect={(state.Buttons != null ? 1 : 0)} " +
               $"geo={(state.Browser != null ? 1 : 0)} serial={_shownSerial}";
    }

    /// <summary>
    /// Returns Hidden when no panel is shown or none of its sizes has a code; otherwise it returns
    /// codes in catalog order with the panel's position and serial.
    /// </summary>
    public PackPanelView GetView()
    {
        var parts = PartsOn();
        PackState? state = null;
        long serial;
        List<string> dropped;
        lock (_lock)
        {
            // Reapplies expiry and settings at read time, so a panel that stopped reporting is
            // hidden after 10 s even without another request.
            dropped = ChooseShownLocked(Environment.TickCount64, parts);
            if (_shownKind != null) _states.TryGetValue(_shownKind, out state);
            serial = _shownSerial;
            // Keeps the stored description in line with the drops, so the next Apply compares
            // against the state after those drops.
            if (dropped.Count > 0) _contentSignature = DescribeLocked();
        }

        LogDropped(dropped);
        if (state == null) return PackPanelView.Hidden;
        var codes = new List<PackPanelCode>(state.Sizes.Count);
        foreach (var size in state.Sizes)
        {
            var code = CodeFor(state.Kind, size);
            if (code != null) codes.Add(new PackPanelCode(size, code));
        }

        return codes.Count == 0
            ? PackPanelView.Hidden
            : new PackPanelView(
                true,
                state.Kind,
                codes,
                state.Selected,
                state.Buttons,
                state.Browser,
                serial);
    }

    /// <summary>
    /// Raises Changed only when at least one panel state existed.
    /// </summary>
    public void Clear()
    {
        bool old;
        lock (_lock)
        {
            old = _states.Count > 0;
            _states.Clear();
            _shownKind = null;
            _contentSignature = DescribeLocked();
        }

        if (old) RaiseChanged();
    }

    /// <summary>
    /// Handler exceptions are swallowed so that they cannot break request handling or Clear.
    /// </summary>
    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches case-insensitively after trimming, so " SAFE " becomes "safe".
    /// </summary>
    private static string NormalizeKind(string kind)
        => kind.Trim().ToLowerInvariant() switch
        {
            "safe" => "safe",
            "bag" => "bag",
            _ => string.Empty
        };

    private static string NormalizeSize(string size) => size.Trim().ToUpperInvariant();

    /// <summary>
    /// For safe, ["xl","s","L"] gives ["S","XL"] because L is only a bag size; if no size matches,
    /// the default list for the kind is used.
    /// </summary>
    private static IReadOnlyList<string> ParseSizes(JsonElement root, string kind)
    {
        var catalog = kind == "bag" ? s_bagOrder : s_safeOrder;
        var incoming = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty("sizes", out var sizes) && sizes.ValueKind == JsonValueKind.Array)
        {
            var count = 0;
            foreach (var item in sizes.EnumerateArray())
            {
                if (++count > MaxSizes) break;
                if (item.ValueKind == JsonValueKind.String)
                    incoming.Add(NormalizeSize(item.GetString() ?? string.Empty));
            }
        }

        var result = catalog.Where(incoming.Contains).ToArray();
        return result.Length == 0 ? (kind == "bag" ? s_bagOrder : s_safeDefault) : result;
    }

    /// <summary>
    /// Requires numeric x and y and a positive width and height, otherwise it returns null; x and y
    /// may be negative.
    /// </summary>
    private static PageRect? ParseRect(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
            return null;
        var x = GetDouble(element, "x");
        var y = GetDouble(element, "y");
        var width = GetDouble(element, "w");
        var height = GetDouble(element, "h");
        return x == null || y == null || width is not > 0 || height is not > 0
            ? null
            : new PageRect(x.Value, y.Value, width.Value, height.Value);
    }

    /// <summary>
    /// Every field must be present and numeric within the coordinate limit, the four sizes must be
    /// positive, and dpr must be above 0.25 and at most 8, otherwise it returns null.
    /// </summary>
    private static BrowserGeometry? ParseBrowser(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
            return null;
        var x = GetDouble(element, "x");
        var y = GetDouble(element, "y");
        var outerWidth = GetDouble(element, "ow");
        var outerHeight = GetDouble(element, "oh");
        var innerWidth = GetDouble(element, "iw");
        var innerHeight = GetDouble(element, "ih");
        var dpr = GetDouble(element, "dpr");
        return x == null || y == null || outerWidth is not > 0
                || outerHeight is not > 0 || innerWidth is not > 0
                || innerHeight is not > 0 || dpr is not > 0.25 or > 8
            ? null
            : new BrowserGeometry(
                x.Value,
                y.Value,
                outerWidth.Value,
                outerHeight.Value,
                innerWidth.Value,
                innerHeight.Value,
                dpr.Value);
    }

    /// <summary>
    /// Returns null for a missing, non-numeric, non-finite or out-of-range value, so callers treat
    /// all of these as absent.
    /// </summary>
    private static double? GetDouble(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            return null;
        return value.TryGetDouble(out var number) && double.IsFinite(number)
               && Math.Abs(number) <= MaxCoordinate
            ? number
            : null;
    }

    /// <summary>
    /// Only the JSON literal true counts; "true" as a string or 1 gives false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Drops control characters and stops at max characters; a missing or non-string value gives an
    /// empty string.
    /// </summary>
    private static string GetString(JsonElement element, string name, int max)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return string.Empty;
        var text = value.GetString() ?? string.Empty;
        var builder = new StringBuilder(Math.Min(text.Length, max));
        foreach (var ch in text)
        {
            if (builder.Length >= max) break;
            if (!char.IsControl(ch)) builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Tick is the TickCount64 of the last report, used for the 10 s expiry; Opened is the open
    /// order from _opened.
    /// </summary>
    private sealed record PackState(
        string Kind,
        IReadOnlyList<string> Sizes,
        string? Selected,
        PageRect? Buttons,
        BrowserGeometry? Browser,
        long Tick,
        long Opened);
}
