using System.Drawing;
using System.Reflection;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using Xunit;
using static pridevio.Tests.Printing.PrintServiceHarness;

namespace pridevio.Tests.Printing;

public class PrintServiceTests
{
    [Fact]
    public void TsplJob_ForCellNumber_HoldsLabelHeaderOneBitmapOfItsDotsAndPrint()
    {
        var service = Create(cfg => cfg.TsplDensity = 12);

        var payload = (byte[])Call(service, "BuildTsplBitmapPayload", "1234", null, DateTime.Now, false, 12, false, null)!;
        var job = ParseTspl(payload);

        Assert.Equal(new[] { "SIZE 58 mm,40 mm", "GAP 2 mm,0 mm", "SPEED 4", "DENSITY 12", "DIRECTION 1", "CLS" }, job.Commands);
        Assert.Equal("\r\nPRINT 1,1\r\n", job.Tail);
        // The bitmap lies on the 464 x 320 dot label and starts on a whole byte.
        Assert.Equal(0, job.X % 8);
        Assert.InRange(job.X + job.WidthBytes * 8, 8, 464 + 7);
        Assert.InRange(job.Y + job.Height, 1, 320);
        int ink = 0, upper = 0;
        for (int y = job.Y; y < job.Y + job.Height; y++)
            for (int x = job.X; x < job.X + job.WidthBytes * 8; x++)
                if (job.Ink(x, y)) { ink++; if (y < 240) upper++; }
        // The number fills a good part of the label; most of its dots are above the site strip.
        Assert.InRange(ink, 2000, 464 * 320 / 2);
        Assert.True(upper > ink * 0.7, $"{upper} of {ink} dots above the site strip");
    }

    [Fact]
    public void TsplJob_RawSendFails_FallsBackToTheDriverWithTheRawError()
    {
        var service = Create();

        var result = Call(service, "ExecutePrintCore", "1234", 0L, null, DateTime.Now, false, 12, false,
            Call(service, "SnapshotLabelGeometry"))!;

        // Off Windows the spooler write fails; the label then goes to the driver path, whose
        // reason keeps the raw error. (The driver has no such printer here, so it fails too.)
        Assert.Equal("WINDOWS_GDI", Get(result, "Mode"));
        Assert.Contains("spooler", (string)Get(result, "Fallback")!);
        Assert.False((bool)Get(result, "Success")!);
    }

    [Fact]
    public void GdiRender_PutsInkWhereItsLayoutPlacesTheNumber_AboveTheDate()
    {
        var service = Create();
        // A short number grows tall, so only the date's limit keeps it off the date.
        var request = new PrintService.LabelPreviewRequest("12", null, true, DateTime.Now, ProfileType.Wildberries,
            58, 40, false, false, 12, PrintSpeedMode.Windows, null, null, null, 203f);

        var preview = service.RenderLabelPreview(request);

        Assert.NotNull(preview);
        var number = preview!.Elements.Single(e => e.Id == LabelElement.Number.Name);
        float dotsPerMm = 203f / 25.4f;
        var box = RectangleF.Inflate(number.FinalMm, 1f, 1f);
        int inside = 0, outside = 0;
        for (int y = 0; y < preview.HeightDots; y++)
            for (int x = 0; x < preview.WidthDots; x++)
            {
                int o = (y * preview.WidthDots + x) * 4;
                if (preview.Bgra[o] > 100) continue;
                var mm = new PointF(x / dotsPerMm, y / dotsPerMm);
                if (box.Contains(mm)) inside++;
                else if (mm.Y < number.FinalMm.Bottom) outside++;
            }
        // Dark pixels above the site strip belong to the number box the layout reported.
        Assert.True(inside > 1500, $"{inside} dark pixels in the number box");
        Assert.True(outside < inside / 50, $"{outside} dark pixels outside it");
        Assert.InRange(number.FinalMm.Width, 5f, 60f);
        Assert.InRange(number.FinalMm.Bottom, 10f, 40f);
        // The acceptance date sits above the site text and the number ends above it.
        var date = preview.Elements.Single(e => e.Id == LabelElement.Date.Name);
        Assert.True(number.InkMm.Bottom <= date.InkMm.Top + 0.2f, $"number ink ends at {number.InkMm.Bottom} mm, date starts at {date.InkMm.Top} mm");
    }

    [Fact]
    public void PauseCodeLabel_TsplImageCarriesTheQrModulesOfNbPause()
    {
        var service = Create();
        var label = new ServiceLabel("Пауза", null, "*NBPAUSE", "code-pause", "button");
        var args = new object?[] { label, Call(service, "SnapshotLabelGeometry"), Activator.CreateInstance(typeof(PrintService).GetNestedType("PrintPlacement", System.Reflection.BindingFlags.NonPublic)!) };

        var job = ParseTspl((byte[])Call(service, "BuildServiceTsplPayload", args)!);

        var modules = QrCode.Encode("*NBPAUSE")!;
        Assert.Equal(21, modules.GetLength(0));
        Assert.True(FindQr(job, modules), "the *NBPAUSE modules are not in the label's dots");
        Assert.Equal("\r\nPRINT 1,1\r\n", job.Tail);
    }

