/*
 * Turns mouse gestures, keyboard nudges, size steps, resets and undo/redo into edits on the
 * editing session's draft label set. A drag starts only after a small move, then snapshots the
 * draft. Each later move rebuilds the edit from that snapshot and shows a locally shifted or
 * scaled raster, so the preview keeps up without waiting for a render. Element moves are first
 * checked against the labeling area and the other elements, and a stop sets a warning key.
 * Committed changes go through AfterChange, and element edits also queue a background settle that
 * renders the other variants and writes any clamped offsets back into the draft. Background
 * results come back through the dispatcher queue and are parked while a gesture is active.
 */
using System.Drawing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;
using WinRT.Interop;

namespace pridevio.Windows.LabelEditor;

/// <summary>Every command works on the selection: the frame when nothing is
/// selected, else the selected element.</summary>
public sealed partial class LabelEditorView : UserControl
{
    /// <summary>Move from the pixel layer; does nothing without a gesture in progress.</summary>
    internal void GestureMove(double x, double y, bool ctrl, bool shift)
    {
        var g = _gesture;
        if (g == null || _session == null || _ctx == null || g.Start == null) return;
        // The latest pointer position is stored even while the move still counts as a click.
        g.X = x; g.Y = y;

        if (!g.Started)
        {
            // A move within the small threshold of the press point keeps the gesture unstarted, so
            // a plain click still reaches FinishGesture as a selection.
            if (EditorGeometry.IsClick(x - g.X0, y - g.Y0, 4))
                return; // still a click
            // Don't start editing a stale base while a render is still pending.
            if (!ResultIsCurrent() && (_renderBusy || _renderPending)) return;
            // A gesture armed on an older result is rebased on the current one; with no result, or
            // when rebasing fails, the gesture is dropped and capture released rather than editing
            // from mismatched geometry.
            if (!ReferenceEquals(g.Start, _result) && (_result == null || !SetGestureStart(g, _result)))
            {
                _gesture = null;
                ReleaseCapture();
                UpdateOverlay();
                return;
            }
            // Before is taken ahead of BeginGesture and every move rebuilds the edit from it, so
            // successive moves replace each other instead of adding up.
            g.Started = true;
            g.Before = _session.Draft;
            _session.BeginGesture();
            _stopMessage = null;
            _otherStop = null;

            // Sprites are requested once per gesture and only for element kinds; frame kinds work
            // from the base raster alone.
            if (g.Kind is GestureKind.Element or GestureKind.ElementSize) LoadSprites(g);
        }

        var cur = g.Start!;
        double dotsPerMm = cur.DotsPerMm;
        // A non-positive fit scale falls back to 1 to avoid dividing by zero. Example: 40 px at
        // zoom 2 and 8 dots/mm gives 40 / 2 / 8 = 2.5 mm.
        double zoom = _fit.Scale > 0 ? _fit.Scale : 1.0;
        double dmmX = (x - g.X0) / zoom / dotsPerMm, dmmY = (y - g.Y0) / zoom / dotsPerMm;

        switch (g.Kind)
        {
            case GestureKind.Frame:
            {
                (g.Dx, g.Dy) = EditorGeometry.DragShift(g.Dx0, g.Dy0, dmmX, dmmY, ctrl, shift, 50);
                ApplyFrame(g.Dx, g.Dy, g.Size0);
                // Base already shows the start offset, so the preview shifts it only by the change
                // since the gesture began, converted to dots.
                int ddxDots = EditorGeometry.TenthToDots(g.Dx - g.Dx0, (float)dotsPerMm);
                int ddyDots = EditorGeometry.TenthToDots(g.Dy - g.Dy0, (float)dotsPerMm);
                ShowGestureRaster(g, EditorGeometry.ShiftRaster(g.Base, g.W, g.H, ddxDots, ddyDots));
                break;
            }
            case GestureKind.FrameSize:
            {
                // The frame scale percent is derived from handle travel relative to the frame
                // centre and kept within 80..110 in steps of 1.
                g.Size = EditorGeometry.ResizeFromHandle(g.Size0, g.CenterXEpx, g.CenterYEpx,
                    g.X0, g.Y0, x, y, 80, 110, 1, 100);
                ApplyFrame(g.Dx0, g.Dy0, g.Size);
                var (cxD, cyD) = _fit.ToDots(g.CenterXEpx, g.CenterYEpx);
                // Example: a start of 100 and a current 105 give a ratio of 1.05, applied around
                // the frame centre in dots; the null means no background layer under the scaled
                // base.
                double r = (double)g.Size / g.Size0;
                ShowGestureRaster(g, EditorGeometry.ScaleSprite(g.Base, g.W, g.H, cxD, cyD, r, null));
                break;
            }
            case GestureKind.Element:
            {
                var e = g.Element;
                if (e == null) break;
                (int rdx, int rdy) = EditorGeometry.DragShift(g.Dx0, g.Dy0, dmmX, dmmY, ctrl, shift, 100);
                // Stops are resolved in dots against the committed result's elements and the
                // labeling area; the result holds possibly clamped dot offsets and a Clamp key
                // naming what stopped the element.
                var stop = EditorGeometry.ResolveStop(StopElements(cur), e.Name,
                    EditorGeometry.TenthToDots(rdx, (float)dotsPerMm),
                    EditorGeometry.TenthToDots(rdy, (float)dotsPerMm), ClampMm(cur),
                    (float)dotsPerMm);
                if (stop.Clamp != null)
                {
                    // Only an axis whose dots were changed by the stop is converted back to
                    // tenth-mm with the ctrl-dependent step, so a free axis keeps its exact
                    // dragged value.
                    int step = EditorGeometry.ShiftStep(ctrl);
                    if (stop.DxDots != EditorGeometry.TenthToDots(rdx, (float)dotsPerMm))
                        rdx = EditorGeometry.StopToTenth(stop.DxDots, (float)dotsPerMm, step);
                    if (stop.DyDots != EditorGeometry.TenthToDots(rdy, (float)dotsPerMm))
                        rdy = EditorGeometry.StopToTenth(stop.DyDots, (float)dotsPerMm, step);
                    // A clamp key containing "qr" gives the near-QR warning; any other key is
                    // reported as an edge stop.
                    _stopMessage = stop.Clamp.Contains("qr", StringComparison.Ordinal)
                        ? "LabelEditor_WarnQrNear" : "LabelEditor_WarnEdge";
                }
                g.StopClamp = stop.Clamp;
                g.Dx = rdx; g.Dy = rdy;
                // The shown dot offsets drive the sprite offset in RedrawSprites, so the preview
                // matches the clamped position rather than the raw pointer.
                g.ShownDotsX = EditorGeometry.TenthToDots(rdx, (float)dotsPerMm);
                g.ShownDotsY = EditorGeometry.TenthToDots(rdy, (float)dotsPerMm);
                // The edit is always rebuilt from the pre-gesture set; the current draft is used
                // only when no snapshot exists.
                ApplyElementEdit(g.Before ?? _session.Draft, g.Variant, e, rdx, rdy, g.Size0);
                RedrawSprites(g);
                break;
            }
            case GestureKind.ElementSize:
            {
                var e = g.Element;
                if (e == null) break;
                // The QR resize works through its module size; other elements are sized within
                // their own min, max, step and identity size.
                g.Size = ReferenceEquals(e, LabelElement.Qr)
                    ? EditorGeometry.ResizeQrFromHandle(g.Size0, g.ModuleMm, g.CenterXEpx, g.CenterYEpx,
                        g.X0, g.Y0, x, y, e.MinSize, e.MaxSize)
                    : EditorGeometry.ResizeFromHandle(g.Size0, g.CenterXEpx, g.CenterYEpx,
                        g.X0, g.Y0, x, y, e.MinSize, e.MaxSize, e.SizeStep, e.IdentitySize);
                // A resize keeps the offsets the element had when the gesture started.
                ApplyElementEdit(g.Before ?? _session.Draft, g.Variant, e, g.Dx0, g.Dy0, g.Size);
                RedrawSprites(g);
                break;
            }
        }

        // Panel, overlay and warnings refresh on every move so the numbers follow the pointer.
        UpdatePanel();
        UpdateOverlay();
        UpdateWarnings();
    }

