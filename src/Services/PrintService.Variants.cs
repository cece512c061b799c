/*
 * Builds label previews and sweeps sample order numbers to find which layout variants a label can
 * take, then groups those samples into summaries. It also decides the real print mode and the
 * printer's resolution and margins, and places the order number so its ink can be resized. The
 * sweep runs DescribeVariantsCore on its own thread and pauses while printing is busy. Drawing
 * state is held in thread-static fields (t_scene, t_variant, t_editOutcome, and the hide/only
 * element), so BeginLabelDrawing, the scene calls and EndPrintScene must run on the thread that
 * draws. A measure pass records element shapes, and FinishLabelScene then resolves edits and
 * redraws in apply mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Converts the drawn label's boxes from label units to millimetres and collects warning codes.
    /// The shown drawing supplies only the pixels, size and paper origin; everything else comes
    /// from the label drawing.
    /// </summary>
    private static LabelPreviewResult BuildPreviewResult(LabelPreviewRequest r, PreviewDrawing label, PreviewDrawing shown, double elapsedMs)
    {
        var placement = label.Placement;
        var unitsPerMm = label.UnitsPerMm;
        // Element boxes are relative to the body, so the body origin is added before dividing. For
        // example, with 8 units per mm, X 80 and origin X 16 give (80 + 16) / 8 = 12 mm.
        RectangleF ToMm(RectangleF box) => new(
            (box.X + label.BodyOrigin.X) / unitsPerMm,
            (box.Y + label.BodyOrigin.Y) / unitsPerMm,
            box.Width / unitsPerMm,
            box.Height / unitsPerMm);

        var variant = placement.Layout;
        var elements = new List<PreviewElement>();
        var warnings = new List<string>();
        var edits = placement.Edits;
        if (edits is not null)
        {
            foreach (var edited in edits.Elements)
            {
                var isQr = string.Equals(edited.Id, LabelElement.Qr.Name, StringComparison.Ordinal);
                var sideDate = string.Equals(edited.Id, LabelElement.Date.Name, StringComparison.Ordinal)
                    && variant?.Date == "side";
                var finalMm = ToMm(edited.Final);
                var padMm = edited.Pad / unitsPerMm;
                // Uses the measured ink box when one exists. Otherwise the final box is shrunk
                // inward by the padding, capped at half its size so it can't go negative: a 10 mm
                // wide box with 6 mm padding shrinks by 5 mm per side to width 0.
                var inkMm = edits.Inks is { } inks && inks.TryGetValue(edited.Id, out var ink)
                    ? ToMm(ink)
                    : RectangleF.Inflate(finalMm, -Math.Min(padMm, finalMm.Width / 2f), -Math.Min(padMm, finalMm.Height / 2f));
                // Only the QR element carries the module size in dots; every other element gets
                // null.
                elements.Add(new PreviewElement(edited.Id, ToMm(edited.Auto), finalMm, sideDate, edited.Clamp, isQr ? edits.QrModuleDots : default(int?))
                {
                    InkMm = inkMm,
                    Edited = edited.Edited,
                    Size = edited.Size,
                    DxDots = edited.DxDots,
                    DyDots = edited.DyDots,
                });
                if (edited.Clamp is not null)
                {
                    // Each clamped edit adds its own warning in the form element id, then clamp
                    // value.
                    warnings.Add($"edit-clamp:{edited.Id}:{edited.Clamp}");
                }
            }
            if (edits.Skip is not null)
            {
                warnings.Add($"edit-skip:{edits.Skip}");
            }
        }
        if (label.FrameShrunk)
        {
            warnings.Add("frame-shrunk");
        }
        if (label.FrameScale > FullScalePercent)
        {
            warnings.Add("frame-crop");
        }
        if (placement.FrameClamp is not null)
        {
            warnings.Add("frame-ink");
        }
        if (placement.FrameQr is not null)
        {
            warnings.Add($"frame-qr:{placement.FrameQr}");
        }
        if (placement.FrameSkip is not null)
        {
            warnings.Add($"frame-skip:{placement.FrameSkip}");
        }
        var hasQr = variant?.HasQr == true;
        // A QR payload was requested but the chosen variant drew no QR.
        if (r.QrPayload is not null && !hasQr)
        {
            warnings.Add("qr-missing");
        }
        if (TextOverlapsNew(elements))
        {
            warnings.Add("overlap");
        }
        // Unlike ToMm, the frame is not shifted by the body origin.
        var frameMm = new RectangleF(
            label.Frame.X / unitsPerMm,
            label.Frame.Y / unitsPerMm,
            label.Frame.Width / unitsPerMm,
            label.Frame.Height / unitsPerMm);

        var result = new LabelPreviewResult(shown.Width, shown.Height, shown.Bgra, variant?.ToString() ?? string.Empty, elements, frameMm, warnings, hasQr)
        {
            DotsPerMm = label.DotsPerMm,
            PaperOrigin = shown.PaperOrigin,
            Approximate = label.Windows,
            Dpi = label.Dpi,
            FrameScale = label.FrameScale,
            FrameSkip = placement.FrameSkip,
            FrameQr = placement.FrameQr,
            FrameClamp = placement.FrameClamp,
        };
        // With no edits, the applied count is 0 and the clamp, skip and ink extras stay null.
        result.EditsApplied = edits?.Applied ?? 0;
        result.EditClamp = edits?.Clamp;
        result.EditSkip = edits?.Skip;
        result.ElapsedMs = elapsedMs;
        // The number-only and mark ink boxes are stored in the same ink map under reserved keys,
        // not element ids.
        result.NumberOnlyInkMm = edits?.Inks is { } numberInks && numberInks.TryGetValue(NumberOnlyInkKey, out var numberInk)
            ? ToMm(numberInk)
            : null;
        result.MarkInkMm = edits?.Inks is { } markInks && markInks.TryGetValue(MarkInkKey, out var markInk)
            ? ToMm(markInk)
            : null;
        return result;
    }

    /// <summary>
    /// Reports true only when two non-QR elements' ink boxes overlap now but would not have
    /// overlapped at their automatic positions, meaning the overlap came from edits.
    /// </summary>
    private static bool TextOverlapsNew(IReadOnlyList<PreviewElement> elements)
    {
        // Rebuilds the automatic ink box by shrinking the auto box by the same per-side padding
        // that separates the element's final box from its ink box.
        static RectangleF Ink(RectangleF auto, PreviewElement element)
        {
            var padX = (element.FinalMm.Width - element.InkMm.Width) / 2f;
            var padY = (element.FinalMm.Height - element.InkMm.Height) / 2f;
            return RectangleF.Inflate(auto, -Math.Min(padX, auto.Width / 2f), -Math.Min(padY, auto.Height / 2f));
        }

        // Boxes that merely touch, or share less than 0.001 mm on either axis, do not count as
        // overlapping.
        static bool Overlap(RectangleF first, RectangleF second) =>
            Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left) > 0.001f
            && Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Top, second.Top) > 0.001f;

        for (var i = 0; i < elements.Count; i++)
        {
            for (var j = i + 1; j < elements.Count; j++)
            {
                var first = elements[i];
                var second = elements[j];
                if (first.Id != LabelElement.Qr.Name
                    && second.Id != LabelElement.Qr.Name
                    && Overlap(first.InkMm, second.InkMm)
                    && !Overlap(Ink(first.AutoMm, first), Ink(second.AutoMm, second)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The generic samples are always included, hyphenated samples for every profile except one,
    /// and extra sets for two specific profiles. The last printed number, trimmed, is added at the
    /// end; duplicates are removed later by the caller's seen set.
    /// </summary>
    internal static IReadOnlyList<string> VariantSampleNumbers(ProfileType profile, string? lastPrinted)
    {
        var numbers = new List<string>(Constants.LabelEditor.VariantSampleNumbers);
        if (profile != ProfileType.Avito)
        {
            numbers.AddRange(Constants.LabelEditor.VariantSampleHyphenated);
        }
        if (profile == ProfileType.Wildberries)
        {
            numbers.AddRange(Constants.LabelEditor.VariantSampleWildberries);
        }
        if (profile == ProfileType.Ozon)
        {
            numbers.AddRange(Constants.LabelEditor.VariantSampleOzon);
            numbers.AddRange(Constants.LabelEditor.VariantSampleOzonShelfCell);
        }
        if (!string.IsNullOrWhiteSpace(lastPrinted))
        {
            numbers.Add(lastPrinted.Trim());
        }
        return numbers;
    }

    /// <summary>
    /// Produces 1 to 999 in full, then every 89th number from 1000 up to 9989 (102 values), for
    /// 1101 numbers in total.
    /// </summary>
    internal static IReadOnlyList<string> VariantSweepNumbers()
    {
        var numbers = new List<string>(1119);
        for (var number = 1; number <= 999; number++)
        {
            numbers.Add(number.ToString(CultureInfo.InvariantCulture));
        }
        for (var number = 1000; number <= 9999; number += 89)
        {
            numbers.Add(number.ToString(CultureInfo.InvariantCulture));
        }
        return numbers;
    }

    internal IReadOnlyList<VariantSample> DescribeVariants(VariantQuery q, CancellationToken ct)
    {
        return DescribeVariantsCore(q, null, null, ct);
    }

    /// <summary>
    /// Returns right away and runs the sweep on a dedicated low-priority background thread. Each
    /// sample is reported through progress as it is found. The busy callback makes the sweep wait
    /// while a print job is queued or running.
    /// </summary>
    internal Task<IReadOnlyList<VariantSample>> StartVariantSweep(VariantQuery q, IProgress<VariantSample>? progress, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running on the sweep thread
        // when the result is set.
        var done = new TaskCompletionSource<IReadOnlyList<VariantSample>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the query names no numbers, the full 1101-number sweep is used instead of the short
        // per-profile sample list.
        var sweep = q.Numbers is not null ? q : q with { Numbers = VariantSweepNumbers() };
        new Thread(() =>
        {
            try
            {
                done.TrySetResult(DescribeVariantsCore(sweep, progress, () => IsPrintBusy, ct));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the task as cancelled, not faulted, so callers can tell the
                // two apart.
                done.TrySetCanceled(ct);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
            Name = "PRIDEVIO-LabelVariants",
        }.Start();
        return done.Task;
    }

    /// <summary>
    /// Busy when jobs are waiting in the queue or the execution gate's single slot is taken. Both
    /// checks read as not busy when their object is null.
    /// </summary>
    internal bool IsPrintBusy => (_printQueue?.Count ?? 0) > 0 || _printExecutionGate?.CurrentCount == 0;

    /// <summary>
    /// Renders each candidate number for each source and keeps every layout variant produced. The
    /// sample's Source is the index into q.Sources, which SummarizeVariants later uses to look the
    /// source up again.
    /// </summary>
    private IReadOnlyList<VariantSample> DescribeVariantsCore(VariantQuery q, IProgress<VariantSample>? progress, Func<bool>? busy, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(q);
        var samples = new List<VariantSample>();
        // Sizes are rounded down to whole millimetres, defaulting to 40 by 30, and landscape swaps
        // them to give the page's width and height.
        var width = (int)NormalizeDimensionMillimetres(q.WidthMm, 40);
        var height = (int)NormalizeDimensionMillimetres(q.HeightMm, 30);
        var pageWidth = q.Landscape ? height : width;
        var pageHeight = q.Landscape ? width : height;
        // An identity frame is treated as no frame, so it never triggers frame handling.
        var frame = q.Frame is { IsIdentity: false } ? q.Frame : null;
        var now = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        // The last printed number is added to the samples only when the caller supplied no list of
        // its own.
        var lastPrinted = q.Numbers is null ? TryLastPrintedNumber() : null;
        for (var index = 0; index < q.Sources.Count; index++)
        {
            var source = q.Sources[index];
            var windows = source.Mode == PrintSpeedMode.Windows;
            // Windows mode works in hundredths of an inch, while the bitmap path works in dots at
            // 8 per mm. For example, a 40 mm page is 320 dots.
            float widthUnits = windows ? ToHundredthInch(pageWidth) : pageWidth * 8;
            float heightUnits = windows ? ToHundredthInch(pageHeight) : pageHeight * 8;
            // A missing, zero or non-finite GDI resolution falls back to 203 dpi.
            var dpi = source.GdiDpi > 0f && float.IsFinite(source.GdiDpi) ? source.GdiDpi : 203f;
            var sideDate = AllowsSideDate(source.Profile);
            var date = source.PrintDate ? now : null;
            // For QR-enabled sources of one profile, each number is drawn twice, once with a test
            // payload and once without, so QR and non-QR variants can be compared.
            string?[] qrs = source.QrEnabled && source.Profile == ProfileType.Ozon ? ["NUMBERRIES:TEST", null] : [null];
            // The seen set is per source and is checked after filtering and marking, so different
            // inputs that end up as the same number are drawn only once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var lastOfSource = LastPrintedOfSource(lastPrinted, source.Mark);
            foreach (var candidate in q.Numbers ?? VariantSampleNumbers(source.Profile, lastOfSource))
            {
                ct.ThrowIfCancellationRequested();
                var evaluated = EvaluateNumberFor(candidate, source.Profile, source.Mark is not null);
                if (evaluated is null)
                {
                    continue;
                }
                var number = source.Mark is null ? evaluated : ExtraSourceRules.WithMark(source.Mark, evaluated);
                if (!seen.Add(number))
                {
                    continue;
                }
                foreach (var qr in qrs)
                {
                    // While printing is busy the sweep sleeps in 50 ms steps, still honouring
                    // cancellation, so it never competes with a real print job.
                    while (busy is not null && busy())
                    {
                        ct.ThrowIfCancellationRequested();
                        Thread.Sleep(50);
                    }
                    ct.ThrowIfCancellationRequested();
                    // Negative margins are clamped to zero. A null result means the number
                    // produced no variant, and it is then skipped.
                    if (DescribeLabelVariant(number, qr, date, sideDate, widthUnits, heightUnits, windows, dpi, q.Rotate180,
                            Math.Max(0f, source.MarginX), Math.Max(0f, source.MarginY), frame) is { } variant)
                    {
                        var sample = new VariantSample(number, qr is not null, index, variant);
                        samples.Add(sample);
                        progress?.Report(sample);
                    }
                }
            }
        }
        return samples;
    }

    /// <summary>
    /// Picks the last printed number that belongs to this source. An unmarked source accepts only
    /// an unmarked number, used as is. A marked source accepts only a number carrying the same
    /// mark, with the mark removed.
    /// </summary>
    private static string? LastPrintedOfSource(string? lastPrinted, string? sourceMark)
    {
        if (string.IsNullOrWhiteSpace(lastPrinted))
        {
            return null;
        }
        var marked = ExtraSourceRules.TrySplitMark(lastPrinted, out var mark, out _, out var number);
        if (sourceMark is null)
        {
            return marked ? null : lastPrinted;
        }
        if (!marked || !string.Equals(mark, sourceMark, StringComparison.Ordinal))
        {
            return null;
        }
        return number;
    }

    /// <summary>
    /// Any failure while reading the last printed number just means there is no extra sample.
    /// </summary>
    private string? TryLastPrintedNumber()
    {
        try
        {
            return LastPrintedNumber;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims the number, runs it through the profile's filters and then order-number validation. It
    /// returns the filtered form, or null for blank, rejected or invalid input.
    /// </summary>
    internal string? EvaluateNumberFor(string number, ProfileType profile, bool secondMarketplace)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            return null;
        }
        var (ok, filtered, _) = ApplyFilters(number.Trim(), profile, secondMarketplace);
        if (!ok || !IsValidOrderNumber(filtered, out _))
        {
            return null;
        }
        return filtered;
    }

    /// <summary>
    /// Groups samples by variant key, keeping the order in which each variant first appeared. Each
    /// summary holds up to three example numbers, the numeric runs, the group size and a comparable
    /// total.
    /// </summary>
    internal static IReadOnlyList<VariantSummary> SummarizeVariants(IReadOnlyList<VariantSample> samples, IReadOnlyList<VariantSource> sources)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var order = new List<LabelVariantKey>();
        var groups = new Dictionary<LabelVariantKey, List<VariantSample>>();
        foreach (var sample in samples)
        {
            if (!groups.TryGetValue(sample.Variant, out var members))
            {
                members = new List<VariantSample>();
                groups.Add(sample.Variant, members);
                order.Add(sample.Variant);
            }
            members.Add(sample);
        }

        var summaries = new List<VariantSummary>(order.Count);
        foreach (var variant in order)
        {
            var group = groups[variant];
            var withQr = group.Any(x => x.Qr);
            var withoutQr = group.Any(x => !x.Qr);
            // The comparable total counts every sample whose QR state matches a state found in
            // this group. A group of only QR samples is measured against all QR samples.
            var comparable = samples.Count(x => x.Qr ? withQr : withoutQr);
            var numbers = new List<string>();
            foreach (var item in group)
            {
                if (!numbers.Contains(item.Number, StringComparer.Ordinal))
                {
                    numbers.Add(item.Number);
                }
            }
            // The QR counts as lost only when the variant drew none and every sample in the group
            // came from a known source that should have produced one.
            var qrLost = !variant.HasQr && group.All(x =>
                x.Source >= 0 && x.Source < sources.Count
                && sources[x.Source].QrEnabled
                && sources[x.Source].Profile == ProfileType.Ozon);
            // A variant is rare when it covers at most 3% of comparable samples. For example, with
            // 1101 comparable samples, 33 or fewer are rare.
            var rare = comparable > 0 && group.Count <= comparable * 0.03;
            summaries.Add(new VariantSummary(variant, numbers.Take(3).ToArray(), NumberRuns(numbers), group.Count, comparable, rare, qrLost));
        }
        return summaries;
    }

    /// <summary>
    /// Collapses purely numeric numbers of one to four digits into ascending runs of consecutive
    /// values. For example, "1", "2", "3", "7" and "12345" give (1,3) and (7,7), because the
    /// five-digit value is ignored.
    /// </summary>
    internal static IReadOnlyList<(int, int)> NumberRuns(IEnumerable<string> numbers)
    {
        var values = new SortedSet<int>();
        foreach (var number in numbers)
        {
            // NumberStyles.None, together with the ASCII digit check, rejects signs, spaces and
            // other Unicode digits.
            if (number.Length is > 0 and <= 4
                && number.All(char.IsAsciiDigit)
                && int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                values.Add(parsed);
            }
        }
        var runs = new List<(int, int)>();
        foreach (var value in values)
        {
            // The sorted set yields values in ascending order, so a value that is one more than
            // the last run's end extends that run.
            if (runs.Count > 0 && runs[^1].Item2 == value - 1)
            {
                runs[^1] = (runs[^1].Item1, value);
            }
            else
            {
                runs.Add((value, value));
            }
        }
        return runs;
    }

    /// <summary>
    /// Returns the mode labels will really print in, plus a reason code whenever it falls back to
    /// Windows printing. The reasons are: Windows chosen, no printer, a PDF printer, or the printer
    /// last needing a driver fallback.
    /// </summary>
    internal (PrintSpeedMode, string?) ResolveActualPrintMode()
    {
        var mode = ResolveCurrentPrintSpeedMode();
        var printer = _cfg.PrinterName?.Trim() ?? string.Empty;
        if (mode == PrintSpeedMode.Windows)
        {
            return (PrintSpeedMode.Windows, "windows");
        }
        if (string.IsNullOrWhiteSpace(printer))
        {
            return (PrintSpeedMode.Windows, "no-printer");
        }
        if (IsPdfPrinter(printer))
        {
            return (PrintSpeedMode.Windows, "pdf");
        }
        if (string.Equals(_driverFallbackPrinter, printer, StringComparison.OrdinalIgnoreCase))
        {
            return (PrintSpeedMode.Windows, "fallback");
        }
        return (PrintSpeedMode.BitmapTspl, null);
    }

    /// <summary>
    /// Records the printer that needed a driver fallback, or clears the record only if the printer
    /// that just succeeded is the one stored.
    /// </summary>
    private void RememberDriverFallback(string printer, bool fellBack)
    {
        if (fellBack)
        {
            _driverFallbackPrinter = printer;
            return;
        }
        if (string.Equals(_driverFallbackPrinter, printer, StringComparison.OrdinalIgnoreCase))
        {
            _driverFallbackPrinter = null;
        }
    }

    /// <summary>
    /// Caches the printer's resolution from a live Graphics, treating its page unit as one
    /// hundredth of an inch. It swallows every error so recording can never disturb printing.
    /// </summary>
    private void RememberPrinterPage(Graphics g, (float, float)? margins)
    {
        try
        {
            if (g is null)
            {
                return;
            }
            var dpi = MeasureDevicePerUnit(g) * 100f;
            var printer = _cfg.PrinterName?.Trim() ?? string.Empty;
            if (dpi > 0f && float.IsFinite(dpi) && printer.Length > 0)
            {
                _lastPrinterPage = new PrinterPageInfo(printer, dpi, margins?.Item1 ?? 0f, margins?.Item2 ?? 0f, "page");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers the resolution cached from real printing, matching the printer name without regard
    /// to case. Otherwise it asks the driver, waiting at most two seconds, and falls back to 203
    /// dpi with zero margins.
    /// </summary>
    internal async Task<PrinterPageInfo> ResolvePrinterPageAsync(string? printerName, CancellationToken ct)
    {
        var printer = printerName?.Trim() ?? string.Empty;
        var cached = _lastPrinterPage;
        if (cached is not null && string.Equals(cached.PrinterName, printer, StringComparison.OrdinalIgnoreCase))
        {
            return cached;
        }
        var fallback = new PrinterPageInfo(printer, 203f, 0f, 0f, "default");
        if (printer.Length == 0)
        {
            return fallback;
        }
        try
        {
            // The driver query runs on the thread pool and isn't cancelled. When the timeout or ct
            // wins, it is left to finish in the background.
            var ask = Task.Run(() => AskPrinterPage(printer), CancellationToken.None);
            // Cancelling ct completes the delay, so WhenAny returns the delay and the fallback is
            // used rather than an exception being thrown. Result is read only after ask has
            // finished.
            if (await Task.WhenAny(ask, Task.Delay(2000, ct)).ConfigureAwait(false) == ask && ask.Result is { } page)
            {
                return page;
            }
            return fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns null for an unknown printer, a resolution that isn't positive, or any driver error.
    /// Negative hard margins are raised to zero.
    /// </summary>
    private static PrinterPageInfo? AskPrinterPage(string printer)
    {
        try
        {
            var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printer };
            if (!settings.IsValid)
            {
                return null;
            }
            var page = settings.DefaultPageSettings;
            var resolution = page.PrinterResolution;
            float dpi = resolution.X > 0 ? resolution.X : 0f;
            if (!(dpi > 0f))
            {
                return null;
            }
            return new PrinterPageInfo(printer, dpi, Math.Max(0f, page.HardMarginX), Math.Max(0f, page.HardMarginY), "driver");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Clears the per-label variant and edit outcome, which are thread-static, before a new label
    /// is drawn on this thread.
    /// </summary>
    private static void BeginLabelDrawing()
    {
        t_variant = null;
        t_editOutcome = null;
        t_scene?.BeginLabel();
    }

    private static void NoteVariant(string? qr, string number, string date)
    {
        var variant = new LabelVariantKey(qr, number, date);
        // The first variant noted for a label becomes its key. The scene still receives every
        // variant noted.
        t_variant ??= variant;
        t_scene?.Note(variant);
    }

    /// <summary>
    /// Maps the date box to the variant code: "none", "side" when vertical, otherwise "rows2" or
    /// "row".
    /// </summary>
    private static string VariantDate(AcceptanceDateBox? date)
    {
        if (date is not { } box)
        {
            return "none";
        }
        if (box.Vertical)
        {
            return "side";
        }
        return box.TwoLines ? "rows2" : "row";
    }

    private static bool DrawingSuppressed => t_scene is { Draws: false };

    private static bool Measuring => t_scene is { Mode: LabelSceneMode.Measure };

    /// <summary>
    /// The scene starts in decide mode and is stored thread-statically. It must be paired with
    /// EndPrintScene on the same thread, or later labels will still see it.
    /// </summary>
    private static LabelScene BeginPrintScene(LabelSet set)
    {
        var scene = new LabelScene(set, LabelSceneMode.Decide) { Collect = t_sceneCollect };
        t_scene = scene;
        return scene;
    }

    /// <summary>
    /// An element is hidden when it is the single element chosen to hide, or when another element
    /// was chosen as the only one to draw.
    /// </summary>
    private static bool DrawingHidden(LabelElement element)
    {
        return (t_hideElement is not null && ReferenceEquals(t_hideElement, element))
            || (t_onlyElement is not null && !ReferenceEquals(t_onlyElement, element));
    }

    private static void EndPrintScene()
    {
        t_scene = null;
    }

    /// <summary>
    /// If the measure pass throws, the label is drawn once more as a passive replay tagged with the
    /// exception type, and edits are skipped. In any other mode the exception propagates.
    /// </summary>
    private static void RunLabelScene(LabelScene scene, float unitsPerMm, Func<float> devicePerUnit, Action body, Action? clear)
    {
        try
        {
            body();
        }
        catch (Exception ex) when (scene.Mode == LabelSceneMode.Measure)
        {
            scene.BeginPassiveReplay("error:" + ex.GetType().Name);
            body();
            scene.EndLabel();
            t_editOutcome = scene.Outcome;
            return;
        }
        FinishLabelScene(scene, unitsPerMm, devicePerUnit, body, clear);
    }

    private static void FinishLabelScene(LabelScene? scene, float unitsPerMm, Func<float> devicePerUnit, Action body, Action? clear)
    {
        // Only a measure pass goes on to resolve and apply edits; any other scene returns
        // unchanged.
        if (scene is null || scene.Mode != LabelSceneMode.Measure)
        {
            return;
        }
        try
        {
            // If resolving fails, the apply step is replaced by a passive replay tagged with the
            // error, so the label still draws.
            scene.Resolve(unitsPerMm, devicePerUnit());
            scene.BeginApply();
        }
        catch (Exception ex)
        {
            scene.BeginPassiveReplay("error:" + ex.GetType().Name);
        }
        try
        {
            body();
        }
        catch (Exception ex) when (clear is not null && scene.Mode == LabelSceneMode.Apply)
        {
            // A failed apply pass first clears what it drew, then redraws passively. Without a
            // clear callback the exception propagates.
            clear();
            scene.BeginPassiveReplay("error:" + ex.GetType().Name);
            body();
        }
        scene.EndLabel();
        t_editOutcome = scene.Outcome;
    }

    /// <summary>
    /// Scales a rectangle about its centre. For example, (10,10,20,10) scaled by 1.5 keeps its
    /// centre at (20,15) and becomes (5,7.5,30,15).
    /// </summary>
    private static RectangleF ScaleAbout(RectangleF rect, float k)
    {
        var centreX = rect.X + rect.Width / 2f;
        var centreY = rect.Y + rect.Height / 2f;
        var width = rect.Width * k;
        var height = rect.Height * k;
        return new RectangleF(centreX - width / 2f, centreY - height / 2f, width, height);
    }

    /// <summary>
    /// Returns the shift that moves the moved box's centre onto the target's centre, rounded to
    /// whole device units away from zero. With one device unit per unit, dx 2.5 becomes 3.
    /// </summary>
    private static PointF CentreOffset(RectangleF target, RectangleF moved, float devicePerUnit)
    {
        var dx = target.X + target.Width / 2f - (moved.X + moved.Width / 2f);
        var dy = target.Y + target.Height / 2f - (moved.Y + moved.Height / 2f);
        return new PointF(
            MathF.Round(dx * devicePerUnit, MidpointRounding.AwayFromZero) / devicePerUnit,
            MathF.Round(dy * devicePerUnit, MidpointRounding.AwayFromZero) / devicePerUnit);
    }

    /// <summary>
    /// Records the number as a resizable scene element. Nothing is recorded when its ink can't be
    /// measured.
    /// </summary>
    private static void RecordTsplNumber(LabelScene scene, string text, TsplNumberLayout layout, int widthDots)
    {
        using var format = CreateTsplNumberStringFormat();
        RectangleF ink;
        using (var font = CreateTsplBitmapFont(NumberFontFamily, layout.FontSize, layout.FontStyle))
        {
            if (!TryMeasureTsplNumberBox(text, font, layout.NumberRect, format, widthDots, out ink))
            {
                return;
            }
        }
        var fontSize = layout.FontSize;
        var style = layout.FontStyle;
        var box = layout.NumberRect;
        scene.Record(new SceneElement(
            LabelElement.Number,
            new SceneShape(ink, new NumberPlace(fontSize, box), 0f),
            size =>
            {
                // A requested size is turned into a factor of the reference em size, which scales
                // both the box and the font. The number is then measured again.
                var scale = size / InkReferenceEmSize;
                var scaledBox = ScaleAbout(box, scale);
                using var scaledFormat = CreateTsplNumberStringFormat();
                using var scaledFont = CreateTsplBitmapFont(NumberFontFamily, fontSize * scale, style);
                if (!TryMeasureTsplNumberBox(text, scaledFont, scaledBox, scaledFormat, widthDots, out var scaledInk))
                {
                    return null;
                }
                // Shifts the resized box and ink so the new ink stays centred on the original ink,
                // snapped to whole dots.
                var offset = CentreOffset(ink, scaledInk, 1f);
                scaledBox.Offset(offset);
                scaledInk.Offset(offset);
                return new SceneShape(scaledInk, new NumberPlace(fontSize * scale, scaledBox), 0f);
            }));
    }
}
