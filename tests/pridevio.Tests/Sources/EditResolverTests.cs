/*
 * Runs EditResolver.Resolve at scale 1 on a 40 by 20 region holding a QR item at 0..10 and a
 * number item at x 20..30 that carries a move. A move into the QR stops at its edge, a move past
 * the region stops at the border, and a free move is kept whole. Each result gives the final
 * offset and the name of the limit that clamped it.
 */
using System.Drawing;
using pridevio.Services;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>Label edit resolution: an edited item keeps its move as far as the region and the QR code allow.</summary>
public sealed class EditResolverTests
{
    private static EditResolver.Item Qr() =>
        new("qr", true, new RectangleF(0, 0, 10, 10), false, 0, 0, 10, 10, 1, null);

    private static EditResolver.Item Number(int dx, int dy) =>
        new("number", false, new RectangleF(20, 0, 10, 5), true, dx, dy, 10, 10, 1, null);

    [Fact]
    public void EditedItem_GivesWayToQrCode_AndIsHeldInsideTheRegion()
    {
        var region = new RectangleF(0, 0, 40, 20);

        var intoQr = EditResolver.Resolve(new[] { Qr(), Number(-15, 0) }, region, 1f);
        // A dx of -15 would put the number's left side at 5, inside the QR, so dx is cut to -10
        // and the number starts at 10, the QR's right edge.
        Assert.Equal((-10, 0, "qr"), (intoQr[1].DxDots, intoQr[1].DyDots, intoQr[1].Clamp));
        Assert.Equal(new RectangleF(0, 0, 10, 10), intoQr[0].Final);

        var pastEdge = EditResolver.Resolve(new[] { Qr(), Number(30, 4) }, region, 1f);
        // A dx of 30 would put the right side at 60, past the width of 40, so dx is cut to 10; a
        // dy of 4 keeps the bottom at 9, within 20.
        Assert.Equal((10, 4, "edge"), (pastEdge[1].DxDots, pastEdge[1].DyDots, pastEdge[1].Clamp));

        var free = EditResolver.Resolve(new[] { Qr(), Number(5, 5) }, region, 1f);
        Assert.Equal((5, 5, (string?)null), (free[1].DxDots, free[1].DyDots, free[1].Clamp));
    }
}