    /// <summary>The gesture's pointer was released; <paramref name="commit"/> false
    /// cancels the gesture.</summary>
    internal void GestureEnd(bool commit)
    {
        var g = _gesture;
        if (g == null || _session == null) return;
        // Clearing the gesture first means the parked settle rerun below is not parked again by
        // the gesture check in ScheduleOtherSettle.
        _gesture = null;

        FinishGesture(g, commit);

        // other-variant settle parked until the gesture ended
        if (_othersRetry is { } r && r.Element is { } e)
            ScheduleOtherSettle(r.Key, e);
        if (_modeRecheckPending) RecheckPrintMode();
    }

    void FinishGesture(Gesture g, bool commit)
    {
        if (_session == null) return;
        // An unstarted gesture was a click: the draft was never touched, so a committed click on
        // the frame with an element hit only selects that element.
        if (!g.Started)
        {
            if (commit && g.Kind == GestureKind.Frame && g.ClickHit is { } hit)
            {
                Select(hit);
                return;
            }
            UpdateOverlay();
            return;
        }

        bool frameChanged = g.Kind is GestureKind.Frame or GestureKind.FrameSize;

        if (!commit)
        {
            // Cancelling leaves the draft to the session and puts the committed raster back over
            // the gesture preview before asking for a fresh render.
            _session.CancelGesture();
            _stopMessage = null;
            if (_result != null) ShowRaster(_result.Bgra, _result.WidthDots, _result.HeightDots);
            UpdatePanel();
            UpdateOverlay();
            UpdateWarnings();
            RequestRender();
            return;
        }

        _session.EndGesture();

        // Element edits queue a settle for their variant. Frame edits instead set _settleFrame
        // with the sign of the scale change: 100 to 104 gives 1, a shrink gives -1, a pure move
        // gives 0.
        if (g.Element is { } e && !frameChanged) SettleLater(g.Variant, e);
        if (frameChanged)
        {
            _settleFrame = true;
            _settleFrameDirection = Math.Sign(g.Size - g.Size0);
        }

        AfterChange(frameChanged);
    }

