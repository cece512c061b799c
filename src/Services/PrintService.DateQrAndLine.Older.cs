/*
 * Places a shipment QR code on a label and can add an acceptance date beside the site text, sizing
 * everything in whole device dots so print edges stay sharp. DrawShipmentQrLegacy first tries the
 * QR in the field's lower-right corner at its preferred module size. If that fails, it steps the
 * module size down and sets the QR beside the main line. When a date is wanted, it compares a flat
 * date above the site text with vertical column dates and keeps the one that leaves the site text
 * widest. MeasureDevicePerUnit reads the Graphics transform, and every dot rounding below depends
 * on it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        /// <summary>
        /// Returns `none` when the payload cannot be encoded, when the transform gives no positive
        /// dot scale, or when no module size leaves enough text room. Otherwise it draws the
        /// modules and returns the text area, the site band and the chosen date. The corner attempt
        /// happens once, at the preferred size, and the side loop runs only after it fails.
        /// </summary>
        private static QrLayout DrawShipmentQrLegacy(Graphics g, CellNumber cell, string payload, RectangleF field, LabelLine main, FontStyle style,
            float unitsPerMm, RectangleF siteRect, Func<RectangleF, bool> siteBandFits, SiteTextPlan plan, bool withDate = false)
        {
            // The fallback layout keeps the whole field as text area and has no date, so callers
            // lay the label out as if no QR existed.
            var none = new QrLayout(field, null, siteRect, null, float.NaN);

            // A null module grid means the payload did not encode, and it is logged as too long.
            bool[,]? modules = QrCode.Encode(payload);
            if (modules == null)
            {
                LogQr(cell, payload, "skip", "too-long", null, 0, 0, 0f, null);
                return none;
            }
            // A non-positive scale would make every later division into dots meaningless, so the
            // method gives up here.
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0)
            {
                return none;
            }

            RectangleF box = LabelLineBox(field, main);
            string text = main.Text;
            int content = modules.GetLength(0);
            // A 21-module code becomes 25 modules per side once the two-module quiet zone on each
            // edge is added.
            int sideModules = content + 4;                              // quiet zone 2 on each side
            float gap = 0.5f * unitsPerMm;                              // main digits ↔ QR
            // The smallest module size allowed is 0.25 mm rounded up to whole dots, and never less
            // than one dot. The -0.01 keeps an exact 2.0 from rounding up to 3 through float
            // noise: 0.25 × 8 units/mm × 1 dot/unit gives 2 dots.
            int floor = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * devicePerUnit - 0.01f));
            // This is the largest whole-dot module size whose full side fits in the smaller of 52%
            // of the field height and the line box height. For example, with a field height of
            // 100, a box of 40, 1 dot per unit and 25 modules, min(52, 40) / 25 = 1.6, which
            // floors to 1 dot.
            int preferred = (int)Math.Floor(Math.Min(field.Height * 0.52f, box.Height) * devicePerUnit / sideModules + 0.001f);
            RectangleF ink = MeasureInk(text, style);
            float minFit = Ix(box) * 0.55f;
            // The site rectangle's bottom, converted to mm, stands in for the label height when
            // sizing the date digits.
            float labelHeightMm = siteRect.Bottom / unitsPerMm;
            float columnTop = 1f * unitsPerMm;
            float columnGap = 0.25f * unitsPerMm;
            float columnRight = siteRect.Right - 1f * unitsPerMm;
            float dot = 1f / devicePerUnit;
            // Main text of at most two characters changes which date layout is preferred below.
            bool numberOnly = text.Length <= 2;
            if (preferred >= floor)
            {
                float side = QrSide(preferred);
                // The QR sits 0.5 mm above the site rectangle's bottom and flush with the field's
                // right edge, so the site border rather than the line box bounds it.
                float top = siteRect.Bottom - 0.5f * unitsPerMm - side;   // site border, not the box, bounds it
                // The site text keeps a 1 mm gap to the QR, while the date band may come to within
                // 0.5 mm of it.
                float rightLimit = field.Right - side - 1f * unitsPerMm;
                RectangleF sideText = new(siteRect.X, siteRect.Y, Math.Max(0f, rightLimit - siteRect.X), siteRect.Height);
                float borderLimit = field.Right - side - 0.5f * unitsPerMm;
                RectangleF textBand = new(siteRect.X, siteRect.Y, Math.Max(0f, borderLimit - siteRect.X), siteRect.Height);
                (float width, bool moved, RectangleF area) plain = FitSiteText(0f, float.MaxValue);
                // The corner placement is accepted only if the site text still has positive width
                // of at least minFit, the side area is wider than one unit, and the caller's
                // predicate accepts that area.
                if (plain.width > 0f && plain.width >= minFit && sideText.Width > 1f && siteBandFits(sideText))
                {
                    var best = plain;
                    AcceptanceDateBox? date = null;
                    if (withDate)
                    {
                        // This is the quiet zone in world units: two modules of `preferred` dots
                        // each.
                        float quiet = 2 * preferred / devicePerUnit;
                        float qrInkLeft = field.Right - side + quiet;
                        float qrInkRight = field.Right - quiet;
                        float colRight = Math.Min(field.Right, columnRight);

                        AcceptanceDateBox? fullDate = PlaceDateAboveSite(g, textBand, plan, unitsPerMm,
                                        siteRect.Width, labelHeightMm, besideQr: true);
                        float limitRef = Math.Min(PlaceBandText(0f).Bottom, fullDate?.NumberLimit ?? float.MaxValue);
                        // The column date is first fitted with no digit cap, and PlanQrDateDigits
                        // then lowers the cap to find a column date that fits.
                        AcceptanceDateBox? fullQrDate = QrColumnDate(float.PositiveInfinity);
                        (AcceptanceDateBox? qrDate, float digitCap) = PlanQrDateDigits(fullQrDate, fullDate, dot, devicePerUnit,
                            QrBottomDate, columnFirst: false);
                        // A clock variant exists only when the planner returned a real cap,
                        // because NaN marks that no column date was uncapped.
                        AcceptanceDateBox? qrClockDate = fullQrDate != null && !float.IsNaN(digitCap) ? QrColumnDate(digitCap) : null;

                        (float width, bool moved, RectangleF area) clockFit = qrClockDate is { } clock
                            ? FitSiteText(ClockDigitCap(clock), float.MaxValue) : default;
                        (float width, bool moved, RectangleF area) dateFit = qrDate is { } column
                            ? FitSiteText(0f, column.NumberLimit) : default;
                        (float width, bool moved, RectangleF area) flatFit = fullDate is { } flat
                            ? FitSiteText(0f, flat.NumberLimit) : default;

                        // For short numbers, a layout that keeps the undated site width (within a
                        // 1e-5 relative float tolerance) wins. The clock column is tried first,
                        // then the digit column, then the wider of the two. If none of these
                        // apply, the plain layout stays with no date.
                        if (numberOnly)
                        {
                            if (qrClockDate != null && clockFit.width >= plain.width * .99999f)
                            { best = clockFit; date = qrClockDate; }
                            else if (qrDate != null && dateFit.width >= plain.width * .99999f)
                            { best = dateFit; date = qrDate; }
                            else if (qrClockDate != null && clockFit.width >= dateFit.width)
                            { best = clockFit; date = qrClockDate; }
                            else if (qrDate != null)
                            { best = dateFit; date = qrDate; }
                        }
                        else
                        {
                            // For longer text, a date must match the flat date's site width, or
                            // the plain width when no flat date exists. The column is preferred,
                            // then the clock, then the flat date itself.
                            float widthGate = fullDate != null ? flatFit.width : plain.width;
                            if (qrDate != null && dateFit.width >= widthGate * .99999f)
                            { best = dateFit; date = qrDate; }
                            else if (qrClockDate != null && clockFit.width >= widthGate * .99999f)
                            { best = clockFit; date = qrClockDate; }
                            else if (fullDate != null)
                            { best = flatFit; date = fullDate; }
                        }
                    }
                    DrawQrModules(g, modules, new PointF(field.Right - side, top), preferred, devicePerUnit);
                    // The layout is logged as corner-beside when the site-text fit reports that
                    // the text moved, and as plain corner otherwise.
                    LogQr(cell, payload, "drawn", null, best.moved ? "corner-beside" : "corner", preferred, content, side / unitsPerMm, DescribeDateColumn(withDate, date));
                    return new QrLayout(best.area, null, textBand, date, float.NaN);
                }
            }

            // If preferred is already below floor, this loop does not run and the QR is skipped as
            // no-room. Otherwise the largest module size leaving minFit for the text wins.
            for (int sm = preferred; sm >= floor; sm--)
            {
                float side = QrSide(sm);
                // Without a date, the QR is centered vertically in the line box and sits at its
                // right edge.
                float top = box.Y + (box.Height - side) / 2f;
                RectangleF textRect = new(box.X, box.Y, box.Width - side - gap, box.Height);
                if (Ix(textRect) < minFit)
                {
                    continue;
                }
                AcceptanceDateBox? date = null;
                if (withDate)
                {
                    float quiet = 2 * sm / devicePerUnit;
                    float colRight = Math.Min(box.Right, columnRight);

                    AcceptanceDateBox? fullDate = PlaceDateAboveSite(g, siteRect, plan, unitsPerMm,
                        siteRect.Width, labelHeightMm);
                    // The flat date counts only when its number limit passes IsAllocatedDigit.
                    // Otherwise it is also withheld from the planner below.
                    bool flatOk = fullDate is { } above && IsAllocatedDigit(above.NumberLimit);
                    float flatFit = flatOk ? Ix(PlaceSiteText(fullDate!.Value.NumberLimit)) : 0f;
                    AcceptanceDateBox? fullQrDate = SideColumnDate(float.PositiveInfinity);
                    (AcceptanceDateBox? qrDate, float digitCap) = PlanQrDateDigits(fullQrDate, flatOk ? fullDate : null,
                        dot, devicePerUnit, SideBottomDate, columnFirst: true);
                    AcceptanceDateBox? clockDate = fullQrDate != null && !float.IsNaN(digitCap) ? SideColumnDate(digitCap) : null;
                    // The clock column counts only if the site text beside it is at least as wide
                    // as the current text rectangle, within float tolerance.
                    bool clockFits = clockDate is { } clock && Ix(PlaceSiteTextFor(clock)) >= Ix(textRect) * .99999f;
                    // Short numbers prefer the clock. Longer text takes it only when no digit
                    // column was found.
                    if (clockFits && (numberOnly || qrDate == null))
                    {
                        // With the clock date, the QR bottom-aligns with the line box.
                        top = box.Bottom - side;
                        textRect = PlaceSiteTextFor(clockDate!.Value);
                        date = clockDate;
                    }
                    else if (qrDate is { } column)
                    {
                        RectangleF dateText = PlaceSiteText(column.NumberLimit);
                        // Min only lifts the QR so its bottom does not pass the date text's
                        // bottom, and never moves it down.
                        top = Math.Min(top, dateText.Bottom - side);
                        textRect = dateText;
                        date = column;
                    }
                    else if (flatOk)
                    {
                        RectangleF dateText = PlaceSiteText(fullDate!.Value.NumberLimit);
                        top = Math.Min(top, dateText.Bottom - side);
                        textRect = dateText;
                        date = fullDate;
                    }
                }
                DrawQrModules(g, modules, new PointF(box.Right - side, top), sm, devicePerUnit);
                LogQr(cell, payload, "drawn", null, "side", sm, content, side / unitsPerMm, DescribeDateColumn(withDate, date));
                return new QrLayout(field, textRect, siteRect, date, float.NaN);
            }

            // The preferred size is logged here because every size from preferred down to floor
            // failed.
            LogQr(cell, payload, "skip", "no-room", null, preferred, content, 0f, null);
            return none;
        }

        /// <summary>
        /// Steps a digit-height cap down one dot at a time from `floor`, asking `bottom` first with
        /// true and then with false, and returns the first date found with its cap. With no full
        /// date, it returns the flat date and a NaN cap. When columnFirst is set, capFloor equals
        /// floor, so only one cap is tried. Otherwise the search goes down to the flat date's digit
        /// height, so a column never uses smaller digits than the flat date.
        /// </summary>
        private static (AcceptanceDateBox? Date, float DigitCap) PlanQrDateDigits(AcceptanceDateBox? full,
            AcceptanceDateBox? flat, float dot, float devicePerUnit,
            Func<float, bool, AcceptanceDateBox?> bottom, bool columnFirst = false)
        {
            if (full == null) return (flat, float.NaN);

            // Each tier is 5% of the height rounded to whole dots, and never less than one dot.
            // For a 12-dot digit at 1 dot/unit, round(0.6) = 1, so floor becomes 11.
            float tier(float height) => Math.Max(dot, MathF.Round(height * .05f * devicePerUnit) / devicePerUnit);
            float floor = MathF.Floor((full!.Value.Fit.DigitHeight - tier(full!.Value.Fit.DigitHeight))
                                      * devicePerUnit + .001f) / devicePerUnit;
            float capFloor = columnFirst ? floor
                : MathF.Min(floor, flat == null ? floor : flat!.Value.Fit.DigitHeight);
            // The half-dot slack on the bound absorbs drift from repeated float subtraction, so
            // the last intended cap is still tried.
            for (float digitCap = floor; digitCap >= capFloor - dot / 2f; digitCap -= dot)
            {
                AcceptanceDateBox? date = bottom(digitCap, true) ?? bottom(digitCap, false);
                if (date != null) return (date, digitCap);
            }

            // When nothing fits, a column-first search reports no date. Otherwise it falls back to
            // the flat date at its own digit height, which gives callers a non-NaN cap.
            return columnFirst ? (null, floor) : (flat, flat == null ? floor : flat!.Value.Fit.DigitHeight);
        }

        /// <summary>
        /// Returns the outline bounds of the text drawn at the reference em size in the number
        /// font, or an empty rectangle for null or blank text. NoFontFallback keeps other fonts'
        /// glyphs from skewing the bounds.
        /// </summary>
        private static RectangleF MeasureInk(string text, FontStyle style)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return RectangleF.Empty;
            }

            using FontFamily family = ResolveNumberFontFamily();
            using StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.NoFontFallback | StringFormatFlags.MeasureTrailingSpaces;
            using GraphicsPath path = new();
            path.AddString(text, family, (int)style, InkReferenceEmSize, PointF.Empty, format);
            return path.GetBounds();
        }

        /// <summary>
        /// Transforms a 1000-unit x vector into device space and divides its length by 1000, which
        /// gives device dots per world unit even under rotation. The long vector keeps the rounding
        /// small.
        /// </summary>
        private static float MeasureDevicePerUnit(Graphics g)
        {
            PointF[] axis = [new PointF(0f, 0f), new PointF(1000f, 0f)];
            g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, axis);
            float dx = axis[1].X - axis[0].X;
            float dy = axis[1].Y - axis[0].Y;
            return MathF.Sqrt(dx * dx + dy * dy) / 1000f;
        }

        /// <summary>
        /// Returns null when the scale, mm size, sample or length is non-positive, or when the
        /// digits would fall below 7/8 mm. The result's Scale maps the sample's ink height onto the
        /// chosen digit height.
        /// </summary>
        private static DateFit? FitAcceptanceDate(Graphics g, float unitsPerMm, float labelHeightMm, float maxLength,
            RectangleF? lineSample = null, float maxDigit = float.PositiveInfinity, float digitHeight = float.NaN)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            RectangleF sample = lineSample ?? s_acceptanceSample.Value;
            if (devicePerUnit <= 0f || unitsPerMm <= 0f || sample.Width <= 0f || sample.Height <= 0f || maxLength <= 0f)
            {
                return null;
            }

            float dot = 1f / devicePerUnit;
            // The digit height grows with label height. At 30 mm it is 0.75 + 0.75 = 1.5 mm, and
            // at 10 mm it is 0.75 + 0.25 − 0.125 = 0.875 mm, before clamping to 0.875–1.75 mm.
            float digitLimit = 0.75f + .025f * labelHeightMm - Math.Max(0f, 20f - labelHeightMm) * .0125f;
            float Dots(float value) => MathF.Round(value * devicePerUnit) / devicePerUnit;
            float height = Dots(Math.Clamp(digitLimit, .875f, 1.75f) * unitsPerMm);
            if (!float.IsNaN(digitHeight))
            {
                // An explicit digit height replaces the computed one and is floored to dots, and
                // maxDigit then caps either value.
                height = MathF.Floor(digitHeight * devicePerUnit + .001f) / devicePerUnit;
            }
            if (height > maxDigit)
            {
                height = MathF.Floor(maxDigit * devicePerUnit + .001f) / devicePerUnit;
            }

            float scaleX = 1f;
            // When the text is too long, it is squeezed horizontally first, but not below 68%.
            // Past that limit the height shrinks instead. With aspect 5, height 10, maxLength 30
            // and 1 dot/unit, the squeeze would be 0.6, so the height becomes floor(30 / 3.4) = 8
            // and the squeeze becomes 30 / 40 = 0.75.
            if (height * (sample.Width / sample.Height) > maxLength)
            {
                scaleX = maxLength / (height * (sample.Width / sample.Height));
                if (scaleX < .68f)
                {
                    scaleX = .68f;
                    height = MathF.Floor(maxLength / ((sample.Width / sample.Height) * scaleX) * devicePerUnit) / devicePerUnit;
                    scaleX = Math.Min(1f, maxLength / (height * (sample.Width / sample.Height)));
                }
            }

            if (height < 7f / 8f * unitsPerMm - dot / 2f)
            {
                return null;
            }

            // The thinner 0.125 mm spacing applies only when the digits are under 1 mm and
            // unitsPerMm is exactly 8.
            float line = height < unitsPerMm && unitsPerMm == 8 ? .125f : .25f;
            float minGap = Math.Max(dot, Dots(line * unitsPerMm));
            float thickness = Math.Max(dot, Dots(.25f * unitsPerMm));
            float toSite = Math.Max(dot, Dots(Math.Max(.25f * unitsPerMm, height * .3f)));
            float space = Math.Max(dot, Dots(Math.Max(.375f * unitsPerMm, height * .3f)));
            if (unitsPerMm != 8)
            {
                // Other resolutions get one extra dot between the date and the site text.
                toSite += dot;
            }

            return new DateFit(height / sample.Height, scaleX, minGap, thickness, toSite, space, sample);
        }

        private static AcceptanceDateBox? PlaceDateAboveSite(Graphics g, RectangleF siteBand, SiteTextPlan plan,
            float unitsPerMm, float labelWidth, float labelHeightMm, bool besideQr = false)
            => PlaceDateAt(g, siteBand, plan, unitsPerMm, labelWidth, labelHeightMm, besideQr,
                float.NaN, twoLines: false);

        /// <summary>
        /// Lays out the site text to find its ink, then fits the date between the margin and the
        /// right bound and centers it above that ink. The result is horizontal, snapped to a device
        /// dot, and records how far the main number may extend. When a fixed digit height is
        /// requested and the fit comes back more than half a dot shorter, the method returns null.
        /// </summary>
        private static AcceptanceDateBox? PlaceDateAt(Graphics g, RectangleF siteBand, SiteTextPlan plan,
            float unitsPerMm, float labelWidth, float labelHeightMm, bool besideQr, float digitHeight, bool twoLines)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0f || LayoutSiteText(g, siteBand, plan, unitsPerMm, besideQr) is not { } text)
            {
                return null;
            }

            // For example, 400 units wide at 8 units/mm gives max(9.6, 12) = 12 units of margin.
            float margin = Math.Max(1.2f * unitsPerMm, labelWidth * .03f);
            float maxEnd = besideQr ? siteBand.Right : labelWidth - margin;
            bool fineDigits = !float.IsNaN(digitHeight);
            RectangleF sample = twoLines ? s_acceptanceDateLineSample.Value : s_acceptanceSample.Value;
            DateFit? fitted = FitAcceptanceDate(g, unitsPerMm, labelHeightMm, maxEnd - margin, lineSample: sample,
                maxDigit: float.PositiveInfinity, digitHeight: digitHeight);
            if (fitted is not { } fit || (fineDigits && fit.DigitHeight < digitHeight - .5f / devicePerUnit))
            {
                return null;
            }

            // At 8 units/mm the site ink top is floored to a whole unit, so the date edge lands on
            // a dot row.
            float textInkTop = unitsPerMm == 8 ? MathF.Floor(text.Ink.Top) : text.Ink.Top;
            float thickness = twoLines ? fit.TwoLineThickness : fit.Thickness;
            float number = textInkTop - fit.ToSite - thickness;
            float left = text.Ink.Left + (text.Ink.Width - fit.Length) / 2f;
            // The inner Max keeps the clamp's upper bound at or above its lower bound, because
            // Math.Clamp throws when min exceeds max.
            left = Math.Clamp(left, margin, Math.Max(margin, maxEnd - fit.Length));
            PointF location = SnapToDevicePoint(g, new PointF(left, number));
            return new AcceptanceDateBox(fit, new RectangleF(location.X, location.Y, fit.Length, thickness),
                false, location.Y - fit.ToNumber, twoLines, fineDigits);
        }

        /// <summary>
        /// Fits a two-line date whose length runs along the column height, so it reads vertically
        /// above the QR ink. It then searches downward from the widest digit the column allows and
        /// takes the first two-line fit that is within the ink width and larger than the default.
        /// The box is centered horizontally, capped at `right`, and centered vertically.
        /// </summary>
        private static AcceptanceDateBox? PlaceDateColumn(Graphics g, float unitsPerMm, float labelHeightMm,
            float right, float top, float bottom, float qrInkLeft, float qrInkRight, float maxDigit = float.PositiveInfinity)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0f)
            {
                return null;
            }

            if (unitsPerMm != 8)
            {
                // At resolutions other than 8 units/mm, the column is inset by two dots at the top
                // and right and by one dot at the bottom.
                float halfModule = 2f / devicePerUnit;
                top += halfModule;
                right -= halfModule;
                bottom -= halfModule / 2f;
            }

            float dot = 1f / devicePerUnit;
            float left = qrInkLeft, centerEnd = Math.Min(qrInkRight, right);
            float maxLength = centerEnd - left;
            RectangleF lineSample = s_acceptanceDateLineSample.Value;
            if (FitAcceptanceDate(g, unitsPerMm, labelHeightMm, bottom - top, lineSample, maxDigit) is not { } chosen)
            {
                return null;
            }

            for (float digit = MathF.Floor(Math.Min(maxDigit, maxLength / 2f) * devicePerUnit + .001f) / devicePerUnit;
                 digit > chosen.DigitHeight + dot / 2f; digit -= dot)
            {
                if (FitAcceptanceDate(g, unitsPerMm, labelHeightMm, bottom - top, lineSample, maxDigit, digit) is { } fine
                    && fine.TwoLineThickness <= maxLength + .01f)
                {
                    if (fine.DigitHeight > chosen.DigitHeight)
                    {
                        chosen = fine;
                    }
                    break;
                }
            }

            float thickness = chosen.TwoLineThickness;
            float location = Math.Min(right - thickness, (left + centerEnd) / 2f - thickness / 2f);
            // midY is the box's bottom: half the slack below a column of `chosen.Length` centered
            // between top and bottom.
            float midY = top + (bottom - top + chosen.Length) / 2f;
            PointF pointLocation = SnapToDevicePoint(g, new PointF(location, midY));
            if (pointLocation.X + thickness > right + .01f)
            {
                pointLocation.X -= dot;   // snapped up to a device-dot boundary past `right`
            }
            // Snapping may round past the bottom edge, so the box moves back by one dot, as it
            // does on the right.
            if (pointLocation.Y > bottom + .01f)
            {
                pointLocation.Y -= dot;
            }

            return new AcceptanceDateBox(chosen, new RectangleF(pointLocation.X, pointLocation.Y - chosen.Length, thickness, chosen.Length),
                true, float.NaN, true, false);
        }

        /// <summary>
        /// Builds the date outline in box-local coordinates, then moves it onto the label. A
        /// two-line date splits on the first space, and the second line is centered under the first
        /// using the clock sample, with the shift rounded to whole dots. The vertical matrix
        /// rotates the text so it reads upward from the box's bottom-left. Anti-aliasing is turned
        /// off at 8 units/mm so dots stay crisp, and the caller's setting is restored even if
        /// filling throws.
        /// </summary>
        private static void DrawAcceptanceDate(Graphics g, string text, AcceptanceDateBox date, float unitsPerMm)
        {
            DateFit fit = date.Fit;
            bool pixelAligned = unitsPerMm == 8f;
            using FontFamily family = ResolveSiteFontFamily();
            using StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.NoFontFallback | StringFormatFlags.MeasureTrailingSpaces;
            using GraphicsPath path = new();
            if (date.TwoLines)
            {
                string[] lines = text.Split(' ', 2);
                RectangleF clockSample = s_acceptanceClockSample.Value;
                float dotPerMm = MeasureDevicePerUnit(g);
                float leftShift = (fit.Length - clockSample.Width * fit.Scale * fit.ScaleX) / 2f;
                if (dotPerMm > 0f)
                {
                    leftShift = MathF.Round(leftShift * dotPerMm) / dotPerMm;
                }
                AddAcceptanceLine(path, family, format, lines[0], fit, fit.Sample, 0f, 0f);
                AddAcceptanceLine(path, family, format, lines.Length > 1 ? lines[1] : string.Empty, fit, clockSample,
                    leftShift, fit.Thickness + fit.ToSite);
            }
            else
            {
                AddAcceptanceLine(path, family, format, text, fit, fit.Sample, 0f, 0f);
            }
            float textTop = pixelAligned ? MathF.Round(date.Box.Bottom) : date.Box.Bottom;
            using Matrix placement = date.Vertical ? new Matrix(0f, -1f, 1f, 0f, date.Box.X, textTop)
                : new Matrix(1f, 0f, 0f, 1f, date.Box.X, date.Box.Y);
            path.Transform(placement);

            SmoothingMode smoothing = g.SmoothingMode;
            g.SmoothingMode = pixelAligned ? SmoothingMode.None : SmoothingMode.AntiAlias;
            try { g.FillPath(Brushes.Black, path); }
            finally { g.SmoothingMode = smoothing; }
        }

        /// <summary>
        /// Scales the bold outline so the sample's ink box, not the em box, lands at (x, y), with
        /// an extra horizontal squeeze. It then adds a rule below the digits, at DigitHeight + Gap,
        /// as wide as the scaled sample.
        /// </summary>
        private static void AddAcceptanceLine(GraphicsPath path, FontFamily family, StringFormat format, string text,
            DateFit fit, RectangleF sample, float x, float y)
        {
            float scaleX = fit.Scale * fit.ScaleX;
            float scaleY = fit.Scale;
            using GraphicsPath line = new();
            line.AddString(text, family, (int)FontStyle.Bold, InkReferenceEmSize, PointF.Empty, format);
            using Matrix placement = new(scaleX, 0f, 0f, scaleY, x - sample.X * scaleX, y - sample.Y * scaleY);
            line.Transform(placement);
            path.AddPath(line, false);
            path.AddRectangle(new RectangleF(x, y + fit.DigitHeight + fit.Gap, sample.Width * scaleX, fit.Line));
        }

        /// <summary>
        /// Rounds the point to a whole device dot and maps it back to world coordinates, so boxes
        /// start on dot boundaries.
        /// </summary>
        private static PointF SnapToDevicePoint(Graphics g, PointF point)
        {
            PointF[] device = [point];
            g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, device);
            device[0] = new PointF(MathF.Round(device[0].X), MathF.Round(device[0].Y));
            g.TransformPoints(CoordinateSpace.World, CoordinateSpace.Device, device);
            return device[0];
        }

        /// <summary>
        /// The bold site-font ink bounds of a sample string are the reference that
        /// FitAcceptanceDate scales against and that AddAcceptanceLine aligns to.
        /// </summary>
        private static RectangleF MeasureAcceptanceSample(string sample)
        {
            using FontFamily family = ResolveSiteFontFamily();
            using StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.NoFontFallback | StringFormatFlags.MeasureTrailingSpaces;
            using GraphicsPath path = new();
            path.AddString(sample, family, (int)FontStyle.Bold, InkReferenceEmSize, PointF.Empty, format);
            return path.GetBounds();
        }
    }
}
