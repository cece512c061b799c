/*
 * Runs a fixed list of licence-wait scenarios offline and writes one pass/fail report. Each
 * scenario builds a Rig whose Backend replies with whatever answer was queued through Next, calls
 * the licence service's VerifyAsync, and checks the resulting snapshot, the store's last saved
 * state and a LicenseLossWait driven by a made-up millisecond clock. Run must go first, because it
 * sets the static s_storeRoot that StorePath and CopyDir build on. Scenarios run one after another
 * on the same Report. A thrown exception becomes a failed check and does not stop the run, and the
 * process result is 1 if any check failed.
 */
using System.Net;
using System.Reflection;
using pridevio.Licensing;

namespace pridevio.Services;

/// <summary>
/// Самопроверка окна ожидания лицензии: срок истёк → оплата → проверка на сервере.
/// Без сети (ответы сервера подставляются), файлы лицензии — во временном каталоге внутри outDir;
/// итог записывается в license-selftest-report.txt.
/// </summary>
internal static partial class LicenseWaitSelfTest
{
    private const string KeyA = "NBTEST-LICW-AAAA-0001";
    private const string KeyB = "NBTEST-LICW-BBBB-0002";
    private const string Device = "selftest-device-licwait";
    /// <summary>
    /// Every store built by NewStore gets this same machine key, so a store created only to read a
    /// file uses the same key as the one that wrote it.
    /// </summary>
    private const string StoreMachineKey = "NBTEST-selftest-machine-key";

    /// <summary>
    /// Null until Run sets it, so StorePath and CopyDir used before Run would pass null to
    /// Path.Combine and throw.
    /// </summary>
    private static string s_storeRoot;   // каталог файлов лицензии внутри outDir

    /// <summary>
    /// An expression-bodied property, so each read builds a new policy: 6 h offline grace, 6 h
    /// online grace and a one-day revalidate cooldown.
    /// </summary>
    private static LicensePolicy TestPolicy => new LicensePolicy(
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(6),
        TimeSpan.FromDays(1));

    private static SecureLicenseStore NewStore(string filePath)
        => new SecureLicenseStore(filePath, () => StoreMachineKey);

