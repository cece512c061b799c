using System.Drawing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using pridevio.Windows.LabelEditor;
using Xunit;
using static pridevio.Services.PrintService;

namespace pridevio.Tests.Windows;

/// <summary>
/// The label editor's edit path without its WinUI view: the editor's preview of the label, a
/// pointer press hit-tested on the fitted canvas, drag or handle moves turned into edits by
/// EditorGeometry and recorded by EditorSession, saved into LabelLayoutSettings as the editor's
/// Save does, and the saved layout rendered again by PrintService.
/// </summary>
public sealed class LabelEditorTests
{
    private const int WidthMm = 58;
    private const int HeightMm = 40;
    private static readonly string SetKey = LabelLayoutSettings.KeyFor(WidthMm, HeightMm, false);

    private static readonly DateTime AcceptedAt = new(2026, 3, 2, 10, 0, 0);

    private static PrintService NewPrint(LabelLayoutSettings? layouts = null) =>
        PrintServiceHarness.Create(cfg =>
        {
            cfg.LabelWidthMm = WidthMm;
            cfg.LabelHeightMm = HeightMm;
            cfg.LabelLayouts = layouts ?? LabelLayoutSettings.Empty;
        }, profile: ProfileType.Manual);

    /// <summary>
    /// PrintService's render of a set, as the editor asks for it (BuildRequest) in its default GDI
    /// mode; the editor test print sends the same set to the print path.
    /// </summary>
    private static LabelPreviewResult Render(PrintService print, LabelSet set)
    {
        var result = print.RenderLabelPreview(new LabelPreviewRequest(
            "123", null, false, AcceptedAt, ProfileType.Manual,
            WidthMm, HeightMm, false, false, 12, PrintSpeedMode.Windows,
            set.IsEmpty ? null : set, null, null, 203f));
        Assert.NotNull(result);
        return result;
    }

    /// <summary>The number's ink as PrintService renders the set saved under the label's key.</summary>
    private static RectangleF RenderedNumber(LabelLayoutSettings saved) =>
        Number(Render(NewPrint(saved), saved.Find(SetKey))).InkMm;

    private static EditorGeometry.CanvasFit Fit(LabelPreviewResult r) =>
        EditorGeometry.Fit(900, 600, r.WidthDots, r.HeightDots, 1.0, 18);

    /// <summary>An element's ink box on the canvas, as the view maps it (paper origin, then fit).</summary>
    private static (double X, double Y, double W, double H) OnCanvas(LabelPreviewResult r, EditorGeometry.CanvasFit fit, RectangleF mm)
    {
        var d = r.DotsPerMm;
        var (x, y) = fit.ToEpx(r.PaperOrigin.X + mm.X * d, r.PaperOrigin.Y + mm.Y * d);
        return (x, y, mm.Width * d * fit.Scale, mm.Height * d * fit.Scale);
    }

    private static List<EditorGeometry.HitBox> HitBoxes(LabelPreviewResult r, EditorGeometry.CanvasFit fit) =>
        r.Elements.Where(e => LabelElement.Find(e.Id) is not null)
            .Select(e =>
            {
                var (x, y, w, h) = OnCanvas(r, fit, e.Id == "qr" ? e.FinalMm : e.InkMm);
                return new EditorGeometry.HitBox(e.Id, x, y, w, h);
            })
            .ToList();

    private static List<EditorGeometry.StopElement> StopElements(LabelPreviewResult r) =>
        r.Elements.Where(e => LabelElement.Find(e.Id) is not null)
            .Select(e =>
            {
                var final = e.FinalMm;
                final.Offset(-e.DxDots / r.DotsPerMm, -e.DyDots / r.DotsPerMm);
                var isQr = e.Id == "qr";
                return new EditorGeometry.StopElement(e.Id, e.AutoMm, isQr ? e.AutoMm : final, e.Edited,
                    e.DxDots, e.DyDots, isQr ? LabelElement.Qr.IdentitySize : e.Size);
            })
            .ToList();

    /// <summary>
    /// Press on the canvas, moves of the pointer, release: the view's element-drag path
    /// (hit test, DragShift snapping, edge/QR stop, one gesture in the session).
    /// </summary>
    private static string? DragElement(EditorSession session, LabelPreviewResult r, double pressX, double pressY,
        IEnumerable<(double X, double Y)> moves)
    {
        var fit = Fit(r);
        var id = EditorGeometry.HitTest(HitBoxes(r, fit), pressX, pressY, 32);
        if (id is null || LabelElement.Find(id) is not { } element) return null;
        Assert.True(LabelVariantKey.TryParse(r.VariantKey, out var variant));
        var before = session.Draft;
        var start = before.FindEdit(variant, element) ?? element.Identity;
        var dpm = r.DotsPerMm;
        var clampMm = new RectangleF(0, 0, WidthMm, HeightMm);
        session.BeginGesture();
        foreach (var (x, y) in moves)
        {
            var (dx, dy) = EditorGeometry.DragShift(start.DxTenthMm, start.DyTenthMm,
                (x - pressX) / fit.Scale / dpm, (y - pressY) / fit.Scale / dpm, false, false, 100);
            var stop = EditorGeometry.ResolveStop(StopElements(r), id,
                EditorGeometry.TenthToDots(dx, dpm), EditorGeometry.TenthToDots(dy, dpm), clampMm, dpm);
            if (stop.DxDots != EditorGeometry.TenthToDots(dx, dpm)) dx = EditorGeometry.StopToTenth(stop.DxDots, dpm, 5);
            if (stop.DyDots != EditorGeometry.TenthToDots(dy, dpm)) dy = EditorGeometry.StopToTenth(stop.DyDots, dpm, 5);
            session.Apply(before.WithEdit(variant, element, element.Normalize(dx, dy, start.Size)));
        }
        session.EndGesture();
        return id;
    }

