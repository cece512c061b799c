/*
 * Holds the small immutable value types that the label printing code passes between its steps:
 * TSPL text layout, QR placement, GDI page framing and its measured ink, padding profiles, packed
 * monochrome images, per-label options and the record of each printed label. The structs are
 * readonly and set only through constructors or init accessors, so a value cannot change after it
 * is built. TsplProbe is the one type that owns a disposable resource.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using pridevio.Models;
using LegacyPaperSize = System.Drawing.Printing.PaperSize;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private readonly partial record struct TsplNumberLayout
    {
        /// <summary>
        /// Every property here is init-only, so a layout is fixed once created and a changed layout
        /// needs a new value, for example through a with expression.
        /// </summary>
        public FontStyle FontStyle
        {
            get => _fontStyle;
            init => _fontStyle = value;
        }

        public RectangleF NumberRect
        {
            get => _numberRect;
            init => _numberRect = value;
        }

        /// <summary>
        /// Nullable, so a layout can exist without any acceptance date box.
        /// </summary>
        public AcceptanceDateBox? Date
        {
            get => _date;
            init => _date = value;
        }

        public SiteTextPlan SitePlan
        {
            get => _sitePlan;
            init => _sitePlan = value;
        }
    }

    /// <summary>
    /// Owns the Bitmap, and Dispose releases only that bitmap, while Pixels stays an ordinary
    /// managed array. Because this is a struct, every copy refers to the same Bitmap, so only one
    /// copy should be disposed.
    /// </summary>
    private readonly struct TsplProbe : IDisposable
    {
        public TsplProbe(Bitmap bitmap, int[] pixels, int width, int height)
        {
            Bitmap = bitmap;
            Pixels = pixels;
            Width = width;
            Height = height;
        }

        public Bitmap Bitmap { get; }
        public int[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    private readonly record struct QrPlan(int ModuleDots, float Side, bool Corner, float X, float Y);

    /// <summary>
    /// ExpectQr defaults to false, so callers that omit it describe a frame with no QR code
    /// expected.
    /// </summary>
    private readonly record struct GdiFrame(float TranslateX, float TranslateY, float PaperWidth, float PaperHeight, int ScalePercent, bool ExpectQr = false);

    private readonly record struct GdiFrameInk(bool Fits, bool QrDrawn, float Left, float Top, float Right, float Bottom, RectangleF Frame);

    private readonly struct LayoutProfile
    {
        public LayoutProfile(float paddingTopMm, float paddingBottomMm, float paddingLeftMm, float paddingRightMm, float autoScale)
        {
            PaddingTopMm = paddingTopMm;
            PaddingBottomMm = paddingBottomMm;
            PaddingLeftMm = paddingLeftMm;
            PaddingRightMm = paddingRightMm;
            AutoScale = autoScale;
        }

        public float PaddingTopMm { get; }
        public float PaddingBottomMm { get; }
        public float PaddingLeftMm { get; }
        public float PaddingRightMm { get; }
        public float AutoScale { get; }
    }

    /// <summary>
    /// Same shape as LayoutProfile but a separate type, so one cannot be passed where the other is
    /// expected.
    /// </summary>
    private readonly struct TsplLayoutProfile
    {
        public TsplLayoutProfile(float paddingTopMm, float paddingBottomMm, float paddingLeftMm, float paddingRightMm, float autoScale)
        {
            PaddingTopMm = paddingTopMm;
            PaddingBottomMm = paddingBottomMm;
            PaddingLeftMm = paddingLeftMm;
            PaddingRightMm = paddingRightMm;
            AutoScale = autoScale;
        }

        public float PaddingTopMm { get; }
        public float PaddingBottomMm { get; }
        public float PaddingLeftMm { get; }
        public float PaddingRightMm { get; }
        public float AutoScale { get; }
    }

    /// <summary>
    /// Packed holds the image rows at WidthBytes bytes per row, and the Min and Max values bound
    /// the pixels that carry ink.
    /// </summary>
    private readonly struct PackedMonochromeBitmap
    {
        public PackedMonochromeBitmap(byte[] packed, int widthBytes, int minX, int minY, int maxX, int maxY)
        {
            Packed = packed;
            WidthBytes = widthBytes;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public byte[] Packed { get; }
        public int WidthBytes { get; }
        public int MinX { get; }
        public int MinY { get; }
        public int MaxX { get; }
        public int MaxY { get; }

        /// <summary>
        /// True only when both ranges are non-empty: MinX=3, MaxX=3, MinY=7, MaxY=7 gives one inked
        /// pixel and true, while MinX=5 with MaxX=4 gives false.
        /// </summary>
        public bool HasInk => MaxX >= MinX && MaxY >= MinY;
    }

    /// <summary>
    /// Only QrPayload is required, and the other values default to no acceptance text, a Black tone
    /// and SideDate off.
    /// </summary>
    private readonly record struct LabelOptions(string QrPayload, string AcceptanceText = null, NumberTone Tone = NumberTone.Black, bool SideDate = false);

    private readonly partial record struct PrintedLabel(string Number, string QrPayload, DateTime AcceptedAt);
}
