/*
 * Runs license-service scenarios against a scripted backend and records each outcome through
 * Report.Check. Each scenario seeds a license cache, opens a rig on it, and queues backend answers
 * with Next or NextActivate in the order the service will consume them. It then drives VerifyAsync
 * or ActivateAsync and compares three views: the in-memory snapshot, the file read back after the
 * rig is disposed, and a fresh rig opened on the same path to show what a restart loads.
 * TaskCompletionSource answers let two checks be in flight at once and finish in a chosen order.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using pridevio.Helpers;
using pridevio.Licensing;

namespace pridevio.Services;

/// <summary>
/// Self-tests for verdicts that arrive while a license check is in flight or after it:
/// a verdict about the old key against a newly activated one, a device unbound on the site,
/// suspected clock changes, revoked trial keys and the restore from the backup copy.
/// </summary>
internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Scenarios run one after another and share only the report; each passes a different name to
    /// StorePath.
    /// </summary>
    private static async Task ReviewAsync(Report r)
    {
        // These are three ways the second check Y can fail: a thrown HttpRequestException, an HTTP
        // 429 result, or a 401 RPC error with an expired JWT. In every case the revoked verdict
        // that X delivered earlier must survive Y's failure.
        foreach (string ask in new[] { "обрыв", "429", "401" })
        {
            string p = StorePath("q-act-" + ask);
            // Seeds the file with key A, 20 days left, in the ActiveOnline state, so the manual
            // activation below replaces a working key.
            await NewStore(p).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));

            LicenseSnapshot accepted;
            LicenseSnapshot after;
            using (var rig = new FileRig(p))
            {
                // The activation answer goes through NextActivate rather than Next, so it is
                // consumed by ActivateAsync and leaves the verification queue for X and Y.
                rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
                accepted = await rig.Service.ActivateAsync(KeyB);

                // RunContinuationsAsynchronously keeps SetResult from running the service's
                // continuation inline on this thread, so the awaits below decide when each answer
                // is handled.
                var slowX = new TaskCompletionSource<LicenseBackendResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var slowY = new TaskCompletionSource<LicenseBackendResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Queued in the same order as the two VerifyAsync calls below, so verify receives
                // X and focus receives Y.
                rig.Backend.Next(_ => slowX.Task);
                rig.Backend.Next(_ => slowY.Task);

                // Both checks start before either answer exists, so both are in flight for key B
                // at the same time.
                Task<LicenseSnapshot> verify = rig.Service.VerifyAsync("active-recheck");
                Task<LicenseSnapshot> focus = rig.Service.VerifyAsync("license-wait-focus");

                // X answers «отозван» for B; Y left before that answer arrived.
                slowX.SetResult(RevokedAnswer(KeyB));
                // Waiting for verify before settling Y guarantees the revoked verdict is applied
                // first; Y's failure then arrives late and must not overwrite it.
                await verify;

                if (ask == "обрыв") slowY.SetException(new HttpRequestException("selftest: no connection"));
                else if (ask == "429") slowY.SetResult(Http429());
                else slowY.SetResult(FromRpcError(HttpStatusCode.Unauthorized,
                    "JWT expired", "PGRST301"));
                await focus;

                after = rig.Service.Snapshot;
            }

            // Read after the rig is disposed, so anything the service writes on disposal is
            // included.
            LicenseCache? file = ReadFile(p);
            LicenseSnapshot onRestart;
            // A new rig on the same path loads only what was persisted; its Snapshot is the state
            // a restart would show.
            using (var restarted = new FileRig(p))
                onRestart = restarted.Service.Snapshot;
            // Passes only if activation gave ActiveOnline and the Revoked verdict for B then holds
            // in memory, in the file (key B with KeyRejectedKind Revoked) and after restart, with
            // IsLicensed false each time.
            r.Check(
                accepted.State.Kind == LicenseStateKind.ActiveOnline &&
                after.State.Kind == LicenseStateKind.Revoked && !after.State.IsLicensed &&
                file?.License?.Key == KeyB && file.KeyRejectedKind == LicenseStateKind.Revoked &&
                onRestart.State.Kind == LicenseStateKind.Revoked && !onRestart.State.IsLicensed,
                $"после ручной активации B: X «отозван», затем Y (ушёл до ответа X) — {ask}: «отозван» в памяти, в файле и после перезапуска",
                $"{accepted.State.Kind} → {after.State.Kind} licensed={after.State.IsLicensed}; {FileInfoText(file)}, ключ {KeyName(file?.License?.Key)}; перезапуск {onRestart.State.Kind}");
        }

        // This rig is built from a cache object rather than a path, so persistence is checked
        // through rig.Store.Current instead of reading a file.
        using (var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
            LicenseStateKind.ActiveOnline)))
        {
            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
            await rig.Service.ActivateAsync(KeyB);

            var slowX = new TaskCompletionSource<LicenseBackendResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var slowY = new TaskCompletionSource<LicenseBackendResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => slowX.Task);
            rig.Backend.Next(_ => slowY.Task);

            Task<LicenseSnapshot> verify = rig.Service.VerifyAsync("active-recheck");
            Task<LicenseSnapshot> focus = rig.Service.VerifyAsync("license-wait-focus");

            // Success is true but IsValid is false with DEVICE_UNBOUND: the backend did answer,
            // and the answer says the device was unbound on the site.
            slowX.SetResult(new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                FailureCode = "DEVICE_UNBOUND",
                Message = Messages.LicenseService.DeviceUnbound
            });
            await verify;

            // Y fails only after X's unbind has been applied, so a connection failure must not
            // restore the key.
            slowY.SetException(new HttpRequestException("selftest: no connection"));
            await focus;

            LicenseSnapshot unbound = rig.Service.Snapshot;
            // Unbinding is expected to remove the key entirely, leaving a default state kind, no
            // license and no stored cache. This differs from a revocation, which keeps the key and
            // marks it rejected.
            r.Check(
                unbound.State.Kind == default && unbound.License == null && rig.Store.Current == null,
                "после ручной активации B: X «отвязан на сайте», затем Y (ушёл до ответа X) — обрыв: ключа нет ни в памяти, ни в файле",
                $"{unbound.State.Kind}, ключ {KeyName(unbound.License?.Key)}, файл {(rig.Store.Current == null ? "удалён" : "есть")}");
        }

        // A late «отозван» about A arrives after B was activated by hand.
        string latePath = StorePath("q-late-revoked");
        await NewStore(latePath).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
            LicenseStateKind.ActiveOnline));

        LicenseSnapshot late;
        using (var rig = new FileRig(latePath))
        {
            var lateAnswer = new TaskCompletionSource<LicenseBackendResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The timer check for A takes this pending answer and is left waiting while B is
            // activated.
            rig.Backend.Next(_ => lateAnswer.Task);
            Task<LicenseSnapshot> timer = rig.Service.VerifyAsync("timer");

            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
            await rig.Service.ActivateAsync(KeyB);

            // The revoked verdict names key A, but the current key is now B; the service must
            // match the verdict to its key and drop it.
            lateAnswer.SetResult(RevokedAnswer(KeyA));
            await timer;
            late = rig.Service.Snapshot;
        }

        LicenseCache? lateFile = ReadFile(latePath);
        LicenseSnapshot lateRestart;
        using (var restarted = new FileRig(latePath))
            lateRestart = restarted.Service.Snapshot;
        // Expects B to be ActiveOnline in memory and stored in the file with no rejection. The
        // restart is expected to load ActiveOffline, since no backend answer has arrived for it
        // yet.
        r.Check(
            late.State.Kind == LicenseStateKind.ActiveOnline && late.License?.Key == KeyB &&
            lateFile?.License?.Key == KeyB && lateFile.KeyRejectedKind == null &&
            lateRestart.State.Kind == LicenseStateKind.ActiveOffline,
            "проверка A в пути, введён B; поздний «отозван» о ключе A не трогает B (память, файл, перезапуск)",
            $"{late.State.Kind} ключ {KeyName(late.License?.Key)}; {FileInfoText(lateFile)}; перезапуск {lateRestart.State.Kind}");

        // Suspected clock change: outages keep it, «отозван» keeps it, «действует» clears it.
        FieldInfo? suspectField = typeof(LicenseService).GetField("_timeManipulationDetected",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // The private field is looked up by reflection. If it is missing, Check records a failure
        // and the clock-change scenario is skipped instead of throwing.
        if (r.Check(suspectField != null, "LicenseService._timeManipulationDetected найден", null))
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            // Setting the flag directly puts the service into the suspected-clock-change state
            // without touching the system clock.
            suspectField!.SetValue(rig.Service, true);

            // Each Next feeds exactly one backend call, so every VerifyAsync or
            // BackgroundVerifyAsync below is preceded by its own queued answer.
            rig.Backend.Next(NoConnection());
            LicenseSnapshot offline = await rig.Service.VerifyAsync("time-changed");
            rig.Backend.Next(NoConnection());
            LicenseSnapshot offlineBackground = await BackgroundVerifyAsync(rig.Service);
            bool suspectAfterOutage = (bool)suspectField.GetValue(rig.Service)!;

            // A revoked verdict arrives while suspicion is set; the checks below require the flag
            // to stay true afterwards.
            rig.Backend.Next(RevokedAnswer(KeyA));
            LicenseSnapshot revoked = await rig.Service.VerifyAsync("time-changed");
            bool suspectAfterRevoked = (bool)suspectField.GetValue(rig.Service)!;

            rig.Backend.Next(NoConnection());
            LicenseSnapshot revokedOffline = await rig.Service.VerifyAsync("time-changed");
            rig.Backend.Next(NoConnection());
            LicenseSnapshot revokedBackground = await BackgroundVerifyAsync(rig.Service);

            // Only a valid answer is expected to clear both the stored verdict and the suspicion
            // flag.
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            LicenseSnapshot valid = await rig.Service.VerifyAsync("time-changed");
            // Negated so that true means the flag is now false; the detail text negates it back to
            // print the flag's actual value.
            bool suspectCleared = !(bool)suspectField.GetValue(rig.Service)!;

            r.Check(
                offline.State.Kind == LicenseStateKind.ActiveOffline &&
                offlineBackground.State.Kind == LicenseStateKind.ActiveOffline && suspectAfterOutage,
                "подозрение на перевод часов без вердикта — как раньше: сбой связи (и в фоне) — офлайн по монотонным часам, подозрение остаётся",
                $"{offline.State.Kind} / фон {offlineBackground.State.Kind}, suspect={suspectAfterOutage}");
            r.Check(
                revoked.State.Kind == LicenseStateKind.Revoked && suspectAfterRevoked &&
                revokedOffline.State.Kind == LicenseStateKind.Revoked &&
                revokedBackground.State.Kind == LicenseStateKind.Revoked,
                "подозрение на перевод часов: «отозван» его не снимает; без связи и в фоне — «отозван»",
                $"{revoked.State.Kind} suspect={suspectAfterRevoked} → {revokedOffline.State.Kind} / фон {revokedBackground.State.Kind}");
            r.Check(
                valid.State.Kind == LicenseStateKind.ActiveOnline && suspectCleared,
                "«действует» снимает и вердикт, и подозрение на перевод часов",
                $"{valid.State.Kind} suspect={!suspectCleared}");
        }

        // A stored verdict whose last check was 40 hours ago.
        LicenseCache oldCheck = Cache(KeyA, DateTime.UtcNow.AddDays(20), false,
            LicenseStateKind.Revoked, TimeSpan.FromHours(40));
        // The cache is built as Revoked with a last check 40 hours old. KeyRejectedKind marks it
        // as a stored server verdict, which the start and outage steps below must keep.
        oldCheck.KeyRejectedKind = LicenseStateKind.Revoked;
        string oldPath = StorePath("q-old-check");
        await NewStore(oldPath).SaveAsync(oldCheck);

        using (var rig = new FileRig(oldPath))
        {
            // Read before any verification, so it reflects only what was loaded from the file.
            LicenseSnapshot onStart = rig.Service.Snapshot;
            rig.Backend.Next(NoConnection());
            LicenseSnapshot noConnection = await rig.Service.VerifyAsync("license-gate");
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            LicenseSnapshot valid = await rig.Service.VerifyAsync("license-gate");
            rig.Backend.Next(NoConnection());
            // After the valid answer, an outage must give ActiveOffline, not Revoked: the cleared
            // verdict has to stay cleared.
            LicenseSnapshot afterOutage = await rig.Service.VerifyAsync("timer");
            r.Check(
                onStart.State.Kind == LicenseStateKind.Revoked &&
                noConnection.State.Kind == LicenseStateKind.Revoked &&
                valid.State.Kind == LicenseStateKind.ActiveOnline &&
                afterOutage.State.Kind == LicenseStateKind.ActiveOffline,
                "вердикт, последняя проверка 40 ч назад: «отозван» (запуск и без связи); «действует» — ActiveOnline, затем без связи — офлайн-режим",
                $"{onStart.State.Kind} → {noConnection.State.Kind} → {valid.State.Kind} → {afterOutage.State.Kind}");
        }

        // A revoked trial key, before and after the end of its term.
        foreach (bool ended in new[] { true, false })
        {
            // Ended uses an expiry one day in the past; the other case still has 5 days left.
            DateTime expiresAt = ended ? DateTime.UtcNow.AddDays(-1) : DateTime.UtcNow.AddDays(5);
            LicenseCache trial = Cache(KeyA, expiresAt, true, LicenseStateKind.ActiveOnline);
            trial.License.IsTrial = true;
            // The price is set only in the seeded cache; the final check requires the file to
            // still hold 290 after the revocation and the outage.
            trial.License.PriceMonthlyRub = 290;
            string trialPath = StorePath("q-trial-" + (ended ? "ended" : "active"));
            await NewStore(trialPath).SaveAsync(trial);

            LicenseSnapshot revoked;
            LicenseSnapshot offline;
            using (var rig = new FileRig(trialPath))
            {
                LicenseBackendResult answer = RevokedAnswer(KeyA);
                // The revoked answer carries the same expiry and trial flag as the stored license,
                // so the only change it brings is the verdict.
                answer.License.ExpiresAt = expiresAt;
                answer.License.IsTrial = true;
                rig.Backend.Next(answer);
                revoked = await rig.Service.VerifyAsync("active-recheck");
                rig.Backend.Next(NoConnection());
                offline = await rig.Service.VerifyAsync("license-wait-timer");
            }

            LicenseSnapshot onRestart;
            using (var restarted = new FileRig(trialPath))
                onRestart = restarted.Service.Snapshot;
            LicenseCache? file = ReadFile(trialPath);
            // An expired trial must report TrialVariant.Ended; a trial revoked early must report
            // the default variant, at runtime, offline and after restart.
            TrialVariant expected = ended ? TrialVariant.Ended : default;
            r.Check(
                revoked.State.Kind == LicenseStateKind.Revoked &&
                offline.State.Kind == LicenseStateKind.Revoked &&
                onRestart.State.Kind == LicenseStateKind.Revoked &&
                TrialVariantOf(revoked) == expected && TrialVariantOf(offline) == expected &&
                TrialVariantOf(onRestart) == expected &&
                file?.License?.PriceMonthlyRub == 290,
                $"пробный ключ отозван {(ended ? "после конца срока" : "до конца срока")}: «отозван» без связи и после перезапуска, окно пробного — {expected}",
                $"{revoked.State.Kind}/{TrialVariantOf(revoked)} → {offline.State.Kind}/{TrialVariantOf(offline)} → перезапуск {onRestart.State.Kind}/{TrialVariantOf(onRestart)}, цена {file?.License?.PriceMonthlyRub}");
        }

        // The verdict is in the file; the backup copy must not bring the key back.
        foreach (bool keepCheck in new[] { false, true })
        {
            // keepCheck selects whether only the store file is deleted or its .chk companion as
            // well before the restart.
            string bakPath = StorePath("q-bak-" + (keepCheck ? "chk" : "nochk"));
            await NewStore(bakPath).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));

            // The rig is disposed after the revoked verdict so the verdict is written before the
            // files are deleted.
            using (var rig = new FileRig(bakPath))
            {
                rig.Backend.Next(RevokedAnswer(KeyA));
                await rig.Service.VerifyAsync("active-recheck");
            }

            File.Delete(bakPath);
            // Path.ChangeExtension swaps the store path's extension for .chk to name the companion
            // file.
            if (!keepCheck)
                File.Delete(Path.ChangeExtension(bakPath, ".chk"));

            LicenseSnapshot restored;
            using (var restarted = new FileRig(bakPath))
                restored = restarted.Service.Snapshot;
            // Either an empty state or Revoked is accepted; what matters is that the restart does
            // not come back licensed.
            r.Check(
                !restored.State.IsLicensed &&
                (restored.State.Kind == default || restored.State.Kind == LicenseStateKind.Revoked),
                "вердикт в файле; удалены license.dat" + (keepCheck ? string.Empty : " и license.chk") +
                " — после перезапуска без лицензии (копия license.bak не возвращает ключ)",
                $"{restored.State.Kind} licensed={restored.State.IsLicensed}");
        }

        // The last scenario checks the reverse case: a verdict cleared by a valid answer must not
        // reappear after restart.
        string clearedPath = StorePath("q-bak-cleared");
        await NewStore(clearedPath).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
            LicenseStateKind.ActiveOnline));

        using (var rig = new FileRig(clearedPath))
        {
            rig.Backend.Next(RevokedAnswer(KeyA));
            await rig.Service.VerifyAsync("active-recheck");
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            // A valid answer after the revocation is expected to clear KeyRejectedKind, so the
            // restart loads ActiveOffline.
            await rig.Service.VerifyAsync("license-wait-timer");
        }

        LicenseSnapshot afterClear;
        using (var restarted = new FileRig(clearedPath))
            afterClear = restarted.Service.Snapshot;
        r.Check(
            afterClear.State.Kind == LicenseStateKind.ActiveOffline &&
            ReadFile(clearedPath)?.KeyRejectedKind == null,
            "вердикт снят ответом «действует» — после перезапуска офлайн-режим, в файле вердикта нет",
            $"{afterClear.State.Kind}; {FileInfoText(ReadFile(clearedPath))}");
    }
}
