using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using pridevio.Tests.Settings;
using SupabaseStandIn;
using Xunit;

namespace pridevio.Tests.Licence;

/// <summary>
/// The licence service as the program builds it (default store in the data folder, Supabase
/// backend, policy from Constants), against the stand-in server, which refuses every licence.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class LicenceServiceTests
{
    /// <summary>
    /// This is the store path inside the scoped data folder, where tests seed the file and check
    /// whether it exists.
    /// </summary>
    private static string StorePath(DataFolderScope data) => Path.Combine(data.Root, "PRIDEVIO", "license.dat");

    /// <summary>
    /// Seeded stores are opened with this key. SecureLicenseStoreTests shows that a store opened
    /// with a different key loads null.
    /// </summary>
    private static string MachineKey() => SystemInfoService.Instance.GenerateMachineKey("YOUR_LICENSE_SALT");

    /// <summary>
    /// A cached active licence, checked online ten minutes ago. Only ExpiresAt varies, so a test
    /// picks an expiry in the past (one hour ago) or in the future (twenty days ahead).
    /// </summary>
    private static LicenseCache Cache(DateTime expiresAt) => new()
    {
        License = new License
        {
            Key = "NBTEST-LIC-0001",
            DeviceId = "test-device",
            ActivatedAt = DateTime.UtcNow.AddDays(-30),
            ExpiresAt = expiresAt,
            IsActive = true,
            LastOnlineCheck = DateTime.UtcNow.AddMinutes(-10),
        },
        StateKind = LicenseStateKind.ActiveOnline,
        LastOnlineCheckUtc = DateTime.UtcNow.AddMinutes(-10),
    };

    [Fact]
    public async Task Activation_IsRefusedByTheServer_AndPrintingStaysRefused()
    {
        SupabaseStandInHost.EnsureStarted();
        using var data = new DataFolderScope();
        using var service = new LicenseService(null, null, null, null);

        // With nothing stored, the activation goes online. The refusal becomes Invalid and carries
        // the server's refusal text, and no store file is written.
        var snapshot = await service.ActivateAsync("NBTEST-STAND-IN-0001");

        Assert.Equal(LicenseStateKind.Invalid, snapshot.State.Kind);
        Assert.False(snapshot.State.IsLicensed);
        Assert.Equal(Messages.LicenseInvalidWithDetails(StandInServer.Refusal), snapshot.State.Message);
        Assert.Equal("online", snapshot.Check);
        Assert.False(File.Exists(StorePath(data)));

        // The program's gate: PrintService asks the licence through its resolver.
        var print = PrintServiceHarness.Create(licensed: () => service.Snapshot.State.IsLicensed);
        Assert.False(print.IsLicensed);
        var refused = await print.PrintServiceLabelAsync(new ServiceLabel("Пауза", null, "*NBPAUSE", "code-pause", "button"));
        Assert.False(refused.Success);
        Assert.Equal(Messages.LicenseInvalid, refused.Error);
        // The licence gate is off here, so only the unlicensed state keeps work from starting.
        Assert.False(LicenseLossWait.CanStartWork(service.Snapshot.State.IsLicensed, licenseGateActive: false));
    }

    [Fact]
    public async Task StoredLicenceWithPassedExpiry_StartsExpired_AndTheServerDoesNotRenewIt()
    {
        SupabaseStandInHost.EnsureStarted();
        using var data = new DataFolderScope();
        await new SecureLicenseStore(StorePath(data), MachineKey).SaveAsync(Cache(DateTime.UtcNow.AddHours(-1)));

        using var service = new LicenseService(null, null, null, null);
        // The stored expiry has already passed, so the state comes from the cache as Expired
        // before any server call.
        Assert.Equal(LicenseStateKind.Expired, service.Snapshot.State.Kind);
        Assert.Equal("cache", service.Snapshot.Check);

        var verified = await service.VerifyAsync("license-gate");
        // Verification against a reachable server does not bring the expired licence back.
        Assert.Equal(LicenseStateKind.Expired, verified.State.Kind);
        Assert.False(verified.State.IsLicensed);
    }

    [Fact]
    public async Task StoredValidLicence_StartsOffline_AndTheServersRefusalIsKeptAcrossRestart()
    {
        SupabaseStandInHost.EnsureStarted();
        using var data = new DataFolderScope();
        await new SecureLicenseStore(StorePath(data), MachineKey).SaveAsync(Cache(DateTime.UtcNow.AddDays(20)));

        using (var service = new LicenseService(null, null, null, null))
        {
            // A valid cached licence starts as ActiveOffline, which is licensed until the server
            // has been asked.
            Assert.Equal(LicenseStateKind.ActiveOffline, service.Snapshot.State.Kind);
            Assert.True(service.Snapshot.State.IsLicensed);

            var verified = await service.VerifyAsync("active-recheck");
            // The server's refusal turns the licence Invalid.
            Assert.Equal(LicenseStateKind.Invalid, verified.State.Kind);
        }

        using var restarted = new LicenseService(null, null, null, null);
        // A new service on the same folder starts Invalid. The refusal was saved, so the cached
        // active licence does not come back after a restart.
        Assert.Equal(LicenseStateKind.Invalid, restarted.Snapshot.State.Kind);
        Assert.False(restarted.Snapshot.State.IsLicensed);
    }

    [Fact]
    public async Task Reset_RefusedByTheServer_Throws_AndKeepsTheLocalLicence()
    {
        SupabaseStandInHost.EnsureStarted();
        using var data = new DataFolderScope();
        await new SecureLicenseStore(StorePath(data), MachineKey).SaveAsync(Cache(DateTime.UtcNow.AddDays(20)));
        using var service = new LicenseService(null, null, null, null);

        // The refused reset throws. The key and the store file stay, and no recovery-suppression
        // marker is written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ResetAsync());

        Assert.Equal("NBTEST-LIC-0001", service.Snapshot.License?.Key);
        Assert.True(File.Exists(StorePath(data)));
        Assert.False(File.Exists(Path.Combine(data.Root, "PRIDEVIO", "license.recovery-suppressed")));
    }
}
