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
        var r = p.RenderLabelPreview(new LabelPreviewRequest("123", null, false, DateTime.Now, ProfileType.Manual, 58, 40, false, false, 12, PrintSpeedMode.Windows, null, null, null, 203f));
        o.WriteLine(r is null ? "null" : $"{r.WidthDots}x{r.HeightDots} dpm={r.DotsPerMm} key={r.VariantKey} origin={r.PaperOrigin} frame={r.FrameMm} n={r.Elements.Count}");
        if (r != null) foreach (var e in r.Elements) o.WriteLine($"{e.Id} auto={e.AutoMm} final={e.FinalMm} ink={e.InkMm} size={e.Size}");
    }
}
