/*
 * Holds per-label-size layout profiles as an immutable ordinal map from canonical size keys such
 * as "58x40L" to LabelSet values, and reads and writes them as JSON. KeyFor builds every key, and
 * IsSetKey accepts a key only when it is already in that canonical form, so lookups, updates and
 * parsed data all use one spelling. With copies the map instead of changing it. Both With and
 * Parse drop empty sets and pass the result to LabelSet.TrimOldest with the limit 24.
 * LabelLayoutSettingsConverter sends every read through Parse, which skips malformed entries
 * rather than failing, and writes the same shape back with a version number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pridevio.Models;

/// <summary>Контейнер версии 1.</summary>
[JsonConverter(typeof(LabelLayoutSettingsConverter))]
public sealed class LabelLayoutSettings
{
    /// <summary>
    /// Shared instance returned by With and Parse whenever no sets remain, and by the converter
    /// when parsing fails.
    /// </summary>
    public static LabelLayoutSettings Empty { get; } = new LabelLayoutSettings(
        new OrderedDictionary<string, LabelSet>(StringComparer.Ordinal));

    /// <summary>
    /// Ordinal-keyed map kept in insertion order; it is never changed after construction, because
    /// With and Parse each build a fresh dictionary.
    /// </summary>
    private readonly OrderedDictionary<string, LabelSet> _sets;

    private LabelLayoutSettings(OrderedDictionary<string, LabelSet> sets)
    {
        _sets = sets;

        // Sets wraps this same dictionary as read-only, so it stays in step with _sets without a
        // copy.
        Sets = new ReadOnlyDictionary<string, LabelSet>(sets);
    }

    /// <summary>Only validated, non-empty sets are exposed. Use With to update the immutable profile.</summary>
    public IReadOnlyDictionary<string, LabelSet> Sets { get; }

    [JsonIgnore]
    public bool IsEmpty => _sets.Count == 0;

    /// <summary>
    /// Returns null when the key is absent; the key is matched ordinally and not normalized, so
    /// "058x40" never finds "58x40".
    /// </summary>
    public LabelSet Find(string key)
    {
        return _sets.TryGetValue(key, out var set) ? set : null;
    }

    /// <summary>
    /// Normalizes the size through KeyFor first, so a zero width looks up the key with the 40 mm
    /// default.
    /// </summary>
    public LabelSet Find(int widthMm, int heightMm, bool landscape)
    {
        return Find(KeyFor(widthMm, heightMm, landscape));
    }

    /// <summary>Returns an updated immutable container without mutating the current one.</summary>
    public LabelLayoutSettings With(string key, LabelSet set)
    {
        // An invalid key returns the same instance, so a bad size string never raises an exception
        // here.
        if (!IsSetKey(key)) return this;

        // A null or empty set means removal; only non-empty sets are stored.
        var normalized = set is { IsEmpty: false } ? set : null;
        // Skips the copy when nothing would change: the same set object is already stored, or the
        // key is absent and a removal was asked for.
        if (ReferenceEquals(Find(key), normalized)) return this;

        var updated = new OrderedDictionary<string, LabelSet>(_sets, StringComparer.Ordinal);
        // Removing before adding moves an updated key to the end of the insertion order instead of
        // keeping its old slot.
        updated.Remove(key);

        if (normalized != null) updated.Add(key, normalized);
        // Bounds the map through LabelSet.TrimOldest with the limit 24 after the change.
        LabelSet.TrimOldest(updated, 24);

        return updated.Count == 0 ? Empty : new LabelLayoutSettings(updated);
    }

    /// <summary>
    /// A non-positive value takes the fallback, then the result is clamped to 10..500; for example
    /// (0, 40) gives 40, (700, 40) gives 500 and (3, 40) gives 10.
    /// </summary>
    public static int NormalizeDimensionMm(int value, int fallback)
    {
        return Math.Clamp(value > 0 ? value : fallback, 10, 500);
    }

    /// <summary>
    /// Builds the canonical key from width, 'x' and height in invariant digits, plus "L" for
    /// landscape; KeyFor(0, 600, true) yields "40x500L".
    /// </summary>
    public static string KeyFor(int widthMm, int heightMm, bool landscape)
    {
        var width = NormalizeDimensionMm(widthMm, 40);
        var height = NormalizeDimensionMm(heightMm, 30);

        return string.Create(CultureInfo.InvariantCulture, $"{width}x{height}") + (landscape ? "L" : string.Empty);
    }

    public static string KeyFor(PrinterSettings printer)
    {
        return KeyFor(printer.LabelWidthMm, printer.LabelHeightMm, printer.IsLandscape);
    }

    /// <summary>
    /// Any set other than activeKey only raises OtherSets. The active set adds its frame-printer
    /// flag and then flags for each edit that names a known element under a known variant allowing
    /// it.
    /// </summary>
    public LabelEditMarks EditMarks(string activeKey, string currentPrinter)
    {
        var marks = LabelEditMarks.None;
        foreach (var (key, set) in _sets)
        {
            if (!string.Equals(key, activeKey, StringComparison.Ordinal))
            {
                marks |= LabelEditMarks.OtherSets;
                continue;
            }

            if (set.IsFrameForOtherPrinter(currentPrinter)) marks |= LabelEditMarks.FrameOtherPrinter;

            foreach (var editKey in set.Edits.Keys)
            {
                // Skips edit keys that don't split into a variant and an element id, and those
                // naming an unknown element or a variant that is unparsable, unknown or doesn't
                // allow that element.
                if (!LabelEditKey.TrySplit(editKey, out var variant, out var id)) continue;

                var element = LabelElement.Find(id);
                if (element == null
                    || !LabelVariantKey.TryParse(variant, out var parsed)
                    || !parsed.IsKnown
                    || !parsed.Allows(element))
                {
                    continue;
                }

                marks |= LabelEditMarksOf(element);

                // Each valid edit marks whether its variant has a QR code.
                marks |= parsed.HasQr ? LabelEditMarks.VariantsWithQr : LabelEditMarks.VariantsWithoutQr;

                if (ReferenceEquals(element, LabelElement.Date))
                {
                    marks |= string.Equals(parsed.Date, "side", StringComparison.Ordinal)
                        ? LabelEditMarks.DateSide
                        : LabelEditMarks.DateBottom;
                }

                // The number placement flag is raised only for QR variants; plain variants leave
                // both number placement marks clear.
                if (ReferenceEquals(element, LabelElement.Number) && parsed.HasQr)
                {
                    marks |= string.Equals(parsed.Number, "beside", StringComparison.Ordinal)
                        ? LabelEditMarks.NumberBesideQr
                        : LabelEditMarks.NumberAboveQr;
                }
            }
        }

        return marks;
    }

    private static LabelEditMarks LabelEditMarksOf(LabelElement element)
    {
        if (ReferenceEquals(element, LabelElement.Number)) return LabelEditMarks.Number;
        if (ReferenceEquals(element, LabelElement.Qr)) return LabelEditMarks.Qr;
        if (ReferenceEquals(element, LabelElement.Date)) return LabelEditMarks.Date;
        return ReferenceEquals(element, LabelElement.Site) ? LabelEditMarks.Site : LabelEditMarks.None;
    }

    /// <summary>
    /// Accepts only keys KeyFor would produce: at most 8 characters, digits with no sign or spaces,
    /// and an exact round trip. "040x30" fails, and so does "5x30", which KeyFor clamps to "10x30".
    /// </summary>
    public static bool IsSetKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > 8) return false;

        // A trailing 'L' marks landscape and is stripped before the split on 'x'.
        var landscape = key[^1] == 'L';
        var dimensions = landscape ? key[..^1] : key;
        var separator = dimensions.IndexOf('x');
        if (separator <= 0
            || !int.TryParse(dimensions.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(dimensions.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var height)
            || width <= 0 || height <= 0)
        {
            return false;
        }

        return string.Equals(KeyFor(width, height, landscape), key, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns Empty unless the root is an object with an object-valued "sets" member; all other
    /// members, including "v", are ignored.
    /// </summary>
    internal static LabelLayoutSettings Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !TryGetMember(root, "sets", out var setsElement)
            || setsElement.ValueKind != JsonValueKind.Object)
        {
            return Empty;
        }

        var sets = new OrderedDictionary<string, LabelSet>(StringComparer.Ordinal);

        foreach (var property in setsElement.EnumerateObject())
        {
            if (!TryGetName(property, out var key) || !IsSetKey(key)) continue;

            if (property.Value.ValueKind != JsonValueKind.Object) continue;

            var set = ParseSet(property.Value);

            // Remove-then-add makes the last duplicate key in the JSON win and take the later
            // position; an empty later set deletes an earlier one.
            sets.Remove(key);

            if (!set.IsEmpty) sets.Add(key, set);
        }

        LabelSet.TrimOldest(sets, 24);

        return sets.Count == 0 ? Empty : new LabelLayoutSettings(sets);
    }

    /// <summary>
    /// A missing or unparsable "frame" falls back to LabelFrame.Identity, and a missing or
    /// non-string "printer" becomes null.
    /// </summary>
    private static LabelSet ParseSet(JsonElement value)
    {
        var frame = LabelFrame.Identity;

        if (TryGetMember(value, "frame", out var frameElement)
            && TryGetString(frameElement, out var frameText)
            && LabelFrame.TryParse(frameText, out var parsedFrame))
        {
            frame = parsedFrame;
        }

        var printer = TryGetMember(value, "printer", out var printerElement)
            && TryGetString(printerElement, out var printerText)
            ? printerText
            : null;

        var edits = new OrderedDictionary<string, ElementEdit>(StringComparer.Ordinal);

        if (TryGetMember(value, "edits", out var editsElement) && editsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in editsElement.EnumerateObject())
            {
                if (!TryGetName(property, out var editKey)
                    || !TryGetString(property.Value, out var editText)
                    || !TryReadEdit(editKey, editText, out var edit))
                {
                    continue;
                }

                // Same duplicate rule as for sets; an edit that normalized to identity (null)
                // removes an earlier duplicate without adding anything.
                edits.Remove(editKey);
                if (edit != null) edits.Add(editKey, edit);
            }
        }

        return LabelSet.Create(frame, printer, edits);
    }

    /// <summary>
    /// Returns false instead of throwing when reading the name raises InvalidOperationException, so
    /// the caller skips that property.
    /// </summary>
    private static bool TryGetName(JsonProperty property, [NotNullWhen(true)] out string name)
    {
        try
        {
            name = property.Name;
            return true;
        }
        catch (InvalidOperationException)
        {
            name = null;
            return false;
        }
    }

    /// <summary>
    /// Only JSON strings qualify; numbers and all other kinds return false with text null.
    /// </summary>
    private static bool TryGetString(JsonElement value, out string text)
    {
        text = null;
        if (value.ValueKind != JsonValueKind.String) return false;

        try
        {
            text = value.GetString();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// When TryGetProperty throws InvalidOperationException, the object is scanned by hand with
    /// ordinal name matching, and the last matching property is returned.
    /// </summary>
    private static bool TryGetMember(JsonElement obj, string name, out JsonElement value)
    {
        try
        {
            return obj.TryGetProperty(name, out value);
        }
        catch (InvalidOperationException)
        {
            value = default;
            var found = false;

            foreach (var property in obj.EnumerateObject())
            {
                if (TryGetName(property, out var candidate)
                    && string.Equals(candidate, name, StringComparison.Ordinal))
                {
                    value = property.Value;
                    found = true;
                }
            }

            return found;
        }
    }

    /// <summary>
    /// Returns false to drop an entry, or true with an edit that is null when a known element's
    /// values equal its identity.
    /// </summary>
    internal static bool TryReadEdit(string key, string text, out ElementEdit edit)
    {
        edit = null;
        if (!LabelEditKey.TrySplit(key, out var variant, out var id)
            || !LabelLayoutText.TryParseTriple(text, out var dx, out var dy, out var sz))
        {
            return false;
        }

        var element = LabelElement.Find(id);
        // Entries for unknown elements or variants are kept as raw integers, so they survive a
        // read-write round trip, but only when all three values fit in int.
        if (element == null || !LabelVariantKey.TryParse(variant, out var parsed) || !parsed.IsKnown)
        {
            if (dx is < int.MinValue or > int.MaxValue
                || dy is < int.MinValue or > int.MaxValue
                || sz is < int.MinValue or > int.MaxValue)
            {
                return false;
            }

            edit = ElementEdit.Create((int)dx, (int)dy, (int)sz);
            return true;
        }

        // A known variant that doesn't allow this element rejects the entry.
        if (!parsed.Allows(element)) return false;

        // Known entries go through the element's Normalize before the identity check.
        var normalized = element.Normalize(dx, dy, sz);
        edit = element.IsIdentity(normalized) ? null : normalized;
        return true;
    }
}

/// <summary>
/// Reads every value through LabelLayoutSettings.Parse, a JSON null included because HandleNull is
/// true, and writes the versioned shape that Parse reads.
/// </summary>
public sealed class LabelLayoutSettingsConverter : JsonConverter<LabelLayoutSettings>
{
    public override bool HandleNull => true;

    public override LabelLayoutSettings Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value from the reader; a JsonException from malformed JSON
        // is raised here, outside the try, and propagates.
        using var document = JsonDocument.ParseValue(ref reader);

        try
        {
            return LabelLayoutSettings.Parse(document.RootElement);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or FormatException or OverflowException or ArgumentException or KeyNotFoundException)
        {
            // Any of the listed exception types thrown while parsing yields Empty instead of
            // failing deserialization.
            return LabelLayoutSettings.Empty;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        LabelLayoutSettings value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Writes "v": 1, which Parse does not check.
        writer.WriteNumber("v", 1);
        writer.WriteStartObject("sets");

        foreach (var (key, set) in value.Sets)
        {
            writer.WriteStartObject(key);

            // "printer" is written only together with a frame, so a set without a frame saves no
            // printer name.
            if (set.HasFrame)
            {
                writer.WriteString("frame", set.Frame.ToText());
                if (set.PrinterName is { } printerName)
                    writer.WriteString("printer", printerName);
            }

            if (set.HasEdits)
            {
                writer.WriteStartObject("edits");
                foreach (var (editKey, edit) in set.Edits) writer.WriteString(editKey, edit.ToText());
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}

/// <summary>
/// Reads a JSON number only when it fits in Int32; every other token yields null.
/// </summary>
public sealed class LegacyTenthMmConverter : JsonConverter<int?>
{
    public override bool HandleNull => true;

    public override int? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var number)) return number;

        // Skip moves past a whole object or array, so the reader ends on the value's last token as
        // the converter contract requires.
        reader.Skip();
        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        int? value,
        JsonSerializerOptions options)
    {
        // A null is written as a JSON null rather than left out.
        if (value is { } number)
        {
            writer.WriteNumberValue(number);
            return;
        }

        writer.WriteNullValue();
    }
}
