/*
 * Drives the licence service through scripted backend answers and restarts, and records in the
 * report whether each outcome survives lost connections and a fresh start. For every case it
 * writes a cache file to its own path, opens a FileRig on that path, calls Backend.Next before
 * each VerifyAsync call, then disposes the rig and opens a new one on the same path to act as a
 * restart. The checks compare state kinds, messages and licensed flags across the snapshots taken
 * along the way. Where no verdict may be stored, they also read the file back to confirm that
 * KeyRejectedKind stayed empty. The Cache, NoConnection, Http429 and RevokedAnswer helpers build
 * the seeded files and canned answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Runs three groups in turn: answers that must fix a rejected kind for good, the
    /// DEVICE_UNBOUND answer that must remove the file, and answers that are not a verdict about
    /// the key and must fall back to offline mode.
    /// </summary>
    private static async Task VerdictKindsAsync(Report r)
    {
        (string Name, Func<LicenseBackendResult> Answer, LicenseStateKind Kind)[] cases =
        {
            ("ответ valid=false, revoked=true (ключ отозван)", () => RevokedAnswer(KeyA),
                LicenseStateKind.Revoked),
            ("ответ valid=true, revoked=true", () =>
                Valid(KeyA, DateTime.UtcNow.AddDays(20)) with { Revoked = true },
                LicenseStateKind.Revoked),
            ("ошибка с признаком revoked", () => new LicenseBackendResult
            {
                Success = false,
                IsValid = false,
                Revoked = true,
                Message = "License revoked",
            }, LicenseStateKind.Revoked),
            ("ошибка RPC «License revoked»", ()
                => FromRpcError(HttpStatusCode.BadRequest, "License revoked", "P0001"),
                LicenseStateKind.Invalid),
            ("ошибка RPC «License bound to another device» (ключ на другом ПК)", ()
                => FromRpcError(HttpStatusCode.BadRequest, "License bound to another device", "P0001"),
                LicenseStateKind.Revoked),
            ("ошибка RPC «License already bound» (активирован на другом ПК)", ()
                => FromRpcError(HttpStatusCode.BadRequest, "License already bound", "P0001"),
                LicenseStateKind.Invalid),
            ("ошибка RPC «License not found» (ключа нет)", ()
                => FromRpcError(HttpStatusCode.BadRequest, "License not found", "P0001"),
                LicenseStateKind.Invalid),
            ("ошибка RPC «Invalid license key»", ()
                => FromRpcError(HttpStatusCode.BadRequest, "Invalid license key", "P0001"),
                LicenseStateKind.Invalid),
            ("ответ valid=false «привязан к другому устройству»", () => new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                Message = Messages.LicenseDeviceMismatch,
                License = new License { Key = KeyA, ExpiresAt = DateTime.UtcNow.AddDays(20) },
            }, LicenseStateKind.Invalid),
            ("ответ valid=false без причины (ключ отключён)", () => new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                Message = Messages.LicenseInvalid,
                License = new License { Key = KeyA, ExpiresAt = DateTime.UtcNow.AddDays(20) },
            }, LicenseStateKind.Invalid),
        };
        // The counter is shared by both loops. The ten cases above use l-1 to l-10, and the later
        // loop starts at l-not-11, so no case ever opens a file left by another.
        int n = 0;
        foreach ((string name, Func<LicenseBackendResult> answer, LicenseStateKind kind) in cases)
        {
            // Every case starts from an active, online-checked cache that expires in 20 days, so
            // any rejected kind can only come from the scripted answer.
            string path = StorePath("l-" + (++n));
            await NewStore(path).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            LicenseSnapshot verdict, offline, restart, stillOffline;
            using (FileRig rig = new(path))
            {
                // The first call gets the case's answer. The second gets a connection failure, to
                // show that losing the network does not soften the verdict.
                rig.Backend.Next(answer());
                verdict = await rig.Service.VerifyAsync("active-recheck");
                rig.Backend.Next(NoConnection());
                offline = await rig.Service.VerifyAsync("timer");
            }
            // A new rig on the same path stands for a restart. Its Snapshot is read before any
            // call, so it reflects only what was restored from the file.
            using (FileRig restarted = new(path))
            {
                restart = restarted.Service.Snapshot;
                restarted.Backend.Next(NoConnection());
                stillOffline = await restarted.Service.VerifyAsync("timer");
            }

            // The kind must match the expected one at all four points, none may be licensed, and
            // the offline and restored messages must equal the first verdict's text. The message
            // after the second dropped connection is not compared.
            bool kept = verdict.State.Kind == kind && offline.State.Kind == kind
                && restart.State.Kind == kind && stillOffline.State.Kind == kind
                && !offline.State.IsLicensed && !restart.State.IsLicensed
                && !stillOffline.State.IsLicensed
                && offline.State.Message == verdict.State.Message
                && restart.State.Message == verdict.State.Message;
            // The detail text traces the kinds in order, so a failed case shows at which step the
            // kind changed.
            r.Check(kept, name + ": " + kind + " — без связи и после перезапуска тот же вид и "
                + "текст, без лицензии",
                verdict.State.Kind + " → нет связи " + offline.State.Kind + " → перезапуск "
                + restart.State.Kind + " → нет связи " + stillOffline.State.Kind);
        }

        // Привязки нет (старый кэш, но в ящике уже DEVICE_UNBOUND): файл снят, как в
        // обычной проверке; после перезапуска — ввод ключа, как при новом ПК.
        string unbound = StorePath("l-unbound");
        await NewStore(unbound).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
            LicenseStateKind.ActiveOnline));
        LicenseSnapshot unboundVerdict;
        using (FileRig rig = new(unbound))
        {
            // This answer carries a failure code and no License object, unlike the valid=false
            // answers in the first group.
            rig.Backend.Next(new LicenseBackendResult
            {
                Success = true,
                IsValid = false,
                FailureCode = "DEVICE_UNBOUND",
                Message = Messages.LicenseService.DeviceUnbound,
            });
            unboundVerdict = await rig.Service.VerifyAsync("active-recheck");
        }
        using (FileRig restarted = new(unbound))
        {
            // The check passes only if both the verdict and the restored snapshot are NotActive
            // and no file is left at the path.
            r.Check(unboundVerdict.State.Kind == LicenseStateKind.NotActivated
                && restarted.Service.Snapshot.State.Kind == LicenseStateKind.NotActivated
                && !File.Exists(unbound), "отвязан на сайте (DEVICE_UNBOUND): файл удалён, после "
                + "перезапуска — ввод ключа (как раньше)",
                unboundVerdict.State.Kind + " → перезапуск " + restarted.Service.Snapshot.State.Kind
                + ", файл " + (File.Exists(unbound) ? "есть" : "удалён"));
        }

        // Не вердикт о ключе — ответ шлюза (401/403/404), HTTP 429, пустой ответ, обрыв
        // связи и 503: без связи и после перезапуска — офлайн-режим (как раньше), и
        // кэш остаётся без вердикта.
        (string Name, Func<string, Task<LicenseBackendResult>> Answer, LicenseStateKind Kind)[] notKeyCases =
        {
            ("401 (шлюз, ключ API)", _ => Task.FromResult(FromRpcError(
                    HttpStatusCode.Unauthorized, "JWT expired", "PGRST301")),
                LicenseStateKind.Invalid),
            ("403 (права, подпись запроса)", _ => Task.FromResult(FromRpcError(
                    HttpStatusCode.Forbidden, "permission denied", "42501")),
                LicenseStateKind.Invalid),
            ("404 (функции на сервере нет)", _ => Task.FromResult(FromRpcError(
                    HttpStatusCode.NotFound, "Could not find the function", "PGRST202")),
                LicenseStateKind.Invalid),
            ("429", _ => Task.FromResult(Http429()), LicenseStateKind.ActiveOffline),
            ("503", _ => Task.FromResult(FromRpcError(
                    HttpStatusCode.ServiceUnavailable, "Service unavailable", null)),
                LicenseStateKind.ActiveOffline),
            ("пустой ответ", _ => Task.FromResult(new LicenseBackendResult
                {
                    Success = false,
                    IsValid = false,
                    FailureCode = "no_response",
                    Message = Messages.ServerIncorrectResponse,
                }), LicenseStateKind.ActiveOffline),
            ("обрыв связи", NoConnection(), LicenseStateKind.ActiveOffline),
        };
        // These answers are Func<string, Task<…>>, so NoConnection() fits the list as it is. The
        // others ignore the argument and wrap a result in Task.FromResult.
        foreach ((string name, Func<string, Task<LicenseBackendResult>> answer, LicenseStateKind kind)
            in notKeyCases)
        {
            // The counter continues from the first group, so the first path here is l-not-11.
            string path = StorePath("l-not-" + (++n));
            await NewStore(path).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            LicenseSnapshot restart, offline;
            using (FileRig rig = new(path))
            {
                rig.Backend.Next(answer);
                // Despite its name, restart holds the first verdict. The gateway errors 401, 403
                // and 404 expect Invalid here, while 429, 503, an empty answer and a dropped link
                // expect ActiveOffline.
                restart = await rig.Service.VerifyAsync("active-recheck");
                rig.Backend.Next(NoConnection());
                offline = await rig.Service.VerifyAsync("timer");
            }
            LicenseSnapshot restartedSnapshot;
            using (FileRig afterRestart = new(path))
                restartedSnapshot = afterRestart.Service.Snapshot;
            // If ReadFile returns null, the ?. operator makes the KeyRejectedKind condition true
            // as well.
            LicenseCache? cache = ReadFile(path);
            // Whatever the first kind was, both the later offline call and the restored snapshot
            // must be ActiveOffline, and the file must hold no rejected kind.
            r.Check(restart.State.Kind == kind && offline.State.Kind == LicenseStateKind.ActiveOffline
                && restartedSnapshot.State.Kind == LicenseStateKind.ActiveOffline
                && cache?.KeyRejectedKind is null,
                name + ": не вердикт о ключе — " + kind + ", затем без связи и после перезапуска "
                + "офлайн-режим (как раньше)",
                restart.State.Kind + " → " + offline.State.Kind + " → перезапуск "
                + restartedSnapshot.State.Kind + "; " + FileInfoText(cache));
        }
    }

    private static async Task OfflineAsBeforeAsync(Report r)
    {
        // need is the time allowed without a server check, and grace is the extra margin after it.
        // Both come from Constants.License, so the cases below follow whatever values are
        // configured.
        TimeSpan need = Constants.License.MaxOfflineWithoutCheck;
        TimeSpan grace = Constants.License.OfflineGracePeriod;
        r.Note($"Constants.License: без проверки на сервере {need.TotalHours:0} ч, затем запас "
            + $"{grace.TotalHours:0} ч; проверка раз в {Constants.License.CheckInterval.TotalHours:0} ч");
        // The policy takes the check interval, the grace and the limit in that order, and it is
        // given to both rigs so that startup and the restart judge elapsed time the same way.
        LicensePolicy policy = new(Constants.License.CheckInterval, grace, need);

        // Действующий ключ без связи: офлайн, затем запас, затем «недействительна» —
        // как раньше; вердикта нет.
        (string, TimeSpan, LicenseStateKind)[] offlineBlocks =
        {
            ("проверка была 10 мин назад", TimeSpan.FromMinutes(10), LicenseStateKind.ActiveOffline),
            ("за час до предела", need - TimeSpan.FromHours(1), LicenseStateKind.ActiveOffline),
            ("предел прошёл час назад — запас", need + TimeSpan.FromHours(1),
                LicenseStateKind.OfflineGrace),
            ("предел и запас прошли", need + grace + TimeSpan.FromHours(1), LicenseStateKind.Invalid),
        };
        // With limit N and grace G, the cases land at 10 minutes (ActiveOffline), N − 1 h
        // (ActiveOffline), N + 1 h (OfflineGrace) and N + G + 1 h (Invalid). Each sits one hour
        // away from a boundary.
        int n = 0;
        foreach ((string name, TimeSpan sinceCheck, LicenseStateKind want) in offlineBlocks)
        {
            string path = StorePath("m-" + (++n));
            // sinceCheck backdates LastOnlineCheck, CachedAtUtc and LastOnlineCheckUtc by the same
            // amount, so all of the file's timestamps agree on how long ago the check was.
            await NewStore(path).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline, sinceCheck));
            LicenseSnapshot start, offline;
            using (FileRig rig = new(path, policy))
            {
                // The snapshot is taken before any call, so the expected kind must already follow
                // from the file's timestamps at startup.
                start = rig.Service.Snapshot;
                rig.Backend.Next(NoConnection());
                offline = await rig.Service.VerifyAsync("timer");
            }
            LicenseSnapshot restarted;
            using (FileRig afterRestart = new(path, policy))
                restarted = afterRestart.Service.Snapshot;
            LicenseCache? cache = ReadFile(path);
            // All three snapshots must show the same kind, and no rejected kind may be written to
            // the file, because this is only elapsed time and not a verdict about the key.
            r.Check(start.State.Kind == want && offline.State.Kind == want
                && restarted.State.Kind == want && cache?.KeyRejectedKind is null,
                "действующий ключ, " + name + "; нет связи и перезапуск — " + want + " (как раньше)",
                start.State.Kind + " → " + offline.State.Kind + " → " + restarted.State.Kind);
        }

        // Сервер: «срок истёк» — без связи, при 429 и после перезапуска «Срок лицензии
        // истёк», вердикта о ключе нет.
        {
            // The server answer comes from Rejected with an expiry one day in the past. Expired
            // must then hold through a dropped link, a 429 and a restart, without being stored as
            // a key verdict.
            string path = StorePath("m-expired");
            await NewStore(path).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            LicenseSnapshot start, offline, died;
            using (FileRig rig = new(path))
            {
                rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
                start = await rig.Service.VerifyAsync("active-recheck");
                rig.Backend.Next(NoConnection());
                // These calls use the "license-wait-timer" reason instead of "timer".
                offline = await rig.Service.VerifyAsync("license-wait-timer");
                rig.Backend.Next(Http429());
                died = await rig.Service.VerifyAsync("license-wait-timer");
            }
            LicenseSnapshot restarted;
            using (FileRig afterRestart = new(path))
                restarted = afterRestart.Service.Snapshot;
            LicenseCache? cache = ReadFile(path);
            r.Check(start.State.Kind == LicenseStateKind.Expired
                && offline.State.Kind == LicenseStateKind.Expired && died.State.Kind == LicenseStateKind.Expired
                && restarted.State.Kind == LicenseStateKind.Expired && cache?.KeyRejectedKind is null,
                "сервер: «срок истёк»; нет связи, 429, перезапуск — «Срок лицензии истёк» (как "
                + "раньше), вердикта нет", start.State.Kind + " → " + offline.State.Kind + " → "
                + died.State.Kind + " → перезапуск " + restarted.State.Kind + "; " + FileInfoText(cache));
        }

        // «Отозван», затем сервер: «срок истёк» — вердикт снят; без связи и после
        // перезапуска — «Срок лицензии истёк».
        {
            // The order is needed: the revoked verdict is set first, so that the following expired
            // answer is shown to clear it. Here offline holds the revoked result and start holds
            // the expired one.
            string path = StorePath("m-revoked-expired");
            await NewStore(path).SaveAsync(Cache(KeyA, DateTime.UtcNow.AddDays(20), true,
                LicenseStateKind.ActiveOnline));
            LicenseSnapshot start, offline, died;
            using (FileRig rig = new(path))
            {
                rig.Backend.Next(RevokedAnswer(KeyA));
                offline = await rig.Service.VerifyAsync("active-recheck");
                rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
                start = await rig.Service.VerifyAsync("license-wait-timer");
                rig.Backend.Next(NoConnection());
                died = await rig.Service.VerifyAsync("license-wait-timer");
            }
            LicenseSnapshot restarted;
            using (FileRig afterRestart = new(path))
                restarted = afterRestart.Service.Snapshot;
            LicenseCache? cache = ReadFile(path);
            r.Check(offline.State.Kind == LicenseStateKind.Revoked
                && start.State.Kind == LicenseStateKind.Expired
                && died.State.Kind == LicenseStateKind.Expired
                && restarted.State.Kind == LicenseStateKind.Expired
                && cache?.KeyRejectedKind is null,
                "«отозван», затем сервер: «срок истёк» — вердикт снят; без связи и после перезапуска "
                + "«Срок лицензии истёк»", offline.State.Kind + " → " + start.State.Kind + " → "
                + died.State.Kind + " → перезапуск " + restarted.State.Kind);
        }
        {
            // Вердикт «отозван» в кэше, срок по кэшу уже прошёл: после запуска — «отозван».
            LicenseCache rejected = Cache(KeyA, DateTime.UtcNow.AddHours(-1), false,
                LicenseStateKind.Revoked);
            // The verdict is written straight into the file, next to an expiry one hour in the
            // past and an inactive licence. Startup must then report Revoked rather than an
            // expiry.
            rejected.KeyRejectedKind = LicenseStateKind.Revoked;
            rejected.KeyRejectedMessage = "selftest: revoked";
            string path = StorePath("m-revoked-past");
            await NewStore(path).SaveAsync(rejected);
            using (FileRig rig = new(path))
            {
                // Only the snapshot restored at startup is checked, and no backend answer is
                // queued.
                r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.Revoked,
                    "вердикт «отозван», срок по кэшу уже прошёл — «отозван»",
                    rig.Service.Snapshot.State.Kind.ToString());
            }
        }
    }

    /// <summary>
    /// Parses the JSON and returns the names of the root object's properties. EnumerateObject
    /// throws if the root is not an object.
    /// </summary>
    private static string[] TopLevelNames(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Ordinal sorting makes the array independent of culture and of property order in the
        // text, so two results can be compared element by element.
        return document.RootElement.EnumerateObject().Select(p => p.Name)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    // ---- стенд ----

    private static LicenseCache Cache(string key, DateTime? expiresAt, bool active,
        LicenseStateKind kind, TimeSpan? sinceCheck = null) => new()
    {
        License = new License
        {
            Key = key,
            DeviceId = Device,
            ActivatedAt = DateTime.UtcNow.AddDays(-30),
            ExpiresAt = expiresAt,
            IsActive = active,
            LastOnlineCheck = DateTime.UtcNow - (sinceCheck ?? TimeSpan.FromMinutes(10)),
        },
        StateKind = kind,
        CachedAtUtc = DateTime.UtcNow - (sinceCheck ?? TimeSpan.FromMinutes(10)),
        LastOnlineCheckUtc = DateTime.UtcNow - (sinceCheck ?? TimeSpan.FromMinutes(10)),
    };

    /// <summary>
    /// The returned function ignores its argument and returns a faulted task instead of throwing,
    /// so the HttpRequestException surfaces only when the service awaits the call.
    /// </summary>
    private static Func<string, Task<LicenseBackendResult>> NoConnection()
        => _ => Task.FromException<LicenseBackendResult>(
            new HttpRequestException("selftest: no connection"));

    /// <summary>
    /// Models a rate-limited reply: Success and IsValid are false, the failure code is http_429,
    /// and no License is attached.
    /// </summary>
    private static LicenseBackendResult Http429() => new()
    {
        Success = false,
        IsValid = false,
        FailureCode = "http_429",
        Message = "Too many requests",
    };

    /// <summary>
    /// Success is true while IsValid is false and Revoked is true, so the server answered but
    /// rejected the key. The attached licence is inactive and expires in 20 days, which keeps the
    /// revocation apart from an expiry.
    /// </summary>
    private static LicenseBackendResult RevokedAnswer(string key) => new()
    {
        Success = true,
        IsValid = false,
        Revoked = true,
        Message = Messages.LicenseRevoked(null),
        License = new License { Key = key, DeviceId = Device, ExpiresAt = DateTime.UtcNow.AddDays(20),
            IsActive = false },
    };
}
