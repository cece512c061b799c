/*
 * Keeps a small JSON status file with an eligibility flag and two event records, one for first
 * launch and one for first print, each in the pending, sent or dropped state. AppEventsStore.Load
 * reads and checks the whole file and returns a status instead of throwing. TrySave writes the
 * file through a temporary file that then replaces the target. AppEventsFile.Get and Set pick a
 * record by its JSON key, and the Clone methods give deep copies, so a caller can change a copy
 * and save it without touching what it loaded. Times are kept as UTC text through FormatTime and
 * TryParseTime.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pridevio.Services.AppEvents;

/// <summary>
/// Одно событие (первый запуск / первая печать). Время на диске — UTC ISO-8601, без смещений
/// и дробных секунд, «…Z».
/// </summary>
[SuppressMessage("Performance", "CA1812", Justification = "Materialized by JsonSerializer.Deserialize<AppEventRecord>.")]
internal sealed class AppEventRecord
{
    /// <summary>
    /// These are the only three values S may hold; any other value makes Load report the whole file
    /// as Corrupt.
    /// </summary>
    public const string Pending = "pending";
    public const string Sent = "sent";
    public const string Dropped = "dropped";

    /// <summary>UTC, формат AppEventsStore.TimeFormat.</summary>
    [JsonPropertyName("at")]
    public string? At { get; set; }

    [JsonPropertyName("ver")]
    public string? Ver { get; set; }

    [JsonPropertyName("k")]
    public string? K { get; set; }

    /// <summary>Номер попытки (0 — первая).</summary>
    [JsonPropertyName("n")]
    public int? N { get; set; }

    /// <summary>pending / sent / dropped.</summary>
    [JsonPropertyName("s")]
    public string S { get; set; } = Pending;

    [JsonIgnore]
    public bool IsPending => S == Pending;

    /// <summary>
    /// Builds a record with only S set. Nulls are skipped when writing, so it saves as just the
    /// status, and on reload only sent or dropped pass validation with the other fields empty.
    /// </summary>
    public static AppEventRecord Done(string status) => new() { S = status };

    public AppEventRecord Clone() => new()
    {
        S = S,
        At = At,
        Ver = Ver,
        K = K,
        N = N,
    };
}

/// <summary>Содержимое app_events.json.</summary>
[SuppressMessage("Performance", "CA1812", Justification = "Materialized by JsonSerializer.Deserialize<AppEventsFile>.")]
internal sealed class AppEventsFile
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// When the key is absent, the initializer leaves V at CurrentVersion, so a file without "v"
    /// loads as version 1.
    /// </summary>
    [JsonPropertyName("v")]
    public int V { get; set; } = CurrentVersion;

    [JsonPropertyName("eligible")]
    public bool Eligible { get; set; }

    [JsonPropertyName("activated")]
    public AppEventRecord? Activated { get; set; }

    [JsonPropertyName("first_print")]
    public AppEventRecord? FirstPrint { get; set; }

    /// <summary>Событие по имени («activated» / «first_print»).</summary>
    public AppEventRecord? Get(string name) =>
        name == "activated" ? Activated : FirstPrint;

    /// <summary>
    /// Like Get, every name except "activated" reads or writes FirstPrint.
    /// </summary>
    public void Set(string name, AppEventRecord? record)
    {
        if (name == "activated")
            Activated = record;
        else
            FirstPrint = record;
    }

    /// <summary>
    /// Nested records are cloned too, and a null record stays null.
    /// </summary>
    public AppEventsFile Clone() => new()
    {
        V = V,
        Eligible = Eligible,
        Activated = Activated?.Clone(),
        FirstPrint = FirstPrint?.Clone(),
    };
}

/// <summary>Итог чтения app_events.json.</summary>
internal enum AppEventsLoadStatus
{
    /// <summary>Прочитано.</summary>
    Ok,
    /// <summary>Файла нет (первый запуск).</summary>
    Missing,
    /// <summary>Файл есть, но нечитаем / не тот формат.</summary>
    Corrupt,
    /// <summary>Файл написан более новой версией.</summary>
    Newer,
}

/// <summary>Чтение/запись app_events.json атомарно: tmp + замена.</summary>
[SuppressMessage("Performance", "CA1812", Justification = "Constructed in AppCompositionRoot.")]
internal sealed class AppEventsStore
{
    /// <summary>UTC, без смещений и дробных секунд: "yyyy-MM-dd'T'HH:mm:ss'Z'".</summary>
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Compact output with null properties left out, so the unset fields of a record don't appear
    /// in the file. The same options are used for reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _folder;

    public AppEventsStore(string folder)
    {
        _folder = folder;
        FilePath = Path.Combine(folder, "app_events.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// Never throws. A missing file gives Missing and a higher version gives Newer. Any read or
    /// parse failure, null document, lower version or invalid record gives Corrupt. The out value
    /// is set only on Ok.
    /// </summary>
    public AppEventsLoadStatus Load(out AppEventsFile? file)
    {
        file = null;
        try
        {
            if (!File.Exists(FilePath))
                return AppEventsLoadStatus.Missing;
            var text = File.ReadAllText(FilePath, Encoding.UTF8);
            var parsed = JsonSerializer.Deserialize<AppEventsFile>(text, s_json);
            if (parsed == null)
                return AppEventsLoadStatus.Corrupt;
            // This check runs before record validation, so "v":2 reports Newer even if its records
            // would fail this version's rules, while "v":0 reports Corrupt.
            if (parsed.V > AppEventsFile.CurrentVersion)
                return AppEventsLoadStatus.Newer;
            // A record passes if it is null, or sent or dropped whatever its other fields hold. A
            // pending record passes only with a parseable At, a non-blank Ver, a K of exactly 16
            // hex digits and an N of 0 or more, so a pending record without N fails.
            if (parsed.V != AppEventsFile.CurrentVersion
                || !IsValid(parsed.Activated)
                || !IsValid(parsed.FirstPrint))
                return AppEventsLoadStatus.Corrupt;
            file = parsed;
            return AppEventsLoadStatus.Ok;
        }
#pragma warning disable CA1031 // Любая причина = corrupt.
        catch
#pragma warning restore CA1031
        {
            return AppEventsLoadStatus.Corrupt;
        }
    }

    /// <summary>
    /// Returns false instead of throwing on any failure. The JSON is written in full to a ".tmp"
    /// sibling first and only then moved over the target, so a failed write leaves the previous
    /// file as it was.
    /// </summary>
    public bool TrySave(AppEventsFile file)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            var tmp = FilePath + ".tmp";
            var json = JsonSerializer.Serialize(file, s_json);
            File.WriteAllText(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        }
#pragma warning disable CA1031
        catch
#pragma warning restore CA1031
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a literal Z without converting the value, so the argument must already be UTC; a
    /// local time would be saved as if it were UTC.
    /// </summary>
    public static string FormatTime(DateTime utc) => utc.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact pattern, so fractional seconds or an offset fail. The styles read the
    /// text as UTC and return a UTC value.
    /// </summary>
    public static bool TryParseTime(string? text, out DateTime utc) => DateTime.TryParseExact(
        text, TimeFormat, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);

    /// <summary>Отсутствующее событие допустимо; ожидающее требует полных полей.</summary>
    private static bool IsValid(AppEventRecord? record) => record == null
        || record.S is AppEventRecord.Sent or AppEventRecord.Dropped
        || (record.S == AppEventRecord.Pending
            && TryParseTime(record.At, out _)
            && !string.IsNullOrWhiteSpace(record.Ver)
            && IsTag(record.K)
            && record.N is >= 0);

    private static bool IsTag(string? tag) =>
        tag is { Length: 16 } && System.Linq.Enumerable.All(tag, Uri.IsHexDigit);
}
