/*
 * Exercises the fallback from a license request carrying a usage block to the old request body.
 * Each scenario runs Exec against a FakeServer whose scripted replies are used in order, and
 * records expectations with Report.Check. The checks inspect the bodies, pauses, cancellation
 * tokens and log entries the server captured, along with the state a UsageV2Gate ends in. Some
 * gates are reused across calls to follow their moves between Armed, Cooldown and Closed, and two
 * gates read a settable clock so time can be moved forward. The last sections call
 * UsageV2Fallback.IsLicenseVerdict and LicenseService.CanAffordUsageV2 directly.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services.Usage;

internal static partial class UsageSelfTest
{
    /// <summary>
    /// Every scenario compares against base1 and its serialized text baseText as "the old body".
    /// Gates are fresh per scenario except gate2, gate10, g16 and g17, which carry state across
    /// several Exec calls.
    /// </summary>
    private static void CheckFallback(Report r)
    {
        // base1 is serialized once, before any attempt, so later comparisons with baseText can
        // detect any change made to it by a v2 attempt.
        var base1 = BasePayload();
        var baseText = base1.ToJsonString();

        // 1. v2 принят — тот же запрос, тело отличается только блоком usage.
        var server1 = new FakeServer().Then(Ok);
        // After a single accepted v2 request the gate is expected to still be Armed, so success
        // alone never pauses v2.
        var gate = new UsageV2Gate();
        var res1 = Exec(server1, gate, base1, V2Block(), default);
        // Bodies[0] is the first and only request body. It is parsed so that usage.schema can be
        // read as a number and compared with 2.
        var v2Body = JsonNode.Parse(server1.Bodies[0])!.AsObject();
        r.Check(UsageV2Fallback.IsAccepted(res1) && server1.Bodies.Count == 1
            && (int?)v2Body["usage"]?["schema"] == 2 && gate.State == UsageV2GateState.Armed,
            "защита: v2 принят — один запрос с usage.schema=2");
        // Both sides drop usage before the comparison. A fresh BasePayload is used for the
        // expected side so that base1 stays untouched for the next check.
        v2Body.Remove("usage");
        var expected = BasePayload();
        expected.Remove("usage");
        r.Check(v2Body.ToJsonString() == expected.ToJsonString(),
            "защита: тело с v2 отличается от прежнего только блоком usage");
        // If the v2 body were built by editing base1 in place, this text would differ from
        // baseText taken before the call.
        r.Check(base1.ToJsonString() == baseText,
            "защита: прежнее тело не изменено попыткой v2");

        // 2. v2 не принят (400) — повтор со старым телом, результат от него, откат.
        var v1ok = Ok();
        // Replies are queued in order: the 400 answers the v2 body and v1ok answers the retry.
        var server2 = new FakeServer()
            .Then(() => Http(400, "22P05"))
            .Then(() => v1ok);
        var gate2 = new UsageV2Gate();
        var res2 = Exec(server2, gate2, base1, V2Block(), default);
        // Exactly one RetryPause must be recorded, taken between the rejected v2 request and the
        // old-body retry.
        r.Check(ReferenceEquals(res2, v1ok.Result) && server2.Bodies.Count == 2
            && server2.Bodies[1] == baseText
            && server2.Delays.SequenceEqual(new[] { UsageV2Fallback.RetryPause }),
            "защита: 400 на v2 → тот же запрос с прежним телом через 1 с, результат — ответ на него");
        // A fallback writes exactly one log entry. Its text must carry the v2 status and code, and
        // its second item must be set.
        r.Check(gate2.State == UsageV2GateState.Cooldown && server2.Log.Count == 1
            && server2.Log[0].Item2 && server2.Log[0].Item1.Contains("v2=http=400 code=22P05", StringComparison.Ordinal),
            "защита: откат записан (USAGE.FALLBACK + license_errors.log), v2 — пауза до успешного v1",
            server2.Log.Count > 0 ? server2.Log[0].Item1 : "нет строки");

        // 3. Следующий запрос пошёл только с прежним телом.
        var server3 = new FakeServer().Then(Ok);
        // gate2 is in Cooldown here, so although V2Block is passed again only baseText may be
        // sent. The successful reply returns the gate to Armed.
        Exec(server3, gate2, base1, V2Block(), default);
        r.Check(server3.Bodies.Count == 1 && server3.Bodies[0] == baseText
            && gate2.State == UsageV2GateState.Armed,
            "защита: после отката следующий запрос — только прежнее тело; успех снова разрешает v2");

        // 4. После второго отката v2 закрыт до перезапуска.
        var server4 = new FakeServer().Then(() => Http(400, "22P05")).Then(Ok);
        // gate2 has already fallen back once, so a second rejection followed by a v1 success moves
        // it to Closed rather than Cooldown.
        Exec(server4, gate2, base1, V2Block(), default);
        r.Check(gate2.State == UsageV2GateState.Closed && server4.Log.Count == 1 && server4.Log[0].Item2,
            "защита: второй «v2 не принят, v1 принят» — v2 до перезапуска");
        // Once the gate is Closed, successes do not re-arm it: both calls must send baseText.
        var server5 = new FakeServer().Then(Ok).Then(Ok);
        Exec(server5, gate2, base1, V2Block(), default);
        Exec(server5, gate2, base1, V2Block(), default);
        r.Check(server5.Bodies.All(b => b == baseText) && gate2.State == UsageV2GateState.Closed,
            "защита: после закрытия — только прежнее тело");

        // 5. Решение v1 определяет ответ, в том числе отказом о лицензии.
        var verdicts = new (string Name, Func<UsageV2Attempt> V2)[]
        {
            ("valid=false (истекла)", () => Invalid("LICENSE_EXPIRED", false)),
            ("DEVICE_UNBOUND", () => Invalid("DEVICE_UNBOUND", false)),
            ("отозвана", () => Invalid("REVOKED", true)),
            ("401", () => Http(401, "http_401")),
            ("404", () => Http(404, "http_404")),
            ("413", () => Http(413, "http_413")),
            ("500", () => Http(500, "http_500")),
            ("пустой ответ", () => new UsageV2Attempt(new LicenseBackendResult { Success = false, FailureCode = "no_response" }, 200)),
        };
        // The verdict factory is called separately for v1, so v1 is a distinct instance.
        // ReferenceEquals then shows which reply Exec returned, because the first Then(v2) builds
        // another object.
        foreach (var (name, v2) in verdicts)
        {
            var v1 = v2();
            var byV1 = new FakeServer().Then(v2).Then(() => v1);
            var g = new UsageV2Gate();
            var ok = Exec(byV1, g, base1, V2Block(), default);
            // Even license denials (expired, unbound, revoked), HTTP errors and an empty reply on
            // v2 are not final. The old-body request's answer is returned, and the gate goes to
            // Cooldown.
            r.Check(ReferenceEquals(ok, v1.Result) && byV1.Bodies.Count == 2 && byV1.Bodies[1] == baseText
                && g.State == UsageV2GateState.Cooldown,
                $"защита: {name} на v2 и на v1 → проверка получает ответ на прежнее тело");
            // When the same v2 failure is followed by an accepted old body, the license stays
            // valid by that reply.
            var byV2 = new FakeServer().Then(v2).Then(() => v1ok);
            var gv = new UsageV2Gate();
            var okv = Exec(byV2, gv, base1, V2Block(), default);
            r.Check(ReferenceEquals(okv, v1ok.Result) && byV2.Bodies[1] == baseText,
                $"защита: {name} только на v2 → действительна по прежнему телу");
        }

        // 6. Сбой сети: исходный сетевой сбой наружу (офлайн‑режим), v2 не закрывается.
        var netV1 = new HttpRequestException("v1 down");
        // Throwing lambdas make both requests fail at the network level.
        var server6 = new FakeServer()
            .Then(() => throw new HttpRequestException("v2 down"))
            .Then(() => throw netV1);
        var gate6 = new UsageV2Gate();
        Exception? caught = null;
        try { Exec(server6, gate6, base1, V2Block(), default); } catch (Exception ex) { caught = ex; }
        // With no Delays, a network failure on v2 is retried at once without RetryPause. The
        // exception that escapes must be v1's own instance, and the gate only pauses and does not
        // close.
        r.Check(ReferenceEquals(caught, netV1) && server6.Delays.Count == 0
            && server6.Bodies.Count == 2 && server6.Bodies[1] == baseText
            && gate6.State == UsageV2GateState.Cooldown,
            "защита: нет сети — повтор сразу, наружу исключение прежнего запроса (офлайн-режим как раньше)");

        // 7. Таймаут на v2 — повтор со старым телом.
        var server7 = new FakeServer()
            .Then(() => throw new TaskCanceledException("timeout"))
            .Then(() => v1ok);
        // The caller's token is default, so a TaskCanceledException from the v2 request counts as
        // a timeout and is retried with the old body.
        var res7 = Exec(server7, new UsageV2Gate(), base1, V2Block(), default);
        r.Check(ReferenceEquals(res7, v1ok.Result) && server7.Bodies.Count == 2,
            "защита: таймаут на v2 → прежний запрос, лицензия действительна");

        // 8. Отмена вызывающим — без повторов.
        using var cts = new CancellationTokenSource();
        // The token is cancelled before Exec starts. One recorded body means there is no retry,
        // and the check accepts any OperationCanceledException, TaskCanceledException included.
        cts.Cancel();
        var server8 = new FakeServer().Then(() => v1ok);
        Exception? cancelled = null;
        try { Exec(server8, new UsageV2Gate(), base1, V2Block(), cts.Token); }
        catch (Exception ex) { cancelled = ex; }
        r.Check(cancelled is OperationCanceledException && server8.Bodies.Count == 1,
            "защита: отмена вызывающим пробрасывается без повтора");

        // 9. 429 на повторе: ещё один запрос с тем же телом через 5 с, затем ответ.
        var server9 = new FakeServer()
            .Then(() => Http(400, "x"))
            .Then(() => Http(429, "http_429"))
            .Then(() => v1ok);
        // Expected trace: 400 on v2, then RetryPause, then 429 on the old body, then
        // RateLimitPause, then the accepted old body. That gives three bodies, with the last two
        // equal to baseText.
        var res9 = Exec(server9, new UsageV2Gate(), base1, V2Block(), default);
        r.Check(ReferenceEquals(res9, v1ok.Result) && server9.Bodies.Count == 3
            && server9.Bodies.Skip(1).All(b => b == baseText)
            && server9.Delays.SequenceEqual(new[] { UsageV2Fallback.RetryPause, UsageV2Fallback.RateLimitPause }),
            "защита: 429 на повторе → ещё один прежний запрос через 5 с");

        // 10. Первого 429 не хватило: сбой связи (офлайн), не лицензионный отказ. v2 закрыт.
        var firstErrors = new (string Name, Func<UsageV2Attempt> V2)[]
        {
            ("400", () => Http(400, "22P05")),
            ("valid=false (другой код)", () => Invalid("BAD_COMPUTERINFO", false)),
            ("valid=false (без кода)", () => Invalid(null, false)),
            ("404", () => Http(404, "http_404")),
            ("500", () => Http(500, "http_500")),
            ("пустой ответ", () => new UsageV2Attempt(new LicenseBackendResult { Success = false, FailureCode = "no_response" }, 200)),
            ("сеть", () => throw new HttpRequestException("v2 down")),
        };
        foreach (var (name, v2) in firstErrors)
        {
            // Any first v2 failure followed by two 429 replies on the old body must surface an
            // HttpRequestException with status TooManyRequests, a connection failure rather than
            // an invalid license. The gate must close after this single fallback.
            var server10 = new FakeServer().Then(v2).Then(() => Http(429, "http_429")).Then(() => Http(429, "PGRST429"));
            var gate10 = new UsageV2Gate();
            Exception? throwsNet = null;
            try { Exec(server10, gate10, base1, V2Block(), default); }
            catch (Exception ex) { throwsNet = ex; }
            r.Check(throwsNet is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } && server10.Bodies.Count == 3
                && server10.Bodies.Skip(1).All(b => b == baseText) && gate10.State == UsageV2GateState.Closed && server10.Log.Count == 1
                && server10.Log[0].Item2 && server10.Log[0].Item1.Contains("v1=http=429", StringComparison.Ordinal),
                $"защита: {name} на v2, 429 и 429 на прежнем → сбой связи (офлайн-режим, не Invalid), v2 до перезапуска",
                throwsNet?.GetType().Name + " " + gate10.State + " " + (server10.Log.Count > 0 ? server10.Log[0].Item1 : "нет строки"));

            // после такого 429 — только прежний запрос, в том числе после успешного
            var server11 = new FakeServer().Then(Ok).Then(Ok);
            // gate10 is Closed, so even after a successful old-body request the next one still
            // omits usage.
            Exec(server11, gate10, base1, V2Block(), default);
            Exec(server11, gate10, base1, V2Block(), default);
            r.Check(server11.Bodies.All(b => b == baseText),
                $"защита: после 429 ({name}) — только прежнее тело, в том числе после успешного прежнего");
        }

        // 11. Ответ о лицензии на v2 и сбой прежнего запроса — решает ответ на v2;
        //     если прежний ответил — решает он.
        var licenseVerdicts = new (string Name, Func<UsageV2Attempt> V2)[]
        {
            ("отозвана", () => Invalid("REVOKED", true)),
            ("отозвана (valid=true, revoked)", () => new UsageV2Attempt(new LicenseBackendResult { Success = true, IsValid = true, Revoked = true, Message = "no" }, 200)),
            ("DEVICE_UNBOUND", () => Invalid("DEVICE_UNBOUND", false)),
            ("LICENSE_EXPIRED", () => Invalid("LICENSE_EXPIRED", false)),
            ("срок по дате из ответа", PastDate),
        };
        // Each license verdict on v2 is paired with every way the old-body request can fail. The
        // v2 reply must then be returned, with one log entry containing use=v2 and a gate that is
        // no longer Armed.
        foreach (var (name, verdict) in licenseVerdicts)
        {
            // Each entry lists the replies queued after v2. The 429 case queues two so that the
            // rate-limit retry also fails.
            foreach (var (prevName, prev) in new (string Name, Func<UsageV2Attempt>[] Steps)[]
            {
                ("429 и 429", new Func<UsageV2Attempt>[] { () => Http(429, "http_429"), () => Http(429, "PGRST429") }),
                ("503", new Func<UsageV2Attempt>[] { () => Http(503, "http_503") }),
                ("408", new Func<UsageV2Attempt>[] { () => Http(408, "http_408") }),
                ("пустой ответ", new Func<UsageV2Attempt>[] { () => new UsageV2Attempt(new LicenseBackendResult { Success = false, FailureCode = "no_response" }, 200) }),
                ("сеть", new Func<UsageV2Attempt>[] { () => throw new HttpRequestException("v1 down") }),
                ("таймаут", new Func<UsageV2Attempt>[] { () => throw new TaskCanceledException("timeout") }),
            })
            {
                // The verdict is built once and captured, so the queued lambda returns the very
                // instance checked by ReferenceEquals.
                var v2 = verdict();
                var server12 = new FakeServer().Then(() => v2);
                foreach (var step in prev)
                    server12.Then(step);
                var gate12 = new UsageV2Gate();
                LicenseBackendResult? last = null;
                Exception? failure = null;
                try { last = Exec(server12, gate12, base1, V2Block(), default); }
                catch (Exception ex) { failure = ex; }
                // A body count of 1 + prev.Length proves every queued old-body step was used
                // exactly once and nothing more was sent.
                r.Check(failure is null && ReferenceEquals(last, v2.Result) && UsageV2Fallback.IsLicenseVerdict(v2.Result)
                    && server12.Bodies.Count == 1 + prev.Length && server12.Bodies.Skip(1).All(b => b == baseText)
                    && gate12.State != UsageV2GateState.Armed && server12.Log.Count == 1
                    && server12.Log[0].Item1.Contains("use=v2", StringComparison.Ordinal),
                    $"защита: {name} на v2, {prevName} на прежнем → проверка получает ответ на v2 (как 1.4.0), не офлайн-режим",
                    (failure?.GetType().Name ?? "без исключения") + " " + gate12.State + " " + (server12.Log.Count > 0 ? server12.Log[0].Item1 : "нет строки"));
            }

            // прежний ответил — решает его ответ
            var v1Ok = Ok();
            // When the old body gets any answer, even a 400, that answer wins over the license
            // verdict from v2.
            var v1Bad = Http(400, "22P05");
            var accepted = Exec(new FakeServer().Then(verdict).Then(() => v1Ok), new UsageV2Gate(), base1, V2Block(), default);
            var rejected = Exec(new FakeServer().Then(verdict).Then(() => v1Bad), new UsageV2Gate(), base1, V2Block(), default);
            r.Check(ReferenceEquals(accepted, v1Ok.Result) && ReferenceEquals(rejected, v1Bad.Result),
                $"защита: {name} на v2, прежний ответил (принят или 400) → решает прежний");
        }

        // 12. Что не считается ответом о лицензии.
        var otherCode = new UsageV2Attempt(new LicenseBackendResult
        {
            Success = true,
            IsValid = false,
            FailureCode = "BAD_COMPUTERINFO",
            License = new License { ExpiresAt = DateTime.Now.AddDays(30) }
        }, 200);
        // A reply counts as a license verdict only when it is successful. Plain success,
        // valid=false with another code (even with a future expiry), a 401 whose code text names
        // expiry, and an unsuccessful reply flagged Revoked are all rejected.
        r.Check(!UsageV2Fallback.IsLicenseVerdict(Ok().Result)
            && !UsageV2Fallback.IsLicenseVerdict(otherCode.Result)
            && !UsageV2Fallback.IsLicenseVerdict(Invalid("BAD_COMPUTERINFO", false).Result)
            && !UsageV2Fallback.IsLicenseVerdict(Http(401, "LICENSE_EXPIRED").Result)
            && !UsageV2Fallback.IsLicenseVerdict(new LicenseBackendResult { Success = false, Revoked = true }),
            "защита: ответом о лицензии считаются только отзыв, DEVICE_UNBOUND и истёкший срок в ответе сервера (success)");

        // 13. Отказ не о лицензии на v2 и сбой сети на прежнем — наружу исключение прежнего запроса.
        var netOnly = new HttpRequestException("v1 down");
        Exception? both = null;
        try
        {
            // BAD_COMPUTERINFO is not a license verdict, so when the old body then fails on the
            // network, its exception escapes unchanged.
            var server15 = new FakeServer().Then(() => Invalid("BAD_COMPUTERINFO", false)).Then(() => throw netOnly);
            Exec(server15, new UsageV2Gate(), base1, V2Block(), default);
        }
        catch (Exception ex) { both = ex; }
        r.Check(ReferenceEquals(both, netOnly),
            "защита: valid=false (другой код) на v2, сеть на прежнем → исключение прежнего запроса (офлайн-режим)");

        // 14. 429 на прежнем запросе вскоре после v2 — сбой связи без повтора, v2 закрыт.
        long nowMs = 0;
        // g16 reads time from nowMs through the delegate, so assigning nowMs moves the gate's
        // clock.
        var g16 = new UsageV2Gate(() => nowMs);
        // A 400 on v2 and then success at time 0 leaves g16 in Cooldown, as in scenario 2.
        Exec(new FakeServer().Then(() => Http(400, "x")).Then(Ok), g16, base1, V2Block(), default);
        var server16a = new FakeServer().Then(() => Http(429, "http_429"));
        Exception? notOurs = null;
        // 90 seconds is 90000 ms after the v2 attempt, inside the window stated in the check
        // message.
        nowMs = (long)TimeSpan.FromSeconds(90).TotalMilliseconds;
        // The gate is in Cooldown, so only baseText is sent. Its 429 is not retried and surfaces
        // as TooManyRequests, and g16 closes.
        try { Exec(server16a, g16, base1, V2Block(), default); } catch (Exception ex) { notOurs = ex; }
        r.Check(notOurs is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests }
            && server16a.Bodies.SequenceEqual(new[] { baseText }) && g16.State == UsageV2GateState.Closed,
            "защита: 429 на прежнем запросе ≤ 2 мин после запроса с v2 → сбой связи, без повтора; v2 до перезапуска",
            notOurs?.GetType().Name + " " + g16.State);

        // 15. 429 через 3 мин после v2 — ответ как в 1.4.0.
        var g17 = new UsageV2Gate(() => nowMs);
        Exec(new FakeServer().Then(() => Http(400, "x")).Then(Ok), g17, base1, V2Block(), default);
        // nowMs goes from 90000 to 270000 ms, which is three minutes after g17's v2 attempt at
        // 90000. A 429 now is returned as the result rather than thrown.
        nowMs += (long)TimeSpan.FromMinutes(3).TotalMilliseconds;
        var late429 = Http(429, "http_429");
        var server17 = new FakeServer().Then(() => late429);
        var late = Exec(server17, g17, base1, V2Block(), default);

        var no429 = Http(429, "http_429");
        var server18 = new FakeServer().Then(() => no429);
        // A null v2 block means a plain request. A 429 on a fresh gate is returned as the result
        // with no exception.
        var plain = Exec(server18, new UsageV2Gate(), base1, null, default);
        r.Check(ReferenceEquals(late, late429.Result) && ReferenceEquals(plain, no429.Result),
            "защита: 429 через 3 мин после v2 или без v2 — ответ отдаётся как в 1.4.0");

        // 16. Ограничения времени и единственность v2.
        var tok = new FakeServer().Then(() => Http(400, "x")).Then(Ok);
        // Tokens records one token per request. The v2 request's token can be cancelled because it
        // is bounded by V2Timeout, while the old-body retry gets the caller's default token, which
        // cannot be cancelled.
        Exec(tok, new UsageV2Gate(), base1, V2Block(), default);
        r.Check(tok.Tokens.Count == 2 && tok.Tokens[0].CanBeCanceled && !tok.Tokens[1].CanBeCanceled
            && UsageV2Fallback.V2Timeout == TimeSpan.FromSeconds(20),
            "защита: попытка v2 ограничена 20 с, прежний запрос — без нового ограничения");

        // 17. Лицензия: v2 только при свежей проверке и активной лицензии.
        var now = new DateTime(2026, 10, 29, 12, 0, 0, DateTimeKind.Utc);
        // Check times are passed in UTC, while expiry times are built from the local equivalent of
        // the same instant.
        var localNow = now.ToLocalTime();
        var day = TimeSpan.FromDays(1);
        // The window is one day, yet a check 1425 minutes (23 h 45 min) old already fails while 23
        // h passes, so some margin below the full day applies. A future check time, the
        // clock-suspicion flag, an inactive license, expiry within 10 minutes, a past expiry or no
        // license each rule v2 out.
        var cases = new (string Name, bool Expected, bool Actual)[]
        {
            ("проверка 6 ч назад",            true,  LicenseService.CanAffordUsageV2(Lic(true, localNow.AddDays(30)), now.AddHours(-6), false, day, now, localNow)),
            ("без срока",                     true,  LicenseService.CanAffordUsageV2(Lic(true, null), now.AddHours(-6), false, day, now, localNow)),
            ("проверка 23 ч назад",           true,  LicenseService.CanAffordUsageV2(Lic(true, null), now.AddHours(-23), false, day, now, localNow)),
            ("проверка 23 ч 45 мин назад",    false, LicenseService.CanAffordUsageV2(Lic(true, null), now.AddMinutes(-1425), false, day, now, localNow)),
            ("проверка 2 дня назад",          false, LicenseService.CanAffordUsageV2(Lic(true, null), now.AddDays(-2), false, day, now, localNow)),
            ("проверки не было",              false, LicenseService.CanAffordUsageV2(Lic(true, null), null, false, day, now, localNow)),
            ("проверка «в будущем»",          false, LicenseService.CanAffordUsageV2(Lic(true, null), now.AddHours(1), false, day, now, localNow)),
            ("подозрение на часы",            false, LicenseService.CanAffordUsageV2(Lic(true, null), now.AddHours(-1), true, day, now, localNow)),
            ("неактивна",                     false, LicenseService.CanAffordUsageV2(Lic(false, null), now.AddHours(-1), false, day, now, localNow)),
            ("срок через 10 мин",             false, LicenseService.CanAffordUsageV2(Lic(true, localNow.AddMinutes(10)), now.AddHours(-1), false, day, now, localNow)),
            ("срок истёк",                    false, LicenseService.CanAffordUsageV2(Lic(true, localNow.AddDays(-1)), now.AddHours(-1), false, day, now, localNow)),
            ("нет лицензии",                  false, LicenseService.CanAffordUsageV2(null, now.AddHours(-1), false, day, now, localNow)),
        };
        // The names of rows whose expectation differs are joined into the failure detail.
        var wrong = cases.Where(a => a.Expected != a.Actual).Select(a => a.Name).ToArray();
        r.Check(wrong.Length == 0, $"защита: v2 шлётся только при свежей проверке и активной лицензии ({cases.Length} случаев)", string.Join("; ", wrong));

        // 18. Никакой регрессии: без v2 — один запрос прежнего тела; без usage — тоже.
        var server20 = new FakeServer().Then(Ok);
        // Without a v2 block, exactly one request with the old body must be sent.
        Exec(server20, new UsageV2Gate(), base1, null, default);
        var noUsage = BasePayload();
        // usage stays as a key with a null value. Even with V2Block supplied, the only body sent
        // is noUsage's own text, null usage included.
        noUsage["usage"] = null;
        var server21 = new FakeServer().Then(Ok);
        Exec(server21, new UsageV2Gate(), noUsage, V2Block(), default);
        r.Check(server20.Bodies.SequenceEqual(new[] { baseText })
            && server21.Bodies.SequenceEqual(new[] { noUsage.ToJsonString() }),
            "защита: без v2 или без usage v1 — один запрос с прежним телом");

        // A successful reply marked invalid with an expiry in the past. Scenario 11 expects
        // IsLicenseVerdict to accept it as an expired-license answer.
        static UsageV2Attempt PastDate()
            => new UsageV2Attempt(new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                Message = "no",
                License = new License { ExpiresAt = new DateTime(2020, 1, 1) }
            }, 200);

        // Builds a License with only IsActive and ExpiresAt set, the two license fields the table
        // varies.
        static License Lic(bool active, DateTime? expires)
            => new License { IsActive = active, ExpiresAt = expires };
    }
}
