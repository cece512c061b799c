/*
 * Holds the records that carry label-printing input and drawing state: a snapshot of the
 * per-thread t_ fields that can be written back, one print setup per source, and a query pairing
 * paper size, orientation and frame with those sources and optional numbers.
 */
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using pridevio.Helpers;
using pridevio.Models;
using D = System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private readonly partial record struct LabelThreadState
    {
        /// <summary>
        /// Assigns every captured value back to its t_ field, so state saved before rendering one
        /// canvas can be put back afterwards; a field missing here would keep the last render's
        /// value.
        /// </summary>
        public void Restore()
        {
            t_scene = Scene;
            t_variant = Variant;
            t_editOutcome = Outcome;
            t_editWindow = EditWindow;
            t_cacheReadOnly = ReadOnly;
            t_qrDrawn = QrDrawn;
            t_qrRect = QrRect;
            t_layoutShifted = Shifted;
            t_qrLogOff = QrLogOff;
            t_qrLogHold = QrLogHold;
            t_qrLogHeld = QrLogHeld;
            t_sceneCollect = Collect;
            t_hideElement = Hide;
            t_onlyElement = Only;
        }
    }

    internal sealed record VariantSource(
        ProfileType Profile, bool QrEnabled, bool PrintDate, PrintSpeedMode Mode,
        float GdiDpi = 0, float MarginX = 0f, float MarginY = 0f, string? Mark = null);

    internal sealed record VariantQuery(
        int WidthMm, int HeightMm, bool Landscape, bool Rotate180,
        LabelFrame Frame, IReadOnlyList<VariantSource> Sources,
        IReadOnlyList<string>? Numbers = null);
}
