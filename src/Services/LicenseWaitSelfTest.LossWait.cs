/*
 * Runs local checks on the licence-loss wait window and feeds every pass or fail into the shared
 * Report through Check. Some checks drive a real LicenseService inside a Rig whose backend reply
 * is queued before each activation. Others call the static gating predicates directly. The rest
 * step LicenseLossWait instances through plain millisecond clock values, so timing is tested
 * without waiting. Each instance keeps its own poll, pay-click and resume state across calls, so
 * the order of calls inside a check matters. One helper reaches the service's non-public
 * background verification through reflection.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services
{
    /// <summary>
    /// Локальные проверки окна «Ожидание продления лицензии»: кто имеет право его закрыть,
    /// расписание проверок, запас работы и блокировка работы в окне.
    /// </summary>
    internal static partial class LicenseWaitSelfTest
    {
        /// <summary>
        /// Checks the close rule on hand-built snapshots first, then through ActivateAsync calls,
        /// each of which consumes the backend reply queued just before it with NextActivate.
        /// </summary>
        private static async Task OtherKeyAsync(Report r)
        {
            var at = DateTime.UtcNow.AddDays(30);
            var online = LicenseState.ActiveOnline("ok", at, DateTime.UtcNow);
            r.Check(!LicenseLossWait.ShouldClose(Snap(KeyB, online), KeyA), "действует другой ключ — окно не закрывается");
            // Key comparison must ignore case and surrounding spaces: the lower-cased,
            // space-padded copy of KeyA still has to match KeyA.
            r.Check(LicenseLossWait.ShouldClose(Snap("  " + KeyA.ToLowerInvariant() + " ", online), KeyA), "тот же ключ (регистр, пробелы) — закрывается");
            r.Check(!LicenseLossWait.ShouldClose(Snap(KeyA, online), null) && !LicenseLossWait.ShouldClose(Snap(null, online), KeyA), "ключ неизвестен — не закрывается");
            // A state of kind ActiveOnline is not enough on its own; the snapshot's check tag must
            // show an online check, so the "cache" and "offline" origins are refused.
            r.Check(!LicenseLossWait.ShouldClose(Snap(KeyA, online, "cache"), KeyA) && !LicenseLossWait.ShouldClose(Snap(KeyA, online, "offline"), KeyA), "ActiveOnline не из онлайн-проверки — не закрывается");
            r.Check(!LicenseLossWait.ShouldClose(Snap(KeyA, LicenseState.ActiveOffline("x", at, DateTime.UtcNow), "online-failed"), KeyA)
                 && !LicenseLossWait.ShouldClose(Snap(KeyA, LicenseState.OfflineGrace("x", at, DateTime.UtcNow, true), "online-failed"), KeyA), "офлайн-режим и запас без связи — не закрывают");
            // Key A is cached as expired one day ago; a successful activation of key B must report
            // ActiveOnline and still leave A's window open, because the keys differ.
            using (var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired)))
            {
                rig.Backend.NextActivate(Valid(KeyB, at));
                var swapped = await rig.Service.ActivateAsync(KeyB);
                r.Check(swapped.State.Kind == LicenseStateKind.ActiveOnline && !LicenseLossWait.ShouldClose(swapped, KeyA),
                    "ActiveOnline ключа B не закрывает окно ключа A", swapped.State.Kind.ToString());
            }
            // Неуспешная активация другого ключа (сеть/сервер) никогда не закрывает окно ключа A.
            foreach (var (prev, code) in new[] { (LicenseStateKind.Revoked, "http_429"), (LicenseStateKind.Invalid, "http_429"),
                                                 (LicenseStateKind.Revoked, "http_503"), (LicenseStateKind.Revoked, "no_response") })
            {
                // Each failure code gets a fresh Rig, so the save counter and the event flag never
                // carry over between iterations.
                using var rigB = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), active: true, prev));
                var manual = false;
                rigB.Service.ManualActivationSucceeded += (_, _) => manual = true;
                rigB.Backend.NextActivate(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = code, Message = "Too many requests" });
                var network = await rigB.Service.ActivateAsync(KeyB);
                // A failed activation of B must come back as NetworkError and unlicensed, must not
                // raise ManualActivationSucceeded, must write nothing to the store (Saves == 0)
                // and must not report key B as the current licence.
                r.Check(network.State.Kind == LicenseStateKind.NetworkError && !network.State.IsLicensed && !manual &&
                        rigB.Store.Saves == 0 && !LicenseLossWait.SameKey(network.License?.Key, KeyB),
                        $"кэш ключа A ({prev}, IsActive=true), активация ключа B — {code}: не активирован, «нет связи», файл не тронут",
                        $"{network.State.Kind} licensed={network.State.IsLicensed}, ключ {KeyName(network.License?.Key)}, записей {rigB.Store.Saves}");
            }
            // Первая активация ключа: нет связи — «повторите позже», недействительный ключ — отказ.
            using (var rigX = new Rig())
            {
                // Both replies have Success and IsValid false, so only the failure code separates
                // the two outcomes: 503 must map to NetworkError and 401 to Invalid.
                rigX.Backend.NextActivate(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_503", Message = "Service unavailable" });
                var noNetwork = await rigX.Service.ActivateAsync(KeyB);
                rigX.Backend.NextActivate(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_401", Message = "Invalid license key" });
                var invalid = await rigX.Service.ActivateAsync(KeyB);
                r.Check(noNetwork.State.Kind == LicenseStateKind.NetworkError && invalid.State.Kind == LicenseStateKind.Invalid,
                    "первая активация: 503 — «нет связи», 401 — недействителен", $"{noNetwork.State.Kind} / {invalid.State.Kind}");
            }
        }

        /// <summary>
        /// AutoStartBlocked must return false only for (true, false, false, false). A true second
        /// argument blocks auto-start even when the first is true, and either of the last two flags
        /// blocks it as well.
        /// </summary>
        private static void WorkGates(Report r)
        {
            r.Check(LicenseLossWait.AutoStartBlocked(false, true, false, false), "окно открыто, ключ истёк — автозапуск ждёт");
            r.Check(LicenseLossWait.AutoStartBlocked(true, true, false, false), "окно ещё открыто, ключ уже «действует» — автозапуск всё равно ждёт (раньше стартовал за окном)");
            r.Check(!LicenseLossWait.AutoStartBlocked(true, false, false, false), "окно закрылось, ключ действует — автозапуск идёт");
            r.Check(LicenseLossWait.AutoStartBlocked(true, false, true, false) && LicenseLossWait.AutoStartBlocked(true, false, false, true), "обязательное обновление и версия ниже порога — по-прежнему ждём");
            // CanStartWork must allow work only for (true, licenseGateActive: false); both calls with
            // licenseGateActive: true have to refuse.
            r.Check(!LicenseLossWait.CanStartWork(false, licenseGateActive: true), "F9/трей при открытом окне и истёкшем ключе — ничего");
            r.Check(!LicenseLossWait.CanStartWork(true, licenseGateActive: true), "F9/трей при открытом окне и «действующем» офлайн ключе — ничего");
            r.Check(!LicenseLossWait.CanStartWork(false, licenseGateActive: false), "без лицензии — ничего, как раньше");
            r.Check(LicenseLossWait.CanStartWork(true, licenseGateActive: false), "окна нет, ключ действует — работа запускается");
        }

        private static void Schedule(Report r)
        {
            // Times are plain millisecond counts measured from an arbitrary origin.
            var t0 = 50_000_000L;
            var wait = new LicenseLossWait();
            r.Check(!wait.IsPollDue("timer", t0) && wait.Status == LicenseWaitStatus.None, "окно закрыто — проверок нет");
            wait.Open(LicenseStateKind.Expired, KeyA, t0);
            // Five minutes is 300_000 ms, yet a poll must already be due at 299_000 and not at
            // 298_000, so a timer firing up to one second early is accepted.
            r.Check(!wait.IsPollDue("timer", t0 + 298_000) && wait.IsPollDue("timer", t0 + 299_000), "без оплаты — раз в 5 мин (таймер может прийти на 1 с раньше)");
            // A focus return needs only 10_000 ms since the last poll, which here is the Open at
            // t0.
            r.Check(!wait.IsPollDue("focus", t0 + 9_000) && wait.IsPollDue("focus", t0 + 10_000), "возврат в окно — сразу, если с прошлой проверки ≥ 10 с");
            wait.NotePayClicked(t0 + 60_000);
            r.Check(wait.PollInterval(t0 + 60_000) == TimeSpan.FromSeconds(30), "после оплаты — каждые 30 с");
            // TryBeginPoll both tests whether a poll is due and marks one as in flight; until
            // EndPoll, IsPollDue returns false for every trigger.
            r.Check(wait.TryBeginPoll("timer", t0 + 60_000), "первая проверка после оплаты — со следующим тиком таймера");
            r.Check(!wait.IsPollDue("timer", t0 + 75_000) && !wait.IsPollDue("focus", t0 + 75_000), "пока проверка в пути — второй нет");
            wait.EndPoll();
            // The poll began at t0 + 60_000, so the 30 s interval less the one-second tolerance
            // makes the next one due at t0 + 89_000.
            r.Check(!wait.IsPollDue("timer", t0 + 88_000) && wait.IsPollDue("timer", t0 + 89_000), "следующая — через 30 с");
            // Fast polling lasts 1_200_000 ms (20 min) from the pay click: at 1_199_000 the
            // interval is still 30 s, and at 1_200_000 it returns to 5 min.
            r.Check(wait.PollInterval(t0 + 60_000 + 1_199_000) == TimeSpan.FromSeconds(30) && wait.PollInterval(t0 + 60_000 + 1_200_000) == TimeSpan.FromMinutes(5), "частые проверки — 20 мин после нажатия, потом раз в 5 мин");
            wait.NotePayClicked(t0 + 60_000 + 1_500_000);
            r.Check(wait.PollInterval(t0 + 60_000 + 1_500_000) == TimeSpan.FromSeconds(30), "повторное нажатие снова включает частые проверки");
            var idle = new LicenseLossWait();
            idle.Open(LicenseStateKind.Expired, KeyA, t0);
            // half is 43_200_000 ms. After that long with no activity since Open, the interval
            // grows to 30 min.
            var half = (long)TimeSpan.FromHours(12).TotalMilliseconds;
            r.Check(idle.PollInterval(t0 + half - 1) == TimeSpan.FromMinutes(5) && idle.PollInterval(t0 + half) == TimeSpan.FromMinutes(30),
                "12 ч у ПК никого — раз в 30 мин");
            // A focus poll counts as activity, so after it ends the interval drops back to 5 min.
            idle.TryBeginPoll("focus", t0 + half + 5_000);
            idle.EndPoll();
            r.Check(idle.PollInterval(t0 + half + 6_000) == TimeSpan.FromMinutes(5), "вернулись в окно — снова раз в 5 мин");
            var paying = new LicenseLossWait();
            paying.Open(LicenseStateKind.Expired, KeyA, t0);
            paying.NotePayClicked(t0);
            var early = 0; var late = 0;
            // A timer ticks every 30_000 ms for 80 min after a pay click at t0. Polls in the first
            // 1_200_000 ms count as early, later ones as late.
            for (var now = t0; now < t0 + 3_600_000 + 1_200_000; now += 30_000)
                if (paying.TryBeginPoll("timer", now))
                {
                    paying.EndPoll();
                    if (now - t0 < 1_200_000) early++; else late++;
                }
            // The bounds follow from the tick grid: 1_200_000 / 30_000 gives at most 40 early
            // polls. The remaining 3_600_000 ms at 5 min gives 12, plus one for the one-second
            // tolerance at the boundary.
            r.Check(early <= 40 && late <= 13, "нагрузка: ≤ 40 проверок за 20 мин после нажатия, дальше ≤ 12–13 в час", $"{early} и {late}");
            // Close must return Status to None and stop every later poll, however much time has
            // passed.
            paying.Close();
            r.Check(!paying.IsPollDue("timer", t0 + 10_000_000) && paying.Status == LicenseWaitStatus.None, "после закрытия окна проверок нет");
            var waitB = new LicenseLossWait();
            // Without an open window, key checks need 60_000 ms spacing: t0 passes, +59_000 is
            // refused, and +60_000 passes. The refused attempt does not restart the spacing.
            r.Check(waitB.TryBeginGateVerify(t0) && !waitB.TryBeginGateVerify(t0 + 59_000) && waitB.TryBeginGateVerify(t0 + 60_000),
                "окно не открылось — проверка ключа не чаще раза в минуту");
        }

        /// <summary>
        /// ResumePlanAfterLoss takes the profile, the kind of loss, what was running and whether the
        /// renewal was confirmed online. Only a loss that left the key in place (Expired or Revoked)
        /// may resume. NotActivated, a switch to the Manual profile or no online confirmation yields
        /// a plan with both flags false.
        /// </summary>
        private static void Resume(Report r)
        {
            r.Check(ResumePlanAfterLoss(ProfileType.Wildberries, LicenseStateKind.Expired, monitoring: true, capturing: false, confirmed: true)
                == new LicenseResumePlan(true, false), "WB шёл — после окна продолжает");
            r.Check(ResumePlanAfterLoss(ProfileType.Ozon, LicenseStateKind.Expired, true, false, true) == new LicenseResumePlan(true, false), "Ozon шёл — продолжает");
            r.Check(ResumePlanAfterLoss(ProfileType.YandexMarket, LicenseStateKind.Revoked, true, false, true) == new LicenseResumePlan(true, false), "Яндекс Маркет шёл (ключ был отозван) — продолжает");
            r.Check(ResumePlanAfterLoss(ProfileType.Avito, LicenseStateKind.Expired, true, false, true) == new LicenseResumePlan(true, false), "Авито шёл — продолжает");
            // Area capture that was running is never restarted automatically; it sets only the
            // second flag of the plan.
            r.Check(ResumePlanAfterLoss(ProfileType.Manual, LicenseStateKind.Expired, monitoring: false, capturing: true, confirmed: true)
                == new LicenseResumePlan(false, true), "«Выбрать область» шла — сама не стартует, статус «Захват остановлен — нажмите «Запустить»»");
            r.Check(ResumePlanAfterLoss(ProfileType.Wildberries, LicenseStateKind.Expired, false, false, true) == new LicenseResumePlan(false, false), "WB не шёл — сам не стартует");
            r.Check(ResumePlanAfterLoss(ProfileType.Ozon, LicenseStateKind.NotActivated, true, false, true) == new LicenseResumePlan(false, false), "сброс или отвязка ключа — работа сама не продолжается");
            r.Check(ResumePlanAfterLoss(ProfileType.Manual, LicenseStateKind.Expired, true, false, true) == new LicenseResumePlan(false, false), "профиль сменили на «Выбрать область» — мониторинг не стартует");
            r.Check(ResumePlanAfterLoss(ProfileType.Ozon, LicenseStateKind.Revoked, true, false, false) == new LicenseResumePlan(false, false),
                "«Ввести новый ключ» при отозванном ключе без связи (офлайн «действует») — мониторинг сам не стартует");
            var at = DateTime.UtcNow.AddDays(30);
            // Confirmation depends on the state kind and the check tag, not on the key, so a new
            // key B confirmed online passes.
            r.Check(LicenseLossWait.IsConfirmedOnline(new LicenseSnapshot(new License { Key = KeyB },
                    LicenseState.ActiveOnline("ok", at, DateTime.UtcNow)) { Check = "online" }) &&
                    !LicenseLossWait.IsConfirmedOnline(new LicenseSnapshot(new License { Key = KeyA },
                    LicenseState.ActiveOffline("x", at, DateTime.UtcNow)) { Check = "online-failed" }),
                "подтверждение сервером: ActiveOnline онлайн (в т.ч. новый ключ) — да; офлайн-режим — нет");
            // NoteLoss records what was running, and TakeResumePlan consumes it: a second call
            // with the same arguments must no longer start monitoring.
            var once = new LicenseLossWait();
            once.NoteLoss(LicenseStateKind.Expired, wasMonitoring: true, wasCapturing: false);
            var plan = once.TakeResumePlan(ProfileType.Ozon, confirmedOnline: true);
            r.Check(plan.StartMonitoring && !once.TakeResumePlan(ProfileType.Ozon, true).StartMonitoring, "продолжение — один раз");
            var reset = new LicenseLossWait();
            reset.NoteLoss(LicenseStateKind.Expired, wasMonitoring: true, wasCapturing: true);
            // ResetResume discards the recorded loss, so even with both flags noted the plan comes
            // back empty.
            reset.ResetResume();
            r.Check(reset.TakeResumePlan(ProfileType.Wildberries, confirmedOnline: true) == new LicenseResumePlan(false, false), "смена профиля или сброс лицензии — продолжать нечего");
        }

        /// <summary>
        /// Looks up the non-public instance VerifyAsync by its exact (CancellationToken, bool)
        /// signature and throws InvalidOperationException if it is absent. It then invokes the
        /// method with CancellationToken.None and true and casts the returned object to
        /// Task&lt;LicenseSnapshot&gt;.
        /// </summary>
        private static Task<LicenseSnapshot> BackgroundVerifyAsync(LicenseService service)
        {
            var verify = typeof(LicenseService).GetMethod("VerifyAsync", BindingFlags.Instance | BindingFlags.NonPublic,
                             new[] { typeof(CancellationToken), typeof(bool) })
                         ?? throw new InvalidOperationException("нет LicenseService.VerifyAsync(CancellationToken, bool)");
            return (Task<LicenseSnapshot>)verify.Invoke(service, new object[] { CancellationToken.None, true })!;
        }
    }
}
