/*
 * Runs DiagnosticsUploader with its BaseUrl set to the local server that
 * SupabaseStandInHost.EnsureStarted returns. The uploader skips while only DIAGNOSTIC_MODE exists,
 * uploads once DIAG_UPLOAD is added, and then sends nothing on a run with unchanged logs. The
 * uploaded zip is read back from StandInServer.StoredObjects to check its entries and the log
 * text.
 */
using System.IO.Compression;
using pridevio.Services;
using pridevio.Tests.Licence;
using SupabaseStandIn;
using Xunit;

namespace pridevio.Tests.Settings;

public class DiagnosticsUploaderTests
{
    /// <summary>
    /// Uploader with its real TLS checks, pointed at the stand-in through its BaseUrl setting:
    /// with both marker files it sends the changed logs as one zip, and only once.
    /// </summary>
    [Fact]
    public async Task BothMarkers_UploadsChangedLogsOnce_StandInHoldsTheZip()
    {
        var baseUrl = SupabaseStandInHost.EnsureStarted();
        var data = Directory.CreateTempSubdirectory("set-diag-").FullName;
        File.WriteAllText(Path.Combine(data, "wb_monitor.log"), "SCAN | cell=1234\n");
        // license.dat sits next to the log so the entry check shows that only the log and the
        // manifest go into the zip.
        File.WriteAllText(Path.Combine(data, "license.dat"), "never uploaded");
        File.WriteAllText(Path.Combine(data, "DIAGNOSTIC_MODE"), "");
        using var uploader = new DiagnosticsUploader(new DiagnosticsUploader.Options
        {
            DataFolder = data,
            BaseUrl = baseUrl,
            ApiKey = "anon",
            TempFolder = Path.Combine(data, "tmp"),
            DeviceIdProvider = () => "device-1",
            Log = _ => { },
        });

        var skipped = await uploader.RunOnceAsync("test", CancellationToken.None);
        Assert.True(skipped.Skipped); // DIAG_UPLOAD is missing

        File.WriteAllText(Path.Combine(data, "DIAG_UPLOAD"), "");
        var sent = await uploader.RunOnceAsync("test", CancellationToken.None);

        Assert.True(sent.Success, sent.Error);
        // Exactly one object comes from this run; the server stores it under the "diag-logs/"
        // prefix plus the returned path.
        var objectPath = Assert.Single(sent.ObjectPaths);
        using (var zip = new ZipArchive(new MemoryStream(StandInServer.StoredObjects["diag-logs/" + objectPath])))
        {
            Assert.Equal(new[] { "manifest.txt", "wb_monitor.log" }, zip.Entries.Select(e => e.FullName).Order());
            using var log = new StreamReader(zip.GetEntry("wb_monitor.log")!.Open());
            Assert.Equal("SCAN | cell=1234\n", log.ReadToEnd());
        }

        // No log changed since the previous upload, so the run succeeds with no objects.
        var again = await uploader.RunOnceAsync("test", CancellationToken.None);
        Assert.True(again.Success);
        Assert.Empty(again.ObjectPaths);
        Directory.Delete(data, true);
    }
}
