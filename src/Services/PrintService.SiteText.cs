/*
 * Lays out and rasterises the website line that sits in the barcode band, with optional slash
 * groups on each side, and places the number above the date on the label. A per-paper plan chooses
 * the line height, and a per-band layout fixes the scale and shift from that plan. The drawing
 * step either reuses a layout stored on the scene edit or computes and caches one. When the canvas
 * has 8 units per mm, treated here as printer dots, every size and offset is snapped to whole
 * dots. The number placement shrinks the font through a ref parameter until the ink fits under the
 * date limit and across the width, then centres it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    // ---- Label site text plan ----------------------------------------------

    /// <summary>
    ///   True when the site text fits the measure width at <paramref name="font"/>,
    ///   which must not be more than 15% below <paramref name="fullFontSize"/>.
    /// </summary>
    private static bool SiteTextFits(Graphics g, Font font, RectangleF measure, StringFormat format, float fullFontSize)
    {
        // The font may be at most 15% smaller than the full size: with a full size of 10, anything
        // below 8.5 fails before any measuring.
        if (font.Size < fullFontSize * 0.85f)
            return false;

        // Measured with unlimited room, so the width is the single-line extent and is never cut to
        // the box.
        var ink = g.MeasureString(PrinterSettings.WebsiteText, font, new SizeF(float.MaxValue, float.MaxValue), format);
        return ink.Width <= measure.Width;
    }

    private static void DrawSiteBand(Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr = false)
    {
        DrawSiteText(g, band, plan, unitsPerMm, besideQr);
    }
    private static void DrawSiteText(Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr)
    {
        // In measure mode the site is only recorded on the current scene; no drawing, hiding check
        // or layout happens on this path.
        if (DrawingSuppressed)
        {
            // Measure-only: record the site, never draw it.
            if (t_scene is { Mode: LabelSceneMode.Measure } measureScene)
                RecordSite(measureScene, g, band, plan, unitsPerMm, besideQr);
            return;
        }

        if (DrawingHidden(LabelElement.Site))
            return;

        SiteTextLayout layout;
        var scene = t_scene;
        var edit = scene?.Applied(LabelElement.Site);
        // A scene edit that carries its own layout takes precedence over a fresh computation, so
        // an edited site keeps its shape even if the band changes.
        if (edit is { Shape.State: SiteTextLayout sceneLayout } shapedEdit)
        {
            layout = sceneLayout;
            if (shapedEdit.Shifted)
            {
                // Shifted printer-dot layouts go through the TSPL layer with whole-dot offsets, so
                // the glyphs are not re-rasterised at fractional positions.
                if (layout.PrinterDots && scene is { Canvas: { } canvas })
                {
                    var shaped = layout;
                    DrawOnTsplLayer(g, canvas, shapedEdit.DxDots, shapedEdit.DyDots, layer => DrawSiteTextAt(layer, shaped));
                    return;
                }

                // Other shifted layouts simply add the edit offsets to the stored shift; the
                // record copy leaves the scene's own layout untouched.
                layout = layout with
                {
                    ShiftX = layout.ShiftX + shapedEdit.Dx,
                    ShiftY = layout.ShiftY + shapedEdit.Dy
                };
            }
        }
        else if (LayoutSiteText(g, band, plan, unitsPerMm, besideQr) is { } drawn)
            layout = drawn;
        else
            return;

        // Reached with either the scene layout or a freshly computed one; a null layout returned
        // earlier means nothing is drawn.
        DrawSiteTextAt(g, layout);
    }

    /// <summary>Rasterises the website text from <paramref name="layout"/>, shifted
    /// by its ShiftX/ShiftY, together with its slashes.</summary>
    private static void DrawSiteTextAt(Graphics g, SiteTextLayout layout)
    {
        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;

        using var glyphs = new GraphicsPath();
        // The glyphs are built at the origin at the reference em size times the layout scale,
        // which matches how the layout measured its ink, so the stored shift lines the ink up
        // again.
        glyphs.AddString(PrinterSettings.WebsiteText, family, (int)FontStyle.Bold, InkReferenceEmSize * layout.Scale, PointF.Empty, format);
        using (var shift = new Matrix())
        {
            shift.Translate(layout.ShiftX, layout.ShiftY);
            glyphs.Transform(shift);
        }

        // The caller's smoothing mode is put back in the finally block, so the shared Graphics
        // leaves this method unchanged even if filling throws.
        var previousSmoothing = g.SmoothingMode;
        // Printer dots are drawn without antialiasing; everything else antialiased.
        g.SmoothingMode = layout.PrinterDots ? SmoothingMode.None : SmoothingMode.AntiAlias;
        try
        {
            g.FillPath(Brushes.Black, glyphs);
            // The slashes are placed from the bounds of the glyphs after the shift, so they follow
            // the ink rather than the band.
            if (layout.Slash.Count > 0)
                DrawSiteSlashes(g, Brushes.Black, glyphs.GetBounds(), layout.Slash, layout.PrinterDots);
        }
        finally { g.SmoothingMode = previousSmoothing; }
    }

    /// <summary>The cached site layout for the band, or null where nothing is drawn.
    /// The key carries the device resolution of <paramref name="g"/>.</summary>
    private static SiteTextLayout? LayoutSiteText(Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr)
    {
        var dotPerUnit = MeasureDevicePerUnit(g);
        // The resolution is keyed by its exact float bits, so any change in device scale gives a
        // separate entry.
        var key = (PrinterSettings.WebsiteText, band, plan, unitsPerMm, besideQr, BitConverter.SingleToInt32Bits(dotPerUnit));
        if (s_siteTextLayoutCache.TryGet(key, out var cached))
            return cached;

        var layout = ComputeSiteTextLayout(band, plan, unitsPerMm, besideQr, dotPerUnit);
        s_siteTextLayoutCache.Set(key, layout);
        return layout;
    }

    private static SiteTextLayout? ComputeSiteTextLayout(RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr, float devicePerUnit)
    {
        // Zero or negative resolution, scale or plan height would make the divisions below
        // meaningless, so nothing is laid out.
        if (devicePerUnit <= 0 || unitsPerMm <= 0 || plan.Height <= 0)
            return null;

        var dot = 1 / devicePerUnit;
        var printerDots = unitsPerMm == 8f;      // printer canvas: 8 dots per mm
        // Beside a QR the right pad shrinks to two device dots, leaving most of the width to the
        // text.
        var (padLeft, padRight) = SiteTextPadding(band.Width, unitsPerMm, dot, besideQr);
        var maxWidth = band.Width - padLeft - padRight;
        if (maxWidth <= 1f)
            return null;

        var ink = SiteTextInk();
        if (ink.Width <= 0 || ink.Height <= 0)
            return null;

        // The ink was measured at the reference em size, so this factor brings the ink height to
        // the planned height.
        var scale = plan.Height / ink.Height;
        var slashes = FitSiteSlashes(ink, scale, maxWidth, dot, unitsPerMm, printerDots);
        if (slashes.Count == 0)
        {
            // Step the height down one device dot at a time until slashes fit.
            var barcode = plan.Height - dot;
            // The loop stops at 0.75 units, the same height below which no slashes are allowed; if
            // nothing fits, scale keeps the plan height.
            while (barcode >= 0.75f * unitsPerMm - 0.01f)
            {
                var newSlashes = FitSiteSlashes(ink, barcode / ink.Height, maxWidth, dot, unitsPerMm, printerDots);
                if (newSlashes.Count > 0)
                {
                    scale = barcode / ink.Height;
                    slashes = newSlashes;
                    break;
                }

                barcode -= dot;
            }

            // Example with one unit per dot: maxWidth 200, ink 100 wide by 20 high gives a height
            // of floor(40) = 40 dots, a scale of 2 and a width of exactly 200.
            if (slashes.Count == 0 && ink.Width * scale > maxWidth)
            {
                // Still wider than the label: shrink to the line instead,
                // quantized to the device's whole dots.
                scale = MathF.Floor(maxWidth / ink.Width * ink.Height * devicePerUnit) / devicePerUnit / ink.Height;
            }
        }

        // An edited size step scales the automatic layout down from there.
        if (plan.CappedSize is { } capped)
            scale *= capped / InkReferenceEmSize;

        var text = PrinterSettings.WebsiteText;
        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        RectangleF measured;
        using (var glyphPath = new GraphicsPath())
        {
            // Re-measured at the final scale, because GDI+ glyph bounds do not scale exactly
            // linearly with the em size.
            glyphPath.AddString(text, family, (int)FontStyle.Bold, InkReferenceEmSize * scale, PointF.Empty, format);
            measured = glyphPath.GetBounds();
        }
        // The vertical band comes from the plan, the barcode band, not from the horizontal band
        // passed in.
        var band2 = new RectangleF(band.X, plan.BandY, band.Width, plan.BandHeight);
        // Whole dot rows the band covers: ceil(bottom) - ceil(top).
        var virtualBottom = MathF.Ceiling(band2.Bottom) - MathF.Ceiling(band2.Y);
        // Places the ink 38% of the way down the spare height. Example at 8 units per mm: band top
        // 100, height 40, ink 16 gives 100 + 24 × 0.38 = 109.12.
        var fitted = band2.Y + (band2.Height - measured.Height) * 0.38f;
        // On the printer, any rounded ink height beyond the band's whole rows minus two lets the
        // ink rise that far above the band top.
        var extraHalf = printerDots ? Math.Max(0f, MathF.Round(measured.Height) - (virtualBottom - 2f)) : 0f;
        // The ink must end 1.2 units above the band bottom, but may not start higher than one dot
        // above the band top (less the extra above). Because Math.Max is outermost, the top limit
        // wins when the two conflict. In the example the bottom limit is 114.4, so 109.12 stays.
        fitted = Math.Max(band2.Y - dot - extraHalf, Math.Min(fitted, band2.Bottom - 1.2f * unitsPerMm - measured.Height));
        // Centres the ink inside the padded width; subtracting measured.X removes the empty side
        // bearing in front of the first glyph.
        var shiftX = band.X + padLeft + (maxWidth - measured.Width) / 2f - measured.X;
        var shiftY = fitted - measured.Y;
        if (printerDots)
        {
            // Beside a QR the rounded position is floored so the ink's right edge never passes the
            // right pad.
            shiftX = besideQr
                ? Math.Min(MathF.Round(shiftX), MathF.Floor(band.Right - padRight - measured.Right))
                : MathF.Round(shiftX);
            // Moves the ink bottom onto a whole dot row, so the baseline of the printed text lands
            // exactly on the dot grid.
            var under = shiftY + measured.Bottom;     // canvas-relative ink bottom
            shiftY += MathF.Round(under) - under;
        }

        var base2 = new RectangleF(measured.X + shiftX, measured.Y + shiftY, measured.Width, measured.Height);
        // With slashes on the printer, the top is extended up to the rounded row, never pulled
        // down.
        if (slashes.Count > 0 && printerDots)
            base2 = RectangleF.FromLTRB(
                base2.Left,
                Math.Min(base2.Top, MathF.Round(base2.Top)),
                base2.Right,
                base2.Bottom);
        return new SiteTextLayout(scale, shiftX, shiftY, slashes, base2, printerDots);
    }

    /// <summary>The site-text padding: 1.2 units beside the QR or on wide bands,
    /// else 0.5 units, floored at 3% of the band. Beside the QR the right side
    /// keeps only 2 device dots.</summary>
    private static (float PadLeft, float PadRight) SiteTextPadding(float bandWidth, float unitsPerMm, float dot, bool besideQr)
    {
        // At 8 units per mm, bands wider than 84 dots get 9.6 dots of margin, narrower ones 4.
        var margin = besideQr
            || bandWidth > 10.5f * unitsPerMm + 0.01f
                ? 1.2f * unitsPerMm
                : 0.5f * unitsPerMm;
        // Example: a 100-dot band at 8 units per mm gets max(9.6, 3) = 9.6 on each side; beside a
        // QR with one-dot units it is 8.6 left and 2 right.
        var unit = Math.Max(margin, bandWidth * 0.03f);
        return besideQr ? (unit - dot, 2 * dot) : (unit, unit);
    }

    /// <summary>Ink bounds of <see cref="PrinterSettings.WebsiteText"/> in
    /// the drawing font at the reference size, independent of the band being laid out.</summary>
    private static RectangleF SiteTextInk()
    {
        var text = PrinterSettings.WebsiteText;
        // A single-entry cache keyed by the exact text, compared ordinally; a changed website text
        // forces a new measure.
        var cached = s_siteTextInk;
        if (cached is not null && string.Equals(cached.Text, text, StringComparison.Ordinal))
            return cached.Ink;

        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        using var path = new GraphicsPath();
        path.AddString(text, family, (int)FontStyle.Bold, InkReferenceEmSize, PointF.Empty, format);
        var ink = path.GetBounds();
        // While caches are read-only the ink is measured and returned but not stored.
        if (!t_cacheReadOnly)
            s_siteTextInk = new SiteInk(text, ink);
        return ink;
    }

    private static SiteTextPlan ResolveSiteTextPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // Sizes are rounded to tenths and resolutions to thousandths, so values that differ only
        // in float noise share a plan.
        var key = (PrinterSettings.WebsiteText, (int)MathF.Round(paperWidth * 10), (int)MathF.Round(paperHeight * 10), (int)MathF.Round(unitsPerMm * 1000), (int)MathF.Round(devicePerUnit * 1000));
        if (s_siteTextPlanCache.TryGetValue(key, out var plan))
            return plan;

        // Once the dictionary holds FramedLayoutCacheSize plans, new plans are still computed on
        // every call but never stored.
        var computed = ComputeSiteTextPlan(g, paperWidth, paperHeight, unitsPerMm, devicePerUnit);
        // Bounded: reaching the cap disables further caching.
        if (!t_cacheReadOnly && s_siteTextPlanCache.Count < FramedLayoutCacheSize)
            s_siteTextPlanCache.TryAdd(key, computed);
        return computed;
    }

    /// <summary>The site plan: the barcode band and the height the site is
    /// drawn at.</summary>
    private static SiteTextPlan ComputeSiteTextPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm, float devicePerUnit)
    {
        var printerDots = unitsPerMm == 8f;
        // The band at multiplier 1 is the largest barcode band, the one the plan's height and band
        // are taken from.
        var barcodeMax = ComputeBarcodeLayout(1f, paperWidth, paperHeight, printerDots).Item1;
        var ink = SiteTextInk();
        // Without usable resolution or ink the plan falls back to 56% of the band height with no
        // fitting at all.
        if (devicePerUnit <= 0 || ink.Width <= 0 || ink.Height <= 0)
            return new SiteTextPlan(barcodeMax.Height * 0.56f, barcodeMax.Y, barcodeMax.Height);

        var dot = 1 / devicePerUnit;
        var (padLeft, padRight) = SiteTextPadding(barcodeMax.Width, unitsPerMm, dot, false);
        var notTooStrict = barcodeMax.Width - padLeft - padRight;
        // The starting height is 56% of the band; the branches below can only raise it.
        var height = barcodeMax.Height * 0.56f;
        if (printerDots)
        {
            height = MathF.Floor(height);
            var bottomDotEdge = MathF.Ceiling(barcodeMax.Bottom) - MathF.Ceiling(barcodeMax.Y);
            // The printer floor is 7 dots at 8 units per mm, but never more than one row less than
            // the band's whole dot rows.
            var minBarcodeH = Math.Min(MathF.Floor(0.875f * unitsPerMm), bottomDotEdge - 1);
            // Example: a 40-row band starts at floor(22.4) = 22; the raise applies only if the
            // height that fills the padded width and the 7-dot floor are both larger.
            height = Math.Max(height, Math.Min(minBarcodeH, notTooStrict / ink.Width * ink.Height));
        }
        else
        {
            // Off the printer the height may grow toward this cap, but never past the band height
            // or the height at which the text fills the padded width.
            var inkCap = 2.1166668f * unitsPerMm / InkReferenceEmSize * ink.Height;
            inkCap = Math.Min(inkCap, Math.Min(barcodeMax.Height, notTooStrict / ink.Width * ink.Height));
            height = Math.Max(height, inkCap);
        }
        // The 0.001 tolerance keeps a value that is a whole dot in theory but slightly under it in
        // float from losing a whole dot.
        height = MathF.Floor(height * devicePerUnit + 0.001f) / devicePerUnit;   // quantize to whole device dots

        var narrowest = notTooStrict;
        // A corner QR narrows the band to the gap left of it; a non-corner QR plan keeps the full
        // padded width.
        var qr = ResolveQrPlan(g, paperWidth, paperHeight, unitsPerMm);
        if (qr is { } plan)
        {
            if (plan.Corner)
            {
                // Band: from the barcode to 0.5 units left of the QR.
                var bandWidth = Math.Max(0, plan.X - 0.5f * unitsPerMm - barcodeMax.X);
                // The QR band uses the QR padding, with the right side reduced to two dots.
                var (qrPadLeft, qrPadRight) = SiteTextPadding(bandWidth, unitsPerMm, 1 / devicePerUnit, true);
                narrowest = Math.Min(notTooStrict, bandWidth - qrPadLeft - qrPadRight);
            }
        }
        else
        {
            // Without a QR plan, every possible small QR size is checked instead.
            narrowest = LegacyNarrowestSiteBand(g, paperWidth, paperHeight, unitsPerMm, devicePerUnit, printerDots, notTooStrict, dot);
        }

        return FitSitePlanHeight(height, narrowest, ink, dot, unitsPerMm, printerDots, barcodeMax);
    }

    /// <summary>Narrowest site band beside a QR code of version 1 or 2, at the full
    /// and the reduced site size, where no QR plan resolves.</summary>
    private static float LegacyNarrowestSiteBand(Graphics g, float paperWidth, float paperHeight, float unitsPerMm, float devicePerUnit, bool printerDots, float fullWidth, float dot)
    {
        // The smallest module is a quarter unit rounded up to whole device dots, at least one dot.
        var notTooSmall = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * devicePerUnit - 0.01f));
        var narrowest = fullWidth;
        // Checked at the full site size and at the hyphen multiplier, since each gives a different
        // barcode band and line box.
        foreach (var multiple in new[] { 1f, HyphenSiteMultiplier })
        {
            var layout = ComputeBarcodeLayout(multiple, paperWidth, paperHeight, printerDots);
            var barcode = layout.Item1;
            var box = BuildPrefixedLineBox(paperWidth, barcode.Y - layout.Item3, unitsPerMm);
            var fontSize = OldSiteFontSize(g, layout.Item2, printerDots);
            // Math.Min(6, 2) makes this loop check only models 1 and 2.
            for (var model = 1; model <= Math.Min(6, 2); model++)
            {
                // Module count from QrCode plus four, sized so that the whole symbol fills 52% of
                // the line box height.
                var modules = QrCode.ModulesOf(model) + 4;
                // Example: a box 100 high, one dot per unit and 25 modules gives floor(2.08) = 2
                // dots per module.
                var extent = (int)Math.Floor(box.Height * 0.52f * devicePerUnit / modules + 0.001f);
                if (extent < notTooSmall)
                    continue;

                var width = modules * extent / devicePerUnit;
                // A QR placement counts only if the old rule says the site text fits left of it
                // with a one-unit gap; the band width then uses a half-unit gap.
                var rect = new RectangleF(barcode.X, barcode.Y, Math.Max(0, box.Right - width - 1f * unitsPerMm - barcode.X), barcode.Height);
                if (rect.Width <= 1f || !OldSiteTextFits(g, rect, fontSize, printerDots))
                    continue;

                var bandWidth = Math.Max(0, box.Right - width - 0.5f * unitsPerMm - barcode.X);
                var (padLeft, padRight) = SiteTextPadding(bandWidth, unitsPerMm, dot, true);
                narrowest = Math.Min(narrowest, bandWidth - padLeft - padRight);
            }
        }

        return narrowest;
    }

    /// <summary>Steps the site height down one device dot at a time from
    /// <paramref name="height"/>, returning the first height whose ink (with
    /// one slash group per side where slashes apply) fits the narrowest band.</summary>
    private static SiteTextPlan FitSitePlanHeight(float height, float narrowest, RectangleF ink, float dot, float unitsPerMm, bool printerDots, RectangleF band)
    {
        // Walks down one device dot at a time; the 0.999 factor lets the last whole-dot step still
        // run despite float drift.
        for (var p = height; p >= dot * 0.999f; p -= dot)
        {
            var scale = p / ink.Height;
            // Below 0.75 units no slashes are drawn, so the text alone must fit.
            if (p < 0.75f * unitsPerMm - 0.01f)
            {
                if (ink.Width * scale <= narrowest)
                    return new SiteTextPlan(p, band.Y, band.Height);
            }
            else
            {
                // Above that, one slash group must fit on each side, with a 0.01 tolerance for
                // float rounding.
                var slash = SiteSlashGeometry(1, p, dot, printerDots);
                if (ink.Width * scale + 2 * (slash.GroupWidth + slash.Gap) <= narrowest + 0.01f)
                    return new SiteTextPlan(p, band.Y, band.Height);
            }
        }

        // If no height fits, the starting height is kept; the layout step then shrinks it to the
        // line.
        return new SiteTextPlan(height, band.Y, band.Height);
    }

    /// <summary>The old site font size for the measure box: the fitted GDI+ font,
    /// or the TSPL site font on the printer path.</summary>
    private static float OldSiteFontSize(Graphics g, RectangleF measure, bool printerDots)
    {
        // Off the printer this is the fitted GDI+ font size; on the printer path it is the size of
        // the TSPL site font, which is disposed after reading.
        if (!printerDots)
            return FitSiteFontCached(g, measure).Size;
        using var probe = BuildTsplSiteFont(g, measure);
        return probe.Size;
    }

    /// <summary>The old site fit rule against the band's own measure box.</summary>
    private static bool OldSiteTextFits(Graphics g, RectangleF band, float fullFontSize, bool printerDots)
    {
        // Both branches test against the band's own measure box, with the matching string format
        // for each path.
        var measure = BuildSiteMeasureRect(band);
        if (!printerDots)
            return SiteTextFits(g, FitSiteFontCached(g, measure), measure, s_centeredFormat.Value, fullFontSize);

        using var format = CreateTsplCenteredStringFormat();
        using var probe = BuildTsplSiteFont(g, measure);
        return SiteTextFits(g, probe, measure, format, fullFontSize);
    }

    /// <summary>The slash strokes beside the site text, sized from its height;
    /// whole dots on the printer canvas.</summary>
    private static SiteSlashes SiteSlashGeometry(int count, float height, float dot, bool printerDots)
    {
        // Each size has a floor in device dots so that thin lines at small heights still show.
        var gap = Math.Max(2 * dot, height * 0.17f);
        var stroke = height * 0.40f;
        var slope = Math.Max(2 * dot, height * 0.16f);
        var pitch = Math.Max(3 * dot, height * 0.45f);

        if (printerDots)
        {
            gap = MathF.Round(gap);
            stroke = MathF.Round(stroke);
            slope = MathF.Round(slope);
            pitch = MathF.Round(pitch);
        }

        // Example at 16 dots high: gap round(2.72) = 3, stroke round(6.4) = 6, slope round(2.56) =
        // 3, pitch round(7.2) = 7, so the fourth value passed is 6.
        return new SiteSlashes(count, gap, stroke, gap + slope, pitch);
    }

    /// <summary>The most slash groups (up to five, each
    /// <see cref="SiteSlashes.GroupWidth"/> + <see cref="SiteSlashes.Gap"/> per side)
    /// that still fit beside the site text, or none.</summary>
    private static SiteSlashes FitSiteSlashes(RectangleF ink, float scale, float maxWidth, float dot, float unitsPerMm, bool printerDots)
    {
        // Below 0.75 units the result is the default, which has no slash groups.
        var height = ink.Height * scale;
        if (height < 0.75f * unitsPerMm - 0.01f)
            return default;

        // Largest first.
        for (var count = 5; count >= 1; count--)
        {
            // The first, largest count that fits both sides is returned, so at most five groups
            // are drawn on each side.
            var slash = SiteSlashGeometry(count, height, dot, printerDots);
            if (ink.Width * scale + 2 * (slash.GroupWidth + slash.Gap) <= maxWidth + 0.01f)
                return slash;
        }

        return default;
    }
    private static void DrawSiteSlashes(Graphics g, Brush brush, RectangleF text, SiteSlashes slash, bool printerDots)
    {
        // On the printer the top and bottom snap to whole rows, matching the text's snapped
        // baseline.
        var top = printerDots ? MathF.Round(text.Top) : text.Top;
        var bottom = printerDots ? MathF.Round(text.Bottom) : text.Bottom;

        void FillSlash(float x)
        {
            if (printerDots)
                x = MathF.Round(x);

            // A parallelogram leaning right by Slant from bottom to top, so each stroke reads as a
            // forward slash.
            PointF[] points =
            [
                new(x, bottom),
                new(x + slash.Stroke, bottom),
                new(x + slash.Stroke + slash.Slant, top),
                new(x + slash.Slant, top)
            ];
            g.FillPolygon(brush, points);
        }

        for (var i = 0; i < slash.Count; i++)
        {
            // Left groups are placed so that each top-right corner sits Gap plus i × Pitch to the
            // left of the text; right groups start Gap to the right.
            FillSlash(text.Left - slash.Gap - slash.Stroke - slash.Slant - i * slash.Pitch);
            FillSlash(text.Right + slash.Gap + i * slash.Pitch);
        }
    }

    private static RectangleF PlaceTsplNumber(string text, ref Font font, RectangleF rect, StringFormat format, int widthDots, int heightDots, float siteTop, float? dateLimit = null)
    {
        // Each pass recomputes the drop from the original rect; only a width shrink starts a new
        // pass.
        for (var attempt = 0; ; attempt++)
        {
            var layoutRect = rect;

            var drop = 0f;
            int widenDrop;
            // With a date limit the number is fitted above the date, and this may replace the
            // font; otherwise the drop is measured against the site top.
            if (dateLimit is { } reservationsCap)
                widenDrop = FitTsplNumberAboveDate(text, ref font, layoutRect, format, widthDots, heightDots,  reservationsCap);
            else
                widenDrop = MeasureTsplNumberDrop(text, font, layoutRect, format, widthDots, heightDots, siteTop);

            layoutRect.Offset(drop, widenDrop);
            // If the ink box cannot be measured, the rect is returned shifted down but not
            // centred.
            if (!TryMeasureTsplNumberBox(text, font, layoutRect, format, widthDots, out var actual))
                return layoutRect;

            // The width shrink runs at most four times and stops at size 2.
            if (actual.Width > widthDots && attempt < 4 && font.Size > 2)
            {
                // Too wide: binary-search the largest size that fits the width.
                var unshaped = Math.Max(2f, font.Size * widthDots / actual.Width * 0.95f);
                // The lower bound starts at 95% of the proportional size, at least 2. The upper
                // bound is the current size; seven halvings keep the largest probe that fits. If
                // none fits, the lower guess is kept.
                var good = font.Size;
                for (var search = 0; search < 7; search++)
                {
                    var probe = (unshaped + good) / 2f;
                    using var candidateFont = CreateTsplBitmapFont(NumberFontFamily, probe, font.Style);
                    if (TryMeasureTsplNumberBox(text, candidateFont, layoutRect, format, widthDots, out var candidateBox)
                        && candidateBox.Width <= widthDots)
                        unshaped = probe;
                    else
                        good = probe;
                }

                var replacement = CreateTsplBitmapFont(NumberFontFamily, unshaped, font.Style);
                // The caller's font is disposed and replaced through the ref, so the caller owns
                // the new font.
                font.Dispose();
                font = replacement;
                continue;
            }

            // Centres the ink box: width 200, left 10, right 150 moves it round(20) = 20, leaving
            // 30 dots on each side.
            layoutRect.Offset(MathF.Round((widthDots - actual.Left - actual.Right) / 2f), 0);
            return layoutRect;
        }
    }

    /// <summary>
    ///   Drop of the number below the label top: it keeps 0.5 units (1 unit on
    ///   labels 30 mm and taller) from the top and 1 unit (1.5 units) from the
    ///   site, placed two thirds of the way down the free room. When it does not
    ///   fit, the safety margin is dropped first.
    /// </summary>
    private static float ComputeNumberDrop(float inkTop, float inkBottom, float siteTop, float labelHeightMm, float unitsPerMm, float safety)
    {
        // Labels under 30 mm get the smaller margins.
        var smallLabel = labelHeightMm < 30f;
        var topMargin = (smallLabel ? 0.5f : 1f) * unitsPerMm + safety;
        var bottomLimit = siteTop - (smallLabel ? 1f : 1.5f) * unitsPerMm - safety;
        // Room is the free height between both margins once the ink height is taken off.
        var room = bottomLimit - topMargin - (inkBottom - inkTop);
        // When the ink does not fit, the safety margin is dropped first. With no safety, the drop
        // is limited to both the top margin and the bottom limit, and never negative.
        if (room < 0f)
        {
            return safety > 0f
                ? ComputeNumberDrop(inkTop, inkBottom, siteTop, labelHeightMm, unitsPerMm, 0f)
                : Math.Max(0f, Math.Min(topMargin - inkTop, bottomLimit - inkBottom));
        }

        // Example at 8 units per mm, 25 mm label: site top 100 and ink from 10 to 40 give room 92
        // − 4 − 30 = 58 and a drop of 4 + 38.67 − 10 = 32.67.
        return Math.Max(0f, topMargin + room * (2f / 3f) - inkTop);
    }

    /// <summary>
    ///   Drop of the number from the label top (> 0 moves it down), against
    ///   the site band starting at <paramref name="siteTop"/>.
    /// </summary>
    private static int MeasureTsplNumberDrop(string text, Font font, RectangleF rect, StringFormat format, int widthDots, int heightDots, float siteTop)
    {
        if (!TryMeasureTsplNumberInk(text, font, rect, format, widthDots, out var inkTop, out var inkBottom))
            return 0;

        // Works in printer dots: the height in mm is dots divided by 8, with no safety margin. The
        // result is floored to whole dots.
        return (int)MathF.Floor(ComputeNumberDrop(inkTop, inkBottom, siteTop, heightDots / 8f, 8f, 0));
    }
    private static bool[] ReadBlackDots(Bitmap bitmap, int threshold)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var ink = new bool[width * height];
        var rect = new Rectangle(0, 0, width, height);
        // The bitmap is read as 32-bit ARGB; in memory each pixel is stored blue, green, red,
        // alpha, which is why the red byte sits at i + 2.
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride;
            // Rows are copied with their full stride, which may include padding, so each row is
            // indexed from row × stride rather than row × width × 4.
            var pixels = new byte[stride * height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (var row = 0; row < height; row++)
            {
                var rowBase = row * stride;
                for (var col = 0; col < width; col++)
                {
                    var i = rowBase + col * 4;
                    // Rec. 601 luma.
                    var luma = (int)(0.299 * pixels[i + 2] + 0.587 * pixels[i + 1] + 0.114 * pixels[i]);
                    // A dot is ink when its luma is below the threshold; alpha is ignored.
                    ink[row * width + col] = luma < threshold;
                }
            }
        }
        finally { bitmap.UnlockBits(data); }

        return ink;
    }
    private static bool TryMeasureTsplNumberInk(string text, Font font, RectangleF rect, StringFormat format, int widthDots,
        out float inkTop, out float inkBottom)
    {
        RectangleF outline;
        using (var path = new GraphicsPath())
        {
            // The outline bounds come from the glyph path at the font's size, placed with the
            // caller's rect and format.
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
            outline = path.GetBounds();
        }
        inkTop = 0;
        inkBottom = 0;
        if (outline.Width <= 0 || outline.Height <= 0)
            return false;

        // Probe on a canvas sized from the outline, padded above and below,
        // and shift the caller's rect by the same offset.
        const int probePad = 16;
        // The probe canvas covers the outline plus 16 rows above and below; the rect is moved up
        // by yTop so that the outline sits inside it.
        var yTop = (int)MathF.Floor(outline.Top) - probePad;
        var probeH = (int)MathF.Ceiling(outline.Height) + 2 * probePad;
        // Fallback: the outline's own edges, padded.
        inkTop = outline.Top - 4;
        inkBottom = outline.Bottom + 4;
        // The probe is as wide as the number's dot width and at least one pixel in each dimension.
        using var probe = DrawTsplProbe(Math.Max(1, widthDots), Math.Max(1, probeH), text, font, new RectangleF(rect.X, rect.Y - yTop, rect.Width, rect.Height), format);
        var (inkTopRow, inkBottomRow) = FindTsplInkRows(probe);
        // The probed rows replace the fallback only when the ink touches neither the first nor the
        // last row. A negative top row means no ink, and the method fails; ink that touches an
        // edge keeps the padded outline bounds.
        if (inkTopRow > 0 && inkBottomRow < probeH - 1)
        {
            inkTop = yTop + inkTopRow;
            inkBottom = yTop + inkBottomRow + 1;
        }
        else if (inkTopRow < 0)
            return false;   // empty even on the probe canvas

        return true;
    }
    private static int FitTsplNumberAboveDate(string text, ref Font font, RectangleF rect, StringFormat format, int widthDots, int heightDots, float limit)
    {
        // At 8 dots per mm the allowance is 4 dots below 30 mm and 8 dots otherwise; the ink must
        // stay at least that far below the top.
        var allowance = (heightDots / 8f < 30f ? 0.5f : 1f) * 8f;
        var cap = limit - allowance;
        // Smallest size known to be too tall.
        var best = float.NaN;
        for (var attempt = 0; ; attempt++)
        {
            // An unmeasurable number gets no drop and keeps its font.
            if (!TryMeasureTsplNumberInk(text, font, rect, format, widthDots, out var inkTop, out var inkBottom))
                return 0;

            var inkHeight = inkBottom - inkTop;
            // Once a shrink has made the ink fit, up to five halvings search between the fitting
            // size and the last failing one, stopping when they are within 0.05.
            if (inkHeight <= cap && !float.IsNaN(best))
            {
                // Search back up between the fitting size and the failing one.
                var step = font.Size;
                // A candidate that fits becomes the caller's font; one that fails is disposed and
                // becomes the new failing bound.
                for (var search = 0; search < 5 && best - step > 0.05f; search++)
                {
                    var probe = (step + best) / 2f;
                    var candidateFont = CreateTsplBitmapFont(NumberFontFamily, probe, font.Style);
                    if (TryMeasureTsplNumberInk(text, candidateFont, rect, format, widthDots, out var top, out var bottom)
                        && bottom - top <= cap)
                    {
                        font.Dispose();
                        font = candidateFont;
                        step = probe;
                        (inkTop, inkBottom, inkHeight) = (top, bottom, bottom - top);
                    }
                    else
                    {
                        candidateFont.Dispose();
                        best = probe;
                    }
                }
            }

            // Two thirds of the spare height goes above the ink. The drop is limited so the ink
            // bottom stays at or above the limit. It ends after a fit, after eight shrinks or at
            // size 2.
            if (inkHeight <= cap || attempt >= 8 || font.Size <= 2)
                return (int)MathF.Floor(Math.Min(allowance + Math.Max(0, cap - inkHeight) * (2f / 3f) - inkTop, limit - inkBottom));

            best = font.Size;
            // Shrinks in proportion to cap over ink height, at least 1% per step and never below
            // size 2. Example: cap 40 and ink 50 take size 20 to 16.
            var replacement = CreateTsplBitmapFont(NumberFontFamily, Math.Max(2f, font.Size * Math.Min(0.99f, Math.Max(0.1f, cap) / inkHeight)), font.Style);
            font.Dispose();
            font = replacement;
        }
    }
    private static (Font Font, float Drop) FitGdiNumberAboveDate(Graphics g, string text, Font font, RectangleF rect, StringFormat format, float limit, float labelHeightMm, float unitsPerMm)
    {
        // Example at 8 units per mm on a 25 mm label with limit 100: side 4, overshoot 4, far 6,
        // cap 96, room 90, tall 96.
        var side = 0.5f * unitsPerMm;
        var overshoot = (labelHeightMm < 30f ? 0.5f : 1f) * unitsPerMm;
        var far = overshoot + side / 2;
        var cap = limit - side;
        var room = cap - far;
        var tall = limit - overshoot;
        for (var attempt = 0; ; attempt++)
        {
            RectangleF ink;
            using (var path = new GraphicsPath())
            {
                // The ink is measured with the point size scaled by InkReferenceEmSize / 72 as the
                // em size.
                path.AddString(text, font.FontFamily, (int)font.Style, font.SizeInPoints * InkReferenceEmSize / 72f, rect, format);
                ink = path.GetBounds();
            }

            if (ink.Width <= 0 || ink.Height <= 0)
                return (font, 0f);

            var height = ink.Height;
            if (height <= room)
            {
                // With ink 50 high, 54 fits the room, so the standard drop is 10; adding two
                // thirds of the spare 36 gives 34. The limit on the ink bottom is 46, so 34 minus
                // ink.Top is snapped to device dots.
                var standardDrop = height + side / 2 <= room ? far + side / 2 : far;
                var drop = standardDrop + Math.Max(0, cap - standardDrop - height) * (2f / 3f);
                drop = SnapToDeviceDots(g, Math.Min(drop, cap - height) - ink.Top);
                return (font, drop);
            }

            // Ink taller than room but within tall gets a third of the spare height below the
            // overshoot, limited so the bottom stays at the limit. Twelve attempts or size 1 also
            // end the loop this way.
            if (height <= tall || attempt >= 12 || font.Size <= 1)
            {
                var spare = Math.Max(0, tall - height);
                return (font, SnapToDeviceDots(g, Math.Min(overshoot + spare / 3f, limit - height) - ink.Top));
            }

            // Shrink in half-point steps, at least half a point per attempt.
            var size = MathF.Floor(font.Size * Math.Max(0.1f, tall) / height * 2f) / 2f;
            // Example: size 10, tall 96 and ink 120 give floor(16) / 2 = 8. A result at or above
            // the current size is forced half a point lower.
            if (size >= font.Size)
                size = font.Size - 0.5f;
            // Replacement fonts come from GetCachedFont, and the returned font may be a different
            // instance from the one passed in.
            font = GetCachedFont(font.Name, Math.Max(1f, size), font.Style);
        }
    }
}
