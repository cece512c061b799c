/*
 * Records that describe label layout and queued print work. MarkedLine.Fit scales an order number
 * and its mark into a box: it tries the mark beside the number and above it, keeps the larger fit,
 * then holds the mark's height within its millimetre limits. QrLayout and QrDecision carry the
 * boxes of a QR placement, and PrintJob carries one queued job. Init-only properties on PrintJob
 * add a calibration flag, an editor draft or a service label, plus completion sources that a
 * waiting caller can await.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// An order number together with its mark. The mark goes beside or above the number,
    /// whichever lets the pair print larger; its printed height is kept between 2 and 6 mm.
    /// </summary>
    private readonly record struct MarkedLine(RectangleF Number, RectangleF Mark, float MaxMarkHeight)
    {
        /// <summary>Null when the number or the mark has no area.</summary>
        public static MarkedLine? Create(RectangleF number, RectangleF mark, float unitsPerMm)
        {
            // The negated comparisons also return null for NaN sizes, not just for zero or
            // negative ones.
            if (!(number.Width > 0f) || !(number.Height > 0f) || !(mark.Width > 0f) || !(mark.Height > 0f))
                return null;
            // If unitsPerMm is not positive, the maximum is infinite and the minimum is zero, so
            // the mark's height is not clamped.
            return new MarkedLine(number, mark, unitsPerMm > 0f ? 6f * unitsPerMm : float.PositiveInfinity)
            {
                MinMarkHeight = unitsPerMm > 0f ? 2f * unitsPerMm : 0f
            };
        }

        public float MinMarkHeight { get; init; }

        /// <summary>
        /// Scale of the number inside <paramref name="box"/>, capped at <paramref name="cap"/>.
        /// The mark is a quarter of the number's height, separated from it by 35 % of its own
        /// height; the placement above wins only when it is more than 2 % larger.
        /// </summary>
        public float Fit(RectangleF box, float cap, out bool above, out float markHeight)
        {
            above = false;
            markHeight = 0f;
            // For boxes one unit or smaller, the scale is zero, with above false and markHeight
            // zero.
            if (box.Width <= 1f || box.Height <= 1f)
                return 0f;

            float aspect = Mark.Width / Mark.Height;
            float naturalMark = 0.25f * Number.Height;
            float naturalGap = naturalMark * 0.35f;
            // Example: number 100×40, square mark, so naturalMark is 10 and the gap is 3.5. In a
            // 227×80 box, beside is min(227/113.5, 80/40) = 2. Above is min(227/100, 80/53.5) ≈
            // 1.50, so the mark goes beside, 20 high.
            float besideScale = Math.Min(Math.Min(box.Width / (naturalMark * aspect + naturalGap + Number.Width), box.Height / Math.Max(Number.Height, naturalMark)), cap);
            float aboveScale = Math.Min(Math.Min(box.Width / Math.Max(naturalMark * aspect, Number.Width), box.Height / (naturalMark + naturalGap + Number.Height)), cap);
            above = aboveScale > besideScale * 1.02f;
            float scale = above ? aboveScale : besideScale;
            markHeight = naturalMark * scale;

            float clamped = Math.Max(MinMarkHeight, Math.Min(markHeight, MaxMarkHeight));
            // Exact equality means neither limit applied, so the free layout stands.
            if (clamped == markHeight)
                return scale;

            // The mark's size is pinned; fit the number into what is left.
            bool freeAbove = above;
            float markWidth = clamped * aspect;
            float gap = clamped * 0.35f;
            float widthBeside = box.Width - markWidth - gap;
            float heightAbove = box.Height - clamped - gap;
            // Zero means the pinned mark alone does not fit this way round.
            float fixedBeside = widthBeside <= 0f || clamped > box.Height
                ? 0f
                : Math.Min(Math.Min(widthBeside / Number.Width, box.Height / Number.Height), cap);
            float fixedAbove = heightAbove <= 0f || markWidth > box.Width
                ? 0f
                : Math.Min(Math.Min(box.Width / Number.Width, heightAbove / Number.Height), cap);
            above = fixedAbove > fixedBeside * 1.02f;
            float fixedScale = above ? fixedAbove : fixedBeside;
            // If neither pinned layout fits, the free layout and its placement come back.
            // markHeight then keeps the unclamped value.
            if (!(fixedScale > 0f))
            {
                above = freeAbove;
                return scale;
            }

            // Clamped again because the scale has changed.
            markHeight = Math.Max(MinMarkHeight, Math.Min(naturalMark * fixedScale, MaxMarkHeight));
            return fixedScale;
        }

        public float Fit(RectangleF box, float cap) => Fit(box, cap, out _, out _);
    }

    private readonly record struct QrDecision(
        float Fit,
        bool Beside,
        RectangleF Area,
        AcceptanceDateBox? Date,
        float QrY,
        RectangleF TextBand);

    private readonly partial record struct PrintJob(
        string Number,
        long EnqueuedTimestamp,
        string Source,
        string Reference,
        string QrPayload,
        DateTime AcceptedAt,
        string RawNumber,
        bool SideDate)
    {
        public bool Calibration { get; init; }
        public LabelSet? Draft { get; init; }
        public string? DraftKey { get; init; }
        public TaskCompletionSource<EditorTestResult>? Done { get; init; }
        public ServiceLabel? Service { get; init; }
        public TaskCompletionSource<ServiceLabelResult>? ServiceDone { get; init; }
    }
}
