/*
 * Drives the licence service through a test rig whose backend answers are queued in advance, some
 * held open by task completion sources, so that checks, resets and activations can be interleaved
 * in a chosen order. Each block builds its own rig from a cached licence and starts a check that
 * stays waiting. It then does something newer, releases the old answer, and compares the service
 * snapshot, raised events and store contents with what the newer step left. Blocks run one after
 * another and share nothing but the constants KeyA and KeyB.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using pridevio.Licensing;

namespace pridevio.Services;

/// <summary>
/// Проверка ожидания сервера: поздний ответ сервера не должен вернуть ожидателям состояние
/// старее уже применённого — ни после более свежей проверки, ни после сброса или активации.
/// </summary>
internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Each using block disposes its rig before the next scenario builds a new one, so the
    /// scenarios run strictly one after another.
    /// </summary>
    private static async Task StaleAnswersAsync(Report r)
    {
        // 1. Фоновая проверка ещё ждёт сервер, а более свежая уже получила «действует».
        //    Поздний ответ фоновой проверки не должен отменить более свежий ответ.
        {
            // Key A is cached as Expired with a server check recorded and an expiry one day ago,
            // so an applied Valid answer visibly changes the state.
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired));
            // RunContinuationsAsynchronously makes the waiting check resume separately instead of
            // inline inside the later SetResult call.
            var late = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first queued answer is the still-open task, so the first check to reach the
            // backend waits on it, and the Valid answer goes to the second.
            rig.Backend.Next(_ => late.Task);
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
            // Not awaited: this check stays suspended on the open task while the next one
            // completes.
            var timer = rig.Service.VerifyAsync("timer");
            var fresh = await rig.Service.VerifyAsync("license-wait-focus");
            r.Check(fresh.State.Kind == LicenseStateKind.ActiveOnline, "свежий ответ «действует» применён", fresh.State.Kind.ToString());
            // The counts are taken after the fresh answer, so anything the late answer adds shows
            // as a nonzero difference, such as events +1.
            var eventsTook = rig.Events.Count;
            var savesTook = rig.Store.Saves;
            // The late Rejected answer with yesterday's expiry would turn the state back to
            // Expired if it were applied.
            late.SetResult(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            var stale = await timer;
            r.Check(stale.State.Kind == LicenseStateKind.ActiveOnline && rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOnline,
                "поздний «срок истёк» отброшен: состояние осталось ActiveOnline", rig.Service.Snapshot.State.Kind.ToString());
            // Dropping the returned state is not enough, because the late answer must also raise
            // no event and write nothing to the store.
            r.Check(rig.Events.Count == eventsTook && rig.Store.Saves == savesTook,
                "по позднему ответу нет ни события, ни записи в файл",
                $"событий +{rig.Events.Count - eventsTook}, записей +{rig.Store.Saves - savesTook}");
        }

        // 2. Поздний сбой связи не портит итог, полученный более свежей проверкой.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired));
            var late = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => late.Task);
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
            var timer = rig.Service.VerifyAsync("timer");
            await rig.Service.VerifyAsync("license-wait-timer");
            // A faulted task stands for a network error that arrives after the fresher online
            // result, so the snapshot must keep Check equal to online.
            late.SetException(new HttpRequestException("selftest: late network failure"));
            await timer;
            var after = rig.Service.Snapshot;
            r.Check(after.State.Kind == LicenseStateKind.ActiveOnline && after.Check == "online",
                "поздний сбой связи отброшен", $"{after.State.Kind} {after.Check}");
        }

        // 3. Два последовательных запроса не смешиваются: оба ответа разобраны, итог —
        //    по второму.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired));
            // Each check here awaits its answer before the next one starts, so Rejected goes to
            // the first and Valid to the second, giving Expired and then ActiveOnline.
            rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
            var first = await rig.Service.VerifyAsync("a");
            var second = await rig.Service.VerifyAsync("b");
            r.Check(first.State.Kind == LicenseStateKind.Expired && second.State.Kind == LicenseStateKind.ActiveOnline,
                "ответы по порядку применяются оба", $"{first.State.Kind} → {second.State.Kind}");
        }

        // 4. Сброс лицензии во время ожидания сервера: ответ «действует» её не вернёт.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), active: true, LicenseStateKind.ActiveOnline));
            var late = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => late.Task);
            var timer = rig.Service.VerifyAsync("timer");
            // The reset completes while the timer check still waits, so the later Valid answer for
            // key A arrives after that licence is gone.
            await rig.Service.ResetAsync();
            late.SetResult(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            await timer;
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.NotActivated && rig.Service.Snapshot.License == null,
                "после сброса поздний «действует» не возвращает лицензию", rig.Service.Snapshot.State.Kind.ToString());
        }

        // 5. Активация нового ключа во время ожидания проверки: поздний «срок истёк» по
        //    прежнему ключу её не перекрывает.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired));
            var late = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => late.Task);
            var timer = rig.Service.VerifyAsync("timer");
            // The activation answer is queued through NextActivate, apart from the held-open check
            // answer, so activating key B does not wait on it.
            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
            var activate = await rig.Service.ActivateAsync(KeyB);
            // This answer concerns the replaced key A, and applying it would overwrite key B's
            // ActiveOnline state.
            late.SetResult(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            await timer;
            r.Check(activate.State.Kind == LicenseStateKind.ActiveOnline
                    && rig.Service.Snapshot.License?.Key == KeyB
                    && rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOnline,
                "активация нового ключа не перекрыта поздним ответом о прежнем",
                $"{rig.Service.Snapshot.State.Kind} ключ {(rig.Service.Snapshot.License?.Key == KeyB ? "новый" : "прежний")}");
        }

        // 6. Сброс и активация во время сборки запроса проверки: её ответ не возвращает
        //    прежний ключ ни в память, ни в файл.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), active: true, LicenseStateKind.ActiveOnline));
            // The hook runs a reset from inside the check after the cache has been copied, so the
            // request carries key A while the licence is already cleared.
            rig.Service.SelfTestAfterCacheCopy = () => rig.Service.ResetAsync();
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            await rig.Service.VerifyAsync("timer");
            // rig.Store.Current must also be null, so the accepted answer must not write key A
            // back to the file.
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.NotActivated
                    && rig.Service.Snapshot.License == null
                    && rig.Store.Current == null,
                "сброс во время сборки запроса проверки — её «действует» не возвращает ключ ни в память, ни в файл",
                $"{rig.Service.Snapshot.State.Kind}, файл {(rig.Store.Current == null ? "удалён" : "есть")}");
        }
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired));
            // The activation answer must be queued before the hook fires, because the hook
            // activates key B in the middle of the check.
            rig.Backend.NextActivate(Valid(KeyB, DateTime.UtcNow.AddDays(30)));
            rig.Service.SelfTestAfterCacheCopy = () => rig.Service.ActivateAsync(KeyB);
            // The check's own answer rejects key A and must leave key B in place both in memory
            // and in rig.Store.Current.
            rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            await rig.Service.VerifyAsync("timer");
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOnline
                    && rig.Service.Snapshot.License?.Key == KeyB
                    && rig.Store.Current?.License?.Key == KeyB,
                "активация во время сборки запроса проверки — «срок истёк» прежнего ключа её не затирает (память и файл)",
                $"{rig.Service.Snapshot.State.Kind}, в памяти {KeyName(rig.Service.Snapshot.License?.Key)}, в файле {KeyName(rig.Store.Current?.License?.Key)}");
        }

        // 6b. Сброс во время записи принятого ответа: после сброса файла нет.
        {
            using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), active: true, LicenseStateKind.ActiveOnline));
            var saving = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The save hook signals that writing has started and then blocks until release is set,
            // which holds the store write open.
            rig.Store.BeforeSave = async () => { saving.TrySetResult(); await release.Task; };
            rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(20)));
            var verify = rig.Service.VerifyAsync("timer");
            // WaitAsync limits the wait to ten seconds and throws a TimeoutException instead of
            // hanging if the save never starts.
            await saving.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var reset = rig.Service.ResetAsync();
            await Task.Delay(100); // даём сбросу начаться, пока идёт запись
            release.TrySetResult();
            await verify;
            await reset;
            r.Check(rig.Store.Current == null && rig.Service.Snapshot.State.Kind == LicenseStateKind.NotActivated,
                "запись принятого ответа и сброс не перекрываются: после сброса файла нет",
                $"файл {(rig.Store.Current == null ? "удалён" : "есть")}, {rig.Service.Snapshot.State.Kind}");
        }

        // 7. Ранняя проверка A ещё ждёт ответа, поздняя B сразу получает обрыв связи или
        //    отказ HTTP 429. Итог определяет ответ A.
        foreach (var failure in new[] { "обрыв", "429" })
        foreach (var tinted in new[] { true, false })
        {
            // This block runs four times, once for each mix of a connection drop or an HTTP 429
            // for check B with tinted either true or false. When tinted is true the cache is
            // Expired and A answers Valid. When it is false the cache is ActiveOnline and A
            // answers revoked, so the expected end state always differs from the cached one.
            using var rig = new Rig(tinted
                ? Cache(KeyA, DateTime.UtcNow.AddDays(-1), active: true, LicenseStateKind.Expired)
                : Cache(KeyA, DateTime.UtcNow.AddDays(20), active: true, LicenseStateKind.ActiveOnline));
            var launched = new TaskCompletionSource<LicenseBackendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Backend.Next(_ => launched.Task);
            if (failure == "обрыв")
            {
                // An already faulted task makes check B fail at once without waiting.
                rig.Backend.Next(_ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no connection")));
            }
            else
            {
                // A non-success result with FailureCode http_429 stands for a rejected request
                // rather than a thrown network error.
                rig.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_429", Message = "Too many requests" });
            }
            var timer = rig.Service.VerifyAsync("license-wait-timer");
            // B finishes first and reports online-failed, and that failure must not be what the
            // final snapshot keeps.
            var focus = await rig.Service.VerifyAsync("license-wait-focus");
            launched.SetResult(tinted
                ? Valid(KeyA, DateTime.UtcNow.AddDays(30))
                : new LicenseBackendResult { Success = false, IsValid = false, Revoked = true, Message = "License revoked" });
            await timer;
            var snapshot = rig.Service.Snapshot;
            var expected = tinted ? LicenseStateKind.ActiveOnline : LicenseStateKind.Revoked;
            // With tinted, the Expired cache and A's Valid answer give ActiveOnline; without it,
            // the ActiveOnline cache and A's revoked answer give Revoked, and in both cases Check
            // must read online.
            r.Check(focus.Check == "online-failed" && snapshot.State.Kind == expected && snapshot.Check == "online",
                $"A ушёл раньше, B — сразу {failure}; A ответил «{(tinted ? "действует" : "отозван")}» — итог по ответу A",
                $"B: {focus.State.Kind} {focus.Check}; итог {snapshot.State.Kind} {snapshot.Check}");
        }
    }
}
