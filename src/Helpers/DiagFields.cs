using System.Globalization;
using System.Text;

namespace pridevio.Helpers;

/// <summary>
/// Поля диагностической строки в виде «key=value key=value». Значения проходят через
/// <see cref="DiagLog.Value"/>, числа пишутся в инвариантной культуре, bool — как 1/0.
/// </summary>
public sealed class DiagFields
{
    private readonly StringBuilder _sb = new();

    public DiagFields Add(string key, string? value) => Append(key, DiagLog.Value(value ?? string.Empty));

    public DiagFields Add(string key, bool value) => Append(key, value ? "1" : "0");

    public DiagFields Add(string key, int value) => Append(key, value.ToString(CultureInfo.InvariantCulture));

    public DiagFields Add(string key, long value) => Append(key, value.ToString(CultureInfo.InvariantCulture));

    public DiagFields Add(string key, double value) => Append(key, value.ToString("0.###", CultureInfo.InvariantCulture));

    public DiagFields Add(string key, double? value) => value.HasValue ? Add(key, value.Value) : this;

    /// <summary>Добавляет уже готовые пары «k=v k=v»; null ничего не добавляет.</summary>
    public DiagFields AddPairs(string? preformatted)
    {
        if (string.IsNullOrWhiteSpace(preformatted)) return this;
        if (_sb.Length > 0) _sb.Append(' ');
        _sb.Append(preformatted.Trim());
        return this;
    }

    private DiagFields Append(string key, string value)
    {
        if (_sb.Length > 0) _sb.Append(' ');
        _sb.Append(key).Append('=').Append(value);
        return this;
    }

    public override string ToString() => _sb.ToString();
}
