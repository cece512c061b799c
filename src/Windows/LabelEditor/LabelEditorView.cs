/*
 * Runs the label editor's variant strip and preview. Tiles are built as buttons with thumbnails,
 * and choosing a tile or stepping samples resets the per-tile state and asks for a render.
 * RequestRender feeds a single RenderLoopAsync, which waits out a short throttle, renders on the
 * thread pool and hands only the newest result to OnRendered. OnRendered stores that result, shows
 * the raster and lets Settle amend the draft after a clamped drag; each amendment requests another
 * render, which settles again. Thumbnails come from their own cancellable background pass. The
 * element bar is rebuilt from what each render drew, and _syncingChoice keeps programmatic
 * selection from echoing back.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;
using RectangleF = System.Drawing.RectangleF;

namespace pridevio.Windows.LabelEditor;

// The label editor: variant tiles with thumbnails, serialized rendering off the UI thread
// (one in flight, last value wins), edge-stop settling, and the element choice.
public sealed partial class LabelEditorView : UserControl
{
    /// <summary>
    /// The tooltip text is also the automation name, so it is the tile's spoken label. An already
    /// rendered bitmap is reused, and the Image is registered under its index so that thumbnails
    /// arriving later can replace its source.
    /// </summary>
    private Button BuildTile(int index, VariantCatalog.Tile tile)
    {
        var name = VariantCatalog.Title(tile.Variant, T);
        var examples = VariantCatalog.Examples(tile, T, _sweepDone);
        // True only when a session exists and its draft holds edits for this variant; with no
        // session the tile gets no changed note and no badge.
        var changed = _session?.Draft.HasEditsFor(tile.Variant) == true;
        var extras = new List<string>();
        if (tile.NoQrNote) extras.Add(T("LabelEditor_VariantNoQrNote"));
        if (changed) extras.Add(T("LabelEditor_VariantChanged"));
        if (tile.Rare) extras.Add(T("LabelEditor_VariantRare"));
        // For example, name "A", examples "1, 2" and only the changed note gives "A. 1, 2 · "
        // followed by that note; with no extras it is just "A. 1, 2".
        var tooltip = name + ". " + examples + (extras.Count == 0 ? "" : " · " + string.Join(" · ", extras));

        // 88 by 52 is the logical box that ScheduleThumbnails and OnRendered scale by the
        // rasterization scale, so rendered thumbnails fit it exactly.
        var thumb = new Image { Width = 88, Height = 52, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        if (_tileBitmaps.TryGetValue(index, out var existing)) thumb.Source = existing;
        // Registering replaces any Image left from an earlier build of the same index, so late
        // thumbnails update the visible tile.
        _tileImages[index] = thumb;
        // The thumbnail always sits on white paper, whatever the theme.
        var paper = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = ThemeBrush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = thumb
        };
        var example = new TextBlock
        {
            Text = VariantCatalog.ExampleNumbers(tile, _sweepDone),
            FontSize = 12, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrush("TextFillColorSecondaryBrush")
        };
        var content = new StackPanel { Spacing = 4, Children = { paper, example } };
        var grid = new Grid();
        grid.Children.Add(content);
        // A changed-variant dot: a small badge in the corner, never added to the tile's content.
        if (changed)
            grid.Children.Add(new InfoBadge
            {
                Width = 8, Height = 8, MinWidth = 0, MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, -4, 0),
                IsHitTestVisible = false
            });

        var selected = index == _tileIndex;
        // The selected tile gets a 2-unit accent border; the others keep a 1-unit border.
        var border = selected ? 2 : 1;
        var button = new Button
        {
            Name = "LabelEditorTile_" + tile.Variant,  // explicit, so the automation tree and tests share one id
            Width = 104,
            Padding = new Thickness(8, 8, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalAlignment = VerticalAlignment.Stretch,  // all tiles share one height
            Content = grid,
            Tag = index,
            BorderThickness = new Thickness(border),
        };
        if (selected)
        {
            button.BorderBrush = ThemeBrush("AccentFillColorDefaultBrush");
            // Bringing the tile into view waits for Loaded so the button is in the visual tree,
            // and it jumps without animation.
            button.Loaded += (_, _) => button.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        }
        ToolTipService.SetToolTip(button, tooltip);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) =>
        {
            // A pointer click RETURNS focus to the canvas (so the arrow keys keep working) — but
            // never a Tab-highlit or a keyboard-reached one: that focus belongs to THAT control.
            var had = button.FocusState == FocusState.Pointer;
            SelectTile(index);
            if (had) LabelEditorCanvas.Focus(FocusState.Programmatic);
        };
        return button;
    }

    /// <summary>
    /// Ignored for an index out of range, during a gesture or while a question is open. It resets
    /// to the first sample, drops a selection the new variant does not allow and clears stop
    /// messages; _otherStop is cleared only if it belongs to this variant.
    /// </summary>
    internal void SelectTile(int index)
    {
        if (index < 0 || index >= _tiles.Count || _gesture is not null || QuestionOpen) return;
        _tileIndex = index;
        _sampleIndex = 0;
        if (_selected is not null && !_tiles[index].Variant.Allows(_selected)) _selected = null;
        _stopMessage = null;
        _wideNumber = null;
        if (_otherStop is { } os && os.Key == _tiles[index].Variant) _otherStop = null;
        UpdateTiles();
        RequestRender();
        ScheduleThumbnails();
        ScheduleSampleCheck();
        UpdateWarnings();
    }

    internal void StepSample(int step)
    {
        var count = CurrentTile?.Samples.Count ?? 0;
        // With zero or one sample there is nothing to step through.
        if (count <= 1 || _gesture is not null) return;
        // C# % keeps the sign of the dividend, so count is added before the second modulo: with
        // count 3, index 0 and step -1, (-1 % 3 + 3) % 3 = 2, which wraps to the last sample.
        _sampleIndex = ((_sampleIndex + step) % count + count) % count;
        _stopMessage = null;
        RequestRender();
    }

    // The accessible sample reader: shows the current tile's sample with exactly this number.
    // Returns false when the number is not a sample of this tile.
    internal bool ShowSample(string number)
    {
        // Numbers compare ordinally, and the first matching sample wins when numbers repeat.
        var tile = CurrentTile;
        if (tile is null) return false;
        for (var i = 0; i < tile.Samples.Count; i++)
            if (string.Equals(tile.Samples[i].Number, number, StringComparison.Ordinal))
            { _sampleIndex = i; RequestRender(); return true; }
        return false;
    }

    // Tile thumbnails render OFF the UI thread, one candidate at a time in order, cancelled when
    // they are rescheduled; each lands as its own render finishes.
    private void ScheduleThumbnails()
    {
        // Nothing is done without a context or session, or when there is at most one tile.
        if (_ctx is null || _session is null || _tiles.Count <= 1) return;
        _thumbCts?.Cancel();
        _thumbCts?.Dispose();
        // The new source is linked to _life, so tearing down the view also stops the pass, and the
        // previous pass is cancelled first.
        var cts = _thumbCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        // The tiles list and draft are captured as snapshots so the background loop never reads
        // fields that the UI thread may replace.
        var tiles = _tiles;
        var draft = _session.Draft;
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        // At scale 1.5 the target is 132 by 78 pixels.
        var maxW = (int)Math.Ceiling(88 * scale);
        var maxH = (int)Math.Ceiling(52 * scale);
        // Requests are built here on the UI thread from each tile's first sample; tiles with no
        // samples get null and are skipped.
        var requests = tiles.Select(tile =>
            tile.Samples.Count == 0 ? null : BuildRequest(tile.Samples[0], draft)).ToArray();
        var print = _ctx.Print;
        _ = Task.Run(() =>
        {
            for (var i = 0; i < requests.Length; i++)
            {
                // Cancellation is checked only between renders; a render already running finishes,
                // and the dispatcher check below drops its result.
                if (cts.IsCancellationRequested) return;
                var request = requests[i];
                if (request is null) continue;
                var print2 = print.RenderLabelPreview(request);
                if (print2 is null) continue;
                var (bgra, w, h) = EditorGeometry.Thumbnail(print2.Bgra, print2.WidthDots, print2.HeightDots, maxW, maxH);
                var index = i;
                _dq.TryEnqueue(() =>
                {
                    // If _tiles has been replaced since scheduling, this index may belong to a
                    // different tile, so the result is dropped.
                    if (cts.IsCancellationRequested || !ReferenceEquals(tiles, _tiles)) return;
                    SetTileImage(index, bgra, w, h);
                });
            }
        }, cts.Token);
    }

    /// <summary>
    /// The bgra array must hold w × h × 4 bytes. Invalidate makes the bitmap redraw after the copy,
    /// and the cached bitmap lets rebuilt tiles reuse it.
    /// </summary>
    private void SetTileImage(int index, byte[] bgra, int w, int h)
    {
        var bitmap = new WriteableBitmap(w, h);
        bgra.CopyTo(bitmap.PixelBuffer);
        bitmap.Invalidate();
        _tileBitmaps[index] = bitmap;
        if (_tileImages.TryGetValue(index, out var image)) image.Source = bitmap;
    }

    // The one request this page renders with: the sample's number, the draft as the edits (none
    // when empty), the GDI dpi and margins, the element filters.
    private LabelPreviewRequest BuildRequest(VariantCatalog.SampleRef sample, LabelSet draft,
        string? hidden = null, string? only = null) => new(
        sample.Number, sample.Qr ? "NUMBERRIES:TEST" : null, _ctx.PrintDate, _acceptedAt,
        _ctx.Profile, _ctx.WidthMm, _ctx.HeightMm, _ctx.Landscape, _ctx.Rotate180,
        _ctx.Density, _ctx.Mode, draft.IsEmpty ? null : draft,
        hidden, only, _gdiDpi, _marginX, _marginY);

    // Serialized rendering: never two in flight; the pending value replaces any older one, and
    // the loop re-checks after each finish (so a render that finished stale starts again).
    private void RequestRender()
    {
        // Nothing can render without a context, a session and a current sample.
        if (_ctx is null || _session is null || CurrentSample is null) return;
        // The flag is set before the busy check, so a loop that is already running sees it on its
        // next pass instead of a second loop starting.
        _renderPending = true;
        if (!_renderBusy) _ = RenderLoopAsync();
    }

    /// <summary>
    /// Every await resumes on the UI thread, so the fields need no locking; _renderBusy keeps
    /// RequestRender from starting a second loop.
    /// </summary>
    private async Task RenderLoopAsync()
    {
        _renderBusy = true;
        try
        {
            while (_renderPending && !_life.IsCancellationRequested)
            {
                // The flag is cleared before state is read, so any request made during the delay
                // or the render sets it again and the loop runs once more.
                _renderPending = false;
                // For example, if the last render started 10 ms ago, the loop waits 23 ms; a zero
                // timestamp means nothing has rendered yet, so there is no wait.
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_lastRenderStart).TotalMilliseconds;
                if (_lastRenderStart != 0 && elapsed < 33)  // at most ~30 renders a second
                    await Task.Delay(TimeSpan.FromMilliseconds(33 - elapsed));
                // The sample, session or context may have gone away during the delay.
                if (CurrentSample is not { } probe || _session is null || _ctx is null) return;
                var draft = _session.Draft;
                var request = BuildRequest(probe, draft);
                _lastRenderStart = System.Diagnostics.Stopwatch.GetTimestamp();
                var print = _ctx.Print;
                var result = await Task.Run(() => print.RenderLabelPreview(request));
                if (_life.IsCancellationRequested) return;
                // A newer request makes this result stale, so it is discarded and the loop renders
                // again; a null result is also skipped.
                if (result is null || _renderPending) continue;
                if (_gesture?.Started == true) continue;  // the drag owns the canvas now
                OnRendered(result, draft, probe);
            }
        }
        finally { _renderBusy = false; }
    }

    /// <summary>
    /// The draft and sample are kept together with the result, so later code knows exactly which
    /// inputs produced these pixels.
    /// </summary>
    private void OnRendered(LabelPreviewResult result, LabelSet draft, VariantCatalog.SampleRef sample)
    {
        _result = result;
        _resultDraft = draft;
        _resultSample = sample;
        ShowRaster(result.Bgra, result.WidthDots, result.HeightDots);
        // A true result means the draft was amended and a new render requested, so panel and
        // overlay updates wait for that render.
        if (Settle()) return;  // the amended edit re-renders and settles again
        SyncElementChoice();
        UpdatePanel();
        UpdateOverlay();
        UpdateWarnings();
        // The selected tile's thumbnail follows the edit while its first sample is shown.
        if (_tileIndex >= 0 && CurrentSample is { } shown && CurrentTile is { Samples.Count: > 0 } tile &&
            string.Equals(tile.Samples[0].Number, shown.Number, StringComparison.Ordinal))
        {
            var s = XamlRoot?.RasterizationScale ?? 1.0;
            var (bgra, w, h) = EditorGeometry.Thumbnail(result.Bgra, result.WidthDots, result.HeightDots,
                (int)Math.Ceiling(88 * s), (int)Math.Ceiling(52 * s));
            SetTileImage(_tileIndex, bgra, w, h);
        }
    }

    // On an edge stop, motion past the edge keeps (and is clamped at) the element's own extreme —
    // one amended edit. A frame scale past the ink limit settles at the rendered scale. No snap.
    private bool Settle()
    {
        if (_result is null || _session is null || _ctx is null) return false;
        var amended = false;
        // A placement drag that hit a clamp settles at the element's extreme.
        if (_settle is { Key: var v, Element: { } e })
        {
            _settle = null;
            var draft = _session.Draft.FindEdit(v, e);
            var before = FindElement(e.Name);
            if (draft is not null && before?.Clamp is { } clamp && string.Equals(_result.VariantKey, v.ToString(), StringComparison.Ordinal))
            {
                var isQr = ReferenceEquals(e, LabelElement.Qr);
                var (dx, dy, size) = EditorGeometry.SettleEdit(
                    draft.DxTenthMm, draft.DyTenthMm, draft.Size, clamp,
                    before.DxDots, before.DyDots, before.Size, _result.DotsPerMm);
                // A clamp naming "qr" gives the near note; a size clamp on the QR element gives
                // larger when Size is positive and smaller otherwise; anything else gives the edge
                // note.
                _stopMessage = clamp.Contains("qr", StringComparison.Ordinal) ? "LabelEditor_WarnQrNear"
                    : isQr && clamp.Contains("size", StringComparison.Ordinal)
                        ? (draft.Size > 0 ? "LabelEditor_WarnQrLarger" : "LabelEditor_WarnQrSmaller")
                    : "LabelEditor_WarnEdge";
                var settled = e.Normalize(dx, dy, size);
                // The draft is amended only when the normalized edit differs, which ends the
                // settle, render, settle cycle once the values are stable.
                if (settled != draft)
                { AmendDraft(_session.Draft.WithEdit(v, e, settled)); amended = true; }
            }
        }
        // A frame scale drag: growing past the ink limit settles at the rendered frame scale.
        if (_settleFrame)
        {
            _settleFrame = false;
            var frame = _session.Draft.Frame;
            // This applies only to growth above 100% that the render clamped. The draft takes the
            // rendered scale with a floor of 100: asking for 130 and rendering at 112 gives 112,
            // and rendering at 95 gives 100.
            if (_result.FrameClamp is not null && frame.ScalePercent > 100 && _settleFrameDirection > 0)
            {
                _stopMessage = "LabelEditor_WarnFrameInk";
                var settled = Math.Max(100, _result.FrameScale);
                if (settled != frame.ScalePercent)
                { AmendDraft(_session.Draft.WithFrame(LabelFrame.Create(frame.DxTenthMm, frame.DyTenthMm, settled), _ctx.PrinterName)); amended = true; }
            }
            else if (FrameWarningKey(_result, frame) is { } key) _stopMessage = key;
        }
        if (amended)
        {
            // The panel and bars show the amended values at once, while the requested render
            // brings the pixels up to date.
            UpdatePanel(); UpdateBars(); RequestRender();
        }
        return amended;
    }

    // An amend that lands inside Test keeps Test: the tested draft follows, so the Print gate
    // reads this revision's own edits instead of asking for a fresh test.
    private void AmendDraft(LabelSet next)
    {
        if (_session is null) return;
        // Whether the view is on the test step is read before Amend; the tested revision and draft
        // then move to the amended ones.
        var wasTested = CurrentStep == 3;
        _session.Amend(next);
        if (wasTested) { _testedRevision = _session.Revision; _testedDraft = _session.Draft; }
    }

    // The frame's stop note: no room for it, or the QR guard (larger or smaller by its scale).
    private static string? FrameWarningKey(LabelPreviewResult r, LabelFrame frame)
    {
        // An "area" skip takes precedence over the QR notes.
        if (string.Equals(r.FrameSkip, "area", StringComparison.Ordinal)) return "LabelEditor_WarnFrameArea";
        if (r.FrameQr is not null || string.Equals(r.FrameSkip, "qr", StringComparison.Ordinal))
            return frame.ScalePercent >= 100 ? "LabelEditor_WarnQrLarger" : "LabelEditor_WarnQrSmaller";
        return null;
    }

    // A fresh page of pixels, fitted to the current editing surface.
    private void ShowRaster(byte[] bgra, int width, int height)
    {
        // The last pixels are kept so RefreshCanvas can refit them on resize without a new render.
        _shown = bgra;
        _shownW = width;
        _shownH = height;
        _fit = ComputeFit(width, height);
        LabelEditorCanvas.SetRaster(bgra, width, height, _fit);
    }

    private EditorGeometry.CanvasFit ComputeFit(int width, int height) =>
        EditorGeometry.Fit(LabelEditorCanvas.ActualWidth,
            LabelEditorCanvas.ActualHeight, width, height, XamlRoot?.RasterizationScale ?? 1.0,
            18.0, 4096);

    // The page resized and no new bitmap is coming: the fit follows the new surface size, and
    // ONLY a moved factor or scale re-creates the raster; otherwise it is just placed again.
    private void RefreshCanvas()
    {
        if (_shown is null) return;
        var fit = ComputeFit(_shownW, _shownH);
        // Scales are compared with a 1e-9 tolerance so floating-point noise alone does not rebuild
        // the raster.
        if (fit.PixelFactor != _fit.PixelFactor || Math.Abs(fit.Scale - _fit.Scale) > 1e-9)
            LabelEditorCanvas.SetRaster(_shown, _shownW, _shownH, fit);
        else LabelEditorCanvas.Place(fit);
        // The new fit is stored after either branch, so the next resize compares against it.
        _fit = fit;
        UpdateOverlay();
    }

    // ---- Element lookup and canvas boxes ------------------
    private PreviewElement? FindElement(string id) =>
        _result is null ? null : _result.Elements.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    // The box an element shows: the QR its final box, every other element its ink.
    private static RectangleF ShownBox(PreviewElement e) =>
        string.Equals(e.Id, LabelElement.Qr.Name, StringComparison.Ordinal) ? e.FinalMm : e.InkMm;

    /// <summary>
    /// For non-QR elements the auto box shrinks by half the gap between the final and ink sizes, to
    /// match the ink box that ShownBox uses. For example, final width 20 and ink 16 give an inset
    /// of 2 per side, so an auto width of 18 becomes 14; capping the inset at half the auto size
    /// stops at zero size.
    /// </summary>
    private static RectangleF AutoShownBox(PreviewElement e)
    {
        if (string.Equals(e.Id, LabelElement.Qr.Name, StringComparison.Ordinal)) return e.AutoMm;
        var insetX = Math.Max(0, (e.FinalMm.Width - e.InkMm.Width) / 2);
        var insetY = Math.Max(0, (e.FinalMm.Height - e.InkMm.Height) / 2);
        return RectangleF.Inflate(e.AutoMm, -Math.Min(insetX, e.AutoMm.Width / 2),
            -Math.Min(insetY, e.AutoMm.Height / 2));
    }

    /// <summary>
    /// Millimetres times DotsPerMm give dots, which are offset by the paper origin and then mapped
    /// by the fit; for example, 5 mm at 8 dots per mm with origin 10 gives dot 50. Sizes take the
    /// fit scale only, with no offset.
    /// </summary>
    private (double X, double Y, double W, double H) ToCanvas(RectangleF mm, LabelPreviewResult r)
    {
        var kx = r.PaperOrigin.X; var ky = r.PaperOrigin.Y; var d = r.DotsPerMm;
        var (x, y) = _fit.ToEpx(kx + mm.X * d, ky + mm.Y * d);
        return (x, y, mm.Width * d * _fit.Scale, mm.Height * d * _fit.Scale);
    }

    // The canvas-space hit box of every known element the render drew.
    private List<EditorGeometry.HitBox> HitBoxes(LabelPreviewResult r)
    {
        var list = new List<EditorGeometry.HitBox>();
        foreach (var element in r.Elements)
        {
            // Ids that LabelElement does not know are left out, so they cannot be hit.
            if (LabelElement.Find(element.Id) is null) continue;
            var (cx, cy, cw, ch) = ToCanvas(ShownBox(element), r);
            list.Add(new EditorGeometry.HitBox(element.Id, cx, cy, cw, ch));
        }
        return list;
    }

    // The handle's box: the whole frame with nothing selected, else the selected element's box.
    private (double X, double Y, double W, double H)? HandleBox(LabelPreviewResult r)
    {
        if (_selected is null) return ToCanvas(r.FrameMm, r);
        var element = FindElement(_selected.Name);
        // Null when the selected element is not in this render.
        if (element is null) return null;
        return ToCanvas(ShownBox(element), r);
    }

    // The element choice lists the known elements this render drew; a vanished selection clears.
    private void SyncElementChoice()
    {
        if (_result is null) return;
        // The order follows LabelElement.Known rather than render order, which keeps the signature
        // stable between renders.
        var ids = LabelElement.Known
            .Where(k => _result.Elements.Any(e => e.Id == k.Name))
            .Select(k => k.Name)
            .ToArray();
        if (_selected is not null && !ids.Contains(_selected.Name)) _selected = null;
        BuildElementChoice(ids);
    }

    // Rebuilds the bar only when the element list changed, then marks the selection without
    // echoing it back through SelectionChanged.
    private void BuildElementChoice(IReadOnlyList<string> ids)
    {
        // The bar is also rebuilt when it is empty, even if the signature has not changed.
        var signature = string.Join(",", ids);
        _syncingChoice = true;
        try
        {
            if (!string.Equals(signature, _elementSignature, StringComparison.Ordinal) || ElementBar.Items.Count == 0)
            {
                _elementSignature = signature;
                ElementBar.Items.Clear();
                // The leading empty id is the "all" entry and stands for no selected element.
                foreach (var id in new[] { "" }.Concat(ids))
                    ElementBar.Items.Add(new SelectorBarItem
                    {
                        Name = "LabelEditorChoice_" + (id.Length == 0 ? "all" : id),
                        Text = ElementName(id.Length == 0 ? null : id),
                        Tag = id
                    });
            }
            var wanted = _selected?.Name ?? "";
            foreach (var item in ElementBar.Items)
            {
                if (item.Tag is string tag && string.Equals(tag, wanted, StringComparison.Ordinal))
                {
                    if (!ReferenceEquals(ElementBar.SelectedItem, item)) ElementBar.SelectedItem = item;
                    // The return happens after the first match and the finally still clears the
                    // flag; if nothing matches, the bar's selection is left unchanged.
                    return;
                }
            }
        }
        finally { _syncingChoice = false; }
    }

    /// <summary>
    /// Any other id, including null, falls back to the "all" text.
    /// </summary>
    private static string ElementName(string? id) => T(id switch
    {
        "number" => "LabelEditor_ElementNumber",
        "date" => "LabelEditor_ElementDate",
        "qr" => "LabelEditor_ElementQr",
        "site" => "LabelEditor_ElementSite",
        _ => "LabelEditor_ElementAll"
    });

    private void ElementBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        if (_syncingChoice) return;
        // The empty tag maps to null, which clears the selection.
        if (sender.SelectedItem?.Tag is string id) Select(id.Length == 0 ? null : id);
    }

    internal void Select(string? id)
    {
        // An unknown id, or an element missing from the current render, becomes null; choosing the
        // current element again does nothing.
        var element = id is null ? null : LabelElement.Find(id);
        if (element is not null && FindElement(element.Name) is null) element = null;
        if (ReferenceEquals(element, _selected)) return;
        _selected = element;
        _stopMessage = null;
        _otherStop = null;
        // The last signature is reused so the list stays the same and only the marked item moves.
        // An empty signature maps to no ids, because splitting "" would give one empty id.
        BuildElementChoice(_elementSignature!.Length == 0 ? Array.Empty<string>() : _elementSignature.Split(','));
        UpdatePanel();
        UpdateOverlay();
        UpdateWarnings();
        ScheduleSampleCheck();
    }

    // The system accent (the highlight colour in high contrast), with a fixed blue when unavailable.
    private Brush AccentBrush()
    {
        // Any exception from reading the system settings falls back to the fixed colour.
        try
        {
            if (new AccessibilitySettings().HighContrast)
                return new SolidColorBrush(new UISettings().UIElementColor(UIElementType.Highlight));
            return new SolidColorBrush(new UISettings().GetColorValue(UIColorType.Accent));
        }
        catch
        {
            return new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 0, 103, 192));
        }
    }

    /// <summary>
    /// A missing key, or a resource that is not a Brush, gives gray.
    /// </summary>
    private static Brush ThemeBrush(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush
            ? brush
            : new SolidColorBrush(Microsoft.UI.Colors.Gray);
}
