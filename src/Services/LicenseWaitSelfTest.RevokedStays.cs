/*
 * Runs self-checks that a revoked licence key stays revoked when the connection is lost or the
 * server answers HTTP 429, and becomes usable again only when the server itself reports the key
 * valid. Each test queues backend answers one at a time and calls the licence service's verify
 * method. It then passes the resulting snapshot to a LicenseLossWait, which models the waiting
 * window's status and its polling clock. The file-backed test reopens the same licence file in
 * fresh rigs to show that the verdict is written, read back at start-up, and later cleared. Every
 * outcome goes through Report.Check with a description and the observed value.
 */
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services;

/// <summary>
/// Самотест ожидания оплаты: сервер «отозван, потом нет связи» не должен пускать в офлайн-режим
/// (лицензия теряется сразу); пока ключ недействителен — проверки раз в пять минут,
/// вердикт сохраняется в файл.
/// </summary>
internal static partial class LicenseWaitSelfTest
{
    /// <summary>Окно ожидания: «не действителен» → проверка ответом сервера сразу и далее раз в 5 мин.</summary>
    private static async Task TestLossWaitFlowAsync(Report r)
    {
        // The rig starts from a cached ActiveOnline licence for KeyA that expires in 20 days, so
        // any later Revoked state must come from a server answer rather than from the cache.
        using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        // This is a failed, invalid and revoked answer; the first verify must turn it into the
        // Revoked state.
        rig.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, Revoked = true, Message = "License revoked" });
        var first = await rig.Service.VerifyAsync("active-recheck");
        r.Check(first.State.Kind == LicenseStateKind.Revoked, "сервер: ключ отозван — Revoked", first.State.Kind.ToString());

        var wait = new LicenseLossWait();
        // The window's clock is a value the caller passes into every call, so polls happen exactly
        // at the chosen offsets: 300_000 and 600_000 after opening are the two timer polls.
        long now = 30_000_000;
        wait.Open(LicenseStateKind.Revoked, first.License?.Key, now);
        // Pressing pay on a revoked key must not switch the window to waiting for payment: the
        // check below expects Idle, not Renewable, and the slow poll interval.
        wait.NotePayClicked(now + 1000);
        r.Check(!wait.Renewable && wait.Status == LicenseWaitStatus.None
            && wait.PollInterval(now + 2000) == Constants.License.LossWaitSlowInterval,
            "«Лицензия недействительна»: без «Ждём оплату…», проверки раз в 5 мин", $"{wait.Status} {wait.PollInterval(now + 2000)}");
        // The revoke verdict must reach the store right after the first verify, before any
        // polling, so a restart at this point would already see it.
        r.Check(rig.Store.Current?.KeyRejectedKind == LicenseStateKind.Revoked && rig.Store.Current?.License?.IsActive == false,
            "вердикт «отозван» записан в файл лицензии, ключ в файле неактивен", $"{rig.Store.Current?.KeyRejectedKind?.ToString() ?? "нет"} active={rig.Store.Current?.License?.IsActive}");

        // 1) нет связи — снова «отозван», не офлайн
        rig.Backend.Next(_ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no connection")));
        // Each timer poll is bracketed by TryBeginPoll and EndPoll. NoteSnapshot then hands the
        // result to the window so that its status line can change.
        wait.TryBeginPoll("timer", now + 300_000);
        var offline = await rig.Service.VerifyAsync("license-wait-timer");
        wait.EndPoll();
        wait.NoteSnapshot(offline, now + 301_000);
        // online-failed means the server was not reached, yet the state stays Revoked and
        // unlicensed instead of falling back to offline use.
        r.Check(offline.State.Kind == LicenseStateKind.Revoked && !offline.State.IsLicensed && offline.Check == "online-failed",
            "отозван, затем нет связи — по-прежнему «отозван», без лицензии (раньше офлайн-режим)", $"{offline.State.Kind}, licensed={offline.State.IsLicensed}, check={offline.Check}");
        r.Check(!LicenseLossWait.ShouldClose(offline, wait.DialogKey), "отозван + нет связи — окно стоит", null);
        r.Check(wait.Status == LicenseWaitStatus.Offline,
            "строка «Нет связи…»", wait.Status.ToString());
        // CanStartWork and AutoStartBlocked both take the licensed flag and whether the window is
        // open. With the key unlicensed and the window open, neither a manual start nor an auto
        // start may proceed.
        r.Check(!LicenseLossWait.CanStartWork(offline.State.IsLicensed, true) && LicenseLossWait.AutoStartBlocked(offline.State.IsLicensed, true, false, false),
            "за открытым окном ни F9/трей, ни автозапуск не запускают работу", null);

        // 2) сервер перегружен (429) — не офлайн, окно стоит, следующий опрос через 2 мин
        rig.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_429", Message = "Too many requests" });
        // The 429 answer carries no Revoked flag, but it must be treated like a lost connection,
        // so the earlier verdict stands.
        wait.TryBeginPoll("timer", now + 600_000);
        var overloaded = await rig.Service.VerifyAsync("license-wait-timer");
        wait.EndPoll();
        wait.NoteSnapshot(overloaded, now + 601_000);
        // The next poll must not yet be due 119_000 after the snapshot, one step short of the
        // two-minute wait the message names, so a busy server is not retried at once.
        r.Check(overloaded.State.Kind == LicenseStateKind.Revoked && !overloaded.State.IsLicensed
            && overloaded.Check == "online-failed" && !LicenseLossWait.ShouldClose(overloaded, wait.DialogKey)
            && wait.Status == LicenseWaitStatus.Offline
            && !wait.IsPollDue("timer", now + 601_000 + 119_000),
            "429 при отозванном ключе — «отозван», окно стоит, «Нет связи…», следующая проверка через 2 мин",
            $"{overloaded.State.Kind} {overloaded.Check} → {wait.Status}");
        r.Check(rig.Store.Current?.KeyRejectedKind == LicenseStateKind.Revoked,
            "после обрыва и 429 вердикт в файле тот же", rig.Store.Current?.KeyRejectedKind?.ToString() ?? "нет");

        // 3) сервер: «действует» — перепроверка ответом сервера закрывает окно
        rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
        // This verify is not bracketed by the window's poll calls; ShouldClose is judged from the
        // snapshot and the dialog key alone.
        var later = await rig.Service.VerifyAsync("license-wait-timer");
        r.Check(LicenseLossWait.ShouldClose(later, wait.DialogKey), "ключ снова действует (ответ сервера) — окно закрывается", $"{later.State.Kind} {later.Check}");
        // A valid server answer must clear KeyRejectedKind and mark the stored key active again.
        r.Check(rig.Store.Current?.KeyRejectedKind == null && rig.Store.Current?.License?.IsActive == true
            && rig.Store.Current?.StateKind == LicenseStateKind.ActiveOnline,
            "в файле вердикт снят, ключ активен (ActiveOnline)", $"{rig.Store.Current?.KeyRejectedKind?.ToString() ?? "нет"} active={rig.Store.Current?.License?.IsActive} {rig.Store.Current?.StateKind}");

        // 4) после «действует» обрыв связи — снова обычный офлайн-режим
        rig.Backend.Next(_ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no connection")));
        // Once the verdict is cleared, a lost connection gives ActiveOffline and licensed again,
        // so the block holds only while the verdict stands.
        var afterOutage = await rig.Service.VerifyAsync("active-recheck");
        r.Check(afterOutage.State.Kind == LicenseStateKind.ActiveOffline && afterOutage.State.IsLicensed,
            "после «действует» обрыв связи — офлайн-режим, как раньше", afterOutage.State.Kind.ToString());
    }

    /// <summary>Отозван (сервер, потом нет связи): без лицензии и на старте, и после перезапуска по файлу.</summary>
    private static async Task TestNoBypassAndPersistAsync(Report r)
    {
        // A real licence file is used so the verdict can be checked across separate FileRig
        // instances, each of which loads the file when created.
        var path = StorePath("k-revoked");
        var store = NewStore(path);
        await store.SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        using (var rig = new FileRig(path))
        {
            // When loaded from the file with no server answer, the active key starts as
            // ActiveOffline.
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline, "запуск с действующим ключом — офлайн-режим по файлу", rig.Service.Snapshot.State.Kind.ToString());
            rig.Backend.Next(RevokedAnswer(KeyA));
            var onlineNow = await rig.Service.VerifyAsync("active-recheck");
            // A revoked answer followed by a lost connection repeats the first test's sequence
            // against the file-backed service.
            rig.Backend.Next(NoConnection());
            var offlineNow = await rig.Service.VerifyAsync("license-wait-timer");
            r.Check(onlineNow.State.Kind == LicenseStateKind.Revoked && offlineNow.State.Kind == LicenseStateKind.Revoked && !offlineNow.State.IsLicensed,
                "сервер: «отозван», затем нет связи — «отозван», без лицензии", $"{onlineNow.State.Kind} → {offlineNow.State.Kind} {offlineNow.Check}");
        }

        // The file is read after the rig is disposed, so the verdict is checked as saved data
        // rather than as the service's memory.
        var cache = ReadFile(path);
        r.Check(cache?.KeyRejectedKind == LicenseStateKind.Revoked && cache.License?.IsActive == false,
            "файл лицензии (AES): вердикт «отозван», ключ неактивен", FileInfoText(cache));

        using (var rig = new FileRig(path))
        {
            var snapshot = rig.Service.Snapshot;
            // On restart with no server call, the verdict from the file alone (Check is "cache")
            // gives Revoked and a hard loss.
            r.Check(snapshot.State.Kind == LicenseStateKind.Revoked && !snapshot.State.IsLicensed && snapshot.State.IsHardLoss && snapshot.Check == "cache",
                "перезапуск: по файлу сразу «отозван» — без лицензии, работа и печать остановлены", $"{snapshot.State.Kind} {snapshot.Check}");

            var wait = new LicenseLossWait();
            long now = 70_000_000;
            // The restarted window is opened from the snapshot itself, which is passed as the
            // extra argument.
            wait.Open(snapshot.State.Kind, snapshot.License?.Key, now, snapshot);
            rig.Backend.Next(NoConnection());
            var still = await rig.Service.VerifyAsync("license-wait-timer");
            wait.NoteSnapshot(still, now + 1000);
            r.Check(still.State.Kind == LicenseStateKind.Revoked && still.Check == "online-failed"
                && !LicenseLossWait.ShouldClose(still, wait.DialogKey) && wait.Status == LicenseWaitStatus.Offline,
                "после перезапуска нет связи — «отозван», окно «Лицензия недействительна» стоит, «Нет связи…»",
                $"{still.State.Kind} {still.Check} → {wait.Status}");

            // сервер перегружен (429) — по-прежнему «отозван», окно стоит
            rig.Backend.Next(Http429());
            var busy = await rig.Service.VerifyAsync("license-wait-timer");
            r.Check(busy.State.Kind == LicenseStateKind.Revoked && busy.Check == "online-failed"
                && !LicenseLossWait.ShouldClose(busy, wait.DialogKey),
                "429 — по-прежнему «отозван», окно стоит", $"{busy.State.Kind} {busy.Check}");

            // фоновая проверка не закрывает, а снова идёт на сервер
            var before = rig.Backend.VerifyCalls;
            rig.Backend.Next(NoConnection());
            // A background verify must still reach the backend while the key is revoked, counted
            // as exactly one more call, and with no connection it must leave the state Revoked.
            var bg = await BackgroundVerifyAsync(rig.Service);
            r.Check(rig.Backend.VerifyCalls == before + 1 && bg.State.Kind == LicenseStateKind.Revoked,
                "фоновая проверка при «отозван» идёт на сервер; без ответа — «отозван»", $"запросов +{rig.Backend.VerifyCalls - before}, {bg.State.Kind}");

            // но когда сервер сам отвечает «действует» — окно закрывается
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            // Only a valid server answer turns the restarted rig back to ActiveOnline and lets
            // ShouldClose return true.
            var revived = await rig.Service.VerifyAsync("license-wait-timer");
            r.Check(revived.State.Kind == LicenseStateKind.ActiveOnline && LicenseLossWait.ShouldClose(revived, wait.DialogKey),
                "сервер: «действует» — ActiveOnline, окно закрывается само", $"{revived.State.Kind} {revived.Check}");
        }

        // Reading the file again confirms that the cleared verdict and the ActiveOnline state were
        // saved, not just held in the service.
        cache = ReadFile(path);
        r.Check(cache?.KeyRejectedKind is null && cache?.License?.IsActive == true && cache?.StateKind == LicenseStateKind.ActiveOnline,
            "файл: вердикт снят, ключ активен", FileInfoText(cache));

        using (var rig = new FileRig(path))
        {
            var snapshot = rig.Service.Snapshot;
            rig.Backend.Next(NoConnection());
            // A third start from the cleared file behaves like an ordinary active key: both the
            // start snapshot and the failed verify give ActiveOffline.
            var offline = await rig.Service.VerifyAsync("timer");
            r.Check(snapshot.State.Kind == LicenseStateKind.ActiveOffline && offline.State.Kind == LicenseStateKind.ActiveOffline,
                "перезапуск после «действует», нет связи — обычный офлайн-режим", $"{snapshot.State.Kind} → {offline.State.Kind}");
        }
    }

}
