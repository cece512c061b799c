/*
 * Drives UpdateService against UpdateStandInServer on a free port. The info URL comes through an
 * AppSettings resolver, as the program supplies it. Each test writes its release file into a
 * temporary folder that Dispose removes. The cases cover a newer version found and downloaded with
 * progress, an equal version reporting nothing, and a stopped server that makes both the check and
 * the download report errors.
 */
using pridevio.Models;
using pridevio.Services;
using UpdateStandIn;
using Xunit;

namespace pridevio.Tests.Main;

/// <summary>
/// The update check and download against the update stand-in, reached as the program reaches the
/// server: through the "updateUrl" setting.
/// </summary>
public class UpdateServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("upd-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private string ReleaseFile(byte[] content)
    {
        // Every test uses the same file name, so the expected download address is fixed.
        var path = Path.Combine(_dir, "pridevio-setup.exe");
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task NewerVersion_IsFound_AndItsFileDownloaded()
    {
        // A 300,000-byte pattern (i times 7, cut to a byte) whose exact bytes are compared after
        // the download.
        var content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        using var server = UpdateStandInServer.Start(0, new UpdateRelease("99.1.0", ReleaseFile(content), "Исправления печати", IsRequired: true));
        var settings = new AppSettings { UpdateUrl = server.InfoUrl };
        using var updates = new UpdateService(() => settings.UpdateUrl);
        UpdateInfo? announced = null;
        updates.UpdateAvailable += (_, info) => announced = info;
        var progress = new List<int>();
        updates.DownloadProgressChanged += (_, p) => progress.Add(p);

        Assert.True(await updates.CheckForUpdateAsync(true, "test"));
        Assert.Null(updates.LastCheckError);
        Assert.Equal("99.1.0", announced?.Version);
        Assert.True(updates.IsUpdateRequired);
        // The server announces the relative address "files/…". The service resolves it against the
        // info URL, which gives BaseUrl plus files/pridevio-setup.exe.
        Assert.Equal(server.BaseUrl + "files/pridevio-setup.exe", updates.GetLatestUpdateInfo()!.DownloadUrl);

        // The download returns a file path that the test deletes afterwards. The last progress
        // value reported must be 100.
        var path = await updates.DownloadUpdateAsync();
        Assert.NotNull(path);
        try
        {
            Assert.Equal(content, File.ReadAllBytes(path!));
            Assert.Null(updates.LastDownloadError);
            Assert.Equal(100, progress.Last());
        }
        finally
        {
            File.Delete(path!);
        }
    }

    [Fact]
    public async Task SameVersion_ReportsNone_WithoutError()
    {
        // Serving the running version means there is no newer release. The check returns false
        // with no error, raises no event and keeps no update info.
        using var server = UpdateStandInServer.Start(0, new UpdateRelease(UpdateInfo.CurrentVersion, ReleaseFile(new byte[] { 1, 2, 3 })));
        var settings = new AppSettings { UpdateUrl = server.InfoUrl };
        using var updates = new UpdateService(() => settings.UpdateUrl);
        bool announced = false;
        updates.UpdateAvailable += (_, _) => announced = true;

        Assert.False(await updates.CheckForUpdateAsync(true, "test"));
        Assert.Null(updates.LastCheckError);
        Assert.False(announced);
        Assert.False(updates.IsUpdateRequired);
        Assert.Null(updates.GetLatestUpdateInfo());
    }

    [Fact]
    public async Task UnreachableServer_IsAnError_NotALatestVersion()
    {
        using var server = UpdateStandInServer.Start(0, new UpdateRelease("99.1.0", ReleaseFile(new byte[] { 1 })));
        var settings = new AppSettings { UpdateUrl = server.InfoUrl };
        // Disposing the server first leaves the URL pointing at a closed port. The check then sets
        // LastCheckError instead of reporting "up to date", and the download returns null with
        // LastDownloadError set.
        server.Dispose();
        using var updates = new UpdateService(() => settings.UpdateUrl);

        Assert.False(await updates.CheckForUpdateAsync(true, "test"));
        Assert.NotNull(updates.LastCheckError);
        Assert.Null(await updates.DownloadUpdateAsync());
        Assert.NotNull(updates.LastDownloadError);
    }
}
