using System.Text.Json;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
    /// <summary>
    /// A snapshot for the close rule: the key's licence (none for a null key) and the check tag,
    /// through SnapshotFor with the state's own expiry.
    /// </summary>
    private static LicenseSnapshot Snap(string? key, LicenseState state, string check = "online")
        => SnapshotFor(key, state, check, state.ExpiresAt ?? DateTime.UtcNow.AddDays(30));

    /// <summary>
    /// Файл лицензии и 1.5.1: файл без вердикта пишется с теми же полями, что и в 1.5.1; файл с
    /// вердиктом 1.5.1 читает (лишние поля пропускаются); файл 1.5.1 открывается как действующий ключ.
    /// </summary>
    private static async Task CompatP15Async(Report r, string outDir)
    {
        var plain = Cache(KeyA, DateTime.UtcNow.AddDays(20), true, LicenseStateKind.ActiveOnline);
        string[] names = TopLevelNames(SecureLicenseStore.ToJson(plain));
        string[] expected = CacheFields151.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        r.Check(names.SequenceEqual(expected), "ключ без вердикта: в файле те же поля, что в 1.5.1",
            string.Join(",", names));

        // 1.5.1 reads the file with its own class; the verdict fields are unknown to it and skipped.
        var rejected = Cache(KeyA, DateTime.UtcNow.AddDays(20), false, LicenseStateKind.Revoked);
        rejected.KeyRejectedKind = LicenseStateKind.Revoked;
        rejected.KeyRejectedMessage = "selftest: revoked";
        LicenseCache151? old = JsonSerializer.Deserialize<LicenseCache151>(SecureLicenseStore.ToJson(rejected));
        r.Check(old?.License?.Key == KeyA && old.StateKind == LicenseStateKind.Revoked && old.License.IsActive == false,
            "файл с вердиктом читается 1.5.1: ключ, Revoked, неактивен", $"{old?.StateKind} active={old?.License?.IsActive}");

        // A 1.5.1 file: its fields go through the store unchanged and start as an active key.
        var cache151 = new LicenseCache151
        {
            License = plain.License,
            StateKind = LicenseStateKind.ActiveOnline,
            CachedAtUtc = plain.CachedAtUtc,
            LastOnlineCheckUtc = plain.LastOnlineCheckUtc,
            MinimumSupportedVersion = "1.5.1",
        };
        string path = StorePath("p-151");
        await NewStore(path).SaveAsync(JsonSerializer.Deserialize<LicenseCache>(JsonSerializer.Serialize(cache151))!);
        LicenseCache? file = ReadFile(path);
        using (var rig = new FileRig(path))
        {
            r.Check(rig.Service.Snapshot.State.Kind == LicenseStateKind.ActiveOffline && rig.Service.Snapshot.License?.Key == KeyA
                    && file?.KeyRejectedKind is null && file?.MinimumSupportedVersion == "1.5.1",
                "файл 1.5.1 — ключ действует (офлайн-режим), вердикта нет", $"{rig.Service.Snapshot.State.Kind}; {FileInfoText(file)}");
        }
    }
}
