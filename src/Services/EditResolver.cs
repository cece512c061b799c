/*
 * Works out the final size, dot offset and rectangle of each graphic in a layout, plus a label for
 * what limited each edit. Resolve first places every edited non-QR item with Fit. It then moves
 * the first QR item and settles it against the others over a few bounded passes, narrowing edits
 * with Search wherever they collide. Levels, Part and PartSize turn a request into a ladder of
 * steps from identity (step 0) to the full edit, and Search halves along that ladder. Offsets are
 * whole device dots, rectangles are in units, and dots per unit converts between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace pridevio.Services;

/// <summary>
/// Decides the committed position and size of every graphic when items are dragged or resized.
///
/// An edited item keeps its offset and requested size as far as the region allows. A size that
/// does not fit steps back toward the identity size before anything is moved, and the offset is
/// then held inside the region. Items whose automatic place already overlaps the QR code are
/// left alone. An edited QR code gives way to untouched items, and edited items give way to the
/// QR code, each by the largest part of its edit that a search finds acceptable.
///
/// The result names what limited each edited item.
/// </summary>
public static class EditResolver
{
    /// <summary>One placed item.</summary>
    public sealed record Item(string Id, bool IsQr, RectangleF Auto, bool Edited,
        int DxDots, int DyDots, int Size, int IdentitySize, int SizeStep,
        Func<int, RectangleF?>? SizeRect);

    /// <summary>
    /// What the item is and where it went. <paramref name="Clamp"/> names what limited it:
    /// size (its size stepped back toward the identity size), edge (its offset was held inside
    /// the region), qr (it gave way around the QR code) or several joined with "+"; null when
    /// nothing did or the item was not edited.
    /// </summary>
    public readonly record struct Result(string Id, int Size, int DxDots, int DyDots,
        RectangleF Final, string? Clamp);

    /// <summary>
    /// Positions and sizes every item in one step. The QR code is resolved first so the other
    /// items move around it. [clampRect] is the region (code dots) the arrangement must stay
    /// inside, widened by each item's own automatic place.
    /// </summary>
    public static Result[] Resolve(IReadOnlyList<Item> items, RectangleF clampRect, float devicePerUnit)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A non-positive, infinite or NaN scale falls back to one dot per unit, so every division
        // by dpu stays finite.
        float dpu = devicePerUnit > 0 && float.IsFinite(devicePerUnit) ? devicePerUnit : 1f;
        int count = items.Count;

        var placed = new Placed[count];
        int qr = -1;
        for (int i = 0; i < count; i++)
        {
            Item item = items[i];
            // Only the first QR item is treated as the QR code; any later one is placed at
            // identity like an unedited item.
            if (item.IsQr && qr < 0) qr = i;
            // The QR code starts at identity here even when edited; it is fitted on its own below.
            placed[i] = item.Edited && !item.IsQr
                ? Fit(item, item.Size, item.DxDots, item.DyDots, clampRect, dpu)
                : Identity(item);
        }
        // Without a QR code these first fits are final.
        if (qr < 0) return Results(items, placed);

        // Items whose automatic place already overlaps the QR code are left alone.
        RectangleF qrAuto = items[qr].Auto;
        bool[] pre = new bool[count];
        // Items marked here are skipped by every later loop and by Held, EdgeHeld and PlacedHeld,
        // so they neither move nor count as obstacles.
        for (int j = 0; j < count; j++) pre[j] = j != qr && Overlaps(items[j].Auto, qrAuto, dpu);

        Item q = items[qr];
        if (q.Edited)
        {
            // The QR code always keeps its identity size; only its offset is fitted, so its Levels
            // counts offset dots alone.
            placed[qr] = Fit(q, q.IdentitySize, q.DxDots, q.DyDots, clampRect, dpu);
            if (Held(placed[qr].Final))
            {
                // Step n scales both offsets by n over Levels, e.g. dx 10 and dy -3 at step 5 of
                // 10 give 5 and -2, the midpoint rounding away from zero.
                placed[qr] = Search(q,
                    n => Fit(q, q.IdentitySize, Part(q.DxDots, n, Levels(q)), Part(q.DyDots, n, Levels(q)), clampRect, dpu),
                    p => !Held(p.Final));
                placed[qr].Why |= Why.Qr;
            }
        }

        const int maxPasses = 3;   // the placements amend one another; bounded, never a spin
        for (int pass = 0; pass < maxPasses; pass++)
        {
            // The zone is read again each pass because the QR code may have moved at the end of
            // the previous one.
            RectangleF zone = placed[qr].Final;
            bool someHeld = false;
            bool onTheWhole = false;
            for (int j = 0; j < count; j++)
            {
                if (j == qr || pre[j] || !items[j].Edited || !Overlaps(placed[j].Final, zone, dpu)) continue;
                someHeld = true;
                // An item whose own automatic place meets the zone is left as placed; it marks the
                // QR code to move out of the way instead.
                if (Overlaps(items[j].Auto, zone, dpu)) { onTheWhole = true; continue; }
                Item e = items[j];
                placed[j] = Search(e,
                    n => Fit(e, PartSize(e, n), Part(e.DxDots, n, Levels(e)), Part(e.DyDots, n, Levels(e)), clampRect, dpu),
                    p => !Overlaps(p.Final, zone, dpu));
                placed[j].Why |= Why.Qr;
            }
            // Returning as soon as no edited item overlaps the QR code skips the settling steps
            // below.
            if (!someHeld) return Results(items, placed);
            if (onTheWhole && q.Edited)
            {
                placed[qr] = Search(q,
                    n => Fit(q, q.IdentitySize, Part(q.DxDots, n, Levels(q)), Part(q.DyDots, n, Levels(q)), clampRect, dpu),
                    p => !Held(p.Final) && !EdgeHeld(p.Final));
                placed[qr].Why |= Why.Qr;
            }
        }
        // If the passes run out and the displaced QR code still covers any placed box, it returns
        // to its automatic place but keeps the reasons gathered so far.
        if (q.Edited && (placed[qr].Dx != 0 || placed[qr].Dy != 0) && PlacedHeld(placed[qr].Final))
            placed[qr] = Identity(q) with { Why = placed[qr].Why | Why.Qr };

        // Edited items the settled QR code still overlaps give way once more.
        RectangleF last = placed[qr].Final;
        for (int j = 0; j < count; j++)
        {
            // This last round checks only against the settled QR box and never moves the QR code
            // again.
            if (j == qr || pre[j] || !items[j].Edited || !Overlaps(placed[j].Final, last, dpu)) continue;
            Item e = items[j];
            placed[j] = Search(e,
                n => Fit(e, PartSize(e, n), Part(e.DxDots, n, Levels(e)), Part(e.DyDots, n, Levels(e)), clampRect, dpu),
                p => !Overlaps(p.Final, last, dpu));
            placed[j].Why |= Why.Qr;
        }

        return Results(items, placed);

        // An untouched item's automatic place lies in the zone.
        bool Held(RectangleF zone)
        {
            for (int j = 0; j < count; j++)
                if (j != qr && !pre[j] && !items[j].Edited && Overlaps(items[j].Auto, zone, dpu)) return true;
            return false;
        }

        // Any item's automatic place lies in the zone.
        bool EdgeHeld(RectangleF zone)
        {
            for (int j = 0; j < count; j++)
                if (j != qr && !pre[j] && Overlaps(items[j].Auto, zone, dpu)) return true;
            return false;
        }

        // Any item's placed box lies in the zone.
        bool PlacedHeld(RectangleF zone)
        {
            // Reads placed as it stands when called, so it sees every move made during the passes.
            for (int j = 0; j < count; j++)
                if (j != qr && !pre[j] && Overlaps(placed[j].Final, zone, dpu)) return true;
            return false;
        }
    }

    private static Placed Identity(Item item) => new Placed { Size = item.IdentitySize, Final = item.Auto };

    private static Placed Fit(Item item, int size, int dx, int dy, RectangleF clamp, float dpu)
    {
        // The item's own automatic place always counts as inside, so the identity placement with
        // zero offset always fits, even where it pokes outside clampRect.
        RectangleF bound = RectangleF.Union(clamp, item.Auto);
        Why why = Why.None;

        // The size comes first: a graphic that does not fit steps toward its identity size
        // until what it draws fits the region, and only then is anything moved.
        RectangleF? box = RectAt(item, size);
        while (size != item.IdentitySize)
        {
            // A null rectangle fails this test and steps the size too, still marking Size.
            // Example: size 10, identity 4, step 4 goes 10, 6, 4 and stops at the first size whose
            // rectangle can be shifted inside bound; at identity the rectangle is Auto, which
            // always can.
            if (box is { } fitted && CanHold(fitted, bound, dpu)) break;
            size = StepTowards(size, item.IdentitySize, item.SizeStep);
            why |= Why.Size;
            box = RectAt(item, size);
        }
        RectangleF draw = box ?? item.Auto;
        if (box is null) size = item.IdentitySize;   // no drawing for this size

        // Then the offset is held inside the region on each axis.
        int dxFit = HoldShift(dx, draw.Left, draw.Right, bound.Left, bound.Right, dpu);
        int dyFit = HoldShift(dy, draw.Top, draw.Bottom, bound.Top, bound.Bottom, dpu);
        if (dxFit != dx || dyFit != dy) why |= Why.Edge;
        // The shift is in dots and the rectangle in units, hence the division by dpu.
        draw.Offset(dxFit / dpu, dyFit / dpu);
        return new Placed { Size = size, Dx = dxFit, Dy = dyFit, Final = draw, Why = why };
    }

    private static RectangleF? RectAt(Item item, int size)
        => size == item.IdentitySize ? item.Auto : item.SizeRect?.Invoke(size);

    private static bool CanHold(RectangleF box, RectangleF bound, float dpu)
    {
        (int minX, int maxX) = ShiftRange(box.Left, box.Right, bound.Left, bound.Right, dpu);
        // A box wider than the bound has no shift that keeps it inside.
        if (minX > maxX) return false;
        (int minY, int maxY) = ShiftRange(box.Top, box.Bottom, bound.Top, bound.Bottom, dpu);
        return minY <= maxY;
    }

    /// <summary>
    /// Example: box 10 to 20, bound 0 to 30, dpu 2 gives ceil(-20.001) = -20 and floor(20.001) = 20
    /// dots; the 0.001 keeps an exact fit from being lost to float error.
    /// </summary>
    private static (int Min, int Max) ShiftRange(float low, float high, float min, float max, float dpu)
        => ((int)MathF.Ceiling((min - low) * dpu - 0.001f), (int)MathF.Floor((max - high) * dpu + 0.001f));

    private static int HoldShift(int shift, float low, float high, float min, float max, float dpu)
    {
        (int minS, int maxS) = ShiftRange(low, high, min, max, dpu);
        // With an empty range, clamping 0 between maxS and minS picks the end nearest zero, e.g.
        // minS 5 and maxS 3 gives 3.
        return minS > maxS ? Math.Clamp(0, maxS, minS) : Math.Clamp(shift, minS, maxS);
    }

    private static int StepTowards(int size, int identity, int step)
    {
        // A step below 1 counts as 1, so repeated calls always reach the identity size.
        int s = Math.Max(1, step);
        // The step never overshoots: size 10, identity 8, step 4 gives 8, not 6.
        return size <= identity ? Math.Min(identity, size + s) : Math.Max(identity, size - s);
    }

    // The number of steps between the identity placement and the requested edit.
    private static int Levels(Item item)
        => Math.Max(item.IsQr ? 0 : Math.Abs(item.Size - item.IdentitySize) / Math.Max(1, item.SizeStep),
                    Math.Max(Math.Abs(item.DxDots), Math.Abs(item.DyDots)));

    /// <summary>The value at step <paramref name="n"/> of <paramref name="levels"/> (0 at identity).</summary>
    private static int Part(int value, int n, int levels)
        => levels > 0 ? (int)Math.Round((double)value * n / levels, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// The size difference is counted in whole steps (integer division) and scaled like the
    /// offsets. Example: size 12, identity 8, step 2 and Levels 10: step 5 gives 8 + Part(2, 5, 10)
    /// × 2 = 10.
    /// </summary>
    private static int PartSize(Item item, int n)
        => item.IdentitySize + Part((item.Size - item.IdentitySize) / Math.Max(1, item.SizeStep), n, Levels(item))
            * Math.Max(1, item.SizeStep);

    /// <summary>
    /// The full adjustment when it is acceptable; otherwise the largest step a binary search
    /// finds acceptable, or step 0 when none is found.
    /// </summary>
    private static Placed Search(Item item, Func<int, Placed> at, Func<Placed, bool> ok)
    {
        // One step is about one offset dot or one size step, whichever ladder is longer.
        int top = Levels(item);
        Placed full = at(top);
        if (ok(full)) return full;
        int lo = 0, hi = top;                 // lo: the kept place; hi: the step that failed
        // Step 0 is the fallback even when it fails ok, so a search that finds nothing returns the
        // identity placement.
        Placed bestYet = at(0);
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            Placed p = at(mid);
            // Halving finds the largest acceptable step only when acceptability falls off once as
            // n grows; any nonzero step returned has passed ok.
            if (ok(p)) { lo = mid; bestYet = p; }
            else hi = mid;
        }
        return bestYet;
    }

    private static bool Overlaps(RectangleF a, RectangleF b, float dpu)
    {
        // Sub-dot slivers are seams, not contacts.
        float eps = 0.01f / dpu;
        // The threshold is a hundredth of a dot in units, so boxes that merely touch, or share a
        // sliver thinner than that on either axis, do not overlap.
        return Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > eps
            && Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > eps;
    }

    private static Result[] Results(IReadOnlyList<Item> items, Placed[] placed)
    {
        var outResults = new Result[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            Placed p = placed[i];
            // Unedited items get no reason even when their flags are set.
            outResults[i] = new Result(items[i].Id, p.Size, p.Dx, p.Dy, p.Final,
                items[i].Edited ? Describe(p.Why) : null);
        }
        return outResults;
    }

    private static string? Describe(Why why)
    {
        if (why == Why.None) return null;
        var parts = new List<string>(3);
        if ((why & Why.Size) != 0) parts.Add("size");
        if ((why & Why.Edge) != 0) parts.Add("edge");
        if ((why & Why.Qr) != 0) parts.Add("qr");
        // Reasons are joined in a fixed order, e.g. Size and Qr give "size+qr".
        return string.Join("+", parts);
    }

    private struct Placed
    {
        /// <summary>
        /// Size is in the item's size units, Dx and Dy in dots, and Final in units with the offset
        /// applied.
        /// </summary>
        public int Size, Dx, Dy;
        public RectangleF Final;
        public Why Why;
    }

    [Flags] private enum Why { None = 0, Size = 1, Edge = 2, Qr = 4 }
}
