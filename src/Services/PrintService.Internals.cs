/*
 * Renders a one-page service label through GDI+ and records what happened. The page handler works
 * out the paper size and orientation, applies the optional 180° turn and moves the print area by
 * the frame offset. It then draws the caption and note as scaled vector paths above a QR code
 * whose corner is snapped to whole device pixels. Render time is added to the shared step timings,
 * and the shift is stored on the placement state. After a print, the logging method picks the
 * channel, updates usage statistics and can write a PRINT diagnostic event; the static fields hold
 * caches, formats, backoff tables and printer-name hints.
 */


using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;
using pridevio.Helpers;
using pridevio.Models;
using PrintingParallel = System.Threading.Tasks.Parallel;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Print-page handler for a single label: it sets up units and the optional rotation, works out
    /// the shifted area and delegates all drawing to DrawServiceLabelBody, while timing the whole
    /// call.
    /// </summary>
    private void RenderServiceLabelPage(PrintPageEventArgs e, ServiceLabel label, LabelGeometry job)
    {
        if (e.Graphics is null) throw new InvalidOperationException("Graphics context is null");
        var renderStart = Stopwatch.GetTimestamp();
        // Only a call that finds the value still zero sets it, so it keeps the start of the
        // earliest render rather than the latest.
        if (_renderFirstStart == 0) _renderFirstStart = renderStart;
        try
        {
            var graphics = e.Graphics;
            // For printer graphics the Display unit is 1/100 inch, the same unit PaperSize
            // reports, so paper sizes can be used as drawing coordinates without conversion.
            graphics.PageUnit = GraphicsUnit.Display;
            graphics.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;

            if (e.PageSettings?.PaperSize is null)
                throw new InvalidOperationException("PaperSize is not configured. Please select a valid paper size.");

            var paperWidth = (float)e.PageSettings.PaperSize.Width;
            var paperHeight = (float)e.PageSettings.PaperSize.Height;
            // In landscape the printable page is sideways, so width and height are swapped before
            // any layout or rotation uses them.
            if (e.PageSettings.Landscape) (paperWidth, paperHeight) = (paperHeight, paperWidth);

            if (job.Rotate180)
            {
                // Translating to the far corner and then rotating 180° maps a point (x, y) to
                // (paperWidth − x, paperHeight − y), so the label prints upside down on the same
                // page instead of leaving it.
                graphics.TranslateTransform(paperWidth, paperHeight);
                graphics.RotateTransform(180);
            }

            // One millimetre is 1 / 0.254 ≈ 3.937 hundredths of an inch.
            const float unitsPerMm = 1f / 0.254f;
            // The 0.01 floor keeps the later divisions by devicePerUnit from dividing by zero.
            var devicePerUnit = Math.Max(0.01f, graphics.DpiX / InkReferenceEmSize);

            var area = ServiceLabelArea(paperWidth, paperHeight, job, unitsPerMm, devicePerUnit, out var shiftDots);
            // The null-forgiving access requires the shared placement state to exist before a page
            // is rendered; the shift in whole dots is kept there.
            _placement!.ShiftDots = shiftDots;

            DrawServiceLabelBody(graphics, area, unitsPerMm, devicePerUnit, label);

            // A service label is always exactly one page.
            e.HasMorePages = false;
        }
        finally
        {
            var renderEnd = Stopwatch.GetTimestamp();
            _renderLastEnd = renderEnd;
            // The time is added rather than assigned, so repeated page calls build up a total; a
            // null total counts as zero. The finally block records the time even when rendering
            // throws.
            _steps!.GdiRenderMs = (_steps.GdiRenderMs ?? 0) + Stopwatch.GetElapsedTime(renderStart, renderEnd).TotalMilliseconds;
        }
    }

    /// <summary>
    /// GDI print area for the service label: the page shifted by the job's frame offset, clamped to
    /// the page.
    /// </summary>
    private static RectangleF ServiceLabelArea(float paperWidth, float paperHeight, LabelGeometry job, float unitsPerMm, float devicePerUnit, out (int X, int Y) shiftDots)
    {
        // Each offset is first turned into whole device dots and then divided back into page
        // units, so the area moves by a whole number of dots.
        var shiftX = TenthMmToDots(job.FrameDxTenthMm, unitsPerMm, devicePerUnit);
        var shiftY = TenthMmToDots(job.FrameDyTenthMm, unitsPerMm, devicePerUnit);
        shiftDots = (shiftX, shiftY);
        var offsetX = shiftX / devicePerUnit;
        var offsetY = shiftY / devicePerUnit;
        // A negative offset leaves the origin at zero but still shortens the area. With a
        // 400-unit-wide page, offsetX = 20 gives X = 20 and width 380, and offsetX = −20 gives X =
        // 0 and width 380. Sizes never drop below 1.
        return new RectangleF(
            Math.Max(0f, offsetX), Math.Max(0f, offsetY),
            Math.Max(1f, paperWidth - Math.Abs(offsetX)), Math.Max(1f, paperHeight - Math.Abs(offsetY)));
    }

    /// <summary>
    /// Draws the service-label body (caption + note + QR) inside <paramref name="area"/>. The QR is
    /// stamped on integer device pixels with anti-aliasing off; the text is drawn as vector paths.
    /// </summary>
    internal static void DrawServiceLabelBody(Drawing.Graphics g, RectangleF area, float unitsPerMm, float devicePerUnit, ServiceLabel label)
    {
        // ~1 mm safety inset; the whole area is used when the inset would leave nothing.
        var inset = 1f * unitsPerMm;
        // The negative inflate takes the inset off every side, so the area loses twice the inset
        // in each dimension.
        var safe = RectangleF.Inflate(area, -inset, -inset);
        if (safe.Width <= 1f || safe.Height <= 1f) safe = area;

        // Text takes at most 30% of the height; the QR gets the rest.
        var qrPrintGap = 0.5f * unitsPerMm; // 0.5 mm
        var textHeightBudget = safe.Height * 0.30f;
        var matrixForLayout = QrCode.Encode(label.QrText);
        // When encoding yields no matrix, the layout still reserves space as for a 21-module code.
        // The text is placed the same way, and only the QR drawing is skipped.
        var layoutQrSize = matrixForLayout?.GetLength(0) ?? 21;
        const int layoutQrBorder = 2;
        var qrTotalForLayout = layoutQrSize + 2 * layoutQrBorder;
        // The QR must fit both the width and the height left after the 30% text budget and the
        // gap.
        var layoutQrBudget = Math.Max(1f, Math.Min(safe.Width, safe.Height - textHeightBudget - qrPrintGap));
        // The module size is worked out in whole device dots, with at least 3, and then turned
        // back into page units. For example, with a 200-unit budget, devicePerUnit 2 and a
        // 25-module total (21 + 2·2), 400 / 25 gives 16 dots, so each module is 8 units and the
        // code spans 200. The 3-dot floor can make the code larger than its budget.
        var unitForLayout = Math.Max(3, (int)Math.Floor(layoutQrBudget * devicePerUnit / qrTotalForLayout)) / devicePerUnit;
        var qrExtentForLayout = qrTotalForLayout * unitForLayout;
        using var caption = new Drawing2D.GraphicsPath();
        using var note = new Drawing2D.GraphicsPath();
        using var family = CreateServiceLabelFamily();
        using var format = new Drawing.StringFormat(Drawing.StringFormat.GenericTypographic);
        // Both strings are turned into outline paths at InkReferenceEmSize at the origin. Their
        // measured ink bounds then drive all later scaling.
        caption.AddString(label.Caption, family, (int)Drawing.FontStyle.Bold, InkReferenceEmSize, Drawing.PointF.Empty, format);
        var captionBounds = caption.GetBounds();
        var noteBounds = Drawing.RectangleF.Empty;
        if (!string.IsNullOrEmpty(label.Note))
        {
            note.AddString(label.Note, family, (int)Drawing.FontStyle.Regular, InkReferenceEmSize, Drawing.PointF.Empty, format);
            noteBounds = note.GetBounds();
        }
        // The text gets whichever is smaller: 30% of the height, or what is left after the QR
        // extent and the gap.
        var textBudget = Math.Max(1f, safe.Height - qrExtentForLayout - qrPrintGap);
        var textVisualBudget = Math.Min(textHeightBudget, textBudget);
        // The scale makes the caption's ink height equal the text budget exactly.
        var scale = captionBounds.Height > 0 ? textVisualBudget / captionBounds.Height : 1f;
        // Chosen so the note's ink height becomes 42% of the scaled caption height:
        // noteBounds.Height · noteScale = 0.42 · captionBounds.Height · scale. Without a note it
        // stays zero.
        var noteScale = noteBounds.Height > 0 ? scale * 0.42f * captionBounds.Height / noteBounds.Height : 0f;
        var gap = noteBounds.IsEmpty ? 0f : textVisualBudget * 0.25f;
        var textWidth = captionBounds.Width * scale + (noteBounds.IsEmpty ? 0f : noteBounds.Width * noteScale + gap);
        // If the note, gap and caption together are too wide, all three shrink by one factor. A
        // 400-unit line in a 300-unit area gets fit = 0.75, and textWidth becomes exactly the safe
        // width.
        if (textWidth > safe.Width && textWidth > 0)
        {
            var fit = safe.Width / textWidth;
            scale *= fit;
            noteScale *= fit;
            gap *= fit;
            textWidth = safe.Width;
        }
        var captionH = captionBounds.Height * scale;
        var contentH = captionH + qrPrintGap + qrExtentForLayout;
        // The caption, gap and QR block is centred vertically, but never placed above the top of
        // the safe area when it is too tall.
        var y = safe.Y + Math.Max(0f, (safe.Height - contentH) / 2f);
        var x = safe.X + (safe.Width - textWidth) / 2f;
        // The baseline here is the bottom of the caption's ink, not a font baseline. The note,
        // caption and QR top are all placed from it.
        var baseline = y + captionH;

        using var textTransform = new Drawing2D.Matrix();
        if (!noteBounds.IsEmpty)
        {
            textTransform.Reset();
            // The matrix steps are prepended, so a point is first moved left by the ink's X, then
            // scaled, then moved into place. The note's left ink edge lands at x and its ink
            // bottom on the baseline.
            textTransform.Translate(x, baseline - noteBounds.Bottom * noteScale);
            textTransform.Scale(noteScale, noteScale);
            textTransform.Translate(-noteBounds.X, 0);
            note.Transform(textTransform);
            g.FillPath(Drawing.Brushes.Black, note);
            // The note sits to the left of the caption, so x moves past the note and the gap
            // before the caption is placed.
            x += noteBounds.Width * noteScale + gap;
        }
        textTransform.Reset();
        textTransform.Translate(x, baseline - captionBounds.Bottom * scale);
        textTransform.Scale(scale, scale);
        textTransform.Translate(-captionBounds.X, 0);
        caption.Transform(textTransform);
        g.FillPath(Drawing.Brushes.Black, caption);

        // Without an encoded matrix only the text is printed.
        if (matrixForLayout is null) return;

        const int qrBorderModules = layoutQrBorder;
        var layoutQrExtent = qrExtentForLayout;
        var qrOrigin = new Drawing.PointF(safe.X + (safe.Width - layoutQrExtent) / 2f, baseline + qrPrintGap);

        var qrPts = new[] { qrOrigin };
        // The top-left corner is rounded in device space and mapped back, through any rotation.
        // Together with whole-dot module sizes, this puts module edges on pixel boundaries.
        g.TransformPoints(Drawing2D.CoordinateSpace.Device, Drawing2D.CoordinateSpace.World, qrPts);
        qrPts[0] = new Drawing.PointF(MathF.Round(qrPts[0].X), MathF.Round(qrPts[0].Y));
        g.TransformPoints(Drawing2D.CoordinateSpace.World, Drawing2D.CoordinateSpace.Device, qrPts);
        // The two-module border on each side stays unpainted as the quiet zone, so drawing starts
        // two modules in.
        var qrX = qrPts[0].X + qrBorderModules * unitForLayout;
        var qrY = qrPts[0].Y + qrBorderModules * unitForLayout;

        var smoothingMode = g.SmoothingMode;
        var pixelOffsetMode = g.PixelOffsetMode;
        // Anti-aliasing off and a half-pixel offset keep module edges sharp. Both settings are
        // saved and restored in the finally block so the caller's graphics state stays as it was.
        g.SmoothingMode = Drawing2D.SmoothingMode.None;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
        try
        {
            for (var row = 0; row < layoutQrSize; row++)
            {
                var column = 0;
                while (column < layoutQrSize)
                {
                    // Each row is drawn as runs of dark modules. A row 1,1,1,0,1 becomes one
                    // rectangle three modules wide and one a single module wide, which means fewer
                    // fill calls and no seams between neighbours.
                    if (!matrixForLayout![row, column]) { column++; continue; }
                    var runStart = column;
                    while (column < layoutQrSize && matrixForLayout[row, column]) column++;
                    g.FillRectangle(Drawing.Brushes.Black, qrX + runStart * unitForLayout, qrY + row * unitForLayout, (column - runStart) * unitForLayout, unitForLayout);
                }
            }
        }
        finally
        {
            g.SmoothingMode = smoothingMode;
            g.PixelOffsetMode = pixelOffsetMode;
        }
    }

    /// <summary>
    /// Returns a family that the caller owns and disposes. If the preferred family cannot be
    /// created, the bare catch falls back to the generic sans-serif family, so drawing still has a
    /// font.
    /// </summary>
    private static Drawing.FontFamily CreateServiceLabelFamily()
    {
        try { return new Drawing.FontFamily(NumberFontFamily); }
        catch { return new Drawing.FontFamily(Drawing.Text.GenericFontFamilies.SansSerif); }
    }

    /// <summary>
    /// The counter and the usage statistics are updated on every call. The diagnostic event is
    /// built only when diagnostic logging is enabled.
    /// </summary>
    private void LogServiceLabelResult(ServiceLabel label, PrintExecutionResult result, long queueWaitMs, long printMs)
    {
        DiagCounters.Label(result.Success);
        if (result.Success)
        {
            // A TSPL mode means the "tspl" channel. Otherwise the result counts as "fallback" when
            // a fallback was recorded or the current speed mode is not Windows, and as "gdi" only in
            // the remaining case.
            var channel = result.Mode.StartsWith("TSPL", StringComparison.Ordinal) ? "tspl"
                : (result.Fallback is not null || ResolveCurrentPrintSpeedMode() != Models.PrintSpeedMode.Windows) ? "fallback" : "gdi";
            _lastChannel = channel;
            Usage.UsagePrintStats.Shared.RecordSuccess(channel, MeasureLabelMs(channel, result.Steps), result.Steps.GdiStartMs, result.Steps.GdiEndMs);
        }
        else
        {
            Usage.UsagePrintStats.Shared.RecordFailure(result.Error, label.Caption, label.Caption, label.QrText);
        }
        if (!DiagLog.Enabled) return;
        // Any exception while building or writing the diagnostic event is swallowed, so logging
        // never throws out of this method.
        try
        {
            // The label size comes from the placement when it is set, and otherwise from the
            // configured label width and height.
            var lw = result.Placement.LabelMm ?? (_cfg!.LabelWidthMm, _cfg.LabelHeightMm);
            var fields = new DiagFields()
                .Add("src", label.Source).Add("ref", label.Reference).Add("cell", label.Caption).Add("qr_text", label.QrText)
                .Add("result", result.Success ? "ok" : "error").Add("printer", _cfg!.PrinterName).Add("label_mm", $"{lw.Item1}x{lw.Item2}")
                .Add("mode_req", ResolveCurrentPrintSpeedMode().ToString()).Add("mode", result.Mode)
                .Add("queue_ms", queueWaitMs).Add("print_ms", printMs);
            AddPrintSteps(fields, result.Steps);
            // Fallback and error texts are cut to 300 characters before logging.
            fields.Add("fallback", DiagLog.Truncate(result.Fallback, 300)).Add("err", DiagLog.Truncate(result.Error, 300));
            AddPrintPlacement(fields, result.Placement);
            AddDriverStages(fields, result.Steps, _cfg.PrinterName);
            DiagLog.Event("PRINT", fields);
        }
        catch { }
    }

    /// <summary>
    /// Both values are millimetres expressed in hundredths of an inch (mm / 0.254), for example 2 /
    /// 0.254 = 7.874016.
    /// </summary>
    private static readonly float s_centerMarginHi = 7.874016f; // 2 mm
    private static readonly float s_verticalShiftHi = 11.811024f; // 3 mm

    private static readonly ConcurrentDictionary<(string Name, float SizeInPixels, Drawing.FontStyle Style), Drawing.Font> s_fontCache = new();
    /// <summary>
    /// Each Lazy format is built once on first use and then shared by all callers, so the same
    /// StringFormat instance is reused everywhere.
    /// </summary>
    private static readonly Lazy<Drawing.StringFormat> s_numberFormat = new(() => new Drawing.StringFormat(Drawing.StringFormatFlags.NoClip | Drawing.StringFormatFlags.NoWrap) { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center, Trimming = Drawing.StringTrimming.None });
    private static readonly Lazy<Drawing.StringFormat> s_centeredFormat = new(() =>
    {
        var centered = new Drawing.StringFormat(Drawing.StringFormat.GenericTypographic) { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center, Trimming = Drawing.StringTrimming.None };
        centered.FormatFlags |= Drawing.StringFormatFlags.MeasureTrailingSpaces | Drawing.StringFormatFlags.NoWrap | Drawing.StringFormatFlags.NoClip;
        return centered;
    });
    private static readonly Lazy<Drawing.StringFormat> s_measureFormat = new(() => new Drawing.StringFormat(Drawing.StringFormatFlags.NoClip | Drawing.StringFormatFlags.NoWrap));

    /// <summary>
    /// The layout caches are keyed by whole dots, so tiny float differences in page sizes do not
    /// create separate entries. The ConcurrentDictionary caches are unbounded, while the framed
    /// LruCache variants hold at most 64 entries each.
    /// </summary>
    private static readonly ConcurrentDictionary<(int PaperWidthDots, int PaperHeightDots, int ShiftDots), (RectangleF Qr, RectangleF Number, float DateFontSize)> s_siteLayoutCache = new();

    private static readonly ConcurrentDictionary<(int PaperWidthDots, int PaperHeightDots, int ShiftDots, bool LeftToRight, int Digits, int StyleKey), RectangleF> s_numberLayoutCache = new();
    private static readonly ConcurrentDictionary<(int PaperWidthDots, int PaperHeightDots), float> s_siteFontSizeCache = new();
    private static readonly LruCache<(int PaperWidthDots, int PaperHeightDots, int ShiftDots), (RectangleF Qr, RectangleF Number, float DateFontSize)> s_framedSiteLayoutCache = new(capacity: 64);
    private static readonly LruCache<(int PaperWidthDots, int PaperHeightDots, int ShiftDots, bool LeftToRight, int Digits, int StyleKey), RectangleF> s_framedNumberLayoutCache = new(capacity: 64);
    private static readonly LruCache<(int PaperWidthDots, int PaperHeightDots, DeviceMapping DeviceMapping), float> s_framedSiteFontSizeCache = new(capacity: 64);

    /// <summary>
    /// Both backoff tables are keyed by printer name, ignoring case. Entries hold an expiry time
    /// and a failure count, paired with the 20-second and 2-minute TTLs below.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> s_rawBackoffUntil = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, int> s_rawFailureCounts = new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan RawShortBackoffTtl = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RawLongBackoffTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Every hint is a lowercase fragment of a printer name.
    /// </summary>
    private static readonly string[] s_tsplPrinterHints =
    [
        "tsc", "tspl",
        "rongta", "rp4", "rp58", "rp80", "rp325", "rp410",
        "xprinter", "gprinter", "argox", "godex", "bixolon", "postek",
        "citizen", "intermec", "sato", "poscenter", "pos center", "pc-58", "pc-365", "pc-80", "pc365",
        "atol", "mertech", "datamax", "honeywell", "printronix", "mprint", "label", "thermal"
    ];

    private static readonly string[] s_zplPrinterHints = ["zebra", "zdesigner", "gk420", "gx", "zd", "zt", "lp2844"];

    /// <summary>
    /// The key includes the number string itself, so each distinct number and geometry takes its
    /// own slot among the 4096 entries.
    /// </summary>
    private static readonly LruCache<(string Number, int LabelWidthDots, int LabelHeightDots, bool Rotate180, bool ComplexDateBox, string ChosenFontName, DeviceMapping DeviceMapping), TsplNumberLayout> s_tsplNumberLayoutCache = new(capacity: 4096);

    private static readonly LruCache<(string Initial, RectangleF DestinationRect, SiteTextPlan Plan, float StartingPointSize, bool BoldNumberStroke, int NumberDigits), SiteTextLayout?> s_siteTextLayoutCache = new(capacity: 64);

    private static readonly ConcurrentDictionary<(string Url, int WidthPx, int PadPx, int DpiX, int DpiY), SiteTextPlan> s_siteTextPlanCache = new();

    private static readonly ConcurrentDictionary<(string Url, int ModuleMm, int MaxDataCodewords, int DpiX, int DpiY), QrPlan?> s_qrPlanCache = new();

    private static readonly LruCache<(string Name, string Caption, int LineHeightPx, int AreaWidth, int AreaHeight, int LabelWidthDots, int LabelHeightDots, int ImageWidthBytes), float> s_numberTargetCache = new(capacity: 4096);

    private static readonly LruCache<(string Caption, float ClockFontSize, RectangleF DestinationRect, SiteTextPlan Plan, float DpiX, DeviceMapping DeviceMapping), AcceptanceDateBox?> s_noQrDateColumnCache = new(capacity: 64);

    /// <summary>
    /// The acceptance samples are measured once, lazily, from a fixed all-zero timestamp template.
    /// The date sample uses the part before the space and the clock sample the last part.
    /// </summary>
    private static readonly Lazy<RectangleF> s_acceptanceSample = new(() => MeasureAcceptanceSample("00.00.0000 00:00:00"));
    private static readonly Lazy<RectangleF> s_acceptanceDateLineSample = new(() => MeasureAcceptanceSample("00.00.0000 00:00:00".Split(' ')[0]));
    private static readonly Lazy<RectangleF> s_acceptanceClockSample = new(() => { var timestampParts = "00.00.0000 00:00:00".Split(' '); return MeasureAcceptanceSample(timestampParts[^1]); });

    /// <summary>
    /// The performance log lives in the app data folder, with a 5 MiB (5,242,880-byte) size limit
    /// and three archives.
    /// </summary>
    private static readonly AsyncFileLogger s_performanceLog = AsyncFileLogger.ForFile(
    Path.Combine(AppSettings.AppDataFolder, "print_performance.log"),
    maxBytes: 5L * 1024 * 1024,
    keepHistory: 3);

    private static readonly TimeSpan DriverAnswersTtl = TimeSpan.FromMinutes(1);
    private static readonly object s_driverAnswersLock = new();
    /// <summary>
    /// Both caches are keyed by printer name, ignoring case, and keep a validity deadline next to
    /// each answer. This goes together with the one-minute DriverAnswersTtl and its lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> s_printerValidUntil = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (DateTime ValidUntil, PaperSize Size)> s_paperSizeCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null and NaN timings are left out entirely rather than logged as empty or invalid values.
    /// </summary>
    internal static void AddMs(DiagFields f, string key, double? ms)
    { if (ms.HasValue && !double.IsNaN(ms.Value)) f.Add(key, ms.Value); }

    /// <summary>
    /// As a record struct it compares by value field by field. For the Image array this means
    /// comparing the reference, not the bytes.
    /// </summary>
    private readonly record struct FramedTsplArea(byte[] Image, int X, int Y, int WidthBytes, int Height, string Skip, bool QrDrawn, DiagFields? QrLog = null, LabelVariantKey? Variant = null, EditOutcome? Edits = null);

    private readonly partial record struct TsplNumberLayout(float FontSize, Drawing.FontStyle FontStyle, RectangleF NumberRect, AcceptanceDateBox? Date, SiteTextPlan SitePlan);
}
