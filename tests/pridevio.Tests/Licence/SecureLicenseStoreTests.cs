/*
 * Checks that SecureLicenseStore does not accept a rolled-back file, and that what it reads
 * depends on the machine key.
 */
using pridevio.Licensing;
using pridevio.Models;
using Xunit;

namespace pridevio.Tests.Licence;

public class SecureLicenseStoreTests
{
    [Fact]
    public async Task AnOlderCopyPutBackInPlace_IsNotRead_AndAnotherMachineKeyReadsNothing()
    {
        var dir = Directory.CreateTempSubdirectory("lic-store-").FullName;
        try
        {
            var path = Path.Combine(dir, "license.dat");
            var store = new SecureLicenseStore(path, () => "machine-a");
            var cache = new LicenseCache { License = new License { Key = "NBTEST-LIC-0002", IsActive = true }, StateKind = LicenseStateKind.ActiveOnline };
            await store.SaveAsync(cache);
            // The bytes of the first save, while the licence is active and not rejected, are kept
            // to be written back later.
            var older = await File.ReadAllBytesAsync(path);

            cache.License.IsActive = false;
            cache.KeyRejectedKind = LicenseStateKind.Revoked;
            await store.SaveAsync(cache);
            // The newer file is overwritten with the older bytes. The load below must still return
            // the newer Revoked, inactive state and not the active copy.
            await File.WriteAllBytesAsync(path, older);

            var loaded = await store.LoadAsync();
            Assert.Equal(LicenseStateKind.Revoked, loaded?.KeyRejectedKind);
            Assert.False(loaded!.License!.IsActive);
            Assert.True(SecureLicenseStore.LooksLikeSecureStoreFile(path));
            // The same file opened with another machine key loads null, yet
            // LooksLikeSecureStoreFile still recognises its format.
            Assert.Null(await new SecureLicenseStore(path, () => "machine-b").LoadAsync());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