    [Fact]
    public void TestPrint_NumberClampedIntoThePrintRangeIsQueued_OutOfRangeIsNot()
    {
        var filter = new PrintFilterSettings { MinPrintNumber = 200, MaxPrintNumber = 500 };
        var service = Create(filter: filter);

        // The main window clamps its sample 123 into min..max before calling the service.
        var clamped = Math.Clamp(123, filter.MinPrintNumber, filter.MaxPrintNumber).ToString();
        service.PrintTestNumberAsync(clamped);

        Assert.Equal(1, QueuedJobs(service));
        var (ok, number, message) = service.EvaluateNumber("123");
        Assert.False(ok);
        Assert.Equal("123", number);
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public async Task Unlicensed_NothingIsQueuedOrPrinted()
    {
        var service = Create(licensed: () => false);

        var serviceLabel = await service.PrintServiceLabelAsync(new ServiceLabel("Пауза", null, "*NBPAUSE", "code-pause", "button"));
        var editorTest = await service.PrintEditorTest("1234", "", LabelSet.Empty, "58x40", DateTime.Now);
        try
        {
            service.PrintNumberAsync("1234", "wb-accept", "r1");
        }
        catch (NullReferenceException)
        {
            // The refusal is posted to the WinUI dispatcher, which does not exist off Windows.
        }

        Assert.False(serviceLabel.Success);
        Assert.Equal(Messages.LicenseInvalid, serviceLabel.Error);
        Assert.False(editorTest.Success);
        Assert.Equal(0, QueuedJobs(service));
        Assert.Null(service.ReprintLast("reprint-hotkey"));
    }

    [Fact]
    public void ReprintLast_RequeuesTheLastPrintedLabel()
    {
        var service = Create();
        Assert.Null(service.ReprintLast("reprint-hotkey"));
        var jobType = typeof(PrintService).GetNestedType("PrintJob", System.Reflection.BindingFlags.NonPublic)!;
        var printed = Activator.CreateInstance(jobType, "1234", 0L, "wb-accept", "r1", "QR-1", new DateTime(2026, 1, 2), "1234", false);
        Call(service, "RememberPrinted", printed);

        Assert.Equal("1234", service.ReprintLast("reprint-hotkey"));
        Assert.Equal("1234", service.LastPrintedNumber);
        Assert.Equal(1, QueuedJobs(service));
    }

    [Fact]
    public async Task TsplProbe_IsCachedPerPrinterAndSize_AndARawPrintMarksSupport()
    {
        var probes = new TsplCapabilityService();

        var first = await probes.GetCachedOrProbeAsync("TSC TE200", 58, 40);
        var again = await probes.GetCachedOrProbeAsync(" tsc te200 ", 58, 40);
        probes.MarkSupported("TSC TE200", 58, 40, "TSPL_BITMAP succeeded.");

        // Off Windows nothing can be written to a printer, so the probe says unsupported.
        Assert.Equal(TsplSupportLevel.Unsupported, first.SupportLevel);
        Assert.Same(first, again);
        Assert.Null(probes.TryGetCached("TSC TE200", 40, 30));
        Assert.True(probes.TryGetCached("TSC TE200", 58, 40)!.IsSupported);
        Assert.Equal("ok", probes.LastResultFor("tsc te200"));
    }

    [Fact]
    public void PrintedLabel_IsCountedWithItsTiming()
    {
        var service = Create();
        UsagePrintStats.Shared.SeedTimes(0, 0, 0, 0);
        var steps = Activator.CreateInstance(typeof(PrintService).GetNestedType("PrintSteps", BindingFlags.NonPublic)!)!;
        steps.GetType().GetField("BuildMs")!.SetValue(steps, 20.0);
        steps.GetType().GetField("PrintCallMs")!.SetValue(steps, 27.0);
        var result = Activator.CreateInstance(typeof(PrintService).GetNestedType("PrintExecutionResult", BindingFlags.NonPublic)!,
            true, null, "WINDOWS_GDI", null, null, null, null, null, steps,
            Activator.CreateInstance(typeof(PrintService).GetNestedType("PrintPlacement", BindingFlags.NonPublic)!));
        var before = UsagePrintStats.Shared.Snapshot();

        Call(service, "LogPrintResult", "test", "ref", "1234", result, 0L, 0L, null, null);

        // The label counts on the driver side (the service is in a TSPL mode) with build + print call.
        var after = UsagePrintStats.Shared.Snapshot();
        Assert.Equal(before.Fallback + 1, after.Fallback);
        Assert.Equal(47, after.GdiAvgMs);
    }

    /// <summary>Looks for the symbol, at any whole-dot module size, among the job's dots.</summary>
    private static bool FindQr(TsplJob job, bool[,] modules)
    {
        int n = modules.GetLength(0);
        int right = job.X + job.WidthBytes * 8, bottom = job.Y + job.Height;
        for (int y = job.Y; y < bottom; y++)
            for (int x = job.X; x < right; x++)
            {
                // A finder pattern's outer corner: ink with white to its left and above.
                if (!job.Ink(x, y) || job.Ink(x - 1, y) || job.Ink(x, y - 1)) continue;
                for (int m = 1; m <= 12 && x + n * m <= right && y + n * m <= bottom; m++)
                {
                    int same = 0;
                    for (int r = 0; r < n; r++)
                        for (int c = 0; c < n; c++)
                            if (job.Ink(x + c * m + m / 2, y + r * m + m / 2) == modules[r, c]) same++;
                    if (same == n * n) return true;
                }
            }
        return false;
    }
}
