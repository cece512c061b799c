/*
 * Turns raw UI element names into log-safe text. Classify is the entry point: it normalizes
 * whitespace, masks long digit runs, and drops text that contains '@' or is shaped like a name. It
 * sorts the rest into alerts, messages or short labels, masking runs of capitalized words in the
 * first two and collapsing digits in labels. WbUiWalkTexts gathers these results for one walk,
 * keeping each message once and storing hashes of up to 40 distinct labels. FindView and
 * FindAlertMarker match lowercase marker lists from the constants by ordinal substring search.
 */
using System.Text;
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>Разбор текстов экрана WB: нормализация, маскирование цифр и имён,
/// классификация на ярлыки, сообщения и уведомления, визуал экрана.</summary>
public static class WbUiText
{
    /// <summary>
    /// The zero-width space and the byte-order mark count as separators in Normalize, since
    /// char.IsWhiteSpace does not treat them as whitespace.
    /// </summary>
    private const char Zwsp = '\u200B';
    private const char Bom = '\uFEFF';

    /// <summary>Схлопывает пробельные и управляющие символы в один пробел, без ведущих и хвостовых.</summary>
    public static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        var pending = false;
        foreach (var c in raw)
        {
            // A separator only sets a flag, and only after visible text, so leading runs are
            // dropped and a trailing run never emits its space: "\t a \n\n b " becomes "a b".
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c == Zwsp || c == Bom)
                pending = sb.Length > 0;
            else
            {
                if (pending) { sb.Append(' '); pending = false; }
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>Если цифр в тексте ≥7 — маскирует все; иначе маскирует
    /// прогоны длиннее 4 цифр целиком.</summary>
    public static string MaskDigits(string text)
    {
        // With 7 or more digits in total, every digit is masked; otherwise only runs of 5 or more
        // are. So "ячейка 12345 ряд 3" becomes "ячейка ***** ряд 3", while "ряд 12 место 34" stays
        // unchanged.
        var digits = text.Count(char.IsDigit);
        if (digits == 0) return text;
        var c = text.ToCharArray();
        if (digits >= 7)
        {
            for (var i = 0; i < c.Length; i++) if (char.IsDigit(c[i])) c[i] = '*';
            return new string(c);
        }
        var run = 0;
        // The loop runs one step past the end so that a run ending the text is still flushed.
        for (var i = 0; i <= c.Length; i++)
        {
            if (i < c.Length && char.IsDigit(c[i])) { run++; continue; }
            if (run > 4)
                for (var j = i - run; j < i; j++) c[j] = '*';
            run = 0;
        }
        return new string(c);
    }

    /// <summary>Текст из 2–4 слов с заглавной буквы без цифр похож на имя.</summary>
    public static bool IsNameLike(string text)
    {
        var count = 0;
        // Words without letters, such as dashes, are skipped, and any digit rejects the whole
        // text. So "Иван Петров" is name-like, while "Иван" alone and five capitalized words are
        // not.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var hasLetter = false;
            foreach (var c in word)
            {
                if (char.IsDigit(c)) return false;
                hasLetter |= char.IsLetter(c);
            }
            if (!hasLetter) continue;
            if (!StartsUpper(word)) return false;
            count++;
            if (count > 4) return false;
        }
        return count >= 2;
    }

    /// <summary>Заменяет ≥2 подряд слов с заглавной буквы маской [имя]; первое
    /// слово фразы маской не считается; знак конца фразы сохраняется.</summary>
    public static string MaskNames(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>(words.Length);
        var i = 0;
        while (i < words.Length)
        {
            var len = 0;
            // Collects a run of capitalized words starting at i, stopping after a word that ends a
            // sentence so that a run never spans two sentences.
            while (i + len < words.Length && StartsUpper(words[i + len]))
            {
                len++; // кластер обрывается на фразовой границе
                if (EndsSentence(words[i + len - 1])) break;
            }
            if (len == 0) { result.Add(words[i]); i++; continue; }
            int keep; // первое слово фразы сохраняется
            // A capitalized word that opens a sentence is kept, and at least two more capitalized
            // words are needed. So "Курьер Иван Петров ждёт" gives "Курьер [имя] ждёт", while
            // "Иван Петров." at the start stays as is.
            if (i == 0 || EndsSentence(words[i - 1])) keep = 1; else keep = 0;
            if (len - keep >= 2)
            {
                if (keep == 1) result.Add(words[i]);
                // The sentence end of the last masked word survives only as a period.
                result.Add(EndsSentence(words[i + len - 1]) ? "[имя]." : "[имя]");
            }
            else for (var j = 0; j < len; j++) result.Add(words[i + j]);
            i += len;
        }
        return string.Join(' ', result);
    }

    private static bool EndsSentence(string token) =>
        token.Length > 0 && token[^1] is '!' or '.' or '?' or '…';

    /// <summary>
    /// Leading punctuation is skipped, then the first letter must be upper case and the second
    /// lower case. So "Иван" and "«Иван" pass, "ООО" and "иван" fail, and a lone capital letter
    /// passes.
    /// </summary>
    private static bool StartsUpper(string token)
    {
        var letters = 0;
        foreach (var c in token)
        {
            if (char.IsDigit(c)) return false;
            if (!char.IsLetter(c)) { if (letters > 0) break; continue; }
            letters++;
            if (letters == 1 && !char.IsUpper(c)) return false;
            if (letters == 2) return char.IsLower(c);
        }
        return letters == 1;
    }

