/*
 * Fits a cell number onto a label and sets its position, together with the QR code and acceptance
 * date around it. There are two ways to measure ink: GDI+ path bounds for drawn labels, and a
 * raster probe for TSPL output. The GDI path shifts the number vertically, either above the date
 * or by a computed drop, then shrinks it until it fits the paper width and centres it on whole
 * device dots. The TSPL probe draws the string onto a white 32bpp raster and scans it for pixels
 * darker than the threshold. Pooled rasters reuse per-thread pinned arrays, so a probe's pixels
 * can be overwritten by the next probe drawn on the same thread. QR plans, number targets and date
 * columns are memoised in static caches keyed on website text, sizes and device scale.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using pridevio.Helpers;
using pridevio.Models;
using System.Collections.Concurrent;
using Win32Registry = Microsoft.Win32.Registry;

namespace pridevio.Services;

public sealed partial class PrintService
{
    // Подгонка кегля и сдвиг по вертикали номера над строкой даты приёмки: кегль уменьшается, пока
    // высота чернил номера не уложится под лимит, сдвиг округляется до целых точек устройства.
    private static (Font Font, float Shift) FitGdiNumberAboveDate(Graphics g, string text, Font font, RectangleF rect, StringFormat format, float limit, float labelHeightMm, float unitsPerMm)
    {
        // Example with unitsPerMm 4, a 40 mm label and limit 100: gap 2, top 4, floor 5,
        // underlineMax 98, fitLimit 93, dateTop 96.
        var gap = 0.5f * unitsPerMm;
        var top = (labelHeightMm < 30f ? 0.5f : 1f) * unitsPerMm;
        var floor = top + gap / 2f;
        var underlineMax = limit - gap;
        var fitLimit = underlineMax - floor;
        var dateTop = limit - top;

        // Each pass either returns or shrinks the font by at least half a point; the attempt
        // counter and the 1-point floor end the loop.
        for (var attempt = 0; ; attempt++)
        {
            RectangleF bounds;
            using (var probe = new GraphicsPath())
            {
                // The em size is scaled by InkReferenceEmSize/72, the same as in
                // EstimateGdiNumberInk, so both produce bounds in the same units.
                probe.AddString(text, font.FontFamily, (int)font.Style, font.SizeInPoints * InkReferenceEmSize / 72f, rect, format);
                bounds = probe.GetBounds();
            }
            // Text that yields no outline, such as an empty or blank string, keeps the font and
            // gets no shift.
            if (bounds.Width <= 0f || bounds.Height <= 0f)
                return (font, 0f);

            var height = bounds.Height;
            if (height <= fitLimit)
            {
                // Drops the start by half a gap when that much spare room exists. Example: height
                // 80 with fitLimit 93 gives place 6.
                var place = height + gap / 2f <= fitLimit ? floor + gap / 2f : floor;
                // Moves two thirds of the remaining slack downward. Continuing the example: 6 +
                // (98 − 6 − 80) × 2/3 = 14, capped by 98 − 80 = 18, so the ink top lands at 14.
                var held = place + Math.Max(0f, underlineMax - place - height) * (2f / 3f);
                var desired = Math.Min(held, underlineMax - height);
                // The shift is measured from the current ink top, so adding it to the rect moves
                // the ink top to the desired line.
                return (font, SnapToDeviceDots(g, desired - bounds.Top));
            }
            // If the ink is too tall for fitLimit but still fits under dateTop, or if shrinking
            // must stop, the number is pinned near the top. Example: height 95 gives shift 1, so
            // the top goes to min(4.33, 5) = 4.33.
            if (height <= dateTop || attempt >= 12 || font.Size <= 1f)
            {
                var shift = Math.Max(0f, dateTop - height);
                return (font, SnapToDeviceDots(g, Math.Min(top + shift / 3f, limit - height) - bounds.Top));
            }
            // Scales the size by dateTop/height and rounds down to a half point. Example: size 20,
            // dateTop 96, height 120 gives 16. The next line forces a drop of at least 0.5 when
            // rounding would not shrink it.
            var adjusted = MathF.Floor(font.Size * Math.Max(0.1f, dateTop) / height * 2f) / 2f;
            if (adjusted >= font.Size)
                adjusted = font.Size - 0.5f;
            // Math.Max keeps the font at 1 point or above.
            font = GetCachedFont(font.Name, Math.Max(1f, adjusted), font.Style);
        }
    }

    // Габарит чернил номера в точках TSPL по пробной отрисовке: холст берётся по контуру строки с
    // запасом, края чернил ищутся по порогу яркости. Если чернила упираются в верх или низ холста,
    // вертикальные края берутся по контуру с запасом.
    private static bool TryMeasureTsplNumberBox(string text, Font font, RectangleF rect, StringFormat format, int widthDots, out RectangleF ink)
    {
        ink = RectangleF.Empty;

        RectangleF filled;
        using (var inkProbe = new GraphicsPath())
        {
            // Unlike the GDI path, this uses font.Size unscaled as the em size.
            inkProbe.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
            filled = inkProbe.GetBounds();
        }
        if (filled.Width <= 0f || filled.Height <= 0f) return false;

        // Adds a 16-unit margin on every side. Example: Top 10.3 and Height 40.2 give top −6 and
        // height 73. The left edge never starts right of 0, and the width covers at least
        // widthDots.
        var top = (int)MathF.Floor(filled.Top) - 16;
        var height = (int)MathF.Ceiling(filled.Height) + 32;
        var left = Math.Min(0, (int)MathF.Floor(filled.Left) - 16);
        var widthPx = Math.Max(widthDots, (int)MathF.Ceiling(filled.Right) + 16) - left;

        // Shifts the layout rect by (−left, −top) so that raster pixel (0,0) maps to (left, top)
        // in label space.
        using var probe = DrawTsplProbe(Math.Max(1, widthPx), Math.Max(1, height), text, font,
            new RectangleF(rect.X - left, rect.Y - top, rect.Width, rect.Height), format);

        var (rawTop, rawBottom, rawLeft, rawRight) = FindTsplInkBox(probe);
        int rawLow = rawLeft + left, rawHigh = rawRight + left;
        // A negative top means no dark pixel was found.
        if (rawTop < 0) return false;

        // One is added to the bottom row so the edge is exclusive, matching the right + 1 below.
        float inkTop = top + rawTop, inkBottom = top + rawBottom + 1;
        // Ink that touches the raster's first or last row may be clipped, so the vertical edges
        // fall back to the path bounds padded by 4.
        if (rawTop == 0 || rawBottom >= height - 1)
        {
            inkTop = filled.Top - 4f;
            inkBottom = filled.Bottom + 4f;
        }
        ink = RectangleF.FromLTRB(rawLow, inkTop, rawHigh + 1, inkBottom);
        return true;
    }

    // Тред-статичный растровый буфер для пробных холстов: растёт вдвое, без обнуления, не больше
    // 1 << 19 точек.
    private static int[] EnsureThreadRaster(int[]? buffer, long dots)
    {
        // The buffer is reused as is, without clearing; CreateWhiteRaster refills the part in use.
        if (buffer is not null && buffer.Length >= dots)
            return buffer;
        // The new length is the larger of the request and double the old length, capped at 1 << 19
        // (524288). Example: old 1000, need 1500, result 2000. Both pooled callers skip pooling
        // above that cap, so it never leaves them short. Pinned allocation keeps the address fixed
        // for the Bitmap's scan0.
        return GC.AllocateUninitializedArray<int>((int)Math.Min(1u << 19,
            Math.Max(dots, 2L * (buffer?.Length ?? 0))), pinned: true);
    }

    // Белый растр 32bpp поверх закреплённого массива: битмап пишет прямо в его пиксели без копии
    // через scan0.
    private static Bitmap CreateWhiteRaster(int[] pixels, int width, int height)
    {
        // Opaque white 0xFFFFFFFF is the exact value that FirstTsplBlack and LastTsplBlack skip
        // with their vectorised search. Only width × height elements are touched.
        pixels.AsSpan(0, width * height).Fill(unchecked((int)0xFFFFFFFF));
        // The stride is width × 4 for 32bpp. The bitmap does not own this memory, so the array
        // must outlive it.
        return new Bitmap(width, height, width * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0));
    }

    // Холст печати TSPL: небольшой холст берёт тред-статичный буфер, крупный или непулируемый —
    // отдельный битмап.
    private static Bitmap CreateTsplCanvas(int width, int height, bool pooled, out int[]? pixels)
    {
        // Returns pixels as null, telling the caller there is no raw buffer and that this bitmap
        // was not filled white here.
        if (!pooled || (long)width * height > 1 << 19)
        {
            pixels = null;
            return new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
        // Writing the result back to t_canvasBuffer lets a grown buffer serve later calls on this
        // thread.
        var buffer = t_canvasBuffer = EnsureThreadRaster(t_canvasBuffer, (long)width * height);
        pixels = buffer;
        return CreateWhiteRaster(buffer, width, height);
    }

    // Пробная отрисовка строки чёрным по белому для измерения чернил.
    private static TsplProbe DrawTsplProbe(int width, int height, string text, Font font, RectangleF layout, StringFormat format)
    {
        int[]? pixels = null;
        Bitmap bitmap;
        if ((long)width * height > 1 << 19)
            bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        else
        {
            pixels = t_probeBuffer = EnsureThreadRaster(t_probeBuffer, (long)width * height);
            bitmap = CreateWhiteRaster(pixels, width, height);
        }
        try
        {
            using (var g = Graphics.FromImage(bitmap))
            {
                // Pooled rasters are already white; only a separately allocated bitmap needs
                // clearing.
                if (pixels is null)
                    g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                g.DrawString(text, font, Brushes.Black, layout, format);
            }
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
        return new TsplProbe(bitmap, pixels, width, height);
    }

    // Габарит чернил пробного холста: проход по сырому буферу, а для битмапа без буфера — построчно
    // через LockBits.
    private static (int Top, int Bottom, int Left, int Right) FindTsplInkBox(TsplProbe probe)
    {
        var width = probe.Width;
        var height = probe.Height;
        int top = -1, bottom = -1, left = width, right = -1;
        var pixels = probe.Pixels;
        // The raw buffer's stride is exactly width ints, so rows are sliced directly.
        if (pixels is not null)
        {
            for (var y = 0; y < height; y++)
                AddTsplInkRow(pixels.AsSpan(y * width, width), y, ref top, ref bottom, ref left, ref right);
            return (top, bottom, left, right);
        }

        // LockBits in Format32bppArgb gives rows as ints. Its Stride may differ from width × 4, so
        // each row is copied from its own offset.
        var data = probe.Bitmap.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The rented array may be longer than width, so only the first width elements are scanned.
        var row = ArrayPool<int>.Shared.Rent(width);
        try
        {
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                AddTsplInkRow(row.AsSpan(0, width), y, ref top, ref bottom, ref left, ref right);
            }
            return (top, bottom, left, right);
        }
        finally
        {
            // The array is returned and the bitmap unlocked even if the scan throws.
            ArrayPool<int>.Shared.Return(row);
            probe.Bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// The first inked row sets top, every inked row moves bottom, and columns widen to the extreme
    /// dark pixels. With no ink the result stays (−1, −1, width, −1).
    /// </summary>
    private static void AddTsplInkRow(ReadOnlySpan<int> row, int y, ref int top, ref int bottom, ref int left, ref int right)
    {
        var low = FirstTsplBlack(row);
        if (low < 0) return;
        if (top < 0) top = y;
        bottom = y;
        left = Math.Min(left, low);
        right = Math.Max(right, LastTsplBlack(row));
    }

    // Верхний и нижний ряды чернил пробного холста тем же критерием яркости.
    private static (int Top, int Bottom) FindTsplInkRows(TsplProbe probe)
    {
        var width = probe.Width;
        var height = probe.Height;
        int inkTop = -1, inkBottom = -1;
        var pixels = probe.Pixels;
        if (pixels is not null)
        {
            for (var y = 0; y < height; y++)
            {
                if (FirstTsplBlack(pixels.AsSpan(y * width, width)) >= 0)
                {
                    if (inkTop < 0) inkTop = y;
                    inkBottom = y;
                }
            }
            return (inkTop, inkBottom);
        }

        var data = probe.Bitmap.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var row = ArrayPool<int>.Shared.Rent(width);
        try
        {
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                if (FirstTsplBlack(row.AsSpan(0, width)) >= 0)
                {
                    if (inkTop < 0) inkTop = y;
                    inkBottom = y;
                }
            }
            return (inkTop, inkBottom);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(row);
            probe.Bitmap.UnlockBits(data);
        }
    }

    // Чернилами считается пиксель с яркостью ниже порога TSPL; светлая полутень контура не в счёт.
    private static bool IsTsplBlack(int argb) =>
        0.299 * (argb >> 16 & 0xFF) + 0.587 * (argb >> 8 & 0xFF) + 0.114 * (argb & 0xFF) < TsplBlackThreshold;

    // Первый и последний чернильные столбцы строки; белый фон пропускается векторным поиском.
    private static int FirstTsplBlack(ReadOnlySpan<int> row)
    {
        // Leading pure white is skipped in one vectorised call, then each remaining non-white
        // pixel is tested against the threshold.
        var start = row.IndexOfAnyExcept(unchecked((int)0xFFFFFFFF));
        if (start < 0) return -1;
        for (var x = start; x < row.Length; x++)
        {
            var pixel = row[x];
            if (pixel != unchecked((int)0xFFFFFFFF) && IsTsplBlack(pixel)) return x;
        }
        return -1;
    }

    private static int LastTsplBlack(ReadOnlySpan<int> row)
    {
        // For an all-white row, LastIndexOfAnyExcept returns −1, so the loop never runs.
        for (var x = row.LastIndexOfAnyExcept(unchecked((int)0xFFFFFFFF)); x >= 0; x--)
        {
            var pixel = row[x];
            if (pixel != unchecked((int)0xFFFFFFFF) && IsTsplBlack(pixel)) return x;
        }
        return -1;
    }

    private static float MeasureGdiNumberDrop(Graphics g, string text, Font font, RectangleF rect, StringFormat format, float siteTop, float labelHeightMm, float unitsPerMm)
    {
        // An empty ink box means no drop is applied.
        var ink = EstimateGdiNumberInk(text, font, rect, format);
        if (ink.Width <= 0 || ink.Height <= 0) return 0;
        // ComputeNumberDrop receives the ink edges, the site band top and a half-millimetre gap.
        // The drop is then floored to whole device dots.
        var drop = ComputeNumberDrop(ink.Top, ink.Bottom, siteTop, labelHeightMm, unitsPerMm, 0.5f * unitsPerMm);
        return SnapToDeviceDots(g, drop);
    }

    private static (Font Font, RectangleF Rect) PlaceGdiNumber(Graphics g, string text, Font font, RectangleF rect, StringFormat format, float paperWidth, float labelHeightMm, float siteTop, float? dateLimit)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // fitPad is one device dot in page units. It widens the measured ink on both sides so edge
        // pixels count toward the width.
        var fitPad = devicePerUnit > 0f ? 1f / devicePerUnit : 0f;
        var reflow = 0;
        while (true)
        {
            // Each pass restarts from the original rect, so after a shrink the vertical shift is
            // recomputed for the new font.
            var numberRect = rect;
            float limit;

            if (dateLimit is { } date)
            {
                limit = date;
                var fitted = FitGdiNumberAboveDate(g, text, font, numberRect, format, limit, labelHeightMm, 3.937008f);
                font = fitted.Font;
                numberRect.Offset(0, fitted.Shift);
            }
            else
            {
                numberRect.Offset(0, MeasureGdiNumberDrop(g, text, font, numberRect, format, siteTop, labelHeightMm, 3.937008f));
            }

            var boundsAtOffset = EstimateGdiNumberInk(text, font, numberRect, format);
            // With no outline or no known device scale, the number keeps its vertical shift but is
            // not centred.
            if (boundsAtOffset.Width <= 0 || devicePerUnit <= 0)
                return (font, numberRect);

            boundsAtOffset.Inflate(fitPad, 0);

            // At most 12 shrink passes are made. After that, or at 1 point, a too-wide number is
            // centred anyway.
            if (boundsAtOffset.Width > paperWidth && reflow < 12 && font.Size > 1f)
            {
                // Example: size 12, paper 400, ink 500 gives 9.6, rounded down to 9.5.
                var adjusted = MathF.Floor(font.Size * paperWidth / boundsAtOffset.Width * 2f) / 2f;
                if (adjusted >= font.Size)
                    adjusted = font.Size - 0.5f;
                font = GetCachedFont(font.Name, Math.Max(1f, adjusted), font.Style);
                reflow++;
                continue;
            }

            // Centres the ink midpoint on the paper and rounds the offset to whole device dots.
            // Example: paper 400, ink 50–300, 2 dots per unit gives an offset of 25.
            var center = paperWidth / 2f - (boundsAtOffset.Left + boundsAtOffset.Right) / 2f;
            numberRect.Offset(MathF.Round(center * devicePerUnit) / devicePerUnit, 0);
            return (font, numberRect);
        }
    }

    // Габарит чернил номера в единицах отрисовки по контуру начертаний.
    private static RectangleF EstimateGdiNumberInk(string text, Font font, RectangleF rect, StringFormat format)
    {
        using var path = new GraphicsPath();
        path.AddString(text, font.FontFamily, (int)font.Style, font.SizeInPoints * InkReferenceEmSize / 72f, rect, format);
        return path.GetBounds();
    }

    private static float SnapToDeviceDots(Graphics g, float distance)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // Floors to whole device dots, with 0.001 absorbing float error. Example: 2.9996 at 2 dots
        // per unit gives 3. Negative distances floor further from zero. Returns 0 when the device
        // scale is unknown.
        return devicePerUnit > 0f ? MathF.Floor(distance * devicePerUnit + 0.001f) / devicePerUnit : 0f;
    }

    private static FontFamily ResolveSiteFontFamily()
    {
        // The FontFamily constructor throws ArgumentException for a family that is not installed,
        // so the generic sans-serif family is used instead. The caller owns the returned
        // disposable family.
        try { return new FontFamily("Segoe UI"); }
        catch (ArgumentException) { return new FontFamily(System.Drawing.Text.GenericFontFamilies.SansSerif); }
    }

    private static RectangleF BuildSiteMeasureRect(RectangleF band)
    {
        // Insets each side by at least 0.5, or 1% of the width and 10% of the height. Example: a
        // 200×20 band becomes 196×16. A band too small to shrink is returned unchanged.
        var inflated = RectangleF.Inflate(band, -Math.Max(0.5f, band.Width * 0.01f), -Math.Max(0.5f, band.Height * 0.1f));
        return inflated.Width > 0 && inflated.Height > 0 ? inflated : band;
    }

    // Поле строки номера: боковой отступ до 1.5 мм, сверху 1 мм, снизу зазор 0.5 мм до заданной
    // нижней границы.
    private static RectangleF BuildPrefixedLineBox(float paperWidth, float bottom, float unitsPerMm)
    {
        // Example with unitsPerMm 8, paper 400, bottom 200: inset 12, top 8, height 188, width
        // 376. Width and height never drop below 1.
        var inset = Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f);
        var top = 1f * unitsPerMm;
        var floor = Math.Max(1f, bottom - top - 0.5f * unitsPerMm);
        return new RectangleF(inset, top, Math.Max(1f, paperWidth - 2f * inset), floor);
    }

    // Номер ячейки с QR отправления и датой приёмки. QR задаёт поле номера; без QR дата встаёт над
    // строкой сайта, а при боковой дате — в колонку справа, если так номер выходит крупнее.
    private static RectangleF DrawPrefixedCell(Graphics g, CellNumber cell, RectangleF box, FontStyle style,
        LabelOptions options, float unitsPerMm, RectangleF siteRect, Func<RectangleF, bool> siteBandFits,
        SiteTextPlan plan, float numberTarget = float.PositiveInfinity)
    {
        // BuildLabelLines produces a single line, so lines[^1] is that line and longLine equals
        // it.
        var lines = BuildLabelLines(cell);
        var longLine = lines[^1];
        var date = options.AcceptanceText;
        // Without a QR payload, the layout keeps the whole box, has no dedicated number box, and
        // leaves PlaceBottom as NaN.
        var qr = options.QrPayload is null
            ? new QrLayout(box, null, siteRect, null, float.NaN)
            : DrawShipmentQr(g, cell, options.QrPayload, box, longLine, style, unitsPerMm, siteRect,
                siteBandFits, plan, date is not null, numberTarget);
        // The number counts as attached only when the QR step left the area and site band
        // unchanged and gave no box of its own. The no-QR case always qualifies.
        var numberAttached = qr.NumberBox is null && qr.Area == box && qr.SiteBand == siteRect;
        var siteBottomMm = siteRect.Bottom / unitsPerMm;
        // The limit sits 1 mm above the site band for labels whose band bottom is under 30 mm,
        // otherwise 1.5 mm. NaN means no limit.
        var dateLimit = numberAttached ? siteRect.Top - (siteBottomMm < 30f ? 1f : 1.5f) * unitsPerMm : float.NaN;
        var numberArea = numberAttached ? NumberRoom(siteRect.Width, siteRect, unitsPerMm) : qr.Area;
        AcceptanceDateBox? dateBox = qr.Date;

        if (date is not null && numberAttached
            && PlaceDateAboveSite(g, siteRect, plan, unitsPerMm, siteRect.Width, siteBottomMm, false) is { } above)
        {
            // The area is clipped to end at the date's NumberLimit and to start no lower than 1
            // mm, keeping at least 1 unit of height.
            var top = Math.Min(numberArea.Y, 1f * unitsPerMm);
            var fullArea = numberArea;
            numberArea = RectangleF.FromLTRB(numberArea.Left, top, numberArea.Right,
                Math.Max(top + 1f, Math.Min(numberArea.Bottom, above.NumberLimit)));
            // The site-based limit is kept so the side-column choice can restore it.
            var siteLimit = dateLimit;
            dateLimit = above.NumberLimit;
            dateBox = above;

            var lineInk = MeasureInk(longLine.Text, style);
            // FitOf is the scale at which the line fills an area, capped so its height does not
            // exceed numberTarget. It is 0 for degenerate ink or areas.
            float FitOf(RectangleF area) =>
                lineInk.Width <= 0f || lineInk.Height <= 0f || area.Width <= 1f || area.Height <= 1f
                    ? 0f
                    : Math.Min(Math.Min(area.Width / lineInk.Width, area.Height / lineInk.Height), numberTarget / lineInk.Height);

            // A side column is tried only when placing the date above actually cost size. The
            // 0.99999 factor ignores float noise.
            if (options.SideDate && FitOf(numberArea) < FitOf(fullArea) * 0.99999f
                && NoQrDateColumn(g, siteRect.Width, siteRect, plan, unitsPerMm) is { } side)
            {
                // The side area spans the full area up to 0.5 mm left of the date column. It is
                // used only if it strictly beats the clipped area, and then the date moves into
                // the column.
                var beside = RectangleF.FromLTRB(fullArea.Left, fullArea.Top,
                    Math.Min(fullArea.Right, side.Box.Left - 0.5f * unitsPerMm), fullArea.Bottom);
                if (FitOf(beside) > FitOf(numberArea))
                {
                    numberArea = beside;
                    dateLimit = siteLimit;
                    dateBox = side;
                }
            }
        }

        foreach (var line in lines)
        {
            var lineBox = LabelLineBox(numberArea, line);
            // With a QR number box, the long line takes that box. Any other line keeps its
            // vertical slice but takes the box's horizontal extent.
            if (qr.NumberBox is { } numberBox)
                lineBox = line == longLine ? numberBox : new RectangleF(numberBox.X, lineBox.Y, numberBox.Width, lineBox.Height);
            // When the QR step set PlaceBottom, it overrides the date limit.
            DrawPrefixedCellLine(g, line.Text, lineBox, style,
                float.IsNaN(qr.PlaceBottom) ? dateLimit : qr.PlaceBottom, options.Tone, unitsPerMm, numberTarget);
        }
        // The date is drawn after the number lines. The returned band comes from the QR step and
        // may differ from siteRect.
        if (date is not null && dateBox is { } placed)
            DrawAcceptanceDate(g, date, placed, unitsPerMm);
        return qr.SiteBand;
    }

    /// <summary>
    /// line.Top and line.Height are fractions of the area. The height is at least 1.
    /// </summary>
    private static RectangleF LabelLineBox(RectangleF area, LabelLine line) =>
        new(area.X, area.Y + area.Height * line.Top, area.Width, Math.Max(1f, area.Height * line.Height));

    // Полка Ozon печатается с префиксом «П-», остальные ячейки — полным номером.
    private static LabelLine[] BuildLabelLines(CellNumber cell)
    {
        // A shelf cell gets the prefix before its core part; any other cell uses its full number.
        // The single line covers the whole area.
        var longLine = cell.IsOzonShelf ? "П-" + cell.Core : cell.Full;
        return new[] { new LabelLine(longLine, 0.00f, 1.0f) };
    }

    // QR печатается, если фильтр печати его не отключил; дата приёмки — только по запросу.
    private LabelOptions ResolveLabelOptions(string? qrPayload, DateTime acceptedAt, bool printDate, int density, bool sideDate)
    {
        var filter = ResolveFilterSettings();
        // With no filter settings, the QR is printed.
        var printQr = filter?.PrintOzonQr ?? true;
        // The invariant culture fixes the format to day.month.year with 24-hour time, whatever the
        // machine's locale.
        var date = printDate ? acceptedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : null;
        return new LabelOptions(printQr ? qrPayload : null, date, ResolveNumberTone(density), sideDate);
    }

    // Серый тон цифр — при плотности TSPL 4, иначе чёрный.
    private static NumberTone ResolveNumberTone(int density) =>
        PrinterSettings.SnapTsplDensity(density) == 4 ? NumberTone.Grey : NumberTone.Black;

    private static string DescribeNumberTone(NumberTone tone) => tone == NumberTone.Grey ? "grey" : "black";

    // Плотность и скорость задания TSPL по тону цифр.
    private static (int Density, int Speed) ResolveTsplJobSettings(int density) =>
        ResolveNumberTone(density) switch
        {
            NumberTone.Grey => (6, 8),
            _ => (4, 12),
        };

    /// <summary>
    /// The configured density is snapped the same way ResolveNumberTone snaps it.
    /// </summary>
    private int ResolveTsplDensity() => PrinterSettings.SnapTsplDensity(_cfg.TsplDensity);

    // План QR кэшируется по тексту сайта, размерам бумаги и разрешению устройства.
    private static QrPlan? ResolveQrPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // Sizes are rounded to 0.1 units and scales to 0.001, so nearly equal inputs share one
        // cache entry.
        var key = (PrinterSettings.WebsiteText, (int)MathF.Round(paperWidth * 10f), (int)MathF.Round(paperHeight * 10f),
            (int)MathF.Round(unitsPerMm * 1000f), (int)MathF.Round(devicePerUnit * 1000f));
        if (s_qrPlanCache.TryGetValue(key, out var cached))
            return cached;
        var plan = ComputeQrPlan(g, paperWidth, paperHeight, unitsPerMm, devicePerUnit);
        // The cache stops taking new keys at 64 entries; later plans are recomputed on every call.
        // A null plan is cached like any other.
        if (s_qrPlanCache.Count < 64)
            s_qrPlanCache.TryAdd(key, plan);
        return plan;
    }

    // QR ставится в нижний правый угол этикетки, если слева от него ещё помещается текст сайта,
    // иначе — в низ поля строки номера.
    private static QrPlan? ComputeQrPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm, float devicePerUnit)
    {
        if (devicePerUnit <= 0f)
            return null;
        // Exactly 8 units per mm selects the TSPL site layout.
        var tspl = unitsPerMm == 8f;
        var (band, measureRect, gap) = tspl
            ? BuildTsplSiteRectangles(paperWidth, paperHeight, 1f)
            : BuildSiteRectangles(paperWidth, paperHeight, 1f);
        // The number box ends one gap above the site band.
        var lineBox = BuildPrefixedLineBox(paperWidth, band.Y - gap, unitsPerMm);
        // Module count for size 1 plus 4, used to turn a dot size per module into a whole symbol
        // size.
        var modules = QrCode.ModulesOf(1) + 4;
        // The smallest allowed module is 0.25 mm in device dots, never below 1.
        var minDots = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * devicePerUnit - 0.01f));
        var right = paperWidth - 0.5f * unitsPerMm;
        // The corner module size is limited by 45% of the line box height, 35% of the paper width,
        // and 0.625 mm. Example: 8 units per mm at 1 dot per unit caps it at 5, with a minimum of
        // 2.
        var cornerDots = Math.Min((int)Math.Floor(lineBox.Height * 0.45f * devicePerUnit / modules + 0.001f),
            Math.Min((int)Math.Floor(paperWidth * 0.35f * devicePerUnit / modules + 0.001f),
                (int)Math.Floor(0.625f * unitsPerMm * devicePerUnit + 0.01f)));
        var lineDots = (int)Math.Floor(lineBox.Height * 0.52f * devicePerUnit / modules + 0.001f);

        if (cornerDots >= minDots && lineDots >= minDots)
        {
            // The site text may use only the band left of a line-sized QR, less 1 mm. The corner
            // is chosen only if the text still fits there.
            var lineSize = modules * lineDots / devicePerUnit;
            var siteRoom = new RectangleF(band.X, band.Y,
                Math.Max(0f, lineBox.Right - lineSize - 1f * unitsPerMm - band.X), band.Height);
            var fontSize = OldSiteFontSize(g, measureRect, tspl);
            var cornerSize = modules * cornerDots / devicePerUnit;
            if (siteRoom.Width > 1f && OldSiteTextFits(g, siteRoom, fontSize, tspl))
                return new QrPlan(cornerDots, cornerSize, true, right - cornerSize, paperHeight - 0.5f * unitsPerMm - cornerSize);
        }

        if (cornerDots < minDots)
            return null;
        // The fallback is right-aligned at the bottom of the line box. It gives null when the
        // module is too small or the box too short.
        var size = modules * cornerDots / devicePerUnit;
        if (lineBox.Bottom - size < lineBox.Top)
            return null;
        return new QrPlan(cornerDots, size, false, right - size, lineBox.Bottom - size);
    }

    // Целевая высота номера: наибольшая из подгонки под поле, свободное от QR, и прежней высоты.
    private static float ResolveNumberTarget(Graphics g, string lineText, FontStyle style, float paperWidth, RectangleF siteRect, float unitsPerMm, Func<float> oldHeight, float fixedPt = 0f)
    {
        var devicePerUnit = MeasureDevicePerUnit(g);
        // The key covers every input that changes the result, including style and fixedPt.
        var key = (lineText, PrinterSettings.WebsiteText, (int)MathF.Round(paperWidth * 10f), (int)MathF.Round(siteRect.Bottom * 10f),
            (int)MathF.Round(unitsPerMm * 1000f), (int)MathF.Round(devicePerUnit * 1000f), (int)style, (int)MathF.Round(fixedPt * 10f));
        if (s_numberTargetCache.TryGet(key, out var cached))
            return cached;

        var room = NumberRoom(paperWidth, siteRect, unitsPerMm);
        var ink = MeasureInk(lineText, style);
        float FitOf(RectangleF area) =>
            area.Width <= 1f || area.Height <= 1f ? 0f : Math.Min(area.Width / ink.Width, area.Height / ink.Height);

        var fitted = 0f;
        if (ink.Width > 0f && ink.Height > 0f)
        {
            // siteRect.Bottom is passed as the paper height, so the QR plan matches the band's
            // extent.
            if (ResolveQrPlan(g, paperWidth, siteRect.Bottom, unitsPerMm) is { } qr)
            {
                var gap = 0.5f * unitsPerMm;
                // With a QR, the better of the area above it or beside it counts, each kept 0.5 mm
                // clear.
                var aboveQr = RectangleF.FromLTRB(room.Left, room.Top, room.Right, Math.Max(room.Top, Math.Min(qr.Y - gap, room.Bottom)));
                var besideQr = RectangleF.FromLTRB(room.Left, room.Top, Math.Max(room.Left, Math.Min(room.Right, qr.X - gap)), room.Bottom);
                fitted = Math.Max(FitOf(aboveQr), FitOf(besideQr)) * ink.Height;
            }
            else
            {
                fitted = FitOf(room) * ink.Height;
            }
        }

        // oldHeight is called only on a cache miss.
        var target = Math.Max(fitted, oldHeight());
        // A non-positive target becomes infinity and is not cached. FitOf in DrawPrefixedCell then
        // applies no height cap.
        if (target <= 0f)
            return float.PositiveInfinity;
        s_numberTargetCache.Set(key, target);
        return target;
    }

    private static float PrefixedFieldHeight(string text, FontStyle style, RectangleF box)
    {
        var ink = MeasureInk(text, style);
        // Gives the ink height after scaling the line to fit the box. This is FitOf without the
        // target cap; it returns 0 for degenerate input.
        return ink.Width <= 0f || ink.Height <= 0f || box.Width <= 1f || box.Height <= 1f
            ? 0f
            : Math.Min(box.Width / ink.Width, box.Height / ink.Height) * ink.Height;
    }

    private static AcceptanceDateBox? NoQrDateColumn(Graphics g, float paperWidth, RectangleF siteRect, SiteTextPlan plan, float unitsPerMm)
    {
        // The key includes the graphics device mapping, and null columns are cached as well.
        var key = (PrinterSettings.WebsiteText, paperWidth, siteRect, plan, unitsPerMm, DeviceMapping.Of(g));
        if (s_noQrDateColumnCache.TryGet(key, out var cached))
            return cached;
        var column = ComputeNoQrDateColumn(g, paperWidth, siteRect, plan, unitsPerMm);
        s_noQrDateColumnCache.Set(key, column);
        return column;
    }
}
