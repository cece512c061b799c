using System.Diagnostics;
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// Итог PrintPause.Apply: Changed — состояние сменилось; Repeat — пауза уже была в этом
/// состоянии; Late — событие старше последней смены и ничего не меняет; Ignored — не применено.
/// </summary>
public enum PrintPauseOutcome
{
    Ignored,
    Changed,
    Repeat,
    Late
}

/// <summary>Смена паузы печати: новое состояние, источник и подробность для лога.</summary>
public sealed record PrintPauseChange(bool Paused, string Source, string? Detail);

/// <summary>Пропущенная из-за паузы этикетка: источник, номер скана, ячейка и счётчик пропусков.</summary>
public sealed record PrintPauseSkip(string Source, string ScanRef, string Cell, int SkippedCount);

/// <summary>
/// Пауза автопечати на весь процесс. Её ставят и снимают коды паузы со сканера (WB), команды
/// расширения (Ozon/Яндекс/Авито), кнопки окна и значок в трее. Моменты хранятся в отметках
/// Stopwatch: скан, сделанный до паузы, печатается, даже если обработан после неё, а событие
/// старше последней смены (Late) состояние не меняет.
/// </summary>
public static class PrintPause
{
    /// <summary>Сколько последних смен хранится для IsPausedAt.</summary>
    private const int HistoryLimit = 32;

    private static readonly object s_lock = new();
    private static readonly List<(long Timestamp, bool Paused)> s_history = new();
    private static bool s_paused;
    private static int s_skipped;

    public static event EventHandler<PrintPauseChange>? Changed;
    public static event EventHandler<PrintPauseSkip>? Skipped;

    public static bool IsPaused
    {
        get { lock (s_lock) return s_paused; }
    }

    /// <summary>Этикетки, пропущенные за текущую паузу.</summary>
    public static int SkippedCount
    {
        get { lock (s_lock) return s_skipped; }
    }

    /// <summary>
    /// Ставит (pause = true) или снимает паузу на момент stopwatchTimestamp. Событие старше
    /// последней смены возвращает Late; то же состояние — Repeat. Новая пауза обнуляет счётчик
    /// пропущенных этикеток.
    /// </summary>
    public static PrintPauseOutcome Apply(bool pause, string source, long stopwatchTimestamp, string? detail = null)
    {
        PrintPauseOutcome outcome;
        lock (s_lock)
        {
            if (s_history.Count > 0 && stopwatchTimestamp < s_history[^1].Timestamp)
                outcome = PrintPauseOutcome.Late;
            else if (s_paused == pause)
                outcome = PrintPauseOutcome.Repeat;
            else
            {
                s_paused = pause;
                if (pause) s_skipped = 0;
                s_history.Add((stopwatchTimestamp, pause));
                if (s_history.Count > HistoryLimit) s_history.RemoveAt(0);
                outcome = PrintPauseOutcome.Changed;
            }
        }

        Log(pause ? "pause" : "start", source, outcome, detail);
        if (outcome == PrintPauseOutcome.Changed)
            Changed?.Invoke(null, new PrintPauseChange(pause, source, detail));
        return outcome;
    }

    /// <summary>Была ли печать на паузе в момент stopwatchTimestamp.</summary>
    public static bool IsPausedAt(long stopwatchTimestamp)
    {
        lock (s_lock)
        {
            for (var i = s_history.Count - 1; i >= 0; i--)
            {
                if (s_history[i].Timestamp <= stopwatchTimestamp)
                    return s_history[i].Paused;
            }
            // Момент старше всей истории: берётся состояние до первой сохранённой смены.
            return s_history.Count > 0 ? !s_history[0].Paused : s_paused;
        }
    }

    /// <summary>Переводит время UTC (мс Unix) в отметку Stopwatch этого процесса.</summary>
    public static long TicksFromUtc(long unixMs)
    {
        var ageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - unixMs;
        return Stopwatch.GetTimestamp() - (long)(ageMs * (double)Stopwatch.Frequency / 1000d);
    }

    /// <summary>Отмечает этикетку, не напечатанную из-за паузы.</summary>
    public static void NoteSkipped(string source, string scanRef, string cell)
    {
        int count;
        lock (s_lock) count = ++s_skipped;
        if (DiagLog.Enabled)
        {
            DiagLog.Event("PRINT.PAUSE", new DiagFields().Add("event", "skipped").Add("src", source)
                .Add("scan", scanRef).Add("cell", cell).Add("skipped", count));
        }
        Skipped?.Invoke(null, new PrintPauseSkip(source, scanRef, cell, count));
    }

    /// <summary>Снимает паузу сразу (смена профиля, остановка), без проверки порядка событий.</summary>
    public static void Reset(string reason)
    {
        bool changed;
        lock (s_lock)
        {
            changed = s_paused;
            s_paused = false;
            s_skipped = 0;
            if (changed)
            {
                s_history.Add((Stopwatch.GetTimestamp(), false));
                if (s_history.Count > HistoryLimit) s_history.RemoveAt(0);
            }
        }

        Log("reset", reason, changed ? PrintPauseOutcome.Changed : PrintPauseOutcome.Repeat, null);
        if (changed)
            Changed?.Invoke(null, new PrintPauseChange(false, reason, null));
    }

    private static void Log(string action, string source, PrintPauseOutcome outcome, string? detail)
    {
        if (!DiagLog.Enabled) return;
        DiagLog.Event("PRINT.PAUSE", new DiagFields().Add("action", action).Add("src", source)
            .Add("result", outcome.ToString().ToLowerInvariant()).Add("detail", detail));
    }
}

/// <summary>
/// Коды паузы и запуска печати, которые программа печатает этикетками (MainWindow:
/// «*NBPAUSE» и «*NBSTART») и которые затем сканируют сканером или читает расширение.
/// </summary>
public static class PrintPauseCodes
{
    public const string PauseCode = "*NBPAUSE";
    public const string StartCode = "*NBSTART";

    /// <summary>Русская раскладка клавиатуры → латинская (сканер, набирающий в русской раскладке).</summary>
    private const string RuLayout = "ЙЦУКЕНГШЩЗФЫВАПРОЛДЯЧСМИТЬ";
    private const string EnLayout = "QWERTYUIOPASDFGHJKLZXCVBNM";

    /// <summary>
    /// Узнаёт код паузы или запуска. Звёздочки по краям и регистр не важны; how — как код
    /// узнан: "exact", "case" (другой регистр или без звёздочек) или "layout" (русская раскладка).
    /// </summary>
    public static bool TryParse(string? code, out bool pause, out string how)
    {
        pause = false;
        how = string.Empty;
        if (string.IsNullOrWhiteSpace(code)) return false;
        var text = code.Trim();
        if (string.Equals(text, PauseCode, StringComparison.Ordinal)) { pause = true; how = "exact"; return true; }
        if (string.Equals(text, StartCode, StringComparison.Ordinal)) { how = "exact"; return true; }

        var bare = text.Trim('*').ToUpperInvariant();
        how = "case";
        if (bare.Any(c => RuLayout.Contains(c)))
        {
            bare = new string(bare.Select(c => RuLayout.IndexOf(c) is var i and >= 0 ? EnLayout[i] : c).ToArray());
            how = "layout";
        }
        if (string.Equals(bare, PauseCode.TrimStart('*'), StringComparison.Ordinal)) { pause = true; return true; }
        if (string.Equals(bare, StartCode.TrimStart('*'), StringComparison.Ordinal)) return true;
        how = string.Empty;
        return false;
    }
}
