using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace pridevio.Services;

/// <summary>
/// Image transforms that feed better pixels to OCR.
///
/// Thread safety: all static methods are reentrant; the labeling buffers
/// are per-thread.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public static class ImagePreprocessor
{
    // ---- public pipeline ---------------------------------------------------

    /// <summary>Cap on the upscaled width/height (before padding).</summary>
    public const int MaxOutputDimension = 1600;

    /// <summary>
    /// Below this contrast the crop holds no readable text.
    /// </summary>
    public const int MinContrast = 40;

    [ThreadStatic] private static int[]? t_labels;
    [ThreadStatic] private static int[]? t_stack;

    // ---- public API ---------------------------------------------------------

    /// <summary>
    /// Backwards-compatible wrapper: returns just the processed bitmap.
    /// Null when the preprocessing pipeline cannot return valid pixels.
    /// </summary>
    public static Bitmap? PreprocessForOcr(Bitmap source, int scale = 3, int borderPadding = 30)
        => Preprocess(source, scale, borderPadding)?.Image;

    /// <summary>
    /// Full preprocess pipeline: grayscale, upscale, pad, threshold, polarity
    /// fix, despeckle.
    ///
    /// Returns null for a null or empty bitmap or when GDI+ throws.
    /// </summary>
    public static PreprocessResult? Preprocess(Bitmap source, int scaleFactor = 3, int padding = 30)
    {
        if (source is null || source.Width <= 0 || source.Height <= 0)
            return null;

        try
        {
            // ---- upscale ----
            // Scale by scaleFactor, capped so the larger side stays within
            // MaxOutputDimension.
            double scaleFac = Math.Max(1, scaleFactor);
            int maxDim = Math.Max(source.Width, source.Height);
            if (maxDim * scaleFac > MaxOutputDimension)
                scaleFac = Math.Max(1d, (double)MaxOutputDimension / maxDim);

            int upW = Math.Max(1, (int)Math.Round(source.Width * scaleFac));
            int upH = Math.Max(1, (int)Math.Round(source.Height * scaleFac));

            int width = upW + padding * 2;
            int height = upH + padding * 2;

            // Paint the upscaled source onto a white canvas, offset by the padding.
            using var Gray8Image = new Bitmap(width, height, PixelFormat.Format32bppRgb);

            using (var graphics = Graphics.FromImage(Gray8Image))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.Bilinear;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                graphics.CompositingMode = CompositingMode.SourceCopy;

                using var wrap = new ImageAttributes();
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(
                    source,
                    new Rectangle(padding, padding, upW, upH),
                    0, 0, source.Width, source.Height,
                    GraphicsUnit.Pixel,
                    wrap);
            }

            var gray = new byte[width * height];
            var histogram = new int[256];
            int minGray = 255, maxGray = 0;

            var rect = new Rectangle(0, 0, width, height);
            var data = Gray8Image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                unsafe
                {
                    byte* p = (byte*)data.Scan0;
                    for (int row = 0; row < height; row++)
                    {
                        byte* line = p + row * data.Stride;
                        int gIndex = row * width;
                        bool isPaddedRow = row < padding || row >= height - padding;

                        for (int col = 0; col < width; col++)
                        {
                            byte b = line[col * 4];
                            byte g = line[col * 4 + 1];
                            byte r = line[col * 4 + 2];
                            // Integer Rec.601 luma.
                            byte v = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                            gray[gIndex + col] = v;

                            // Keep the white padding out of the histogram and
                            // the contrast range.
                            if (!isPaddedRow && col >= padding && col < width - padding)
                            {
                                histogram[v]++;
                                if (v < minGray) minGray = v;
                                if (v > maxGray) maxGray = v;
                            }
                        }
                    }
                }
            }
            finally
            {
                Gray8Image.UnlockBits(data);
            }

            int contrast = Math.Max(0, maxGray - minGray);
            int threshold = contrast < MinContrast ? 0 : OtsuThreshold(histogram);

            int inkCount = 0;
            long contentPixels = upW * upH;
            for (int row = padding; row < height - padding; row++)
            {
                int gIndex = row * width;
                for (int col = padding; col < width - padding; col++)
                {
                    int idx = gIndex + col;
                    bool ink = gray[idx] < threshold;
                    gray[idx] = ink ? (byte)0 : (byte)255;
                    if (ink)
                        inkCount++;
                }
            }

            for (int row = 0; row < height; row++)
            {
                int start = row * width;
                if (row < padding || row >= height - padding)
                {
                    Array.Fill(gray, (byte)255, start, width);
                    continue;
                }

                Array.Fill(gray, (byte)255, start, padding);
                Array.Fill(gray, (byte)255, start + width - padding, padding);
            }

            bool inverted = false;
            if (contrast >= MinContrast)
            {
                if (TryInvertDominantBox(gray, width, height, padding, inkCount))
                {
                    inverted = true;
                    inkCount = CountInk(gray, width, height, padding);
                }

                if (ShouldInvert(gray, width, height, padding, inkCount, (int)contentPixels))
                {
                    inverted = !inverted;
                    for (int row = padding; row < height - padding; row++)
                    {
                        int start = row * width;
                        for (int col = padding; col < width - padding; col++)
                        {
                            int idx = start + col;
                            gray[idx] = (byte)(255 - gray[idx]);
                        }
                    }
                    inkCount = (int)contentPixels - inkCount;
                    if (TryInvertDominantBox(gray, width, height, padding, inkCount))
                    {
                        inverted = !inverted;
                        inkCount = CountInk(gray, width, height, padding);
                    }
                }
            }

            // Despeckle
            if (contrast >= MinContrast)
                inkCount = CleanComponents(gray, width, height, padding);

            var bwImage = CreateGray8Bitmap(gray, width, height);
            double inkFraction = contentPixels > 0 ? (double)inkCount / contentPixels : 0d;
            return new PreprocessResult(bwImage, inkFraction, inverted, contrast, threshold);
        }
        catch
        {
            // Any GDI+ error (bad bitmap, unexpected dimensions, allocation
            // failure) should never surface as a crash.
            return null;
        }
    }

    /// <summary>
    /// Returns a new 8bpp grayscale bitmap with every gray level inverted
    /// (gray -> 255 - gray).
    /// </summary>
    public static Bitmap Invert(Bitmap gray8)
    {
        int w = gray8.Width, h = gray8.Height;
        var bytes = new byte[w * h];

        var rect = new Rectangle(0, 0, w, h);
        var src = gray8.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        try
        {
            unsafe
            {
                byte* p = (byte*)src.Scan0;
                for (int y = 0; y < h; y++)
                {
                    byte* line = p + y * src.Stride;
                    int row = y * w;
                    for (int x = 0; x < w; x++)
                        bytes[row + x] = (byte)(255 - line[x]);
                }
            }
        }
        finally
        {
            gray8.UnlockBits(src);
        }

        return CreateGray8Bitmap(bytes, w, h);
    }

    // ---- connected components ----------------------------------------------

    /// <summary>
    /// One foreground component of the labeled buffer.
    /// </summary>
    readonly record struct Component(
        int Id,
        int MinX, int MinY, int MaxX, int MaxY,
        int Area,
        bool TouchesLeft, bool TouchesTop, bool TouchesRight, bool TouchesBottom)
    {
        public int Width => MaxX - MinX + 1;
        public int Height => MaxY - MinY + 1;
        public int BorderTouches =>
            (TouchesLeft ? 1 : 0) + (TouchesTop ? 1 : 0) +
            (TouchesRight ? 1 : 0) + (TouchesBottom ? 1 : 0);
        public double Fill => (double)Area / (Width * Height);
    }

    /// <summary>
    /// Label the 4-connected ink components within the padded area.
    /// <paramref name="labels"/> receives the per-thread buffer (0 = unlabeled,
    /// otherwise the 1-based component id). The returned list covers
    /// components in scan order.
    /// </summary>
    private static List<Component> LabelComponents(
        byte[] gray, int width, int height, int padding, out int[] labels)
    {
        int minX = padding, minY = padding, maxX = width - padding, maxY = height - padding;
        int size = width * height;
        if (t_labels == null || t_labels.Length < size)
            t_labels = new int[size];
        if (t_stack == null || t_stack.Length < size)
            t_stack = new int[size];
        labels = t_labels;
        int[] stack = t_stack;

        Array.Clear(labels, 0, size);

        var components = new List<Component>();
        int nextId = 0;

        for (int y = minY; y < maxY; y++)
        {
            int row = y * width;
            for (int x = minX; x < maxX; x++)
            {
                int start = row + x;
                if (gray[start] != 0 || labels[start] != 0)
                    continue;

                int id = ++nextId;
                int sp = 0;
                stack[sp++] = start;
                labels[start] = id;

                int cMinX = x, cMaxX = x;
                int cMinY = y, cMaxY = y;
                int count = 0;
                bool touchL = false, touchT = false, touchR = false, touchB = false;

                while (sp > 0)
                {
                    int idx = stack[--sp];
                    int cy = idx / width;
                    int cx = idx - cy * width;
                    count++;

                    if (cx < cMinX) cMinX = cx;
                    if (cx > cMaxX) cMaxX = cx;
                    if (cy < cMinY) cMinY = cy;
                    if (cy > cMaxY) cMaxY = cy;

                    if (cx == minX) touchL = true;
                    if (cx == maxX - 1) touchR = true;
                    if (cy == minY) touchT = true;
                    if (cy == maxY - 1) touchB = true;

                    if (cx > minX && gray[idx - 1] == 0 && labels[idx - 1] == 0)
                    {
                        labels[idx - 1] = id;
                        stack[sp++] = idx - 1;
                    }
                    if (cx < maxX - 1 && gray[idx + 1] == 0 && labels[idx + 1] == 0)
                    {
                        labels[idx + 1] = id;
                        stack[sp++] = idx + 1;
                    }
                    if (cy > minY && gray[idx - width] == 0 && labels[idx - width] == 0)
                    {
                        labels[idx - width] = id;
                        stack[sp++] = idx - width;
                    }
                    if (cy < maxY - 1 && gray[idx + width] == 0 && labels[idx + width] == 0)
                    {
                        labels[idx + width] = id;
                        stack[sp++] = idx + width;
                    }
                }

                components.Add(new Component(id, cMinX, cMinY, cMaxX, cMaxY, count,
                    touchL, touchT, touchR, touchB));
            }
        }

        return components;
    }

    /// <summary>
    /// A dark box on a light row makes Otsu read the whole box as ink and
    /// erase the text inside it. If the largest ink component is a dense,
    /// box-shaped region covering at least 15% of the content but not the
    /// whole crop, invert that box so the text inside becomes the foreground.
    /// A glyph component is low-fill and tall relative to its width; a box
    /// is neither.
    /// </summary>
    private static bool TryInvertDominantBox(
        byte[] gray, int width, int height, int padding, int ink)
    {
        if (ink == 0)
            return false;

        int interiorWidth = width - 2 * padding;
        int interiorHeight = height - 2 * padding;
        var components = LabelComponents(gray, width, height, padding, out _);

        Component? dominant = null;
        foreach (var c in components)
        {
            if (dominant is null || c.Area > dominant.Value.Area)
                dominant = c;
        }
        if (dominant is null)
            return false;

        var d = dominant.Value;
        long boxArea = (long)d.Width * d.Height;
        bool box = d.Area >= ink * 0.4 && boxArea >= (long)interiorWidth * interiorHeight * 0.15;
        bool dense = d.Fill >= 0.6;
        bool squarish = d.Width >= d.Height * 0.8;
        bool spansText = d.Width >= interiorWidth * 0.95 &&
                         d.Height >= interiorHeight * 0.95;
        bool edged = d.BorderTouches >= 3;
        if (!box || !dense || !squarish || spansText || edged)
            return false;

        for (int y = d.MinY; y <= d.MaxY; y++)
        {
            int row = y * width;
            for (int x = d.MinX; x <= d.MaxX; x++)
            {
                int idx = row + x;
                gray[idx] = (byte)(255 - gray[idx]);
            }
        }
        return true;
    }

    /// <summary>Foreground pixels in the padded area (byte read, reentrant).</summary>
    private static int CountInk(byte[] gray, int width, int height, int padding)
    {
        int inkCount = 0;
        for (int y = padding; y < height - padding; y++)
        {
            int row = y * width;
            for (int x = padding; x < width - padding; x++)
            {
                if (gray[row + x] == 0)
                    inkCount++;
            }
        }
        return inkCount;
    }

    /// <summary>
    /// Removes frame-like and out-of-band components from the content area,
    /// keeping the dominant glyphs. Returns the remaining ink count.
    /// </summary>
    private static int CleanComponents(byte[] gray, int width, int height, int padding)
    {
        int minX = padding, minY = padding;
        int maxX = width - padding, maxY = height - padding;

        int interiorWidth = maxX - minX;
        int interiorHeight = maxY - minY;

        if (interiorWidth <= 2 || interiorHeight <= 2)
            return 0;

        var components = LabelComponents(gray, width, height, padding, out var labels);
        if (components.Count == 0)
            return 0;

        var toRemove = new HashSet<int>();

        // Border pass: a component spanning 60% of the content's height or
        // width, or touching two edges, is removed when it touches three
        // edges, is thin or is sparse -- a frame or panel border.
        int smallComponentLimit = Math.Max(3, (int)(Math.Min(interiorWidth, interiorHeight) * 0.03));
        foreach (var component in components)
        {
            bool oversized = component.Height >= interiorHeight * 0.6 ||
                             component.Width >= interiorWidth * 0.6 ||
                             component.BorderTouches >= 2;
            if (!oversized)
                continue;

            bool suspiciousEdge = component.BorderTouches >= 3 ||
                Math.Min(component.Width, component.Height) <= smallComponentLimit ||
                component.Fill < 0.2;
            if (!suspiciousEdge)
                continue;

            toRemove.Add(component.Id);
        }

        // Text band: the tallest remaining component sets the band; components
        // whose vertical center falls outside it, tiny specks and anything
        // under 4 pixels become background.
        Component? dominant = null;
        foreach (var component in components)
        {
            if (toRemove.Contains(component.Id) || component.Area < 12)
                continue;

            if (dominant is null || component.Height > dominant.Value.Height)
                dominant = component;
        }

        if (dominant is { } tallest)
        {
            int bandSize = tallest.Height;
            int bandMin = tallest.MinY - (int)(bandSize * 0.2);
            int bandMax = tallest.MaxY + (int)(bandSize * 0.2);
            foreach (var component in components)
            {
                if (toRemove.Contains(component.Id))
                    continue;

                int centerY = (component.MinY + component.MaxY) / 2;
                bool inBand = centerY >= bandMin && centerY <= bandMax;
                bool smallEnough = component.Height < bandSize * 0.15
                    && component.Width < bandSize * 0.15;

                if (!inBand || smallEnough || component.Area < 4)
                    toRemove.Add(component.Id);
            }
        }

        int inkCount = 0;
        for (int y = minY; y < maxY; y++)
        {
            int row = y * width;
            for (int x = minX; x < maxX; x++)
            {
                int idx = row + x;
                if (gray[idx] == 0)
                {
                    if (toRemove.Contains(labels[idx]))
                        gray[idx] = 255;
                    else
                        inkCount++;
                }
            }
        }

        return inkCount;
    }

    // ---- helpers ------------------------------------------------------------

    /// <summary>
    /// Decide whether the binarized content reads better inverted. Uses the
    /// ink proportion in the 2px ring along the content border: a mostly-ink
    /// ring means the background was classified as ink.
    /// </summary>
    private static bool ShouldInvert(
        byte[] gray, int width, int height, int padding, int ink, int contentPixels)
    {
        int paddingPixels = 0;
        int paddingInkPixels = 0;
        int minX = padding;
        int maxX = width - padding;

        for (int y = padding; y < height - padding; y++)
        {
            bool isInnerRow = y >= padding + 2 && y < height - padding - 2;
            int row = y * width;

            for (int x = minX; x < maxX; x++)
            {
                bool innerCol = x >= minX + 2 && x < maxX - 2;
                if (isInnerRow && innerCol)
                    continue;

                paddingPixels++;
                if (gray[row + x] == 0)
                    paddingInkPixels++;
            }
        }

        if (paddingPixels == 0)
            return false;

        double paddingRatio = (double)paddingInkPixels / paddingPixels;
        // A saturated ring is the background.
        if (paddingRatio > 0.5)
            return true;

        // A partly inked ring counts only when the content is mostly ink too.
        if (paddingRatio > 0.3 && ink > contentPixels * 0.6)
            return true;

        return false;
    }

    /// <summary>
    /// Otsu's method threshold on the gray histogram. Standard
    /// implementation - maximises the between-class variance over
    /// 256 candidate thresholds.
    /// </summary>
    private static int OtsuThreshold(int[] histogram)
    {
        long total = 0, sum = 0;
        for (int i = 0; i < 256; i++)
        {
            total += histogram[i];
            sum += (long)i * histogram[i];
        }

        if (total == 0)
            return 127; // arbitrary midpoint fallback

        long sumBackground = 0;
        long weightBackground = 0;
        double maxVariance = -1.0;
        int bestThreshold = 127;

        for (int t = 0; t < 256; t++)
        {
            weightBackground += histogram[t];
            if (weightBackground == 0)
                continue;

            long weightForeground = total - weightBackground;
            if (weightForeground == 0)
                break;

            sumBackground += (long)t * histogram[t];

            double meanBg = (double)sumBackground / (double)weightBackground;
            double meanFg = (double)(sum - sumBackground) / (double)weightForeground;
            double diff = meanBg - meanFg;
            double variance = (double)weightBackground * weightForeground * diff * diff;

            if (variance > maxVariance)
            {
                maxVariance = variance;
                bestThreshold = t;
            }
        }

        // Cut one level above the best split so the split level itself
        // counts as ink.
        return bestThreshold + 1;
    }

    private static unsafe Bitmap CreateGray8Bitmap(byte[] pixels, int width, int height)
    {
        // 8bpp indexed bitmap with a linear grayscale palette, so the index
        // values read as gray levels.
        var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

        var palette = bitmap.Palette;
        for (int i = 0; i < 256; i++)
            palette.Entries[i] = Color.FromArgb(i, i, i);
        bitmap.Palette = palette;

        var rect = new Rectangle(0, 0, width, height);
        var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        try
        {
            byte* p = (byte*)data.Scan0;
            for (int y = 0; y < height; y++)
            {
                byte* line = p + y * data.Stride;
                int start = y * width;
                for (int x = 0; x < width; x++)
                    line[x] = pixels[start + x];
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }
}

/// <summary>
/// Result of preprocessing an image for OCR. Image is an 8bpp
/// grayscale bitmap with the cleanup steps already applied. InkFraction
/// is the share of content pixels classified as ink.
/// </summary>
public sealed class PreprocessResult : IDisposable
{
    public PreprocessResult(Bitmap image, double inkFraction, bool inverted, int contrast, int threshold)
    {
        Image = image;
        InkFraction = inkFraction;
        Inverted = inverted;
        Contrast = contrast;
        Threshold = threshold;
    }

    public Bitmap Image { get; }
    public double InkFraction { get; }
    public bool Inverted { get; }
    /// <summary>
    /// Max-min gray spread over the content.
    /// </summary>
    public int Contrast { get; }
    /// <summary>
    /// Threshold used to binarize the content (0 when the contrast is too low).
    /// </summary>
    public int Threshold { get; }

    /// <summary>
    /// A crop that cannot contain readable text: too little contrast, or
    /// almost no ink or almost all ink.
    /// </summary>
    public bool LooksEmpty => Contrast < ImagePreprocessor.MinContrast || InkFraction < 0.002 || InkFraction > 0.98;

    /// <summary>Releases the processed bitmap.</summary>
    public void Dispose() => Image.Dispose();
}
