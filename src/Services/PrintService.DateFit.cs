using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// One scaling of a date stamp: the pixel size of one digit, the stroke width between strokes, the
    /// horizontal letter spacing, the vertical gap between the two lines, and the measured sample bounds.
    /// </summary>
    private readonly record struct DateFit
    {
        public DateFit(float Scale, float ScaleX, float Gap, float Line, float ToSite, float ToNumber,
            RectangleF Sample)
        {
            this.Scale = Scale;
            this.ScaleX = ScaleX;
            this.Gap = Gap;
            this.Line = Line;
            this.ToSite = ToSite;
            this.ToNumber = ToNumber;
            this.Sample = Sample;
        }

        public float Scale { get; init; }
        public float ScaleX { get; init; }
        public float Gap { get; init; }
        public float Line { get; init; }
        public float ToSite { get; init; }
        public float ToNumber { get; init; }
        public RectangleF Sample { get; init; }

        // Height counts the comb descender, the width counts the letter spacing: both are ink.
        public float DigitHeight => Sample.Height * Scale;
        public float Length => Sample.Width * Scale * ScaleX;
        public float Thickness => DigitHeight + Gap + Line;

        /// <summary>
        /// Gets the height of two stamps one under the other with <see cref="ToSite"/> between them.
        /// </summary>
        public float TwoLineThickness => 2 * Thickness + ToSite;

        public void Deconstruct(out float Scale, out float ScaleX, out float Gap, out float Line,
            out float ToSite, out float ToNumber, out RectangleF Sample)
        {
            Scale = this.Scale;
            ScaleX = this.ScaleX;
            Gap = this.Gap;
            Line = this.Line;
            ToSite = this.ToSite;
            ToNumber = this.ToNumber;
            Sample = this.Sample;
        }
    }
}
