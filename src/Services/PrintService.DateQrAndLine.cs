/*
 * Lays out and draws three parts of a label on a GDI+ surface: an acceptance date, a QR code and a
 * cell-number line. Date sizing runs through FitAcceptanceDate, which picks a digit height and
 * line metrics snapped to whole device dots. PlaceDateAt and PlaceDateColumn then position the
 * date either horizontally above the site text or rotated in a column beside the QR, and
 * PlanQrDateDigits searches candidate heights through a caller-supplied placer. Each drawing
 * method first checks the thread's scene state: in measure mode it records geometry and draws
 * nothing. Otherwise it applies any stored edit, notes ink bounds when collecting, and skips only
 * the fill when its element is hidden. QR diagnostics can be held on the thread and written later
 * by WriteHeldQrLog.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Returns a date placement and the digit height it settled on. With no full fit, the flat fit
    /// is returned with NaN as its height. At each candidate height the placer is tried with true
    /// before false, and the first non-null box wins.
    /// </summary>
    private static (AcceptanceDateBox? Date, float ResolvedHeight) PlanQrDateDigits(
        AcceptanceDateBox? full, AcceptanceDateBox? flat, float dot, float devicePerUnit,
        Func<float, bool, AcceptanceDateBox?> bottom, bool columnFirst = false)
    {
        if (full is not { } wide)
            return (flat, float.NaN);

        // Candidate cap heights start one step below the full fit and go down one device dot at a time. Unless the
        // column comes first, the search stops at the flat fit's own digit height.
        var digit = wide.Fit.DigitHeight;
        // The step is 5% of the full digit height rounded to whole device dots, and never less
        // than one dot. With digit 2 and 8 dots per unit: 2·0.05·8 = 0.8, which rounds to 1 dot,
        // so the step is 0.125 and floored is 1.875.
        var step = Math.Max(dot, MathF.Round(digit * .05f * devicePerUnit) / devicePerUnit);
        // The +0.001 keeps a height that already lies on a dot from being floored one dot lower by
        // float error.
        var floored = MathF.Floor((digit - step) * devicePerUnit + .001f) / devicePerUnit;
        // top never exceeds floored, so the loop below always runs at least once.
        var top = columnFirst ? floored : Math.Min(floored, flat is { } row ? row.Fit.DigitHeight : floored);
        // The half-dot slack in the bound lets the height equal to top itself be tried despite
        // accumulated float error.
        for (var height = floored; height >= top - dot / 2; height -= dot)
        {
            if (bottom(height, true) is { } side)
                return (side, height);
            if (bottom(height, false) is { } lower)
                return (lower, height);
        }

        // Nothing fitted: column-first gives up, otherwise the flat plan is kept.
        return (columnFirst ? null : flat, columnFirst ? floored : (flat is { } keep ? keep.Fit.DigitHeight : floored));
    }

    /// <summary>
    /// Returns the outline bounds of the text at the reference em size in the number font, or an
    /// empty rectangle for blank text.
    /// </summary>
    private static RectangleF MeasureInk(string text, FontStyle style)
    {
        if (string.IsNullOrWhiteSpace(text)) return RectangleF.Empty;

        using var fontFamily = ResolveNumberFontFamily();
        // The flags are added to a clone, so the source format keeps its own settings.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        using var path = new GraphicsPath();
        path.AddString(text, fontFamily, (int)style, InkReferenceEmSize, PointF.Empty, format);
        return path.GetBounds();
    }

    /// <summary>
    /// Maps a 1000-unit world segment into device space and takes its length, so a rotated
    /// transform still yields the scale. The long segment limits rounding error; a scale of 8 gives
    /// 8000/1000 = 8.
    /// </summary>
    private static float MeasureDevicePerUnit(Graphics g)
    {
        var probe = new[] { new PointF(0, 0), new PointF(1000, 0) };
        g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, probe);
        var dx = probe[1].X - probe[0].X;
        var dy = probe[1].Y - probe[0].Y;
        return (float)Math.Sqrt(dx * dx + dy * dy) / 1000f;
    }

    // Measures and chooses the digit scale BEFORE the date is drawn.
    private static DateFit? FitAcceptanceDate(
        Graphics g, float unitsPerMm, float labelHeightMm, float maxLength,
        RectangleF? lineSample = null, float maxDigit = float.PositiveInfinity, float digitHeight = float.NaN)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // Rounds a world length to the nearest whole device dot.
        float Dots(float value) => MathF.Round(value * devicePerUnit) / devicePerUnit;

        // A digit that cannot reach the minimum height is rejected, never clipped.
        var dot = 1f / devicePerUnit;
        var sample = lineSample ?? s_acceptanceSample.Value;
        // Degenerate input yields no fit at all, so callers treat it the same as no room.
        if (devicePerUnit <= 0 || unitsPerMm <= 0 || sample.Width <= 0 || sample.Height <= 0 || maxLength <= 0)
            return null;

        var aspect = sample.Width / sample.Height;
        // The base height grows by 0.025 mm per mm of label height and loses 0.0125 mm per mm
        // below 20, clamped to 0.875–1.75 mm. A 30 mm label gives 0.75+0.75 = 1.5 mm; a 10 mm
        // label gives 0.75+0.25−0.125 = 0.875 mm.
        var digit = Dots(Math.Clamp(.75f + .025f * labelHeightMm - Math.Max(0, 20 - labelHeightMm) * .0125f,
            .875f, 1.75f) * unitsPerMm);
        // A requested height overrides the formula and is floored onto the dot grid, and maxDigit
        // can only lower it further.
        if (!float.IsNaN(digitHeight))
            digit = MathF.Floor(digitHeight * devicePerUnit + .001f) / devicePerUnit;
        if (digit > maxDigit)
            digit = MathF.Floor(maxDigit * devicePerUnit + .001f) / devicePerUnit;
        var scale = 1f;
        // Too long a date is first squeezed horizontally; below a 0.68 squeeze the digit shrinks
        // instead. Example with one dot per unit, digit 12, aspect 5 and maxLength 36: the scale
        // is 0.6, so the digit becomes floor(36/3.4) = 10 and the scale becomes 36/50 = 0.72.
        if (digit * aspect > maxLength)
        {
            scale = maxLength / (digit * aspect);
            if (scale < .68f)
            {
                scale = .68f;
                digit = MathF.Floor(maxLength / (aspect * scale) * devicePerUnit) / devicePerUnit;
                scale = Math.Min(1, maxLength / (digit * aspect));
            }
        }

        // The floor is 0.875 mm, with half a dot of tolerance for grid rounding.
        if (digit < .875f * unitsPerMm - dot / 2)
            return null;

        // The gap to the site text drops to 0.125 mm only when unitsPerMm is exactly 8 and the
        // digit is under 1 mm; otherwise it is 0.25 mm.
        var toSite = digit < unitsPerMm && unitsPerMm == 8 ? .125f : .25f;
        // Each stroke and gap metric is snapped to whole dots and kept at least one dot thick, so
        // none vanishes on coarse devices.
        var line = Math.Max(dot, Dots(toSite * unitsPerMm));
        var gap = Math.Max(dot, Dots(.25f * unitsPerMm));
        var vertical = Math.Max(dot, Dots(Math.Max(.25f * unitsPerMm, digit * .3f)));
        var rowThickness = Math.Max(dot, Dots(Math.Max(.375f * unitsPerMm, digit * .3f)));
        // Off the 8-units grid the vertical metric gets one extra dot.
        if (unitsPerMm != 8)
            vertical += dot;
        // The first argument is the digit height over the sample's ink height, the factor that
        // brings the reference-size sample to the chosen digit.
        return new DateFit(digit / sample.Height, scale, line, gap, vertical, rowThickness, sample);
    }

    /// <summary>
    /// Forwards to PlaceDateAt with no requested height and a single line.
    /// </summary>
    private static AcceptanceDateBox? PlaceDateAboveSite(
        Graphics g, RectangleF siteBand, SiteTextPlan plan, float unitsPerMm, float labelWidth,
        float labelHeightMm, bool besideQr = false) => PlaceDateAt(g, siteBand, plan, unitsPerMm, labelWidth,
        labelHeightMm, besideQr, float.NaN, false);

    // The date is placed horizontally above the site text, centred on its ink and kept inside the label.
    private static AcceptanceDateBox? PlaceDateAt(
        Graphics g, RectangleF siteBand, SiteTextPlan plan, float unitsPerMm, float labelWidth,
        float labelHeightMm, bool besideQr, float digitHeight, bool twoLines)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // No placement is possible without a device scale or a laid-out site block.
        if (devicePerUnit <= 0 || LayoutSiteText(g, siteBand, plan, unitsPerMm, besideQr) is not { } site)
            return null;

        // The side margin is the larger of 1.2 mm and 3% of the label width; the same margin is
        // kept on the right unless the date sits beside the QR.
        var left = Math.Max(1.2f * unitsPerMm, labelWidth * .03f);

        // Beside the site block the date must stop at the block's own x, else its ink collides with the side.
        var right = besideQr ? siteBand.Right : labelWidth - left;
        // When a height was requested, a fit that came out more than half a dot shorter is
        // rejected rather than accepted smaller; the flag is also stored in the box.
        var gap = !float.IsNaN(digitHeight);
        var sample = twoLines ? s_acceptanceDateLineSample.Value : s_acceptanceSample.Value;

        if (FitAcceptanceDate(g, unitsPerMm, labelHeightMm, right - left, sample, float.PositiveInfinity, digitHeight)
            is { } fit && (!gap || fit.DigitHeight >= digitHeight - .5f / devicePerUnit))
        {
            // The date is centred over the site ink, then clamped. Math.Max keeps the clamp range
            // valid when the date is wider than the room, pinning it to the left margin.
            var x = site.Ink.Left + (site.Ink.Width - fit.Length) / 2;
            x = Math.Clamp(x, left, Math.Max(left, right - fit.Length));

            // When unitsPerMm is 8, the ink top is floored to a whole unit so the date's baseline
            // gap does not drift by a fraction.
            var ty = unitsPerMm == 8 ? MathF.Floor(site.Ink.Top) : site.Ink.Top;
            var thickness = twoLines ? fit.TwoLineThickness : fit.Thickness;
            // The date box ends ToSite above the site ink; a two-line date uses its taller
            // thickness so it grows upward.
            var y = ty - fit.ToSite - thickness;
            var origin = SnapToDevicePoint(g, new PointF(x, y));
            return new AcceptanceDateBox(fit,
                new RectangleF(origin.X, origin.Y, fit.Length, thickness), false, origin.Y - fit.ToNumber, twoLines, gap);
        }

        return null;
    }

    // A vertical two-line date in the column over the QR ink, kept inside the right edge, grown one device dot at a
    // time while it still fits the column's width.
    private static AcceptanceDateBox? PlaceDateColumn(
        Graphics g, float unitsPerMm, float labelHeightMm, float right, float top, float bottom,
        float qrInkLeft, float qrInkRight, float maxDigit = float.PositiveInfinity)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        if (devicePerUnit <= 0)
            return null;

        // Off the 8-units grid, the column is inset two dots at the top and right and one dot at
        // the bottom.
        if (unitsPerMm != 8)
        {
            var inset = 2f / devicePerUnit;
            top += inset;
            right -= inset;
            bottom -= inset / 2;
        }

        var dot = 1f / devicePerUnit;
        var columnLeft = qrInkLeft;
        // The column runs from the QR ink's left edge to whichever is nearer: the QR ink's right
        // edge or the usable right edge.
        var columnRight = Math.Min(qrInkRight, right);
        var columnWidth = columnRight - columnLeft;
        var sample = s_acceptanceDateLineSample.Value;
        // The column's height is the length available to the rotated date.
        if (FitAcceptanceDate(g, unitsPerMm, labelHeightMm, bottom - top, sample, maxDigit) is not { } fit)
            return null;

        // Heights are tried from the largest down: half the column width, capped by maxDigit and
        // floored to dots. The first fit whose two-line thickness fits the width is kept when it
        // beats the base fit. The loop never goes below the base height.
        for (var height = MathF.Floor(Math.Min(maxDigit, columnWidth / 2) * devicePerUnit + .001f) / devicePerUnit;
             height > fit.DigitHeight + dot / 2; height -= dot)
        {
            if (FitAcceptanceDate(g, unitsPerMm, labelHeightMm, bottom - top, sample, maxDigit, height) is { } taller
                && taller.TwoLineThickness <= columnWidth + .01f)
            {
                if (taller.DigitHeight > fit.DigitHeight)
                    fit = taller;
                break;
            }
        }

        var thickness = fit.TwoLineThickness;
        // The box is centred in the column but never past the right edge. The corner is the text's
        // bottom-left, because rotated text runs upward from the point that lies half its length
        // below the band's centre.
        var x = Math.Min(right - thickness, (columnLeft + columnRight) / 2 - thickness / 2);
        var corner = SnapToDevicePoint(g, new PointF(x, top + (bottom - top + fit.Length) / 2));
        // Snapping can push the box one dot past the right or bottom edge, so it is stepped back
        // by a single dot.
        if (corner.X + thickness > right + .01f)
            corner.X -= dot;
        if (corner.Y > bottom + .01f)
            corner.Y -= dot;
        // The stored rectangle is upright: its top is Length above the corner and its width is the
        // two-line thickness.
        return new AcceptanceDateBox(fit,
            new RectangleF(corner.X, corner.Y - fit.Length, thickness, fit.Length), true, float.NaN, true, false);
    }

    private static void DrawAcceptanceDate(Graphics g, string text, AcceptanceDateBox date, float unitsPerMm)
    {
        // Measuring records where the date would go and draws nothing.
        if (DrawingSuppressed)
        {
            if (t_scene is { Mode: LabelSceneMode.Measure } measured) RecordDate(measured, g, date, unitsPerMm);
            return;
        }

        // A hidden date keeps its placement (QR and site stay where they are); only its ink is dropped.
        if (DrawingHidden(LabelElement.Date))
            return;

        // A shifted date on the TSPL path is drawn on its own layer; otherwise its box is moved before drawing.
        var edit = t_scene?.Applied(LabelElement.Date);
        // A stored edit replaces the computed box with the one saved in the scene.
        if (edit is { Shape.State: AcceptanceDateBox hit } value)
        {
            date = hit;
            if (value.Shifted)
            {
                if (unitsPerMm == 8 && t_scene?.Canvas is { } canvas)
                {
                    // The layer draw receives the dot offsets so that the recorded ink box follows
                    // the shift.
                    var snapshot = date;
                    DrawOnTsplLayer(g, canvas, value.DxDots, value.DyDots,
                        layer => DrawAcceptanceDateAt(layer, text, snapshot, unitsPerMm, value.DxDots, value.DyDots));
                    return;
                }

                // The rectangle is offset on a copy and written back through a with-expression.
                var box = date.Box;
                box.Offset(value.Dx, value.Dy);
                date = date with { Box = box };
            }
        }

        DrawAcceptanceDateAt(g, text, date, unitsPerMm);
    }

    private static void DrawAcceptanceDateAt(Graphics g, string text, AcceptanceDateBox date, float unitsPerMm,
        float inkDx = 0, float inkDy = 0)
    {
        var fit = date.Fit;

        var hardEdge = unitsPerMm == 8;
        using var fontFamily = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        using var path = new GraphicsPath();
        if (date.TwoLines)
        {
            // Two lines split at the first space: the date on top and the rest underneath. Text
            // without a space draws an empty second line.
            var pieces = text.Split(' ', 2);
            var clockSample = s_acceptanceClockSample.Value;
            var placeDevicePerUnit = MeasureDevicePerUnit(g);

            // The time is centred under the date and snapped onto the device dot grid so its glyphs stay solid.
            var center = (fit.Length - clockSample.Width * fit.Scale * fit.ScaleX) / 2f;
            if (placeDevicePerUnit > 0) center = MathF.Round(center * placeDevicePerUnit) / placeDevicePerUnit;
            // The second line starts one line thickness plus the ToSite gap below the first.
            AddAcceptanceLine(path, fontFamily, format, pieces[0], fit, fit.Sample, 0, 0);
            AddAcceptanceLine(path, fontFamily, format, pieces.Length > 1 ? pieces[1] : string.Empty, fit,
                clockSample, center, fit.Thickness + fit.ToSite);
        }
        else
            AddAcceptanceLine(path, fontFamily, format, text, fit, fit.Sample, 0, 0);

        var bottom = hardEdge ? MathF.Round(date.Box.Bottom) : date.Box.Bottom;
        // The path is built upright with its origin at the top-left. The vertical matrix maps (x,
        // y) to (X + y, bottom − x), so the text runs upward from the box bottom; a point at x =
        // Length lands on the box top.
        using var geometry = date.Vertical
            ? new Matrix(0, -1, 1, 0, date.Box.X, bottom)
            : new Matrix(1, 0, 0, 1, date.Box.X, date.Box.Y);
        path.Transform(geometry);
        var scene = t_scene;
        if (scene is { Collect: true })
        {
            // The recorded ink box follows a TSPL-layer shift through the offsets the caller hands in.
            var ink = path.GetBounds();
            ink.Offset(inkDx, inkDy);
            scene.NoteInk(LabelElement.Date, ink);
        }

        // Smoothing is off when unitsPerMm is 8 and anti-aliased otherwise, and it is restored
        // even if the fill throws.
        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = hardEdge ? SmoothingMode.None : SmoothingMode.AntiAlias;
        try { g.FillPath(Brushes.Black, path); }
        finally
        {
            g.SmoothingMode = previousSmoothing;
        }
    }
    /// <summary>
    /// Adds one date line to the path. Glyphs built at the reference size are scaled so the
    /// sample's ink top-left lands at (x, y). A bar of Line thickness, as wide as the scaled
    /// sample, is then added DigitHeight plus Gap below y.
    /// </summary>
    private static void AddAcceptanceLine(GraphicsPath path, FontFamily family, StringFormat format,
        string text, DateFit fit, RectangleF sample, float x, float y)
    {
        var horizontal = fit.Scale * fit.ScaleX;
        var vertical = fit.Scale;
        using var glyph = new GraphicsPath();
        glyph.AddString(text, family, (int)FontStyle.Bold,
            InkReferenceEmSize, PointF.Empty, format);
        using (var matrix = new Matrix(horizontal, 0, 0, vertical, x - sample.X * horizontal, y - sample.Y * vertical))
            glyph.Transform(matrix);
        path.AddPath(glyph, false);
        path.AddRectangle(new RectangleF(x, y + fit.DigitHeight + fit.Gap, sample.Width * horizontal, fit.Line));
    }

    /// <summary>
    /// Rounds a world point to the nearest whole device pixel and maps it back, so later fills
    /// start exactly on the dot grid.
    /// </summary>
    private static PointF SnapToDevicePoint(Graphics g, PointF point)
    {
        var points = new[] { point };
        g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, points);
        points[0] = new PointF(MathF.Round(points[0].X), MathF.Round(points[0].Y));
        g.TransformPoints(CoordinateSpace.World, CoordinateSpace.Device, points);
        return points[0];
    }

    /// <summary>
    /// Uses the same bold site font as AddAcceptanceLine, so the measured sample matches the drawn
    /// ink.
    /// </summary>
    private static RectangleF MeasureAcceptanceSample(string sample)
    {
        using var fontFamily = ResolveSiteFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        using var path = new GraphicsPath();
        path.AddString(sample, fontFamily, (int)FontStyle.Bold,
            InkReferenceEmSize, PointF.Empty, format);
        return path.GetBounds();
    }

    // Every module is filled at device resolution, aligned to whole device dots.
    private static void DrawQrModules(Graphics g, bool[,] matrix, PointF origin, int moduleDots, float devicePerUnit)
    {
        // In measure mode the QR zone, the module size and twice the module size in world units
        // are recorded, and nothing is drawn.
        if (DrawingSuppressed)
        {
            if (t_scene is { Mode: LabelSceneMode.Measure } measured)
                measured.RecordQr(QrZone(g, matrix.GetLength(0), origin, moduleDots, devicePerUnit), moduleDots,
                    2f * moduleDots / devicePerUnit);
            return;
        }

        // A dragged (or restored) QR redraws its whole path: same matrix, same size, only the origin moves.
        if (t_scene?.Applied(LabelElement.Qr) is { Shifted: true } value)
            origin = new PointF(origin.X + value.Dx, origin.Y + value.Dy);

        // The drawn flag and device rectangle are set before the hidden check, so a hidden QR
        // still reports its placement.
        t_qrDrawn = true;
        var side = matrix.GetLength(0);
        var module = moduleDots / devicePerUnit;
        // The code square adds two modules on each side of the matrix. For 21 modules at 3 dots
        // each, that is 25·3 = 75 device dots.
        var codeSide = (side + 4) * module;
        var bounds = new[] { origin, new PointF(origin.X + codeSide, origin.Y + codeSide) };
        g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, bounds);
        var deviceDots = (side + 4) * moduleDots;
        var deviceLeft = (int)MathF.Round(bounds[0].X);
        var deviceTop = (int)MathF.Round(bounds[0].Y);
        // When the transform flips an axis, the far corner is the smaller device coordinate, so
        // the rectangle starts there.
        var deviceX = bounds[1].X < bounds[0].X ? deviceLeft - deviceDots : deviceLeft;
        var deviceY = bounds[1].Y < bounds[0].Y ? deviceTop - deviceDots : deviceTop;
        t_qrRect = new Rectangle(deviceX, deviceY, deviceDots, deviceDots);
        if (DrawingHidden(LabelElement.Qr))
            return;
        // The rounded device origin is mapped back to world space, so every module starts on a
        // whole dot, two modules inside the margin.
        bounds[0] = new PointF(deviceLeft, deviceTop);
        g.TransformPoints(CoordinateSpace.World, CoordinateSpace.Device, bounds);
        var left = bounds[0].X + 2 * module;
        var top = bounds[0].Y + 2 * module;
        var smoothing = g.SmoothingMode;
        var pixelOffset = g.PixelOffsetMode;

        // Solid cells: a hard edge with half-pixel offset.
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        try
        {
            // The matrix is indexed [row, column] and is assumed square. Each run of dark modules
            // in a row becomes one rectangle, so a row 1,1,0,1 gives widths 2 and 1 with no seam
            // between neighbours.
            for (var y = 0; y < side; y++)
                for (var x = 0; x < side;)
                {
                    if (!matrix[y, x]) { x++; continue; }
                    var start = x;
                    while (x < side && matrix[y, x]) x++;
                    g.FillRectangle(Brushes.Black, left + start * module, top + y * module, (x - start) * module, module);
                }
        }
        finally
        {
            g.SmoothingMode = smoothing;
            g.PixelOffsetMode = pixelOffset;
        }
    }

    // null = the sticker has no date at all: a missing layout token, not a failure, and not "no room" either.
    private static string DescribeDateColumn(bool withDate, AcceptanceDateBox? column)
    {
        if (!withDate)
            return null;
        if (column is { } fit)
            return fit.Vertical
                ? (fit.TwoLines ? "vertical2" : "vertical")
                : fit.TwoLines ? "block2" : fit.QrDigits ? "line" : "above-site";
        return "no-room";
    }

    private static void LogQr(CellNumber cell, string payload, string result, string reason,
        string layout, int moduleDots, int modules, float sideMm, string date = null)
    {
        // Nothing is logged while diagnostics are off, while drawing is suppressed, or when QR
        // logging is off for the thread.
        if (!DiagLog.Enabled || DrawingSuppressed || t_qrLogOff)
            return;
        // Any logging failure is swallowed, so diagnostics never stop the label from drawing.
        try
        {
            var pending = new DiagFields()
                .Add("cell", cell.Full)
                .Add("result", result)
                .Add("reason", reason)
                .Add("layout", layout)
                .Add("module_dots", moduleDots)
                .Add("modules", modules)
                .Add("side_mm", sideMm > 0 ? sideMm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : null)
                .Add("date", date)
                .Add("code", DiagLog.Mask(payload));
            // While held, each call overwrites the pending record, so only the latest one reaches
            // WriteHeldQrLog.
            if (t_qrLogHold)
            {
                t_qrLogHeld = pending;
                return;
            }
            DiagLog.Event("PRINT.QR", pending);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Emits a record kept by LogQr while holding; null fields or logging switched off write
    /// nothing.
    /// </summary>
    private static void WriteHeldQrLog(DiagFields fields)
    {
        if (fields is null || t_qrLogOff)
            return;
        try { DiagLog.Event("PRINT.QR", fields); }
        catch { }
    }

    private static void DrawPrefixedCellLine(Graphics g, string text, RectangleF box, FontStyle style,
        float placeBottom = float.NaN, NumberTone tone = NumberTone.Black, float unitsPerMm = 0,
        float maxInkHeight = float.PositiveInfinity, string mark = null)
    {
        // Drawing proceeds while suppressed only when measuring; blank text or a box of one unit
        // or less draws nothing.
        if (DrawingSuppressed && !Measuring
            || string.IsNullOrWhiteSpace(text) || box.Width <= 1 || box.Height <= 1)
            return;

        using var fontFamily = ResolveNumberFontFamily();
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        RectangleF bounds;
        using (var probe = new GraphicsPath())
        {
            probe.AddString(text, fontFamily, (int)style, InkReferenceEmSize, PointF.Empty,
                format);
            bounds = probe.GetBounds();
        }
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        using var path = new GraphicsPath();
        RectangleF markBounds = RectangleF.Empty, onlyBounds = RectangleF.Empty;
        // Without a mark, or when the marked layout fails, plain text is scaled by the tighter of
        // the width and height ratios, then capped by maxInkHeight. Ink of 100×50 in a 60×40 box
        // gives ratios 0.6 and 0.8, so 0.6 of the reference size is used.
        if (mark is null || !TryAddMarkedLine(path, text, mark, fontFamily, style, format, bounds,
                box, maxInkHeight, unitsPerMm, out markBounds, out onlyBounds))
        {
            var scale = InkReferenceEmSize * Math.Min(box.Width / bounds.Width,
                box.Height / bounds.Height);
            if (!float.IsInfinity(maxInkHeight))
                scale = Math.Min(scale, InkReferenceEmSize * maxInkHeight / bounds.Height);
            path.AddString(text, fontFamily, (int)style, scale, PointF.Empty, format);
        }

        var glyphs = path.GetBounds();
        // The ink is centred vertically. Given placeBottom, it may only move down, toward
        // two-thirds of the free space above max(box bottom, placeBottom). With box 0–40, ink 20
        // and placeBottom 60, it moves from 10 toward 26.67, snapped to dots.
        var glyphY = box.Y + (box.Height - glyphs.Height) / 2;
        if (!float.IsNaN(placeBottom))
        {
            var anchoredY = box.Y + Math.Max(0, Math.Max(box.Bottom, placeBottom) - box.Y - glyphs.Height)
                * .6666667f;
            glyphY += SnapToDeviceDots(g, Math.Max(0, anchoredY - glyphY));
        }

        using (var matrix = new Matrix())
        {
            // The same matrix moves the mark part bounds, so they stay aligned with the glyphs.
            matrix.Translate(box.X + (box.Width - glyphs.Width) / 2 - glyphs.X, glyphY - glyphs.Y);
            path.Transform(matrix);
            markBounds = MapBounds(matrix, markBounds);
            onlyBounds = MapBounds(matrix, onlyBounds);
        }

        var scene = t_scene;
        // Measuring records the number's outline before any stored edit is applied, then returns
        // without drawing.
        if (scene is { Mode: LabelSceneMode.Measure })
        {
            RecordOutlineNumber(scene, g, path.GetBounds(), tone == NumberTone.Grey);
            return;
        }

        // A stored scale edit resizes the path about its ink centre; the stored shift is then
        // applied.
        if (scene?.Applied(LabelElement.Number) is { Shape.State: float hit } value)
        {
            var current = path.GetBounds();
            var mx = current.X + current.Width / 2;
            var my = current.Y + current.Height / 2;
            using var matrix = new Matrix();

            // A font Scale edit resizes the path around its centre before it is moved.
            if (hit != 1f)
            {
                matrix.Translate(-mx, -my, MatrixOrder.Append);
                matrix.Scale(hit, hit, MatrixOrder.Append);
                matrix.Translate(mx, my, MatrixOrder.Append);
            }

            matrix.Translate(value.Dx, value.Dy, MatrixOrder.Append);
            path.Transform(matrix);
            markBounds = MapBounds(matrix, markBounds);
            onlyBounds = MapBounds(matrix, onlyBounds);
        }

        // Ink is noted before the hidden check, so a hidden number still reports where it sits.
        if (scene is { Collect: true })
        {
            scene.NoteInk(LabelElement.Number, path.GetBounds());

            if (!onlyBounds.IsEmpty)
            {
                scene.NoteInkPart(NumberOnlyInkKey, markBounds);
                scene.NoteInkPart(MarkInkKey, onlyBounds);
            }
        }

        if (DrawingHidden(LabelElement.Number))
            return;

        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        try
        {
            if (tone == NumberTone.Grey)
            {
                // Grey numbers use a separate threshold when unitsPerMm is 8.
                DrawGreyNumber(g, path.GetBounds(), unitsPerMm == 8 ? TsplBlackThreshold : GdiBlackThreshold,
                    probe => probe.FillPath(Brushes.Black, path));
            }
            else
            {
                g.FillPath(Brushes.Black, path);
            }
        }
        finally
        {
            g.SmoothingMode = smoothing;
        }
    }
}
