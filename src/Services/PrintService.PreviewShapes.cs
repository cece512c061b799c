/*
 * Declares the data shapes used for a label print preview. PreviewElement describes one placed
 * element. PreviewDrawing bundles a rendered BGRA pixel buffer with its size, printer placement
 * and scale factors. LabelThreadState copies a set of t_-prefixed fields into one value, so
 * Capture must run on the thread whose fields are wanted before the snapshot is handed elsewhere.
 */
using pridevio.Helpers;
using pridevio.Models;
using System.Drawing;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        internal sealed partial record LabelPreviewResult
        {
        }

        /// <summary>
        /// QrModuleDots is optional and stays null unless a caller passes it. Record equality
        /// compares every positional value and init property.
        /// </summary>
        internal sealed record PreviewElement(string Id, RectangleF AutoMm,
            RectangleF FinalMm, bool Rotated90, string Clamp, int? QrModuleDots = null)
        {
            /// <summary>
            /// These extras are set through object initializers or with-expressions; when left out
            /// they stay at RectangleF.Empty, false and 0.
            /// </summary>
            public RectangleF InkMm { get; init; }
            public bool Edited { get; init; }
            public int Size { get; init; }
            public int DxDots { get; init; }
            public int DyDots { get; init; }
        }

        /// <summary>
        /// Each explicit property is initialized from the positional parameter of the same name, so
        /// the constructor order is unchanged. A with-expression copies every field, but the Bgra
        /// array is shared by reference between copies.
        /// </summary>
        private readonly record struct PreviewDrawing(byte[] Bgra, int Width, int Height,
            PrintPlacement Placement, PointF BodyOrigin, RectangleF Frame,
            float UnitsPerMm, float DotsPerMm, PointF PaperOrigin, float Dpi,
            bool Windows, int FrameScale, bool FrameShrunk)
        {
            public byte[] Bgra { get; init; } = Bgra;
            public int Width { get; init; } = Width;
            public int Height { get; init; } = Height;
            public PrintPlacement Placement { get; init; } = Placement;
            public PointF BodyOrigin { get; init; } = BodyOrigin;
            public RectangleF Frame { get; init; } = Frame;
            public float UnitsPerMm { get; init; } = UnitsPerMm;
            public float DotsPerMm { get; init; } = DotsPerMm;
            public PointF PaperOrigin { get; init; } = PaperOrigin;
            public float Dpi { get; init; } = Dpi;
            public bool Windows { get; init; } = Windows;
            public int FrameScale { get; init; } = FrameScale;
            public bool FrameShrunk { get; init; } = FrameShrunk;
        }

        private readonly partial record struct LabelThreadState(LabelScene Scene,
            LabelVariantKey? Variant, EditOutcome Outcome, RectangleF? EditWindow,
            bool ReadOnly, bool QrDrawn, Rectangle? QrRect, bool Shifted,
            bool QrLogOff, bool QrLogHold, DiagFields QrLogHeld, bool Collect,
            LabelElement Hide, LabelElement Only)
        {
            public LabelScene Scene { get; init; } = Scene;
            public LabelVariantKey? Variant { get; init; } = Variant;
            public EditOutcome Outcome { get; init; } = Outcome;
            public RectangleF? EditWindow { get; init; } = EditWindow;
            public bool ReadOnly { get; init; } = ReadOnly;
            public bool QrDrawn { get; init; } = QrDrawn;
            public Rectangle? QrRect { get; init; } = QrRect;
            public bool Shifted { get; init; } = Shifted;
            public bool QrLogOff { get; init; } = QrLogOff;
            public bool QrLogHold { get; init; } = QrLogHold;
            public DiagFields QrLogHeld { get; init; } = QrLogHeld;
            public bool Collect { get; init; } = Collect;
            public LabelElement Hide { get; init; } = Hide;
            public LabelElement Only { get; init; } = Only;
            /// <summary>
            /// Reads the fields in constructor order on the calling thread. Later assignments to
            /// those fields don't alter the returned snapshot, though reference-typed values such
            /// as Scene still point to the same objects.
            /// </summary>
            public static LabelThreadState Capture() => new(
                t_scene, t_variant, t_editOutcome, t_editWindow,
                t_cacheReadOnly, t_qrDrawn, t_qrRect, t_layoutShifted,
                t_qrLogOff, t_qrLogHold, t_qrLogHeld, t_sceneCollect,
                t_hideElement, t_onlyElement);
        }
    }
}
