#nullable enable

using System;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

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

/// <summary>
/// Сверка license_validate с блоком usage v2 и откат к прежнему телу запроса:
/// v2 уходит, только пока окно <see cref="UsageV2Gate"/> открыто; любой отказ на v2
/// повторяется прежним телом, и решает ответ на него. Ответ о лицензии на v2 берётся,
/// только если прежний запрос не дал ответа.
/// </summary>
internal static class UsageV2Fallback
{
    /// <summary>Пауза перед прежним запросом после отказа на v2 (после сбоя сети — без паузы).</summary>
    public static TimeSpan RetryPause { get; } = TimeSpan.FromSeconds(1);

    /// <summary>Пауза перед повтором прежнего запроса после ответа 429.</summary>
    public static TimeSpan RateLimitPause { get; } = TimeSpan.FromSeconds(5);

    /// <summary>Предел времени запроса с v2; прежний запрос идёт без нового предела.</summary>
    public static TimeSpan V2Timeout { get; } = TimeSpan.FromSeconds(20);

    /// <summary>429 на прежнем запросе в пределах этого окна после v2 считается ответом на v2.</summary>
    private static readonly TimeSpan RateLimitAfterV2Window = TimeSpan.FromMinutes(2);

    /// <summary>Сервер принял ключ.</summary>
    public static bool IsAccepted(LicenseBackendResult result)
        => result.Success && result.IsValid && !result.Revoked;

    /// <summary>
    /// Ответ сервера о самой лицензии: отзыв, DEVICE_UNBOUND или истёкший срок (кодом или датой в ответе).
    /// </summary>
    public static bool IsLicenseVerdict(LicenseBackendResult result)
    {
        if (!result.Success)
        {
            return false;
        }

        return result.Revoked
            || string.Equals(result.FailureCode, "DEVICE_UNBOUND", StringComparison.Ordinal)
            || string.Equals(result.FailureCode, "LICENSE_EXPIRED", StringComparison.Ordinal)
            || (!result.IsValid && LicenseClock.HasEnded(result.License?.ExpiresAt, DateTime.UtcNow));
    }

    public static async Task<LicenseBackendResult> ExecuteAsync(
        JsonObject basePayload,
        JsonObject? usageV2,
        Func<JsonNode, CancellationToken, Task<UsageV2Attempt>> send,
        UsageV2Gate gate,
        Action<string, bool> log,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        if (usageV2 is null || basePayload["usage"] is null || gate.State != UsageV2GateState.Armed)
        {
            return await SendPlainAsync(basePayload, send, gate, log, ct).ConfigureAwait(false);
        }

        // The v2 body is a copy with only "usage" replaced; the caller's body stays as it was.
        var v2Body = (JsonObject)basePayload.DeepClone();
        v2Body["usage"] = usageV2.DeepClone();

        UsageV2Attempt? v2 = null;
        Exception? v2Error = null;
        gate.OnV2Sending();
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(V2Timeout);
            try
            {
                v2 = await send(v2Body, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                v2Error = ex;
            }
        }

        ct.ThrowIfCancellationRequested();
        if (v2 is { } accepted && IsAccepted(accepted.Result))
        {
            return accepted.Result;
        }

        // A network failure is retried at once; any other refusal after a short pause.
        if (v2Error is not HttpRequestException)
        {
            await delay(RetryPause, ct).ConfigureAwait(false);
        }

        UsageV2Attempt? v1 = null;
        Exception? v1Error = null;
        bool rateLimited = false;
        try
        {
            v1 = await send(basePayload, ct).ConfigureAwait(false);
            if (v1.Value.HttpStatus == 429)
            {
                await delay(RateLimitPause, ct).ConfigureAwait(false);
                v1 = await send(basePayload, ct).ConfigureAwait(false);
                rateLimited = v1.Value.HttpStatus == 429;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            v1Error = ex;
        }

        bool v1Answered = v1Error is null && !rateLimited && v1 is { } answer && !IsNoAnswer(answer);
        bool useV2 = !v1Answered && v2 is { } verdict && IsLicenseVerdict(verdict.Result);
        var (state, first) = gate.OnFallback(v1 is { } plain && v1Error is null && IsAccepted(plain.Result), rateLimited);
        log($"v2={Describe(v2, v2Error)} v1={Describe(v1, v1Error)}{(useV2 ? " use=v2" : string.Empty)} gate={state}", first);

        if (useV2)
        {
            return v2!.Value.Result;
        }

        if (v1Error is not null)
        {
            throw v1Error;
        }

        if (rateLimited)
        {
            throw new HttpRequestException("license_validate: HTTP 429", null, HttpStatusCode.TooManyRequests);
        }

        return v1!.Value.Result;
    }

    /// <summary>
    /// Один запрос прежним телом. 429 вскоре после v2 — сбой связи без повтора, v2 закрывается;
    /// иначе ответ отдаётся как есть, а принятый ключ снова разрешает v2 после паузы.
    /// </summary>
    private static async Task<LicenseBackendResult> SendPlainAsync(
        JsonObject basePayload,
        Func<JsonNode, CancellationToken, Task<UsageV2Attempt>> send,
        UsageV2Gate gate,
        Action<string, bool> log,
        CancellationToken ct)
    {
        var attempt = await send(basePayload, ct).ConfigureAwait(false);
        if (attempt.HttpStatus == 429 && gate.V2SentWithin(RateLimitAfterV2Window))
        {
            var (state, first) = gate.OnFallback(false, rateLimited: true);
            log($"v1={Describe(attempt, null)} after v2 gate={state}", first);
            throw new HttpRequestException("license_validate: HTTP 429", null, HttpStatusCode.TooManyRequests);
        }

        if (IsAccepted(attempt.Result))
        {
            gate.OnPlainAccepted();
        }

        return attempt.Result;
    }

    /// <summary>Нет ответа о ключе: 408, 5xx или пустое тело.</summary>
    private static bool IsNoAnswer(UsageV2Attempt attempt)
        => attempt.HttpStatus == 408
            || attempt.HttpStatus >= 500
            || string.Equals(attempt.Result.FailureCode, "no_response", StringComparison.OrdinalIgnoreCase);

    private static string Describe(UsageV2Attempt? attempt, Exception? error) => error switch
    {
        HttpRequestException => "net",
        OperationCanceledException => "timeout",
        _ when attempt is { } a => $"http={a.HttpStatus} code={a.Result.FailureCode ?? "-"}",
        _ => "-",
    };
}
