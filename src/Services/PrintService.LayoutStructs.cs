/*
 * Small immutable value types that carry data between label layout steps: a TSPL probe that owns a
 * bitmap, QR placement, padding profiles, packed monochrome images with their ink bounds,
 * per-label options, the printed-label record, and the site text plan and layout.
 */
using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Dispose releases only the Bitmap, and Pixels stays an ordinary array. Every copy of this
    /// struct refers to the same Bitmap, so exactly one copy should be disposed.
    /// </summary>
    private readonly struct TsplProbe(Bitmap bitmap, int[] pixels, int width, int height) : IDisposable
    {
        public Bitmap Bitmap { get; } = bitmap;
        public int[] Pixels { get; } = pixels;
        public int Width { get; } = width;
        public int Height { get; } = height;

        public void Dispose() => Bitmap.Dispose();
    }

    private readonly record struct QrPlan(int ModuleDots, float Side, bool Corner, float X, float Y);

    private readonly struct LayoutProfile(float paddingTopMm, float paddingBottomMm, float paddingLeftMm, float paddingRightMm, float autoScale)
    {
        public float PaddingTopMm { get; } = paddingTopMm;
        public float PaddingBottomMm { get; } = paddingBottomMm;
        public float PaddingLeftMm { get; } = paddingLeftMm;
        public float PaddingRightMm { get; } = paddingRightMm;
        public float AutoScale { get; } = autoScale;
    }
    /// <summary>
    /// Has the same shape as LayoutProfile but is a distinct type, so a TSPL profile cannot be
    /// passed where a GDI profile is expected.
    /// </summary>
    private readonly struct TsplLayoutProfile(float paddingTopMm, float paddingBottomMm, float paddingLeftMm, float paddingRightMm, float autoScale)
    {
        public float PaddingTopMm { get; } = paddingTopMm;
        public float PaddingBottomMm { get; } = paddingBottomMm;
        public float PaddingLeftMm { get; } = paddingLeftMm;
        public float PaddingRightMm { get; } = paddingRightMm;
        public float AutoScale { get; } = autoScale;
    }
    private readonly struct PackedMonochromeBitmap(byte[] packed, int widthBytes, int minX, int minY, int maxX, int maxY)
    {
        public byte[] Packed { get; } = packed;
        public int WidthBytes { get; } = widthBytes;
        public int MinX { get; } = minX;
        public int MinY { get; } = minY;
        public int MaxX { get; } = maxX;
        public int MaxY { get; } = maxY;
        /// <summary>
        /// True only when both ranges are non-empty: MinX=MaxX=3 with MinY=MaxY=7 is one inked
        /// pixel and gives true, while MinX=5 with MaxX=4 gives false.
        /// </summary>
        public bool HasInk => MaxX >= MinX && MaxY >= MinY;
    }

    /// <summary>
    /// Only QrPayload is required; the defaults give no acceptance text, Black tone and no side
    /// date.
    /// </summary>
    private readonly record struct LabelOptions(string QrPayload, string? AcceptanceText = null, NumberTone Tone = NumberTone.Black, bool SideDate = false);

    private readonly record struct PrintedLabel(string Number, string QrPayload, DateTime AcceptedAt);

    /// <summary>
    /// CappedSize stays null unless it is set through an initializer or a with expression.
    /// </summary>
    private readonly record struct SiteTextPlan(float Height, float BandY, float BandHeight)
    {
        /// <summary>Size step (percent of the automatic scale) an edit caps the site text at.</summary>
        public int? CappedSize { get; init; }
    }

    private readonly record struct SiteTextLayout(float Scale, float ShiftX, float ShiftY, SiteSlashes Slash, RectangleF Ink, bool PrinterDots);
}
