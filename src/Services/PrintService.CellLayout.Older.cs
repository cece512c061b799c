/*
 * Lays out a label cell's number, shipment QR code and acceptance date, and measures how tall the
 * number really prints on both the TSPL bitmap path and the GDI path. DrawShipmentQr sizes the QR
 * modules from the resolved QR plan and fits the number with no date. It then compares three date
 * placements: a column beside the code, a row above it, and a line above the site text. It falls
 * back to DrawShipmentQrLegacy when the code or number cannot fit. ComputeNoQrDateColumn repeats
 * the column planning without drawing a code. The measuring helpers feed real ink heights to the
 * font-growing methods, so growth is driven by printed pixels rather than nominal font size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using pridevio.Helpers;
using pridevio.Models;
using Rotate = System.Drawing.RotateFlipType;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Plans the date column next to the resolved QR square without drawing any code, returning
    /// null when no resolution, no QR plan, no corner column or no digit plan is available.
    /// </summary>
    static AcceptanceDateBox? ComputeNoQrDateColumn(Graphics g, float paperWidth, RectangleF siteRect, SiteTextPlan plan, float unitsPerMm)
    {
        float per = MeasureDevicePerUnit(g);
        if (per <= 0)
            return null;
        QrPlan? existingQr = ResolveQrPlan(g, paperWidth, siteRect.Bottom, unitsPerMm);
        if (existingQr is not { } qr)
            return null;
        // Two modules, converted from dots to layout units, are trimmed from each side of the QR
        // square to give the left and right bounds passed to PlaceDateColumn.
        float border = 2 * qr.ModuleDots / per;
        float qrHoleLeft = qr.X + border;
        float qrHoleRight = qr.X + qr.Side - border;
        RectangleF number = NumberRoom(paperWidth, siteRect, unitsPerMm);
        float labelHeightMm = siteRect.Bottom / unitsPerMm;
        float columnTop = 1 * unitsPerMm;
        float columnGap = 0.5f * unitsPerMm;
        // Right edge is the tighter of the paper side margin (1.5 mm, or 4% of the width on narrow
        // paper) and 1 mm inside the site rectangle.
        float colRight = Math.Min(paperWidth - Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f), siteRect.Right - 1 * unitsPerMm);
        float dateMax = qr.Y - 0.25f * unitsPerMm;
        // First pass uses an infinite climb and stops just above the QR top; PlanQrDateDigits uses
        // this placement to choose the digits.
        AcceptanceDateBox? cornerDate = PlaceDateColumn(g, unitsPerMm, labelHeightMm, colRight, columnTop,
            dateMax, qrHoleLeft, qrHoleRight, float.PositiveInfinity);
        // The band for a date above the site ends 0.5 mm left of the QR, and its width is clamped
        // to zero if the code starts left of the site.
        RectangleF dateBand = new(siteRect.X, siteRect.Y, Math.Max(0, qr.X - columnGap - siteRect.X), siteRect.Height);
        AcceptanceDateBox? siteDate = PlaceDateAboveSite(g, dateBand, plan, unitsPerMm, siteRect.Width, labelHeightMm, true);
        // A row candidate must leave the number at least as much room as the tighter of the QR top
        // (minus the gap) and the above-site date's limit.
        float limitRef = siteDate is { } sd ? Math.Min(qr.Y - columnGap, sd.NumberLimit) : (qr.Y - columnGap);
        // Only Item2, the climb, is used. The lambda discards any placement whose NumberLimit
        // falls more than 0.01 units below limitRef.
        float climb = PlanQrDateDigits(cornerDate, siteDate, 1f / per, per, (d, two) => PlaceDateAt(g, dateBand, plan,
            unitsPerMm, siteRect.Width, labelHeightMm, true, d, two) is { } c && c.NumberLimit >= limitRef - 0.01f ? c : null, false).Item2;
        // A NaN climb means no digit plan was accepted.
        if (cornerDate is null || float.IsNaN(climb))
            return null;
        // Second pass bounds the column by the bottom of the number room instead of the QR top and
        // applies the chosen climb.
        return PlaceDateColumn(g, unitsPerMm, labelHeightMm, colRight, columnTop,
            number.Bottom, qrHoleLeft, qrHoleRight, climb);
    }

    /// <summary>号码可占用的区域：上下按标签高度留边，左右留出侧边距。</summary>
    static RectangleF NumberRoom(float paperWidth, RectangleF siteRect, float unitsPerMm)
    {
        // Labels under 30 mm tall get thinner margins: 0.5 mm at the top and 1 mm above the site,
        // instead of 1 mm and 1.5 mm.
        bool longCore = siteRect.Bottom / unitsPerMm < 30;
        float top = (longCore ? 0.5f : 1) * unitsPerMm;
        float bottom = siteRect.Top - (longCore ? 1 : 1.5f) * unitsPerMm;
        float side = Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f);
        // The bottom is kept at least one unit below the top, so a site starting above the top
        // margin still yields a non-empty rectangle.
        return RectangleF.FromLTRB(side, top, paperWidth - side, Math.Max(top + 1, bottom));
    }

    /// <summary>
    /// 量这一行号码在给定标签尺寸（点数）下的实际墨迹高度。
    /// </summary>
    static float MeasureTsplProfileHeight(Graphics graphics, string coreNumber, int widthDots, int heightDots, float profileFontSize = float.NaN)
    {
        // Swapping in a non-breaking hyphen keeps the number on one line; hasLetters therefore
        // tests the untouched coreNumber.
        string text = coreNumber.Replace('-', '‑');
        int digits = text.Count(char.IsDigit);
        bool hasLetters = coreNumber.Contains('-', StringComparison.Ordinal);
        var math = GetTsplNumberLayoutParameters(coreNumber);
        // A label narrower than 1.3 times its height counts as short. Math.Max prevents a zero
        // height from dividing by zero.
        bool shortSite = widthDots / (float)Math.Max(1, heightDots) < 1.3f;
        TsplLayoutProfile profile = ResolveTsplLayoutProfile(digits, hasLetters, shortSite);

        var (siteRect, _, tsplPerUnit) = BuildTsplSiteRectangles(widthDots, heightDots, math.NumberHeightMm);
        RectangleF numberRect = BuildTsplNumberRectangle(widthDots, heightDots, profile, siteRect.Height, tsplPerUnit, digits, hasLetters, shortSite);
        using StringFormat format = CreateTsplNumberStringFormat();
        // Without an explicit size, the font is auto-fitted to the number rectangle with a scale
        // floored at 0.4; otherwise a bold bitmap font of the given size is used.
        Font font = float.IsNaN(profileFontSize) ? BuildTsplNumberFont(graphics, text, numberRect.Size, Math.Max(0.4f, 1f * profile.AutoScale * math.FontScale)) : CreateTsplBitmapFont(NumberFontFamily, profileFontSize, FontStyle.Bold);
        try
        {
            // PlaceTsplNumber may swap the font through ref, so the finally block disposes
            // whichever font is current at that point.
            numberRect = PlaceTsplNumber(text, ref font, numberRect, format, widthDots, heightDots, siteRect.Top);
            return MeasureTsplInkHeight(text, font, numberRect, format);
        }
        finally
        {
            font.Dispose();
        }
    }

    /// <summary>把文字按每点一像素画进探测图，量出实际印出的墨迹行数。</summary>
    static float MeasureTsplInkHeight(string text, Font font, RectangleF rect, StringFormat format)
    {
        RectangleF ink;
        using (var path = new GraphicsPath())
        {
            // The glyph outline's bounds only estimate the ink; they size the probe bitmap, whose
            // pixels give the real answer.
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
            ink = path.GetBounds();
        }
        if (ink.Width <= 0 || ink.Height <= 0)
            return 0;

        // The margin grows from 16 to 64 to 256 pixels, so at most three probes are drawn.
        int bleed = 16;
        for (;;)
        {
            int top = (int)MathF.Floor(ink.Top) - bleed;
            int left = (int)MathF.Floor(ink.Left) - bleed;
            int height = (int)MathF.Ceiling(ink.Height) + bleed * 2;
            int width = (int)MathF.Ceiling(ink.Width) + bleed * 2;
            using TsplProbe probe = DrawTsplProbe(Math.Max(1, width), Math.Max(1, height), text, font,
                new RectangleF(rect.X - left, rect.Y - top, rect.Width, rect.Height), format);
            (int row1, int row2, int column1, int column2) = FindTsplInkBox(probe);
            // A negative row means the probe holds no ink at all.
            if (row1 < 0)
                return 0;
            // 墨迹顶着探测图的任一边，就可能有墨被裁掉，扩大边距重画。
            if (row1 != 0 && column1 != 0 && row2 < height - 1 && column2 < width - 1)
                return row2 - row1 + 1;

            // At the largest margin the measured height is accepted even if the ink still touches
            // an edge.
            if (bleed >= 256)
                return row2 - row1 + 1;
            bleed *= 4;
        }
    }

    /// <summary>按 GDI 排版量号码的墨迹高度。</summary>
    static float MeasureGdiProfileHeight(Graphics g, string coreNumber, float paperWidth, float paperHeight, FontStyle style, float? preferredPt)
    {
        // Mirrors the TSPL measurement but uses the GDI layout profile, rectangles and font, with
        // the shared number format.
        string text = coreNumber.Replace('-', '‑');
        int digits = text.Count(char.IsDigit);
        bool hasLetters = coreNumber.Contains('-', StringComparison.Ordinal);
        var math = GetNumberLayoutParameters(coreNumber);
        bool shortSite = paperWidth / Math.Max(1f, paperHeight) < 1.3f;
        LayoutProfile profile = ResolveLayoutProfile(digits, hasLetters, shortSite);

        var (siteRect, _, drawnPerUnit) = BuildSiteRectangles(paperWidth, paperHeight, math.NumberHeightMm);
        RectangleF numberRect = BuildNumberRectangle(paperWidth, paperHeight, profile, siteRect.Height, drawnPerUnit, digits, hasLetters, shortSite);
        Font font = BuildNumberFontCached(g, text, numberRect, style, preferredPt, Math.Max(0.4f, 1f * profile.AutoScale * math.FontScale));
        (font, numberRect) = PlaceGdiNumber(g, text, font, numberRect, s_numberFormat.Value, paperWidth, paperHeight / 3.937008f, siteRect.Top);
        return EstimateGdiNumberInk(text, font, numberRect, s_numberFormat.Value).Height;
    }

    /// <summary>TSPL 位图字体放大：墨迹不到目标时按比例换算字号重建，取不超过目标的最大者。</summary>
    static float GrowTsplNumber(string text, ref Font font, RectangleF rect, StringFormat format, float target)
    {
        // NaN tells the caller that no target applies; the font is left untouched.
        if (float.IsInfinity(target))
            return float.NaN;
        float height = MeasureTsplInkHeight(text, font, rect, format);
        // An empty measurement, or one already within half a dot of the target or above it, is
        // returned without rebuilding.
        if (height <= 0 || height >= target - 0.5f)
            return height;
        Font? best = null;
        float bestHeight = height;
        // 每次按墨迹与目标的比例直接换算字号，最多重建六次。
        float size = font.Size * target / height;
        for (int attempt = 0; attempt < 6; attempt++)
        {
            Font grown = CreateTsplBitmapFont(NumberFontFamily, size, font.Style);
            float grownHeight = MeasureTsplInkHeight(text, grown, rect, format);
            if (grownHeight <= 0)
            {
                grown.Dispose();
                break;
            }
            // A rebuilt font is kept only if it overshoots by at most one dot and beats the best
            // height so far; every other font is disposed at once.
            if (grownHeight <= target + 1 && grownHeight > bestHeight)
            {
                best?.Dispose();
                best = grown;
                bestHeight = grownHeight;
            }
            else
            {
                grown.Dispose();
            }
            // The loop stops as soon as the ink lands between half a dot under the target and one
            // dot over it.
            if (grownHeight >= target - 0.5f && grownHeight <= target + 1)
                break;
            // On overshoot the next size aims half a dot under the target. For example, 52 dots
            // against a target of 50 scales the size by 49.5/52.
            size *= (grownHeight > target ? target - 0.5f : target) / grownHeight;
        }
        if (best is null)
            return height;
        // The caller's font is disposed and replaced only when a better one was found, so the
        // caller owns whatever font it holds afterward.
        font.Dispose();
        font = best;
        return bestHeight;
    }

    /// <summary>GDI 号码放大：以半磅为步长加大字号，直到墨迹达到目标（容差为半个设备像素）。</summary>
    static Font GrowGdiNumber(Graphics g, string text, Font font, RectangleF rect, StringFormat format, float target)
    {
        // Device pixels per unit; one device pixel in units becomes the tolerance.
        float threshold = MeasureDevicePerUnit(g);
        float inkHeight = EstimateGdiNumberInk(text, font, rect, format).Height;
        if (float.IsInfinity(target) || threshold <= 0 || inkHeight <= 0)
            return font;
        float tolerance = 1 / threshold;
        float minInk = target - tolerance / 2;
        if (inkHeight >= minInk)
            return font;
        Font? best = null;
        // The proportional size is rounded up to a half point, then lowered by half a point.
        // Example: size 10 with ink 40 against minInk 50 gives 12.5 − 0.5 = 12.
        float step = MathF.Ceiling(font.Size * minInk / inkHeight * 2) / 2 - 0.5f;
        // At most five half-point sizes are tried, from the estimate to two points above it, and
        // never below half a point over the current size.
        for (float size = Math.Max(font.Size + 0.5f, step); size <= step + 2; size += 0.5f)
        {
            Font grown = GetCachedFont(font.Name, size, font.Style);
            float grownInk = EstimateGdiNumberInk(text, grown, rect, format).Height;
            if (grownInk >= minInk)
                return grownInk <= target + 1.5f * tolerance ? grown : best ?? font;
            best = grown;
        }
        return best ?? font;
    }

    /// <summary>
    /// 在号码旁画发货二维码；码放不下时退回旧排法。带日期时在码旁一列、码上方一行和地址上方之间，
    /// 选能让号码最大的一种。
    /// </summary>
    static QrLayout DrawShipmentQr(Graphics g, CellNumber cell, string payload, RectangleF field,
        LabelLine main, FontStyle style, float unitsPerMm, RectangleF siteRect,
        Func<RectangleF, bool> siteBandFits, SiteTextPlan plan, bool withDate, float numberTarget)
    {
        float per = MeasureDevicePerUnit(g);
        float paperWidth = siteRect.Width;
        float paperHeight = siteRect.Bottom;
        // Without a device resolution there is no QR plan, which sends the method to the legacy
        // layout.
        QrPlan? existingQr = per > 0 ? ResolveQrPlan(g, paperWidth, paperHeight, unitsPerMm) : null;
        bool[,]? qrModules = QrCode.Encode(payload);
        RectangleF ink = MeasureInk(main.Text, style);
        if (existingQr is not { } qr || qrModules is null || ink.Width <= 0 || ink.Height <= 0)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits, plan, withDate);
        int matrix = qrModules.GetLength(0);
        int quiet = 2;
        // The module must be at least 0.25 mm in whole device dots. At 8 dots per mm that gives 2;
        // the 0.01 stops float noise from rounding it up to 3.
        int minDots = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * per - 0.01f));
        // A version-1 matrix keeps the plan's module size. Larger ones shrink to fit the square
        // with a two-module quiet zone: 100 dots for 25 + 4 modules gives 3 dots.
        int dots = matrix == QrCode.ModulesOf(1)
            ? qr.ModuleDots
            : Math.Min(qr.ModuleDots,
            (int)Math.Floor(qr.Side * per / (matrix + 2 * quiet) + 0.001f));
        if (dots < minDots)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits, plan, withDate);
        float deviceDot = 1f / per;
        float codeSide = (matrix + 2 * quiet) * dots / per;
        // Centres the code in the plan's square, floored to a whole device dot so modules stay on
        // the printer grid.
        float placement = MathF.Floor((qr.Side - codeSide) / 2 * per) / per;
        float border = 2 * dots / per;
        float side = qr.Side;
        float qrX = qr.X;
        // Cap is the scale that brings the measured ink up to the number target.
        float cap = float.IsInfinity(numberTarget) ? float.PositiveInfinity : numberTarget / ink.Height;
        RectangleF room = NumberRoom(paperWidth, siteRect, unitsPerMm);
        float gap = 0.5f * unitsPerMm;
        bool shortNumber = main.Text.Length <= 2;
        float edge = 0.5f * unitsPerMm;

        (float Size, bool Beside, RectangleF Rect) FitNumber(float width, float maxHeight, float qrTop) =>
            FitQrNumber(g, ink, cap, room, side, qrX, gap, edge, shortNumber, unitsPerMm, width, maxHeight, qrTop);

        var alone = FitNumber(paperWidth, float.MaxValue, qr.Y);
        // A number that cannot reach 55% of the capped scale beside the QR falls back to the
        // legacy layout.
        if (alone.Size <= 0 || !float.IsInfinity(cap) && alone.Size < cap * 0.55f)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits, plan, withDate);
        RectangleF siteBand = qr.Corner
            ? new RectangleF(siteRect.X, siteRect.Y, Math.Max(0, qrX - 0.5f * unitsPerMm - siteRect.X), siteRect.Height)
            : siteRect;
        // The date band always ends 0.5 mm left of the QR. The site band does so only in the
        // corner arrangement.
        RectangleF dateBand = new(siteRect.X, siteRect.Y, Math.Max(0, qrX - 0.5f * unitsPerMm - siteRect.X), siteRect.Height);
        var chosenNumber = alone;
        float qrY = qr.Y;
        AcceptanceDateBox? placedDate = null;
        if (withDate)
        {
            float labelHeightMm = paperHeight / unitsPerMm;
            float columnTop = 1 * unitsPerMm;
            float columnGap = 0.25f * unitsPerMm;
            float colRight = Math.Min(field.Right, siteRect.Right - 1 * unitsPerMm);
            // 日期列不能压到码的墨迹上，左右边界取码模块区的内沿。
            float qrInkLeft = qrX + placement + border;
            float qrInkRight = qrX + placement + codeSide - border;
            AcceptanceDateBox? siteDate = PlaceDateAboveSite(g, dateBand, plan, unitsPerMm,
                siteRect.Width, labelHeightMm, true);
            // A row date is accepted only if it leaves the number at least this much room, with
            // 0.01 units of slack.
            float limitRef = siteDate is { } sdb ? Math.Min(qr.Y - gap, sdb.NumberLimit) : qr.Y - gap;
            AcceptanceDateBox? AtDigit(float digit, bool two)
            {
                AcceptanceDateBox? c = PlaceDateAt(g, dateBand, plan, unitsPerMm, siteRect.Width,
                    labelHeightMm, true, digit, two);
                return c is { } cb && cb.NumberLimit >= limitRef - 0.01f ? c : null;
            }
            AcceptanceDateBox? DateColumn(float climb) =>
                PlaceQrDateColumn(g, unitsPerMm, labelHeightMm, colRight, columnTop, columnGap, qr, room, qrInkLeft, qrInkRight, climb);
            (float Size, bool Beside, RectangleF Rect) FitNumberByDate(AcceptanceDateBox date) =>
                FitQrNumberByDate(g, ink, cap, room, side, qrX, gap, edge, shortNumber, unitsPerMm, qr, date);

            AcceptanceDateBox? cornerDate = DateColumn(float.PositiveInfinity);
            (AcceptanceDateBox? rowDate, float climb) = PlanQrDateDigits(cornerDate, siteDate, deviceDot, per, AtDigit, false);
            // The column is replanned with the climb PlanQrDateDigits chose, and only when the
            // first corner pass succeeded.
            AcceptanceDateBox? columnDate = cornerDate.HasValue && !float.IsNaN(climb) ? DateColumn(climb) : null;
            // A column date narrows the number's width to the date's left edge minus the gap.
            var columnNumber = columnDate is { } cd ? FitNumber(cd.Box.Left - gap, float.MaxValue, qr.Y) : default;
            var rowNumber = rowDate is { } rd ? FitNumberByDate(rd) : default;
            var siteNumber = siteDate is { } sd ? FitNumberByDate(sd) : default;
            if (shortNumber)
            {
                // 两位以内的号码：先保住不带日期时的字号，保不住再取号码较大的一种。
                if (columnDate.HasValue && columnNumber.Size >= alone.Size * 0.99999f)
                {
                    chosenNumber = columnNumber;
                    placedDate = columnDate;
                }
                else if (rowDate.HasValue && rowNumber.Size >= alone.Size * 0.99999f)
                {
                    chosenNumber = rowNumber;
                    placedDate = rowDate;
                }
                else if (columnDate.HasValue && columnNumber.Size >= rowNumber.Size)
                {
                    chosenNumber = columnNumber;
                    placedDate = columnDate;
                }
                else if (rowDate.HasValue)
                {
                    chosenNumber = rowNumber;
                    placedDate = rowDate;
                }
            }
            else
            {
                // 其余号码取号码最大的排法，同样大时依次优先码上方一行、码旁一列、地址上方。
                float bestSize = Math.Max(!rowDate.HasValue ? 0 : rowNumber.Size,
                    Math.Max(!columnDate.HasValue ? 0 : columnNumber.Size, !siteDate.HasValue ? 0 : siteNumber.Size));
                if (rowDate.HasValue && rowNumber.Size >= bestSize * 0.99999f)
                {
                    chosenNumber = rowNumber;
                    placedDate = rowDate;
                }
                else if (columnDate.HasValue && columnNumber.Size >= bestSize * 0.99999f)
                {
                    chosenNumber = columnNumber;
                    placedDate = columnDate;
                }
                else if (siteDate.HasValue)
                {
                    chosenNumber = siteNumber;
                    placedDate = siteDate;
                }
            }
            // A horizontal date moves the QR down below it; a vertical column leaves the QR at the
            // plan's top.
            if (placedDate is { } pd && !pd.Vertical)
                qrY = QrTopBelowDate(pd, qr, columnGap);
        }

        DrawQrModules(g, qrModules, new PointF(qrX + placement, qrY + placement), dots, per);
        // Shape is logged as corner or stack, with a "-beside" suffix when the number sits beside
        // the code.
        string shape = (qr.Corner ? "corner" : "stack") + (chosenNumber.Beside ? "-beside" : string.Empty);
        LogQr(cell, payload, "drawn", null, shape, dots, matrix, codeSide / unitsPerMm, DescribeDateColumn(withDate, placedDate));
        // The fitted number rectangle fills both rectangle slots, and its bottom is returned as
        // the last value.
        return new QrLayout(chosenNumber.Rect, chosenNumber.Rect, siteBand, placedDate, chosenNumber.Rect.Bottom);
    }
}
