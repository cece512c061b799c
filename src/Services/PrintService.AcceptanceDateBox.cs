using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// A sized date stamp together with where it is drawn: its box, its orientation, and its size.
    /// </summary>
    private readonly record struct AcceptanceDateBox(
        DateFit Fit,
        RectangleF Box,
        bool Vertical,
        float NumberLimit,
        bool TwoLines = false,
        bool QrDigits = false)
    {
        public DateFit Fit { get; init; } = Fit;
        public RectangleF Box { get; init; } = Box;
        public bool Vertical { get; init; } = Vertical;

        /// <summary>
        /// Gets the 'about as wide as that' pixel width; a NaN means no number in the sticker counted.
        /// </summary>
        public float NumberLimit { get; init; } = NumberLimit;

        public bool TwoLines { get; init; } = TwoLines;
        public bool QrDigits { get; init; } = QrDigits;
    }
}