    void ShowGestureRaster(Gesture g, byte[] raster)
    {
        _shown = raster; _shownW = g.W; _shownH = g.H;
        LabelEditorCanvas.SetRaster(raster, g.W, g.H, _fit);
    }

    /// <summary>Lazily fetch the element-hidden / only-element sprites for the live
    /// recomposition. Without them the gesture keeps its committed pixels; the
    /// stop prediction and the edit itself work regardless.</summary>
    void LoadSprites(Gesture g)
    {
        var e = g.Element;
        if (e == null || CurrentSample is not { } sample || _session == null || _ctx == null) return;
        // Both previews are built from the draft as it stands at gesture start: one with the
        // element hidden, one with only the element.
        var drawn = _session.Draft;
        var hidden = BuildRequest(sample, drawn, e.Name, null);
        var only = BuildRequest(sample, drawn, null, e.Name);
        var print = _ctx.Print;
        Task.Run(() => (print.RenderLabelPreview(hidden), print.RenderLabelPreview(only)))
            .ContinueWith(t =>
            {
                // A faulted or cancelled render is dropped silently and the gesture keeps its
                // committed pixels.
                if (t.Status != TaskStatus.RanToCompletion) return;
                (var h, var o) = t.Result;
                _dq.TryEnqueue(() =>
                {
                    // Results are ignored once this gesture has ended or been replaced, and when
                    // their size differs from the gesture raster, since composing assumes matching
                    // W by H buffers.
                    if (!ReferenceEquals(_gesture, g)) return;
                    if (h == null || o == null || h.WidthDots != g.W || h.HeightDots != g.H
                        || o.WidthDots != g.W || o.HeightDots != g.H) return;
                    g.Hidden = h.Bgra; g.Only = o.Bgra;
                    RedrawSprites(g);
                });
            }, TaskScheduler.Default);
    }

    void RedrawSprites(Gesture g)
    {
        // Nothing is drawn until both sprites have arrived.
        if (g.Hidden == null || g.Only == null) return;
        if (g.Kind == GestureKind.Element)
        {
            // The offset is the shown dots minus the dots at gesture start; example: start 12,
            // shown 20 moves the sprite 8 dots over the hidden background.
            var off = (dx: g.ShownDotsX - g.StartDotsX, dy: g.ShownDotsY - g.StartDotsY);
            ShowGestureRaster(g, EditorGeometry.Compose(g.Hidden, g.Only, g.W, g.H, off.dx, off.dy));
        }
        else if (g.Kind == GestureKind.ElementSize)
        {
            var (cxD, cyD) = _fit.ToDots(g.CenterXEpx, g.CenterYEpx);
            double ratio = SizeRatio(g);
            // For a resize, the only-element sprite is scaled around its centre and laid over the
            // element-hidden raster.
            ShowGestureRaster(g, EditorGeometry.ScaleSprite(g.Only, g.W, g.H, cxD, cyD, ratio, g.Hidden));
        }
    }

