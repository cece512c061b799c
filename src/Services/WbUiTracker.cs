using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// Следит за экраном WB между проходами снифера (только при включённой диагностике): отпечаток
/// экрана по хэшам ярлыков и визуалу, новые сообщения и уведомления. Возвращает строки для лога
/// WB.UI только об изменениях. Вызывающий держит блокировку на экземпляре.
/// </summary>
public sealed class WbUiTracker
{
    private readonly HashSet<string> _shownMessages = new(StringComparer.Ordinal);

    /// <summary>Отпечаток экрана последнего полного прохода; пусто до первого.</summary>
    public string LastScreenFp { get; private set; } = string.Empty;

    public List<string> Process(WbUiWalkTexts texts, bool complete, long scanNo, long scanTicks, long nowTicks,
        string section, WbScreenView view, string viewMarker)
    {
        var changes = new List<string>();
        var sinceScan = scanTicks > 0 ? (nowTicks - scanTicks).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";

        // Неполный проход видел не все ярлыки, поэтому отпечаток экрана по нему не меняется.
        if (complete)
        {
            var labels = texts.LabelHashes.OrderBy(h => h, StringComparer.Ordinal);
            var fp = DiagLog.ShortHash(view + "|" + string.Join(",", labels), 8);
            if (!string.Equals(fp, LastScreenFp, StringComparison.Ordinal))
            {
                changes.Add(new DiagFields()
                    .Add("event", "screen")
                    .Add("fp", fp)
                    .Add("was", LastScreenFp.Length == 0 ? "-" : LastScreenFp)
                    .Add("section", section)
                    .Add("view", view.ToString())
                    .Add("view_marker", viewMarker)
                    .Add("labels", texts.LabelHashes.Count)
                    .Add("scan", scanNo)
                    .Add("since_scan_ms", sinceScan)
                    .ToString());
                LastScreenFp = fp;
            }
        }

        var current = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (kind, safe) in texts.Messages)
        {
            current.Add(safe);
            if (_shownMessages.Contains(safe)) continue;
            changes.Add(new DiagFields()
                .Add("event", kind == WbUiTextKind.Alert ? "alert" : "message")
                .Add("text", safe)
                .Add("section", section)
                .Add("scan", scanNo)
                .Add("since_scan_ms", sinceScan)
                .ToString());
        }

        // Сообщение, исчезнувшее с экрана, при повторном появлении снова попадёт в лог.
        if (complete)
        {
            _shownMessages.Clear();
            _shownMessages.UnionWith(current);
        }
        else
        {
            _shownMessages.UnionWith(current);
        }
        return changes;
    }
}
