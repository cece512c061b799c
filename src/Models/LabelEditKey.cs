/*
 * Builds and splits the string keys that index element edits, joining a variant's text and an
 * element name with a single slash. It also defines the word rule that LabelVariantKey.TryParse
 * shares. TrySplit checks only shape, so callers still decide whether the variant and element are
 * known.
 */
namespace pridevio.Models;

/// <summary>
/// 局部覆盖项的键:
/// <c>&lt;版式键&gt;/&lt;元素名&gt;</c>,例如 <c>noqr.free.none/number</c>。
/// </summary>
public static class LabelEditKey
{
    public const char Separator = '/';

    public static string Of(LabelVariantKey variant, LabelElement element) => variant.ToString() + Separator + element.Name;

    /// <summary>
    /// 拆成版式段与元素段:只许一个 '/',版式段最多六个词、元素段一个词。
    /// 版式是否合法、元素是否已知不在这里判定。
    /// </summary>
    public static bool TrySplit(string? key, out string variant, out string element)
    {
        variant = string.Empty;
        element = string.Empty;
        // Keys longer than 96 characters are rejected before any splitting.
        if (string.IsNullOrEmpty(key) || key.Length > 96)
        {
            return false;
        }
        var separator = key.IndexOf(Separator);
        // Rejects a missing slash (-1), a leading slash (0) and any second slash.
        if (separator <= 0 || separator != key.LastIndexOf(Separator))
        {
            return false;
        }
        var prefix = key[..separator];
        var name = key[(separator + 1)..];
        var parts = prefix.Split('.');
        // noqr.free.none/number gives variant noqr.free.none and element number. An empty word, as
        // in a..b/x, fails IsWord.
        if (parts.Length > 6 || !parts.All(IsWord) || !IsWord(name))
        {
            return false;
        }
        (variant, element) = (prefix, name);
        return true;
    }

    /// <summary>
    /// 词元律:1 到 24 位的 ASCII 字母数字与 <c>- _</c>。
    /// </summary>
    public static bool IsWord(string? word)
    {
        if (string.IsNullOrEmpty(word) || word.Length > 24)
        {
            return false;
        }
        foreach (var letter in word)
        {
            if (!char.IsAsciiLetterOrDigit(letter) && letter is not ('_' or '-'))
            {
                return false;
            }
        }
        return true;
    }
}
