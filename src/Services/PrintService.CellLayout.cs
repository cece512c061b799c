/*
 * Lays out the cell number and the acceptance QR code on a parcel cell label. NumberRoom gives the
 * band above the site text where the number may sit. The two profile-height methods build a
 * profile's number rectangle and font, place the number, and report its ink height: the TSPL one
 * rasterises the glyphs and counts dots, while the GDI one estimates the ink. The Grow methods
 * then enlarge a font until its ink reaches a target height. DrawShipmentQr encodes the payload,
 * sizes modules to whole device dots and lets a decision state choose placement and date;
 * otherwise it hands off to DrawShipmentQrLegacy, which tries a corner QR and then side QRs of
 * shrinking module size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private static RectangleF NumberRoom(float paperWidth, RectangleF siteRect, float unitsPerMm)
    {
        // A label whose site rectangle ends less than 30 mm down counts as short and gets tighter
        // margins. For example, with unitsPerMm 8 and siteRect.Bottom 200, the label is 25 mm, so
        // it is short.
        bool shortLabel = siteRect.Bottom / unitsPerMm < 30f;
        float topMargin = (shortLabel ? 0.5f : 1f) * unitsPerMm;
        float bottomLimit = siteRect.Top - (shortLabel ? 1f : 1.5f) * unitsPerMm;
        // The side margin is 1.5 mm, but never more than 4% of the paper width. On a 320-unit-wide
        // label at 8 units per mm, that gives min(12, 12.8) = 12.
        float sideMargin = Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f);
        // The bottom is clamped to at least one unit below the top. This keeps the rectangle from
        // becoming inverted when the site text starts higher than the top margin.
        return RectangleF.FromLTRB(sideMargin, topMargin, paperWidth - sideMargin, Math.Max(topMargin + 1f, bottomLimit));
    }

    /// <summary>
    /// Rasterise <paramref name="coreNumber"/> alone in a label this profile size and report its exact ink height.
    /// </summary>
    private static float MeasureTsplProfileHeight(Graphics graphics, string coreNumber, int widthDots, int heightDots,
        float profileFontSize = float.NaN)
    {
        // Hyphens become non-breaking hyphens so the string formatter cannot wrap the number onto
        // two lines. Digit count and hyphenation are still taken from the raw number.
        string numberText = coreNumber.Replace('-', '\u2011');
        int digits = coreNumber.Count(char.IsDigit);
        bool hyphenated = coreNumber.Contains('-', StringComparison.Ordinal);
        var (topShare, sizeCompensation) = GetTsplNumberLayoutParameters(coreNumber);
        // A label whose width is less than 1.3 times its height counts as slender. Math.Max guards
        // against a zero height.
        bool slenderHeightless = widthDots / Math.Max(1f, heightDots) < 1.3f;
        TsplLayoutProfile profile = ResolveTsplLayoutProfile(digits, hyphenated, slenderHeightless);
        var (numberArea, _, numberGap) = BuildTsplSiteRectangles(widthDots, heightDots, topShare);
        var measureRect = BuildTsplNumberRectangle(widthDots, heightDots, profile, numberArea.Height, numberGap, digits,
            hyphenated, slenderHeightless);
        using var format = CreateTsplNumberStringFormat();
        // The profile's auto scale, adjusted for this particular number, is floored at 0.4 so the
        // fitted font never shrinks below that share.
        float fitScale = Math.Max(0.4f, profile.AutoScale * sizeCompensation);
        // A NaN profileFontSize means the font is fitted to the measuring rectangle. Any other
        // value is used as a fixed bold size.
        Font font = float.IsNaN(profileFontSize)
            ? BuildTsplNumberFont(graphics, numberText, measureRect.Size, fitScale)
            : CreateTsplBitmapFont(NumberFontFamily, profileFontSize, FontStyle.Bold);
        try
        {
            // PlaceTsplNumber may swap the font through ref. The finally block therefore disposes
            // whichever font is current at the end, not the one created above.
            measureRect = PlaceTsplNumber(numberText, ref font, measureRect, format,
                widthDots, heightDots, numberArea.Top);
            return MeasureTsplInkHeight(numberText, font, measureRect, format);
        }
        finally
        {
            font.Dispose();
        }
    }

    private static float MeasureTsplInkHeight(string text, Font font, RectangleF rect, StringFormat format)
    {
        RectangleF measured;
        using (var path = new GraphicsPath())
        {
            // The text is first traced as a vector path. Its bounds only size and position the
            // probe bitmap; the returned height comes from the actual pixels.
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
            measured = path.GetBounds();
        }

        // An empty or whitespace-only string has no path extent and measures as zero ink.
        if (measured.Width <= 0f || measured.Height <= 0f)
            return 0f;
        int pad = 16;
        (int minRow, int maxRow, int minCol, int maxCol) box;
        while (true)
        {
            // The probe origin is the floored path bounds minus the padding. The layout rectangle
            // is shifted by the same offsets below, so the glyphs land inside the bitmap with pad
            // pixels of margin on each side.
            int originX = (int)MathF.Floor(measured.Top) - pad, originY = (int)MathF.Floor(measured.Left) - pad;
            int height = (int)MathF.Ceiling(measured.Height) + 2 * pad;
            int width = (int)MathF.Ceiling(measured.Width) + 2 * pad;
            using TsplProbe probe = DrawTsplProbe(Math.Max(1, width), Math.Max(1, height), text, font,
                new RectangleF(rect.X - originY, rect.Y - originX, rect.Width, rect.Height), format);
            // FindTsplInkBox reports the first and last inked rows and columns. A negative minRow
            // means nothing was inked.
            box = FindTsplInkBox(probe);
            if (box.minRow < 0)
                return 0f;
            // If the ink touches any bitmap edge, it may have been clipped, so the padding grows
            // 16, 64, 256. At 256 the measured height is returned even if it is still clipped. The
            // height counts inclusive rows, so rows 3 to 42 give 40.
            if (!(box.minRow == 0 || box.minCol == 0 || box.maxRow >= height - 1 || box.maxCol >= width - 1)
                || pad >= 256) // Allow pad to grow deep before giving up.
                return box.maxRow - box.minRow + 1;
            pad *= 4;
        }
    }

    private static float MeasureGdiProfileHeight(Graphics g, string coreNumber, float paperWidth, float paperHeight,
        FontStyle style, float? preferredPt = null)
    {
        string numberText = coreNumber.Replace('-', '\u2011');
        int digits = coreNumber.Count(char.IsDigit);
        bool hyphenated = coreNumber.Contains('-', StringComparison.Ordinal);
        var (numberTopShare, _, sizeCompensation) = GetNumberLayoutParameters(coreNumber);
        bool slenderNumberArea = paperWidth / Math.Max(1f, paperHeight) < 1.3f;
        LayoutProfile profile = ResolveLayoutProfile(digits, hyphenated, slenderNumberArea);
        var (numberArea, _, numberGap) = BuildSiteRectangles(paperWidth, paperHeight, numberTopShare);
        var rect = BuildNumberRectangle(paperWidth, paperHeight, profile, numberArea.Height, numberGap, digits,
            hyphenated, slenderNumberArea);

        // This is the GDI counterpart of the TSPL measurement. It uses a cached fitted font, and
        // PlaceGdiNumber may return both a new font and a new rectangle before the ink is
        // estimated.
        Font font = BuildNumberFontCached(g, numberText, rect, style, preferredPt,
            Math.Max(0.4f, profile.AutoScale * sizeCompensation));
        (font, rect) = PlaceGdiNumber(g, numberText, font, rect, s_numberFormat.Value, paperWidth, paperHeight / 3.937008f, numberArea.Top);
        return EstimateGdiNumberInk(numberText, font, rect, s_numberFormat.Value).Height;
    }

    /// <summary>
    /// Grow <paramref name="font"/> until its measured ink reaches <paramref name="target"/> dots, and return the
    /// new measure.
    /// </summary>
    private static float GrowTsplNumber(string text, ref Font font, RectangleF rect, StringFormat format,
        float target)
    {
        // An infinite target means no height limit is set. NaN is returned without touching the
        // font, so callers can tell that no growth was attempted.
        if (float.IsInfinity(target))
            return float.NaN;
        float ink = MeasureTsplInkHeight(text, font, rect, format);
        // Zero ink, or ink already within half a dot of the target or above it, leaves the font
        // unchanged.
        if (ink <= 0f || ink >= target - 0.5f)
            return ink;
        Font bestFont = null;
        float bestInk = ink;
        // The first guess scales the size in proportion to the ink shortfall. For example, size 40
        // with ink 80 against a target of 100 tries 50.
        float factor = font.Size * target / ink;
        for (int i = 0; i < 6; i++)
        {
            Font probe = CreateTsplBitmapFont(NumberFontFamily, factor, font.Style);
            float probeInk = MeasureTsplInkHeight(text, probe, rect, format);
            if (probeInk <= 0f)
            {
                probe.Dispose();
                break;
            }
            // Only a probe whose ink is no more than one dot over the target, and taller than the
            // best so far, is kept. Every other probe is disposed at once, so at most one extra
            // font is alive.
            if (probeInk <= target + 1f && probeInk > bestInk)
            {
                bestFont?.Dispose();
                bestFont = probe;
                bestInk = probeInk;
            }
            else
                probe.Dispose();
            // Growth stops as soon as the ink lands within the window from half a dot below to one
            // dot above the target. At most six probes are made.
            if (probeInk >= target - 0.5f && probeInk <= target + 1f)
                break;
            // An overshoot aims half a dot below the target to avoid bouncing past it. For
            // example, ink 102 against a target of 100 rescales the size by 99.5/102.
            factor *= (probeInk > target ? target - 0.5f : target) / probeInk;
        }
        if (bestFont == null)
            return ink;
        // The caller's font is disposed and replaced through ref only when a taller probe was
        // found. Otherwise the caller keeps its original font.
        font.Dispose();
        font = bestFont;
        return bestInk;
    }

    /// <summary>
    /// The same growth for the GDI number of an ordinary label, in half-point steps.
    /// </summary>
    private static Font GrowGdiNumber(Graphics g, string text, Font font, RectangleF rect, StringFormat format,
        float target)
    {
        float perUnit = MeasureDevicePerUnit(g);
        float ink = EstimateGdiNumberInk(text, font, rect, format).Height;
        if (float.IsInfinity(target) || perUnit <= 0f || ink <= 0f)
            return font;
        // A dot is one device pixel expressed in page units. The bar sits half a dot under the
        // target, so the ink counts as reached when it rounds to the target.
        float dot = 1f / perUnit;
        float bar = target - dot / 2f;
        if (ink >= bar)
            return font;
        Font best = null;
        // The proportional estimate is rounded up to a half point, then stepped back half a point.
        // For example, size 20, bar 10 and ink 8 give 25, minus 0.5, which is 24.5.
        float factor = MathF.Ceiling(font.Size * bar / ink * 2f) / 2f - 0.5f;
        // The scan starts at the estimate, or half a point above the current size if that is
        // larger. It then climbs in half-point steps for at most 2 points, so the example tries
        // 24.5 to 26.5.
        for (float size = Math.Max(font.Size + 0.5f, factor);
             size <= factor + 2f;
             size += 0.5f)
        {
            Font probe = GetCachedFont(font.Name, size, font.Style);
            float probeInk = EstimateGdiNumberInk(text, probe, rect, format).Height;
            // The first size that reaches the bar is taken only if it overshoots the target by at
            // most 1.5 dots. If not, the scan stops and the last size that stayed under the bar
            // remains the best. Fonts come from GetCachedFont and are not disposed here.
            if (probeInk >= bar)
            {
                if (probeInk <= target + 1.5f * dot)
                    best = probe;
                break;
            }
            best = probe;
        }
        return best ?? font;
    }

    private static QrLayout DrawShipmentQr(Graphics g, CellNumber cell, string payload, RectangleF field,
        LabelLine main, FontStyle style, float unitsPerMm, RectangleF siteRect,
        Func<RectangleF, bool> siteBandFits, SiteTextPlan plan, bool withDate, float numberTarget,
        MarkedLine? marked = null)
    {
        // The drawn QR square may poke past the allowed rectangle by at most one hundredth of a
        // dot, which absorbs float rounding.
        bool InsideBound(RectangleF zone, RectangleF limit, float dotSize) =>
            zone.Left >= limit.Left - dotSize * 0.01f && zone.Top >= limit.Top - dotSize * 0.01f &&
            zone.Right <= limit.Right + dotSize * 0.01f && zone.Bottom <= limit.Bottom + dotSize * 0.01f;

        var state = new ShipmentQrState();
        state.marked = marked;
        state.siteRect = siteRect;
        state.unitsPerMm = unitsPerMm;
        state.withDate = withDate;
        state.field = field;
        state.g = g;
        state.plan = plan;
        state.devicePerUnit = MeasureDevicePerUnit(g);
        state.paperWidth = siteRect.Width;
        state.paperHeight = siteRect.Bottom;
        QrPlan? qrPlan = state.devicePerUnit > 0f
            ? ResolveQrPlan(g, state.paperWidth, state.paperHeight, unitsPerMm)
            : null;
        bool[,]? modules = pridevio.Helpers.QrCode.Encode(payload);
        state.ink = MeasureInk(main.Text, style);
        // The legacy layout takes over when there is no plan, when device resolution is unknown,
        // when the payload cannot be encoded, or when the number has no measurable ink.
        if (qrPlan is not { } plannedQr || modules == null || state.ink.Width <= 0f || state.ink.Height <= 0f)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits,
                plan, withDate, marked);
        state.qrPlan = plannedQr;

        // Two quiet-zone modules are added on each side of the symbol, so a side of 21 modules
        // becomes 25.
        int symbolSide = modules.GetLength(0), sideModules = symbolSide + 4;
        // The smallest module allowed is 0.25 mm in whole device dots. The 0.01 slack stops float
        // noise from rounding an exact 2.0 up to 3, for example at 8 dots per mm.
        int minDot = Math.Max(1, (int)Math.Ceiling((double)(0.25f * unitsPerMm * state.devicePerUnit - 0.01f)));
        // A version 1 symbol uses the plan's module size as is. Larger symbols are capped so that
        // the symbol and its quiet zone fit the planned side. For example, a side of 40 dots with
        // 29 modules gives 1 dot per module.
        int moduleDots = symbolSide == pridevio.Helpers.QrCode.ModulesOf(1)
            ? state.qrPlan.ModuleDots
            : Math.Min(state.qrPlan.ModuleDots,
                (int)Math.Floor((double)(state.qrPlan.Side * state.devicePerUnit / sideModules + 0.001f)));
        if (moduleDots < minDot)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits,
                plan, withDate, marked);

        state.dot = 1f / state.devicePerUnit;
        state.drawSide = sideModules * moduleDots / state.devicePerUnit;
        // The drawn square is centred in the planned side, with the inset floored to whole device
        // dots so the modules land on the device grid.
        state.inset = MathF.Floor((state.qrPlan.Side - state.drawSide) / 2f * state.devicePerUnit) / state.devicePerUnit;
        state.quiet = 2 * moduleDots / state.devicePerUnit;
        state.side = state.qrPlan.Side;
        state.qrX = state.qrPlan.X;
        state.planTop = state.qrPlan.Y;
        // The cap is the largest number scale allowed by the target ink height. It is unbounded
        // when the target is infinite.
        state.cap = float.IsInfinity(numberTarget) ? float.PositiveInfinity : numberTarget / state.ink.Height;
        state.room = NumberRoom(state.paperWidth, siteRect, unitsPerMm);
        state.gap = 0.5f * unitsPerMm;
        state.shortNumber = main.Text.Length <= 2;
        state.edge = 0.5f * unitsPerMm;
        // Decide reads every state field set above. All of them must be assigned before this call,
        // and a null decision sends the label to the legacy layout.
        if (state.Decide() is not { } decision)
            return DrawShipmentQrLegacy(g, cell, payload, field, main, style, unitsPerMm, siteRect, siteBandFits,
                plan, withDate, marked);

        NoteVariant(state.qrPlan.Corner ? "corner" : "stack", decision.Beside ? "beside" : "above",
            VariantDate(decision.Date));
        var scene = t_scene;
        // A nonzero step asks for a QR larger or smaller than planned. Each step changes the
        // module by one eighth of a millimetre in dots.
        int level = scene?.QrSizeStep() ?? 0;
        state.autoTextBand = decision.TextBand;
        if (scene != null && level != 0)
        {
            int plannedModule = moduleDots;
            float plannedDrawSide = state.drawSide, plannedInset = state.inset, plannedQuiet = state.quiet,
                plannedSide = state.side, plannedX = state.qrX, plannedTop = state.planTop;
            // The resized QR stays anchored at the planned bottom-right corner, so it grows or
            // shrinks up and to the left.
            float right = state.qrX + state.inset + state.drawSide;
            float bottom = state.planTop + state.inset + state.drawSide;
            // A resized QR may use the scene clamp or the square the planned QR already covered.
            var allowed = RectangleF.Union(scene.Clamp,
                new RectangleF(state.qrX + state.inset, decision.QrY + state.inset, state.drawSide, state.drawSide));
            float dotsPerMm = unitsPerMm * state.devicePerUnit;
            int smallestModule = Math.Max(2, minDot);
            // Modules range from the larger of 2 dots and the minimum, up to one millimetre or the
            // planned size, whichever is larger.
            int largestModule = Math.Max(plannedModule, (int)MathF.Floor(dotsPerMm + 0.01f));
            bool measuring = scene.Mode == LabelSceneMode.Measure;
            int signedSize = 0;
            QrDecision? resized = null;
            // In measuring mode the loop walks the step back toward zero until a size fits. In any
            // other mode only the requested step is tried. For example, at 8 dots per mm, planned
            // 3 dots and level 2 try 5 dots, then 4.
            for (int signedSteps = level; signedSteps != 0; signedSteps -= Math.Sign(level))
            {
                int drawModule = (int)MathF.Round(plannedModule + signedSteps * 0.125f * dotsPerMm,
                    MidpointRounding.AwayFromZero);
                if (drawModule >= smallestModule && drawModule <= largestModule && drawModule != plannedModule)
                {
                    moduleDots = drawModule;
                    state.drawSide = sideModules * drawModule / state.devicePerUnit;
                    state.side = state.drawSide;
                    state.inset = 0f;
                    state.quiet = 2 * drawModule / state.devicePerUnit;
                    state.qrX = right - state.drawSide;
                    state.planTop = bottom - state.drawSide;
                    // A candidate is accepted only if it keeps the same beside-or-above choice and
                    // the same date variant, stays in bounds, and leaves its text band fitting.
                    if (state.Decide() is { } candidate
                        && candidate.Beside == decision.Beside
                        && VariantDate(candidate.Date) == VariantDate(decision.Date)
                        && InsideBound(new RectangleF(state.qrX, candidate.QrY, state.drawSide, state.drawSide),
                            allowed, state.dot)
                        && state.TextBandFits(candidate.TextBand))
                    {
                        resized = candidate;
                        signedSize = signedSteps;
                        break;
                    }
                }
                if (!measuring)
                    break;
            }
            if (resized is { } chosen)
                decision = chosen;
            else
            {
                // No step fitted, so every planned value is restored before drawing. Decide had
                // overwritten the shared state during the trials.
                moduleDots = plannedModule;
                state.drawSide = plannedDrawSide;
                state.inset = plannedInset;
                state.quiet = plannedQuiet;
                state.side = plannedSide;
                state.qrX = plannedX;
                state.planTop = plannedTop;
            }
            // The requested step and the achieved step are both recorded. The achieved step is 0
            // when the planned size was kept.
            scene.NoteQrSize(level, signedSize);
        }
        DrawQrModules(g, modules, new PointF(state.qrX + state.inset, decision.QrY + state.inset), moduleDots,
            state.devicePerUnit);
        string variant = (state.qrPlan.Corner ? "corner" : "stack") + (decision.Beside ? "-beside" : string.Empty);
        LogQr(cell, payload, "drawn", null, variant, moduleDots, symbolSide, state.drawSide / unitsPerMm,
            DescribeDateColumn(withDate, decision.Date));
        return new QrLayout(decision.Area, decision.Area, decision.TextBand,
            decision.Date, decision.Area.Bottom);
    }

    /// <summary>
    /// Acceptance QR layout used as the fallback when no QR plan fits the label.
    /// </summary>
    private static QrLayout DrawShipmentQrLegacy(Graphics g, CellNumber cell, string payload, RectangleF field,
        LabelLine main, FontStyle style, float unitsPerMm, RectangleF siteRect,
        Func<RectangleF, bool> siteBandFits, SiteTextPlan plan, bool withDate = false,
        MarkedLine? marked = null)
    {
        var legacy = new LegacyQrState();
        legacy.marked = marked;
        legacy.field = field;
        legacy.main = main;
        legacy.g = g;
        legacy.unitsPerMm = unitsPerMm;
        legacy.plan = plan;
        legacy.siteRect = siteRect;
        // The fallback keeps the whole field for the number and draws no QR.
        var fallback = new QrLayout(field, null, siteRect, null, float.NaN);
        bool[,]? modules = pridevio.Helpers.QrCode.Encode(payload);
        if (modules == null)
        {
            LogQr(cell, payload, "skip", "too-long", null, 0, 0, 0f, null);
            return fallback;
        }

        legacy.devicePerUnit = MeasureDevicePerUnit(g);
        if (legacy.devicePerUnit <= 0f)
            return fallback;

        legacy.box = LabelLineBox(field, main);
        string numberText = main.Text;
        int symbolSide = modules.GetLength(0);
        legacy.sideModules = symbolSide + 4;
        legacy.gap = 0.5f * unitsPerMm;
        int minDot = Math.Max(1, (int)Math.Ceiling((double)(0.25f * unitsPerMm * legacy.devicePerUnit - 0.01f)));
        // The module size lets the QR with its quiet zone fill at most 52% of the field height,
        // and never more than the number's line box.
        int dot = (int)Math.Floor((double)(Math.Min(field.Height * 0.52f, legacy.box.Height)
            * legacy.devicePerUnit / legacy.sideModules + 0.001f));
        legacy.ink = MeasureInk(numberText, style);
        // Any placement must leave the number at least 55% of the fit it has in the full line box.
        legacy.minFit = legacy.NumberFit(legacy.box) * 0.55f;
        legacy.labelHeightMm = siteRect.Bottom / unitsPerMm;
        legacy.columnTop = unitsPerMm;
        legacy.columnGap = 0.25f * unitsPerMm;
        float clampRight = siteRect.Right - unitsPerMm, dotDot = 1f / legacy.devicePerUnit;
        bool shortNumber = numberText.Length <= 2;

        // First try: a QR in the bottom-right corner, half a millimetre above the label bottom.
        // The site text must fit one millimetre to its left.
        if (dot >= minDot)
        {
            var corner = new LegacyCornerState();
            corner.legacy = legacy;
            corner.side = legacy.SideFor(dot);
            corner.top = siteRect.Bottom - 0.5f * unitsPerMm - corner.side;
            float siteRight = field.Right - corner.side - unitsPerMm;
            var siteBand = new RectangleF(siteRect.X, siteRect.Y, Math.Max(0f, siteRight - siteRect.X), siteRect.Height);
            float textRight = field.Right - corner.side - 0.5f * unitsPerMm;
            corner.textBand = new RectangleF(siteRect.X, siteRect.Y, Math.Max(0f, textRight - siteRect.X),
                siteRect.Height);
            (float Fit, bool Beside, RectangleF Text) plain = corner.FitNumber(0f, float.MaxValue);
            // The corner QR is used only if the number still fits, meets the minimum fit, and
            // leaves a site band that is wider than one unit and accepted by the caller.
            if (plain.Fit > 0f && plain.Fit >= legacy.minFit && siteBand.Width > 1f && siteBandFits(siteBand))
            {
                var chosen = plain;
                AcceptanceDateBox? chosenDate = null;
                if (withDate)
                {
                    var cornerDate = new LegacyCornerDateState();
                    cornerDate.corner = corner;
                    float quietDots = 2 * dot / legacy.devicePerUnit;
                    cornerDate.qrInkLeft = field.Right - corner.side + quietDots;
                    cornerDate.qrInkRight = field.Right - quietDots;
                    cornerDate.colRight = Math.Min(field.Right, clampRight);
                    // There are three date options: a flat date above the site text, a column
                    // beside the QR, and a digit date planned from both. Each one is scored by the
                    // number fit it leaves.
                    AcceptanceDateBox? flatDate = PlaceDateAboveSite(g, corner.textBand, plan, unitsPerMm,
                        siteRect.Width, legacy.labelHeightMm, true);
                    cornerDate.limitRef = Math.Min(corner.NumberBand(0f).Bottom,
                        flatDate.HasValue ? flatDate.Value.NumberLimit : float.MaxValue);
                    AcceptanceDateBox? cornerAt = cornerDate.PlaceDate(float.PositiveInfinity);
                    var (digitDate, digitLimit) = PlanQrDateDigits(cornerAt, flatDate, dotDot, legacy.devicePerUnit,
                        cornerDate.PlaceDateDigits, false);
                    AcceptanceDateBox? cornerDigits = cornerAt.HasValue && !float.IsNaN(digitLimit)
                        ? cornerDate.PlaceDate(digitLimit)
                        : null;
                    (float Fit, bool Beside, RectangleF Text) cornerFit = cornerDigits is { } cd
                        ? corner.FitNumber(legacy.DateReserve(cd), float.MaxValue)
                        : default;
                    (float Fit, bool Beside, RectangleF Text) digitFit = digitDate is { } dd
                        ? corner.FitNumber(0f, dd.NumberLimit)
                        : default;
                    (float Fit, bool Beside, RectangleF Text) flatFit = flatDate is { } fd
                        ? corner.FitNumber(0f, fd.NumberLimit)
                        : default;
                    // For numbers of at most two characters, the corner column, then the digit
                    // date, wins if it keeps the fit without a date. The 0.99999 factor absorbs
                    // float noise. Otherwise the better of the two wins.
                    if (shortNumber)
                    {
                        if (cornerDigits.HasValue && cornerFit.Fit >= plain.Fit * 0.99999f)
                        {
                            chosen = cornerFit;
                            chosenDate = cornerDigits;
                        }
                        else if (digitDate.HasValue && digitFit.Fit >= plain.Fit * 0.99999f)
                        {
                            chosen = digitFit;
                            chosenDate = digitDate;
                        }
                        else if (cornerDigits.HasValue && cornerFit.Fit >= digitFit.Fit)
                        {
                            chosen = cornerFit;
                            chosenDate = cornerDigits;
                        }
                        else if (digitDate.HasValue)
                        {
                            chosen = digitFit;
                            chosenDate = digitDate;
                        }
                    }
                    else
                    {
                        // For longer numbers, the digit date and then the corner column must match
                        // the flat-date fit, or the plain fit if there is no flat date. Otherwise
                        // the flat date is used. With no candidate, no date is shown.
                        float baseline = flatDate.HasValue ? flatFit.Fit : plain.Fit;
                        if (digitDate.HasValue && digitFit.Fit >= baseline * 0.99999f)
                        {
                            chosen = digitFit;
                            chosenDate = digitDate;
                        }
                        else if (cornerDigits.HasValue && cornerFit.Fit >= baseline * 0.99999f)
                        {
                            chosen = cornerFit;
                            chosenDate = cornerDigits;
                        }
                        else if (flatDate.HasValue)
                        {
                            chosen = flatFit;
                            chosenDate = flatDate;
                        }
                    }
                }
                NoteVariant("old", chosen.Beside ? "beside" : "above", VariantDate(chosenDate));
                t_scene?.NoteQrSizeUnsupported();
                DrawQrModules(g, modules, new PointF(field.Right - corner.side, corner.top), dot, legacy.devicePerUnit);
                LogQr(cell, payload, "drawn", null, chosen.Beside ? "corner-beside" : "corner", dot, symbolSide,
                    corner.side / unitsPerMm, DescribeDateColumn(withDate, chosenDate));
                return new QrLayout(chosen.Text, null, corner.textBand, chosenDate, float.NaN);
            }
        }

        // Second try: a QR beside the number, vertically centred in the line box. Module sizes
        // shrink one dot at a time until the remaining text keeps the minimum fit.
        for (int q = dot; q >= minDot; q--)
        {
            var sideQr = new LegacySideState();
            sideQr.legacy = legacy;
            sideQr.side = legacy.SideFor(q);
            float top = legacy.box.Y + (legacy.box.Height - sideQr.side) / 2f;
            sideQr.text = new RectangleF(legacy.box.X, legacy.box.Y, legacy.box.Width - sideQr.side - legacy.gap,
                legacy.box.Height);
            if (legacy.NumberFit(sideQr.text) < legacy.minFit)
                continue;
            AcceptanceDateBox? chosenDate = null;
            if (withDate)
            {
                var sideDate = new LegacySideDateState();
                sideDate.sideQr = sideQr;
                sideDate.quiet = 2 * q / legacy.devicePerUnit;
                sideDate.colRight = Math.Min(legacy.box.Right, clampRight);
                AcceptanceDateBox? flatDate = PlaceDateAboveSite(g, siteRect, plan, unitsPerMm, siteRect.Width,
                    legacy.labelHeightMm, false);
                sideDate.flatOk = flatDate is { } fd && sideQr.FitsAbove(fd.NumberLimit);
                sideDate.flatFit = sideDate.flatOk
                    ? legacy.NumberFit(sideQr.TextAbove(flatDate!.Value.NumberLimit))
                    : 0f;
                AcceptanceDateBox? cornerAt = sideDate.PlaceDate(float.PositiveInfinity);
                var (digitDate, digitLimit) = PlanQrDateDigits(cornerAt, sideDate.flatOk ? flatDate : null, dotDot,
                    legacy.devicePerUnit, sideDate.PlaceDateDigits, true);
                AcceptanceDateBox? cornerDigits = cornerAt.HasValue && !float.IsNaN(digitLimit)
                    ? sideDate.PlaceDate(digitLimit)
                    : null;
                bool cornerFits = cornerDigits is { } cd
                    && legacy.NumberFit(sideQr.TextBesideDate(cd)) >= legacy.NumberFit(sideQr.text) * 0.99999f;
                // The corner date column drops the QR to the bottom of the box. It is chosen for
                // short numbers, or when no digit date exists, but only if it keeps the number's
                // fit.
                if (cornerFits && (shortNumber || !digitDate.HasValue))
                {
                    top = legacy.box.Bottom - sideQr.side;
                    sideQr.text = sideQr.TextBesideDate(cornerDigits!.Value);
                    chosenDate = cornerDigits;
                }
                else if (digitDate is { } dd)
                {
                    RectangleF above = sideQr.TextAbove(dd.NumberLimit);
                    // Keeping the QR's bottom no lower than the text area's bottom leaves room for
                    // the date placed below the number.
                    top = Math.Min(top, above.Bottom - sideQr.side);
                    sideQr.text = above;
                    chosenDate = dd;
                }
                else if (sideDate.flatOk)
                {
                    RectangleF above = sideQr.TextAbove(flatDate!.Value.NumberLimit);
                    top = Math.Min(top, above.Bottom - sideQr.side);
                    sideQr.text = above;
                    chosenDate = flatDate;
                }
            }
            NoteVariant("old", "beside", VariantDate(chosenDate));
            t_scene?.NoteQrSizeUnsupported();
            DrawQrModules(g, modules, new PointF(legacy.box.Right - sideQr.side, top), q, legacy.devicePerUnit);
            LogQr(cell, payload, "drawn", null, "side", q, symbolSide, sideQr.side / unitsPerMm,
                DescribeDateColumn(withDate, chosenDate));
            return new QrLayout(field, sideQr.text, siteRect, chosenDate, float.NaN);
        }

        // No module size at or above the minimum left enough room, so the label is drawn without a
        // QR.
        LogQr(cell, payload, "skip", "no-room", null, dot, symbolSide, 0f, null);
        return fallback;
    }
}
