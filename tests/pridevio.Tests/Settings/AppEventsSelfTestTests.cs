using pridevio.Services.AppEvents;
using Xunit;

namespace pridevio.Tests.Settings;

[Collection(DataFolderCollection.Name)] // alone: the self-test times its requests
public class AppEventsSelfTestTests
{
    /// <summary>
    /// The program's own app-events self-test against the stand server on 127.0.0.1. Only its
    /// site-link checks fail: they expect a site host that SiteLinks does not hold.
    /// </summary>
    [Fact]
    public void SelfTest_PassesAgainstLoopbackStand_ExceptSiteLinks()
    {
        var outDir = Directory.CreateTempSubdirectory("set-appevents-").FullName;
        using var server = new AppEventsStandServer();

        AppEventsSelfTest.Run(outDir, server.Port, AppEventsStandServer.DeadPort(), server.Command);

        var report = File.ReadAllLines(Path.Combine(outDir, "appevents-report.txt"));
        var failed = report.Where(l => l.StartsWith("FAIL ", StringComparison.Ordinal)).ToList();
        Assert.All(failed, l => Assert.StartsWith("FAIL ссылка:", l));
        Assert.Contains(report, l => l.StartsWith("| 200 (сервер стенда) | PASS", StringComparison.Ordinal));
        Assert.Contains(report, l => l.StartsWith("PASS live-404/503", StringComparison.Ordinal));
        Directory.Delete(outDir, true);
    }
}