    /// <summary>Пустой каталог для файла лицензии.</summary>
    private static string StorePath(string name)
    {
        // Any earlier contents are deleted, so a scenario always starts with no licence file; only
        // the directory is created, and license.dat is left for the service to write.
        string dir = Path.Combine(s_storeRoot, name);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "license.dat");
    }

    /// <summary>Чтение файла лицензии, оставленного сервисом.</summary>
    private static LicenseCache ReadFile(string filePath)
        => NewStore(filePath).LoadAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Replaces the target directory, then copies only the top-level files of the source, not its
    /// subdirectories.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        if (Directory.Exists(to))
            Directory.Delete(to, recursive: true);
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
    }

    public static int Run(string outDir)
    {
        var report = new Report();
        // Records the local UTC offset, formatted like UTC+03:00, and whether the
        // LocalApplicationData path contains "sandbox" (any case), so the report shows the
        // conditions the checks ran under.
        TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        report.Note($"часовой пояс: UTC{(utcOffset < TimeSpan.Zero ? "-" : "+")}{utcOffset:hh\\:mm}; LocalApplicationData процесса: {(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Contains("sandbox", StringComparison.OrdinalIgnoreCase) ? "песочница стенда" : "НЕ песочница")}");
        // A full path, so the store paths do not depend on the current directory; the stores tree
        // is wiped and recreated on every run.
        s_storeRoot = Path.Combine(Path.GetFullPath(outDir), "stores");
        if (Directory.Exists(s_storeRoot))
            Directory.Delete(s_storeRoot, recursive: true);
        Directory.CreateDirectory(s_storeRoot);

        // Scenarios run in this order. P is wrapped in a lambda because CompatP15Async also needs
        // outDir.
        var scenarios = new (string Name, Func<Report, Task> Run)[]
        {
            ("A. Срок истёк → оплата → сервер подтвердил ключ", ExpiredPaidAsync),
            ("B. Ответ 429", RateLimitedAsync),
            ("C. Поздний устаревший ответ", StaleAnswersAsync),
            ("D. Ключ отозван, затем нет связи", TestLossWaitFlowAsync),
            ("E. Другой ключ", OtherKeyAsync),
            ("F. Пробный ключ", CheckTrialPaymentAsync),
            ("G. Запуск с Windows при истёкшем ключе; F9 и трей при открытом окне", rep => { WorkGates(rep); return Task.CompletedTask; }),
            ("H. Расписание проверок окна", rep => { Schedule(rep); return Task.CompletedTask; }),
            ("I. Срок ключа в UTC", CheckExpiryClockAsync),
            ("J. Работа после окна", rep => { Resume(rep); return Task.CompletedTask; }),
            ("K. Ключ отозван: обрыв связи и перезапуск программы (файл лицензии)", TestNoBypassAndPersistAsync),
            ("L. Какие ответы сервера держатся без связи", VerdictKindsAsync),
            ("M. Действующий и истёкший ключ без связи — как раньше", OfflineAsBeforeAsync),
            ("N. Ввод ключа после «отозван»", KeyEntryAfterRevokedAsync),
            ("O. Итог без ответа сервера по копии кэша до свежего вердикта", CheckLateAnswersAsync),
            ("P. Файл лицензии и 1.5.1", rep => CompatP15Async(rep, outDir)),
            ("Q. Проверка: гонки после ручной активации, часы, пробный ключ, предел офлайна", ReviewAsync),
        };

        foreach (var (name, scenario) in scenarios)
        {
            report.Lines.Add(string.Empty);
            report.Lines.Add($"== {name}");
            try
            {
                // Blocking with GetAwaiter().GetResult() rethrows the scenario's own exception
                // rather than an AggregateException, so the catch below reports its real type and
                // message.
                scenario(report).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A crash counts as one failed check carrying the type, message and stack trace,
                // and the loop goes on to the next scenario.
                report.Check(false, $"{name}: исключение", $"{ex.GetType().Name}: {ex.Message} {ex.StackTrace}");
            }
        }

        report.Lines.Add(string.Empty);
        // The summary reads PASS only when no check failed, for example "ИТОГ: FAIL — 40 PASS, 2
        // FAIL".
        report.Lines.Add($"ИТОГ: {(report.Failed == 0 ? "PASS" : "FAIL")} — {report.Passed} PASS, {report.Failed} FAIL");
        Directory.CreateDirectory(outDir);
        // UTF8Encoding(false) writes no byte-order mark, and the text ends with a final newline.
        File.WriteAllText(Path.Combine(outDir, "license-selftest-report.txt"),
            string.Join(Environment.NewLine, report.Lines) + Environment.NewLine, new System.Text.UTF8Encoding(false));
        return report.Failed != 0 ? 1 : 0;
    }

    /// <summary>Срок истёк → «Оплатить продление» → «Ждём оплату…» → через 30 с проверка → сервер вернул новый срок → окно закрылось само.</summary>
    private static async Task ExpiredPaidAsync(Report r)
    {
        // The service starts from a cached KeyA whose expiry was a day ago and whose saved kind is
        // Expired, so the first snapshot must already be Expired without any server call.
        using var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), true, LicenseStateKind.Expired, null));

        r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.Expired, "кэш с прошедшим сроком при запуске — Expired", rig.Service.Snapshot.State.Kind.ToString());

        var wait = new LicenseLossWait();
        // A made-up clock in milliseconds, so now + 30_000 means 30 s after the window opened.
        long now = 10_000_000;

        // A1. Приложение сообщает: «Срок лицензии истёк».
        wait.Open(LicenseStateKind.Expired, rig.Service.Snapshot.License?.Key, now);
        r.Check(wait.Renewable && wait.Status == LicenseWaitStatus.None, "окно «Срок лицензии истёк» открыто: строки под текстом нет", wait.Status.ToString());
        // Before payment is clicked, a timer poll 29 s after opening is not yet due.
        r.Check(!wait.IsPollDue("timer", now + 29_000), "до оплаты проверка по таймеру не через 30 с", null);

        // A2. «Оплатить продление» — и «Ждём оплату…».
        wait.NotePayClicked(now + 5_000);
        r.Check(wait.Status == LicenseWaitStatus.WaitingPayment, "после «Оплатить продление» — «Ждём оплату…»", wait.Status.ToString());

        // A3. Через 30 с — проверка, сервер отвечает: срок истёк.
        r.Check(wait.TryBeginPoll("timer", now + 30_000), "после оплаты проверка через 30 с", null);
        // The answer is queued before VerifyAsync and is used by the next backend call. Here the
        // server rejects KeyA with an expiry of yesterday.
        rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
        LicenseSnapshot still = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
        // EndPoll comes before NoteSnapshot, the order the window uses: the poll is closed first,
        // then the answer is applied to the status line.
        wait.EndPoll();
        wait.NoteSnapshot(still, now + 31_000);
        r.Check(still.State.Kind == LicenseStateKind.Expired && still.Check == "online", "сервер: срок истёк — Expired, check=online", $"{still.State.Kind} {still.Check}");
        // A server verdict of "expired" while payment is pending keeps the window open and leaves
        // the status at WaitingPayment.
        r.Check(!LicenseLossWait.ShouldClose(still, wait.DialogKey) && wait.Status == LicenseWaitStatus.WaitingPayment, "окно стоит, строка «Ждём оплату…»", null);

        // A4. Следующая проверка по таймеру: сервер подтвердил новый срок.
        rig.Backend.Next(Valid(KeyA, DateTime.UtcNow.AddDays(30)));
        // The second timer poll is due 30 s after the first one (60 s after opening), and this
        // time the queued answer is valid for 30 more days.
        r.Check(wait.TryBeginPoll("timer", now + 60_000), "следующая проверка ещё через 30 с", null);
        LicenseSnapshot fresh = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
        wait.EndPoll();

        r.Check(fresh.State.Kind == LicenseStateKind.ActiveOnline && fresh.Check == "online" && fresh.State.IsLicensed, "сервер подтвердил ключ — ActiveOnline, check=online",
            $"{fresh.State.Kind} {fresh.Check}");
        r.Check(LicenseLossWait.ShouldClose(fresh, wait.DialogKey), "окно закрывается само (тот же ключ, онлайн)", null);
        // The service must have saved the confirmed state, not only reported it, so a restart
        // would also see ActiveOnline.
        r.Check(rig.Store.LastSavedKind == LicenseStateKind.ActiveOnline && rig.Store.LastSavedActive == true, "в файл лицензии записано ActiveOnline",
            $"{rig.Store.LastSavedKind} active={rig.Store.LastSavedActive}");
        r.Check(rig.Events.LastOrDefault()?.State.Kind == LicenseStateKind.ActiveOnline, "последнее событие — ActiveOnline", null);
    }

    /// <summary>Ответ 429: не Invalid, не помечает ключ недействительным в файле, не закрывает окно; следующая проверка не раньше чем через 2 мин.</summary>
    private static async Task RateLimitedAsync(Report r)
    {
        using (var rig = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), true, LicenseStateKind.Expired, null)))
        {
            var wait = new LicenseLossWait();
            long now = 20_000_000;
            wait.Open(LicenseStateKind.Expired, KeyA, now);
            wait.NotePayClicked(now + 1_000);

            // Kept only for the detail text, so a failure shows how many saves the 429 caused.
            int savesBefore = rig.Store.Saves;
            // A simulated rate-limit failure: Success and IsValid are both false and only
            // FailureCode marks it as 429.
            rig.Backend.Next(new LicenseBackendResult
            {
                Success = false,
                IsValid = false,
                FailureCode = "http_429",
                Message = "Too many requests"
            });
            r.Check(wait.TryBeginPoll("timer", now + 31_000), "проверка из окна", null);
            LicenseSnapshot snap = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
            wait.EndPoll();
            wait.NoteSnapshot(snap, now + 32_000);

            r.Check(snap.State.Kind == LicenseStateKind.Expired, "429 при истёкшем ключе — Expired, не Invalid", snap.State.Kind.ToString());
            r.Check(snap.Check == "online-failed", "429 отмечен как неудачная проверка (check=online-failed)", snap.Check);
            r.Check(!LicenseLossWait.ShouldClose(snap, wait.DialogKey), "окно стоит", null);
            r.Check(wait.Status == LicenseWaitStatus.Offline, "строка «Нет связи с сервером — проверим ещё раз.»", wait.Status.ToString());
            // The back-off counts from when the snapshot was applied (now + 32_000): 119 s later a
            // timer poll is not due, and a focus poll 28 s later is not due either.
            r.Check(!wait.IsPollDue("focus", now + 60_000) && !wait.IsPollDue("timer", now + 32_000 + 119_000),
                "после 429 следующая проверка не раньше чем через 2 мин (и при возврате в окно)", null);
            // Exactly 120 s after the 429 was applied, the timer poll is allowed again.
            r.Check(wait.IsPollDue("timer", now + 32_000 + 120_000), "через 2 мин проверка снова идёт", null);
            // The check passes when no save happened at all or the last save was not Invalid and
            // not inactive; 429 must never mark the key invalid.
            r.Check(rig.Store.LastSavedActive != false && rig.Store.LastSavedKind != LicenseStateKind.Invalid, "ключ в файле не помечен недействительным", $"saves {savesBefore}→{rig.Store.Saves} kind={rig.Store.LastSavedKind} active={rig.Store.LastSavedActive}");

            // И после 429 проверка через ≥ 2 мин — нормальный ответ сервера.
            rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            // The result is not checked here, since the line above already proved a poll is due at
            // this moment.
            wait.TryBeginPoll("timer", now + 32_000 + 120_000);
            LicenseSnapshot later = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
            wait.EndPoll();
            wait.NoteSnapshot(later, now + 160_000);
            r.Check(wait.Status == LicenseWaitStatus.WaitingPayment, "ответ сервера после сбоя — снова «Ждём оплату…»", wait.Status.ToString());
        }

        // Сервер сказал «срок истёк» — после 429 и без связи ключ остаётся истёкшим, какой бы срок ни был в кэше.
        foreach (DateTime? cached in new DateTime?[] { DateTime.UtcNow.AddDays(20), null })
        {
            using (var rig = new Rig(Cache(KeyA, cached, true, LicenseStateKind.ActiveOnline, null)))
            {
                rig.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
                LicenseSnapshot expired = await rig.Service.VerifyAsync("timer", CancellationToken.None);
                rig.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_429", Message = "Too many requests" });
                LicenseSnapshot after429 = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
                // A faulted task stands for a lost connection, as opposed to the 429 answer before
                // it, which the server did send.
                rig.Backend.Next(_ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no connection")));
                LicenseSnapshot noNet = await rig.Service.VerifyAsync("license-wait-timer", CancellationToken.None);
                r.Check(expired.State.Kind == LicenseStateKind.Expired && after429.State.Kind == LicenseStateKind.Expired && noNet.State.Kind == LicenseStateKind.Expired,
                    "срок в кэше " + (cached.HasValue ? "позже" : "не задан") + ", сервер: истёк; затем 429 и нет связи — всё ещё «Срок лицензии истёк»",
                    $"{expired.State.Kind} → {after429.State.Kind} → {noNet.State.Kind}");
            }
        }

        // После 429 у действующего ключа — офлайн-режим, работа идёт.
        using (var active = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline, null)))
        {
            active.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_429", Message = "Too many requests" });
            LicenseSnapshot snap = await active.Service.VerifyAsync("active-recheck", CancellationToken.None);
            r.Check(snap.State.IsLicensed && snap.State.Kind == LicenseStateKind.ActiveOffline, "429 у действующего ключа — офлайн-режим (работа идёт)", snap.State.Kind.ToString());
            r.Check(active.Store.LastSavedKind != LicenseStateKind.Invalid, "Invalid в файл не записан", active.Store.LastSavedKind?.ToString() ?? "не сохранялось");

            active.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_503", Message = "Service unavailable" });
            LicenseSnapshot net = await active.Service.VerifyAsync("active-recheck", CancellationToken.None);
            r.Check(net.State.IsLicensed && net.Check == "online-failed", "503 — по-прежнему сбой связи", $"{net.State.Kind} {net.Check}");

            active.Backend.Next(new LicenseBackendResult { Success = false, IsValid = false, FailureCode = "http_401", Message = "Unauthorized" });
            LicenseSnapshot denied = await active.Service.VerifyAsync("active-recheck", CancellationToken.None);
            r.Check(denied.State.Kind == LicenseStateKind.Invalid && denied.Check == "online", "401 — по-прежнему Invalid", $"{denied.State.Kind} {denied.Check}");
        }

        // Срок истёк и связи нет — окно сразу показывает «Нет связи с сервером — проверим ещё раз.»;
        // после ответа сервера «срок истёк» новое окно открывается без строки.
        using (var offline = new Rig(Cache(KeyA, DateTime.UtcNow.AddDays(-1), true, LicenseStateKind.ActiveOnline, null)))
        {
            offline.Backend.Next(_ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no connection")));
            LicenseSnapshot snap = await offline.Service.VerifyAsync("timer", CancellationToken.None);
            var wait = new LicenseLossWait();
            long now = 25_000_000;
            // Passing the snapshot to Open lets the window start at Offline instead of None.
            wait.Open(snap.State.Kind, snap.License?.Key, now, snap);
            r.Check(snap.State.Kind == LicenseStateKind.Expired && snap.Check == "online-failed" && wait.Status == LicenseWaitStatus.Offline,
                "окно открыто по проверке без связи (Expired, online-failed) — сразу «Нет связи с сервером — проверим ещё раз.»", $"{snap.State.Kind} {snap.Check} → {wait.Status}");
            wait.NotePayClicked(now + 1_000);
            // After a failed check, payment does not shorten the wait: with pay clicked at +1 s,
            // there is no poll at 35 s (timer or focus), but there is one at 120 s.
            r.Check(!wait.IsPollDue("timer", now + 35_000) && !wait.IsPollDue("focus", now + 35_000) && wait.IsPollDue("timer", now + 120_000),
                "такое окно: после «Оплатить» проверка через 35 с не идёт, через 2 мин идёт", null);

            offline.Backend.Next(Rejected(KeyA, DateTime.UtcNow.AddDays(-1)));
            LicenseSnapshot answered = await offline.Service.VerifyAsync("timer", CancellationToken.None);
            var answeredWait = new LicenseLossWait();
            // A new window opened from a real server answer (check=online) starts with no status
            // line.
            answeredWait.Open(answered.State.Kind, answered.License?.Key, now, answered);
            r.Check(answered.Check == "online" && answeredWait.Status == LicenseWaitStatus.None, "окно открыто по ответу сервера «срок истёк» — строки нет", $"{answered.State.Kind} {answered.Check} → {answeredWait.Status}");
        }

        // Разбор ошибки сервера: 429 — с кодом в теле и без — FailureCode=http_429; у 401 остаётся код из тела.
        var m = typeof(SupabaseLicenseBackend).GetMethod("FromSupabaseError", BindingFlags.Static | BindingFlags.NonPublic);
        // Check returns its condition, so the invocations run only when the method was found.
        if (r.Check(m != null, "SupabaseLicenseBackend.FromSupabaseError найден", null))
        {
            // Seven constructor arguments: the RPC name, the HTTP status, a message, a body error
            // code (present here, absent in the next call), then three nulls.
            var rateWithCode = (LicenseBackendResult)m!.Invoke(null, new object?[] { new SupabaseRpcException("license_validate", HttpStatusCode.TooManyRequests, "rate limit", "PGRST999", null, null, null) })!;
            var rateOnly = (LicenseBackendResult)m.Invoke(null, new object?[] { new SupabaseRpcException("license_validate", HttpStatusCode.TooManyRequests, "rate limit", null, null, null, null) })!;
            var denied = (LicenseBackendResult)m.Invoke(null, new object?[] { new SupabaseRpcException("license_validate", HttpStatusCode.Unauthorized, "no", "PGRST301", null, null, null) })!;
            // For 429 the HTTP status decides the code, whether or not the body carries its own,
            // so both map to http_429.
            r.Check(rateWithCode.FailureCode == "http_429" && rateOnly.FailureCode == "http_429", "429 с кодом в теле и без — FailureCode=http_429", rateWithCode.FailureCode + " / " + rateOnly.FailureCode);
            r.Check(denied.FailureCode == "PGRST301", "401 с кодом в теле — код из тела, как раньше", denied.FailureCode);
        }
    }

    /// <summary>
    /// Gives a readable label for report lines: "прежний" for KeyA, "новый" for KeyB, and "нет" for
    /// any other value, including null.
    /// </summary>
    private static string KeyName(string key) => key switch
    {
        KeyA => "прежний",
        KeyB => "новый",
        _ => "нет",
    };
}
