/*
 * Holds the small immutable value types that the label print path passes between its layout and
 * drawing steps: a printed label's identity, the plans and measurements for placing site text and
 * slash groups, and the fitted metrics for the acceptance date. The derived sizes on DateFit and
 * SiteSlashes are recomputed on each read from their stored fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Numerics;
using System.Security.Cryptography;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private readonly partial record struct PrintedLabel : IEquatable<PrintedLabel>
    {
        public bool Equals(PrintedLabel other)
        {
            // Two labels are equal only when both strings and the DateTime all match; DateTime
            // equality compares ticks and ignores Kind.
            return EqualityComparer<string>.Default.Equals(Number, other.Number)
                && EqualityComparer<string>.Default.Equals(QrPayload, other.QrPayload)
                && EqualityComparer<DateTime>.Default.Equals(AcceptedAt, other.AcceptedAt);
        }

        /// <summary>
        /// Lets callers unpack a label positionally, as in var (number, qr, at) = label.
        /// </summary>
        public void Deconstruct(out string Number, out string QrPayload, out DateTime AcceptedAt)
        {
            Number = this.Number;
            QrPayload = this.QrPayload;
            AcceptedAt = this.AcceptedAt;
        }
    }

    private readonly record struct SiteTextLayout(float Scale, float ShiftX, float ShiftY, SiteSlashes Slash, RectangleF Ink, bool PrinterDots);

    private readonly record struct SiteTextPlan(float Height, float BandY, float BandHeight);

    private sealed record SiteInk(string Text, RectangleF Ink);

    private readonly record struct DateFit(float Scale, float ScaleX, float Gap, float Line, float ToSite, float ToNumber, RectangleF Sample)
    {
        public float DigitHeight => Sample.Height * Scale;

        /// <summary>
        /// The printed width scales the sample width twice, for example 40 × 0.5 × 0.8 = 16.
        /// </summary>
        public float Length => Sample.Width * Scale * ScaleX;

        public float Thickness => DigitHeight + Gap + Line;

        /// <summary>
        /// Two stacked date lines plus the spacing toward the site text.
        /// </summary>
        public float TwoLineThickness => 2f * Thickness + ToSite;
    }

    private readonly record struct AcceptanceDateBox(DateFit Fit, RectangleF Box, bool Vertical, float NumberLimit, bool TwoLines = false, bool QrDigits = false);

    private readonly record struct SiteSlashes(int Count, float Stroke, float Slant, float Pitch, float Gap)
    {
        /// <summary>
        /// Pitch spans the gaps between strokes, so 3 strokes with pitch 2, stroke 1 and slant 0.5
        /// give 2 × 2 + 1 + 0.5 = 5.5.
        /// </summary>
        public float GroupWidth => (Count - 1) * Pitch + Stroke + Slant;
    }
}
