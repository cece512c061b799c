/*
 * The driver side of a cell label: cached driver answers (printer valid, paper size) and when
 * they are dropped, the PrintDocument for a job's label geometry and its page handler (frame,
 * 180-degree turn, scene with the editor's edits, plain body), the GDI preview for the label
 * editor, the framed TSPL image, and the performance log and diagnostic fields of a print.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using pridevio.Helpers;
using pridevio.Models;
using PrinterSettings = System.Drawing.Printing.PrinterSettings;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>Generation of the driver answers this instance's _printerInfo belongs to.</summary>
    private int _printerInfoGeneration;

    /// <summary>True while a label is queued or being printed.</summary>
    public bool IsPrinting => IsPrintBusy;

    /// <summary>
    /// Drops every cached driver answer (printer validity, paper sizes) and, through the
    /// generation count, the per-instance driver info, so the next print asks the spooler again.
    /// </summary>
    public static void ForgetDriverAnswers()
    {
        lock (s_driverAnswersLock)
        {
            s_printerValidUntil.Clear();
            s_paperSizeCache.Clear();
            s_driverAnswersGeneration++;
        }
    }

    /// <summary>Forgets the driver answers when the printer/size/orientation key changed.</summary>
    private static void ForgetDriverAnswersOnChange(string key)
    {
        lock (s_driverAnswersLock)
        {
            if (string.Equals(s_driverAnswersFor, key, StringComparison.Ordinal))
                return;
            s_driverAnswersFor = key;
            ForgetDriverAnswers();
        }
    }

    /// <summary>Clears this instance's driver info after ForgetDriverAnswers.</summary>
    private void ForgetStalePrinterInfo()
    {
        var generation = Volatile.Read(ref s_driverAnswersGeneration);
        if (_printerInfoGeneration == generation)
            return;
        _printerInfo.Clear();
        _printerInfoGeneration = generation;
    }

    /// <summary>As IsPrinterValidCached, telling whether the spooler was actually asked.</summary>
    private static bool IsPrinterValidCached(PrinterSettings printerSettings, out bool asked)
    {
        string key = printerSettings.PrinterName ?? string.Empty;
        asked = !(s_printerValidUntil.TryGetValue(key, out DateTime until) && until > DateTime.UtcNow);
        return IsPrinterValidCached(printerSettings);
    }

    /// <summary>Zero margins, orientation and paper size from the job's label geometry.</summary>
    private void ConfigurePageSettings(PrintDocument doc, LabelGeometry job)
    {
        var settings = doc.PrinterSettings;
        var pageSettings = doc.DefaultPageSettings;
        var margins = SafeMargins();
        pageSettings.Margins = margins;
        settings.DefaultPageSettings.Margins = margins;
        pageSettings.Landscape = job.Landscape;
        settings.DefaultPageSettings.Landscape = job.Landscape;

        var originalPaperSize = settings.DefaultPageSettings.PaperSize;
        try
        {
            var paperSize = ResolvePaperSize(settings, job.SettingsWidthMm, job.SettingsHeightMm);
            pageSettings.PaperSize = paperSize;
            settings.DefaultPageSettings.PaperSize = paperSize;
            _paperSizeFallbackWarned = false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidPrinterException)
        {
            if (originalPaperSize == null) return;
            pageSettings.PaperSize = originalPaperSize;
            settings.DefaultPageSettings.PaperSize = originalPaperSize;
            if (!_paperSizeFallbackWarned)
            {
                _paperSizeFallbackWarned = true;
                Notify(Messages.Print.PaperSizeUnsupported(job.SettingsWidthMm, job.SettingsHeightMm, FormatPaperSize(originalPaperSize)));
            }
        }
    }

    /// <summary>
    /// The driver job for one cell label in the given geometry; an unavailable printer throws,
    /// which the caller turns into a failed result.
    /// </summary>
    private PrintDocument BuildDocument(string num, string? qrPayload, DateTime acceptedAt, bool printDate, int density, bool sideDate, LabelGeometry geometry)
    {
        ForgetDriverAnswersOnChange(string.Create(CultureInfo.InvariantCulture,
            $"{_cfg.PrinterName}|{geometry.SettingsWidthMm}x{geometry.SettingsHeightMm}|{(geometry.Landscape ? "L" : "P")}"));
        var settings = new PrinterSettings();
        if (!string.IsNullOrWhiteSpace(_cfg.PrinterName)) settings.PrinterName = _cfg.PrinterName;
        bool valid = IsPrinterValidCached(settings, out bool asked);
        if (asked)
            _steps.Asked |= DriverAsk.Valid;
        if (!valid)
            throw new InvalidOperationException(Messages.Print.PrinterUnavailable(_cfg.PrinterName));

        settings.Copies = (short)Math.Clamp(_cfg.Copies, 1, 10);
        var doc = new PrintDocument
        {
            DocumentName = "Label-" + num,
            PrintController = new StandardPrintController(),
            PrinterSettings = settings,
        };
        ConfigurePageSettings(doc, geometry);

        var options = ResolveLabelOptions(qrPayload, acceptedAt, printDate, density, sideDate);
        doc.PrintPage += (_, e) => RenderLabelPage(e, num, options, geometry);
        return doc;
    }

    /// <summary>
    /// Page handler: display units, hard-margin offset, label page set-up (turn, frame), then the
    /// body, inside a scene when the geometry carries editor edits.
    /// </summary>
    private void RenderLabelPage(PrintPageEventArgs e, string num, LabelOptions options, LabelGeometry geometry)
    {
        if (e.Graphics is null) throw new InvalidOperationException("Graphics context is null");
        var renderStart = Stopwatch.GetTimestamp();
        if (_renderFirstStart == 0) _renderFirstStart = renderStart;
        var savedShift = t_layoutShifted;
        try
        {
            var gfx = e.Graphics;
            gfx.PageUnit = GraphicsUnit.Display;
            gfx.SmoothingMode = SmoothingMode.HighQuality;
            gfx.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            var pageSettings = e.PageSettings;
            long marginStart = Stopwatch.GetTimestamp();
            float offsetX = pageSettings?.HardMarginX ?? 0f;
            float offsetY = pageSettings?.HardMarginY ?? 0f;
            _steps.MarginMs = (_steps.MarginMs ?? 0) + Stopwatch.GetElapsedTime(marginStart).TotalMilliseconds;
            if (pageSettings?.PaperSize is null)
                throw new InvalidOperationException("PaperSize is not configured. Please select a valid paper size.");
            float paperWidth = pageSettings.PaperSize.Width;
            float paperHeight = pageSettings.PaperSize.Height;
            if (pageSettings.Landscape) (paperWidth, paperHeight) = (paperHeight, paperWidth);

            gfx.TranslateTransform(-offsetX, -offsetY);
            RememberPrinterPage(gfx, (offsetX, offsetY));
            PrepareGdiLabelPage(gfx, geometry, num, options, ref paperWidth, ref paperHeight, ref _placement);
            DrawGdiLabel(gfx, num, options, paperWidth, paperHeight, geometry.HasEdits ? geometry.Set : null, null, ref _placement);
            e.HasMorePages = false;
        }
        finally
        {
            t_layoutShifted = savedShift;
            var renderEnd = Stopwatch.GetTimestamp();
            _renderLastEnd = renderEnd;
            _steps.GdiRenderMs = (_steps.GdiRenderMs ?? 0) + Stopwatch.GetElapsedTime(renderStart, renderEnd).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Draws the label body; with a set (or scene collection on) it is measured and replayed
    /// with the resolved edits. The variant and edit outcome go into the placement.
    /// </summary>
    private void DrawGdiLabel(Graphics g, string num, LabelOptions options, float bodyWidth, float bodyHeight, LabelSet? set, Action? clear, ref PrintPlacement placement)
    {
        var scene = set is not null || t_sceneCollect ? BeginPrintScene(set) : null;
        try
        {
            if (scene != null)
            {
                scene.Clamp = new RectangleF(0f, 0f, bodyWidth, bodyHeight);
                RunLabelScene(scene, GdiUnitsPerMm, () => MeasureDevicePerUnit(g),
                    () => RenderGdiLabelBody(g, num, options, bodyWidth, bodyHeight), clear);
            }
            else
            {
                RenderGdiLabelBody(g, num, options, bodyWidth, bodyHeight);
            }
            placement.Layout = t_variant;
            placement.Edits = t_editOutcome;
        }
        finally
        {
            if (scene != null)
                EndPrintScene();
        }
    }

    /// <summary>
    /// Page set-up before the body: the 180-degree turn, then the frame (offset in dots, scale
    /// searched by FindGdiFrameScale above 100 %). The body size comes back through the refs.
    /// </summary>
    private void PrepareGdiLabelPage(Graphics g, LabelGeometry job, string number, LabelOptions options,
        ref float paperWidth, ref float paperHeight, ref PrintPlacement placement)
    {
        if (job.Rotate180)
        {
            g.TranslateTransform(paperWidth, paperHeight);
            g.RotateTransform(180f);
        }
        if (!job.HasFrame)
            return;

        float perUnit = MeasureDevicePerUnit(g);
        if (!(perUnit > 0f))
            return;
        int dotsX = TenthMmToDots(job.FrameDxTenthMm, GdiUnitsPerMm, perUnit);
        int dotsY = TenthMmToDots(job.FrameDyTenthMm, GdiUnitsPerMm, perUnit);
        GdiFrame? frame = null;
        int scale = FullScalePercent;
        if (job.FrameScalePercent > FullScalePercent)
        {
            using var page = g.Transform;
            var found = FindGdiFrameScale(page, g.DpiX, g.DpiY, number, options, paperWidth, paperHeight, perUnit, perUnit,
                dotsX, dotsY, job.FrameScalePercent, job.Set);
            frame = found.Frame;
            scale = found.Scale;
        }
        frame ??= GdiFrameArea(paperWidth, paperHeight, perUnit, perUnit, dotsX, dotsY, FullScalePercent);
        if (frame is null)
        {
            if (dotsX != 0 || dotsY != 0)
                placement.FrameSkip = "size";
            return;
        }

        ApplyGdiFrame(g, frame, ref paperWidth, ref paperHeight);
        t_layoutShifted = true;
        placement.ShiftDots = (dotsX, dotsY);
        placement.FrameScalePercent = frame.Value.ScalePercent == FullScalePercent ? scale : frame.Value.ScalePercent;
    }

    /// <summary>
    /// Label editor preview in Windows mode: the GDI label drawn at the printer's resolution into
    /// top-down BGRA pixels.
    /// </summary>
    private PreviewDrawing DrawGdiPreview(LabelPreviewRequest r, string number, LabelOptions options, LabelSet? draft)
    {
        var widthMm = (int)NormalizeDimensionMillimetres(r.WidthMm, 40);
        var heightMm = (int)NormalizeDimensionMillimetres(r.HeightMm, 30);
        var geometry = new LabelGeometry(r.Landscape, r.Rotate180, widthMm, heightMm, draft, r.WidthMm, r.HeightMm);
        float dpi = r.GdiDpi > 0f && float.IsFinite(r.GdiDpi) ? r.GdiDpi : 203f;
        float paperWidth = ToHundredthInch(widthMm);
        float paperHeight = ToHundredthInch(heightMm);
        if (r.Landscape) (paperWidth, paperHeight) = (paperHeight, paperWidth);
        int pixelWidth = Math.Max(1, (int)MathF.Ceiling(paperWidth * dpi / InkReferenceEmSize));
        int pixelHeight = Math.Max(1, (int)MathF.Ceiling(paperHeight * dpi / InkReferenceEmSize));

        var placement = default(PrintPlacement);
        float bodyWidth = paperWidth, bodyHeight = paperHeight;
        PointF origin;
        using var bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(InkReferenceEmSize, InkReferenceEmSize);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.ScaleTransform(dpi / InkReferenceEmSize, dpi / InkReferenceEmSize);
            if (r.MarginX != 0 || r.MarginY != 0)
                g.TranslateTransform(-r.MarginX, -r.MarginY);
            g.PageUnit = GraphicsUnit.Display;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            PrepareGdiLabelPage(g, geometry, number, options, ref bodyWidth, ref bodyHeight, ref placement);

            // The body's top-left corner on the paper, in paper units.
            var corners = new[] { PointF.Empty, new PointF(bodyWidth, bodyHeight) };
            using (var body = g.Transform)
                body.TransformPoints(corners);
            float toUnits = InkReferenceEmSize / dpi;
            origin = new PointF(Math.Min(corners[0].X, corners[1].X) * toUnits, Math.Min(corners[0].Y, corners[1].Y) * toUnits);

            var graphics = g;
            DrawGdiLabel(g, number, options, bodyWidth, bodyHeight, draft, () => graphics.Clear(Color.White), ref placement);
        }

        var pixels = new byte[pixelWidth * pixelHeight * 4];
        var data = bitmap.LockBits(new Rectangle(0, 0, pixelWidth, pixelHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < pixelHeight; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * pixelWidth * 4, pixelWidth * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return new PreviewDrawing(pixels, pixelWidth, pixelHeight, placement, origin,
            new RectangleF(origin, new SizeF(bodyWidth, bodyHeight)), GdiUnitsPerMm, dpi / 25.4f, PointF.Empty, dpi, true,
            placement.FrameScalePercent ?? FullScalePercent, false);
    }

    /// <summary>
    /// The TSPL image of a framed label: the body rendered at the frame's size (scaled by the
    /// frame percentage) and placed at the frame's dot offset on the full canvas, then turned and
    /// cropped like the plain image. Null when the frame is the identity or leaves too little room,
    /// so the plain image is used.
    /// </summary>
    private byte[]? TryBuildFramedTsplImage(string number, LabelOptions options, LabelGeometry job, int canvasWidthDots, int canvasHeightDots,
        ref PrintPlacement placement, out int x, out int y, out int widthBytes, out int height)
    {
        x = y = widthBytes = height = 0;
        int dx = TenthMmToDots(job.FrameDxTenthMm, RawDotsPerMillimetre, 1f);
        int dy = TenthMmToDots(job.FrameDyTenthMm, RawDotsPerMillimetre, 1f);
        int scale = job.FrameScalePercent;
        if (dx == 0 && dy == 0 && scale == FullScalePercent)
            return null;

        var (left, top, right, bottom) = FrameBounds(canvasWidthDots, canvasHeightDots, dx, dy, scale);
        int bodyWidth = (int)MathF.Round(right - left);
        int bodyHeight = (int)MathF.Round(bottom - top);
        // The same 7 mm floor as the GDI frame.
        if (bodyWidth < 7 * RawDotsPerMillimetre || bodyHeight < 7 * RawDotsPerMillimetre)
        {
            placement.FrameSkip = "size";
            return null;
        }

        var savedShift = t_layoutShifted;
        t_layoutShifted = true;
        try
        {
            using var canvas = new Bitmap(canvasWidthDots, canvasHeightDots, PixelFormat.Format32bppArgb);
            void Render()
            {
                using var body = RenderTsplBitmap(number, bodyWidth, bodyHeight, options, false, out _);
                using var g = Graphics.FromImage(canvas);
                g.Clear(Color.White);
                g.DrawImageUnscaled(body, (int)MathF.Round(left), (int)MathF.Round(top));
            }

            if (t_scene is { } scene)
            {
                scene.Clamp = new RectangleF(0f, 0f, bodyWidth, bodyHeight);
                RunLabelScene(scene, RawDotsPerMillimetre, () => 1f, Render, null);
            }
            else
            {
                Render();
            }

            if (job.Landscape)
                canvas.RotateFlip(RotateFlipType.Rotate90FlipNone);
            if (job.Rotate180)
                canvas.RotateFlip(RotateFlipType.Rotate180FlipNone);

            placement.ShiftDots = (dx, dy);
            placement.FrameScalePercent = scale;
            placement.Layout = t_variant;
            placement.Edits = t_editOutcome;
            return BuildTsplCroppedBitmapPayload(ConvertToTsplMonochromePacked(canvas), canvas.Width, out x, out y, out widthBytes, out height);
        }
        finally
        {
            t_layoutShifted = savedShift;
        }
    }

    /// <summary>One line per print in print_performance.log while diagnostics are on.</summary>
    private static void LogPrintPerformance(string number, string mode, long elapsedMs, long queueWaitMs, string? error = null, string? fallback = null)
    {
        if (!AsyncFileLogger.Enabled)
            return;
        try
        {
            var fields = new DiagFields()
                .Add("cell", number).Add("mode", mode).Add("print_ms", elapsedMs).Add("queue_ms", queueWaitMs);
            if (error != null)
                fields.Add("err", DiagLog.Truncate(error, 300));
            if (fallback != null)
                fields.Add("fallback", DiagLog.Truncate(fallback, 300));
            s_performanceLog.Log(fields.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Time of one label for the usage counters: build plus raw write for TSPL, build plus the
    /// driver's print call otherwise; null when nothing was timed.
    /// </summary>
    private static double? MeasureLabelMs(string channel, PrintSteps steps)
    {
        if (channel == "tspl")
        {
            if (steps.Raw is not { } raw)
                return null;
            return (steps.TsplBuildMs ?? 0) + (raw.OpenMs ?? 0) + (raw.StartDocMs ?? 0) + (raw.StartPageMs ?? 0)
                + (raw.WriteMs ?? 0) + (raw.EndPageMs ?? 0) + (raw.EndDocMs ?? 0) + (raw.CloseMs ?? 0);
        }
        if (steps.PrintCallMs is not { } call)
            return null;
        return (steps.BuildMs ?? 0) + call;
    }

    private static void AddPrintPlacement(DiagFields f, PrintPlacement p)
    {
        if (p.ShiftXTenthMm != 0 || p.ShiftYTenthMm != 0)
            f.Add("shift_tenth_mm", string.Create(CultureInfo.InvariantCulture, $"{p.ShiftXTenthMm},{p.ShiftYTenthMm}"));
        if (p.ShiftDots is { } dots)
            f.Add("shift_dots", string.Create(CultureInfo.InvariantCulture, $"{dots.X},{dots.Y}"));
        if (p.Bitmap.WidthBytes > 0)
            f.Add("bitmap", string.Create(CultureInfo.InvariantCulture, $"{p.Bitmap.X},{p.Bitmap.Y},{p.Bitmap.WidthBytes},{p.Bitmap.Height}"));
        if (p.Layout is { } layout)
            f.Add("variant", layout.ToString());
        if (p.Edits is { } edits)
            f.Add("edits", edits.Applied);
        if (p.FrameScalePercent is { } k)
            f.Add("frame_k", k);
        if (p.FrameSkip != null)
            f.Add("frame_skip", p.FrameSkip);
        if (p.FrameQr != null)
            f.Add("frame_qr", p.FrameQr);
        if (p.FrameClamp != null)
            f.Add("frame_clamp", p.FrameClamp);
    }

    private void AddDriverStages(DiagFields f, PrintSteps s, string printer)
    {
        AddMs(f, "gdi_render_ms", s.GdiRenderMs);
        AddMs(f, "gdi_start_ms", s.GdiStartMs);
        AddMs(f, "gdi_end_ms", s.GdiEndMs);
        if (s.Asked != DriverAsk.None)
            f.Add("driver_asked", s.Asked.ToString());
        if (TryGetPrinterInfo(printer, out var info))
            f.Add("driver", info.Driver).Add("port", info.Port);
    }
}
