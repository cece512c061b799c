/*
 * Records the outcome of each label print in counters, usage statistics and the diagnostic log,
 * and builds the GDI print document for one label. BuildDocument checks the printer through a
 * one-minute validity cache. It then sets copies, margins, orientation and a paper size, which
 * ResolvePaperSize finds or creates and caches per printer and size, and hooks RenderLabel to
 * PrintPage with options resolved once. RenderLabel moves the origin to the paper corner and can
 * rotate the page 180°. It sends prefixed or QR labels to a separate renderer; otherwise it sizes
 * and places the bare number, an optional acceptance date and the site band.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using PrinterSettings = System.Drawing.Printing.PrinterSettings;
using System.Drawing.Text;
using System.Globalization;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services.Usage;

namespace pridevio.Services;

/// <summary>
/// Prints a large number label to thermal labels. Rotate180
/// rotates the rendering 180° for printers that cut on the opposite side.
/// </summary>
public sealed partial class PrintService
{
    /// <summary>
    /// Counts the result, records it in usage statistics, and then writes a PRINT diagnostic event
    /// only when the log is enabled.
    /// </summary>
    private void LogPrintResult(string source, string reference, string number,
        PrintExecutionResult result, long queueWaitMs, long printMs,
        string? rawNumber = null, string? qrPayload = null)
    {
        DiagCounters.Label(result.Success);

        if (result.Success)
        {
            // The ordinal check is case-sensitive. Mode "TSPL…" gives "tspl". Otherwise a non-null
            // Fallback, or a current speed mode other than Windows, gives "fallback". Only a plain
            // Windows GDI print gives "gdi". _lastChannel changes only on success.
            _lastChannel = result.Mode.StartsWith("TSPL", StringComparison.Ordinal)
                ? "tspl" : result.Fallback != null || ResolveCurrentPrintSpeedMode() != PrintSpeedMode.Windows ? "fallback" : "gdi";
            UsagePrintStats.Shared.RecordSuccess(_lastChannel, MeasureLabelMs(_lastChannel, result.Steps), result.Steps.GdiStartMs, result.Steps.GdiEndMs);
        }
        else
        {
            // Failures keep the raw number and QR payload so the usage statistics can show what
            // failed to print.
            UsagePrintStats.Shared.RecordFailure(result.Error, number, rawNumber, qrPayload);
        }

        if (!DiagLog.Enabled) return;
        try
        {
            // cell_raw falls back to the formatted number. date is null when the result has no
            // date flag, otherwise "on" or "off". Density and speed use the invariant culture so
            // the log does not vary by locale.
            var fields = new DiagFields()
                .Add("src", source).Add("ref", reference).Add("cell", number).Add("cell_raw", rawNumber ?? number).Add("result", result.Success ? "ok" : "error")
                .Add("printer", _cfg.PrinterName).Add("label_mm", $"{_cfg.LabelWidthMm}x{_cfg.LabelHeightMm}")
                .Add("mode_req", ResolveCurrentPrintSpeedMode().ToString()).Add("mode", result.Mode)
                .Add("date", result.Date == null ? null : result.Date.Value ? "on" : "off")
                .Add("density", result.Density?.ToString(CultureInfo.InvariantCulture))
                .Add("speed", result.Speed?.ToString(CultureInfo.InvariantCulture))
                .Add("tone", result.Tone)
                .Add("queue_ms", queueWaitMs).Add("print_ms", printMs);
            AddPrintSteps(fields, result.Steps);
            // Fallback and error texts go through DiagLog.Truncate with a limit of 300 before they
            // are added.
            DiagLog.Event("PRINT", fields
                .Add("fallback", DiagLog.Truncate(result.Fallback, 300))
                .Add("err", DiagLog.Truncate(result.Error, 300)));
        }
        catch { /* never let logging break printing */ }
    }

    private static void AddPrintSteps(DiagFields fields, PrintSteps steps)
    {
        fields.Add("gate_ms", steps.GateMs);
        fields.Add("tspl_build_ms", steps.TsplBuildMs);
        // Spooler timings are added only when the result carries raw-port steps; GDI-only prints
        // log just the common timings.
        if (steps.Raw is { } raw)
        {
            fields.Add("open_ms", raw.OpenMs);
            fields.Add("startdoc_ms", raw.StartDocMs);
            fields.Add("startpage_ms", raw.StartPageMs);
            fields.Add("write_ms", raw.WriteMs);
            fields.Add("endpage_ms", raw.EndPageMs);
            fields.Add("enddoc_ms", raw.EndDocMs);
            fields.Add("close_ms", raw.CloseMs);
        }
        fields.Add("build_ms", steps.BuildMs);
        fields.Add("margin_ms", steps.MarginMs);
        fields.Add("print_call_ms", steps.PrintCallMs);
    }

    /// <summary>
    /// Counts the skip even when diagnostic logging is off; only the event itself depends on
    /// DiagLog.Enabled.
    /// </summary>
    public static void LogPrintSkipped(string source, string reference, string number,
        string reason, string detail = null)
    {
        DiagCounters.Skip();
        if (!DiagLog.Enabled) return;
        DiagLog.Event("PRINT", new DiagFields()
            .Add("src", source).Add("ref", reference).Add("cell", number).Add("result", "skip")
            .Add("reason", reason).Add("detail", detail));
    }

    // Printer and paper-size lookups are hot: a batch reprint (or a
    // paused-queue drain) can hit these many times per second, each doing a
    // synchronous spooler call. Cache with a 1-minute TTL — a
    // printer unplugged mid-queue is caught by the next TTL expiry.

    /// <summary>
    /// <see cref="PrinterSettings.IsValid"/> with a 1-minute per-printer cache.
    /// </summary>
    private static bool IsPrinterValidCached(PrinterSettings printerSettings)
    {
        // A null printer name maps to the empty key, so the default printer has its own single
        // entry.
        string key = printerSettings.PrinterName ?? string.Empty;
        // Only positive results are cached, so a valid printer checked within the last minute
        // skips the spooler call.
        if (s_printerValidUntil.TryGetValue(key, out DateTime until) && until > DateTime.UtcNow) return true;
        bool valid = printerSettings.IsValid;
        // An invalid result removes any entry, so the next call asks the spooler again instead of
        // reusing an old "valid".
        if (valid) s_printerValidUntil[key] = DateTime.UtcNow.AddMinutes(1);
        else s_printerValidUntil.TryRemove(key, out _);
        return valid;
    }

    // ── Print document ─────────────────────────────────────────────
    private PrintDocument BuildDocument(string num, string? qrPayload, DateTime acceptedAt, bool printDate, int density, bool sideDate)
    {
        // A new PrinterSettings targets the system default printer unless a name is configured.
        var settings = new PrinterSettings();
        if (!string.IsNullOrWhiteSpace(_cfg.PrinterName)) settings.PrinterName = _cfg.PrinterName;

        // An unavailable printer stops here with a user-facing message, before any document is
        // built.
        if (!IsPrinterValidCached(settings))
            throw new InvalidOperationException(Messages.Print.PrinterUnavailable(_cfg.PrinterName));

        // Copies are kept between 1 and 10: 0 becomes 1, and 25 becomes 10.
        settings.Copies = (short)Math.Clamp(_cfg.Copies, 1, 10);

        // StandardPrintController prints without the status dialog that the default controller
        // shows.
        var doc = new PrintDocument
        {
            DocumentName = "Label-" + num,
            PrintController = new StandardPrintController(),
            PrinterSettings = settings,
        };

        ConfigurePageSettings(doc);

        var options = ResolveLabelOptions(qrPayload, acceptedAt, printDate, density, sideDate);
        // Options are resolved once, and the handler captures them with num, so every PrintPage
        // call renders the same label.
        doc.PrintPage += (_, e) => RenderLabel(e, num, options);

        return doc;
    }

    /// <summary>
    /// Each setting is written to both the document's page settings and the printer's default page
    /// settings.
    /// </summary>
    private void ConfigurePageSettings(PrintDocument doc)
    {
        var settings = doc.PrinterSettings;
        var pageSettings = doc.DefaultPageSettings;
        var margins = SafeMargins();
        pageSettings.Margins = margins;
        settings.DefaultPageSettings.Margins = margins;

        bool landscape = _cfg.IsLandscape;
        pageSettings.Landscape = landscape;
        settings.DefaultPageSettings.Landscape = landscape;

        // Captured before the lookup so a failed lookup can put the printer's own size back.
        var originalPaperSize = settings.DefaultPageSettings.PaperSize;

        try
        {
            var paperSize = ResolvePaperSize(settings, _cfg.LabelWidthMm, _cfg.LabelHeightMm);
            pageSettings.PaperSize = paperSize;
            settings.DefaultPageSettings.PaperSize = paperSize;
            // Success clears the warning flag, so a later run of failures warns once again.
            _paperSizeFallbackWarned = false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidPrinterException)
        {
            // With no original size to restore, the page keeps whatever it had, and no notice is
            // raised.
            if (originalPaperSize == null) return;
            pageSettings.PaperSize = originalPaperSize;
            settings.DefaultPageSettings.PaperSize = originalPaperSize;

            if (!_paperSizeFallbackWarned)
            {
                _paperSizeFallbackWarned = true;
                Notify(Messages.Print.PaperSizeUnsupported(_cfg.LabelWidthMm, _cfg.LabelHeightMm, FormatPaperSize(originalPaperSize)));
            }
        }
    }

    // Cached by printer+size with a 1-minute TTL (same rationale as
    // IsPrinterValidCached: the spooler walk is a sync call).
    private static PaperSize ResolvePaperSize(PrinterSettings settings, int widthMm, int heightMm)
    {
        // Example: a 58×40 mm label gives 228×157 hundredths of an inch and the key
        // "Printer|228x157".
        int width = ToHundredthInch(widthMm);
        int height = ToHundredthInch(heightMm);
        string key = $"{settings.PrinterName}|{width}x{height}";
        if (s_paperSizeCache.TryGetValue(key, out var cached) && cached.ValidUntil > DateTime.UtcNow)
            return cached.Size!;

        // The first printer size within one hundredth of an inch in both width and height wins.
        // Width is compared only with width, so a rotated match is not accepted.
        PaperSize? found = settings.PaperSizes.Cast<PaperSize>()
            .FirstOrDefault(ps => Math.Abs(ps.Width - width) <= 1 && Math.Abs(ps.Height - height) <= 1);
        if (found is null)
        {
            // With no match, a custom size with RawKind 0 is made; it is cached for a minute like
            // a found size.
            PaperSize newPaperSize = new("Custom", width, height);
            newPaperSize.RawKind = 0;
            found = newPaperSize;
        }
        s_paperSizeCache[key] = (DateTime.UtcNow.AddMinutes(1), found);
        return found;
    }

    private static int ToHundredthInch(int millimetres)
    {
        // Input is clamped to 10–500 mm before conversion: 5 mm is treated as 10 and gives 39.
        int mm = Math.Clamp(millimetres, 10, 500);
        return (int)Math.Round(mm * 3.937007874);
    }

    private static string FormatPaperSize(PaperSize size)
    {
        // Reverses ToHundredthInch so the notice can show the fallback size in millimetres.
        double widthMm = size.Width / 3.937007874;
        double heightMm = size.Height / 3.937007874;
        return Messages.Print.PaperSizeFormat(widthMm, heightMm, size.PaperName);
    }

    private Margins SafeMargins() => new Margins(0, 0, 0, 0);

    private void RenderLabel(PrintPageEventArgs e, string num, LabelOptions options)
    {
        if (e.Graphics is null) throw new InvalidOperationException("Graphics context is null");
        var gfx = e.Graphics;

        // Every later size in this method is in 1/100 inch, matching PaperSize and the hard
        // margins.
        gfx.PageUnit = GraphicsUnit.Display;
        gfx.SmoothingMode = SmoothingMode.HighQuality;
        gfx.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var pageSettings = e.PageSettings;
        long renderStarted = Stopwatch.GetTimestamp();
        float offsetX = pageSettings?.HardMarginX ?? 0f;
        float offsetY = pageSettings?.HardMarginY ?? 0f;
        // The time is added to MarginMs, not assigned, so repeated renders in one job accumulate
        // it.
        _steps.MarginMs = (_steps.MarginMs ?? 0) + Stopwatch.GetElapsedTime(renderStarted).TotalMilliseconds;
        if (pageSettings?.PaperSize is null)
            throw new InvalidOperationException("PaperSize is not configured. Please select a valid paper size.");
        float paperWidth = pageSettings.PaperSize.Width;
        float paperHeight = pageSettings.PaperSize.Height;
        // Landscape swaps the sides so width and height follow the drawing orientation.
        if (pageSettings.Landscape) (paperWidth, paperHeight) = (paperHeight, paperWidth);

        // Shifting by the hard margins puts the origin at the physical paper corner. Transforms
        // are prepended, so with Rotate180 a point (x, y) is rotated first, then mapped to
        // (paperWidth − x, paperHeight − y), and shifted last.
        gfx.TranslateTransform(-offsetX, -offsetY);
        if (_cfg.Rotate180)
        {
            gfx.TranslateTransform(paperWidth, paperHeight);
            gfx.RotateTransform(180f);
        }

        var number = CellNumber.Parse(num);
        // A prefix or any QR payload sends the whole label to the prefixed renderer; everything
        // below handles a bare number only.
        if (number.HasPrefix || options.QrPayload != null)
        {
            RenderPrefixedGdiLabel(gfx, number, paperWidth, paperHeight, options);
            e.HasMorePages = false;
            return;
        }
        string coreNumber = number.Core;
        var layoutParams = GetNumberLayoutParameters(coreNumber);
        // Non-breaking hyphen keeps the number on a single line.
        string printableNumber = coreNumber.Replace('-', '‑');

        // Example for the profile: 60×40 gives a ratio of 1.5, which is not square, while 50×40
        // gives 1.25, which is square. The Math.Max guard keeps a zero height from dividing by
        // zero.
        int digitCount = printableNumber.Count(char.IsDigit);
        bool hasHyphen = coreNumber.Contains('-', StringComparison.Ordinal);
        bool isSquareLabel = (paperWidth / Math.Max(1f, paperHeight)) < 1.3f;
        var profile = ResolveLayoutProfile(digitCount, hasHyphen, isSquareLabel);
        var (siteBand, _, gapHeight) = BuildSiteRectangles(paperWidth, paperHeight, layoutParams.Item1);
        var numberRect = BuildNumberRectangle(paperWidth, paperHeight, profile, siteBand.Height, gapHeight, digitCount, hasHyphen, isSquareLabel);

        var numberFormat = s_numberFormat.Value;

        // The scale is floored at 0.4: a profile scale of 0.5 times a parameter of 0.6 gives 0.3,
        // which becomes 0.4.
        float autoScale = Math.Max(0.4f, 1.0f * profile.AutoScale * layoutParams.Item3);
        // A configured positive font size is passed as a fixed size; otherwise null lets the size
        // be chosen automatically.
        var fontNum = BuildNumberFontCached(gfx, printableNumber, numberRect,
            _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular,
            _cfg.FontSize > 0 ? _cfg.FontSize : null,
            autoScale);
        // Display units are 1/100 inch; this converts millimetres to units.
        const float unitsPerMm = 3.937008f;
        var site = ResolveSiteTextPlan(gfx, paperWidth, paperHeight, unitsPerMm);

        // Grow the number to the profile's target height before placing it.
        if (_cfg.FontSize <= 0)
        {
            var numberStyle = _cfg.BoldFont ? FontStyle.Bold : FontStyle.Regular;
            float targetHeight = ResolveNumberTarget(gfx, number.Full, numberStyle, paperWidth,
                siteBand, unitsPerMm,
                () => MeasureGdiProfileHeight(gfx, coreNumber, paperWidth, paperHeight,
                    numberStyle, null),
                0f);
            fontNum = GrowGdiNumber(gfx, printableNumber, fontNum, numberRect, numberFormat, targetHeight);
        }

        // Acceptance date above the site band, when the label carries one.
        AcceptanceDateBox? datePlacement = options.AcceptanceText == null
            ? null
            : PlaceDateAboveSite(gfx, siteBand, site, unitsPerMm, paperWidth, paperHeight / unitsPerMm, false);

        float digitAreaRight = paperWidth;
        float numberOffset = 0f;
        float devicePerUnit = MeasureDevicePerUnit(gfx);

        // Side date: move the date into a right-hand column only when the
        // digits do not fit under the stacked date but do fit beside it.
        const float boundsEpsilon = 0.01f;
        // A side date needs the option, a stacked date placement and a positive device scale;
        // otherwise the date stays above the site band.
        if (options.SideDate && datePlacement is { } dp && devicePerUnit > 0f)
        {
            var baseInk = EstimateGdiNumberInk(printableNumber, fontNum, numberRect, numberFormat);
            // The inset is 0.5 mm on labels under 30 mm high and 1 mm otherwise, and it is taken
            // off the date's number limit.
            float inset = (paperHeight / unitsPerMm < 30f ? 0.5f : 1f) * unitsPerMm;
            float limit = dp.NumberLimit - inset;
            if (baseInk.Height > limit + boundsEpsilon
                && NoQrDateColumn(gfx, paperWidth, siteBand, site, unitsPerMm) is { } col)
            {
                // The slot ends 0.5 mm left of the date column.
                float slot = col.Box.Left - 0.5f * unitsPerMm;
                // Seam width snapped to whole device dots.
                float seam = MathF.Ceiling(0.5f * unitsPerMm * devicePerUnit - 0.001f) / devicePerUnit;
                // Ink height scaled down to the slot width.
                float measured = baseInk.Width <= 0f ? baseInk.Height : baseInk.Height * Math.Min(1f, (slot - seam) / baseInk.Width);
                // The column is used only when the number's ink is no wider than the slot and is
                // still taller than the stacked limit after scaling to the slot width.
                if (baseInk.Width <= slot && measured > limit + boundsEpsilon)
                {
                    datePlacement = col;
                    digitAreaRight = slot;
                    // When the ink plus two dots would crowd the slot minus both seams, the number
                    // moves right by one seam and loses one seam on the right.
                    if (baseInk.Width + 2f / devicePerUnit > slot - 2f * seam)
                    {
                        numberOffset = seam;
                        digitAreaRight = slot - seam;
                    }
                }
            }
        }

        // Only a horizontal date limits the number's height; a vertical column date passes no
        // limit, and the right edge does the work.
        var (fittedFont, placedRect) = PlaceGdiNumber(
            gfx, printableNumber, fontNum, numberRect, numberFormat,
            digitAreaRight, paperHeight / unitsPerMm, siteBand.Top,
            datePlacement is { Vertical: false } v ? v.NumberLimit : (float?)null);
        fontNum = fittedFont;
        numberRect = placedRect;
        // The seam offset is applied after placement so it does not change the fitted size.
        numberRect.Offset(numberOffset, 0f);
        // Grey tone draws the number through DrawGreyNumber within its ink box.
        if (options.Tone == NumberTone.Grey)
        {
            // The ink box is grown by 1 mm on each side, and the callback draws the same string
            // inside it through DrawGreyNumber with GdiBlackThreshold.
            var numberInk = EstimateGdiNumberInk(printableNumber, fontNum, numberRect, numberFormat);
            float renderMargin = unitsPerMm;
            numberInk.Inflate(renderMargin, renderMargin);
            DrawGreyNumber(gfx, numberInk, GdiBlackThreshold, probe =>
                probe.DrawString(printableNumber, fontNum, Brushes.Black, numberRect, numberFormat));
        }
        else
        {
            // Draw number text
            gfx.DrawString(
                printableNumber,
                fontNum,
                Brushes.Black,
                numberRect,
                numberFormat);
        }

        // The site band is drawn after the number and before the date, so the date is drawn last.
        DrawSiteBand(gfx, siteBand, site, unitsPerMm, false);

        if (datePlacement is { } datePlacementValue)
            DrawAcceptanceDate(gfx, options.AcceptanceText, datePlacementValue, unitsPerMm);

        // Each document renders exactly one page.
        e.HasMorePages = false;
    }
}
