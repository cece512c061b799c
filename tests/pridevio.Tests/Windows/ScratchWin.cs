using pridevio.Models;
using Xunit;
using Xunit.Abstractions;
using static pridevio.Services.PrintService;
namespace pridevio.Tests.Windows;
public class ScratchWin(ITestOutputHelper o)
{
    [Fact]
    public void Dump()
    {
        var p = pridevio.Tests.Printing.PrintServiceHarness.Create(cfg => { cfg.LabelWidthMm = 58; cfg.LabelHeightMm = 40; }, profile: ProfileType.Manual);
        var r = p.RenderLabelPreview(new LabelPreviewRequest("123", null, false, DateTime.Now, ProfileType.Manual, 58, 40, false, false, 12, PrintSpeedMode.BitmapTspl, null, null, null, 203f));
        o.WriteLine(string.Join(" | ", r!.Warnings) + " skip=" + r.FrameSkip + " n=" + r.Elements.Count);
    }
}
