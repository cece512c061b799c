/*
 * TSPL twins of the GDI layout helpers (site strip, number box, fonts and formats in printer dots
 * at eight dots per millimetre), the packing of a rendered canvas into the 1-bit BITMAP rows the
 * printer takes (a cleared bit prints), the grey number tone, and the small geometry helpers the
 * scene, frame and mark code share.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>GDI paper units (1/100 inch) per millimetre.</summary>
    private const float GdiUnitsPerMm = 3.937008f;

    private static float DotsToGdiUnits(float dots) => dots / RawDotsPerMillimetre * GdiUnitsPerMm;

    private static RectangleF GdiUnitsToDots(RectangleF r)
    {
        const float k = RawDotsPerMillimetre / GdiUnitsPerMm;
        return new RectangleF(r.X * k, r.Y * k, r.Width * k, r.Height * k);
    }

    /// <summary>
    /// Site strip, its inset text box and the gap above it, in printer dots: the same tiers as
    /// BuildSiteRectangles, measured at eight dots per millimetre.
    /// </summary>
    private static (RectangleF, RectangleF, float) BuildTsplSiteRectangles(float paperWidthDots, float paperHeightDots, float siteMultiplier)
    {
        var (site, text, gap) = BuildSiteRectangles(DotsToGdiUnits(paperWidthDots), DotsToGdiUnits(paperHeightDots), siteMultiplier);
        return (GdiUnitsToDots(site), GdiUnitsToDots(text), gap * RawDotsPerMillimetre / GdiUnitsPerMm);
    }

    private static RectangleF BuildTsplNumberRectangle(int widthDots, int heightDots, TsplLayoutProfile profile, float siteHeight, float gapHeight,
        int digitCount, bool hasHyphen, bool isNarrow)
    {
        var gdiProfile = new LayoutProfile(profile.PaddingTopMm, profile.PaddingBottomMm, profile.PaddingLeftMm, profile.PaddingRightMm, profile.AutoScale);
        var rect = BuildNumberRectangle(DotsToGdiUnits(widthDots), DotsToGdiUnits(heightDots), gdiProfile,
            DotsToGdiUnits(siteHeight), DotsToGdiUnits(gapHeight), digitCount, hasHyphen, isNarrow);
        return GdiUnitsToDots(rect);
    }

    private static TsplLayoutProfile ResolveTsplLayoutProfile(int digitCount, bool hasHyphen, bool isNarrow)
    {
        var p = ResolveLayoutProfile(digitCount, hasHyphen, isNarrow);
        return new TsplLayoutProfile(p.PaddingTopMm, p.PaddingBottomMm, p.PaddingLeftMm, p.PaddingRightMm, p.AutoScale);
    }

    /// <summary>Site multiplier and number font scale, as GetNumberLayoutParameters gives them.</summary>
    private static (float SiteMultiplier, float FontScale) GetTsplNumberLayoutParameters(string core)
    {
        var (siteMultiplier, _, scale) = GetNumberLayoutParameters(core);
        return (siteMultiplier, scale);
    }

    /// <summary>
    /// A new font sized in canvas pixels (one pixel is one printer dot); the caller disposes it.
    /// A missing family falls back to the generic sans-serif one.
    /// </summary>
    private static Font CreateTsplBitmapFont(string family, float size, FontStyle style)
    {
        var font = new Font(family, Math.Max(1f, size), style, GraphicsUnit.Pixel);
        if (font.Name == family)
            return font;
        font.Dispose();
        return new Font(FontFamily.GenericSansSerif, Math.Max(1f, size), style, GraphicsUnit.Pixel);
    }

    private static StringFormat CreateTsplNumberStringFormat() => CreateNumberStringFormat();

    private static StringFormat CreateTsplCenteredStringFormat() => CreateCenteredStringFormat();

    /// <summary>Largest bold size (in dots) whose text fits <paramref name="size"/>, times scale.</summary>
    private static float FitTsplNumberFontSize(Graphics g, string text, SizeF size, float scale)
    {
        using var format = CreateTsplNumberStringFormat();
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);
        float low = 2f, high = Math.Max(4f, size.Height * 2f), best = low;
        for (int i = 0; i < 14; i++)
        {
            float mid = (low + high) / 2f;
            using var font = CreateTsplBitmapFont(NumberFontFamily, mid, FontStyle.Bold);
            var measured = g.MeasureString(text, font, unbounded, format);
            if (measured.Width <= size.Width && measured.Height <= size.Height)
            {
                best = mid;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return Math.Max(1f, best * scale);
    }

    private static Font BuildTsplNumberFont(Graphics g, string text, SizeF size, float scale) =>
        CreateTsplBitmapFont(NumberFontFamily, FitTsplNumberFontSize(g, text, size, scale), FontStyle.Bold);

    /// <summary>Largest site font (in dots) at which the website text fits 99.5 % of the box.</summary>
    private static Font BuildTsplSiteFont(Graphics g, RectangleF measure)
    {
        using var format = CreateTsplCenteredStringFormat();
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);
        float low = 2f, high = Math.Max(4f, measure.Height * 2f), best = low;
        while (high - low > 0.5f)
        {
            float mid = (low + high) / 2f;
            using var font = CreateTsplBitmapFont("Segoe UI", mid, FontStyle.Regular);
            var size = g.MeasureString(PrinterSettings.WebsiteText, font, unbounded, format);
            if (size.Width <= measure.Width * 0.995f && size.Height <= measure.Height * 0.995f)
            {
                best = mid;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return CreateTsplBitmapFont("Segoe UI", best, FontStyle.Regular);
    }

    /// <summary>Site rectangles for either path: printer dots or GDI paper units.</summary>
    private static (RectangleF, RectangleF, float) ComputeBarcodeLayout(float multiplier, float paperWidth, float paperHeight, bool printerDots) =>
        printerDots
            ? BuildTsplSiteRectangles((int)paperWidth, (int)paperHeight, multiplier)
            : BuildSiteRectangles(paperWidth, paperHeight, multiplier);

    /// <summary>The number font family (Arial), or the generic sans-serif one when it is missing.</summary>
    private static FontFamily ResolveNumberFontFamily()
    {
        try
        {
            return new FontFamily(NumberFontFamily);
        }
        catch (ArgumentException)
        {
            return new FontFamily(System.Drawing.Text.GenericFontFamilies.SansSerif);
        }
    }

    /// <summary>
    /// Packs the canvas into rows of 1-bit dots, most significant bit first, where a cleared bit is
    /// ink (the TSPL BITMAP convention) and pad bits stay white. The ink bounds are kept for
    /// cropping. A pooled canvas's own buffer <paramref name="pixels"/> takes the rows, so no
    /// second buffer is made (GDI+ outside Windows keeps its own copy of the pixels, so the rows are
    /// always read back from the bitmap).
    /// </summary>
    private static PackedMonochromeBitmap ConvertToTsplMonochromePacked(Bitmap bmp, int[]? pixels = null)
    {
        int width = bmp.Width, height = bmp.Height;
        int widthBytes = (width + 7) / 8;
        var packed = new byte[widthBytes * height];
        packed.AsSpan().Fill(0xFF);
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;

        int[] source = pixels != null && pixels.Length >= width * height ? pixels : new int[width * height];
        {
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, source, y * width, width);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        for (int y = 0; y < height; y++)
        {
            var row = source.AsSpan(y * width, width);
            for (int x = 0; x < width; x++)
            {
                int argb = row[x];
                if (argb == WhiteArgb || !IsTsplBlack(argb))
                    continue;
                packed[y * widthBytes + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        return new PackedMonochromeBitmap(packed, widthBytes, minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Crops the packed rows to the ink, on whole bytes horizontally: x is in dots (a multiple of
    /// eight), y the first inked row. A canvas without ink sends one white byte at the origin.
    /// </summary>
    private static byte[] BuildTsplCroppedBitmapPayload(PackedMonochromeBitmap mono, int width, out int x, out int y, out int widthBytes, out int height)
    {
        if (!mono.HasInk)
        {
            x = 0;
            y = 0;
            widthBytes = 1;
            height = 1;
            return new byte[] { 0xFF };
        }

        int firstByte = mono.MinX >> 3;
        int lastByte = mono.MaxX >> 3;
        widthBytes = lastByte - firstByte + 1;
        height = mono.MaxY - mono.MinY + 1;
        x = firstByte * 8;
        y = mono.MinY;
        var cropped = new byte[widthBytes * height];
        for (int row = 0; row < height; row++)
            Buffer.BlockCopy(mono.Packed, (mono.MinY + row) * mono.WidthBytes + firstByte, cropped, row * widthBytes, widthBytes);
        return cropped;
    }

    /// <summary>
    /// Grey tone on a printer canvas: every dark dot on one colour of a one-dot checkerboard turns
    /// white, every other dark dot black, so the number prints at half coverage.
    /// </summary>
    private static void ApplyGreyTone(Bitmap bmp, int threshold)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[bmp.Width];
            for (int y = 0; y < bmp.Height; y++)
            {
                var line = data.Scan0 + y * data.Stride;
                Marshal.Copy(line, row, 0, row.Length);
                for (int x = 0; x < row.Length; x++)
                {
                    int argb = row[x];
                    if (argb == WhiteArgb)
                        continue;
                    double luma = 0.299 * ((argb >> 16) & 0xFF) + 0.587 * ((argb >> 8) & 0xFF) + 0.114 * (argb & 0xFF);
                    row[x] = luma < threshold && ((x + y) & 1) == 0 ? BlackArgb : WhiteArgb;
                }
                Marshal.Copy(row, 0, line, row.Length);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Grey tone through a driver: the number is drawn, then a 50 % white hatch (device-dot
    /// pattern) is laid over its ink box so only half of its dots stay dark.
    /// </summary>
    private static void DrawGreyNumber(Graphics g, RectangleF inkBounds, int threshold, Action<Graphics> draw)
    {
        draw(g);
        if (inkBounds.Width <= 0 || inkBounds.Height <= 0)
            return;
        using var lighten = new HatchBrush(HatchStyle.Percent50, Color.White, Color.Transparent);
        g.FillRectangle(lighten, inkBounds);
    }

    /// <summary>Offset in tenths of a millimetre as whole device dots, halves away from zero.</summary>
    private static int TenthMmToDots(int tenthMm, float unitsPerMm, float devicePerUnit) =>
        (int)MathF.Round(tenthMm / 10f * unitsPerMm * devicePerUnit, MidpointRounding.AwayFromZero);

    /// <summary>Bounds of a rectangle's four corners after the matrix; an empty one stays empty.</summary>
    private static RectangleF MapBounds(Matrix m, RectangleF r)
    {
        if (r.IsEmpty)
            return r;
        var points = new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom), new PointF(r.Right, r.Bottom) };
        m.TransformPoints(points);
        float left = points.Min(p => p.X), top = points.Min(p => p.Y);
        return RectangleF.FromLTRB(left, top, points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// Adds a number with its mark to the path, the mark beside (left of) or above the number as
    /// MarkedLine.Fit decides, scaled into <paramref name="box"/>. Gives the number-only and the
    /// mark ink boxes in path coordinates; false when the pair does not fit.
    /// </summary>
    private static bool TryAddMarkedLine(GraphicsPath path, string text, string mark, FontFamily family, FontStyle style, StringFormat format,
        RectangleF bounds, RectangleF box, float maxInkHeight, float unitsPerMm, out RectangleF numberBounds, out RectangleF markBounds)
    {
        numberBounds = RectangleF.Empty;
        markBounds = RectangleF.Empty;
        RectangleF markInk;
        using (var probe = new GraphicsPath())
        {
            probe.AddString(mark, family, (int)style, InkReferenceEmSize, PointF.Empty, format);
            markInk = probe.GetBounds();
        }
        if (MarkedLine.Create(bounds, markInk, unitsPerMm) is not { } line)
            return false;

        float cap = float.IsInfinity(maxInkHeight) ? float.PositiveInfinity : maxInkHeight / bounds.Height;
        float scale = line.Fit(box, cap, out bool above, out float markHeight);
        if (!(scale > 0f) || !(markHeight > 0f))
            return false;

        float markScale = markHeight / markInk.Height;
        float gap = markHeight * 0.35f;
        using var number = new GraphicsPath();
        number.AddString(text, family, (int)style, InkReferenceEmSize * scale, PointF.Empty, format);
        using var markPath = new GraphicsPath();
        markPath.AddString(mark, family, (int)style, InkReferenceEmSize * markScale, PointF.Empty, format);
        var n = number.GetBounds();
        var m = markPath.GetBounds();

        using (var move = new Matrix())
        {
            if (above)
            {
                // Mark on top, centred over the number.
                move.Translate(n.X + (n.Width - m.Width) / 2f - m.X, n.Y - gap - m.Height - m.Y);
            }
            else
            {
                // Mark left of the number, bottoms aligned.
                move.Translate(n.X - gap - m.Width - m.X, n.Bottom - m.Height - m.Y);
            }
            markPath.Transform(move);
        }

        numberBounds = number.GetBounds();
        markBounds = markPath.GetBounds();
        path.AddPath(markPath, false);
        path.AddPath(number, false);
        return true;
    }

    /// <summary>
    /// The frame box in dots on a canvas of the given size: scaled about the centre by the
    /// percentage (halves away from zero), moved by the dot offsets. At 100 % and below the part
    /// the offset pushes off the canvas is cut, so an offset also shrinks the frame.
    /// </summary>
    private static (float Left, float Top, float Right, float Bottom) FrameBounds(float width, float height, int dxDots, int dyDots, int scalePercent)
    {
        float frameWidth = scalePercent == FullScalePercent ? width : MathF.Round(width * scalePercent / 100f, MidpointRounding.AwayFromZero);
        float frameHeight = scalePercent == FullScalePercent ? height : MathF.Round(height * scalePercent / 100f, MidpointRounding.AwayFromZero);
        float left = (width - frameWidth) / 2f + dxDots;
        float top = (height - frameHeight) / 2f + dyDots;
        float right = left + frameWidth;
        float bottom = top + frameHeight;
        if (scalePercent <= FullScalePercent)
        {
            left = Math.Max(0f, left);
            top = Math.Max(0f, top);
            right = Math.Min(width, right);
            bottom = Math.Min(height, bottom);
        }
        return (left, top, right, bottom);
    }

    /// <summary>Moves the drawing to the frame's origin; the body is then laid out at the frame's size.</summary>
    private static void ApplyGdiFrame(Graphics g, GdiFrame? frame, ref float bodyWidth, ref float bodyHeight)
    {
        if (frame is not { } f)
            return;
        g.TranslateTransform(f.TranslateX, f.TranslateY);
        bodyWidth = f.PaperWidth;
        bodyHeight = f.PaperHeight;
    }
}
