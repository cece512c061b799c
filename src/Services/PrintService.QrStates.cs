/*
 * Working state of the shipment QR layouts. DrawShipmentQr fills a ShipmentQrState with the planned
 * QR square and the number room, and Decide picks where the number goes (left of the QR or above
 * it) and where the acceptance date goes (above the site text or in a column over the QR). The
 * Legacy* states serve DrawShipmentQrLegacy, which puts the QR in the bottom-right corner or
 * beside the number when no plan fits.
 */
using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private sealed class ShipmentQrState
    {
        public MarkedLine? marked;
        public RectangleF siteRect;
        public float unitsPerMm;
        public bool withDate;
        public RectangleF field;
        public Graphics g;
        public SiteTextPlan plan;
        public float devicePerUnit;
        public float paperWidth;
        public float paperHeight;
        public QrPlan qrPlan;
        public RectangleF ink;
        public float dot;
        public float drawSide;
        public float inset;
        public float quiet;
        public float side;
        public float qrX;
        public float planTop;
        public float cap;
        public RectangleF room;
        public float gap;
        public bool shortNumber;
        public float edge;
        public RectangleF autoTextBand;

        private float FitOf(RectangleF r)
        {
            if (marked is MarkedLine m)
                return m.Fit(r, cap);
            return ink.Width <= 0f || ink.Height <= 0f || r.Width <= 1f || r.Height <= 1f
                ? 0f
                : Math.Min(Math.Min(r.Width / ink.Width, r.Height / ink.Height), cap);
        }

        /// <summary>
        /// The better of the room above the QR and the room left of it (left wins unless above is
        /// more than 2 % larger), both ending at <paramref name="bottom"/> and left of
        /// <paramref name="right"/>.
        /// </summary>
        private (float Fit, bool Beside, RectangleF Area) FitNumber(float bottom, float right)
        {
            float limit = Math.Min(room.Bottom, bottom);
            var above = RectangleF.FromLTRB(room.Left, room.Top, Math.Min(room.Right, right),
                Math.Max(room.Top, Math.Min(planTop - gap, limit)));
            var beside = RectangleF.FromLTRB(room.Left, room.Top,
                Math.Max(room.Left, Math.Min(Math.Min(room.Right, qrX - gap), right)), Math.Max(room.Top, limit));
            float fitAbove = FitOf(above), fitBeside = FitOf(beside);
            return fitAbove > fitBeside * 1.02f ? (fitAbove, false, above) : (fitBeside, true, beside);
        }

        /// <summary>
        /// Number place, date place, QR top and the site band left for the text; null when the
        /// number cannot keep 55 % of its target beside the QR.
        /// </summary>
        public QrDecision? Decide()
        {
            var textBand = qrPlan.Corner
                ? RectangleF.FromLTRB(siteRect.Left, siteRect.Top, Math.Max(siteRect.Left, qrX - edge), siteRect.Bottom)
                : siteRect;
            var alone = FitNumber(float.MaxValue, float.MaxValue);
            if (alone.Fit <= 0f || !float.IsInfinity(cap) && alone.Fit < cap * 0.55f)
                return null;

            var chosen = alone;
            AcceptanceDateBox? date = null;
            if (withDate)
            {
                float labelHeightMm = paperHeight / unitsPerMm;
                AcceptanceDateBox? siteDate = PlaceDateAboveSite(g, textBand, plan, unitsPerMm, paperWidth, labelHeightMm, true);
                AcceptanceDateBox? columnDate = PlaceDateColumn(g, unitsPerMm, labelHeightMm, siteRect.Right - edge,
                    room.Top, planTop - gap, qrX + inset + quiet, qrX + inset + drawSide - quiet);
                var siteNumber = siteDate is { } sd ? FitNumber(sd.NumberLimit, float.MaxValue) : default;
                var columnNumber = columnDate is { } cd
                    ? (FitOf(RectangleF.FromLTRB(room.Left, room.Top, Math.Max(room.Left, cd.Box.Left - gap), room.Bottom)), true,
                       RectangleF.FromLTRB(room.Left, room.Top, Math.Max(room.Left, cd.Box.Left - gap), room.Bottom))
                    : default;
                // Short numbers keep their size without a date when a column allows it; otherwise
                // the place with the larger number wins, the row above the site text on a tie.
                if (shortNumber && columnDate.HasValue && columnNumber.Item1 >= alone.Fit * 0.99999f)
                {
                    chosen = columnNumber;
                    date = columnDate;
                }
                else if (siteDate.HasValue && (!columnDate.HasValue || siteNumber.Fit >= columnNumber.Item1 * 0.99999f))
                {
                    chosen = siteNumber;
                    date = siteDate;
                }
                else if (columnDate.HasValue)
                {
                    chosen = columnNumber;
                    date = columnDate;
                }
            }

            if (chosen.Fit <= 0f)
                return null;
            return new QrDecision(chosen.Fit, chosen.Beside, chosen.Area, date, planTop, textBand);
        }

        /// <summary>
        /// The site text still fits the band and comes out no smaller than in the planned layout.
        /// </summary>
        public bool TextBandFits(RectangleF band)
        {
            if (band.Width <= 1f || LayoutSiteText(g, band, plan, unitsPerMm, true) is not { } layout)
                return false;
            return autoTextBand.Width <= 1f
                || LayoutSiteText(g, autoTextBand, plan, unitsPerMm, true) is not { } planned
                || layout.Scale >= planned.Scale * 0.99999f;
        }
    }

    private sealed class LegacyQrState
    {
        public MarkedLine? marked;
        public RectangleF field;
        public LabelLine main;
        public Graphics g;
        public float unitsPerMm;
        public SiteTextPlan plan;
        public RectangleF siteRect;
        public float devicePerUnit;
        public RectangleF box;
        public int sideModules;
        public float gap;
        public RectangleF ink;
        public float minFit;
        public float labelHeightMm;
        public float columnTop;
        public float columnGap;

        /// <summary>Scale of the number line in <paramref name="r"/>; 0 when nothing fits.</summary>
        public float NumberFit(RectangleF r)
        {
            if (marked is MarkedLine m)
                return m.Fit(r, float.PositiveInfinity);
            return ink.Width <= 0f || ink.Height <= 0f || r.Width <= 1f || r.Height <= 1f
                ? 0f
                : Math.Min(r.Width / ink.Width, r.Height / ink.Height);
        }

        /// <summary>Side of the QR with its two-module quiet zone for a module size in dots.</summary>
        public float SideFor(int moduleDots) => sideModules * moduleDots / devicePerUnit;

        /// <summary>Width a date column takes from the right of the number's line box.</summary>
        public float DateReserve(AcceptanceDateBox date) => Math.Max(0f, box.Right - (date.Box.Left - gap));
    }

    private sealed class LegacyCornerState
    {
        public LegacyQrState legacy;
        public float side;
        public float top;
        public RectangleF textBand;

        /// <summary>The number's line box less a reserve on the right.</summary>
        public RectangleF NumberBand(float reserve)
        {
            var box = legacy.box;
            return RectangleF.FromLTRB(box.Left, box.Top, Math.Max(box.Left, box.Right - reserve), box.Bottom);
        }

        /// <summary>
        /// The number above the corner QR or left of it, the larger fit winning (above needs 2 %
        /// more), keeping clear of a right reserve and ending at <paramref name="maxBottom"/>.
        /// </summary>
        public (float Fit, bool Beside, RectangleF Text) FitNumber(float reserve, float maxBottom)
        {
            var band = NumberBand(reserve);
            float bottom = Math.Min(band.Bottom, maxBottom);
            var above = RectangleF.FromLTRB(band.Left, band.Top, band.Right,
                Math.Max(band.Top, Math.Min(bottom, top - legacy.gap)));
            var beside = RectangleF.FromLTRB(band.Left, band.Top,
                Math.Max(band.Left, Math.Min(band.Right, legacy.field.Right - side - legacy.gap)), Math.Max(band.Top, bottom));
            float fitAbove = legacy.NumberFit(above), fitBeside = legacy.NumberFit(beside);
            return fitAbove > fitBeside * 1.02f ? (fitAbove, false, above) : (fitBeside, true, beside);
        }
    }

    private sealed class LegacyCornerDateState
    {
        public LegacyCornerState corner;
        public float qrInkLeft;
        public float qrInkRight;
        public float colRight;
        public float limitRef;

        /// <summary>A vertical date column over the corner QR, digits at most <paramref name="maxDigit"/>.</summary>
        public AcceptanceDateBox? PlaceDate(float maxDigit)
        {
            var legacy = corner.legacy;
            return PlaceDateColumn(legacy.g, legacy.unitsPerMm, legacy.labelHeightMm, colRight, legacy.columnTop,
                corner.top - legacy.columnGap, qrInkLeft, qrInkRight, maxDigit);
        }

        /// <summary>
        /// The date above the site text left of the QR at the given digit height, kept only when
        /// the number room still reaches limitRef.
        /// </summary>
        public AcceptanceDateBox? PlaceDateDigits(float digit, bool two)
        {
            var legacy = corner.legacy;
            var placed = PlaceDateAt(legacy.g, corner.textBand, legacy.plan, legacy.unitsPerMm, legacy.siteRect.Width,
                legacy.labelHeightMm, true, digit, two);
            return placed is { } box && box.NumberLimit >= limitRef - 0.01f ? placed : null;
        }
    }

    private sealed class LegacySideState
    {
        public LegacyQrState legacy;
        public float side;
        public RectangleF text;

        /// <summary>The text room left of the QR cut at a limit still keeps the minimum fit.</summary>
        public bool FitsAbove(float limit)
        {
            var above = TextAbove(limit);
            return above.Height > 1f && legacy.NumberFit(above) >= legacy.minFit;
        }

        public RectangleF TextAbove(float limit) =>
            RectangleF.FromLTRB(text.Left, text.Top, text.Right, Math.Max(text.Top, Math.Min(text.Bottom, limit)));

        public RectangleF TextBesideDate(AcceptanceDateBox date) =>
            RectangleF.FromLTRB(text.Left, text.Top, Math.Max(text.Left, Math.Min(text.Right, date.Box.Left - legacy.gap)), text.Bottom);
    }

    private sealed class LegacySideDateState
    {
        public LegacySideState sideQr;
        public float quiet;
        public float colRight;
        public bool flatOk;
        public float flatFit;

        /// <summary>A vertical date column over the side QR moved to the bottom of the line box.</summary>
        public AcceptanceDateBox? PlaceDate(float maxDigit)
        {
            var legacy = sideQr.legacy;
            var qrLeft = legacy.box.Right - sideQr.side;
            return PlaceDateColumn(legacy.g, legacy.unitsPerMm, legacy.labelHeightMm, colRight, legacy.box.Top + legacy.columnTop,
                legacy.box.Bottom - sideQr.side - legacy.columnGap, qrLeft + quiet, legacy.box.Right - quiet, maxDigit);
        }

        /// <summary>
        /// The date above the site text at the given digit height, kept only when the number left
        /// of the QR still fits above it at no less than the flat date's fit.
        /// </summary>
        public AcceptanceDateBox? PlaceDateDigits(float digit, bool two)
        {
            var legacy = sideQr.legacy;
            var placed = PlaceDateAt(legacy.g, legacy.siteRect, legacy.plan, legacy.unitsPerMm, legacy.siteRect.Width,
                legacy.labelHeightMm, false, digit, two);
            return placed is { } box && sideQr.FitsAbove(box.NumberLimit)
                && legacy.NumberFit(sideQr.TextAbove(box.NumberLimit)) >= flatFit * 0.99999f
                ? placed
                : null;
        }
    }
}
