/*
 * Builds the schema 2 usage block from a UsageSource by walking UsageRegistry.All: the four old
 * top-level keys, then the settings, printer, print, env and paths sections, the hidden names that
 * differ from their default and the touched keys. Every value is typed by its registry entry and
 * free strings go through UsageSanitizer. A block over the byte limit loses its open fields in
 * SizeDropOrder, then all other free strings; if it still does not fit, no block is sent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using pridevio.Models;

namespace pridevio.Services.Usage;

/// <summary>
/// Сборка блока usage для проверки лицензии (схема 2) с пределом размера.
/// </summary>
public static class UsageSnapshotBuilder
{
    /// <summary>Предел блока в байтах UTF-8.</summary>
    public const int MaxBytes = 4096;

    /// <summary>
    /// Как блок уходит в запросе: без отступов, всё вне ASCII — escape-последовательностями
    /// (кириллическая буква — 6 байт), по ним считается предел.
    /// </summary>
    public static JsonSerializerOptions RequestJsonOptions { get; } = new()
    {
        WriteIndented = false,
    };

    public static UsageSnapshot Build(UsageSource src, int maxBytes = MaxBytes)
    {
        var errors = new List<string>();
        var usage = new JsonObject();
        var sections = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var hashParts = new StringBuilder();
        var printerSelected = !string.IsNullOrWhiteSpace(src.Printer.PrinterName);
        var hidden = new JsonArray();

        foreach (var entry in UsageRegistry.All)
        {
            if (entry.Kind == UsageKind.Excluded || entry.Type == UsageValueType.None) continue;
            // Настройка профиля уходит значением для каждого профиля: {"manual": …, "wb": …}.
            if (entry.Kind == UsageKind.PerProfile)
            {
                var byProfile = new JsonObject();
                foreach (var (code, profile) in UsageRegistry.ProfileOrder)
                {
                    object? value;
                    try { value = entry.GetForProfile?.Invoke(src.Settings, profile); }
                    catch (Exception) { value = null; AddError(errors, "invalid"); }
                    byProfile[code] = ToNode(entry, value, src, errors);
                }
                if (entry.InHash)
                    hashParts.Append(entry.Id).Append('=').Append(byProfile.ToJsonString(RequestJsonOptions)).Append('\n');
                if (!sections.TryGetValue(entry.Section, out var profileSection))
                {
                    profileSection = new JsonObject();
                    sections[entry.Section] = profileSection;
                }
                profileSection[entry.Name] = byProfile;
                continue;
            }

            object? raw;
            try
            {
                raw = entry.Get?.Invoke(src);
            }
            catch (Exception)
            {
                raw = null;
                AddError(errors, "invalid");
            }

            if (entry.Kind == UsageKind.Hidden)
            {
                if (!Equals(raw, entry.Default)) hidden.Add(entry.Name);
                continue;
            }

            // Принтер не выбран: кроме самого признака, поля принтера — null.
            if (entry.Kind == UsageKind.Printer && !printerSelected && entry != UsageRegistry.PrinterSelected)
                raw = null;

            var node = ToNode(entry, raw, src, errors);
            if (entry.InHash)
                hashParts.Append(entry.Id).Append('=').Append(node?.ToJsonString(RequestJsonOptions) ?? "null").Append('\n');

            if (entry.Kind == UsageKind.Top)
            {
                usage[entry.Name] = node;
                continue;
            }
            if (!sections.TryGetValue(entry.Section, out var section))
            {
                section = new JsonObject();
                sections[entry.Section] = section;
            }
            section[entry.Name] = node;
        }

        usage["schema"] = UsageRegistry.Schema;
        foreach (var name in new[] { "settings", "printer", "print", "env", "paths" })
            usage[name] = sections.TryGetValue(name, out var section) ? section : new JsonObject();
        usage["hidden"] = hidden;
        var touched = new JsonArray();
        foreach (var key in src.Settings.UsageTouched ?? [])
        {
            if (UsageRegistry.FindTouchable(key) != null && !touched.Any(t => (string?)t == key))
                touched.Add(key);
        }
        usage["touched"] = touched;

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashParts.ToString())))[..16].ToLowerInvariant();
        usage["hash"] = hash;
        var bytes = Size(usage, errors);
        if (bytes <= maxBytes) return new UsageSnapshot(usage, hash, bytes, errors);

        // Не влезает: открытые поля снимаются по одному в порядке SizeDropOrder.
        AddError(errors, "size");
        foreach (var entry in UsageRegistry.SizeDropOrder)
        {
            if (usage[entry.Section] is JsonObject section && section[entry.Name] is not null)
            {
                section[entry.Name] = null;
                bytes = Size(usage, errors);
                if (bytes <= maxBytes) return new UsageSnapshot(usage, hash, bytes, errors);
            }
        }

        // Затем все прочие свободные строки разом.
        foreach (var entry in UsageRegistry.All.Where(e => e.Type == UsageValueType.Text))
        {
            if (entry.Kind == UsageKind.Top) usage[entry.Name] = null;
            else if (usage[entry.Section] is JsonObject section) section[entry.Name] = null;
        }
        bytes = Size(usage, errors);
        return bytes <= maxBytes
            ? new UsageSnapshot(usage, hash, bytes, errors)
            : new UsageSnapshot(null, hash, bytes, errors);
    }

    /// <summary>Копия блока без открытых полей (для поиска утечек вне них).</summary>
    public static JsonNode WithoutOpenFields(JsonObject usage)
    {
        var copy = (JsonObject)usage.DeepClone();
        foreach (var entry in UsageRegistry.All.Where(e => e.Type == UsageValueType.Open))
        {
            if (entry.Kind == UsageKind.Top) copy.Remove(entry.Name);
            else if (copy[entry.Section] is JsonObject section) section.Remove(entry.Name);
        }
        return copy;
    }

    /// <summary>Записывает в блок ошибки сборки и возвращает его размер в байтах UTF-8.</summary>
    private static int Size(JsonObject usage, List<string> errors)
    {
        usage["errors"] = new JsonArray(errors.Select(e => (JsonNode?)JsonValue.Create(e)).ToArray());
        return Encoding.UTF8.GetByteCount(usage.ToJsonString(RequestJsonOptions));
    }

    private static void AddError(List<string> errors, string error)
    {
        if (!errors.Contains(error)) errors.Add(error);
    }

    private static JsonNode? ToNode(UsageSetting entry, object? raw, UsageSource src, List<string> errors)
    {
        if (raw is null) return null;
        switch (entry.Type)
        {
            case UsageValueType.Bool:
                return raw is bool b ? JsonValue.Create(b) : Invalid(errors);
            case UsageValueType.Int:
                return raw switch
                {
                    int i => JsonValue.Create(i),
                    long l => JsonValue.Create(l),
                    double d when !double.IsNaN(d) => JsonValue.Create((long)Math.Round(d)),
                    _ => Invalid(errors)
                };
            case UsageValueType.Enum:
            {
                var text = raw as string ?? raw.ToString();
                if (text == null || (entry.Values != null && !entry.Values.Contains(text, StringComparer.Ordinal)))
                    return Invalid(errors);
                return JsonValue.Create(text);
            }
            case UsageValueType.HotKey:
            {
                var text = raw as string ?? raw.ToString() ?? string.Empty;
                return UsageSanitizer.IsHotKeyText(text) ? JsonValue.Create(text) : Invalid(errors);
            }
            case UsageValueType.Time:
            {
                var text = raw as string ?? raw.ToString();
                return UsageSanitizer.IsUtcTime(text) ? JsonValue.Create(text) : Invalid(errors);
            }
            case UsageValueType.Text:
            {
                var text = raw as string ?? raw.ToString();
                var clean = entry.IsVersion ? UsageSanitizer.CleanVersion(text) : UsageSanitizer.CleanText(text);
                if (clean == null || clean == "?") return JsonValue.Create(clean);
                if (!UsageSanitizer.IsSafeText(clean, src.Printer.PrinterName, src.Env.PrinterDriver, src.Env))
                {
                    AddError(errors, "redacted");
                    return JsonValue.Create("?");
                }
                return JsonValue.Create(clean);
            }
            case UsageValueType.Open:
            {
                var text = raw as string ?? raw.ToString();
                // Секрет ищется в полном (и сыром) тексте до обрезки: кусок ключа у границы
                // не уходит.
                var rawText = entry.GetRaw?.Invoke(src);
                if ((text != null && UsageSanitizer.ContainsSecretLoose(text, src.Env))
                    || (rawText != null && UsageSanitizer.ContainsSecretLoose(rawText, src.Env)))
                {
                    AddError(errors, "redacted");
                    return JsonValue.Create("?");
                }
                var clean = UsageSanitizer.CleanOpen(text, entry.MaxLength, entry.Collapse, entry.KeepTail);
                return clean == null ? null : JsonValue.Create(clean);
            }
            case UsageValueType.Raw:
                return raw switch
                {
                    bool flag => JsonValue.Create(flag),
                    int number => JsonValue.Create(number),
                    long wide => JsonValue.Create(wide),
                    double real => JsonValue.Create(real),
                    string text => JsonValue.Create(text),
                    _ => JsonValue.Create(raw.ToString())
                };
            default:
                return null;
        }
    }

    private static JsonNode? Invalid(List<string> errors)
    {
        AddError(errors, "invalid");
        return null;
    }
}
