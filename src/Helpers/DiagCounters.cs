using System.Threading;

namespace pridevio.Helpers;

/// <summary>
/// Потокобезопасные счётчики для периодических статус-строк: число WB-сканов, клеток моста,
/// ярлыков (успех/ошибка), пропусков и наихудшее запоздание между прогонами.
/// </summary>
public static class DiagCounters
{
    private static long s_wbScans;
    private static long s_bridgeCells;
    private static long s_labelsOk;
    private static long s_labelErrors;
    private static long s_skips;
    private static long s_maxLagMs;

    public static void WbScan(int maxLagMs)
    {
        if (!DiagLog.Enabled) return;
        Interlocked.Increment(ref s_wbScans);
        // Потокобезопасный максимум без блокировки: CAS-цикл.
        long prev, observed;
        do
        {
            observed = maxLagMs;
            prev = Interlocked.Read(ref s_maxLagMs);
        } while (observed > prev && Interlocked.CompareExchange(ref s_maxLagMs, maxLagMs, prev) != prev);
    }

    public static void BridgeCell()
    {
        if (DiagLog.Enabled) Interlocked.Increment(ref s_bridgeCells);
    }

    public static void Label(bool ok)
    {
        if (!DiagLog.Enabled) return;
        if (ok) Interlocked.Increment(ref s_labelsOk);
        else Interlocked.Increment(ref s_labelErrors);
    }

    public static void Skip()
    {
        if (DiagLog.Enabled) Interlocked.Increment(ref s_skips);
    }

    /// <summary>
    /// Возвращает текущие значения и сбрасывает накопленные, чтобы следующий статус описывал свой интервал.
    /// Порядок полей: сканы, клетки, ярлыки ок/ошибка, пропуски, max_lag_ms.
    /// </summary>
    public static (long Scans, long Cells, long Ok, long Err, long Skips, long MaxLagMs) TakeSnapshot() =>
        (Interlocked.Exchange(ref s_wbScans, 0),
         Interlocked.Exchange(ref s_bridgeCells, 0),
         Interlocked.Exchange(ref s_labelsOk, 0),
         Interlocked.Exchange(ref s_labelErrors, 0),
         Interlocked.Exchange(ref s_skips, 0),
         Interlocked.Exchange(ref s_maxLagMs, 0));
}
