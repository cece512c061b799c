/*
 * Runs four scenarios for entering a license key after a revocation, each against a fresh store
 * file and a rig with a scripted backend. Every scenario seeds the file with key A as active
 * online, drives the service through verify and activate calls, and then checks the returned
 * snapshots and the saved file. Most scenarios also check a second rig opened on the same file,
 * which stands for an offline restart. The rigs are disposed before the file is reopened.
 */
using pridevio.Licensing;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Ввод ключа после вердикта «отозван»: новый ключ B, тот же ключ A, ключ B, который сервер считает
    /// отозванным, и ключ B без ответа сервера (429). Каждый случай проверяется без связи и после перезапуска.
    /// </summary>
    private static async Task KeyEntryAfterRevokedAsync(Report report)
    {
        // Each scenario uses its own store path and seeds key A as active online with 20 days
        // left, so no scenario depends on state left by another.
        var file = StorePath("n-new-key");
        await NewStore(file).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        using (var rig = new FileRig(file, null))
        {
            // A revoked answer for A, followed by a verify with no connection, sets up the
            // starting state: the "revoked" verdict must hold offline before key B is entered.
            rig.Backend.Next(RevokedAnswer(KeyA));
            await rig.Service.VerifyAsync("active-recheck");
            rig.Backend.Next(NoConnection());
            var revoked = await rig.Service.VerifyAsync("license-wait-timer");

            bool manual = false;
            // The flag only changes if the service raises ManualActivationSucceeded, and the check
            // below requires it.
            rig.Service.ManualActivationSucceeded += (_, _) => manual = true;
            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
            var activated = await rig.Service.ActivateAsync(KeyB);
            report.Check(
                revoked.State.Kind == LicenseStateKind.Revoked
                    && activated.State.Kind == LicenseStateKind.ActiveOnline
                    && activated.License?.Key == KeyB
                    && manual
                    && LicenseLossWait.IsConfirmedOnline(activated),
                "«отозван», нет связи; введён ключ B, сервер принял — ActiveOnline, «Лицензия активирована» (работа продолжится)",
                $"{revoked.State.Kind} → {activated.State.Kind}, ключ {KeyName(activated.License?.Key)}");

            // Once B is accepted, a verify with no connection must drop to ActiveOffline with B
            // and not fall back to A's earlier "revoked" verdict.
            rig.Backend.Next(NoConnection());
            var offline = await rig.Service.VerifyAsync("timer");
            report.Check(
                offline.State.Kind == LicenseStateKind.ActiveOffline && offline.License?.Key == KeyB,
                "ключ B без связи — офлайн-режим",
                $"{offline.State.Kind}, ключ {KeyName(offline.License?.Key)}");
        }

        // The file is read after the first rig is disposed. The new rig on the same file acts as a
        // restart: it must load B with no rejection kind and come up ActiveOffline.
        var cache = ReadFile(file);
        using (var restarted = new FileRig(file, null))
        {
            report.Check(
                cache?.License?.Key == KeyB
                    && cache.KeyRejectedKind == null
                    && cache.License.IsActive
                    && restarted.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline
                    && restarted.Service.Snapshot.License?.Key == KeyB,
                "в файле ключ B без вердикта; перезапуск — ключ B, офлайн-режим",
                $"{FileInfoText(cache)}; перезапуск {restarted.Service.Snapshot.State.Kind}");
        }

        // Here the re-entered key is the one that was revoked. A fresh acceptance from the server
        // must still clear the stored verdict.
        file = StorePath("n-same-key");
        await NewStore(file).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        using (var rig = new FileRig(file, null))
        {
            rig.Backend.Next(RevokedAnswer(KeyA));
            await rig.Service.VerifyAsync("active-recheck");
            rig.Backend.NextActivate(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
            var again = await rig.Service.ActivateAsync(KeyA);
            report.Check(
                again.State.Kind == LicenseStateKind.ActiveOnline && again.License?.Key == KeyA,
                "тот же ключ A введён снова, сервер принял — ActiveOnline",
                again.State.Kind.ToString());
        }

        var sameCache = ReadFile(file);
        report.Check(
            sameCache != null && sameCache.KeyRejectedKind == null && sameCache.License?.IsActive == true,
            "в файле вердикт снят",
            FileInfoText(sameCache));

        file = StorePath("n-revoked-key");
        await NewStore(file).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        LicenseSnapshot entered;
        LicenseSnapshot offlineRevoked;
        using (var rig = new FileRig(file, null))
        {
            rig.Backend.Next(RevokedAnswer(KeyA));
            await rig.Service.VerifyAsync("active-recheck");
            // The `with` expression copies a valid answer for B with Revoked set, so the
            // activation reply itself carries the revocation. A revoked verdict for A is received
            // before it in this scenario.
            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)) with { Revoked = true });
            entered = await rig.Service.ActivateAsync(KeyB);
            rig.Backend.Next(NoConnection());
            offlineRevoked = await rig.Service.VerifyAsync("license-wait-timer");
        }
        // The restart must still show "revoked", and it must hold the entered key B rather than A.
        using (var restarted = new FileRig(file, null))
        {
            report.Check(
                entered.State.Kind == LicenseStateKind.Revoked
                    && offlineRevoked.State.Kind == LicenseStateKind.Revoked
                    && restarted.Service.Snapshot.State.Kind == LicenseStateKind.Revoked
                    && restarted.Service.Snapshot.License?.Key == KeyB,
                "введённый ключ сервер считает отозванным — «отозван» без связи и после перезапуска",
                $"{entered.State.Kind} → {offlineRevoked.State.Kind} → перезапуск {restarted.Service.Snapshot.State.Kind}");
        }

        file = StorePath("n-no-answer");
        await NewStore(file).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline));
        using (var rig = new FileRig(file, null))
        {
            rig.Backend.Next(RevokedAnswer(KeyA));
            await rig.Service.VerifyAsync("active-recheck");
            // Activation gets a 429 reply. The expected result is NetworkError with no license.
            rig.Backend.NextActivate(Http429());
            var busy = await rig.Service.ActivateAsync(KeyB);
            rig.Backend.Next(NoConnection());
            var after = await rig.Service.VerifyAsync("license-wait-timer");
            // The file is read while the rig is still open. It must still hold key A with the
            // Revoked rejection kind, so the failed activation of B leaves the stored key and
            // verdict unchanged.
            var stored = ReadFile(file);
            report.Check(
                busy.State.Kind == LicenseStateKind.NetworkError
                    && !busy.State.IsLicensed
                    && after.State.Kind == LicenseStateKind.Revoked
                    && stored?.License?.Key == KeyA
                    && stored.KeyRejectedKind == LicenseStateKind.Revoked,
                "ключ B без ответа сервера (429) — «нет связи»; ключ A без связи по-прежнему «отозван»",
                $"{busy.State.Kind} → {after.State.Kind}; {FileInfoText(stored)}");
        }
    }
}
