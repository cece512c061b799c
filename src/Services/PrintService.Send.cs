/*
 * Sends one parcel label to the printer and draws on-screen previews that match what the printer
 * receives. A print either goes through the Windows driver as a PrintDocument or is sent as a raw
 * TSPL byte payload. Failures move from the code path to the bitmap path to the driver path, and
 * the reasons gather into one fallback string. Previews swap in thread-local render flags and
 * restore them afterwards. The TSPL preview decodes the same 1-bit job image that would go to the
 * printer. Static per-printer maps hold raw-failure counts and back-off deadlines.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Returns a result instead of throwing. The transport and fallbackReason locals record the
    /// last stage reached, so an exception returns the transport that failed along with every
    /// reason gathered before it.
    /// </summary>
    private PrintExecutionResult ExecutePrintGated(string number, long queueWaitMs, string qrPayload, DateTime acceptedAt,
        bool printDate, int density, bool sideDate, LabelGeometry geometry)
    {
        PrintDocument? document = null;
        var transport = "WINDOWS_GDI";
        string? fallbackReason = null;
        try
        {
            var mode = ResolveCurrentPrintSpeedMode();
            var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
            // The driver path is taken directly when Windows mode is selected, when no printer is
            // named, or when the printer is a PDF printer.
            if (mode == PrintSpeedMode.Windows || string.IsNullOrWhiteSpace(printerName) || IsPdfPrinter(printerName))
            {
                var buildStart = Stopwatch.GetTimestamp();
                document = BuildDocument(number, qrPayload, acceptedAt, printDate, density, sideDate, geometry);
                _steps.BuildMs = Stopwatch.GetElapsedTime(buildStart).TotalMilliseconds;
                var printStart = BeginDriverPrint();
                var printWatch = Stopwatch.StartNew();
                document.Print();
                printWatch.Stop();
                _steps.PrintCallMs = printWatch.Elapsed.TotalMilliseconds;
                EndDriverPrint(printStart);
                LogPrintPerformance(number, "WINDOWS_GDI", printWatch.ElapsedMilliseconds, queueWaitMs, null, null);
                return new PrintExecutionResult(true, string.Empty, "WINDOWS_GDI");
            }

            // A cached probe that reports no support does not stop the raw attempt. Its error only
            // becomes a prefix of the failure reason if the attempt also fails.
            var probe = _tsplCapabilityService.TryGetCached(printerName, geometry.SettingsWidthMm, geometry.SettingsHeightMm);
            var probeError = probe is not null && !probe.IsSupported
                ? probe.Error ?? "accelerated mode not confirmed"
                : null;
            transport = mode == PrintSpeedMode.CodeTspl ? "TSPL_CODE" : "TSPL_BITMAP";
            var result = mode == PrintSpeedMode.CodeTspl
                ? TryExecuteCodeTspl()
                : TryExecuteBitmapTspl(number, queueWaitMs, qrPayload, acceptedAt, printDate, density, sideDate, geometry);
            // A raw success clears the remembered driver fallback for this printer, so a later
            // failure is recorded fresh.
            if (result.Success)
            {
                RememberDriverFallback(printerName, false);
                return result;
            }

            // Reasons join with "; ". For example, a failed probe followed by failures of both raw
            // paths gives "accelerated mode not confirmed; <code error>; <bitmap error>".
            var reason = string.IsNullOrWhiteSpace(probeError) ? result.Error : probeError + "; " + result.Error;
            fallbackReason = reason;
            // In code mode a failure is retried as a bitmap before the driver is used. The reason
            // from the code attempt is passed on, so a bitmap success still reports why code mode
            // was not used.
            if (mode == PrintSpeedMode.CodeTspl)
            {
                transport = "TSPL_BITMAP";
                var bitmapResult = TryExecuteBitmapTspl(number, queueWaitMs, qrPayload, acceptedAt, printDate, density, sideDate, geometry, reason);
                if (bitmapResult.Success)
                {
                    RememberDriverFallback(printerName, false);
                    return bitmapResult;
                }

                reason = string.IsNullOrWhiteSpace(bitmapResult.Error) ? reason : reason + "; " + bitmapResult.Error;
                fallbackReason = reason;
            }

            // Both raw paths have failed at this point. The printer is marked as needing the
            // driver, and the label is printed through the driver, with the gathered reason
            // returned next to a success result.
            transport = "WINDOWS_GDI";
            RememberDriverFallback(printerName, true);
            var fallbackBuildStart = Stopwatch.GetTimestamp();
            document = BuildDocument(number, qrPayload, acceptedAt, printDate, density, sideDate, geometry);
            _steps.BuildMs = Stopwatch.GetElapsedTime(fallbackBuildStart).TotalMilliseconds;
            var fallbackPrintStart = BeginDriverPrint();
            var fallbackWatch = Stopwatch.StartNew();
            document.Print();
            fallbackWatch.Stop();
            _steps.PrintCallMs = fallbackWatch.Elapsed.TotalMilliseconds;
            EndDriverPrint(fallbackPrintStart);
            LogPrintPerformance(number, "WINDOWS_GDI", fallbackWatch.ElapsedMilliseconds, queueWaitMs, null, reason);
            return new PrintExecutionResult(true, string.Empty, "WINDOWS_GDI", reason);
        }
        catch (Exception ex)
        {
            return new PrintExecutionResult(false, ex.Message, transport, fallbackReason);
        }
        finally
        {
            // Disposes whichever PrintDocument was built, whether the driver path ran directly or
            // as a fallback.
            document?.Dispose();
        }
    }

    /// <summary>
    /// Build time goes into TsplBuildMs whether or not the build succeeds. A build exception
    /// becomes a failed TSPL_BITMAP result carrying the exception type and message, so the caller
    /// can fall back.
    /// </summary>
    private PrintExecutionResult TryExecuteBitmapTspl(string number, long queueWaitMs, string qrPayload, DateTime acceptedAt,
        bool printDate, int density, bool sideDate, LabelGeometry geometry, string? fallbackReason = null)
    {
        var buildStart = Stopwatch.GetTimestamp();
        byte[] payload;
        try
        {
            payload = BuildTsplBitmapPayload(number, qrPayload, acceptedAt, printDate, density, sideDate, geometry);
        }
        catch (Exception ex)
        {
            _steps.TsplBuildMs = Stopwatch.GetElapsedTime(buildStart).TotalMilliseconds;
            return new PrintExecutionResult(false, "TSPL build failed: " + ex.GetType().Name + ": " + ex.Message,
                "TSPL_BITMAP", fallbackReason);
        }

        _steps.TsplBuildMs = Stopwatch.GetElapsedTime(buildStart).TotalMilliseconds;
        return TryExecuteTspl(number, queueWaitMs, payload, "TSPL_BITMAP", fallbackReason, geometry);
    }

    /// <summary>
    /// The payload is thrown away. Only the error from the code-layout attempt is used, and the
    /// result is always a failure, which sends ExecutePrintGated on to the bitmap path.
    /// </summary>
    private static PrintExecutionResult TryExecuteCodeTspl()
    {
        TryBuildTsplCodePayload(out _, out var error);
        return new PrintExecutionResult(false, error ?? "TSPL_CODE layout failed.", "TSPL_CODE");
    }

    /// <summary>
    /// Sends the payload as a raw job named "Label-" plus the number. Raw channel timings are
    /// stored whatever the outcome.
    /// </summary>
    private PrintExecutionResult TryExecuteTspl(string number, long queueWaitMs, byte[] payload, string mode,
        string? fallbackReason, LabelGeometry geometry)
    {
        var printerName = _cfg.PrinterName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(printerName))
            return new PrintExecutionResult(false, "Printer name is empty.", mode, fallbackReason);

        var watch = Stopwatch.StartNew();
        var write = WindowsRawPrinterChannel.Write(printerName, "Label-" + number, payload);
        watch.Stop();
        _steps.Raw = write.Timings;
        if (!write.IsSuccess)
        {
            LogPrintPerformance(number, mode, watch.ElapsedMilliseconds, queueWaitMs, write.Error, fallbackReason);
            return new PrintExecutionResult(false, write.Error ?? mode + " print failed.", mode, fallbackReason);
        }

        // The capability cache is keyed by the unnormalized width and height from settings, the
        // same key ExecutePrintGated uses for TryGetCached, so the two match.
        _tsplCapabilityService.MarkSupported(printerName, geometry.SettingsWidthMm, geometry.SettingsHeightMm, mode + " succeeded.");
        LogPrintPerformance(number, mode, watch.ElapsedMilliseconds, queueWaitMs, null, fallbackReason);
        return new PrintExecutionResult(true, string.Empty, mode, fallbackReason);
    }

    /// <summary>
    /// Returns text for the user in Russian. An enum value not listed here falls back to its name.
    /// </summary>
    public string DescribeSpeedMode()
    {
        var mode = ResolveCurrentPrintSpeedMode();
        return mode switch
        {
            PrintSpeedMode.CodeTspl => "быстрый (TSPL-команды)",
            PrintSpeedMode.BitmapTspl => "быстрый (TSPL-растр)",
            PrintSpeedMode.Windows => "обычный (Windows)",
            _ => mode.ToString(),
        };
    }

    /// <summary>
    /// A missing resolver, or one that throws, gives Windows mode, so printing never fails just
    /// because the mode could not be read.
    /// </summary>
    private PrintSpeedMode ResolveCurrentPrintSpeedMode()
    {
        try
        {
            return _printSpeedModeResolver?.Invoke() ?? PrintSpeedMode.Windows;
        }
        catch
        {
            return PrintSpeedMode.Windows;
        }
    }

    /// <summary>
    /// Counts failures per printer. The first two failures set the short back-off and the third and
    /// later set the long one, each measured from now.
    /// </summary>
    private static void RegisterRawFailure(string printerName)
    {
        var failures = s_rawFailureCounts.AddOrUpdate(printerName, 1, static (_, current) => current + 1);
        var ttl = failures >= 3 ? RawLongBackoffTtl : RawShortBackoffTtl;
        s_rawBackoffUntil[printerName] = DateTime.UtcNow.Add(ttl);
    }

    /// <summary>
    /// Clears both the failure count and the deadline, so the next failure starts again at the
    /// short back-off.
    /// </summary>
    private static void ResetRawFailureState(string printerName)
    {
        s_rawFailureCounts.TryRemove(printerName, out _);
        s_rawBackoffUntil.TryRemove(printerName, out _);
    }

    /// <summary>
    /// Expired deadlines are removed here on read. True means the printer is still backing off, and
    /// remaining holds the time left.
    /// </summary>
    private static bool TryGetRawBackoffRemaining(string printerName, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (!s_rawBackoffUntil.TryGetValue(printerName, out var until))
            return false;

        if (until <= DateTime.UtcNow)
        {
            s_rawBackoffUntil.TryRemove(printerName, out _);
            return false;
        }

        remaining = until - DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Converts Stopwatch ticks to rounded milliseconds. For example, a difference of 15,000,000
    /// ticks at a frequency of 10,000,000 gives 1500.
    /// </summary>
    private static long GetElapsedMilliseconds(long timestamp) =>
        (long)Math.Round((Stopwatch.GetTimestamp() - timestamp) * 1000d / Stopwatch.Frequency);

    /// <summary>
    /// A zero or negative value takes the fallback, then the result is clamped to 10–500 mm. For
    /// example, 0 gives 40, 5 gives 10 and 600 gives 500.
    /// </summary>
    private static double NormalizeDimensionMillimetres(int value, int fallback) =>
        Math.Clamp(value > 0 ? value : fallback, 10, 500);

    /// <summary>
    /// One millimetre is 100/25.4 hundredths of an inch, so 40 mm gives about 157.48.
    /// </summary>
    private static float MmToHundredthInch(float mm) => mm * 3.937008f;

    /// <summary>
    /// Zeroes the render markers so EndDriverPrint can tell whether rendering happened during this
    /// print. Zero means "not set".
    /// </summary>
    private long BeginDriverPrint()
    {
        _renderFirstStart = 0L;
        _renderLastEnd = 0L;
        _steps.GdiRenderMs = null;
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// If rendering never marked both timestamps, the GDI start and end timings are left as they
    /// were. Otherwise they measure the wait before the first render and the time after the last
    /// one.
    /// </summary>
    private void EndDriverPrint(long printStart)
    {
        var printEnd = Stopwatch.GetTimestamp();
        if (_renderFirstStart == 0L || _renderLastEnd == 0L)
            return;

        _steps.GdiStartMs = Stopwatch.GetElapsedTime(printStart, _renderFirstStart).TotalMilliseconds;
        _steps.GdiEndMs = Stopwatch.GetElapsedTime(_renderLastEnd, printEnd).TotalMilliseconds;
    }

    /// <summary>
    /// Reads the configuration once into one geometry value, so the whole print uses the same
    /// settings. The layout is looked up by normalized size and orientation, while the raw sizes
    /// from settings are kept for the capability cache.
    /// </summary>
    private LabelGeometry SnapshotLabelGeometry()
    {
        var landscape = _cfg.IsLandscape;
        var rotate180 = _cfg.Rotate180;
        var settingsWidthMm = _cfg.LabelWidthMm;
        var settingsHeightMm = _cfg.LabelHeightMm;
        var widthMm = (int)NormalizeDimensionMillimetres(settingsWidthMm, 40);
        var heightMm = (int)NormalizeDimensionMillimetres(settingsHeightMm, 30);
        var layouts = _cfg.LabelLayouts;
        var layout = layouts.IsEmpty ? null : layouts.Find(LabelLayoutSettings.KeyFor(widthMm, heightMm, landscape));
        return new LabelGeometry(landscape, rotate180, widthMm, heightMm, layout, settingsWidthMm, settingsHeightMm);
    }

    /// <summary>
    /// Returns null for an empty number and for any exception, so a failed preview shows nothing
    /// instead of failing the caller.
    /// </summary>
    internal LabelPreviewResult? RenderLabelPreview(LabelPreviewRequest r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var start = Stopwatch.GetTimestamp();
        try
        {
            var number = r.Number?.Trim() ?? string.Empty;
            if (number.Length == 0)
                return null;

            var hidden = LabelElement.Find(r.HiddenElement);
            var only = LabelElement.Find(r.OnlyElement);
            var draft = r.Draft is { IsEmpty: false } requested ? requested : null;
            if (DrawPreview(r, number, draft, null, null) is not { } full)
                return null;

            var shown = full;
            // When one element is hidden or shown alone, a second drawing is made. The full
            // drawing still goes to BuildPreviewResult, so the partial one can be placed over it.
            if (hidden is not null || only is not null)
            {
                var partDraft = draft;
                // The partial drawing must use the frame the full drawing actually used. If the
                // full drawing skipped its frame, the identity frame is used. If the full drawing
                // scaled to a different percentage, that percentage is used with the requested
                // offsets.
                if (draft is not null && draft.HasFrame && full.Placement.FrameSkip is not null)
                {
                    partDraft = draft.WithFrame(LabelFrame.Identity);
                }
                else if (draft is not null && draft.HasFrame && full.Placement.FrameScalePercent is { } frameK
                         && frameK != draft.Frame.ScalePercent)
                {
                    partDraft = draft.WithFrame(LabelFrame.Create(draft.Frame.DxTenthMm, draft.Frame.DyTenthMm, frameK));
                }

                if (DrawPreview(r, number, partDraft, hidden, only) is not { } part)
                    return null;
                shown = part;
            }

            return BuildPreviewResult(r, full, shown, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Thread-local render state is saved and then set for preview work: the cache is read-only, QR
    /// logging is off and scene collection is on. It is restored in finally, so a later print on
    /// the same thread sees its previous state.
    /// </summary>
    private PreviewDrawing? DrawPreview(LabelPreviewRequest r, string number, LabelSet? draft, LabelElement? hidden, LabelElement? only)
    {
        var savedState = LabelThreadState.Capture();
        t_scene = null;
        t_variant = null;
        t_editOutcome = null;
        t_editWindow = null;
        t_cacheReadOnly = true;
        t_qrDrawn = false;
        t_qrRect = null;
        t_layoutShifted = false;
        t_qrLogOff = true;
        t_qrLogHold = false;
        t_qrLogHeld = null;
        t_sceneCollect = true;
        t_hideElement = hidden;
        t_onlyElement = only;
        try
        {
            // The invariant culture keeps the date format identical whatever the Windows locale
            // is.
            var date = r.PrintDate ? r.AcceptedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : null;
            var options = new LabelOptions(r.QrPayload, date, ResolveNumberTone(r.Density),
                AllowsSideDate(LabelRulesProfile(number, r.Profile)));
            return r.Mode == PrintSpeedMode.Windows
                ? DrawGdiPreview(r, number, options, draft)
                : DrawTsplPreview(r, number, options, draft);
        }
        finally
        {
            savedState.Restore();
        }
    }

    private PreviewDrawing DrawTsplPreview(LabelPreviewRequest r, string number, LabelOptions options, LabelSet? draft)
    {
        var widthMm = (int)NormalizeDimensionMillimetres(r.WidthMm, 40);
        var heightMm = (int)NormalizeDimensionMillimetres(r.HeightMm, 30);
        var geometry = new LabelGeometry(r.Landscape, r.Rotate180, widthMm, heightMm, draft, r.WidthMm, r.HeightMm);
        // Uses 8 dots per millimetre, so a 40×30 mm label is 320×240 dots. In landscape the canvas
        // is swapped to 240×320.
        var dotsWide = Math.Max(1, widthMm * 8);
        var dotsHigh = Math.Max(1, heightMm * 8);
        var canvasWidth = geometry.Landscape ? dotsHigh : dotsWide;
        var canvasHeight = geometry.Landscape ? dotsWide : dotsHigh;
        var placement = default(PrintPlacement);
        var image = BuildTsplJobImage(number, options, geometry, canvasWidth, canvasHeight, ref placement,
            out var imageX, out var imageY, out var bytesPerRow, out var rows);

        // Decodes the job image into a dot map in label orientation. Bits are read most
        // significant first, and a cleared bit means ink. For example, bit 10 of a row is in byte
        // 1 under mask 0x20. Rows and columns that fall outside the label are skipped.
        var ink = new bool[dotsWide * dotsHigh];
        for (var row = 0; row < rows; row++)
        {
            var y = imageY + row;
            if (y < 0 || y >= dotsHigh)
                continue;
            for (var bit = 0; bit < bytesPerRow * 8; bit++)
            {
                var x = imageX + bit;
                if (x >= 0 && x < dotsWide && (image[row * bytesPerRow + (bit >> 3)] & (0x80 >> (bit & 7))) == 0)
                    ink[y * dotsWide + x] = true;
            }
        }

        var pixels = new byte[canvasWidth * canvasHeight * 4];
        for (var py = 0; py < canvasHeight; py++)
        {
            for (var px = 0; px < canvasWidth; px++)
            {
                // Each canvas pixel is mapped back to its source dot. Landscape turns the image by
                // 90°, and Rotate180 then mirrors both axes.
                var sx = px;
                var sy = py;
                if (geometry.Landscape)
                {
                    sx = canvasHeight - 1 - py;
                    sy = px;
                }
                if (geometry.Rotate180)
                {
                    sx = dotsWide - 1 - sx;
                    sy = dotsHigh - 1 - sy;
                }

                // Writes an opaque grey value into all three colour bytes, so the channel order
                // does not matter.
                var value = ink[sy * dotsWide + sx] ? (byte)0 : (byte)255;
                var offset = (py * canvasWidth + px) * 4;
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }

        float left = 0f, top = 0f, right = canvasWidth, bottom = canvasHeight;
        var scalePercent = 100;
        var shrunk = false;
        // Frame bounds are only drawn when a frame is set and placement reports a shift. The scale
        // used is the one placement applied, otherwise the configured one. A frame counts as
        // shrunk only at 100% or below.
        if (geometry.HasFrame && placement.ShiftDots is { } shift)
        {
            var (dxDots, dyDots) = shift;
            scalePercent = placement.FrameScalePercent ?? geometry.FrameScalePercent;
            (left, top, right, bottom) = FrameBounds(canvasWidth, canvasHeight, dxDots, dyDots, scalePercent);
            shrunk = scalePercent <= FullScalePercent && IsFrameShrunk(canvasWidth, canvasHeight, dxDots, dyDots, scalePercent);
        }

        return new PreviewDrawing(pixels, canvasWidth, canvasHeight, placement, new PointF(left, top),
            RectangleF.FromLTRB(left, top, right, bottom), 8f, 8f, PointF.Empty, 0f, false, scalePercent, shrunk);
    }

    /// <summary>
    /// Compares the frame box with the canvas scaled by the percentage, rounding halves away from
    /// zero. For example, 90% of 320 gives 288, and a box from FrameBounds narrower than 288 by
    /// more than 0.001 counts as shrunk.
    /// </summary>
    private static bool IsFrameShrunk(float canvasWidth, float canvasHeight, int dxDots, int dyDots, int scalePercent)
    {
        var expectedWidth = scalePercent == FullScalePercent
            ? canvasWidth
            : MathF.Round(canvasWidth * scalePercent / 100f, MidpointRounding.AwayFromZero);
        var expectedHeight = scalePercent == FullScalePercent
            ? canvasHeight
            : MathF.Round(canvasHeight * scalePercent / 100f, MidpointRounding.AwayFromZero);
        var (left, top, right, bottom) = FrameBounds(canvasWidth, canvasHeight, dxDots, dyDots, scalePercent);
        return right - left < expectedWidth - 0.001f || bottom - top < expectedHeight - 0.001f;
    }

    /// <summary>
    /// Zero, negative and NaN all give 0. Otherwise the value is rounded up, allowing 0.0001 for
    /// float error, and then up again to an even number. For example, 3.00005 gives 4 and 4.2 gives
    /// 6.
    /// </summary>
    private static int EvenCeiling(float value)
    {
        if (!(value > 0f))
            return 0;

        var ceiling = (int)MathF.Ceiling(value - 0.0001f);
        return ceiling + (ceiling & 1);
    }
}