    /// <summary>Визуал экрана по маркерам из констант: поиск товара или заказ выдачи.</summary>
    public static WbScreenView FindView(string text, out string marker)
    {
        marker = string.Empty;
        // Texts under 4 characters are never checked. Item-search markers are tried before
        // delivery-order markers, so a text with both gives ItemSearch.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 4) return WbScreenView.Unknown;
        var lower = text.ToLowerInvariant();
        foreach (var m in Constants.WbUi.ItemSearchMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) { marker = m; return WbScreenView.ItemSearch; }
        foreach (var m in Constants.WbUi.DeliveryOrderMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) { marker = m; return WbScreenView.DeliveryOrder; }
        return WbScreenView.Unknown;
    }

    /// <summary>Первый найденный маркер уведомления или пустая строка.</summary>
    public static string FindAlertMarker(string lower)
    {
        // Expects text that is already lowercased; returns the first marker in list order.
        foreach (var m in Constants.WbUi.AlertMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) return m;
        return string.Empty;
    }

    public static WbUiTextKind Classify(string raw, out string safe)
    {
        safe = string.Empty;
        var text = Normalize(raw);
        // Length is checked after normalization; anything containing '@' is skipped outright.
        if (text.Length < 2 || text.Length > 300 || text.Contains('@')) return WbUiTextKind.Skip;
        var masked = MaskDigits(text);
        // Checked on digit-masked text: a word with digits left in it fails the name check, while
        // a fully masked word has no letters and is ignored by it.
        if (IsNameLike(masked)) return WbUiTextKind.Skip;
        // Alerts are recognized before sentences, so an alert marker wins even in text that is
        // also a sentence.
        if (FindAlertMarker(masked.ToLowerInvariant()).Length > 0)
        {
            safe = Cut(MaskNames(masked));
            return WbUiTextKind.Alert;
        }
        if (IsSentence(masked))
        {
            safe = Cut(MaskNames(masked));
            return WbUiTextKind.Message;
        }
        // Short non-sentences become labels with digit and mask runs collapsed to '#'; for
        // example, "Ячейка 12" becomes "Ячейка #".
        if (masked.Length <= 60) { safe = DigitsToHash(masked); return WbUiTextKind.Label; }
        return WbUiTextKind.Skip; // длинный текст, не похожий на фразу
    }

    /// <summary>
    /// Labels reach the log only as short hashes from DiagLog.ShortHash.
    /// </summary>
    public static string LabelHash(string safeLabel) => DiagLog.ShortHash(safeLabel, 6);

    /// <summary>Фраза: оканчивается знаком конца предложения и содержит
    /// не меньше двух слов с буквами.</summary>
    private static bool IsSentence(string text)
    {
        // The text is never empty here, because Classify's length check runs first.
        if (text[^1] is not ('!' or '.' or '?' or '…')) return false;
        var words = 0;
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            for (var i = 0; i < w.Length; i++)
                if (char.IsLetter(w[i])) { words++; break; }
        return words >= 2;
    }

    /// <summary>
    /// Longer texts keep their first 120 characters plus an ellipsis.
    /// </summary>
    private static string Cut(string text) =>
        text.Length > 120
            ? text[..120] + "…" : text;

    // Прогоны цифр и «*» сворачиваются в один «#».
    private static string DigitsToHash(string text)
    {
        var sb = new StringBuilder(text.Length);
        var prevMask = false;
        foreach (var c in text)
        {
            // A mixed run such as "**12" yields a single '#'.
            if (char.IsDigit(c) || c == '*') { if (!prevMask) sb.Append('#'); prevMask = true; }
            else { prevMask = false; sb.Append(c); }
        }
        return sb.ToString();
    }
}

/// <summary>Безопасные тексты одного прохода: сообщения и уведомления без повторов
/// и хэши ярлыков с лимитом.</summary>
public sealed class WbUiWalkTexts
{
    /// <summary>
    /// Messages and alerts in first-seen order; each safe text is stored once, whatever its kind.
    /// </summary>
    public List<(WbUiTextKind Kind, string Safe)> Messages { get; } = [];
    public List<string> LabelHashes { get; } = [];
    /// <summary>
    /// Remembers which safe labels were already hashed, so repeats do not use up the limit.
    /// </summary>
    private readonly HashSet<string> _labelSet = new(StringComparer.Ordinal);

    public void Add(string name)
    {
        var kind = WbUiText.Classify(name, out var safe);
        switch (kind)
        {
            case WbUiTextKind.Skip: return;
            case WbUiTextKind.Message or WbUiTextKind.Alert:
                // The duplicate check is a linear scan by exact ordinal text.
                foreach (var (_, s) in Messages) if (string.Equals(s, safe, StringComparison.Ordinal)) return;
                Messages.Add((kind, safe));
                break;
            case WbUiTextKind.Label: // ярлыки — с собственным лимитом
                // Stops after 40 hashes; the set is consulted only while under that limit.
                if (LabelHashes.Count < 40 && _labelSet.Add(safe))
                    LabelHashes.Add(WbUiText.LabelHash(safe));
                break;
        }
    }
}
