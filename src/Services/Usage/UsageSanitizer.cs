/*
 * Cleans every free string before it goes into the usage block. CleanText is for short values the
 * program reads (driver, browser): it rejects anything that looks like a path, an address, a
 * barcode, a phone, a version or an IP with "?". CleanOpen is for the open fields the user types
 * (printer name, port, paths, print error): it only removes invisible and control characters and
 * cuts to a length. IsSafeText compares a string loosely with the user, machine, profile folder,
 * printer queue and the caller's secrets.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace pridevio.Services.Usage;

/// <summary>
/// Санитайзер строк блока использования: очистка, отказ «?» и сверка с окружением.
/// </summary>
public static class UsageSanitizer
{
    /// <summary>Короткая строка длиннее этого отклоняется целиком (длина до очистки).</summary>
    public const int MaxTextLength = 64;

    private static readonly Regex s_version = new(@"^\d+(\.\d+)*(\+[0-9A-Za-z]+)?$", RegexOptions.CultureInvariant);
    private static readonly Regex s_utcTime = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$", RegexOptions.CultureInvariant);
    private static readonly Regex s_dottedNumbers = new(@"\d+\.\d+\.\d+", RegexOptions.CultureInvariant);
    private static readonly Regex s_longDigits = new(@"\d(?:[ .\-/]?\d){9,}", RegexOptions.CultureInvariant);
    private static readonly Regex s_path = new(
        @"\\|^/|^[A-Za-z]:|file:?/|(^|[\s/])(users|home|documents|appdata|program files)(/|$)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex s_mailOrUrl = new(
        @"@|\((at|dot)\)|\[(at|dot)\]|://|^https?\b|^www\.", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex s_copySuffix = new(@"\s*\((копия|copy)\s*\d+\)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex s_hotKeyPart = new(
        @"^([A-Za-z]+[0-9]{0,2}|[0-9]|Num[0-9*+\-./]|[^\sA-Za-z0-9\p{L}])$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Открытое поле: убирает управляющие, форматные, частного использования и непарные
    /// суррогаты, обрезает края. collapse сводит пробельные серии (и переводы строк) к одному
    /// пробелу. Длиннее maxLength — обрезка хвоста с «…» или, при keepEnds, «…» в середине;
    /// «…» входит в предел, суррогатная пара не рвётся. Пустое — null.
    /// </summary>
    public static string? CleanOpen(string? value, int maxLength, bool collapse = false, bool keepEnds = false)
    {
        if (value is null) return null;
        var sb = new StringBuilder(value.Length);
        var pendingSpace = false;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (char.IsHighSurrogate(ch))
            {
                if (i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    FlushSpace(sb, ref pendingSpace);
                    sb.Append(ch).Append(value[i + 1]);
                    i++;
                }
                continue;
            }
            if (char.IsLowSurrogate(ch)) continue;
            if (collapse && char.IsWhiteSpace(ch))
            {
                pendingSpace = sb.Length > 0;
                continue;
            }
            var category = char.GetUnicodeCategory(ch);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.OtherNotAssigned)
                continue;
            FlushSpace(sb, ref pendingSpace);
            sb.Append(ch);
        }

        var text = sb.ToString().Trim();
        if (text.Length == 0) return null;
        if (maxLength <= 0 || text.Length <= maxLength) return text;
        if (keepEnds && maxLength >= 3)
        {
            var head = (maxLength - 1) / 2;
            var tail = maxLength - 1 - head;
            if (char.IsHighSurrogate(text[head - 1])) head--;
            if (char.IsLowSurrogate(text[text.Length - tail])) tail--;
            return text[..head] + "…" + text[^tail..];
        }
        var cut = maxLength - 1;
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
        return text[..cut] + "…";
    }

    private static void FlushSpace(StringBuilder sb, ref bool pendingSpace)
    {
        if (pendingSpace) sb.Append(' ');
        pendingSpace = false;
    }

    /// <summary>
    /// Короткая строка (драйвер, браузер): полноширинные знаки — в ASCII, мусор — пробелом,
    /// пробелы сводятся, эмодзи и «&lt;&gt;» отбрасываются. Путь, адрес, штрихкод, телефон,
    /// версия или IP — «?». Длиннее 64 знаков до очистки — «?». Пустая — null.
    /// </summary>
    public static string? CleanText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (value.Length > MaxTextLength) return "?";
        var normalized = value.Normalize(NormalizationForm.FormKC);

        var sb = new StringBuilder(normalized.Length);
        var compact = new StringBuilder(normalized.Length);
        var pendingSpace = false;
        foreach (var ch in normalized)
        {
            var category = char.GetUnicodeCategory(ch);
            if (char.IsWhiteSpace(ch) || category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                pendingSpace = sb.Length > 0;
                if (char.IsWhiteSpace(ch)) compact.Append(' ');
                continue;
            }
            if (category is UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherSymbol
                || ch is '<' or '>' or '"' or '`')
                continue;
            FlushSpace(sb, ref pendingSpace);
            sb.Append(ch);
            compact.Append(ch);
        }

        var text = sb.ToString().Trim();
        if (text.Length == 0) return null;
        var joined = compact.ToString();
        foreach (var probe in new[] { text, joined })
        {
            if (s_path.IsMatch(probe) || s_mailOrUrl.IsMatch(probe) || s_dottedNumbers.IsMatch(probe)
                || s_longDigits.IsMatch(probe))
                return "?";
        }
        return text;
    }

    /// <summary>Версия: цифры через точку и необязательный хвост после «+»; иначе «?», пустая — null.</summary>
    public static string? CleanVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        return s_version.IsMatch(text) ? text : "?";
    }

    /// <summary>Время строго «гггг-мм-ддTчч:мм:ссZ».</summary>
    public static bool IsUtcTime(string? value) =>
        value != null && s_utcTime.IsMatch(value)
        && DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _);

    /// <summary>Текст сочетания клавиш: имена клавиш через «+»; пустой допустим.</summary>
    public static bool IsHotKeyText(string text)
    {
        if (text.Length == 0) return true;
        if (text.Length > 64) return false;
        foreach (var part in text == "+" ? ["+"] : text.Split('+'))
        {
            if (part.Length == 0 || part.Length > 16 || !s_hotKeyPart.IsMatch(part)) return false;
        }
        return true;
    }

    /// <summary>Имя очереди — это имя драйвера, может быть с «(копия N)» / «(Copy N)».</summary>
    public static bool QueueIsDriverName(string queue, string driver)
    {
        var bare = s_copySuffix.Replace(queue.Trim(), string.Empty);
        return string.Equals(bare, driver.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Строка не выдаёт пользователя: нет в ней (без учёта регистра и знаков препинания) имени
    /// пользователя, ПК, папки профиля, секретов и собственного имени очереди принтера (если оно
    /// не имя драйвера и длиннее 2 знаков).
    /// </summary>
    public static bool IsSafeText(string? text, string? queueName, string? driverName, UsageEnvironment env)
    {
        if (string.IsNullOrEmpty(text)) return true;
        var loose = Loose(text);
        if (ContainsSecretLoose(text, env)) return false;
        foreach (var needle in new[] { env.UserName, env.MachineName, env.ProfileFolder })
        {
            if (Contains(loose, needle)) return false;
        }
        if (!string.IsNullOrWhiteSpace(queueName) && queueName.Trim().Length > 2
            && (driverName == null || !QueueIsDriverName(queueName, driverName))
            && Contains(loose, queueName))
            return false;
        return true;
    }

    /// <summary>Есть ли в тексте один из секретов окружения (ключ, id устройства) в любом написании.</summary>
    public static bool ContainsSecretLoose(string text, UsageEnvironment env)
    {
        var loose = Loose(text);
        return env.Secrets.Any(secret => Contains(loose, secret));
    }

    private static bool Contains(string looseText, string? needle)
    {
        if (string.IsNullOrWhiteSpace(needle)) return false;
        var looseNeedle = Loose(needle);
        return looseNeedle.Length >= 3 && looseText.Contains(looseNeedle, StringComparison.Ordinal);
    }

    /// <summary>Только буквы и цифры в нижнем регистре, полноширинные — в ASCII.</summary>
    private static string Loose(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormKC);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }
}
