using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Computes the QR-bearing label layout: the code and its quiet zone sit left of a narrow number
    /// column, the band carries the site beneath the number, and with <see cref="Date"/> set the stamp
    /// comes under the number with <see cref="PlaceBottom"/> free below it. Pixel sizes scale with the
    /// print area; NumberScale only changes the number, never any of the space left free around it.
    /// </summary>
    /// <param name="Area">The printable area, in device pixels.</param>
    /// <param name="NumberBox">The box the number is drawn into, or null when there is no number.</param>
    /// <param name="SiteBand">The band the site text is drawn into.</param>
    /// <param name="Date">The date stamp's box, or null on the stacked sticker, where the date claims
    /// the band instead.</param>
    /// <param name="PlaceBottom">The lowest point a placement may reach; NaN for the full height.</param>
    private readonly record struct QrLayout(
        RectangleF Area,
        RectangleF? NumberBox,
        RectangleF SiteBand,
        AcceptanceDateBox? Date,
        float PlaceBottom = float.NaN)
    {
        public RectangleF Area { get; init; } = Area;
        public RectangleF? NumberBox { get; init; } = NumberBox;
        public RectangleF SiteBand { get; init; } = SiteBand;
        public AcceptanceDateBox? Date { get; init; } = Date;
        public float PlaceBottom { get; init; } = PlaceBottom;
    }
}
