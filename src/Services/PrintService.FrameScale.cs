/*
 * Searches down from a requested scale percent for the largest frame whose rendered ink stays
 * inside the paper, and reports that frame with whether its QR was drawn. FindGdiFrameScale gets
 * candidate frames from GdiFrameArea and renders each through MeasureGdiFrameInk onto a white
 * raster. On a miss, it uses the measured overshoot to jump straight to a lower scale. Every probe
 * saves the per-thread t_ fields, sets them for a read-only, describe or measuring pass, and
 * restores them in finally, so the caller's print state comes back as it was. RenderGdiLabelBody
 * lays out and draws the number, site band and acceptance date, sizing the number from the profile
 * ResolveLayoutProfile picks by digit count.
 */
using System;
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Picks the largest frame scale whose ink stays on the paper.
    /// </summary>
    /// <returns>
    /// The frame, its scale and the QR decision (null when inconclusive), and how many probes ran.
    /// </returns>
    private (GdiFrame? Frame, int Scale, bool? QrDrawn, int Probes) FindGdiFrameScale(System.Drawing.Drawing2D.Matrix page, float dpiX, float dpiY, string num, LabelOptions options, float paperWidth, float paperHeight, float perUnitX, float perUnitY, int dotsX, int dotsY, int scalePercent, LabelSet? set)
    {
        // Tolerance for floating-point error when comparing the overshoot.
        const float FrameSlack = 1f / 1000f;

        // Declared before NextCandidate so the local function can capture it; it is assigned
        // further down, before the loop that is the only caller of NextCandidate.
        System.Drawing.Graphics device;

        // Where the next scale to measure goes after one is rejected: the largest lower scale whose
        // frame takes back the whole overshoot.
        int NextCandidate(int from, GdiFrameInk over)
        {
            // MeasureGdiFrameInk reports NaN overshoot when it fails or skips an oversized raster,
            // so there is nothing to subtract and the search steps down by one.
            if (!float.IsFinite(over.Left) || !float.IsFinite(over.Top) ||
                !float.IsFinite(over.Right) || !float.IsFinite(over.Bottom))
            {
                return from - 1;
            }

            // Walks down one percent at a time and stops above FullScalePercent; a scale that
            // yields no frame is skipped.
            for (int lower = from - 1; lower > FullScalePercent; lower--)
            {
                GdiFrame? candidate = GdiFrameArea(paperWidth, paperHeight, perUnitX, perUnitY, dotsX, dotsY, lower);
                if (candidate is null)
                {
                    continue;
                }

                GdiFrame lowerFrame = candidate.Value;
                // The lower frame in device dots, under the same page mapping the probe rasters
                // use, so its edges compare directly with the rejected frame's painted bounds.
                RectangleF lowerDots = DeviceBounds(device, new RectangleF(
                    lowerFrame.TranslateX, lowerFrame.TranslateY, lowerFrame.PaperWidth, lowerFrame.PaperHeight));

                // Each side's overshoot must be taken back by how far the lower frame pulls that
                // edge inward. Example: ink 3 dots past the left edge, lower frame's left 3.2 dots
                // right of the rejected one gives 3 − 3.2 = −0.2 ≤ FrameSlack, so that side
                // passes.
                if (over.Left - (lowerDots.Left - over.Frame.Left) <= FrameSlack &&
                    over.Top - (lowerDots.Top - over.Frame.Top) <= FrameSlack &&
                    over.Right - (over.Frame.Right - lowerDots.Right) <= FrameSlack &&
                    over.Bottom - (over.Frame.Bottom - lowerDots.Bottom) <= FrameSlack)
                {
                    return lower;
                }
            }

            // No lower scale absorbs the overshoot: above 101 the search resumes at 101, otherwise
            // FullScalePercent is returned, which ends the outer loop because it runs only while
            // scale exceeds FullScalePercent.
            return from > 101 ? 101 : FullScalePercent;
        }

        // 1x1: only the page mapping is read off this surface.
        using Bitmap pixel = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The same resolution CopyGdiPageMapping divides by, so DeviceBounds here yields the same
        // dots as on the probe rasters.
        pixel.SetResolution(InkReferenceEmSize, InkReferenceEmSize);
        device = System.Drawing.Graphics.FromImage(pixel);

        int probes = 0;

        try
        {
            // This surface serves only DeviceBounds inside NextCandidate; it needs the probes'
            // mapping or the dot distances it compares would not match.
            CopyGdiPageMapping(device, page, dpiX, dpiY);

            // Starting one above the request lets the growth loop reach scalePercent but never
            // pass it.
            int ceiling = scalePercent + 1;
            int scale = scalePercent;

            while (scale > FullScalePercent)
            {
                GdiFrame? frame = GdiFrameArea(paperWidth, paperHeight, perUnitX, perUnitY, dotsX, dotsY, scale);
                if (frame is null)
                {
                    // A scale with no frame becomes the ceiling, so a later growth step never
                    // tries it again.
                    ceiling = scale;
                    scale--;
                    continue;
                }

                GdiFrameInk ink = MeasureGdiFrameInk(page, dpiX, dpiY, num, options, paperWidth, paperHeight, frame.Value, set);
                probes++;

                if (ink.Fits)
                {
                    // Grow upward past a pessimistic near-fit: ceiling marks the smallest scale known not to.
                    int best = scale;
                    GdiFrame bestArea = frame.Value;
                    bool bestQr = ink.QrDrawn;

                    // Each step up is measured again; growth stops at the first scale with no
                    // frame or that does not fit, or just below ceiling. Example: 120 rejected,
                    // NextCandidate jumps to 112 with ceiling 120; if 112 fits, 113 through 119
                    // are tried in turn.
                    while (best + 1 < ceiling)
                    {
                        GdiFrame? grow = GdiFrameArea(paperWidth, paperHeight, perUnitX, perUnitY, dotsX, dotsY, best + 1);
                        if (grow is null)
                        {
                            break;
                        }
                        GdiFrameInk ok = MeasureGdiFrameInk(page, dpiX, dpiY, num, options, paperWidth, paperHeight, grow.Value, set);
                        probes++;
                        if (!ok.Fits)
                        {
                            break;
                        }
                        best++;
                        bestArea = grow.Value;
                        bestQr = ok.QrDrawn;
                    }

                    return (bestArea, best, bestQr, probes);
                }

                int outer = scale;
                // A rejected scale becomes the ceiling, so growth after a later fit stays strictly
                // below a scale known to overshoot.
                ceiling = outer;
                scale = NextCandidate(outer, ink);
            }

            // Nothing above FullScalePercent fit: no frame, no QR decision, and FullScalePercent
            // as the scale.
            return (null, FullScalePercent, null, probes);
        }
        finally
        {
            // Runs on every exit, including the early return from inside the growth loop.
            device.Dispose();
        }
    }

    /// <summary>
    /// The frame a print area of paperWidth × paperHeight yields at a scale, without drawing;
    /// null when either side would fall under 7 mm.
    /// </summary>
    private static GdiFrame? GdiFrameArea(float paperWidth, float paperHeight, float perUnitX, float perUnitY, int dotsX, int dotsY, int scalePercent)
    {
        // 7 × 3.937008, the units-per-millimetre factor RenderGdiLabelBody uses, so the minimum
        // side is compared in the same paper units as paperWidth.
        float minimumSideMillimetres = 27.559055f; // 7.0 mm

        // At this scale the frame is only the paper shifted by the dot offsets; FrameBounds is not
        // consulted.
        if (scalePercent == FullScalePercent)
        {
            // Dot offsets converted to paper units; the usable size shrinks by the offset's
            // magnitude whichever way it points.
            float translateX = dotsX / perUnitX;
            float translateY = dotsY / perUnitY;
            float width = paperWidth - Math.Abs(translateX);
            float height = paperHeight - Math.Abs(translateY);
            // The negated comparisons also turn NaN sizes away; with both offsets zero this case
            // yields no frame even on a large paper.
            if ((dotsX == 0 && dotsY == 0) || !(width >= minimumSideMillimetres) || !(height >= minimumSideMillimetres))
            {
                return null;
            }

            // A negative offset shrinks the frame but is not applied as a shift, so the
            // translation never goes below zero here.
            return new GdiFrame(
                Math.Max(0f, translateX),
                Math.Max(0f, translateY),
                width,
                height,
                FullScalePercent,
                false); // 100% is the base case, never an expansion
        }

        (float left, float top, float right, float bottom) = FrameBounds(
            paperWidth * perUnitX, paperHeight * perUnitY, dotsX, dotsY, scalePercent);
        // FrameBounds works in dots (paper size × perUnit); its edges are turned back into paper
        // units, and here the translation may be negative.
        float translateXAtScale = left / perUnitX;
        float translateYAtScale = top / perUnitY;
        // The side check counts only the part of the frame that lies on the paper, clipped to zero
        // and the paper edge; the frame returned below keeps its full, unclipped size.
        float widthAtScale = (Math.Min(paperWidth * perUnitX, right) - Math.Max(0f, left)) / perUnitX;
        float heightAtScale = (Math.Min(paperHeight * perUnitY, bottom) - Math.Max(0f, top)) / perUnitY;
        // As at the base scale, NaN sizes fail these negated checks and give null.
        if (!(widthAtScale >= minimumSideMillimetres) || !(heightAtScale >= minimumSideMillimetres))
        {
            return null;
        }

        return new GdiFrame(translateXAtScale, translateYAtScale, (right - left) / perUnitX, (bottom - top) / perUnitY, scalePercent, false);
    }

    /// <summary>
    /// Sets up <paramref name="target"/>'s transform with the page mapping at the ink reference resolution.
    /// </summary>
    private static void CopyGdiPageMapping(System.Drawing.Graphics target, System.Drawing.Drawing2D.Matrix page, float dpiX, float dpiY)
    {
        // The scale is set first and the page matrix multiplied in after it; with
        // MultiplyTransform's default prepend order, points pass through page first and this dpi
        // ratio last, bringing the InkReferenceEmSize-dpi surfaces to the printer's dpi. Swapping
        // the two calls changes the mapping.
        target.ScaleTransform(dpiX / InkReferenceEmSize, dpiY / InkReferenceEmSize);
        target.MultiplyTransform(page);
        target.PageUnit = GraphicsUnit.Display;
        target.SmoothingMode = SmoothingMode.HighQuality;
        target.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>
    /// Whether the number's QR gets drawn at the given frame, answered by a describe scene.
    /// </summary>
    private bool DescribeGdiQr(System.Drawing.Drawing2D.Matrix page, float dpiX, float dpiY, string num, LabelOptions options, float paperWidth, float paperHeight, GdiFrame? frame)
    {
        // RenderGdiLabelBody and the scene write these per-thread fields, so they are saved here
        // and put back in finally whether the render returns or throws.
        LabelScene? savedScene = t_scene;
        LabelVariantKey? savedVariant = t_variant;
        EditOutcome? savedEdits = t_editOutcome;
        bool savedReadOnly = t_cacheReadOnly;
        bool savedDrawn = t_qrDrawn;
        bool savedLayoutShifted = t_layoutShifted;

        // A scene with no set; after the render its Variant records the chosen variant, which
        // answers the QR question.
        LabelScene describeScene = new LabelScene(null, LabelSceneMode.Describe);
        t_scene = describeScene;
        t_cacheReadOnly = true;
        // The fields set here mean this pass leaves the cache untouched.
        t_layoutShifted = false; // describe only: no print flow queues on it

        try
        {
            // 1x1 probe body: the QR placement reads no pixel values.
            using Bitmap pixel = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            pixel.SetResolution(InkReferenceEmSize, InkReferenceEmSize);
            using System.Drawing.Graphics describe = System.Drawing.Graphics.FromImage(pixel);
            CopyGdiPageMapping(describe, page, dpiX, dpiY);

            float bodyWidth = paperWidth;
            float bodyHeight = paperHeight;
            // bodyWidth and bodyHeight start at the paper size and come back from ApplyGdiFrame as
            // the size the body is laid out in.
            ApplyGdiFrame(describe, frame, ref bodyWidth, ref bodyHeight);

            RenderGdiLabelBody(describe, num, options, bodyWidth, bodyHeight);

            // No recorded variant and a variant without a QR both answer false.
            return describeScene.Variant is { } k && k.HasQr;
        }
        catch (Exception)
        {
            // Any failure during the describe render is taken as no QR drawn.
            return false;
        }
        finally
        {
            t_scene = savedScene;
            t_variant = savedVariant;
            t_editOutcome = savedEdits;
            t_cacheReadOnly = savedReadOnly;
            t_qrDrawn = savedDrawn;
            t_layoutShifted = savedLayoutShifted;
        }
    }

    /// <summary>
    /// Whether a frame keeps the body's ink inside the paper. Looks at non-white pixels; a drawn QR
    /// counts by its rectangle.
    /// </summary>
    private GdiFrameInk MeasureGdiFrameInk(System.Drawing.Drawing2D.Matrix page, float dpiX, float dpiY, string num, LabelOptions options, float paperWidth, float paperHeight, GdiFrame frame, LabelSet? set)
    {
        // Save and restore every per-thread flag this probe touches.
        LabelScene? savedScene = t_scene;
        LabelVariantKey? savedVariant = t_variant;
        EditOutcome? savedEdits = t_editOutcome;
        bool savedReadOnly = t_cacheReadOnly;

        bool savedDrawn = t_qrDrawn;
        Rectangle? savedQrRect = t_qrRect;
        bool savedLayoutShifted = t_layoutShifted;
        bool savedLogHold = t_qrLogHold;
        DiagFields savedLogHeld = t_qrLogHeld;
        LabelElement? savedHideElement = t_hideElement;
        LabelElement? savedOnlyElement = t_onlyElement;

        // Every field changed here is restored in finally, so probing between real prints leaves
        // their state as it was.
        t_scene = null;
        t_cacheReadOnly = true;
        t_layoutShifted = false; // measuring only: no print flow queues on it
        t_qrLogHold = true;
        t_hideElement = null;
        t_onlyElement = null;

        try
        {
            // 1x1: only the page mapping is read off this surface.
            using Bitmap pixel = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            pixel.SetResolution(InkReferenceEmSize, InkReferenceEmSize);
            RectangleF paper;
            RectangleF painted;

            {
                using System.Drawing.Graphics probe = System.Drawing.Graphics.FromImage(pixel);
                CopyGdiPageMapping(probe, page, dpiX, dpiY);
                // Paper and frame rectangles in device dots under the mapping the raster uses;
                // their union sizes the raster.
                paper = DeviceBounds(probe, new RectangleF(0f, 0f, paperWidth, paperHeight));
                painted = DeviceBounds(probe, new RectangleF(
                    frame.TranslateX, frame.TranslateY, frame.PaperWidth, frame.PaperHeight));
            }

            // The union bounds, floored and ceiled outward with two dots of margin, at even offsets.
            int rasterLeft = (int)MathF.Floor(Math.Min(paper.Left, painted.Left)) - 2;
            int rasterTop = (int)MathF.Floor(Math.Min(paper.Top, painted.Top)) - 2;

            // Subtracting the low bit rounds down to an even value, negatives included: −5 & 1 is
            // 1, giving −6.
            rasterLeft -= rasterLeft & 1;
            rasterTop -= rasterTop & 1;

            int rasterRight = (int)MathF.Ceiling(Math.Max(paper.Right, painted.Right)) + 2;
            int rasterBottom = (int)MathF.Ceiling(Math.Max(paper.Bottom, painted.Bottom)) + 2;
            int width = rasterRight - rasterLeft;
            int height = rasterBottom - rasterTop;

            // An empty or oversized raster (over six million pixels, e.g. 3000 × 2001) is not
            // drawn; the NaN overshoot makes NextCandidate step down by one.
            if (width <= 0 || height <= 0 || (long)width * height > 6_000_000)
            {
                return new GdiFrameInk(false, false, float.NaN, float.NaN, float.NaN, float.NaN, painted);
            }

            using Bitmap raster = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            raster.SetResolution(InkReferenceEmSize, InkReferenceEmSize);

            {
                using System.Drawing.Graphics draw = System.Drawing.Graphics.FromImage(raster);
                // A white background means only pixels the body drew register as ink in
                // FindNonWhiteBounds.
                draw.Clear(Color.White);
                CopyGdiPageMapping(draw, page, dpiX, dpiY);
                // Appended after the page mapping, so rasterLeft and rasterTop in device dots land
                // on pixel 0,0.
                draw.TranslateTransform(-rasterLeft, -rasterTop, System.Drawing.Drawing2D.MatrixOrder.Append);

                float bodyWidth = paperWidth;
                float bodyHeight = paperHeight;
                ApplyGdiFrame(draw, frame, ref bodyWidth, ref bodyHeight);

                // Cleared so qrDrawn and t_qrRect below reflect this pass only.
                t_qrDrawn = false;
                t_qrRect = null;
                // With edits, the render runs inside a Decide scene through RunLabelScene;
                // otherwise the body is drawn once directly.
                if (set is not null && set.HasEdits)
                {
                    LabelScene probe = new LabelScene(set, LabelSceneMode.Decide)
                    {
                        // The paper as seen from the frame, cut to the body.
                        Clamp = RectangleF.Intersect(
                            new RectangleF(-frame.TranslateX, -frame.TranslateY, paperWidth, paperHeight),
                            new RectangleF(0f, 0f, bodyWidth, bodyHeight))
                    };
                    t_scene = probe;
                    RunLabelScene(probe, 3.937008f,
                        () => MeasureDevicePerUnit(draw),
                        () => RenderGdiLabelBody(draw, num, options, bodyWidth, bodyHeight),
                        () => draw.Clear(Color.White));
                    // Cleared at once so nothing else in this probe runs under the Decide scene;
                    // finally restores the saved one.
                    t_scene = null;
                }
                else
                {
                    RenderGdiLabelBody(draw, num, options, bodyWidth, bodyHeight);
                }

                // Drawing is flushed before the raster's pixels are read.
                draw.Flush();
            }

            bool qrDrawn = t_qrDrawn;

            // Overshoot per side in dots, positive when ink crosses that paper edge; starting at
            // negative infinity lets a blank raster count as fitting.
            float left = float.NegativeInfinity;
            float top = float.NegativeInfinity;
            float right = float.NegativeInfinity;
            float bottom = float.NegativeInfinity;

            // Each rectangle only raises the overshoot, so the result covers the union of scanned
            // ink and the QR rectangle.
            void Over(Rectangle dots)
            {
                left = Math.Max(left, paper.Left - dots.Left);
                top = Math.Max(top, paper.Top - dots.Top);
                right = Math.Max(right, dots.Right - paper.Right);
                bottom = Math.Max(bottom, dots.Bottom - paper.Bottom);
            }

            Rectangle? bounds = FindNonWhiteBounds(raster);
            if (bounds is { } b)
            {
                // Scan bounds are raster pixels; adding rasterLeft and rasterTop moves them back
                // into device dots.
                Over(new Rectangle(b.X + rasterLeft, b.Y + rasterTop, b.Width, b.Height));
            }

            if (t_qrRect is { } q)
            {
                // The QR rectangle counts whole, including light parts the pixel scan cannot see;
                // it is treated as raster pixels, like the scan bounds.
                Over(new Rectangle(q.X + rasterLeft, q.Y + rasterTop, q.Width, q.Height));
            }

            // Fits only when every side is at most 0.001 dot over: 0.0005 passes, 0.002 fails.
            return new GdiFrameInk(left <= 0.001f && top <= 0.001f && right <= 0.001f && bottom <= 0.001f, qrDrawn, left, top, right, bottom, painted);
        }
        catch (Exception)
        {
            // A failure reports not fitting, NaN overshoot and an empty frame, which NextCandidate
            // handles by stepping down one.
            return new GdiFrameInk(false, false, float.NaN, float.NaN, float.NaN, float.NaN, RectangleF.Empty);
        }
        finally
        {
            t_scene = savedScene;
            t_variant = savedVariant;
            t_editOutcome = savedEdits;
            t_cacheReadOnly = savedReadOnly;

            t_qrDrawn = savedDrawn;
            t_qrRect = savedQrRect;
            t_layoutShifted = savedLayoutShifted;
            t_qrLogHold = savedLogHold;
            t_qrLogHeld = savedLogHeld;
            t_hideElement = savedHideElement;
            t_onlyElement = savedOnlyElement;
        }
    }

    /// <summary>
    /// All four corners go from world to device space and the min and max are taken, so the result
    /// stays axis-aligned and still covers a rotated or mirrored mapping.
    /// </summary>
    private static RectangleF DeviceBounds(System.Drawing.Graphics g, RectangleF world)
    {
        var corners = new[]
        {
            new PointF(world.Left, world.Top),
            new PointF(world.Right, world.Top),
            new PointF(world.Left, world.Bottom),
            new PointF(world.Right, world.Bottom)
        };
        g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, corners);
        float left = corners.Min(static p => p.X);
        float top = corners.Min(static p => p.Y);
        return RectangleF.FromLTRB(left, top, corners.Max(static p => p.X), corners.Max(static p => p.Y));
    }

    /// <summary>The ink's device bounds, or null when the raster holds none.</summary>
    /// <remarks>
    /// Reads the raster's locked bits row by row; any pixel other than opaque white counts as ink.
    /// </remarks>
    private static Rectangle? FindNonWhiteBounds(Bitmap raster)
    {
        int imageWidth = raster.Width;
        int imageHeight = raster.Height;
        BitmapData data = raster.LockBits(new Rectangle(0, 0, imageWidth, imageHeight), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // One pooled row buffer reused for every row; the rented array may be longer than
        // imageWidth, so only its first imageWidth entries are read.
        int[] pixels = ArrayPool<int>.Shared.Rent(imageWidth);

        try
        {
            int left = imageWidth;
            int top = imageHeight;
            int right = -1;
            int bottom = -1;

            for (int row = 0; row < imageHeight; row++)
            {
                // Stride, not width times four, steps to the next row, since rows may be padded.
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, 0, imageWidth);
                Span<int> line = pixels.AsSpan(0, imageWidth);
                // The first and last non-white index give the row's horizontal span; rows run top
                // down, so bottom is simply the latest row with ink.
                int first = line.IndexOfAnyExcept(unchecked((int)0xFFFFFFFF));
                if (first < 0)
                {
                    continue;
                }

                int last = line.LastIndexOfAnyExcept(unchecked((int)0xFFFFFFFF));
                left = Math.Min(left, first);
                right = Math.Max(right, last);
                top = Math.Min(top, row);
                bottom = row;
            }

            // right stays −1 only when no row had ink; sizes are inclusive, so left 3 and right 7
            // give width 5.
            return right < 0 ? null : new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(pixels);
            // Buffer returned and bits unlocked on every exit, including a failed copy.
            raster.UnlockBits(data);
        }
    }

    /// <summary>
    /// Draws a plain number label: profile and rectangles first, then a fitted and possibly grown
    /// font, then the date above the site band or moved to a side column. The variant is noted, and
    /// the label is either recorded into a Measure scene or drawn. Under a describe scene it
    /// returns after noting the variant when drawing is suppressed.
    /// </summary>
    private void RenderGdiLabelBody(System.Drawing.Graphics g, string num, LabelOptions options, float paperWidth, float paperHeight)
    {
        const float unitsPerMillimetre = 3.937008f;

        BeginLabelDrawing();

        CellNumber parsedNumber = CellNumber.ParseLabel(num);

        // Prefixed or marked numbers, and any number with a QR payload, take their own path.
        if (parsedNumber.HasPrefix || parsedNumber.HasMark || options.QrPayload != null)
        {
            // The decision has to see whether this pass drew a QR, not a leftover flag.
            t_qrDrawn = false;

            RenderPrefixedGdiLabel(g, parsedNumber, paperWidth, paperHeight, options);
            return;
        }

        string coreNumber = parsedNumber.Core;
        (float nearTopMillimetres, float farBottomMillimetres, float autoScale) =
            GetNumberLayoutParameters(coreNumber);

        // The non-breaking hyphen keeps the number from wrapping at its hyphen inside numberRect.
        string printableNumber = coreNumber.Replace('-', '‑');
        int digitCount = printableNumber.Count(char.IsDigit);
        bool hasHyphen = coreNumber.Contains('-', StringComparison.Ordinal);
        // Square when width over height is under 1.3; Math.Max guards a zero height. 35 × 30 gives
        // 1.17, square; 40 × 30 gives 1.33, not.
        bool isSquareLabel = paperWidth / Math.Max(1f, paperHeight) < 1.3f;

        LayoutProfile profile = ResolveLayoutProfile(digitCount, hasHyphen, isSquareLabel);

        (RectangleF siteRectangle, _, float mark) = BuildSiteRectangles(
            paperWidth, paperHeight, nearTopMillimetres);

        RectangleF numberRect = BuildNumberRectangle(
            paperWidth, paperHeight, profile, siteRectangle.Height, mark, digitCount, hasHyphen, isSquareLabel);

        StringFormat numberFormat = s_numberFormat.Value;
        // Floored at 0.4: a profile of 0.8 with autoScale 0.4 gives 0.32, raised to 0.4.
        float numberTextScale = Math.Max(0.4f, 1f * profile.AutoScale * autoScale);

        Font fontNum = BuildNumberFontCached(g, printableNumber, numberRect,
            _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular, _cfg.FontSize > 0 ? (float)_cfg.FontSize : null, numberTextScale);

        // The site band the date sits over.
        SiteTextPlan layout = ResolveSiteTextPlan(g, paperWidth, paperHeight, unitsPerMillimetre);

        // Growth applies only when no fixed font size is configured; GrowGdiNumber may enlarge the
        // font up to limit.
        if (_cfg.FontSize <= 0)
        {
            FontStyle weight = _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular;
            float limit = ResolveNumberTarget(g, parsedNumber.Full, weight, paperWidth, siteRectangle, unitsPerMillimetre,
                () => MeasureGdiProfileHeight(g, coreNumber, paperWidth, paperHeight, weight), 0f);
            fontNum = GrowGdiNumber(g, printableNumber, fontNum, numberRect, numberFormat, limit);
        }

        PrintService.AcceptanceDateBox? sideDate = null;
        if (options.AcceptanceText is not null)
        {
            // The date is tried above the site band first; sideDate stays null when there is no
            // acceptance text, and the side-column check below is skipped.
            sideDate = PlaceDateAboveSite(g, siteRectangle, layout, unitsPerMillimetre, paperWidth, paperHeight / unitsPerMillimetre, false);
        }

        // When the number overflows the space above the date, the date may move into a column at
        // the side, provided the number then fits beside it.
        float numberLeft = paperWidth;
        float numberMarkDip = 0f;
        float devicePerMillimetre = MeasureDevicePerUnit(g);
        if (options.SideDate && sideDate is PrintService.AcceptanceDateBox overflowBox && devicePerMillimetre > 0f)
        {
            RectangleF inkNow = EstimateGdiNumberInk(printableNumber, fontNum, numberRect, numberFormat);
            // Half a millimetre of gap on labels under 30 mm tall, one millimetre otherwise, in
            // paper units; a 25 mm label gives 1.97.
            float restingGap = (paperHeight / unitsPerMillimetre < 30f ? 0.5f : 1f) * unitsPerMillimetre;
            float gapLimit = overflowBox.NumberLimit - restingGap;
            // The number overflows when its estimated ink is taller than the room under the date's
            // NumberLimit less the gap, with 0.01 of tolerance.
            bool numberOverflows = inkNow.Height > gapLimit + 0.01f;
            if (numberOverflows)
            {
                PrintService.AcceptanceDateBox? upright = NoQrDateColumn(g, paperWidth, siteRectangle, layout, unitsPerMillimetre);
                if (upright is PrintService.AcceptanceDateBox column)
                {
                    float spaceLeft = column.Box.Left - 1.968504f; // half a millimetre
                    // Half a millimetre rounded up to whole device dots and turned back: at
                    // devicePerMillimetre 2, 3.937 becomes 4 dots, so 2.0 units.
                    float leftMark = MathF.Ceiling(1.968504f * devicePerMillimetre - 0.001f)
                        / devicePerMillimetre;
                    // The ink height the number would have if shrunk to fit the width left beside
                    // the column; with zero width the height is used unchanged.
                    float stripInkHeight = inkNow.Width <= 0f
                        ? inkNow.Height
                        : inkNow.Height * Math.Min(1f, (spaceLeft - leftMark) / inkNow.Width);
                    bool fullLine = inkNow.Width <= spaceLeft;
                    bool fullCapHeight = stripInkHeight > gapLimit + 0.01f;
                    // The column is taken only when the full number fits beside it and its shrunk
                    // height would still overflow the space above the date.
                    if (fullLine && fullCapHeight)
                    {
                        sideDate = column;
                        numberLeft = spaceLeft;
                        // When the number plus two dots does not clear both marks, the number area
                        // narrows by leftMark, and numberMarkDip shifts the placed number back by
                        // the same amount.
                        if (inkNow.Width + 2f / devicePerMillimetre > spaceLeft - 2f * leftMark)
                        {
                            numberMarkDip = leftMark;
                            numberLeft = spaceLeft - leftMark;
                        }
                    }
                }
            }
        }

        // Noted before the early return, so a pass that draws nothing still records the variant
        // and date placement, which DescribeGdiQr reads.
        NoteVariant("noqr", "free", VariantDate(sideDate));
        if (DrawingSuppressed && !Measuring)
        {
            return;
        }

        (fontNum, numberRect) = PlaceGdiNumber(g, printableNumber, fontNum, numberRect, numberFormat,
            numberLeft, paperHeight / unitsPerMillimetre, siteRectangle.Top, sideDate?.Vertical == false ? sideDate.Value.NumberLimit : null);
        // Moves the placed number right by numberMarkDip, zero unless the side-column check set
        // it.
        numberRect.Offset(numberMarkDip, 0f);

        // A Measure scene records the number, band and date instead of drawing them, and the edit
        // and grey-tone steps below do not run.
        if (t_scene?.Mode == LabelSceneMode.Measure)
        {
            RecordGdiNumber(t_scene, g, printableNumber, fontNum, numberRect, numberFormat, options.Tone == PrintService.NumberTone.Grey);
            DrawSiteBand(g, siteRectangle, layout, unitsPerMillimetre, false);
            if (sideDate is PrintService.AcceptanceDateBox measuredDate)
            {
                DrawAcceptanceDate(g, options.AcceptanceText, measuredDate, unitsPerMillimetre);
            }

            return;
        }

        Font? numberFont = null;
        try
        {
            // An applied number edit replaces the font size and rectangle with its stored
            // placement, shifted by the edit's offset.
            SceneEdit? numberEdit = t_scene?.Applied(LabelElement.Number);
            if (numberEdit is SceneEdit editedNumber && editedNumber.Shape.State is NumberPlace place)
            {
                // Only this new font is held in numberFont, so finally disposes it and not the
                // font from BuildNumberFontCached.
                numberFont = new Font(fontNum.FontFamily.Name, place.FontSize, fontNum.Style, fontNum.Unit);
                fontNum = numberFont;
                numberRect = place.Rect;
                numberRect.Offset(editedNumber.Dx, editedNumber.Dy);
            }
            if (!DrawingHidden(LabelElement.Number) && options.Tone == PrintService.NumberTone.Grey)
            {
                // Grey tone works within the number's estimated ink, widened by a millimetre on
                // each side.
                RectangleF inkBounds = EstimateGdiNumberInk(printableNumber, fontNum, numberRect, numberFormat);
                float cellMargin = unitsPerMillimetre; // one millimetre
                inkBounds.Inflate(cellMargin, cellMargin);
                DrawGreyNumber(g, inkBounds, GdiBlackThreshold, probe => probe.DrawString(printableNumber, fontNum, Brushes.Black, numberRect, numberFormat));
            }
            else if (!DrawingHidden(LabelElement.Number))
            {
                g.DrawString(printableNumber, fontNum, Brushes.Black, numberRect, numberFormat);
            }
        }
        finally
        {
            numberFont?.Dispose();
        }

        // The band and date are drawn after the number, whatever its tone and even when the number
        // is hidden.
        DrawSiteBand(g, siteRectangle, layout, unitsPerMillimetre, false);

        if (sideDate is PrintService.AcceptanceDateBox finalDate)
        {
            DrawAcceptanceDate(g, options.AcceptanceText, finalDate, unitsPerMillimetre);
        }
    }

    /// <summary>
    /// This overload always treats the label as not square.
    /// </summary>
    private static LayoutProfile ResolveLayoutProfile(int digitCount, bool hasHyphen)
    {
        return ResolveLayoutProfile(digitCount, hasHyphen, false);
    }

    private static LayoutProfile ResolveLayoutProfile(int digitCount, bool hasHyphen, bool isSquareLabel)
    {
        // digitCount counts digits only, so "12-345" gives 5 and takes HyphenSiteMultiplier.
        if (hasHyphen)
        {
            // Hyphenated numbers use one table, square label or not.
            float hyphenScale = digitCount switch
            {
                <= 2 => 1.7f,
                3 => 1.35f,
                4 => 1.05f,
                5 => HyphenSiteMultiplier,
                6 => 0.8f,
                7 => 0.72f,
                _ => 0.68f
            };
            return new LayoutProfile(0f, 0f, 0f, 0f, hyphenScale);
        }

        // Square labels get smaller scales for short numbers: 3 digits give 1.15 here against 1.35
        // on a wide label.
        if (isSquareLabel)
        {
            return digitCount switch
            {
                <= 1 => new LayoutProfile(-4f, -3f, 0f, 0f, 1.4f),
                2 => new LayoutProfile(-3f, -2f, 0f, 0f, 1.35f),
                3 => new LayoutProfile(-2f, -1f, 0f, 0f, 1.15f),
                4 => new LayoutProfile(-1f, -1f, 0f, 0f, 1f),
                _ => new LayoutProfile(0f, 0f, 0f, 0f, 0.75f)
            };
        }

        // Wide labels: fewer digits get larger scales and negative first two profile values; five
        // or more digits take 0.8.
        return digitCount switch
        {
            <= 1 => new LayoutProfile(-5f, -9f, 0f, 0f, 1.7f),
            2 => new LayoutProfile(-3f, -5f, 0f, 0f, 1.65f),
            3 => new LayoutProfile(-2f, -4f, 0f, 0f, 1.35f),
            4 => new LayoutProfile(-0.5f, -1f, 0f, 0f, 1f),
            _ => new LayoutProfile(0f, 0f, 0f, 0f, 0.8f)
        };
    }
}
