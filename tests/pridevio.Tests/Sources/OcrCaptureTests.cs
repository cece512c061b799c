using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using pridevio.Tests.Settings;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>
/// The manual profile's capture loop, frame by frame: the loop hands each screen grab to
/// ProcessFrame (the screen itself can't be grabbed here).
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class OcrCaptureTests
{
    [Fact]
    public void NumberOnScreen_IsDetectedAndPrintedOnce()
    {
        using var data = new DataFolderScope();
        var print = PrintServiceHarness.Create(profile: ProfileType.Manual);
        using var capture = new CaptureService(print, new SettingsService());
        var detected = new List<string>();
        capture.NumberDetected += (_, number) => detected.Add(number);

        foreach (var text in new[] { "583", "583", "583" })
        {
            using var frame = OcrPipelineTests.DrawCellPng(text, darkTheme: false);
            capture.ProcessFrame(frame);
        }

        Assert.Equal(new[] { "583" }, detected);
        Assert.Equal(new[] { "583" }, OzonBridgeTests.Printed(print));
    }
}
