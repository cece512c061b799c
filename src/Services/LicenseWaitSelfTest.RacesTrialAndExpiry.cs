/*
 * Drives the licence service through races of delayed server answers, through the waiting window
 * for an ended trial, and through expiry dates stamped in UTC, local or unspecified time. Each
 * check sets the stored licence state, makes answers resolve in a chosen order by hand, then
 * compares the service snapshot and, where it matters, the saved file with the expected state. The
 * three methods share only the key, the cache builders and the rig helpers. Every check is an
 * independent scenario with its own rig.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Each scenario starts two verifications before either answer arrives, so the second request
    /// leaves while the first is still open. The check then confirms that whichever answer lands
    /// last cannot undo a revoked or renewed state.
    /// </summary>
    private static async Task CheckLateAnswersAsync(Report r)
    {
        // ── A: «отозван», затем B (ушёл до ответа A) отвечает обрывом, 429 или 401 ──
        foreach (var mode in new[]
                 {
                     "обрыв",
                     "429",
                     "401",
                 })
        {
            // Each mode gets its own store path, for example "o-429", so one run's saved rejection
            // cannot leak into the next.
            string file = StorePath("o-" + mode);
            var store = NewStore(file);
            var seedKey = KeyA;
            // The active cache, 20 days ahead, is saved before the FileRig is built over the same
            // path, so the service starts from a licence that is still valid.
            await store.SaveAsync(Cache(seedKey, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            using (var fh = new FileRig(file))
            {
                // RunContinuationsAsynchronously stops SetResult from running the awaiting
                // verification inline on this thread. That keeps the order of the releases below
                // under the test's control.
                var slowA = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                var slowB = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The test relies on slowA serving the first VerifyAsync call and slowB the
                // second, so the registration order must match the call order.
                fh.Backend.Next(_ => slowA.Task);
                fh.Backend.Next(_ => slowB.Task);
                var vA = fh.Service.VerifyAsync("active-recheck");
                var vB = fh.Service.VerifyAsync("license-wait-focus");
                // The revocation is released and fully awaited first, so B's failure, 429 or 401
                // arrives only after the service already holds Revoked.
                slowA.SetResult(RevokedAnswer(KeyA));
                await vA;
                if (mode == "обрыв") slowB.SetException(new HttpRequestException("selftest: no connection"));
                else if (mode == "429") slowB.SetResult(Http429());
                else slowB.SetResult(FromRpcError(HttpStatusCode.Unauthorized, "JWT expired", "PGRST301"));
                await vB;
                var snapB = fh.Service.Snapshot;
                var fileB = ReadFile(file);
                // Both the live snapshot and the file's rejected kind must read Revoked. A late
                // answer could otherwise undo the revocation in memory, on disk, or in both.
                r.Check(snapB.State.Kind == LicenseStateKind.Revoked
                        && fileB?.KeyRejectedKind == LicenseStateKind.Revoked,
                    $"A: «отозван», затем B (ушёл до ответа A): {mode} — остаётся «отозван» (в памяти и в файле)",
                    $"{snapB.State.Kind}; {FileInfoText(fileB)}");
            }
        }

        // ── истёкший срок; A: «действует», затем B — обрыв ──
        using (var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), true, LicenseStateKind.Expired)))
        {
            // The cache starts Expired, a day in the past. A's renewal must survive B's later
            // network failure.
            var slowA = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var slowB = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => slowA.Task);
            rig.Backend.Next(_ => slowB.Task);
            var vA = rig.Service.VerifyAsync("license-wait-timer");
            var vB = rig.Service.VerifyAsync("license-wait-focus");
            slowA.SetResult(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
            await vA;
            // The event count is taken after A settles, so only events raised by B's late failure
            // are counted against the zero expected.
            var eventsBeforeB = rig.Events.Count;
            slowB.SetException(new HttpRequestException("selftest: late network failure"));
            await vB;
            var snapB = rig.Service.Snapshot;
            r.Check(snapB.State.Kind == LicenseStateKind.ActiveOnline
                    && rig.Events.Count == eventsBeforeB,
                "срок истёк; A: «действует», затем B (ушёл до ответа A): обрыв — остаётся ActiveOnline, события «срок истёк» нет",
                $"{snapB.State.Kind}, событий +{rig.Events.Count - eventsBeforeB}");
        }

        // ── обратный порядок: обрыв раньше отказа ──
        {
            // This mirrors the first scenario with the answers reversed. B's failure arrives while
            // A is still pending, and A's revocation must still decide the outcome.
            string file = StorePath("o-reverse");
            var store = NewStore(file);
            await store.SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
            using (var fh = new FileRig(file))
            {
                var slowA = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                var slowB = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                fh.Backend.Next(_ => slowA.Task);
                fh.Backend.Next(_ => slowB.Task);
                var vA = fh.Service.VerifyAsync("active-recheck");
                var vB = fh.Service.VerifyAsync("license-wait-focus");
                slowB.SetException(new HttpRequestException("selftest: no connection"));
                // With A unanswered, B's failure must first leave the licence offline-active with
                // check "online-failed".
                var snapFirst = await vB;
                slowA.SetResult(RevokedAnswer(KeyA));
                await vA;
                var snapB = fh.Service.Snapshot;
                r.Check(snapFirst.State.Kind == LicenseStateKind.ActiveOffline
                        && snapFirst.Check == "online-failed"
                        && snapB.State.Kind == LicenseStateKind.Revoked
                        && ReadFile(file)?.KeyRejectedKind == LicenseStateKind.Revoked,
                    "B: обрыв пришёл раньше, затем A: «отозван» — итог «отозван»",
                    $"B {snapFirst.State.Kind} {snapFirst.Check} → {snapB.State.Kind}");
            }
        }
    }

    /// <summary>
    /// A trial that has ended must show the ended-trial notice and accept a pay click. A paid,
    /// non-trial answer must then close the same window. A revoked key must never enter the
    /// waiting-for-payment state.
    /// </summary>
    private static async Task CheckTrialPaymentAsync(Report r)
    {
        // ── «Ждём оплату…» и то же окно после оплаты пробного ──
        var cache = Cache(KeyA, DateTime.UtcNow.AddDays(-1), true, LicenseStateKind.Expired);
        // Setting IsTrial on an expired key is what makes TrialNotice choose the Ended variant
        // rather than a plain expiry.
        cache.License.IsTrial = true; // истёкший пробный ключ: «пробный закончился»
        using (var patchRig = new Rig(cache))
        {
            var snap0 = patchRig.Service.Snapshot;
            // The expiry passed in is the state's own date, and falls back to the licence's date
            // when the state has none.
            var viewsBefore = TrialNotice.Evaluate(
                snap0.License, snap0.State.Kind,
                snap0.State.ExpiresAt ?? snap0.License?.ExpiresAt,
                DateTime.UtcNow);
            r.Check(viewsBefore.Variant == TrialVariant.Ended,
                "пробный ключ кончился — окно «Пробный период закончился»", $"{viewsBefore.Variant}");
            var dialog = new LicenseLossWait();
            // The timestamps are relative to t0. The pay click comes 2_000 after opening, and the
            // poll interval is asked at 3_000, so 1_000 after the click.
            const long t0 = 40_000_000;
            dialog.Open(snap0.State.Kind, snap0.License?.Key, t0);
            dialog.NotePayClicked(t0 + 2_000);
            r.Check(dialog.Status == LicenseWaitStatus.WaitingPayment
                    && dialog.PollInterval(t0 + 3_000) == global::pridevio.Helpers.Constants.License.LossWaitFastInterval,
                "«Оплатить — …» пробного: «Ждём оплату…», проверки каждые 30 с");
            // The renewed answer clears IsTrial, so closing the window depends on a non-trial,
            // valid licence for the same dialog key.
            var paid = Valid(KeyA, DateTime.UtcNow.AddDays(30));
            paid.License.IsTrial = false;
            patchRig.Backend.Next(paid);
            var snapPaid = await patchRig.Service.VerifyAsync("license-wait-timer");
            r.Check(LicenseLossWait.ShouldClose(snapPaid, dialog.DialogKey)
                    && snapPaid.License?.IsTrial == false,
                "оплаченный пробный ключ — окно закрывается",
                $"{snapPaid.State.Kind} trial={snapPaid.License?.IsTrial}");
            // отозванный пробный: «Ждём оплату…» не загорается
            var revokedWait = new LicenseLossWait();
            // The pay click at t0 + 1_000 must be ignored, because a revoked key is not renewable.
            revokedWait.Open(LicenseStateKind.Revoked, KeyA, t0);
            revokedWait.NotePayClicked(t0 + 1_000);
            r.Check(!revokedWait.Renewable && revokedWait.Status == LicenseWaitStatus.None,
                "отозванный пробный — без «Ждём оплату…»");
        }
    }

    /// <summary>
    /// The same instant one hour ahead, or one minute behind, must give the same verdict whether
    /// its DateTime kind is Utc, Unspecified or Local.
    /// </summary>
    private static async Task CheckExpiryClockAsync(Report r)
    {
        // ── пояс и смещение часов ──
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        // The local offset is written out so a failure can be read against it. For example, a
        // +5:30 zone prints 5.5 through the "0.#" format.
        r.Note($"смещение пояса {offset}: при положительном старый код считал срок истёкшим на {offset.TotalHours:0.#} ч раньше");
        var hourInFuture = DateTime.UtcNow.AddHours(1);
        using (var rig = new Rig(Cache(KeyA, hourInFuture, true, LicenseStateKind.ActiveOnline)))
        {
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline,
                "срок через 1 ч (UTC) — действует", rig.Service.Snapshot.State.Kind.ToString());
        }
        using (var rig = new Rig(Cache(KeyA, DateTime.SpecifyKind(hourInFuture, DateTimeKind.Unspecified),
                   true, LicenseStateKind.ActiveOnline)))
        {
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline,
                "срок без пояса (Unspecified = UTC) через 1 ч — действует",
                rig.Service.Snapshot.State.Kind.ToString());
        }
        // DateTime.Now carries Kind Local, so this case passes only if the local stamp is
        // converted before it is compared.
        using (var rig = new Rig(Cache(KeyA, DateTime.Now.AddHours(1), true, LicenseStateKind.ActiveOnline)))
        {
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline,
                "срок в местном времени через 1 ч — действует", rig.Service.Snapshot.State.Kind.ToString());
        }
        using (var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddMinutes(-1), true, LicenseStateKind.ActiveOnline)))
        {
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.Expired,
                "срок минуту назад (UTC) — истёк", rig.Service.Snapshot.State.Kind.ToString());
        }
        using (var rig2 = new Rig(Cache(KeyA, DateTime.Now.AddMinutes(-1), true, LicenseStateKind.ActiveOnline)))
        {
            r.Check(rig2.Service.Snapshot.State.Kind == LicenseStateKind.Expired,
                "срок минуту назад (местное время) — истёк", rig2.Service.Snapshot.State.Kind.ToString());
        }
        using (var rig3 = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.Invalid)))
        {
            // The rejection carries a date one hour ahead, so the result must stay Invalid. A
            // future date cannot turn a refusal into an expiry.
            rig3.Backend.Next(new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                Message = "no",
                License = new License { Key = KeyA, ExpiresAt = DateTime.UtcNow.AddHours(1) }
            });
            var res3 = await rig3.Service.VerifyAsync("t");
            r.Check(res3.State.Kind == LicenseStateKind.Invalid,
                "отказ с датой через 1 ч (UTC) — недействителен, не «истёк»", res3.State.Kind.ToString());
        }

        // модель License
        {
            var lic = new License
            {
                IsActive = true,
                ExpiresAt = hourInFuture,
            };
            // A licence with one hour left must report 1 remaining day, which requires a part of a
            // day to count as a whole day.
            r.Check(lic.IsValid() && lic.GetRemainingDays() == 1,
                "License: срок через 1 ч — действует, остался 1 день",
                $"{lic.IsValid()} {lic.GetRemainingDays()}");
        }
        // With no end date, HasEnded is false. With an end date one second before now, it is true.
        r.Check(!LicenseClock.HasEnded(null, DateTime.UtcNow)
                && LicenseClock.HasEnded(DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow),
            "LicenseClock: без срока — не истёк; секунду назад — истёк");

        // ── отказ с датой в прошлом — вердикт лицензии, с датой в будущем — нет ──
        {
            var verdictFromPast = new LicenseBackendResult
            {
                Success = true, IsValid = false,
            };
            verdictFromPast.License = new License { ExpiresAt = DateTime.UtcNow.AddMinutes(-1) };
            // The same refusal counts as a licence verdict only when its date is already past.
            // Here that means a minute ago, against one hour ahead.
            r.Check(UsageV2Fallback.IsLicenseVerdict(verdictFromPast)
                    && !UsageV2Fallback.IsLicenseVerdict(new LicenseBackendResult
                    {
                        Success = true, IsValid = false,
                        License = new License { ExpiresAt = hourInFuture },
                    }),
                "usage v2: «срок истёк» по дате ответа — в UTC");
        }
    }
}
