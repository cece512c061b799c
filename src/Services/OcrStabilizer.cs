/*
 * Turns per-frame OCR readings into print events: StableValueReady fires only when two consecutive
 * non-blank readings match and differ from the last printed value. Blank readings and
 * SignalTransition mark the start of an absence. The next non-blank reading forgets the last
 * printed value only if the absence lasted MinAbsenceForReprint and the last print is at least
 * MinDuplicateInterval old, so OCR flicker never reprints. One lock guards all state, and events
 * are raised while it is held.
 */
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>Событие с OCR-значением</summary>
public sealed record OcrValueRecord(DateTime StartTime, DateTime EndTime, string Value)
{
    /// <summary>
    /// FinalizeTracking builds records from two DateTime.Now calls, so their duration is near zero.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;
}

/// <summary>
/// Стабилизатор OCR-значений: печать только при 2+ подтверждениях подряд,
/// защита от дублей и шума, подробное логирование в DiagnosticService.
/// </summary>
public sealed class OcrStabilizer
{
    private string? _lastPrintedValue;
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last print; Reset does not clear it.
    /// </summary>
    private long _lastPrintedAtTicks;

    // Пока число остаётся на экране, повторная печать запрещена — даже когда
    // интервал MinDuplicateInterval истекает. Сбрасываем последнее напечатанное только
    // после отсутствия кандидата дольше MinAbsenceForReprint, иначе «дрожание» OCR
    // давало бы повторную печать. При SignalTransition забывать НЕ нужно.
    private long _absentSinceTicks;
    /// <summary>
    /// Candidate from the previous frame; any blank or already-printed frame clears it, so
    /// confirmation needs two adjacent frames.
    /// </summary>
    private string? _pendingValue;
    /// <summary>
    /// Latest non-blank reading; blank frames leave it, only SignalTransition and Reset clear it.
    /// </summary>
    private string? _currentValue;

    public event Action<string>? StableValueReady;
    /// <summary>
    /// Arguments are the reading (null for blank), whether it was printed just now, and a number
    /// that is always 0 here.
    /// </summary>
    public event Action<string, bool, int>? RawValueReceived;

    private readonly object _lock = new();

    public OcrStabilizer(
        int? minIntervalMsForWinter = null,
        int? minIntervalMsForSummer = null,
        int? minIntervalMsForKeyScan = null)
    {
        // Параметры не используются — интервалы берутся из Constants.Delays.
    }

    public string? CurrentStableValue => _currentValue;

    /// <summary>
    /// Confidence only appears in the diagnostic log text.
    /// </summary>
    public void ProcessValue(string? newValue, float confidence = 1.0f)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(newValue))
            {
                _pendingValue = null;
                // Absence starts at the first blank frame; later blanks keep that earliest time.
                if (_absentSinceTicks == 0) _absentSinceTicks = Environment.TickCount64;
                RawValueReceived?.Invoke(null!, false, 0);
                return;
            }

            _currentValue = newValue;

            // Число пропало, теперь появилось. Возможные случаи:
            //   (a) «Дрожание» OCR — пропуск короче MinAbsenceForReprint.
            //       Защита от дубля остаётся.
            //   (b) Число убирали и возвращали (пропуск ≥ MinAbsenceForReprint).
            //       Сбрасываем последнее напечатанное, только если с печати уже прошло
            //       MinDuplicateInterval — иначе это дрожание/коррекция.
            if (_absentSinceTicks != 0)
            {
                long tsNow = Environment.TickCount64;
                // Example: absent from tick 10000 and back at 10400, so the absence counts as long
                // only if MinAbsenceForReprint is at most 400 ms.
                bool longAbsence = (tsNow - _absentSinceTicks) >= Constants.Delays.MinAbsenceForReprint.TotalMilliseconds;
                bool noRecentPrint = (tsNow - _lastPrintedAtTicks) >= Constants.Delays.MinDuplicateInterval.TotalMilliseconds;
                if (_lastPrintedValue != null && longAbsence && noRecentPrint)
                {
                    if (DiagnosticService.IsEnabled)
                        DiagnosticService.Instance.LogEvent("FORGET",
                            $"Last printed {_lastPrintedValue} forgotten after {tsNow - _absentSinceTicks} ms of absence", false);
                    _lastPrintedValue = null;
                }
                // Absence ends on any reappearance, forgotten or not, so separate short flickers
                // never add up to a long absence.
                _absentSinceTicks = 0;
            }

            // Это то же самое что уже напечатали — пропускаем
            if (newValue == _lastPrintedValue)
            {
                _pendingValue = null;
                if (DiagnosticService.IsEnabled)
                    DiagnosticService.Instance.LogEvent("SAME_VALUE",
                        $"Same as last printed: {newValue}, skipping", false);
                // Example: after printing 123, frames 456, 123, 456 never print 456, because the
                // 123 frame clears the candidate.
                RawValueReceived?.Invoke(newValue, false, 0);
                return;
            }

            // Значение подтверждено двумя кадрами подряд. Печатаем НЕМЕДЛЕННО
            // на втором кадре.
            if (newValue == _pendingValue)
            {
                // Example: frames 777, 777 print on the second; a third 777 takes the same-value
                // branch.
                _lastPrintedValue = newValue;
                _lastPrintedAtTicks = Environment.TickCount64;
                _pendingValue = null;
                if (DiagnosticService.IsEnabled)
                    DiagnosticService.Instance.LogEvent("PRINT_STABLE",
                        $"Confirmed 2x: {newValue} (conf={confidence:F2}), printing!", false);
                StableValueReady?.Invoke(newValue);
                RawValueReceived?.Invoke(newValue, true, 0);
                return;
            }

            // Новое значение — только ждём подтверждения
            if (DiagnosticService.IsEnabled)
                DiagnosticService.Instance.LogEvent("PENDING",
                    $"New candidate: {newValue}, waiting for confirmation...", false);
            // A differing candidate replaces the old one: frames 111, 112, 112 print 112 only.
            _pendingValue = newValue;
            RawValueReceived?.Invoke(newValue, false, 0);
        }
    }

    public void SignalTransition()
    {
        lock (_lock)
        {
            // After this, TryGetStableValue returns false until a new non-blank reading arrives.
            _currentValue = null;
            _pendingValue = null;
            // Запоминаем начало стабильного пропуска. _lastPrintedValue
            // остаётся — его сбросит следующий ProcessValue, как только появится новый
            // кандидат и стабильное отсутствие превысит порог.
            if (_absentSinceTicks == 0) _absentSinceTicks = Environment.TickCount64;
            if (DiagnosticService.IsEnabled)
                DiagnosticService.Instance.LogEvent("TRANSITION",
                    $"Number disappeared, last printed: {_lastPrintedValue}", false);
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _currentValue = null;
            _pendingValue = null;
            _lastPrintedValue = null;
            _absentSinceTicks = 0;
        }
    }

    public bool TryGetStableValue(out string value)
    {
        lock (_lock)
        {
            // Holds the latest raw reading, not necessarily a printed one; it is null when false
            // is returned.
            value = _currentValue!;
            return _currentValue != null;
        }
    }

    public OcrValueRecord? FinalizeTracking()
    {
        lock (_lock)
        {
            if (_lastPrintedValue != null)
            {
                var record = new OcrValueRecord(DateTime.Now, DateTime.Now, _lastPrintedValue);
                // Reset runs inside the same lock, which is allowed because C# locks are
                // re-entrant; it clears the printed value, so a second call returns null.
                Reset();
                return record;
            }
            return null;
        }
    }
}
