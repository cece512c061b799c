/*
 * Turns an order number into a printed label. TryPrepareNumber screens scanned numbers.
 * PrintWorkerLoop takes queued jobs one after another and routes each one to the editor-test,
 * service-label or regular path, and ExecutePrintCore lets only one print run at a time behind
 * _printExecutionGate. The layout helpers split the paper into a number box on top, a gap and a
 * website strip at the bottom, then binary-search font sizes with Graphics.MeasureString. Layouts
 * are cached under rounded keys normally and under exact float bits when t_layoutShifted is set,
 * and results reach the UI through _ui or, for editor tests, through a TaskCompletionSource.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Returns the website strip at the bottom of the page, an inset text box inside it, and the
    /// gap above it, all in paper units. Example: a 50×30 mm label (196.85×118.11 units) with
    /// multiplier 1 falls in the ≤40 mm tier, so the 4.8 mm strip is 18.90 units, the 1 mm gap is
    /// 3.94, and the strip spans y 99.21 to 118.11.
    /// </summary>
    private static (RectangleF, RectangleF, float) BuildSiteRectangles(float paperWidth, float paperHeight, float siteMultiplier)
    {
        (int, int, int) key = ((int)Math.Round(paperWidth), (int)Math.Round(paperHeight), (int)Math.Round(siteMultiplier * 1000f));
        // Rounded keys let nearby sizes share an entry, so they are used only for unshifted
        // layouts; shifted layouts key on the exact float bits of each argument instead.
        bool cacheable = !t_layoutShifted;
        if (cacheable && s_siteLayoutCache.TryGetValue(key, out var cached))
            return cached;

        (int, int, int) framedKey = cacheable
            ? default
            : (BitConverter.SingleToInt32Bits(paperWidth), BitConverter.SingleToInt32Bits(paperHeight), BitConverter.SingleToInt32Bits(siteMultiplier));
        if (!cacheable && s_framedSiteLayoutCache.TryGet(framedKey, out var framed))
            return framed;

        // 3.937008 converts between paper units and millimetres throughout; the height in mm picks
        // the size tier.
        float heightMm = paperHeight / 3.937008f;
        float siteMm, minSiteMm;
        if (heightMm <= 15f)
        {
            siteMm = heightMm * 0.12f;
            minSiteMm = 1f;
        }
        else if (heightMm <= 25f)
        {
            siteMm = heightMm * 0.15f;
            minSiteMm = 2f;
        }
        else if (heightMm <= 40f)
        {
            siteMm = heightMm * 0.16f;
            minSiteMm = 3f;
        }
        else
        {
            siteMm = 5.5f;
            minSiteMm = 4f;
        }
        float gapMm = heightMm <= 20f ? 0.5f : heightMm <= 30f ? 1f : 1.5f;
        float aspectFactor = paperWidth / Math.Max(1f, paperHeight) < 1.3f ? 0.85f : 1f;

        float siteHeight = siteMm * siteMultiplier * aspectFactor * 3.937008f;
        float minSiteHeight = minSiteMm * 3.937008f;
        float gapHeight = gapMm * siteMultiplier * 3.937008f;
        // The strip stays between the tier minimum and a quarter of the paper height, and the
        // minimum wins if the two conflict; the gap stays between 0.3 units and 8% of the height.
        siteHeight = Math.Max(minSiteHeight, Math.Min(siteHeight, paperHeight * 0.25f));
        gapHeight = Math.Max(0.3f, Math.Min(gapHeight, paperHeight * 0.08f));

        float total = siteHeight + gapHeight;
        // Keeps 2 units of paper above the strip and gap by shrinking both by one factor, so their
        // ratio holds; on paper 3 units or shorter the pair is squeezed to 1 unit.
        if (total > paperHeight - 2f)
        {
            float shrink = Math.Max(1f, paperHeight - 2f) / total;
            siteHeight *= shrink;
            gapHeight *= shrink;
        }

        var site = new RectangleF(0f, Math.Max(0f, paperHeight - siteHeight), paperWidth, siteHeight);
        // The inset is 1% of the width and 10% of the height, each at least 0.5; if that leaves no
        // area, the whole strip is used.
        var siteText = RectangleF.Inflate(site, -Math.Max(0.5f, site.Width * 0.01f), -Math.Max(0.5f, site.Height * 0.1f));
        if (siteText.Height <= 0f || siteText.Width <= 0f)
            siteText = site;

        (RectangleF, RectangleF, float) result = (site, siteText, gapHeight);
        if (cacheable && !t_cacheReadOnly)
            s_siteLayoutCache.TryAdd(key, result);
        else if (!cacheable)
            s_framedSiteLayoutCache.Set(framedKey, result);
        return result;
    }

    /// <summary>
    /// Sizes the number box to the space above the strip and gap, less padding, a small centre
    /// margin and a bottom reserve, then centres it there with a shift that depends on the label
    /// size. Example with zero padding on 50×30 mm, strip 18.90 and gap 3.94: available is 95.27
    /// and the reserve 3.94; with a margin of 2.86 (if s_centerMarginHi is not smaller) the height
    /// is 88.47 and top is (95.27−88.47)/2+3.94 = 7.34. Square labels are never cached.
    /// </summary>
    private static RectangleF BuildNumberRectangle(float paperWidth, float paperHeight, LayoutProfile profile, float siteHeight, float gapHeight, int digitCount, bool hasHyphen, bool isSquareLabel = false)
    {
        (int, int, int, bool, int, int) key = ((int)Math.Round(paperWidth), (int)Math.Round(paperHeight), digitCount, hasHyphen, (int)Math.Round(siteHeight), (int)Math.Round(gapHeight * 10f));
        bool cacheable = !isSquareLabel && !t_layoutShifted;
        if (cacheable && s_numberLayoutCache.TryGetValue(key, out var cached))
            return cached;

        bool framedCacheable = !isSquareLabel && t_layoutShifted;
        (int, int, int, bool, int, int) framedKey = framedCacheable
            ? (BitConverter.SingleToInt32Bits(paperWidth), BitConverter.SingleToInt32Bits(paperHeight), digitCount, hasHyphen, BitConverter.SingleToInt32Bits(siteHeight), BitConverter.SingleToInt32Bits(gapHeight))
            : default;
        if (framedCacheable && s_framedNumberLayoutCache.TryGet(framedKey, out var framed))
            return framed;

        float padTop = profile.PaddingTopMm * 3.937008f;
        float padBottom = profile.PaddingBottomMm * 3.937008f;
        float padLeft = profile.PaddingLeftMm * 3.937008f;
        float padRight = profile.PaddingRightMm * 3.937008f;

        float available = Math.Max(1f, paperHeight - siteHeight - gapHeight);
        float width = Math.Max(1f, paperWidth - padLeft - padRight);
        float heightMm = paperHeight / 3.937008f;
        float bottomReserve = (heightMm <= 25f ? 1.5f : heightMm <= 35f ? 1f : 0.5f) * 3.937008f;
        float centerMargin = Math.Min(s_centerMarginHi, available * 0.03f);

        float height = Math.Max(1f, available - padTop - padBottom - centerMargin - bottomReserve);
        height = Math.Min(height, available - bottomReserve);

        float verticalShift;
        // Up to 25 mm tall the box moves up 1 mm, up to 35 mm it moves down 1 mm, and taller
        // labels use s_verticalShiftHi; top is clamped at 0.
        if (isSquareLabel)
            verticalShift = 0f;
        else if (heightMm <= 25f)
            verticalShift = -3.937008f;
        else if (heightMm <= 35f)
            verticalShift = 3.937008f;
        else
            verticalShift = s_verticalShiftHi;

        float top = Math.Max(0f, (available - height) / 2f + verticalShift);
        var rect = new RectangleF(padLeft, top, width, height);

        if (cacheable && !t_cacheReadOnly)
            s_numberLayoutCache.TryAdd(key, rect);
        else if (framedCacheable)
            s_framedNumberLayoutCache.Set(framedKey, rect);
        return rect;
    }

    /// <summary>
    /// A positive preferredPt wins over the measured fit times scale, never below 1 pt. If
    /// NumberFontFamily is missing, shown by the cached font's Name differing, or the lookup
    /// throws, the generic sans-serif family is used. Returns a new Font that the caller owns.
    /// </summary>
    private static Font BuildNumberFont(Graphics g, string text, RectangleF layout, FontStyle style, float? preferredPt, float scale)
    {
        string family = NumberFontFamily;
        float best = FindBestFontSizeByHeightCached(g, text, family, style, layout.Size);
        float size = preferredPt is > 0f ? preferredPt.Value : best * scale;
        size = Math.Max(1f, size);
        try
        {
            if (GetCachedFont(family, size, style).Name != family)
                family = FontFamily.GenericSansSerif.Name;
        }
        catch (Exception)
        {
            family = FontFamily.GenericSansSerif.Name;
        }
        return new Font(family, size, style, GraphicsUnit.Point);
    }

    /// <summary>
    /// Sizes like BuildNumberFont, but probes availability at 10 pt regular, lets exceptions
    /// through, and returns the font from GetCachedFont instead of a new one.
    /// </summary>
    private static Font BuildNumberFontCached(Graphics g, string text, RectangleF layout, FontStyle style, float? preferredPt, float scale)
    {
        string family = NumberFontFamily;
        float best = FindBestFontSizeByHeightCached(g, text, family, style, layout.Size);
        float size = preferredPt is > 0f ? preferredPt.Value : best * scale;
        size = Math.Max(1f, size);
        if (GetCachedFont(family, 10f, FontStyle.Regular).Name != family)
            family = FontFamily.GenericSansSerif.Name;
        return GetCachedFont(family, size, style);
    }

    /// <summary>
    /// Binary search for the largest size at which text fits both dimensions of layoutSize. The
    /// window centres on a guess of 60% of the box height, or, for boxes under 1.3:1, the smaller
    /// of that and a per-character width estimate, clamped to 10–200. Example: a 196×88 box guesses
    /// 52.8 and searches 15.84 to 132, and twelve halvings leave about 0.03 pt. If nothing fits,
    /// the lower bound is returned.
    /// </summary>
    private static float FindBestFontSizeByHeightCached(Graphics g, string text, string fontFamily, FontStyle style, SizeF layoutSize)
    {
        StringFormat format = s_measureFormat.Value;
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);
        float aspect = layoutSize.Width / Math.Max(1f, layoutSize.Height);
        float byHeight = layoutSize.Height * 0.6f;
        float perChar = text.Length > 0 ? HyphenSiteMultiplier / text.Length : 0.3f;
        float byWidth = layoutSize.Width * perChar;

        float guess = aspect < 1.3f ? Math.Min(byHeight, byWidth) : byHeight;
        guess = Math.Clamp(guess, 10f, 200f);

        float low = Math.Max(1f, guess * 0.3f);
        float high = Math.Min(500f, guess * 2.5f);
        float best = low;
        for (int i = 0; i < 12; i++)
        {
            float mid = (low + high) / 2f;
            SizeF size = g.MeasureString(text, GetCachedFont(fontFamily, mid, style), unbounded, format);
            bool fitsHeight = size.Height <= layoutSize.Height;
            bool fitsWidth = size.Width <= layoutSize.Width;
            if (fitsHeight & fitsWidth)
            {
                best = mid;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return best;
    }

    /// <summary>
    /// Searches by height only, over 1–500 pt in 15 halvings (about 0.015 pt resolution), creating
    /// and disposing a Font at each step; width is not checked.
    /// </summary>
    private static float FindBestFontSizeByHeight(Graphics g, string text, string fontFamily, FontStyle style, SizeF layoutSize)
    {
        using var format = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
        float low = 1f;
        float high = 500f;
        float best = low;
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);
        for (int i = 0; i < 15; i++)
        {
            float mid = (low + high) / 2f;
            using var font = new Font(fontFamily, mid, style, GraphicsUnit.Point);
            if (g.MeasureString(text, font, unbounded, format).Height <= layoutSize.Height)
            {
                best = mid;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return best;
    }

    /// <summary>
    /// Centred with no wrap and no clip, so a number wider than its box is drawn past the edges
    /// rather than broken or cut.
    /// </summary>
    private static StringFormat CreateNumberStringFormat()
    {
        return new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.None
        };
    }

    /// <summary>
    /// Fits text to box in three stages: a binary search against tolerance-scaled limits with
    /// unbounded layout, a growth pass measured inside the real box, and a step-down if the result
    /// still overflows. Uses Segoe UI, or the generic sans-serif family when it is missing.
    /// </summary>
    private static Font FitFontToBox(Graphics g, string text, RectangleF box, FontStyle style, float tolerance = 0.98f, float? preferredPt = null, float minPt = 6f, float maxPt = 350f, float scale = 1f)
    {
        StringFormat format = s_centeredFormat.Value;
        float low = minPt;
        float high = maxPt;
        // A preferred size narrows the window to ±20%; preferred 20 searches 16 to 24 pt.
        if (preferredPt.HasValue)
        {
            float preferred = preferredPt.GetValueOrDefault();
            low = Math.Max(low, preferred * 0.8f);
            high = Math.Min(high, preferred * 1.2f);
        }
        // A window narrower than half a point is widened around its centre within minPt and maxPt;
        // preferred 5 clamps both ends to 6 and becomes 6 to 6.25.
        if (high - low < 0.5f)
        {
            float center = (low + high) / 2f;
            low = Math.Clamp(center - 0.25f, minPt, maxPt);
            high = Math.Clamp(center + 0.25f, minPt, maxPt);
        }

        float maxWidth = box.Width * tolerance;
        float maxHeight = box.Height * tolerance;
        float searchLow = low;
        float searchHigh = Math.Max(low + 0.5f, high);
        float best = low;
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);

        string family = "Segoe UI";
        if (GetCachedFont(family, 10f, FontStyle.Regular).Name != family)
            family = FontFamily.GenericSansSerif.Name;

        while (searchHigh - searchLow > 0.5f)
        {
            float mid = (searchLow + searchHigh) / 2f;
            SizeF size = g.MeasureString(text, GetCachedFont(family, mid, style), unbounded, format);
            if (size.Width <= maxWidth && size.Height <= maxHeight)
            {
                best = mid;
                searchLow = mid;
            }
            else
            {
                searchHigh = mid;
            }
        }

        // Growth starts at best times scale, with scale clamped to HyphenSiteMultiplier..1.55.
        // Each of ten tries keeps a larger size that fits and halves step on a miss. The fit
        // limits leave margins of 0.15% of the width and 0.25% of the height, at least 0.1 unit
        // each. Best 40 with boost 1 starts with a step of 1.6.
        float boost = Math.Clamp(scale, HyphenSiteMultiplier, 1.55f);
        float pt = Math.Clamp(best * boost, minPt, maxPt);
        float fitWidth = Math.Max(1f, box.Width - Math.Max(0.1f, box.Width * 0.0015f));
        float fitHeight = Math.Max(1f, box.Height - Math.Max(0.1f, box.Height * 0.0025f));
        float step = Math.Max(0.4f, pt * 0.04f);

        for (int attempt = 0; attempt < 10; attempt++)
        {
            float candidate = Math.Min(maxPt, pt + step);
            SizeF size = g.MeasureString(text, GetCachedFont(family, candidate, style), box.Size, format);
            if (size.Width <= fitWidth && size.Height <= fitHeight)
                pt = candidate;
            else
                step /= 2f;
        }

        // On overflow, the size drops to at most best and then steps down by 2.5% (at least 0.4
        // pt, never below minPt) up to six times, stopping at the first fit; if none fits, the
        // smallest try is kept.
        SizeF measured = g.MeasureString(text, GetCachedFont(family, pt, style), box.Size, format);
        if (measured.Width > fitWidth || measured.Height > fitHeight)
        {
            pt = Math.Min(pt, best);
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float smaller = Math.Max(minPt, pt - Math.Max(0.4f, pt * 0.025f));
                SizeF size = g.MeasureString(text, GetCachedFont(family, smaller, style), box.Size, format);
                pt = smaller;
                if (size.Width <= fitWidth && size.Height <= fitHeight)
                    break;
            }
        }
        return GetCachedFont(family, pt, style);
    }

    /// <summary>
    /// GenericTypographic drops the extra padding of the default format, so measured widths match
    /// the drawn glyphs.
    /// </summary>
    private static StringFormat CreateCenteredStringFormat()
    {
        var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.None
        };
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        return format;
    }

    /// <summary>
    /// Finds the largest size from 6 to 40 pt at which PrinterSettings.WebsiteText fits 99.5% of
    /// box, halving until the range is half a point; 6 is returned even if it overflows. Shifted
    /// layouts key the cache on the exact box size plus the device mapping of g, so a device with a
    /// different mapping is measured again.
    /// </summary>
    private static Font FitSiteFontCached(Graphics g, RectangleF box)
    {
        (int, int) key = ((int)Math.Round(box.Width), (int)Math.Round(box.Height));
        bool cacheable = !t_layoutShifted;
        if (cacheable && s_siteFontSizeCache.TryGetValue(key, out float cachedSize))
            return GetCachedFont("Segoe UI", cachedSize, FontStyle.Regular);

        (int, int, DeviceMapping) framedKey = cacheable
            ? default
            : (BitConverter.SingleToInt32Bits(box.Width), BitConverter.SingleToInt32Bits(box.Height), DeviceMapping.Of(g));
        if (!cacheable && s_framedSiteFontSizeCache.TryGet(framedKey, out float framedSize))
            return GetCachedFont("Segoe UI", framedSize, FontStyle.Regular);

        string text = PrinterSettings.WebsiteText;
        StringFormat format = s_centeredFormat.Value;
        float maxWidth = box.Width * 0.995f;
        float maxHeight = box.Height * 0.995f;
        float low = 6f;
        float high = 40f;
        float best = 6f;
        var unbounded = new SizeF(float.MaxValue, float.MaxValue);

        string family = "Segoe UI";
        if (GetCachedFont(family, 10f, FontStyle.Regular).Name != family)
            family = FontFamily.GenericSansSerif.Name;

        while (high - low > 0.5f)
        {
            float mid = (low + high) / 2f;
            SizeF size = g.MeasureString(text, GetCachedFont(family, mid, FontStyle.Regular), unbounded, format);
            if (size.Width <= maxWidth && size.Height <= maxHeight)
            {
                best = mid;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        if (cacheable && !t_cacheReadOnly)
            s_siteFontSizeCache.TryAdd(key, best);
        else if (!cacheable)
            s_framedSiteFontSizeCache.Set(framedKey, best);
        return GetCachedFont(family, best, FontStyle.Regular);
    }

    /// <summary>
    /// Hyphenated numbers get HyphenSiteMultiplier for the strip and a font scale that grows with
    /// the digit count; other numbers get 1 for both. Example: "12-345" has five digits, so its
    /// scale is 1.18. char.IsDigit also counts non-ASCII decimal digits.
    /// </summary>
    private static (float, float, float) GetNumberLayoutParameters(string number)
    {
        bool hasHyphen = number.Contains('-', StringComparison.Ordinal);
        int digits = number.Count(char.IsDigit);
        float siteMultiplier = hasHyphen ? HyphenSiteMultiplier : 1f;
        float tolerance = 0.995f;
        float scale = 1f;
        if (hasHyphen)
        {
            scale *= digits switch
            {
                <= 3 => HyphenSiteMultiplier,
                4 => 1.02f,
                5 => 1.18f,
                6 => 1.3f,
                7 => 1.34f,
                _ => 1.36f,
            };
        }
        return (siteMultiplier, tolerance, scale);
    }

    /// <summary>
    /// The history change and PrintCompleted both run on the UI thread through _ui. The newest item
    /// goes first, and the oldest are dropped once MaxHistoryItems is exceeded; the status message
    /// is queued after that.
    /// </summary>
    private void Finish(string num, bool ok, string err)
    {
        if (DiagnosticService.IsEnabled)
            DiagnosticService.Instance.LogPrint(num, ok, err);

        var item = new PrintHistoryItem(num, ok, err);
        _ui.TryEnqueue(() =>
        {
            _hist.Insert(0, item);
            while (_hist.Count > _cfg.MaxHistoryItems)
                _hist.RemoveAt(_hist.Count - 1);
            PrintCompleted?.Invoke(this, item);
        });
        Notify(ok ? Messages.Print.PrintCompleted(num) : Messages.Print.PrintError(num, err));
    }

    private void Notify(string m)
    {
        _ui.TryEnqueue(() => PrintStatusChanged?.Invoke(this, m));
    }

    /// <summary>
    /// Checks run in order: license, empty input, filters that may rewrite the number, format, then
    /// printer. The first failure logs a skip with a reason tag, posts a status and returns false;
    /// a filter rejection with no reason posts nothing. On success, trimmed holds the filtered,
    /// trimmed number.
    /// </summary>
    private bool TryPrepareNumber(string number, bool applyFilters, ProfileType profile, bool secondMarketplace, out string trimmed, string source, string reference)
    {
        trimmed = string.Empty;
        if (!IsLicensed)
        {
            LogPrintSkipped(source, reference, number, "license", null);
            Notify(Messages.LicenseInvalid);
            return false;
        }
        if (string.IsNullOrWhiteSpace(number))
        {
            LogPrintSkipped(source, reference, number, "empty", null);
            Notify(Messages.Print.EmptyNumberSkipped);
            return false;
        }

        trimmed = number.Trim();
        if (applyFilters)
        {
            var (passed, filtered, reason) = ApplyFilters(trimmed, profile, secondMarketplace);
            if (!passed)
            {
                LogPrintSkipped(source, reference, trimmed, "filter", reason);
                if (!string.IsNullOrEmpty(reason))
                    Notify(reason);
                return false;
            }
            trimmed = filtered;
        }

        if (!IsValidOrderNumber(trimmed, out string error))
        {
            LogPrintSkipped(source, reference, trimmed, "invalid", error);
            Notify(error);
            return false;
        }
        if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
        {
            LogPrintSkipped(source, reference, trimmed, "no-printer", null);
            Notify(Messages.Print.NoPrinterSelected);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes jobs one after another, waiting while the queue is empty. Regular prints are logged,
    /// remembered and recorded through Finish; calibration and service jobs report through their
    /// own paths.
    /// </summary>
    private void PrintWorkerLoop()
    {
        foreach (PrintJob job in _printQueue.GetConsumingEnumerable())
        {
            if (job.Calibration)
            {
                ExecuteEditorTest(job);
            }
            else if (job.Service != null)
            {
                ExecuteServiceLabel(job);
            }
            else
            {
                // waitMs is the time spent in the queue, measured from the enqueue timestamp,
                // while start times the print alone, so the log keeps the two apart.
                long waitMs = GetElapsedMilliseconds(job.EnqueuedTimestamp);
                long start = Stopwatch.GetTimestamp();
                PrintExecutionResult result = ExecutePrint(job.Number, waitMs, job.SideDate, job.QrPayload, job.AcceptedAt, null);
                LogPrintResult(job.Source, job.Reference, job.Number, result, waitMs, GetElapsedMilliseconds(start), job.RawNumber, job.QrPayload);
                RememberPrinted(job);
                Finish(job.Number, result.Success, result.Error);
                if (result.Success)
                    LabelSentToPrinter?.Invoke(job.Source);
            }
        }
    }

    /// <summary>
    /// Queues an editor test print and returns a task that the worker completes. Filters are
    /// skipped, and validation uses the number after ExtraSourceRules.StripMark while the job keeps
    /// the unstripped text. Failures before queuing, exceptions included, return a completed failed
    /// result rather than a faulted task.
    /// </summary>
    internal Task<EditorTestResult> PrintEditorTest(string number, string qrPayload, LabelSet draft, string setKey, DateTime acceptedAt)
    {
        try
        {
            ForgetDriverAnswers();
            string trimmed = number?.Trim() ?? string.Empty;
            if (!IsLicensed)
            {
                LogPrintSkipped("editor-test", string.Empty, trimmed, "license", null);
                return Task.FromResult(new EditorTestResult(false, Messages.LicenseInvalid));
            }
            if (trimmed.Length == 0)
            {
                LogPrintSkipped("editor-test", string.Empty, trimmed, "empty", null);
                return Task.FromResult(new EditorTestResult(false, Messages.Print.EmptyNumberSkipped));
            }
            if (!IsValidOrderNumber(ExtraSourceRules.StripMark(trimmed), out string error))
            {
                LogPrintSkipped("editor-test", string.Empty, trimmed, "invalid", error);
                return Task.FromResult(new EditorTestResult(false, error));
            }
            if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
            {
                LogPrintSkipped("editor-test", string.Empty, trimmed, "no-printer", null);
                return Task.FromResult(new EditorTestResult(false, Messages.Print.NoPrinterSelected));
            }

            // RunContinuationsAsynchronously keeps code awaiting the result from running inline on
            // the worker thread when the worker calls TrySetResult.
            var done = new TaskCompletionSource<EditorTestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            ProfileType profile = LabelRulesProfile(trimmed, ResolveProfile());
            _printQueue.Add(new PrintJob(trimmed, Stopwatch.GetTimestamp(), "editor-test", string.Empty, qrPayload, acceptedAt, trimmed, AllowsSideDate(profile))
            {
                Calibration = true,
                Draft = draft ?? LabelSet.Empty,
                DraftKey = setKey,
                Done = done
            });
            return done.Task;
        }
        catch (Exception ex)
        {
            return Task.FromResult(new EditorTestResult(false, ex.Message));
        }
    }

    /// <summary>
    /// Refuses to print when the label size or orientation key differs from the draft's key,
    /// logging old&gt;new as set-changed. Every path completes job.Done, exceptions included, and
    /// Finish is not called here.
    /// </summary>
    private void ExecuteEditorTest(PrintJob job)
    {
        try
        {
            long waitMs = GetElapsedMilliseconds(job.EnqueuedTimestamp);
            long start = Stopwatch.GetTimestamp();
            LabelGeometry geometry = SnapshotLabelGeometry();
            string currentKey = LabelLayoutSettings.KeyFor(geometry.WidthMm, geometry.HeightMm, geometry.Landscape);
            if (!string.Equals(currentKey, job.DraftKey, StringComparison.Ordinal))
            {
                LogPrintSkipped(job.Source, job.Reference, job.Number, "set-changed", $"{job.DraftKey}>{currentKey}");
                job.Done?.TrySetResult(new EditorTestResult(false, "set-changed"));
                return;
            }

            LabelSet draft = job.Draft ?? LabelSet.Empty;
            LabelGeometry jobGeometry = geometry with { Set = draft.IsEmpty ? null : draft };
            PrintExecutionResult result = ExecutePrint(job.Number, waitMs, job.SideDate, job.QrPayload, job.AcceptedAt, jobGeometry);
            LogPrintResult(job.Source, job.Reference, job.Number, result, waitMs, GetElapsedMilliseconds(start), job.RawNumber, job.QrPayload);
            job.Done?.TrySetResult(new EditorTestResult(result.Success, result.Error));
        }
        catch (Exception ex)
        {
            job.Done?.TrySetResult(new EditorTestResult(false, ex.Message));
        }
    }

    /// <summary>
    /// One density value serves both the print and the reported settings. Geometry is snapshotted
    /// now unless passed in, acceptedAt defaults to local now, and density and speed are reported
    /// only for modes starting with TSPL.
    /// </summary>
    private PrintExecutionResult ExecutePrint(string number, long queueWaitMs, bool sideDate, string? qrPayload = null, DateTime? acceptedAt = null, LabelGeometry? jobGeometry = null)
    {
        int density = ResolveTsplDensity();
        bool printDate = _cfg.PrintAcceptanceTime;
        LabelGeometry geometry = jobGeometry ?? SnapshotLabelGeometry();
        PrintExecutionResult result = ExecutePrintCore(number, queueWaitMs, qrPayload, acceptedAt ?? DateTime.Now, printDate, density, sideDate, geometry);
        bool tspl = result.Mode.StartsWith("TSPL", StringComparison.Ordinal);
        var (speed, jobDensity) = ResolveTsplJobSettings(density);
        result.Date = printDate;
        result.Density = tspl ? jobDensity : null;
        result.Speed = tspl ? speed : null;
        result.Tone = DescribeNumberTone(ResolveNumberTone(density));
        return result;
    }

    /// <summary>
    /// GateMs is the time spent waiting for _printExecutionGate. _steps and _placement are instance
    /// fields filled during the gated print, so they are reset first and copied into the result
    /// before release; the gate keeps two prints from overwriting each other's values. A failed
    /// print clears driver answers, and finally releases the gate even on exceptions.
    /// </summary>
    private PrintExecutionResult ExecutePrintCore(string number, long queueWaitMs, string? qrPayload, DateTime acceptedAt, bool printDate, int density, bool sideDate, LabelGeometry geometry)
    {
        long start = Stopwatch.GetTimestamp();
        _printExecutionGate.Wait();
        try
        {
            PrintSteps steps = default;
            steps.GateMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            _steps = steps;
            _placement = new PrintPlacement
            {
                ShiftXTenthMm = geometry.FrameDxTenthMm,
                ShiftYTenthMm = geometry.FrameDyTenthMm,
                LabelMm = (geometry.SettingsWidthMm, geometry.SettingsHeightMm),
                Frame = geometry.HasFrame ? geometry.Set.Frame : null
            };

            PrintExecutionResult result = ExecutePrintGated(number, queueWaitMs, qrPayload, acceptedAt, printDate, density, sideDate, geometry);
            if (!result.Success)
                ForgetDriverAnswers();
            result.Steps = _steps;
            result.Placement = _placement;
            return result;
        }
        finally
        {
            _printExecutionGate.Release();
        }
    }
}
