#nullable enable

using System;

namespace pridevio.Licensing;

/// <summary>
/// Одна попытка license_validate: разобранный результат плюс HTTP-статус.
/// </summary>
internal readonly record struct UsageV2Attempt(LicenseBackendResult Result, int HttpStatus);

/// <summary>
/// Состояние окна Usage/v2 в памяти процесса: счётчики фолбэков и
/// подозрений, отметка последней отправки v2. Из Closed возврата нет.
/// </summary>
internal sealed class UsageV2Gate
{
    public const int MaxSuspects = 2;

    private readonly Func<long> _clock;
    private readonly object _sync = new();
    private UsageV2GateState _state = UsageV2GateState.Armed;
    private int _suspects;
    private int _fallbacks;
    private long _lastV2Tick;
    private bool _v2Sent;

    public UsageV2Gate(Func<long>? clock = null)
    {
        _clock = clock ?? (() => Environment.TickCount64);
    }

    public UsageV2GateState State { get { lock (_sync) return _state; } }

    public int Suspects { get { lock (_sync) return _suspects; } }

    /// <summary>
    /// Старый путь принят: из Cooldown возврат в Armed; прочие состояния не меняются.
    /// </summary>
    internal void OnPlainAccepted()
    {
        lock (_sync)
        {
            if (_state == UsageV2GateState.Cooldown)
                _state = UsageV2GateState.Armed;
        }
    }

    /// <summary>
    /// Перед отправкой v2 — отметка времени отправки.
    /// </summary>
    internal void OnV2Sending()
    {
        lock (_sync)
        {
            _v2Sent = true;
            _lastV2Tick = _clock();
        }
    }

    /// <summary>Отправлялся ли v2 в пределах окна.</summary>
    internal bool V2SentWithin(TimeSpan window)
    {
        lock (_sync) return _v2Sent && (_clock() - _lastV2Tick) <= (long)window.TotalMilliseconds;
    }

    /// <summary>
    /// Учёт фолбэка v2->v1. v1Accepted увеличивает счётчик подозрений;
    /// при MaxSuspects окно закрывается, иначе переходит в Cooldown.
    /// rateLimited закрывает сразу. Второй элемент — первый фолбэк сессии
    /// или переход в Closed.
    /// </summary>
    internal (UsageV2GateState State, bool First) OnFallback(bool v1Accepted, bool rateLimited = false)
    {
        lock (_sync)
        {
            _fallbacks++;
            UsageV2GateState previous = _state;
            if (v1Accepted) _suspects++;
            if (rateLimited)
                _state = UsageV2GateState.Closed;
            else if (_state != UsageV2GateState.Closed)
                _state = _suspects >= MaxSuspects
                    ? UsageV2GateState.Closed
                    : UsageV2GateState.Cooldown;
            bool first = _fallbacks == 1 || previous != UsageV2GateState.Closed
                                         && _state == UsageV2GateState.Closed;
            return (_state, first);
        }
    }

    /// <summary>Общий экземпляр процесса.</summary>
    public static UsageV2Gate Shared { get; } = new();
}
