/*
 * Renders prefixed labels on two paths and lays out the website text band beneath the number. The
 * dot path works at 8 units per mm; the GDI path works in paper units at 3.937008 per mm. Both
 * entry methods follow the same order: build the main and site rectangles, resolve a site text
 * plan, resolve the number target, and draw the prefixed cell. They then draw the site band in the
 * rectangle that the cell drawing returned. Site text is a glyph path scaled so its ink height
 * matches the plan, with slash groups on both sides when the width allows, and it is snapped to
 * whole dots on the printer path. Plans and layouts are held in static caches. The number helpers
 * measure real ink from bitmap probes and shrink the caller's font, swapped through `ref`, until
 * it fits the paper width or sits above a date limit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>带前缀的标签（TSPL 点阵路径）：编号固定粗体，按 8 dot/mm 排版。</summary>
    private static void RenderPrefixedTsplLabel(Graphics graphics, CellNumber cell,
        int widthDots, int heightDots, LabelOptions options)
    {
        // The first item of the TSPL layout parameters for the cell core sets the height used to
        // split the label into the number area and the site area.
        var (mainRect, siteRect, siteTop) = BuildTsplSiteRectangles(widthDots, heightDots,
            GetTsplNumberLayoutParameters(cell.Core).Item1);
        // The line box for the prefix row is sized from the distance between the main rectangle's
        // top and the site top.
        var lineBox = BuildPrefixedLineBox(widthDots, mainRect.Y - siteTop, 8f);
        // Font size that fills the whole site rectangle; `OldSiteTextFits` later rejects any band
        // that forces the font below 85% of this size.
        var fullSiteFontSize = OldSiteFontSize(graphics, siteRect, true);
        var plan = ResolveSiteTextPlan(graphics, widthDots, heightDots, 8f);
        // The target is measured on the last label line; prefixed cells take the field height from
        // the line box, other cells take the rendered profile height.
        var defaultTarget = ResolveNumberTarget(
            graphics, BuildLabelLines(cell)[^1].Text, FontStyle.Bold,
            widthDots, mainRect, 8f,
            cell.HasPrefix
                ? () => PrefixedFieldHeight(BuildLabelLines(cell)[^1].Text, FontStyle.Bold, lineBox)
                : () => MeasureTsplProfileHeight(graphics, cell.Core, widthDots, heightDots, float.NaN),
            0f);

        // The band callback lets the cell drawing ask whether the site text still fits a narrower
        // candidate band; the returned rectangle is where the site text goes.
        var mainDest = DrawPrefixedCell(
            graphics, cell, lineBox, FontStyle.Bold, options, 8f, mainRect,
            band => OldSiteTextFits(graphics, band, fullSiteFontSize, true), plan, defaultTarget);
        // A returned rectangle that differs from `mainRect` makes the site text use beside-QR
        // padding.
        DrawSiteBand(graphics, mainDest, plan, 8f, mainDest != mainRect);
    }

    /// <summary>带前缀的标签（GDI 路径）：编号字号与粗细取自设置。</summary>
    private void RenderPrefixedGdiLabel(Graphics g, CellNumber cell,
        float paperWidth, float paperHeight, LabelOptions options)
    {
        var (mainRect, siteRect, siteTop) = BuildSiteRectangles(paperWidth, paperHeight,
            GetNumberLayoutParameters(cell.Core).HeightMm);
        var lineBox = BuildPrefixedLineBox(paperWidth, mainRect.Y - siteTop, 3.937008f);
        var fullSiteFontSize = OldSiteFontSize(g, siteRect, false);
        var plan = ResolveSiteTextPlan(g, paperWidth, paperHeight, 3.937008f);
        var style = _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular;
        // A configured size of zero or less gives no preferred size; the profile measurement then
        // receives null and the target receives 0.
        var preferredPt = _cfg.FontSize > 0 ? (float?)_cfg.FontSize : null;
        var defaultTarget = ResolveNumberTarget(
            g, BuildLabelLines(cell)[^1].Text, style,
            paperWidth, mainRect, 3.937008f,
            cell.HasPrefix
                ? () => PrefixedFieldHeight(BuildLabelLines(cell)[^1].Text, style, lineBox)
                : () => MeasureGdiProfileHeight(g, cell.Core, paperWidth, paperHeight, style, preferredPt),
            preferredPt ?? 0f);

        var mainDest = DrawPrefixedCell(
            g, cell, lineBox, style, options, 3.937008f, mainRect,
            band => OldSiteTextFits(g, band, fullSiteFontSize, false), plan, defaultTarget);
        DrawSiteBand(g, mainDest, plan, 3.937008f, mainDest != mainRect);
    }

    /// <summary>站标在给定格子内是否放得下：字号不低于满宽字号的 85%，且测得宽度不超出。</summary>
    private static bool SiteTextFits(Graphics g, Font font, RectangleF measure, StringFormat format, float fullFontSize)
    {
        // With a full size of 10, any font below 8.5 fails before the width is checked.
        if (font.Size < fullFontSize * 0.85f) return false;
        // Unbounded layout size keeps wrapping from affecting the measured width.
        return g.MeasureString(PrinterSettings.WebsiteText, font,
            new SizeF(float.MaxValue, float.MaxValue), format).Width <= measure.Width;
    }

    private static void DrawSiteBand(Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr = false) =>
        DrawSiteText(g, band, plan, unitsPerMm, besideQr);

    /// <summary>绘制站标文本及其两侧斜划线。</summary>
    private static void DrawSiteText(
        Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr)
    {
        // Nothing is drawn when layout returns null: zero device scale, non-positive plan height,
        // a band too narrow after padding, or empty ink.
        if (LayoutSiteText(g, band, plan, unitsPerMm, besideQr) is not { } site) return;
        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        using var path = new GraphicsPath();
        // The outline uses the same family, format and em size times scale as the layout, so the
        // layout's shifts place this path exactly.
        path.AddString(PrinterSettings.WebsiteText, family, (int)FontStyle.Bold,
            InkReferenceEmSize * site.Scale, PointF.Empty, format);

        // 字形搬进绝对坐标系
        using (var move = new Matrix())
        {
            // Moves the outline from its origin at (0,0) to the position chosen by the layout.
            move.Translate(site.ShiftX, site.ShiftY);
            path.Transform(move);
        }

        // 还原成对，别改全局状态
        var smoothing = g.SmoothingMode;
        // Anti-aliasing is off on the dot path so glyph edges are filled as whole dots; the
        // previous mode is restored in `finally`, even if a fill throws.
        g.SmoothingMode = site.PrinterDots ? SmoothingMode.None : SmoothingMode.AntiAlias;
        try
        {
            g.FillPath(Brushes.Black, path);
            // Slashes are placed against the transformed path bounds, so they follow the actual
            // glyph ink.
            if (site.Slash.Count > 0)
                DrawSiteSlashes(g, Brushes.Black, path.GetBounds(), site.Slash, site.PrinterDots);
        }
        finally { g.SmoothingMode = smoothing; }
    }

    private static SiteTextLayout? LayoutSiteText(
        Graphics g, RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // The key holds the exact bit pattern of the device scale as well as the band, the plan
        // and the text, so any change to these gives a new entry; null results are stored too.
        var key = (PrinterSettings.WebsiteText, band, plan, unitsPerMm, besideQr,
            BitConverter.SingleToInt32Bits(devicePerUnit));
        if (s_siteTextLayoutCache.TryGet(key, out var cached)) return cached;
        var result = ComputeSiteTextLayout(band, plan, unitsPerMm, besideQr, devicePerUnit);
        s_siteTextLayoutCache.Set(key, result);
        return result;
    }

    /// <summary>
    /// 按计划高度缩放站标墨水，放不下斜划线时逐 dot 降高；给出绝对坐标系下的平移与墨水框。
    /// </summary>
    private static SiteTextLayout? ComputeSiteTextLayout(
        RectangleF band, SiteTextPlan plan, float unitsPerMm, bool besideQr, float devicePerUnit)
    {
        // Non-positive inputs would make the dot size or the scale meaningless, so no layout is
        // produced.
        if (devicePerUnit <= 0f || unitsPerMm <= 0f || plan.Height <= 0f) return null;
        // One device pixel expressed in layout units; on the dot path with a device scale of 1, a
        // dot is 1.
        var dot = 1f / devicePerUnit;
        // Exactly 8 units per mm marks the printer dot path, which is what the TSPL renderer
        // passes.
        var printerDots = unitsPerMm == 8f;
        var (padL, padR) = SiteTextPadding(band.Width, unitsPerMm, dot, besideQr);
        var innerWidth = band.Width - padL - padR;
        // Padding can consume the whole band; with one unit or less left, the text is skipped.
        if (innerWidth <= 1f) return null;
        var ink = SiteTextInk();
        if (ink.Width <= 0f || ink.Height <= 0f) return null;

        // Example: a reference ink height of 40 and a plan height of 16 give a scale of 0.4.
        var scale = plan.Height / ink.Height;
        var slash = FitSiteSlashes(ink, scale, innerWidth, dot, unitsPerMm, printerDots);
        // No slash group fits at full height, so the height is tried one dot lower each step, down
        // to 0.75 mm. With 8 units/mm and 1-unit dots, a plan of 14 tries 13, 12, … 6, and the
        // first height that fits any group wins.
        if (slash.Count == 0)
        {
            for (var h = plan.Height - dot; h >= 0.75f * unitsPerMm - 0.01f; h -= dot)
            {
                var candidate = FitSiteSlashes(ink, h / ink.Height, innerWidth, dot, unitsPerMm, printerDots);
                if (candidate.Count == 0) continue;
                scale = h / ink.Height;
                slash = candidate;
                break;
            }
            // If no height fits slashes, the plan scale is kept unless the ink is too wide. In
            // that case the height is floored to whole device pixels at the width that fits: inner
            // 100, ink 200×40, device scale 1 → 20 → scale 0.5.
            if (slash.Count == 0 && ink.Width * scale > innerWidth)
                scale = MathF.Floor(innerWidth / ink.Width * ink.Height * devicePerUnit) / devicePerUnit / ink.Height;
        }

        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        RectangleF inkOutline;
        using (var path = new GraphicsPath())
        {
            path.AddString(PrinterSettings.WebsiteText, family, (int)FontStyle.Bold,
                InkReferenceEmSize * scale, PointF.Empty, format);
            // Bounds are re-measured at the final scale and used for all positioning below.
            inkOutline = path.GetBounds();
        }

        // The horizontal extent comes from the band that was passed in; the vertical extent comes
        // from the plan.
        var bandArea = new RectangleF(band.X, plan.BandY, band.Width, plan.BandHeight);
        var stripHeight = MathF.Ceiling(bandArea.Bottom) - MathF.Ceiling(bandArea.Y);
        // Initially 38% of the free vertical space sits above the ink.
        var inkTop = bandArea.Y + (bandArea.Height - inkOutline.Height) * 0.38f;
        // On dots, the ink may rise above the band by as many dots as its rounded height exceeds
        // the strip height minus 2.
        var extra = printerDots
            ? MathF.Max(0f, MathF.Round(inkOutline.Height) - (stripHeight - 2f))
            : 0f;
        // The ink bottom is kept at least 1.2 mm above the band bottom, but the upper bound of
        // band top minus one dot minus `extra` is applied last and wins when both bounds cannot
        // hold.
        inkTop = MathF.Max(
            bandArea.Y - dot - extra,
            MathF.Min(inkTop, bandArea.Bottom - 1.2f * unitsPerMm - inkOutline.Height));
        // Centers the ink box in the padded width; `inkOutline.X` is subtracted because glyph ink
        // starts offset from the path origin.
        var horizontalShift =
            band.X + padL + (innerWidth - inkOutline.Width) / 2f - inkOutline.X;
        var lineShift = inkTop - inkOutline.Y;
        if (printerDots)
        {
            // Beside a QR code, the rounded shift is capped so the ink's right edge stays inside
            // the right padding.
            horizontalShift = besideQr
                ? MathF.Min(MathF.Round(horizontalShift), MathF.Floor(band.Right - padR - inkOutline.Right))
                : MathF.Round(horizontalShift);
            // Adjusts the vertical shift so the ink bottom lands on a whole dot.
            var down = lineShift + inkOutline.Bottom;
            lineShift += MathF.Round(down) - down;
        }
        var dest = new RectangleF(inkOutline.X + horizontalShift, inkOutline.Y + lineShift,
            inkOutline.Width, inkOutline.Height);

        if (slash.Count > 0 && printerDots)
        {
            // With slashes on dots, the top edge moves to the rounded value only when that raises
            // it.
            dest = RectangleF.FromLTRB(dest.Left, MathF.Min(dest.Top, MathF.Round(dest.Top)), dest.Right, dest.Bottom);
        }

        return new SiteTextLayout(scale, horizontalShift, lineShift, slash, dest, printerDots);
    }

    private static (float Left, float Right) SiteTextPadding(float bandWidth, float unitsPerMm, float dot, bool besideQr)
    {
        // The margin is 0.5 mm for narrow standalone bands (≤10.5 mm) and 1.2 mm otherwise, and
        // never less than 3% of the width. With 8 units/mm and a width of 200, each side gets
        // max(9.6, 6) = 9.6.
        var safeMargin = MathF.Max((!besideQr && bandWidth <= 10.5f * unitsPerMm + 0.01f ? 0.5f : 1.2f) * unitsPerMm,
            bandWidth * 0.03f);
        // Beside a QR code, the left side loses one dot and the right side keeps only two dots.
        return besideQr
            ? (safeMargin - dot, 2f * dot)
            : (safeMargin, safeMargin);
    }

    private static RectangleF SiteTextInk()
    {
        var text = PrinterSettings.WebsiteText;
        var cached = s_siteTextInk;
        // The reference ink is reused while the website text is unchanged, compared ordinally; any
        // other text is re-measured and replaces the cached entry.
        if (cached is not null && string.Equals(cached.Text, text, StringComparison.Ordinal))
        {
            return cached.Ink;
        }
        using var family = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        using var path = new GraphicsPath();
        path.AddString(text, family, (int)FontStyle.Bold, InkReferenceEmSize, PointF.Empty, format);
        var ink = path.GetBounds();
        s_siteTextInk = new SiteInk(text, ink);
        return ink;
    }

    private static SiteTextPlan ResolveSiteTextPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // Paper size is rounded to tenths, and units per mm and device scale to thousandths, so
        // tiny float differences share one plan.
        var key = (PrinterSettings.WebsiteText, (int)MathF.Round(paperWidth * 10f), (int)MathF.Round(paperHeight * 10f),
            (int)MathF.Round(unitsPerMm * 1000f), (int)MathF.Round(devicePerUnit * 1000f));
        if (s_siteTextPlanCache.TryGetValue(key, out var cached)) return cached;
        var plan = ComputeSiteTextPlan(g, paperWidth, paperHeight, unitsPerMm, devicePerUnit);
        // Only the first 64 distinct keys are stored; later plans are computed on every call.
        if (s_siteTextPlanCache.Count < 64)
            s_siteTextPlanCache.TryAdd(key, plan);
        return plan;
    }

    private static SiteTextPlan ComputeSiteTextPlan(
        Graphics g, float paperWidth, float paperHeight, float unitsPerMm, float devicePerUnit)
    {
        var printerDots = unitsPerMm == 8f;
        // The band is built with a layout height of 1.
        var baseBand = SiteRectangles(1f).Main;
        var ink = SiteTextInk();
        if (devicePerUnit <= 0f || ink.Width <= 0f || ink.Height <= 0f)
        {
            // Without a usable device scale or ink, the plan is 56% of the band height with no
            // further fitting.
            return new SiteTextPlan(baseBand.Height * 0.56f, baseBand.Y, baseBand.Height);
        }

        var dot = 1f / devicePerUnit;
        var (padL, padR) = SiteTextPadding(baseBand.Width, unitsPerMm, dot, false);
        var innerWidth = baseBand.Width - padL - padR;
        var height = baseBand.Height * 0.56f;
        if (printerDots)
        {
            // The 56% height is floored to whole dots, then raised to the smaller of the cap and
            // the full-width fit. For example, 8 units/mm gives floor(7) = 7, and a 12-dot strip
            // gives a cap of min(7, 11) = 7.
            height = MathF.Floor(height);
            var printerStripHeight = MathF.Ceiling(baseBand.Bottom) - MathF.Ceiling(baseBand.Y);
            var printerCap = MathF.Min(MathF.Floor(0.875f * unitsPerMm), printerStripHeight - 1f);
            height = MathF.Max(height, MathF.Min(printerCap, innerWidth / ink.Width * ink.Height));
        }
        else
        {
            // The GDI height derives from the 2.1166668 mm constant relative to the reference em
            // size, limited by the band height and by the height at which the ink fills the inner
            // width.
            var fitHeight = 2.1166668f * unitsPerMm / InkReferenceEmSize * ink.Height;
            fitHeight = MathF.Min(fitHeight, MathF.Min(baseBand.Height, innerWidth / ink.Width * ink.Height));
            height = MathF.Max(height, fitHeight);
        }
        // Snaps down to whole device pixels; the 0.001 keeps exact multiples from dropping a
        // pixel.
        height = MathF.Floor(height * devicePerUnit + 0.001f) / devicePerUnit;

        var bandWidth = innerWidth;
        // A corner QR narrows the band to the space left of the QR minus 0.5 mm, with beside-QR
        // padding. A non-corner QR keeps the full width. With no QR plan, the width is taken from
        // the legacy rows.
        if (ResolveQrPlan(g, paperWidth, paperHeight, unitsPerMm) is { } corner)
        {
            if (corner.Corner)
            {
                var narrow = MathF.Max(0f, corner.X - 0.5f * unitsPerMm - baseBand.X);
                var (narrowL, narrowR) = SiteTextPadding(narrow, unitsPerMm, dot, true);
                bandWidth = MathF.Min(bandWidth, narrow - narrowL - narrowR);
            }
        }
        else
        {
            bandWidth = LegacyNarrowestSiteBand(
                g, paperWidth, paperHeight, unitsPerMm, devicePerUnit, printerDots, innerWidth, dot);
        }

        // Lowers the height further until slashes fit in the narrowest band found.
        return FitSitePlanHeight(height, bandWidth, ink, dot, unitsPerMm, printerDots, baseBand);

        (RectangleF Main, RectangleF Site, float SiteTop) SiteRectangles(float heightMm) => printerDots
            ? BuildTsplSiteRectangles((int)paperWidth, (int)paperHeight, heightMm)
            : BuildSiteRectangles(paperWidth, paperHeight, heightMm);
    }

    /// <summary>legacy QR 行旁留给站标的最窄宽度（站标须放得下时才计入）</summary>
    private static float LegacyNarrowestSiteBand(Graphics g, float paperWidth, float paperHeight,
        float unitsPerMm, float devicePerUnit, bool printerDots, float fullWidth, float dot)
    {
        // The smallest QR module is a quarter millimetre in device pixels, and at least 1; 8
        // units/mm at scale 1 gives ceil(1.99) = 2.
        var minGridDevice = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * devicePerUnit - 0.01f));
        var heightOptions = new[] { 1f, HyphenSiteMultiplier };
        foreach (var heightMm in heightOptions)
        {
            var (band, site, topY) = SiteRectangles(heightMm);
            var prefixedBox = BuildPrefixedLineBox(paperWidth, band.Y - topY, unitsPerMm);
            var fullSiteFontSize = OldSiteFontSize(g, site, printerDots);
            // Runs for n = 1 and n = 2.
            for (var n = 1; n <= Math.Min(6, 2); n++)
            {
                var modules = QrCode.ModulesOf(n) + 4;
                // Module size makes the QR span 52% of the line box height; a box of 100 with 25
                // modules at scale 1 gives floor(2.08) = 2.
                var perModule = (int)Math.Floor(prefixedBox.Height * 0.52f * devicePerUnit / modules + 0.001f);
                if (perModule < minGridDevice) continue;
                var qrWidth = modules * perModule / devicePerUnit;
                // Only candidate bands whose site text passes the fit test, using a 1 mm gap
                // before the QR, narrow the result.
                var dest = new RectangleF(band.X, band.Y, Math.Max(0f, prefixedBox.Right - qrWidth - 1f * unitsPerMm - band.X), band.Height);
                if (dest.Width <= 1f || !OldSiteTextFits(g, dest, fullSiteFontSize, printerDots))
                    continue;
                // The recorded width uses a 0.5 mm gap and beside-QR padding, and the minimum over
                // all passing combinations is kept.
                var narrow = Math.Max(0f, prefixedBox.Right - qrWidth - 0.5f * unitsPerMm - band.X);
                var (cellL, cellR) = SiteTextPadding(narrow, unitsPerMm, dot, true);
                fullWidth = Math.Min(fullWidth, narrow - cellL - cellR);
            }
        }
        return fullWidth;

        (RectangleF Main, RectangleF Site, float SiteTop) SiteRectangles(float heightMm) => printerDots
            ? BuildTsplSiteRectangles((int)paperWidth, (int)paperHeight, heightMm)
            : BuildSiteRectangles(paperWidth, paperHeight, heightMm);
    }

    /// <summary>版标高度在给定宽度下放不下斜划线时再压（高度每轮降一 dot）</summary>
    private static SiteTextPlan FitSitePlanHeight(float height, float narrowest, RectangleF ink,
        float dot, float unitsPerMm, bool printerDots, RectangleF band)
    {
        // Steps down one dot at a time. Below 0.75 mm only the bare text width must fit; above it,
        // the text plus one slash group on each side must fit. If nothing fits, the original
        // height is returned.
        for (var h = height; h >= dot * 0.999f; h -= dot)
        {
            var scale = h / ink.Height;
            if (h < 0.75f * unitsPerMm - 0.01f)
            {
                if (ink.Width * scale <= narrowest)
                    return new SiteTextPlan(h, band.Y, band.Height);
                continue;
            }
            var slash = SiteSlashGeometry(1, h, dot, printerDots);
            if (ink.Width * scale + 2f * (slash.GroupWidth + slash.Gap) <= narrowest + 0.01f)
                return new SiteTextPlan(h, band.Y, band.Height);
        }
        return new SiteTextPlan(height, band.Y, band.Height);
    }

    private static float OldSiteFontSize(Graphics g, RectangleF measure, bool printerDots)
    {
        // The GDI path reads the cached fitted font; the dot path builds a font only to read its
        // size and then disposes it.
        if (!printerDots) return FitSiteFontCached(g, measure).Size;
        using var font = BuildTsplSiteFont(g, measure);
        return font.Size;
    }

    /// <summary>站标在给定格子内是否放得下</summary>
    private static bool OldSiteTextFits(Graphics g, RectangleF band, float fullFontSize, bool printerDots)
    {
        var measure = BuildSiteMeasureRect(band);
        // The GDI path uses the shared centered format; the dot path creates and disposes a format
        // for each call.
        if (!printerDots) return SiteTextFits(g, FitSiteFontCached(g, measure), measure, s_centeredFormat.Value, fullFontSize);
        using var format = CreateTsplCenteredStringFormat();
        using var font = BuildTsplSiteFont(g, measure);
        return SiteTextFits(g, font, measure, format, fullFontSize);
    }

    /// <summary>版标两侧斜划线的几何：线宽、间距与倾斜量随高度变化，印表机上取整到 dot</summary>
    private static SiteSlashes SiteSlashGeometry(int count, float height, float dot, bool printerDots)
    {
        // Each measure scales with height and has a minimum in dots. At height 16 with 1-unit
        // dots, rounding gives stroke 3, pitch 6, gap 3 and slant 7.
        var stroke = MathF.Max(2f * dot, height * 0.17f);
        var pitch = height * 0.4f;
        var gap = MathF.Max(2f * dot, height * 0.16f);
        var slant = MathF.Max(3f * dot, height * 0.45f);
        if (printerDots)
        {
            stroke = MathF.Round(stroke);
            pitch = MathF.Round(pitch);
            gap = MathF.Round(gap);
            slant = MathF.Round(slant);
        }
        return new SiteSlashes(count, stroke, pitch, stroke + gap, slant);
    }

    private static SiteSlashes FitSiteSlashes(RectangleF ink, float scale, float maxWidth, float dot, float unitsPerMm, bool printerDots)
    {
        var height = ink.Height * scale;
        // Text shorter than 0.75 mm gets no slashes; `default` has a count of 0.
        if (height < 0.75f * unitsPerMm - 0.01f) return default;
        // Prefers the most slashes, trying 5 down to 1, and returns the first group that fits both
        // sides.
        for (var n = 5; n >= 1; n--)
        {
            var s = SiteSlashGeometry(n, height, dot, printerDots);
            if (ink.Width * scale + 2f * (s.GroupWidth + s.Gap) <= maxWidth + 0.01f)
                return s;
        }
        return default;
    }

    private static void DrawSiteSlashes(Graphics g, Brush brush, RectangleF text, SiteSlashes slash, bool printerDots)
    {
        var top = printerDots ? MathF.Round(text.Top) : text.Top;
        var bottom = printerDots ? MathF.Round(text.Bottom) : text.Bottom;
        // Each slash is a parallelogram whose bottom edge spans x to x + stroke, with the top edge
        // shifted right by the slant.
        void FillSlash(float x)
        {
            if (printerDots)
                x = MathF.Round(x);
            var corners = new[]
            {
                new PointF(x, bottom),
                new PointF(x + slash.Stroke, bottom),
                new PointF(x + slash.Stroke + slash.Slant, top),
                new PointF(x + slash.Slant, top)
            };
            g.FillPolygon(brush, corners);
        }
        for (var i = 0; i < slash.Count; i++)
        {
            // On the left, the innermost slash's top-right corner sits one gap from the text. On
            // the right, the innermost slash's bottom-left corner sits one gap from the text.
            // Further slashes step outward by the pitch.
            FillSlash(text.Left - slash.Gap - slash.Stroke - slash.Slant - i * slash.Pitch);
            FillSlash(text.Right + slash.Gap + i * slash.Pitch);
        }
    }

    /// <summary>
    /// 摆放 TSPL 编号：先按日期上限或站标下移，超出纸宽时缩字重排，最后水平居中。
    /// </summary>
    private static RectangleF PlaceTsplNumber(string text, ref Font font, RectangleF rect, StringFormat format,
        int widthDots, int heightDots, float siteTop, float? dateLimit)
    {
        // At most five attempts, 0 to 4; each attempt re-measures the drop with the current font.
        for (var attempt = 0;; attempt++)
        {
            var placed = rect;
            var drop = dateLimit is { } limit
                ? FitTsplNumberAboveDate(text, ref font, placed, format, widthDots, heightDots, limit)
                : MeasureTsplNumberDrop(text, font, placed, format, widthDots, heightDots, siteTop);
            placed.Offset(0f, drop);
            // Without a measurable ink box, the dropped rectangle is returned uncentered.
            if (!TryMeasureTsplNumberBox(text, font, placed, format, widthDots, out var box))
            {
                return placed;
            }
            if (box.Width <= widthDots || attempt >= 4 || font.Size <= 2f)
            {
                // Centers the ink box in the paper width: a width of 400 and box edges at 20 and
                // 360 give a shift of round(10) = 10.
                placed.Offset(MathF.Round((widthDots - box.Left - box.Right) / 2f), 0f);
                return placed;
            }

            // Bisects for seven steps between 95% of the proportional fit and the current size,
            // keeping the largest probe that fits. The new font replaces the caller's font, and
            // the old one is disposed.
            var fitSize = Math.Max(2f, font.Size * widthDots / box.Width * 0.95f);
            var tooLargeSize = font.Size;
            for (var step = 0; step < 7; step++)
            {
                var probeSize = (fitSize + tooLargeSize) / 2f;
                using var probeFont = CreateTsplBitmapFont(NumberFontFamily, probeSize, font.Style);
                if (TryMeasureTsplNumberBox(text, probeFont, placed, format, widthDots, out var probeBox)
                    && probeBox.Width <= widthDots)
                {
                    fitSize = probeSize;
                }
                else
                {
                    tooLargeSize = probeSize;
                }
            }
            var next = CreateTsplBitmapFont(NumberFontFamily, fitSize, font.Style);
            font.Dispose();
            font = next;
        }
    }

    /// <returns>向下挪的格点数：不超出就是 0</returns>
    private static int MeasureTsplNumberDrop(
        string text, Font font, RectangleF rect, StringFormat format,
        int widthDots, int heightDots, float siteTop)
    {
        // When ink cannot be measured, the number is not moved.
        if (!TryMeasureTsplNumberInk(text, font, rect, format, widthDots, out var top, out var bottom))
        {
            return 0;
        }
        // The label height in mm is the dot count divided by 8; no safety margin is used.
        return (int)MathF.Floor(ComputeNumberDrop(top, bottom, siteTop, heightDots / 8f, 8f, 0f));
    }

    /// <summary>
    /// 编号墨水应下移的量：在上下留白之间按 2/3 偏下放置；放不下时先去掉 safety 再试。
    /// </summary>
    private static float ComputeNumberDrop(
        float inkTop, float inkBottom, float siteTop, float labelHeightMm, float unitsPerMm, float safety)
    {
        // Labels under 30 mm use margins of 0.5 mm at the top and 1 mm at the bottom; taller
        // labels use 1 mm and 1.5 mm.
        var narrowLabel = labelHeightMm < 30f;
        var top = (narrowLabel ? 0.5f : 1f) * unitsPerMm + safety;
        var bottom = siteTop - (narrowLabel ? 1.0f : 1.5f) * unitsPerMm - safety;
        var available = bottom - top - (inkBottom - inkTop);
        if (available < 0f)
        {
            if (safety > 0f)
            {
                return ComputeNumberDrop(inkTop, inkBottom, siteTop, labelHeightMm, unitsPerMm, 0f);
            }
            // Without enough space, the ink moves down just enough to clear the top margin,
            // limited by the bottom margin and never upward.
            return Math.Max(0f, Math.Min(top - inkTop, bottom - inkBottom));
        }
        // Two thirds of the slack goes above the ink: top 8, bottom 100, and ink from 0 to 50 give
        // slack 42 and a drop of 36.
        return Math.Max(0f, top + available * (2f / 3f) - inkTop);
    }

    /// <summary>按亮度阈值取位图的黑点</summary>
    private static bool[] ReadBlackDots(Bitmap bitmap, int threshold)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var black = new bool[width * height];
        // Locking as 32bppArgb lays each pixel out as four bytes in B, G, R, A order; alpha is
        // ignored.
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride;
            var buffer = new byte[stride * height];
            // Copies whole rows including stride padding, so each row is indexed from row times
            // stride.
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
            for (var row = 0; row < height; row++)
            {
                var line = row * stride;
                for (var x = 0; x < width; x++)
                {
                    var p = line + x * 4;
                    // Rec. 601 luma weights; pixels darker than the threshold count as black.
                    var luma = (int)(0.299 * buffer[p + 2] + 0.587 * buffer[p + 1] + 0.114 * buffer[p]);
                    black[row * width + x] = luma < threshold;
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        return black;
    }

    private static bool TryMeasureTsplNumberInk(
        string text, Font font, RectangleF rect, StringFormat format, int widthDots,
        out float inkTop, out float inkBottom)
    {
        RectangleF bounds;
        using (var path = new GraphicsPath())
        {
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
            bounds = path.GetBounds();
        }
        inkTop = 0f;
        inkBottom = 0f;
        if (bounds.Width <= 0f || bounds.Height <= 0f)
        {
            return false;
        }
        // The probe scans 16 rows above the path bounds and 16 below them.
        var scanTop = (int)MathF.Floor(bounds.Top) - 16;
        var scanHeight = (int)MathF.Ceiling(bounds.Height) + 32;

        // Fallback values: the path bounds padded by 4, used when the probe ink touches the scan
        // window edge.
        inkTop = bounds.Top - 4f;
        inkBottom = bounds.Bottom + 4f;
        // The rectangle is shifted so that the top of the scan window is probe row 0.
        using var probe = DrawTsplProbe(Math.Max(1, widthDots), Math.Max(1, scanHeight), text, font,
            new RectangleF(rect.X, rect.Y - scanTop, rect.Width, rect.Height), format);
        var (found, last) = FindTsplInkRows(probe);
        // Probe rows are used only when the ink clears the top row and the bottom row. No ink at
        // all means failure; ink touching an edge keeps the padded fallback.
        if (found > 0 && last < scanHeight - 1)
        {
            inkTop = scanTop + found;
            inkBottom = scanTop + last + 1;
        }
        else if (found < 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 让编号墨水落在 <paramref name="limit"/> 之上：放不下时按墨水高度比例缩字，再二分逼近最大可用字号。
    /// 返回向下挪的格点数。
    /// </summary>
    private static int FitTsplNumberAboveDate(
        string text, ref Font font, RectangleF rect, StringFormat format,
        int widthDots, int heightDots, float limit)
    {
        var narrowLabel = heightDots / 8f < 30f;
        // The clearance below the top is 4 dots for labels under 30 mm and 8 dots otherwise.
        var clearance = (narrowLabel ? 0.5f : 1f) * 8f;
        var available = limit - clearance;

        // NaN means no too-large size has been seen yet.
        float lastTooLargeSize = float.NaN;
        for (var attempt = 0;; attempt++)
        {
            if (!TryMeasureTsplNumberInk(text, font, rect, format, widthDots, out var inkTop, out var inkBottom))
            {
                return 0;
            }
            var height = inkBottom - inkTop;
            // Once a shrink fits, up to five bisection steps between the fitting size and the last
            // too-large size enlarge the font as far as it still fits.
            if (height <= available && float.IsNaN(lastTooLargeSize) == false)
            {
                var feasibleSize = font.Size;
                for (var shave = 0; shave < 5 && lastTooLargeSize - feasibleSize > 0.05f; shave++)
                {
                    var probeSize = (feasibleSize + lastTooLargeSize) / 2f;
                    var probeFont = CreateTsplBitmapFont(NumberFontFamily, probeSize, font.Style);
                    if (TryMeasureTsplNumberInk(text, probeFont, rect, format, widthDots, out var probeTop, out var probeBot)
                        && probeBot - probeTop <= available)
                    {
                        font.Dispose();
                        font = probeFont;
                        feasibleSize = probeSize;
                        (inkTop, inkBottom, height) = (probeTop, probeBot, probeBot - probeTop);
                    }
                    else
                    {
                        probeFont.Dispose();
                        lastTooLargeSize = probeSize;
                    }
                }
            }
            // Stops when the ink fits, after nine measurements, or at the 2-point floor.
            if (height <= available || attempt >= 8 || font.Size <= 2f)
            {
                // Two thirds of the slack goes above the ink, but the ink bottom never passes the
                // limit. Example: limit 200, clearance 8, ink from 10 to 160: slack 42 gives 26,
                // which is below 40, so the drop is 26.
                return (int)MathF.Floor(Math.Min(
                    clearance + Math.Max(0f, available - height) * (2f / 3f) - inkTop,
                    limit - inkBottom));
            }
            lastTooLargeSize = font.Size;
            // The shrink is proportional to available over height, capped at 0.99 so every retry
            // lowers the size, with `available` floored at 0.1.
            var shrunk = Math.Max(2f, font.Size * Math.Min(0.99f, Math.Max(0.1f, available) / height));
            var next = CreateTsplBitmapFont(NumberFontFamily, shrunk, font.Style);
            font.Dispose();
            font = next;
        }
    }
}
