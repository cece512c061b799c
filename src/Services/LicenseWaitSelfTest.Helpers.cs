using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// Converts an RPC error into a backend result through the backend's own non-public static
    /// mapping, so a scenario sees exactly what the real backend would return for that status and
    /// code.
    /// </summary>
    private static LicenseBackendResult FromRpcError(System.Net.HttpStatusCode status, string message, string? code = null)
    {
        var method = typeof(SupabaseLicenseBackend).GetMethod(
            "FromSupabaseError",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Fails loudly if the mapping can no longer be found by that name as a non-public static
        // method.
        if (method is null) throw new InvalidOperationException("нет SupabaseLicenseBackend.FromSupabaseError");
        var ex = new SupabaseRpcException("license_validate", status, message, code, null, null, null);
        // The target is null because the method is static.
        return (LicenseBackendResult)method.Invoke(null, new object?[] { ex })!;
    }

    /// <summary>
    /// Gives a one-line description of a stored cache for report details; a missing verdict prints
    /// a fixed placeholder instead of an empty value.
    /// </summary>
    private static string FileInfoText(LicenseCache? file)
        => file is null ? "файла нет" : $"вердикт {file.KeyRejectedKind?.ToString() ?? "нет"}, active={file.License?.IsActive}, {file.StateKind}";

    /// <summary>
    /// A successful check with an active licence activated thirty days earlier.
    /// </summary>
    private static LicenseBackendResult Valid(string key, DateTime expiresAt) => new()
    {
        Success = true, IsValid = true, Message = "ok",
        License = new License { Key = key, DeviceId = Device, ExpiresAt = expiresAt, IsActive = true, ActivatedAt = DateTime.UtcNow.AddDays(-30) },
    };

    /// <summary>
    /// Both results set Success true; here the rejection is carried only by IsValid false and an
    /// inactive licence.
    /// </summary>
    private static LicenseBackendResult Rejected(string key, DateTime expiresAt) => new()
    {
        Success = true, IsValid = false, Message = "License expired",
        License = new License { Key = key, DeviceId = Device, ExpiresAt = expiresAt, IsActive = false },
    };

    /// <summary>
    /// Names the same cache properties that LicenseCache151 declares.
    /// </summary>
    private static readonly string[] CacheFields151 =
    {
        nameof(LicenseCache.License), nameof(LicenseCache.StateKind), nameof(LicenseCache.IntegrityHash),
        nameof(LicenseCache.CachedAtUtc), nameof(LicenseCache.LastOnlineCheckUtc), nameof(LicenseCache.OfflineFailureCount),
        nameof(LicenseCache.IntegrityCheck), nameof(LicenseCache.SavedAtUtc), nameof(LicenseCache.OfflineChecksum),
        nameof(LicenseCache.MinimumSupportedVersion),
    };

    private static LicenseSnapshot SnapshotFor(string? key, LicenseState state, string check, DateTime expiresAt)
    {
        // A null key produces a snapshot with no licence; otherwise the licence is active with the
        // given expiry.
        return new LicenseSnapshot(key is null ? null : new License { Key = key, ExpiresAt = expiresAt, IsActive = true }, state) { Check = check };
    }

    /// <summary>
    /// Notes two losses, the second with both flags off, so the returned plan shows how a later
    /// loss combines with the first one.
    /// </summary>
    internal static LicenseResumePlan ResumePlanAfterLoss(ProfileType profile, LicenseStateKind kind, bool monitoring, bool capturing, bool confirmed = true)
    {
        var wait = new LicenseLossWait();
        wait.NoteLoss(kind, monitoring, capturing);
        wait.NoteLoss(kind, false, false);
        return wait.TakeResumePlan(profile, confirmed);
    }

    /// <summary>
    /// Expiry comes from the state first and falls back to the licence's own expiry; because it is
    /// evaluated against the current UTC time, the variant depends on the clock.
    /// </summary>
    internal static TrialVariant TrialVariantOf(LicenseSnapshot s)
        => TrialNotice.Evaluate(s.License, s.State.Kind, s.State.ExpiresAt ?? s.License?.ExpiresAt, DateTime.UtcNow).Variant;

    /// <summary>В памяти, чтобы не открывать настоящий профиль.</summary>
    private sealed class MemoryStore : ILicenseStore
    {
        private LicenseCache? _cache;
        public int Saves;
        public LicenseStateKind? LastSavedKind;
        public bool? LastSavedActive;

        /// <summary>
        /// Awaited before the save is recorded, so a scenario can hold a save open or slip other
        /// work in before the cache changes.
        /// </summary>
        public Func<Task>? BeforeSave;

        public MemoryStore(LicenseCache? cache) => _cache = cache;

        public LicenseCache? Current => _cache;

        public Task<LicenseCache?> LoadAsync(CancellationToken ct = default)
            => Task.FromResult(_cache);

        public async Task SaveAsync(LicenseCache cache, CancellationToken ct = default)
        {
            if (BeforeSave is not null) await BeforeSave();
            Interlocked.Increment(ref Saves);
            LastSavedKind = cache.StateKind;
            // Null when the saved cache has no licence.
            LastSavedActive = cache.License?.IsActive;
            _cache = cache;
        }

        public Task ResetAsync(CancellationToken ct = default) { _cache = null; return Task.CompletedTask; }
    }

    /// <summary>Бэкенд с заранее заданными ответами; пустая очередь падает как скачок связи.</summary>
    private sealed class FakeBackend : ILicenseBackend
    {
        private readonly ConcurrentQueue<Func<string, Task<LicenseBackendResult>>> _verify = new();
        private readonly ConcurrentQueue<Func<string, Task<LicenseBackendResult>>> _activate = new();

        public int VerifyCalls;
        public int ActivateCalls;

        /// <summary>
        /// With the verify queue empty, a check fails with HttpRequestException, which the service
        /// sees as a lost connection.
        /// </summary>
        public Func<string, Task<LicenseBackendResult>> DefaultVerify =
            _ => Task.FromException<LicenseBackendResult>(new HttpRequestException("selftest: no answer scripted"));

        public void Next(Func<string, Task<LicenseBackendResult>> answer) => _verify.Enqueue(answer);

        public void Next(LicenseBackendResult answer) => _verify.Enqueue(_ => Task.FromResult(answer));

        public void NextActivate(LicenseBackendResult answer) => _activate.Enqueue(_ => Task.FromResult(answer));

        public Task<LicenseBackendResult> VerifyAsync(string licenseKey, string deviceId, LicenseActivationContext context, CancellationToken ct = default)
        {
            Interlocked.Increment(ref VerifyCalls);
            // The counter rises even when the answer is the default failure; each scripted answer
            // is used once, in enqueue order.
            return _verify.TryDequeue(out var f) ? f(licenseKey) : DefaultVerify(licenseKey);
        }

        public Task<LicenseBackendResult> ActivateAsync(string licenseKey, string deviceId, LicenseActivationContext context, CancellationToken ct = default)
        {
            Interlocked.Increment(ref ActivateCalls);
            // Activation without a scripted answer succeeds with a licence valid for thirty days.
            return _activate.TryDequeue(out var f) ? f(licenseKey) : Task.FromResult(Valid(licenseKey, DateTime.UtcNow.AddDays(30)));
        }

        public Task<bool> ResetAsync(string licenseKey, string deviceId, CancellationToken ct = default)
            => Task.FromResult(true);
    }

    private sealed class Report
    {
        public readonly List<string> Lines = new();
        public int Passed, Failed;

        /// <summary>
        /// Returns ok so a scenario can branch on the outcome while the line is still recorded.
        /// </summary>
        public bool Check(bool ok, string what, string? detail = null)
        {
            if (ok) Passed++; else Failed++;
            Lines.Add((ok ? "PASS " : "FAIL ") + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));
            return ok;
        }

        /// <summary>
        /// The five-space indent lines notes up under the text after "PASS " or "FAIL ".
        /// </summary>
        public void Note(string text) => Lines.Add("     " + text);
    }

    /// <summary>
    /// Собранный сервис в памяти: бэкенд и запись подменены. Подавая события одно за другим,
    /// сценарий узнаёт, как состояние доходило до результата.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly MemoryStore Store;
        public readonly FakeBackend Backend = new();
        public readonly LicenseService Service;
        /// <summary>
        /// Snapshots are queued in the order the service raises them, so a scenario can replay the
        /// state transitions in sequence.
        /// </summary>
        public readonly ConcurrentQueue<LicenseSnapshot> Events = new();

        public Rig(LicenseCache? cache = null)
        {
            Store = new MemoryStore(cache);
            // Builds the policy from six hours, six hours and one day.
            Service = new LicenseService(Store, Backend, new LicensePolicy(TimeSpan.FromHours(6), TimeSpan.FromHours(6), TimeSpan.FromDays(1)), null);
            Service.LicenseSnapshotChanged += (_, s) => Events.Enqueue(s);
        }

        public void Dispose() => Service.Dispose();
    }

    /// <summary>Настоящий файл профиля и сервис поверх него; событий нет, читается сам файл.</summary>
    private sealed class FileRig : IDisposable
    {
        /// <summary>
        /// With no event queue, a scenario learns the outcome only by reading the file back.
        /// </summary>
        public readonly LicenseService Service;
        public readonly FakeBackend Backend = new();

        public FileRig(string filePath, LicensePolicy? policy = null)
            => Service = new LicenseService(NewStore(filePath), Backend, policy ?? TestPolicy, null!);

        public void Dispose() => Service.Dispose();
    }

    private sealed class LicenseCache151
    {
        public License? License { get; set; }
        public string IntegrityHash { get; set; } = string.Empty;
        public DateTime CachedAtUtc { get; set; } = DateTime.UtcNow;
        public LicenseStateKind StateKind { get; set; }
        public DateTime? LastOnlineCheckUtc { get; set; }
        public int OfflineFailureCount { get; set; }
        public string? IntegrityCheck { get; set; }
        public DateTime? SavedAtUtc { get; set; }
        public string? OfflineChecksum { get; set; }
        public string? MinimumSupportedVersion { get; set; }
    }
}