    /// <summary>Printed-size ratio for a size gesture: size ratio for text, module edge
    /// for the qr.</summary>
    static double SizeRatio(Gesture g)
    {
        if (ReferenceEquals(g.Element, LabelElement.Qr))
        {
            // The negated test also returns 1 for a NaN module. Example: module 0.5 mm and a size
            // change of +2 gives 0.5 + 0.25 = 0.75, so the ratio is 1.5, never below 0.1.
            if (!(g.ModuleMm > 0)) return 1.0;
            double module = g.ModuleMm + (g.Size - g.Size0) * 0.125;
            return Math.Max(0.1, module / g.ModuleMm);
        }
        // Text example: 12 to 18 gives 1.5; a non-positive start size gives 1.
        return g.Size0 <= 0 ? 1.0 : (double)g.Size / g.Size0;
    }

    /// <summary>The settled result as stop elements, offsets stripped so clamping runs
    /// in committed dots.</summary>
    static List<EditorGeometry.StopElement> StopElements(LabelPreviewResult r)
    {
        var list = new List<EditorGeometry.StopElement>(r.Elements.Count);
        foreach (var e in r.Elements)
        {
            var model = LabelElement.Find(e.Id);
            // Ids not known to LabelElement are left out of stop checks.
            if (model == null) continue;
            bool isQr = ReferenceEquals(model, LabelElement.Qr);
            var finalMm = e.FinalMm;
            // RectangleF is a struct, so this shifts only the local copy back by the drawn offset;
            // example: 16 dots at 8 dots/mm moves it 2 mm left.
            finalMm.Offset(-e.DxDots / r.DotsPerMm, -e.DyDots / r.DotsPerMm);
            // The QR is measured from its automatic rectangle at identity size; other elements use
            // their final rectangle and current size.
            RectangleF baseMm = isQr ? e.AutoMm : finalMm;
            int size = isQr ? model.IdentitySize : e.Size;
            list.Add(new EditorGeometry.StopElement(e.Id, e.AutoMm, baseMm, e.Edited, e.DxDots, e.DyDots, size));
        }
        return list;
    }

    /// <summary>The labeling-area rectangle in mm: the frame clipped to the label, or
    /// the whole label when they don't overlap.</summary>
    RectangleF ClampMm(LabelPreviewResult r)
    {
        // Landscape swaps width and height; with no context both are 0 and the resulting rectangle
        // is empty.
        float wMm = _ctx == null ? 0 : (_ctx.Landscape ? _ctx.HeightMm : _ctx.WidthMm);
        float hMm = _ctx == null ? 0 : (_ctx.Landscape ? _ctx.WidthMm : _ctx.HeightMm);
        var pixel = new RectangleF(0, 0, wMm, hMm);
        var clipped = RectangleF.Intersect(r.FrameMm, pixel);
        // A frame that misses the label entirely falls back to the whole label.
        return clipped.Width > 0 && clipped.Height > 0 ? clipped : pixel;
    }

    /// <summary>Right-click menu. A right-click on an element selects it first, so
    /// Reset acts on what was clicked.</summary>
    void ShowContextMenu(double px, double py)
    {
        // No menu during a gesture, while a question is open or before any result exists.
        if (_result == null || _gesture != null || QuestionOpen) return;
        var hit = EditorGeometry.HitTest(HitBoxes(_result), px, py, 32);
        // A miss keeps the current selection, so Reset then acts on that.
        if (hit != null) Select(hit);
        var flyout = new MenuFlyout();
        var reset = new MenuFlyoutItem { Text = T("LabelEditor_Reset") };
        reset.Click += (_, _) => ResetSelected();
        var all = new MenuFlyoutItem { Text = T("LabelEditor_ResetAll") };
        all.Click += (_, _) => ResetAll();
        flyout.Items.Add(reset);
        flyout.Items.Add(all);
        flyout.ShowAt(LabelEditorCanvas, new global::Windows.Foundation.Point(px, py));
    }

