/*
 * Fits, centres and snaps the cell number of a label to whole printer dots, and reserves room for
 * an optional shipment QR code and an optional acceptance date. Ink bounds come either from a
 * GraphicsPath outline, which is cheap, or from drawing onto a probe bitmap and scanning its rows
 * for pixels darker than TsplBlackThreshold. Probe and canvas bitmaps may wrap the reused pinned
 * buffers held in t_probeBuffer and t_canvasBuffer, so a bitmap built on one stays valid only
 * until the next call that refills that buffer. QR plans, number target heights and date columns
 * are cached under keys that include the website text, paper size and device scale. Print density
 * sets both the number tone and the TSPL job density and speed.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using pridevio.Helpers;
using pridevio.Models;
using Image = System.Drawing.Image;
using QrCode = pridevio.Helpers.QrCode;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        /// <summary>
        /// Finds the dot-exact ink box of text as it will actually render. The outline bounds give
        /// a first guess, then a probe big enough for that guess plus a 16-dot margin is drawn and
        /// scanned, and its ink is mapped back to the caller's coordinates. Returns false with an
        /// empty box when either the outline or the drawing has no ink.
        /// </summary>
        private static bool TryMeasureTsplNumberBox(
            string text,
            Font font,
            RectangleF rect,
            StringFormat format,
            int widthDots,
            out RectangleF ink)
        {
            ink = RectangleF.Empty;

            RectangleF ideal;
            using (var path = new GraphicsPath())
            {
                path.AddString(text, font.FontFamily, (int)font.Style, font.Size, rect, format);
                ideal = path.GetBounds();
            }
            if (ideal.Width <= 0f || ideal.Height <= 0f)
                return false;

            // Probe frame: 16 dots above and below the outline, and horizontally at least
            // 0..widthDots, widened to the outline plus 16. Example: outline Top 10.3 and Height
            // 40.2 give vTop -6 and vHeight 73.
            int vTop = (int)MathF.Floor(ideal.Top) - 16;
            int vHeight = (int)MathF.Ceiling(ideal.Height) + 32;
            int vLeft = Math.Min(0, (int)MathF.Floor(ideal.Left) - 16);
            int vRight = Math.Max(widthDots, (int)MathF.Ceiling(ideal.Right) + 16);
            int vWidth = vRight - vLeft;

            // Shifting the layout by -vLeft and -vTop keeps the text in the same place relative to
            // the frame, so probe coordinates only need vLeft and vTop added back.
            using var probe = DrawTsplProbe(
                Math.Max(1, vWidth),
                Math.Max(1, vHeight),
                text, font,
                new RectangleF(rect.X - vLeft, rect.Y - vTop, rect.Width, rect.Height),
                format);

            // Scan results are in probe pixels and inclusive; left and right are mapped back here,
            // top and bottom below, with +1 making the right and bottom edges exclusive.
            var (top, bottom, left, right) = FindTsplInkBox(probe);
            left += vLeft;
            right += vLeft;

            if (top < 0)
                return false;

            float inkTop = vTop + top;
            float inkBottom = vTop + bottom + 1;

            // Ink touching the first or last probe row may be clipped, so the vertical extent
            // falls back to the outline padded by 4 units while the scanned horizontal extent is
            // kept.
            if (top == 0 || bottom >= vHeight - 1)
            {
                inkTop = ideal.Top - 4;
                inkBottom = ideal.Bottom + 4;
            }

            ink = RectangleF.FromLTRB(left, inkTop, right + 1, inkBottom);
            return true;
        }

        /// <summary>
        /// Returns the buffer unchanged when it holds at least dots entries, otherwise a new one at
        /// least double the old length, capped at 524288 entries. A request above the cap gets a
        /// shorter array, so the callers here only ask when width*height is within it. Pinning
        /// keeps the address fixed for a Bitmap that wraps it.
        /// </summary>
        private static int[] EnsureThreadRaster(int[]? buffer, long dots)
        {
            if (buffer is not null && buffer.Length >= dots)
                return buffer;

            long wanted = Math.Max(dots, 2L * (buffer?.Length ?? 0));
            int cap = (int)Math.Min(524288L, wanted);
            return GC.AllocateUninitializedArray<int>(cap, pinned: true);
        }

        /// <summary>
        /// Fills the first width*height entries with all-ones ARGB, opaque white, and wraps them in
        /// a Bitmap with a stride of width*4 bytes. The bitmap uses the array's memory directly, so
        /// the array must not be refilled while the bitmap is in use.
        /// </summary>
        private static Bitmap CreateWhiteRaster(int[] pixels, int width, int height)
        {
            pixels.AsSpan(0, width * height).Fill(unchecked((int)0xFFFFFFFF));
            return new Bitmap(width, height, width * 4, PixelFormat.Format32bppArgb,
                Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0));
        }

        /// <summary>
        /// With pooled set and at most 524288 dots, the canvas lives in the buffer held in
        /// t_canvasBuffer and is returned through pixels for direct reading; otherwise a fresh
        /// bitmap is made, pixels is null and no white fill is applied here. A later pooled canvas
        /// that fits the same buffer overwrites it, so only one pooled canvas can be live at a
        /// time.
        /// </summary>
        private static Bitmap CreateTsplCanvas(int width, int height, bool pooled, out int[]? pixels)
        {
            if (!pooled || (long)width * height > 524288L)
            {
                pixels = null;
                return new Bitmap(width, height, PixelFormat.Format32bppArgb);
            }

            int[] canvas = t_canvasBuffer = EnsureThreadRaster(t_canvasBuffer, (long)width * height);
            pixels = canvas;
            return CreateWhiteRaster(canvas, width, height);
        }

        /// <summary>
        /// Draws text in black at the layout rectangle and hands the bitmap and its buffer to a
        /// TsplProbe. It uses t_probeBuffer, not the canvas buffer, so a probe can be drawn while a
        /// pooled canvas is still in use.
        /// </summary>
        private static TsplProbe DrawTsplProbe(int width, int height, string text, Font font, RectangleF layout, StringFormat format)
        {
            int[]? pixels = null;
            Bitmap bitmap;
            if ((long)width * height > 524288L)
            {
                bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            }
            else
            {
                pixels = t_probeBuffer = EnsureThreadRaster(t_probeBuffer, (long)width * height);
                bitmap = CreateWhiteRaster(pixels, width, height);
            }

            try
            {
                using Graphics image = Graphics.FromImage(bitmap);
                // Only a freshly allocated bitmap needs clearing; the pooled raster was already
                // filled white.
                if (pixels is null)
                    image.Clear(Color.White);
                image.SmoothingMode = SmoothingMode.HighSpeed;
                image.TextRenderingHint = TextRenderingHint.SystemDefault;
                image.DrawString(text, font, Brushes.Black, layout, format);
            }
            catch
            {
                // The caller never receives the bitmap when drawing fails, so it is released
                // before rethrowing; on success the TsplProbe owns it.
                bitmap.Dispose();
                throw;
            }

            return new TsplProbe(bitmap, pixels, width, height);
        }

        /// <summary>
        /// Returns inclusive bounds of pixels that count as black, with Top -1, Left equal to width
        /// and Right -1 when there are none. A pooled probe is read straight from its array, where
        /// row y starts at y*width; an allocated one is locked and copied a row at a time.
        /// </summary>
        private static (int Top, int Bottom, int Left, int Right) FindTsplInkBox(TsplProbe probe)
        {
            int width = probe.Width;
            int height = probe.Height;
            int top = -1, bottom = -1, left = width, right = -1;

            if (probe.Pixels is int[] managed)
            {
                for (int y = 0; y < height; y++)
                    AddTsplInkRow(managed.AsSpan(y * width, width), y, ref top, ref bottom, ref left, ref right);
                return (top, bottom, left, right);
            }

            BitmapData data = probe.Bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // A rented array may be longer than asked, so each row is sliced to width. The finally
            // block returns the array and unlocks the bits even if scanning throws.
            int[] row = ArrayPool<int>.Shared.Rent(width);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                    AddTsplInkRow(row.AsSpan(0, width), y, ref top, ref bottom, ref left, ref right);
                }
                return (top, bottom, left, right);
            }
            finally
            {
                ArrayPool<int>.Shared.Return(row);
                probe.Bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Widens the running box by one row: an empty row changes nothing, top is set only by the
        /// first inked row and bottom always moves to the latest one.
        /// </summary>
        private static void AddTsplInkRow(ReadOnlySpan<int> row, int y, ref int top, ref int bottom, ref int left, ref int right)
        {
            int first = FirstTsplBlack(row);
            if (first < 0) return;
            if (top < 0) top = y;
            bottom = y;
            left = Math.Min(left, first);
            right = Math.Max(right, LastTsplBlack(row));
        }

        /// <summary>
        /// Same scan as FindTsplInkBox but tracks only the first and last inked rows, returning
        /// (-1, -1) for a blank probe and skipping the search for each row's last black pixel.
        /// </summary>
        private static (int Top, int Bottom) FindTsplInkRows(TsplProbe probe)
        {
            int width = probe.Width;
            int height = probe.Height;
            int top = -1, bottom = -1;

            if (probe.Pixels is int[] managed)
            {
                for (int y = 0; y < height; y++)
                    if (FirstTsplBlack(managed.AsSpan(y * width, width)) >= 0)
                    {
                        if (top < 0) top = y;
                        bottom = y;
                    }
                return (top, bottom);
            }

            BitmapData data = probe.Bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] row = ArrayPool<int>.Shared.Rent(width);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                    if (FirstTsplBlack(row.AsSpan(0, width)) >= 0)
                    {
                        if (top < 0) top = y;
                        bottom = y;
                    }
                }
                return (top, bottom);
            }
            finally
            {
                ArrayPool<int>.Shared.Return(row);
                probe.Bitmap.UnlockBits(data);
            }
        }

        private static bool IsTsplBlack(int argb)
        {
            // Rec. 601 luma weights on the red, green and blue bytes; alpha is ignored. Example:
            // grey 0x808080 gives luma 128, black only when TsplBlackThreshold is above 128.
            double luma = 0.299 * ((argb >> 16) & 0xFF)
                        + 0.587 * ((argb >> 8) & 0xFF)
                        + 0.114 * (argb & 0xFF);
            return (int)luma < TsplBlackThreshold;
        }

        private static int FirstTsplBlack(ReadOnlySpan<int> row)
        {
            // IndexOfAnyExcept skips leading pure white in one vectorised search; later pixels are
            // still tested, because anti-aliased edges are non-white yet may be lighter than the
            // threshold.
            int start = row.IndexOfAnyExcept(unchecked((int)0xFFFFFFFF));
            if (start < 0) return -1;
            for (int x = start; x < row.Length; x++)
            {
                int argb = row[x];
                if (argb != unchecked((int)0xFFFFFFFF) && IsTsplBlack(argb))
                    return x;
            }
            return -1;
        }

        private static int LastTsplBlack(ReadOnlySpan<int> row)
        {
            // An all-white row gives end -1, so the loop is skipped and -1 is returned.
            int end = row.LastIndexOfAnyExcept(unchecked((int)0xFFFFFFFF));
            for (int x = end; x >= 0; x--)
            {
                int argb = row[x];
                if (argb != unchecked((int)0xFFFFFFFF) && IsTsplBlack(argb))
                    return x;
            }
            return -1;
        }

        /// <summary>
        /// Works out the downward shift of the number from its outline ink and the site band top,
        /// passing half a millimetre in units to ComputeNumberDrop, then rounds it down to whole
        /// device dots. Empty ink means no shift.
        /// </summary>
        private static float MeasureGdiNumberDrop(Graphics g,
                                                string text, Font font, RectangleF rect, StringFormat format,
                                                float siteTop, float labelHeightMm, float unitsPerMm)
        {
            RectangleF ink = EstimateGdiNumberInk(text, font, rect, format);
            if (ink.Width <= 0f || ink.Height <= 0f)
                return 0f;

            float desiredDrop = ComputeNumberDrop(
                ink.Top, ink.Bottom, siteTop, labelHeightMm, unitsPerMm, 0.5f * unitsPerMm);
            return SnapToDeviceDots(g, desiredDrop);
        }

        /// <summary>
        /// Places the number vertically, shrinks the font until the ink, widened by one dot on each
        /// side, fits paperWidth, then centres it on the paper. Each try restarts from rect, so
        /// vertical shifts never add up; with a date limit the date fit may also change the font.
        /// </summary>
        private static (Font Font, RectangleF Rect) PlaceGdiNumber(Graphics g,
            string text, Font font, RectangleF rect, StringFormat format,
            float paperWidth, float labelHeightMm, float siteTop, float? dateLimit = null)
        {
            float perUnit = MeasureDevicePerUnit(g);
            float unitsPerDot = perUnit > 0f ? 1f / perUnit : 0f;
            const int maxFitSteps = 12;

            for (int step = 0; ; step++)
            {
                RectangleF placed = rect;
                if (dateLimit is float limit)
                {
                    (font, float drop) = FitGdiNumberAboveDate(g, text, font, placed, format,
                                                               limit, labelHeightMm, 3.937008f);
                    placed.Offset(0f, drop);
                }
                else
                {
                    placed.Offset(0f, MeasureGdiNumberDrop(g, text, font, placed, format,
                                                           siteTop, labelHeightMm, 3.937008f));
                }

                var ink = EstimateGdiNumberInk(text, font, placed, format);
                if (ink.Width <= 0f || unitsPerDot <= 0f)
                    return (font, placed);

                ink.Inflate(unitsPerDot, 0f);
                // Shrinking stops after maxFitSteps tries or at 1 point, and the last font is then
                // centred even if still too wide.
                if (ink.Width > paperWidth && step < maxFitSteps && font.Size > 1f)
                {
                    // Scales the size by the width ratio, rounded down to half points and always
                    // at least half a point smaller. Example: 40 pt with ink 320 on paper 300
                    // gives 37.5; with ink 301 it gives 39.5.
                    float smaller = MathF.Floor(font.Size * paperWidth / ink.Width * 2f) / 2f;
                    if (smaller >= font.Size) smaller = font.Size - 0.5f;
                    font = GetCachedFont(font.Name, Math.Max(1f, smaller), font.Style);
                    continue;
                }

                // The centring shift is rounded to whole device dots so the number sits on the
                // printer grid.
                float shift = paperWidth / 2f - (ink.Left + ink.Right) / 2f;
                placed.Offset(MathF.Round(shift * perUnit) / perUnit, 0f);
                return (font, placed);
            }
        }

        /// <summary>
        /// Outline bounds at an em size of the font's points scaled by InkReferenceEmSize/72;
        /// nothing is rasterised, so this is far cheaper than a TSPL probe.
        /// </summary>
        private static RectangleF EstimateGdiNumberInk(string text, Font font, RectangleF rect, StringFormat format)
        {
            using var path = new GraphicsPath();
            path.AddString(text, font.FontFamily, (int)font.Style,
                           font.SizeInPoints * InkReferenceEmSize / 72f, rect, format);
            return path.GetBounds();
        }

        /// <summary>
        /// Rounds down to whole device dots; the epsilon keeps a value that falls just short of an
        /// exact dot count from losing that dot. Example: 2 dots per unit and 1.4999 give 1.5.
        /// Returns 0 when the device scale is unknown.
        /// </summary>
        private static float SnapToDeviceDots(Graphics g, float distance)
        {
            float perUnit = MeasureDevicePerUnit(g);
            const float epsilon = 0.001f;
            return perUnit > 0f ? MathF.Floor(distance * perUnit + epsilon) / perUnit : 0f;
        }

        private static FontFamily ResolveSiteFontFamily()
        {
            // FontFamily throws ArgumentException for a family that is not installed, so the
            // generic sans-serif family is used instead.
            try { return new FontFamily("Segoe UI"); }
            catch (ArgumentException) { return new FontFamily(GenericFontFamilies.SansSerif); }
        }

        private static RectangleF BuildSiteMeasureRect(RectangleF band)
        {
            // Insets by 1% of the width (at least 0.5) on each side and 10% of the height (at
            // least 0.5) top and bottom. Example: 200 by 30 becomes 196 by 24. If nothing is left,
            // the band is used unchanged.
            RectangleF inflated = RectangleF.Inflate(band,
                -Math.Max(0.5f, band.Width * 0.01f),
                -Math.Max(0.5f, band.Height * 0.1f));
            return (inflated.Width > 0f && inflated.Height > 0f) ? inflated : band;
        }

        private static RectangleF BuildPrefixedLineBox(float paperWidth, float bottom, float unitsPerMm)
        {
            // Side margin is 1.5 mm or 4% of the width, whichever is smaller, the top margin 1 mm,
            // and a 0.5 mm gap is left above bottom; width and height never fall below 1. Example:
            // 8 units per mm and width 320 give side 12 and width 296.
            float side = Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f);
            float top = 1.0f * unitsPerMm;
            float height = Math.Max(1f, bottom - top - 0.5f * unitsPerMm);
            return new RectangleF(side, top, Math.Max(1f, paperWidth - 2f * side), height);
        }

        /// <summary>
        /// Draws the number lines, the optional QR code and the optional acceptance date, and
        /// returns the site band as the QR layout left it.
        /// </summary>
        private static RectangleF DrawPrefixedCell(Graphics g, CellNumber cell, RectangleF box,
                                                    FontStyle style, LabelOptions options,
                                                    float unitsPerMm, RectangleF siteRect,
                                                    Func<RectangleF, bool> siteBandFits,
                                                    SiteTextPlan plan,
                                                    float numberTarget = float.PositiveInfinity)
        {
            LabelLine[] lines = BuildLabelLines(cell);
            LabelLine mainLine = lines[^1];
            string? date = options.AcceptanceText;
            MarkedLine? marked = MarkedLineOf(cell, mainLine.Text, style, unitsPerMm);
            QrLayout layout = options.QrPayload is not null
                ? DrawShipmentQr(g, cell, options.QrPayload, box, mainLine, style, unitsPerMm,
                                 siteRect, siteBandFits, plan, date is not null, numberTarget, marked)
                : new QrLayout(box, null, siteRect, null, float.NaN);
            // True when the QR step set no number box and kept both box and site band; only then
            // may the date go above the site band or into a side column.
            bool dateFree = layout.NumberBox is null && layout.Area == box && layout.SiteBand == siteRect;
            // siteRect.Bottom in millimetres, the same label height ComputeNoQrDateColumn uses.
            // Labels under 30 mm keep the number 1 mm above the site band, taller ones 1.5 mm.
            // Example: 8 units per mm, bottom 232 and top 200 give 29 mm and limit 192.
            float siteReserveTop = siteRect.Bottom / unitsPerMm;
            float dateFreeLimit = dateFree
                ? siteRect.Top - (siteReserveTop < 30f ? 1f : 1.5f) * unitsPerMm
                : float.NaN;
            RectangleF measurementRoom = dateFree ? NumberRoom(siteRect.Width, siteRect, unitsPerMm) : layout.Area;
            AcceptanceDateBox? placed = layout.Date;
            if (date is not null && dateFree)
            {
                var above = PlaceDateAboveSite(g, siteRect, plan, unitsPerMm,
                                               siteRect.Width, siteReserveTop, false);
                if (above is { } box2)
                {
                    // With the date above the site band, the number room runs from a guard of at
                    // most 1 mm down to the date's NumberLimit, at least one unit tall.
                    float guard = Math.Min(measurementRoom.Y, 1.0f * unitsPerMm);
                    RectangleF fullRoom = measurementRoom;
                    RectangleF aboveRoom = RectangleF.FromLTRB(measurementRoom.Left, guard, measurementRoom.Right,
                                                               Math.Max(guard + 1f, Math.Min(measurementRoom.Bottom, box2.NumberLimit)));
                    float originalLimit = dateFreeLimit;
                    measurementRoom = aboveRoom;
                    dateFreeLimit = box2.NumberLimit;
                    placed = box2;
                    var lineInk = MeasureInk(mainLine.Text, style);
                    // Scale a line would get in r, capped so its height stays within numberTarget;
                    // marked lines use MarkedLine.Fit, and empty ink or a room of 1 unit or less
                    // gives 0.
                    float FitOf(RectangleF r) => marked is MarkedLine m
                        ? m.Fit(r, numberTarget / m.Number.Height)
                        : (lineInk.Width <= 0f || lineInk.Height <= 0f || r.Width <= 1f || r.Height <= 1f)
                            ? 0f
                            : Math.Min(Math.Min(r.Width / lineInk.Width, r.Height / lineInk.Height),
                                       numberTarget / lineInk.Height);
                    // With SideDate set, a column date is tried when the date above cost fit, the
                    // 0.99999 factor ignoring rounding noise. The column wins only if the room
                    // left of it, ending 0.5 mm before it, fits strictly better, and then the
                    // limit above the site band is restored.
                    if (options.SideDate && FitOf(aboveRoom) < FitOf(fullRoom) * 0.99999f)
                    {
                        var column = NoQrDateColumn(g, siteRect.Width, siteRect, plan, unitsPerMm);
                        if (column is { } side)
                        {
                            RectangleF wide = RectangleF.FromLTRB(fullRoom.Left, fullRoom.Top,
                                Math.Min(fullRoom.Right, side.Box.Left - 0.5f * unitsPerMm), fullRoom.Bottom);
                            if (FitOf(wide) > FitOf(measurementRoom))
                            { measurementRoom = wide; dateFreeLimit = originalLimit; placed = side; }
                        }
                    }
                }
            }
            if (dateFree) NoteVariant("noqr", "free", VariantDate(placed));
            foreach (LabelLine line in lines)
            {
                // Each line takes its fractional slice of the room; with a number box from the QR
                // layout, the main line uses that box and other lines keep their vertical slice
                // but take its horizontal span.
                RectangleF lineBox = LabelLineBox(measurementRoom, line);
                if (layout.NumberBox is { } numberBox)
                    lineBox = line == mainLine ? numberBox
                                               : new RectangleF(numberBox.X, lineBox.Y, numberBox.Width, lineBox.Height);
                // The bottom limit is the layout's PlaceBottom when set, else dateFreeLimit, which
                // is NaN whenever the QR step changed the layout. The mark goes only to the main
                // line of a marked cell.
                DrawPrefixedCellLine(g, line.Text, lineBox, style, float.IsNaN(layout.PlaceBottom) ? dateFreeLimit : layout.PlaceBottom,
                                     options.Tone, unitsPerMm, numberTarget,
                                     line == mainLine && marked is not null ? cell.Mark : null);
            }
            // The date is drawn after the number lines, in whichever box was chosen.
            if (date is not null && placed is { } dateBox)
                DrawAcceptanceDate(g, date, dateBox, unitsPerMm);
            return layout.SiteBand;
        }

        /// <summary>
        /// Top and Height are fractions of the area: Top 0 and Height 1 span all of it. The height
        /// never falls below 1 unit.
        /// </summary>
        private static RectangleF LabelLineBox(RectangleF area, LabelLine line) =>
            new(area.X, area.Y + area.Height * line.Top, area.Width, Math.Max(1f, area.Height * line.Height));

        private static LabelLine[] BuildLabelLines(CellNumber cell)
        {
            // Always a single line over the whole area; its text is a fixed prefix joined to Core
            // when the cell's shelf flag is set, else Full.
            string mainText = cell.IsOzonShelf ? "П-" + cell.Core : cell.Full;
            return new[] { new LabelLine(mainText, 0f, 1f) };
        }

        /// <summary>
        /// Only cells with a mark get a MarkedLine, built from the ink of the main text and of the
        /// mark.
        /// </summary>
        private static MarkedLine? MarkedLineOf(
            CellNumber cell, string mainText, FontStyle style, float unitsPerMm) =>
            cell.HasMark ? MarkedLine.Create(MeasureInk(mainText, style),
                                              MeasureInk(cell.Mark, style), unitsPerMm) : null;

        private LabelOptions ResolveLabelOptions(string qrPayload, DateTime acceptedAt,
                                                  bool printDate, int density, bool sideDate)
        {
            // Missing filter settings mean the QR payload is printed. The date uses invariant
            // culture, day.month.year and 24-hour time to the second, so it never depends on the
            // machine's locale.
            PrintFilterSettings filters = ResolveFilterSettings();
            bool printQr = filters?.PrintOzonQr ?? true;
            string? dateText = printDate
                ? acceptedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                : null;
            return new LabelOptions(printQr ? qrPayload : null, dateText, ResolveNumberTone(density), sideDate);
        }

        /// <summary>
        /// Only a density that snaps to 4 prints the number grey; every other value prints black.
        /// </summary>
        private static NumberTone ResolveNumberTone(int density) =>
            PrinterSettings.SnapTsplDensity(density) == 4 ? NumberTone.Grey : NumberTone.Black;

        private static string DescribeNumberTone(NumberTone tone) => tone switch
        {
            NumberTone.Grey => "grey",
            _ => "black"
        };

        /// <summary>
        /// Grey numbers print at speed 6 and density 8, black ones at speed 4 and density 12.
        /// </summary>
        private static (int Speed, int Density) ResolveTsplJobSettings(int density) =>
            ResolveNumberTone(density) == NumberTone.Grey ? (6, 8) : (4, 12);

        private int ResolveTsplDensity() =>
            PrinterSettings.SnapTsplDensity(_cfg.TsplDensity);

        /// <summary>
        /// Plans are cached by website text, paper size to a tenth of a unit and both scales to a
        /// thousandth. Null plans are cached too, so a label with no room for a QR is not
        /// recomputed. Nothing is added while t_cacheReadOnly is set or once the cache holds
        /// FramedLayoutCacheSize entries.
        /// </summary>
        private static QrPlan? ResolveQrPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            var key = (PrinterSettings.WebsiteText, (int)MathF.Round(paperWidth * 10f),
                       (int)MathF.Round(paperHeight * 10f),
                       (int)MathF.Round(unitsPerMm * 1000f),
                       (int)MathF.Round(devicePerUnit * 1000f));
            if (s_qrPlanCache.TryGetValue(key, out var hit)) return hit;
            QrPlan? plan = ComputeQrPlan(g, paperWidth, paperHeight, unitsPerMm, devicePerUnit);
            if (!t_cacheReadOnly && s_qrPlanCache.Count < FramedLayoutCacheSize)
                s_qrPlanCache.TryAdd(key, plan);
            return plan;
        }

        /// <summary>
        /// Chooses the QR module size in dots and its corner: the bottom-right of the paper beside
        /// the site band when the site text still fits to its left, else the bottom-right of the
        /// number area. Returns null when the device scale is unknown or the smallest module does
        /// not fit.
        /// </summary>
        private static QrPlan? ComputeQrPlan(Graphics g, float paperWidth, float paperHeight, float unitsPerMm,
                                              float devicePerUnit)
        {
            if (devicePerUnit <= 0f) return null;
            // An exact scale of 8 units per mm selects the TSPL site rectangles.
            bool legacyTspl = unitsPerMm == 8f;
            var (siteBand, siteMeasure, siteGap) = legacyTspl
                ? BuildTsplSiteRectangles(paperWidth, paperHeight, 1f)
                : BuildSiteRectangles(paperWidth, paperHeight, 1f);
            RectangleF numberArea = BuildPrefixedLineBox(paperWidth, siteBand.Y - siteGap, unitsPerMm);
            // The side is QrCode.ModulesOf(1) plus four modules; a module is at least 0.25 mm in
            // dots, rounded up and never under 1 dot.
            int modules = QrCode.ModulesOf(1) + 4;
            int moduleMin = Math.Max(1, (int)Math.Ceiling(0.25f * unitsPerMm * devicePerUnit - 0.01f));
            float rightEdge = paperWidth - 0.5f * unitsPerMm;
            // Largest module in whole dots allowed by 45% of the number area height, 35% of the
            // paper width and 0.625 mm. Example: 8 units per mm at 1 dot per unit caps it at 5
            // dots, with a minimum of 2.
            int maxDots = Math.Min((int)Math.Floor(numberArea.Height * 0.45f * devicePerUnit / modules + 0.001f),
                                    Math.Min((int)Math.Floor(paperWidth * 0.35f * devicePerUnit / modules + 0.001f),
                                             (int)Math.Floor(0.625f * unitsPerMm * devicePerUnit + 0.01f)));
            // The side test measures the site text against a larger budget, 52% of the number area
            // height plus a 1 mm gap, but the planned QR itself uses maxDots.
            int sideBudget = (int)Math.Floor(numberArea.Height * 0.52f * devicePerUnit / modules + 0.001f);
            if (maxDots >= moduleMin && sideBudget >= moduleMin)
            {
                float budgetSide = (modules * sideBudget) / devicePerUnit;
                RectangleF measure = new(siteBand.X, siteBand.Y,
                    Math.Max(0f, numberArea.Right - budgetSide - 1.0f * unitsPerMm - siteBand.X), siteBand.Height);
                float usePt = OldSiteFontSize(g, siteMeasure, legacyTspl);
                float sideModule = (modules * maxDots) / devicePerUnit;
                if (measure.Width > 1f && OldSiteTextFits(g, measure, usePt, legacyTspl))
                    return new QrPlan(maxDots, sideModule, true,
                                      rightEdge - sideModule,
                                      paperHeight - 0.5f * unitsPerMm - sideModule);
            }
            // Fallback: the QR sits at the bottom-right of the number area and must not rise above
            // its top.
            if (maxDots < moduleMin) return null;
            float belowSide = (modules * maxDots) / devicePerUnit;
            if (numberArea.Bottom - belowSide < numberArea.Top) return null;
            return new QrPlan(maxDots, belowSide, false, rightEdge - belowSide, numberArea.Bottom - belowSide);
        }

        /// <summary>
        /// Returns the height in units the line would reach in its best free room, or oldHeight's
        /// value if larger. Results are cached by text, site text, sizes, style and fixedPt, and
        /// oldHeight runs only on a miss. A non-positive height returns infinity, meaning no cap,
        /// and is not cached.
        /// </summary>
        private static float ResolveNumberTarget(Graphics g, string lineText, FontStyle style,
            float paperWidth, RectangleF siteRect, float unitsPerMm,
            Func<float> oldHeight, float fixedPt = 0f)
        {
            float perUnit = MeasureDevicePerUnit(g);
            var key = (lineText, PrinterSettings.WebsiteText,
                       (int)MathF.Round(paperWidth * 10f), (int)MathF.Round(siteRect.Bottom * 10f),
                       (int)MathF.Round(unitsPerMm * 1000f),
                       (int)MathF.Round(perUnit * 1000f), (int)style, (int)MathF.Round(fixedPt * 10f));
            if (s_numberTargetCache.TryGet(key, out float cached)) return cached;
            RectangleF room = NumberRoom(paperWidth, siteRect, unitsPerMm);
            RectangleF ink = MeasureInk(lineText, style);
            float FitOf(RectangleF r) => (r.Width <= 1f || r.Height <= 1f)
                ? 0f : Math.Min(r.Width / ink.Width, r.Height / ink.Height);
            float availablePt = 0f;
            if (ink.Width > 0f && ink.Height > 0f)
            {
                // With a QR plan the number may sit above the QR, ending 0.5 mm over it, or left
                // of it with a 0.5 mm gap, and the better fit wins. The plan is asked with
                // siteRect.Bottom as paper height.
                if (ResolveQrPlan(g, paperWidth, siteRect.Bottom, unitsPerMm) is { } plan)
                {
                    float half = 0.5f * unitsPerMm;
                    RectangleF belowRoom = RectangleF.FromLTRB(room.Left, room.Top, room.Right,
                        Math.Max(room.Top, Math.Min(plan.Y - half, room.Bottom)));
                    RectangleF beside = RectangleF.FromLTRB(room.Left, room.Top,
                        Math.Max(room.Left, Math.Min(room.Right, plan.X - half)), room.Bottom);
                    // Fit factor times ink height is the height the number would reach.
                    availablePt = Math.Max(FitOf(belowRoom), FitOf(beside)) * ink.Height;
                }
                else availablePt = FitOf(room) * ink.Height;
            }
            float staticHeight = Math.Max(availablePt, oldHeight());
            if (staticHeight <= 0f) return float.PositiveInfinity;
            s_numberTargetCache.Set(key, staticHeight);
            return staticHeight;
        }

        /// <summary>
        /// Ink height when the text is scaled uniformly into box. Example: ink 100 by 40 in a 200
        /// by 60 box scales by 1.5 to 60. Empty ink or a box of 1 unit or less gives 0.
        /// </summary>
        private static float PrefixedFieldHeight(string text, FontStyle style, RectangleF box)
        {
            RectangleF ink = MeasureInk(text, style);
            return (ink.Width <= 0f || ink.Height <= 0f || box.Width <= 1f || box.Height <= 1f)
                ? 0f : Math.Min(box.Width / ink.Width, box.Height / ink.Height) * ink.Height;
        }

        private static AcceptanceDateBox? NoQrDateColumn(Graphics g, float paperWidth, RectangleF siteRect,
                                                          SiteTextPlan plan, float unitsPerMm)
        {
            // Keyed by site text, sizes, plan and device mapping; a null column is cached too.
            var key = (PrinterSettings.WebsiteText, paperWidth, siteRect, plan, unitsPerMm,
                       DeviceMapping.Of(g));
            if (s_noQrDateColumnCache.TryGet(key, out var hit)) return hit;
            var computed = ComputeNoQrDateColumn(g, paperWidth, siteRect, plan, unitsPerMm);
            s_noQrDateColumnCache.Set(key, computed);
            return computed;
        }

        /// <summary>
        /// Places the acceptance date as a column in the corner a QR plan would take, for labels
        /// without a QR. Needs a QR plan and a device scale, and returns null without them or when
        /// no digit size works.
        /// </summary>
        private static AcceptanceDateBox? ComputeNoQrDateColumn(Graphics g, float paperWidth, RectangleF siteRect,
                                                                 SiteTextPlan plan, float unitsPerMm)
        {
            float perUnit = MeasureDevicePerUnit(g);
            if (perUnit <= 0f || ResolveQrPlan(g, paperWidth, siteRect.Bottom, unitsPerMm) is not { } area)
                return null;
            // Two modules, from dots to units, used to step in from each side of the QR area.
            float qrX = 2 * area.ModuleDots / perUnit;
            float naturalLeft = area.X + qrX;
            float accurateLeft = area.X + area.Side - qrX;
            RectangleF room = NumberRoom(paperWidth, siteRect, unitsPerMm);
            float labelHeightMm = siteRect.Bottom / unitsPerMm;
            float margin = 1.0f * unitsPerMm;
            float half = 0.5f * unitsPerMm;
            // Right edge of the column: the BuildPrefixedLineBox side margin, but at least 1 mm
            // inside the site band's right edge.
            float dateX = Math.Min(paperWidth - Math.Min(1.5f * unitsPerMm, paperWidth * 0.04f),
                                    siteRect.Right - 1.0f * unitsPerMm);
            // First candidate ends 0.25 mm above the QR area and has no digit limit; it goes to
            // PlanQrDateDigits as the column option.
            float limitOffset = area.Y - 0.25f * unitsPerMm;
            AcceptanceDateBox? column = PlaceDateColumn(g, unitsPerMm, labelHeightMm,
                dateX, margin, limitOffset, naturalLeft, accurateLeft, float.PositiveInfinity);
            // Second candidate: a stacked date over the part of the site band left of the QR area,
            // kept 0.5 mm clear of it.
            RectangleF dateBand = new RectangleF(siteRect.X, siteRect.Y,
                Math.Max(0f, area.X - 0.5f * unitsPerMm - siteRect.X), siteRect.Height);
            AcceptanceDateBox? space = PlaceDateAboveSite(g, dateBand, plan, unitsPerMm, siteRect.Width, labelHeightMm, true);
            // Trial dates must leave the number room reaching limitRef, the QR top less 0.5 mm or
            // the stacked date's limit, whichever is higher up.
            float limitRef = space is { } spaceBox ? Math.Min(area.Y - half, spaceBox.NumberLimit) : area.Y - half;
            // Tries the stacked date at size d, in two-digit form when two is set, and keeps it
            // only if its NumberLimit reaches limitRef within 0.01.
            AcceptanceDateBox? Fitting(float d, bool two)
            {
                var fitted = PlaceDateAt(g, dateBand, plan, unitsPerMm, siteRect.Width, labelHeightMm,
                                         true, d, two);
                return fitted is { } box && box.NumberLimit >= limitRef - 0.01f ? box : null;
            }
            // The second item of PlanQrDateDigits is the digit size for the final column; NaN
            // means none was found.
            float digits = PlanQrDateDigits(column, space, 1f / perUnit, perUnit, Fitting, false).Item2;
            if (column is not null && !float.IsNaN(digits))
            {
                // Final column at that size, now bounded by the bottom of the number room instead
                // of the QR top.
                return PlaceDateColumn(g, unitsPerMm, labelHeightMm,
                    dateX, margin, room.Bottom, naturalLeft, accurateLeft, digits);
            }
            return null;
        }
    }
}
