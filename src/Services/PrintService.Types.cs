/*
 * Small enums and mutable per-job records of the label print service: the number's tone, the
 * scene modes of the measure-then-apply cycle, the raw printer languages, the driver questions a
 * job asked, and the timings and placement one print gathers for its diagnostic event.
 */
using pridevio.Models;

namespace pridevio.Services;

/// <summary>
/// Whether a printer accepts TSPL over the raw spooler path.
/// </summary>
public enum TsplSupportLevel
{
    Unknown = 0,
    Supported = 1,
    Unsupported = 2,
}

public sealed partial class PrintService
{
    /// <summary>Number ink: solid black, or grey (dithered) for the lighter label style.</summary>
    internal enum NumberTone
    {
        Black = 0,
        Grey = 1,
    }

    /// <summary>
    /// Mode of a label scene. Decide (same value as Auto) lets the first noted variant choose
    /// between Measure and Passive; Apply replays the label with the resolved edits.
    /// </summary>
    private enum LabelSceneMode
    {
        Decide = 0,
        Auto = Decide,
        Measure = 1,
        Describe = 2,
        Passive = 3,
        Apply = 4,
    }

    /// <summary>Printer command language guessed for the raw path.</summary>
    private enum RawPrinterLanguage
    {
        None = 0,
        Tspl = 1,
        Zpl = 2,
    }

    /// <summary>Driver questions a job actually sent to the spooler (cache misses).</summary>
    [Flags]
    private enum DriverAsk
    {
        None = 0,
        Valid = 1,
    }

    /// <summary>Per-job step timings in milliseconds; null when the step did not run.</summary>
    private struct PrintSteps
    {
        public double? GateMs;
        public double? TsplBuildMs;
        public double? BuildMs;
        public double? MarginMs;
        public double? PrintCallMs;
        public double? GdiRenderMs;
        public double? GdiStartMs;
        public double? GdiEndMs;
        public RawPrinterWriteTimings? Raw;
        public DriverAsk Asked;
    }

    /// <summary>Where one label landed: frame shift, label size, bitmap box, variant and edits.</summary>
    private struct PrintPlacement
    {
        public int ShiftXTenthMm;
        public int ShiftYTenthMm;
        public (int, int)? LabelMm;
        public LabelFrame? Frame;
        public (int X, int Y)? ShiftDots;
        public (int X, int Y, int WidthBytes, int Height) Bitmap;
        public LabelVariantKey? Layout;
        public EditOutcome? Edits;
        public int? FrameScalePercent;
        public string? FrameSkip;
        public string? FrameQr;
        public string? FrameClamp;
    }
}
