/*
 * Draws the label editor's overlay on top of the preview and turns pointer input into move and
 * resize gestures. UpdateOverlay clears and rebuilds the whole overlay each time. It draws from
 * the preview the active gesture started on, or else from the latest result, and shifts the
 * dragged frame or element by the gesture's live values. The pointer handlers send presses, moves,
 * releases, capture loss and wheel steps to GesturePress, GestureMove, GestureEnd and
 * StepSizeOfSelected. The shared _gesture field holds at most one drag, and its PointerId binds
 * that drag to one pointer. GesturePress chooses the gesture kind, and the gesture is stored only
 * if SetGestureStart can record start values for it.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;

namespace pridevio.Windows.LabelEditor;

public sealed partial class LabelEditorView
{
    private void UpdateOverlay()
    {
        var overlay = LabelEditorCanvas.Overlay;
        overlay.Children.Clear();
        // During a drag the preview the gesture started from stays the geometry source, so live
        // offsets are added to its boxes rather than to a newer result.
        var r = _gesture is { Started: true, Start: { } start } ? start : _result;
        // The overlay is cleared first, so with no preview or a zero scale the canvas is left
        // empty.
        if (r is null || _fit.Scale <= 0) return;
        var accent = AccentBrush();
        // The gesture draws live geometry: frame or element at their in-drag position.
        var g = _gesture is { Started: true } ? _gesture : null;
        var dpm = r.DotsPerMm;
        var frameDrag = g is { Kind: GestureKind.Frame or GestureKind.FrameSize };

        // The frame outline is shown when nothing is selected and also during a frame drag, even
        // while an element is selected.
        if (_selected is null || frameDrag)
        {
            var (fx, fy, fw, fh) = ToCanvas(r.FrameMm, r);
            if (g is { Kind: GestureKind.Frame })
            {
                // Dx is in tenths of a millimetre: dividing by 10 gives mm, times DotsPerMm gives
                // dots, and times the fit scale gives canvas units. Example: a delta of 25 at 8
                // dots/mm and scale 0.5 is 2.5 mm, 20 dots and 10 canvas units.
                fx += (g.Dx - g.Dx0) / 10.0 * dpm * _fit.Scale;
                fy += (g.Dy - g.Dy0) / 10.0 * dpm * _fit.Scale;
            }
            else if (g is { Kind: GestureKind.FrameSize, Size0: > 0 })
            {
                // Resizes about the frame's centre; the Size0 > 0 pattern keeps the division safe.
                // Example: Size 120 over Size0 100 gives 1.2, so a box 100 wide at x 50 becomes
                // 120 wide at x 40.
                var s = (double)g.Size / g.Size0;
                double cx = fx + fw / 2, cy = fy + fh / 2;
                fw *= s; fh *= s;
                fx = cx - fw / 2; fy = cy - fh / 2;
            }
            // Enlargement beyond 100 % grows to the right and bottom outside the paper.
            if ((g?.Size ?? _session?.Draft.Frame.ScalePercent ?? 100) > 100)
            {
                var (px, py, pw, ph) = PaperCanvas(r);
                AddCropHatch(overlay, fx, fy, fw, fh, px, py, pw, ph);
            }
            AddRect(overlay, "LabelEditorElement_all", fx, fy, fw, fh, accent, 1.5, dashed: true);
            if (g is null) AddHandles(overlay, "all", fx, fy, fw, fh, accent);
        }
        foreach (var e in r.Elements)
        {
            if (LabelElement.Find(e.Id) is not { } el) continue; // internal guide marks are not edited
            var (ex, ey, ew, eh) = ToCanvas(ShownBox(e), r);
            var selected = _selected is not null && string.Equals(e.Id, _selected.Name, StringComparison.Ordinal);
            // Only the selected element that the gesture is dragging gets live offsets; the others
            // are drawn where the preview placed them.
            if (selected && g is { Element: not null } && string.Equals(g.Element.Name, e.Id, StringComparison.Ordinal))
            {
                if (g.Kind == GestureKind.Element)
                {
                    // Element offsets are already in dots, so only the fit scale is applied,
                    // unlike the tenth-mm frame offsets above.
                    ex += (g.ShownDotsX - g.StartDotsX) * _fit.Scale;
                    ey += (g.ShownDotsY - g.StartDotsY) * _fit.Scale;
                }
                else if (g.Kind == GestureKind.ElementSize)
                {
                    var s = SizeRatio(g);
                    double cx = ex + ew / 2, cy = ey + eh / 2;
                    ew *= s; eh *= s;
                    ex = cx - ew / 2; ey = cy - eh / 2;
                }
            }
            AddRect(overlay, "LabelEditorElement_" + e.Id, ex, ey, ew, eh, null, 0, dashed: false);
            if (!selected) continue;
            // The automatic-position box shows only once the element has been edited or while any
            // gesture runs.
            if (e.Edited || g is not null)
            {
                // Automatic position as an unobtrusive gray dashed box.
                var (lx, ly, lw, lh) = ToCanvas(AutoShownBox(e), r);
                AddRect(overlay, null, lx, ly, lw, lh,
                    new SolidColorBrush(global::Windows.UI.Color.FromArgb(200, 120, 120, 120)), 1, dashed: true);
            }
            // While another element is dragged, hatch the QR code once the element comes within 2 mm of it.
            if (g is not null && !string.Equals(e.Id, LabelElement.Qr.Name, StringComparison.Ordinal) &&
                FindElementIn(r, LabelElement.Qr.Name) is { } qe)
            {
                var (qx, qy, qw, qh) = ToCanvas(qe.FinalMm, r);
                // Converts the 2 mm clearance to canvas units; at 8 dots/mm and scale 0.5 that is
                // 8. The test below checks overlap with the QR box grown by this gap on every
                // side, and strict comparisons mean a box exactly at the gap does not count.
                var gapCanvas = 2.0 * dpm * _fit.Scale;
                var collides = ex < qx + qw + gapCanvas && ex + ew > qx - gapCanvas &&
                               ey < qy + qh + gapCanvas && ey + eh > qy - gapCanvas;
                // A soft orange wash instead of a hard box, so the label stays readable under the warning.
                if (collides) AddHatch(overlay, qx, qy, qw, qh, global::Windows.UI.Color.FromArgb(150, 255, 140, 0));
            }
            // A size or clearance stop draws the selection frame red instead of in the accent colour.
            var edgeBrush = g?.StopClamp is not null
                ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 220, 53, 69))
                : accent;
            // An outer accent or red line with an inner white line gives a double outline that
            // contrasts on both light and dark print; the handles sit on the outer box.
            AddRect(overlay, null, ex - 2, ey - 2, ew + 4, eh + 4, edgeBrush, 2, dashed: false);
            AddRect(overlay, null, ex - 1, ey - 1, ew + 2, eh + 2, new SolidColorBrush(Colors.White), 1, dashed: false);
            // Handles are hidden during a drag, because they are only hit targets for starting
            // one.
            if (g is null) AddHandles(overlay, e.Id, ex - 2, ey - 2, ew + 4, eh + 4, accent);
        }
        // While dragging, show the move or size value next to the pointer.
        if (g is not null) AddDragCaption(overlay, g);
    }

    /// <summary>
    /// Returns the first element whose ID matches ordinally, or null.
    /// </summary>
    private static PreviewElement? FindElementIn(LabelPreviewResult r, string id) =>
        r.Elements.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Landscape swaps paper width and height, so 100 by 150 mm becomes 150 wide and 100 high;
    /// without a print context it yields a zero-size box at the paper origin.
    /// </summary>
    private (double X, double Y, double W, double H) PaperCanvas(LabelPreviewResult r)
    {
        var pw = _ctx is null ? 0 : (_ctx.Landscape ? _ctx.HeightMm : _ctx.WidthMm);
        var ph = _ctx is null ? 0 : (_ctx.Landscape ? _ctx.WidthMm : _ctx.HeightMm);
        return ToCanvas(new System.Drawing.RectangleF(0f, 0f, (float)pw, (float)ph), r);
    }

    private static void AddRect(Canvas overlay, string? name, double x, double y, double w,
        double h, Brush? stroke, double thickness, bool dashed)
    {
        // Negative sizes are clamped to zero, and the shape is not hit-testable, so pointer events
        // go to the canvas beneath it.
        var rect = new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false };
        if (name is not null) rect.Name = name;
        if (dashed) rect.StrokeDashArray = [4, 3];
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        overlay.Children.Add(rect);
    }

    /// <summary>
    /// Places 12-unit square handles centred on each corner given by EditorGeometry.Corners, named
    /// after the element ID and the corner key.
    /// </summary>
    private static void AddHandles(Canvas overlay, string id, double x, double y, double w, double h, Brush accent)
    {
        const double s = 12;
        foreach (var (key, hx, hy) in EditorGeometry.Corners(x, y, w, h))
        {
            var handle = new Rectangle { Name = "LabelEditorHandle_" + id + "_" + key, Width = s, Height = s, Fill = accent, Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 1.5, RadiusX = 2, RadiusY = 2, IsHitTestVisible = false };
            Canvas.SetLeft(handle, hx - s / 2);
            Canvas.SetTop(handle, hy - s / 2);
            overlay.Children.Add(handle);
        }
    }

    /// <summary>Fills a rectangle with repeating diagonal stripes of the given colour.</summary>
    private static void AddHatch(Canvas overlay, double x, double y, double w, double h, global::Windows.UI.Color color)
    {
        // Empty or inverted areas are skipped, which also absorbs the negative widths AddCropHatch
        // can pass.
        if (w <= 0 || h <= 0) return;
        var transparent = global::Windows.UI.Color.FromArgb(0, color.R, color.G, color.B);
        // With absolute mapping the gradient repeats every 6 units along the diagonal; stops from
        // 0 to 0.45 are solid and from 0.5 to 1 transparent, giving stripes about half filled with
        // a short fade.
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new global::Windows.Foundation.Point(0, 0),
            EndPoint = new global::Windows.Foundation.Point(6, 6),
        };
        brush.GradientStops.Add(new GradientStop { Color = color, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = color, Offset = 0.45 });
        brush.GradientStops.Add(new GradientStop { Color = transparent, Offset = 0.5 });
        brush.GradientStops.Add(new GradientStop { Color = transparent, Offset = 1 });
        var rect = new Rectangle { Width = w, Height = h, Fill = brush, IsHitTestVisible = false };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        overlay.Children.Add(rect);
    }

    /// <summary>Red hatching for whatever of the frame lies outside the paper.</summary>
    private static void AddCropHatch(Canvas overlay, double fx, double fy, double fw, double fh,
        double px, double py, double pw, double ph)
    {
        var red = global::Windows.UI.Color.FromArgb(150, 220, 53, 69);
        var r2 = fx + fw; var b2 = fy + fh; var pr = px + pw; var pb = py + ph;
        // The 0.5 tolerance ignores sub-pixel overhang. Left and right strips take the full frame
        // height; top and bottom strips cover only the part across the paper's width, so corners
        // are not hatched twice, and with no horizontal overlap their width goes negative and
        // AddHatch draws nothing.
        if (fx < px - 0.5) AddHatch(overlay, fx, fy, px - fx, fh, red);                              // left of paper
        if (r2 > pr + 0.5) AddHatch(overlay, pr, fy, r2 - pr, fh, red);                              // right of paper
        if (fy < py - 0.5) AddHatch(overlay, Math.Max(fx, px), fy, Math.Min(r2, pr) - Math.Max(fx, px), py - fy, red);  // above paper
        if (b2 > pb + 0.5) AddHatch(overlay, Math.Max(fx, px), pb, Math.Min(r2, pr) - Math.Max(fx, px), b2 - pb, red);  // below paper
    }

    private void AddDragCaption(Canvas overlay, Gesture g)
    {
        string text;
        // Move gestures show an arrow and the absolute value for each axis that moved; if neither
        // moved the in-place text is shown.
        if (g.Kind is GestureKind.Frame or GestureKind.Element)
        {
            var parts = new List<string>(2);
            if (g.Dx != 0) parts.Add((g.Dx < 0 ? "← " : "→ ") + F("LabelEditor_ValueMm", Mm(Math.Abs(g.Dx))));
            if (g.Dy != 0) parts.Add((g.Dy < 0 ? "↑ " : "↓ ") + F("LabelEditor_ValueMm", Mm(Math.Abs(g.Dy))));
            text = parts.Count == 0 ? T("LabelEditor_ValueInPlace") : string.Join("  ", parts);
        }
        else
        {
            // Resize gestures describe the size through SizeText.
            text = SizeText(g.Element, g.Size);
        }
        var badge = new Border
        {
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(230, 32, 32, 32)),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 3),
            IsHitTestVisible = false,
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = new SolidColorBrush(Colors.White) },
        };
        // Measuring with unbounded space gives the badge's desired size before layout, which the
        // clamping below needs.
        badge.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        // The badge sits 14 units right of and 16 below the pointer but is kept 4 units inside the
        // canvas edge, and at 0 if wider than the canvas. Example: canvas 300 wide, badge 80,
        // pointer at 250 gives min(264, 216) = 216.
        var left = Math.Min(g.X + 14, Math.Max(0, LabelEditorCanvas.ActualWidth - badge.DesiredSize.Width - 4));
        var top = Math.Min(g.Y + 16, Math.Max(0, LabelEditorCanvas.ActualHeight - badge.DesiredSize.Height - 4));
        Canvas.SetLeft(badge, left);
        Canvas.SetTop(badge, top);
        overlay.Children.Add(badge);
    }

    private void Canvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // While a gesture is active, further presses are swallowed.
        if (_gesture is not null) { e.Handled = true; return; } // the gesture owns the pointer until it ends
        var p = e.GetCurrentPoint(LabelEditorCanvas);
        // A right button opens the context menu instead of starting a drag.
        if (p.Properties.IsRightButtonPressed) { ShowContextMenu(p.Position.X, p.Position.Y); e.Handled = true; return; }
        // A mouse needs the left button to start a drag; touch and pen presses go on.
        if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !p.Properties.IsLeftButtonPressed)
            return;
        LabelEditorCanvas.Focus(FocusState.Pointer);
        GesturePress(p.Position.X, p.Position.Y);
        // GesturePress can decline, so the pointer ID and capture are recorded only for a gesture
        // that started; _captured is set only when capture succeeded.
        if (_gesture is not null)
        {
            _gesture.PointerId = e.Pointer.PointerId;
            if (LabelEditorCanvas.CapturePointer(e.Pointer)) _captured = e.Pointer;
        }
        e.Handled = true;
    }

    /// <summary>
    /// True when no gesture is active, when the gesture has no pointer ID (GesturePress is internal
    /// and can be called without one), or when the IDs match.
    /// </summary>
    private bool IsGesturePointer(PointerRoutedEventArgs e) =>
        _gesture?.PointerId is not { } id || id == e.Pointer.PointerId;

    private void Canvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(LabelEditorCanvas);
        if (_gesture is null) { UpdateHoverCursor(p.Position.X, p.Position.Y); return; }
        if (!IsGesturePointer(e)) return;
        // The Ctrl and Shift states are passed on to GestureMove.
        GestureMove(p.Position.X, p.Position.Y, e.KeyModifiers.HasFlag(global::Windows.System.VirtualKeyModifiers.Control),
            e.KeyModifiers.HasFlag(global::Windows.System.VirtualKeyModifiers.Shift));
        e.Handled = true;
    }

    private void Canvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_gesture is null || !IsGesturePointer(e)) return;
        // The gesture is committed before capture is released.
        GestureEnd(commit: true);
        ReleaseCapture();
        e.Handled = true;
    }

    private void Canvas_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (!IsGesturePointer(e)) return;
        // Losing capture also commits the gesture with its last values; _captured is cleared first
        // so ReleaseCapture will not release it again.
        _captured = null;
        if (_gesture is not null) GestureEnd(commit: true);
    }

    private void ReleaseCapture()
    {
        if (_captured is { } p)
        {
            _captured = null;
            // _captured is cleared before releasing, and any exception from the release is
            // ignored.
            try { LabelEditorCanvas.ReleasePointerCapture(p); } catch { }
        }
    }

    private void Canvas_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(LabelEditorCanvas).Properties.MouseWheelDelta;
        // Each wheel event changes the size by one step up or down whatever its magnitude, and
        // nothing happens during a drag; the event is marked handled even then, so it does not
        // bubble up.
        if (delta != 0 && _gesture is null) StepSizeOfSelected(Math.Sign(delta));
        e.Handled = true;
    }

    private void UpdateHoverCursor(double x, double y)
    {
        if (_result is null) { LabelEditorCanvas.SetCursor(null); return; }
        // Handles take priority over elements. nw and se get the northwest–southeast resize
        // cursor, and every other key the opposite diagonal.
        if (HandleBox(_result) is (var hx, var hy, var hw, var hh) &&
            EditorGeometry.HitHandle(hx, hy, hw, hh, x, y, 32) is { } key)
        {
            LabelEditorCanvas.SetCursor(key is "nw" or "se" ? InputSystemCursorShape.SizeNorthwestSoutheast : InputSystemCursorShape.SizeNortheastSouthwest);
            return;
        }
        var hit = EditorGeometry.HitTest(HitBoxes(_result), x, y, 32);
        // The frame and the selected element show the move cursor; another element shows the hand to select it.
        if (_selected is null) LabelEditorCanvas.SetCursor(InputSystemCursorShape.SizeAll);
        else if (hit is not null && string.Equals(hit, _selected.Name, StringComparison.Ordinal))
            LabelEditorCanvas.SetCursor(InputSystemCursorShape.SizeAll);
        else if (hit is not null) LabelEditorCanvas.SetCursor(InputSystemCursorShape.Hand);
        else LabelEditorCanvas.SetCursor(null);
    }

    /// <summary>
    /// Decides in order: a handle starts a frame or element resize; with nothing selected any press
    /// drags the frame and remembers what it hit; a hit element is selected and dragged; empty
    /// space clears the selection and drags the frame. It does nothing while a question is open or
    /// a gesture runs.
    /// </summary>
    internal void GesturePress(double x, double y)
    {
        if (_result is not { } r || _session is null || _gesture is not null || QuestionOpen) return;
        var g = new Gesture { X0 = x, Y0 = y, X = x, Y = y };
        string? handle = HandleBox(r) is (var hx, var hy, var hw, var hh) ? EditorGeometry.HitHandle(hx, hy, hw, hh, x, y, 32) : null;
        var hit = EditorGeometry.HitTest(HitBoxes(r), x, y, 32);
        if (handle is not null)
        {
            g.Kind = _selected is null ? GestureKind.FrameSize : GestureKind.ElementSize;
            g.Corner = handle;
            g.Element = _selected;
        }
        else if (_selected is null)
        {
            g.Kind = GestureKind.Frame;
            g.ClickHit = hit;
        }
        else if (hit is not null)
        {
            if (!string.Equals(hit, _selected.Name, StringComparison.Ordinal)) Select(hit);
            g.Kind = GestureKind.Element;
            g.Element = _selected;
        }
        else
        {
            Select(null);
            g.Kind = GestureKind.Frame;
        }
        // _gesture is assigned only after start values are recorded, so a failed start leaves no
        // gesture behind.
        if (!SetGestureStart(g, r)) return;
        _gesture = g;
    }

    /// <summary>Records the gesture's start values from the draft and the current preview;
    /// returns false when there is nothing to drag.</summary>
    private bool SetGestureStart(Gesture g, LabelPreviewResult r)
    {
        if (_session is null || _ctx is null) return false;
        g.Start = r;
        g.Base = r.Bgra;
        g.W = r.WidthDots;
        g.H = r.HeightDots;
        if (g.Kind is GestureKind.Frame or GestureKind.FrameSize)
        {
            var frame = _session.Draft.Frame;
            var rot = _ctx.Rotate180;
            // The draft's frame offsets are converted with the print context's Rotate180 flag, and
            // both start and live values begin equal, so the first move delta is zero.
            g.Dx0 = g.Dx = EditorGeometry.FrameShown(frame.DxTenthMm, rot);
            g.Dy0 = g.Dy = EditorGeometry.FrameShown(frame.DyTenthMm, rot);
            g.Size0 = g.Size = frame.ScalePercent;
            var (fx, fy, fw, fh) = ToCanvas(r.FrameMm, r);
            g.CenterXEpx = fx + fw / 2;
            g.CenterYEpx = fy + fh / 2;
            return true;
        }
        // An element gesture needs an element, an edit variant and that element in the current
        // preview; otherwise nothing is dragged.
        if (g.Element is { } el && EditVariant is { } variant && FindElementIn(r, el.Name) is { } pe)
        {
            g.Variant = variant;
            // Without a stored edit, the element's Identity supplies the start offsets and size.
            var edit = _session.Draft.FindEdit(variant, el) ?? el.Identity;
            g.Dx0 = g.Dx = edit.DxTenthMm;
            g.Dy0 = g.Dy = edit.DyTenthMm;
            g.Size0 = g.Size = edit.Size;
            // Preview dot offsets are kept beside the tenth-mm values; UpdateOverlay shifts the
            // box by ShownDots minus StartDots.
            g.StartDotsX = g.ShownDotsX = pe.DxDots;
            g.StartDotsY = g.ShownDotsY = pe.DyDots;
            var sb = ShownBox(pe);
            var (ex, ey, ew, eh) = ToCanvas(sb, r);
            g.CenterXEpx = ex + ew / 2;
            g.CenterYEpx = ey + eh / 2;
            // Converts the QR module size from dots to mm (4 dots at 8 dots/mm is 0.5); non-QR
            // elements get 0.
            g.ModuleMm = pe.QrModuleDots is { } m ? m / r.DotsPerMm : 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only when a result exists, the draft it was made from matches the session's draft by
    /// EditorSession.SameSet, and its sample equals CurrentSample; Nullable.Equals treats two nulls
    /// as equal.
    /// </summary>
    private bool ResultIsCurrent() =>
        _result is not null && _session is not null && _resultDraft is not null
        && EditorSession.SameSet(_resultDraft, _session.Draft)
        && Nullable.Equals(_resultSample, CurrentSample);
}