    void ApplyFrame(int shownDx, int shownDy, int scale)
    {
        if (_session == null || _ctx == null) return;
        // Shown offsets are converted to stored ones through the Rotate180 flag, so a rotated
        // label stores what the user saw.
        var frame = LabelFrame.Create(EditorGeometry.FrameStored(shownDx, _ctx.Rotate180),
            EditorGeometry.FrameStored(shownDy, _ctx.Rotate180), scale);
        _session.Apply(_session.Draft.WithFrame(frame, _ctx.PrinterName));
    }

    void ApplyElementEdit(LabelSet before, LabelVariantKey variant, LabelElement element,
        int dx, int dy, int size)
    {
        if (_session == null) return;
        // The edit is normalized first; in all-variants mode Spread carries the change from before
        // to after on to the variants OtherVariants returns.
        var after = before.WithEdit(variant, element, element.Normalize(dx, dy, size));
        if (_allVariants)
            after = EditorSession.Spread(before, after, variant, element, OtherVariants(variant, element));
        _session.Apply(after);
    }

    /// <summary>Gesture-end settle for the edited variant; in spread mode the other
    /// variants are settled too.</summary>
    internal void SettleLater(LabelVariantKey variant, LabelElement element, bool spread = false)
    {
        // _settle records the edited variant and element; the other variants are settled only in
        // all-variants mode or when spread is asked for.
        _settle = (variant, element);
        if (_allVariants || spread) ScheduleOtherSettle(variant, element);
    }

    void ScheduleOtherSettle(LabelVariantKey variant, LabelElement element, bool again = false)
    {
        // A running settle is cancelled and its parked retry dropped, so only the newest request
        // can apply.
        _othersCts?.Cancel();
        _othersCts?.Dispose();
        _othersCts = null;
        _othersBusy = false;
        _othersRetry = null;
        // A rerun keeps the current other-variant warning so it does not flicker while the rerun
        // is pending.
        if (!again) _otherStop = null;
        if (_ctx == null || _session == null) return;
        var drawn = _session.Draft;
        var requests = new List<(LabelVariantKey V, LabelPreviewRequest R)>();
        foreach (var tile in _tiles)
        {
            // Skips the edited variant, tiles without samples, variants with no edits and repeated
            // variants, leaving one request per variant built from its first sample.
            if (tile.Variant == variant || tile.Samples.Count == 0 || !drawn.HasEditsFor(tile.Variant)) continue;
            if (requests.Any(r => r.V == tile.Variant)) continue;
            requests.Add((tile.Variant, BuildRequest(tile.Samples[0], drawn, null, null)));
        }
        if (requests.Count == 0) return;
        // Linked to the view lifetime token, so teardown cancels the settle too.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _othersCts = cts;
        _othersBusy = true;
        var print = _ctx.Print;
        Task.Run(() =>
        {
            var results = new List<(LabelVariantKey V, LabelPreviewResult R)>(requests.Count);
            foreach ((var v, var pr) in requests)
            {
                // Cancellation is checked between renders, and a cancelled run never posts
                // anything.
                if (cts.IsCancellationRequested) return;
                results.Add((v, print.RenderLabelPreview(pr)));
            }
            _dq.TryEnqueue(() =>
            {
                // Checked again on the UI thread, since cancel can happen after the post was
                // queued.
                if (cts.IsCancellationRequested) return;
                _othersBusy = false;
                if (_gesture != null)          // never redraw under a mouse button
                {
                    _othersRetry = (variant, element);
                    return;
                }
                // The draft the renders came from goes along so the apply step can tell whether
                // the user has moved on.
                ApplyOtherSettle(variant, drawn, element, results);
            });
        }, cts.Token);
    }