    private static PreviewElement Number(LabelPreviewResult r) => r.Elements.Single(e => e.Id == "number");

    private static (double X, double Y) Centre(LabelPreviewResult r, RectangleF mm)
    {
        var (x, y, w, h) = OnCanvas(r, Fit(r), mm);
        return (x + w / 2, y + h / 2);
    }

    [Fact]
    public void DraggingTheNumber_SavesASnappedShift_ThatThePrintMoves()
    {
        var layouts = LabelLayoutSettings.Empty;
        var session = new EditorSession(SetKey, layouts.Find(SetKey));
        var before = Render(NewPrint(layouts), session.Draft);
        var (px, py) = Centre(before, Number(before).InkMm);
        var mmToEpx = before.DotsPerMm * Fit(before).Scale;

        // 3.2 mm up and 0.2 mm sideways snap to the 0.5 mm grid: 0, −3 mm.
        var id = DragElement(session, before, px, py,
            new[] { (px, py - 1.0 * mmToEpx), (px + 0.2 * mmToEpx, py - 3.2 * mmToEpx) });

        Assert.Equal("number", id);
        Assert.True(session.IsDirty);
        var saved = layouts.With(SetKey, session.Draft);
        Assert.True(LabelVariantKey.TryParse(before.VariantKey, out var variant));
        var edit = saved.Find(SetKey).FindEdit(variant, LabelElement.Number);
        Assert.NotNull(edit);
        Assert.Equal((0, -30), (edit.DxTenthMm, edit.DyTenthMm));

        var rendered = RenderedNumber(saved);
        Assert.Equal(Number(before).InkMm.Y - 3f, rendered.Y, 0.25f);
        Assert.Equal(Number(before).InkMm.X, rendered.X, 0.25f);
    }

    [Fact]
    public void DraggingTheCornerHandle_ResizesTheNumberInTheRender()
    {
        var session = new EditorSession(SetKey, LabelSet.Empty);
        var before = Render(NewPrint(), session.Draft);
        var fit = Fit(before);
        var (bx, by, bw, bh) = OnCanvas(before, fit, Number(before).InkMm);

        // Press on the south-east corner, drag it in to 0.8× its distance from the centre (the
        // number already fills the label's width, so it can only shrink).
        Assert.Equal("se", EditorGeometry.HitHandle(bx, by, bw, bh, bx + bw - 2, by + bh - 2, 32));
        var (cx, cy) = (bx + bw / 2, by + bh / 2);
        var e = LabelElement.Number;
        var size = EditorGeometry.ResizeFromHandle(e.IdentitySize, cx, cy, bx + bw, by + bh,
            cx + bw / 2 * 0.8, cy + bh / 2 * 0.8, e.MinSize, e.MaxSize, e.SizeStep, e.IdentitySize);
        Assert.Equal(80, size);
        Assert.True(LabelVariantKey.TryParse(before.VariantKey, out var variant));
        session.BeginGesture();
        session.Apply(session.Draft.WithEdit(variant, e, e.Normalize(0, 0, size)));
        session.EndGesture();

        var rendered = RenderedNumber(LabelLayoutSettings.Empty.With(SetKey, session.Draft));
        Assert.True(rendered.Height < Number(before).InkMm.Height * 0.9f,
            $"number ink height {Number(before).InkMm.Height} -> {rendered.Height}");
    }

    [Fact]
    public void DragPastTheLabelEdge_StopsTheNumberInsideTheLabel()
    {
        var session = new EditorSession(SetKey, LabelSet.Empty);
        var before = Render(NewPrint(), session.Draft);
        var (px, py) = Centre(before, Number(before).InkMm);
        var mmToEpx = before.DotsPerMm * Fit(before).Scale;

        // 8 mm right (the number nearly fills the width) and 2 mm up (free).
        DragElement(session, before, px, py, new[] { (px + 8 * mmToEpx, py - 2 * mmToEpx) });

        Assert.True(LabelVariantKey.TryParse(before.VariantKey, out var variant));
        var edit = session.Draft.FindEdit(variant, LabelElement.Number);
        Assert.NotNull(edit);
        Assert.Equal(-20, edit.DyTenthMm);
        Assert.InRange(edit.DxTenthMm, 0, 10);
        var rendered = RenderedNumber(LabelLayoutSettings.Empty.With(SetKey, session.Draft));
        Assert.True(rendered.Right <= WidthMm + 0.2f, $"number ink ends at {rendered.Right} mm");
    }

    [Fact]
    public void OneDragIsOneUndoStep_AndAMissedPressEditsNothing()
    {
        var session = new EditorSession(SetKey, LabelSet.Empty);
        var before = Render(NewPrint(), session.Draft);
        var (px, py) = Centre(before, Number(before).InkMm);
        var mmToEpx = before.DotsPerMm * Fit(before).Scale;

        Assert.Null(DragElement(session, before, 1, 1, new[] { (1 + 5 * mmToEpx, 1.0) }));
        Assert.False(session.CanUndo);

        DragElement(session, before, px, py, Enumerable.Range(1, 6).Select(i => (px, py - i * 0.5 * mmToEpx)));
        Assert.True(session.Undo());
        Assert.False(session.IsDirty);
        Assert.False(session.CanUndo);
        Assert.True(session.Redo());
        Assert.True(session.IsDirty);
    }

    [Fact]
    public void EditorGeometrySelfTest_AllRowsPass()
    {
        var failed = EditorGeometry.SelfTest().Where(r => !r.Pass)
            .Select(r => $"{r.Group} {r.Press}: expected {r.Expected}, got {r.Actual}").ToList();
        Assert.Empty(failed);
    }
}
