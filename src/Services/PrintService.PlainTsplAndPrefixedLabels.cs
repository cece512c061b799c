/*
 * Members of PrintService that stand only in the older repeats kept out of the build
 * (PrintService.Core.Older.cs, PrintService.PrefixedLabelsAndSiteText.Older.cs,
 * PrintService.LayoutStructs.Older.cs): the TSPL plain-number renderer,
 * the prefixed/QR label renderers for both paths and the GDI frame values. Copied as they stand;
 * the plain TSPL number now also takes part in the label scene (variant, measure, applied edit),
 * as the GDI body does.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// ExpectQr defaults to false, so callers that omit it describe a frame with no QR code
    /// expected.
    /// </summary>
    private readonly record struct GdiFrame(float TranslateX, float TranslateY, float PaperWidth, float PaperHeight, int ScalePercent, bool ExpectQr = false);

    /// <summary>
    /// Because this is a record struct, two values are equal only when every field matches, Frame
    /// included.
    /// </summary>
    private readonly record struct GdiFrameInk(bool Fits, bool QrDrawn, float Left, float Top, float Right, float Bottom, RectangleF Frame);

    /// <summary>带前缀的标签（TSPL 点阵路径）：编号固定粗体，按 8 dot/mm 排版。</summary>
    private static void RenderPrefixedTsplLabel(Graphics graphics, CellNumber cell,
        int widthDots, int heightDots, LabelOptions options)
    {
        // The site rectangles are built in printer dots, from the first item of the TSPL layout
        // parameters for the core number.
        var (mainRect, siteRect, siteTop) = BuildTsplSiteRectangles(widthDots, heightDots,
            GetTsplNumberLayoutParameters(cell.Core).Item1);
        // The line box height is the gap between the site top and the top of the main rectangle;
        // 8f is the 8 dot/mm scale from the summary, used throughout this method.
        var lineBox = BuildPrefixedLineBox(widthDots, mainRect.Y - siteTop, 8f);
        var fullSiteFontSize = OldSiteFontSize(graphics, siteRect, true);
        var plan = ResolveSiteTextPlan(graphics, widthDots, heightDots, 8f);
        // The height measurement goes in as a delegate and runs only if ResolveNumberTarget
        // invokes it; prefixed cells measure the last label line, others measure the bare core
        // with a NaN size; the preferred size passed is 0f.
        var defaultTarget = ResolveNumberTarget(
            graphics, BuildLabelLines(cell)[^1].Text, FontStyle.Bold,
            widthDots, mainRect, 8f,
            cell.HasPrefix
                ? () => PrefixedFieldHeight(BuildLabelLines(cell)[^1].Text, FontStyle.Bold, lineBox)
                : () => MeasureTsplProfileHeight(graphics, cell.Core, widthDots, heightDots, float.NaN),
            0f);

        // The band predicate tests each candidate band against the site font size computed once
        // from the full site rectangle; DrawPrefixedCell returns the rectangle it actually used.
        var mainDest = DrawPrefixedCell(
            graphics, cell, lineBox, FontStyle.Bold, options, 8f, mainRect,
            band => OldSiteTextFits(graphics, band, fullSiteFontSize, true), plan, defaultTarget);
        // The last argument is true only when DrawPrefixedCell returned a rectangle other than
        // mainRect.
        DrawSiteBand(graphics, mainDest, plan, 8f, mainDest != mainRect);
    }

    /// <summary>带前缀的标签（GDI 路径）：编号字号与粗细取自设置。</summary>
    private void RenderPrefixedGdiLabel(Graphics g, CellNumber cell,
        float paperWidth, float paperHeight, LabelOptions options)
    {
        var (mainRect, siteRect, siteTop) = BuildSiteRectangles(paperWidth, paperHeight,
            GetNumberLayoutParameters(cell.Core).Item1);
        // Same steps as the TSPL renderer, with 3.937008f in every place where that path passes
        // 8f.
        var lineBox = BuildPrefixedLineBox(paperWidth, mainRect.Y - siteTop, 3.937008f);
        var fullSiteFontSize = OldSiteFontSize(g, siteRect, false);
        var plan = ResolveSiteTextPlan(g, paperWidth, paperHeight, 3.937008f);
        var style = _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular;
        // A configured size of zero or less becomes null, so MeasureGdiProfileHeight gets no
        // preferred size and ResolveNumberTarget gets 0f, as in the TSPL path.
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

    /// <summary>
    /// When canvasPixels comes back non-null the canvas came from the pool; prefixed or QR cells
    /// return straight after the prefixed renderer, so grey tone, scene recording and the layout
    /// cache apply only to plain numbers.
    /// </summary>
    private Bitmap RenderTsplBitmap(string number, int widthDots, int heightDots, LabelOptions options, bool pooledCanvas, out int[]? canvasPixels)
    {
        var bitmap = CreateTsplCanvas(widthDots, heightDots, pooledCanvas, out canvasPixels);
        using var g = Graphics.FromImage(bitmap);
        // Пуловое полотно приходит уже очищенным.
        if (canvasPixels == null)
            g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.HighSpeed;
        g.TextRenderingHint = TextRenderingHint.SystemDefault;
        BeginLabelDrawing();

        var cell = CellNumber.Parse(number);
        if (cell.HasPrefix || options.QrPayload != null)
        {
            RenderPrefixedTsplLabel(g, cell, widthDots, heightDots, options);
            return bitmap;
        }

        var core = cell.Core;
        // Неразрывный дефис, чтобы номер не переносился.
        var printable = core.Replace('-', '\u2011');
        // The non-breaking hyphen is not a digit, so only the digits of the core are counted.
        var digitCount = printable.Count(char.IsDigit);
        var hasHyphen = core.Contains('-', StringComparison.Ordinal);
        var hints = GetTsplNumberLayoutParameters(core);
        // Example: 400×320 dots gives 1.25, below 1.3, so the label counts as narrow; Math.Max
        // keeps a zero height from dividing by zero.
        var isNarrow = widthDots / Math.Max(1f, heightDots) < 1.3f;
        var layoutProfile = ResolveTsplLayoutProfile(digitCount, hasHyphen, isNarrow);
        var site = BuildTsplSiteRectangles(widthDots, heightDots, hints.Item1);
        var numberRect = BuildTsplNumberRectangle(widthDots, heightDots, layoutProfile, site.Item1.Height, site.Item3, digitCount, hasHyphen, isNarrow);
        using var format = CreateTsplNumberStringFormat();

        var withDate = options.AcceptanceText != null;
        var sideDate = withDate && options.SideDate;
        // Only whether a date exists is in the key, not its text, since the date text is drawn
        // later from options; the website text and device mapping are in the key, so a change to
        // either forces a new layout.
        var key = (printable, widthDots, heightDots, withDate, sideDate, PrinterSettings.WebsiteText, DeviceMapping.Of(g));
        if (!s_tsplNumberLayoutCache.TryGet(key, out var layout))
        {
            layout = LayoutTsplNumber(g, cell, printable, widthDots, heightDots, withDate, sideDate, layoutProfile, hints, site, numberRect, format);
            s_tsplNumberLayoutCache.Set(key, layout);
        }

        // The variant is noted before the suppression check, so it is recorded even when nothing
        // is drawn.
        NoteVariant("noqr", "free", VariantDate(layout.Date));
        if (DrawingSuppressed && !Measuring)
            return bitmap;
        // Measure mode records the number, draws the site band and the date, and returns without
        // drawing the number glyphs or applying grey tone.
        if (t_scene is { Mode: LabelSceneMode.Measure } scene)
        {
            RecordTsplNumber(scene, printable, layout, widthDots);
            DrawSiteBand(g, site.Item1, layout.SitePlan, RawDotsPerMillimetre, false);
            if (layout.Date is { } measuredDate)
                DrawAcceptanceDate(g, options.AcceptanceText, measuredDate, RawDotsPerMillimetre);
            return bitmap;
        }

        // Правка номера из редактора заменяет размер шрифта и прямоугольник.
        var fontSize = layout.FontSize;
        var drawRect = layout.NumberRect;
        // An applied edit replaces both size and rectangle, then shifts the rectangle by the edit
        // offsets; without an edit the cached layout is used unchanged.
        if (t_scene?.Applied(LabelElement.Number) is { Shape.State: NumberPlace place } edit)
        {
            fontSize = place.FontSize;
            drawRect = place.Rect;
            drawRect.Offset(edit.Dx, edit.Dy);
        }

        // Hiding the number skips only its glyphs; grey tone, the site band and the date below
        // still run.
        if (!DrawingHidden(LabelElement.Number))
            using (var font = CreateTsplBitmapFont(NumberFontFamily, fontSize, layout.FontStyle))
                g.DrawString(printable, font, Brushes.Black, drawRect, format);

        if (options.Tone == NumberTone.Grey)
        {
            // Flush pushes pending GDI drawing into the bitmap before its pixels are changed; the
            // site band and date come after, so the tone does not reach them.
            g.Flush();
            ApplyGreyTone(bitmap, TsplBlackThreshold);
        }

        DrawSiteBand(g, site.Item1, layout.SitePlan, RawDotsPerMillimetre, false);
        if (layout.Date is { } date)
            DrawAcceptanceDate(g, options.AcceptanceText, date, RawDotsPerMillimetre);
        return bitmap;
    }

    /// <summary>
    /// The font is passed by ref to the grow and place helpers, and the finally block disposes
    /// whichever instance the variable holds at the end; its size and style are copied into the
    /// result first.
    /// </summary>
    private static TsplNumberLayout LayoutTsplNumber(Graphics graphics, CellNumber cell, string printableNumber, int widthDots, int heightDots,
        bool withDate, bool sideDate, TsplLayoutProfile layoutProfile, (float, float) layoutHints,
        (RectangleF, RectangleF, float) site, RectangleF numberRect, StringFormat numberFormat)
    {
        var coreNumber = cell.Core;
        // Whatever the profile and hints give, the starting scale is never below 0.4.
        var profileSize = FitTsplNumberFontSize(graphics, printableNumber, numberRect.Size,
            Math.Max(0.4f, NumberGlobalScale * layoutProfile.AutoScale * layoutHints.Item2));
        var font = CreateTsplBitmapFont(NumberFontFamily, profileSize, FontStyle.Bold);
        try
        {
            var target = ResolveNumberTarget(graphics, cell.Full, FontStyle.Bold, widthDots, site.Item1, RawDotsPerMillimetre,
                () => MeasureTsplProfileHeight(graphics, coreNumber, widthDots, heightDots, profileSize), 0f);
            var inkHeight = GrowTsplNumber(printableNumber, ref font, numberRect, numberFormat, target);
            var sitePlan = ResolveSiteTextPlan(graphics, widthDots, heightDots, RawDotsPerMillimetre);
            var dateAbove = withDate
                ? PlaceDateAboveSite(graphics, site.Item1, sitePlan, RawDotsPerMillimetre, widthDots, heightDots / (float)RawDotsPerMillimetre, false)
                : null;

            var availableWidth = widthDots;
            var shift = 0;
            AcceptanceDateBox? sideColumn = null;
            if (sideDate && dateAbove is { } above)
            {
                // Запас над датой: на низких этикетках меньше.
                var reserve = (heightDots / (float)RawDotsPerMillimetre < 30f ? 0.5f : 1f) * RawDotsPerMillimetre;
                var limit = above.NumberLimit - reserve;
                // A NaN from GrowTsplNumber means no height was measured there, so it is measured
                // now, before being compared with the limit.
                if (float.IsNaN(inkHeight))
                    inkHeight = MeasureTsplInkHeight(printableNumber, font, numberRect, numberFormat);

                // Дата над сайтом урезает номер - пробуем вынести её в колонку сбоку.
                if (inkHeight > limit + 0.5f
                    && NoQrDateColumn(graphics, widthDots, site.Item1, sitePlan, RawDotsPerMillimetre) is { } column
                    && TryMeasureTsplNumberBox(printableNumber, font, numberRect, numberFormat, widthDots, out var box))
                {
                    var columnLeft = column.Box.Left - 4f;
                    var nudge = 4;
                    // The height is scaled by how much the box would have to shrink to leave the
                    // nudge before the column. Example: box 248, column left 250, ink 100 gives
                    // 100 × 246/248 ≈ 99.2.
                    var scaledHeight = box.Width <= 0f
                        ? inkHeight
                        : inkHeight * Math.Min(1f, (columnLeft - nudge) / box.Width);
                    // The column is taken only when the box already fits left of it and even the
                    // scaled number would still exceed the limit above the date.
                    if (box.Width <= columnLeft && scaledHeight > limit + 0.5f)
                    {
                        sideColumn = column;
                        availableWidth = (int)MathF.Floor(columnLeft);
                        // Example: column left 250 gives width 250; a box of 245 exceeds 242, so
                        // the number moves 4 dots right and the width drops to 246.
                        if (box.Width > columnLeft - 2 * nudge)
                        {
                            shift = nudge;
                            availableWidth -= nudge;
                        }
                    }
                }
            }

            var date = sideColumn ?? dateAbove;
            // The date's number limit applies only when the date sits above the site; a side
            // column limits width instead.
            float? numberLimit = sideColumn == null && date.HasValue ? date.Value.NumberLimit : null;
            var placed = PlaceTsplNumber(printableNumber, ref font, numberRect, numberFormat, availableWidth, heightDots, site.Item1.Top, numberLimit);
            // The shift is added after placement, so PlaceTsplNumber lays the number out within
            // the narrowed width and the whole result then moves right.
            placed.Offset(shift, 0f);
            return new TsplNumberLayout(font.Size, font.Style, placed, date, sitePlan);
        }
        finally
        {
            font.Dispose();
        }
    }
}