    void ApplyOtherSettle(LabelVariantKey edited, LabelSet drawn, LabelElement element,
        IReadOnlyList<(LabelVariantKey V, LabelPreviewResult R)> results)
    {
        if (_session == null) return;
        var after = _session.Draft;
        bool changed = false, restart = false;
        (LabelVariantKey V, string Key)? stop = null;
        foreach ((var variant, var result) in results)
        {
            // Results whose variant key does not match the request are ignored.
            if (result == null || !string.Equals(result.VariantKey, variant.ToString(), StringComparison.Ordinal))
                continue;
            // the user may have moved on while this was in flight: a spurious
            // clamp counted against a newer frame would shrink their frame edit
            if (drawn.Frame != after.Frame || !EditorSession.SameVariantEdits(drawn, after, variant))
            {
                // The variant is skipped and the whole settle is run again at the end from the
                // newer draft.
                restart = true;
                continue;
            }
            // For every known element with an edit whose render reports a clamp, SettleEdit turns
            // the clamp into stored offsets and size, and only a normalized edit that differs
            // changes the draft.
            foreach (var m in LabelElement.Known)
            {
                var o = after.FindEdit(variant, m);
                if (o == null) continue;
                var p = FindElementIn(result, m.Name);
                if (p?.Clamp is not { } kind) continue;
                (var rdx, var rdy, var size) = EditorGeometry.SettleEdit(o.DxTenthMm, o.DyTenthMm, o.Size, kind,
                    p.DxDots, p.DyDots, p.Size, result.DotsPerMm);
                var settled = m.Normalize(rdx, rdy, size);
                if (settled != o) { after = after.WithEdit(variant, m, settled); changed = true; }
                // Only a clamp on the edited element produces a message, and the first variant
                // found wins.
                if (ReferenceEquals(m, element))
                    stop ??= (variant, kind.Contains("qr", StringComparison.Ordinal)
                        ? "LabelEditor_OtherStopQr" : "LabelEditor_OtherStopEdge");
            }
        }
        if (changed)
        {
            AmendDraft(after);
            UpdateTiles();
            ScheduleThumbnails();
            UpdateBottom();
        }
        // On a restart the previous message is kept until the rerun decides.
        if (stop is { } s)
            _otherStop = (s.V, element, s.Key);
        else if (!restart)
            _otherStop = null;
        UpdateWarnings();
        if (restart) ScheduleOtherSettle(edited, element, again: true);
    }

    /// <summary>Everything that follows a committed change: panel, bars, render,
    /// tiles, thumbnails and warnings.</summary>
    void AfterChange(bool frameChanged)
    {
        UpdatePanel();
        UpdateBars();
        UpdateBottom();
        _wideNumber = null;
        RequestRender();
        UpdateTiles();
        ScheduleThumbnails();
        ScheduleSampleCheck();
        UpdateWarnings();
        // Only frame changes start a variant search.
        if (frameChanged) SearchVariantsAsync(false);
    }

    /// <summary>One keyboard nudge (also the hold-repeat).</summary>
    internal void Nudge(int dirX, int dirY, bool ctrl, bool shift)
    {
        if (_session == null || _ctx == null || _gesture != null || QuestionOpen) return;
        _stopMessage = null;
        // With nothing selected the frame is nudged in shown coordinates; a held repeat passes
        // frameChanged false, so AfterChange skips the variant search for those steps.
        if (_selected == null)
        {
            var f = _session.Draft.Frame;
            int dx = EditorGeometry.FrameShown(f.DxTenthMm, _ctx.Rotate180);
            int dy = EditorGeometry.FrameShown(f.DyTenthMm, _ctx.Rotate180);
            (int nx, int ny) = EditorGeometry.KeyShift(dx, dy, dirX, dirY, ctrl, shift, 50);
            ApplyFrame(nx, ny, f.ScalePercent);
            _settleFrame = true;
            _settleFrameDirection = 0;
            AfterChange(frameChanged: !_repeatHeld);
            return;
        }
        if (EditVariant is not { } v || _result == null) return;
        var element = _selected;
        // An element without an edit in this variant starts from its identity edit.
        var o = _session.Draft.FindEdit(v, element) ?? element.Identity;
        (int rdx, int rdy) = EditorGeometry.KeyShift(o.DxTenthMm, o.DyTenthMm, dirX, dirY, ctrl, shift, 100);
        float dotsPerMm = _result.DotsPerMm;
        var stop = EditorGeometry.ResolveStop(StopElements(_result), element.Name,
            EditorGeometry.TenthToDots(rdx, dotsPerMm), EditorGeometry.TenthToDots(rdy, dotsPerMm), ClampMm(_result),
            dotsPerMm);
        if (stop.Clamp != null)
        {
            // Keyboard stops convert back with a step of 1, whereas the drag uses the
            // ctrl-dependent step.
            if (stop.DxDots != EditorGeometry.TenthToDots(rdx, dotsPerMm))
                rdx = EditorGeometry.StopToTenth(stop.DxDots, dotsPerMm, 1);
            if (stop.DyDots != EditorGeometry.TenthToDots(rdy, dotsPerMm))
                rdy = EditorGeometry.StopToTenth(stop.DyDots, dotsPerMm, 1);
            _stopMessage = stop.Clamp.Contains("qr", StringComparison.Ordinal)
                ? "LabelEditor_WarnQrNear" : "LabelEditor_WarnEdge";
        }
        // Each nudge applies to the current draft and is its own change.
        ApplyElementEdit(_session.Draft, v, element, rdx, rdy, o.Size);
        SettleLater(v, element);
        AfterChange(frameChanged: false);
    }

    /// <summary>+/- step on the selection; qr shrink stops at a two-dot module.</summary>
    internal void StepSizeOfSelected(int steps)
    {
        if (_session == null || _ctx == null || steps == 0 || QuestionOpen) return;
        _stopMessage = null;
        if (_selected == null)
        {
            var f = _session.Draft.Frame;
            // The frame scale steps within 80..110 by 1, and the settle direction is the sign of
            // steps.
            int scale = EditorGeometry.StepSize(f.ScalePercent, steps, 80, 110, 1);
            ApplyFrame(EditorGeometry.FrameShown(f.DxTenthMm, _ctx.Rotate180),
                EditorGeometry.FrameShown(f.DyTenthMm, _ctx.Rotate180), scale);
            _settleFrame = true;
            _settleFrameDirection = Math.Sign(steps);
            AfterChange(frameChanged: !_repeatHeld);
            return;
        }
        if (EditVariant is not { } v) return;
        var element = _selected;
        var o = _session.Draft.FindEdit(v, element) ?? element.Identity;
        if (ReferenceEquals(element, LabelElement.Qr) && steps < 0)
        {
            // Shrinking is refused only when the module size is known and at most 2 dots; an
            // unknown module does not block it.
            int? module = FindElement(element.Name)?.QrModuleDots;
            if (module is <= 2) { _stopMessage = "LabelEditor_WarnQrMin"; UpdateWarnings(); return; }
        }
        int size = EditorGeometry.StepSize(o.Size, steps, element.MinSize, element.MaxSize, element.SizeStep);
        ApplyElementEdit(_session.Draft, v, element, o.DxTenthMm, o.DyTenthMm, size);
        SettleLater(v, element);
        AfterChange(frameChanged: false);
    }

    internal void ResetSelected()
    {
        if (_session == null || _ctx == null || QuestionOpen) return;
        _stopMessage = null;
        _otherStop = null;
        if (_selected == null)
        {
            // Resetting the frame restores the identity frame and leaves element edits in place.
            _session.Apply(_session.Draft.WithFrame(LabelFrame.Identity));
            AfterChange(frameChanged: true);
            return;
        }
        if (EditVariant is not { } v) return;
        // EditTargets gives the edited variant, plus the other variants when all-variants mode is
        // on.
        _session.Apply(EditorSession.ResetIn(_session.Draft, _selected, EditTargets(v, _selected)));
        AfterChange(frameChanged: false);
    }

    System.Collections.Generic.List<LabelVariantKey> EditTargets(LabelVariantKey variant, LabelElement element)
    {
        var targets = new System.Collections.Generic.List<LabelVariantKey> { variant };
        if (_allVariants) targets.AddRange(OtherVariants(variant, element));
        return targets;
    }

    internal void ResetAll()
    {
        if (_session == null || QuestionOpen) return;
        _stopMessage = null;
        ForgetOtherStop();
        // The empty set drops the frame and every element edit, so the change counts as a frame
        // change.
        _session.Apply(LabelSet.Empty);
        AfterChange(frameChanged: true);
    }

    internal void UndoStep()
    {
        if (_session == null || _gesture != null || QuestionOpen) return;
        // The frame is compared before and after the step, so an undo that changed only element
        // edits skips the variant search.
        var before = _session.Draft.Frame;
        if (_session.Undo())
        {
            _stopMessage = null;
            ForgetOtherStop();
            AfterChange(frameChanged: _session.Draft.Frame != before);
        }
    }

    internal void RedoStep()
    {
        if (_session == null || _gesture != null || QuestionOpen) return;
        // Redo uses the same frame comparison as undo to decide whether the variant search runs.
        var before = _session.Draft.Frame;
        if (_session.Redo())
        {
            _stopMessage = null;
            ForgetOtherStop();
            AfterChange(frameChanged: _session.Draft.Frame != before);
        }
    }
}
