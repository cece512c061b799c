/*
 * Measures where each label element's ink will land, works out which label variant a set of inputs
 * would produce, and queues and prints service labels. The Record methods add SceneElement entries
 * to a LabelScene, each holding the shape drawn now and a delegate that rebuilds that shape for
 * another size, scaled against InkReferenceEmSize. DescribeLabelVariant runs the real TSPL or GDI
 * rendering against a describe-mode scene and restores every t_ field afterwards, so the caller's
 * state is unchanged. PrintServiceLabelAsync only enqueues a job. ExecuteServiceLabel later runs
 * it under _printExecutionGate, tries a TSPL bitmap first where the mode and printer allow, falls
 * back to a PrintDocument job, and completes the caller's task. _steps and _placement are shared
 * instance fields that are reset for each gated run.
 */
using pridevio.Helpers;
using pridevio.Models;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        /// <summary>
        /// Records the order number's estimated ink box, padded on every side, with a resize
        /// delegate that rebuilds the font at the requested size and re-estimates the ink. Returns
        /// without recording when the device scale is not positive or the estimated ink is empty.
        /// For example, with devicePerUnit 2 and grey true, pad is Tolerance + 1; with grey false
        /// it is Tolerance alone.
        /// </summary>
        static void RecordGdiNumber(LabelScene? scene, Graphics g, string text, Font font, RectangleF box,
            StringFormat format, bool grey)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0)
            {
                return;
            }
            const float Tolerance = 3.937008f;
            // Grey numbers get two extra device pixels, converted to world units by dividing by
            // devicePerUnit.
            float pad = Tolerance + (grey ? 2f / devicePerUnit : 0);
            RectangleF ink = EstimateGdiNumberInk(text, font, box, format);
            if (ink.Width <= 0 || ink.Height <= 0)
            {
                return;
            }
            RectangleF recorded = RectangleF.Inflate(ink, pad, pad);
            // The font's parts are copied into locals so the delegate can build its own Font later
            // and does not rely on the caller's Font object.
            string family = font.FontFamily.Name;
            float incomingEm = font.Size;
            FontStyle style = font.Style;
            GraphicsUnit unit = font.Unit;
            scene!.Record(new SceneElement(LabelElement.Number, new SceneShape(recorded, new NumberPlace(incomingEm, box), pad),
                size =>
                {
                    // With size equal to InkReferenceEmSize the scale is 1 and the box is
                    // unchanged; half that size halves the em size and the box.
                    float scale = size / InkReferenceEmSize;
                    RectangleF scaledBox = ScaleAbout(box, scale);
                    using Font scaled = new(family, incomingEm * scale, style, unit);
                    RectangleF scaledInk = EstimateGdiNumberInk(text, scaled, scaledBox, format);
                    if (scaledInk.Width <= 0 || scaledInk.Height <= 0)
                    {
                        return null;
                    }
                    // Both the scaled box and its ink move by the same offset, so the NumberPlace
                    // stays consistent with the recorded ink.
                    PointF offset = CentreOffset(ink, scaledInk, devicePerUnit);
                    scaledBox.Offset(offset);
                    scaledInk.Offset(offset);
                    return new SceneShape(RectangleF.Inflate(scaledInk, pad, pad),
                        new NumberPlace(incomingEm * scale, scaledBox), pad);
                }));
        }
        /// <summary>
        /// Records a number whose bounds are already known. The pad is one device pixel, or two
        /// when grey. For example, devicePerUnit 4 gives a pad of 0.25 or 0.5. The initial place
        /// value 1f is the unscaled state; the resize delegate stores its scale there instead.
        /// </summary>
        static void RecordOutlineNumber(LabelScene? scene, Graphics g, RectangleF bounds, bool grey)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            float pad = (grey ? 2f : 1f) / devicePerUnit;
            scene!.Record(new SceneElement(LabelElement.Number, new SceneShape(RectangleF.Inflate(bounds, pad, pad), 1f, pad),
                size =>
                {
                    float scale = size / InkReferenceEmSize;
                    return new SceneShape(RectangleF.Inflate(ScaleAbout(bounds, scale), pad, pad), scale, pad);
                }));
        }
        /// <summary>
        /// Records the acceptance date padded by one device pixel. Only a unitsPerMm of exactly 8
        /// counts as printer dots. The resize delegate returns null, so no shape is offered,
        /// whenever SizeAcceptanceDate cannot fit the date at that size.
        /// </summary>
        static void RecordDate(LabelScene? scene, Graphics g, AcceptanceDateBox date, float unitsPerMm)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0)
            {
                return;
            }
            bool printerDots = unitsPerMm == 8f;
            float pad = 1f / devicePerUnit;
            scene!.Record(new SceneElement(LabelElement.Date, new SceneShape(RectangleF.Inflate(DateBox(date, printerDots), pad, pad), date, pad),
                size =>
                {
                    if (SizeAcceptanceDate(g, date, size, unitsPerMm, devicePerUnit) is not { } snapped)
                    {
                        return null;
                    }
                    return new SceneShape(RectangleF.Inflate(DateBox(snapped, printerDots), pad, pad), snapped, pad);
                }));
        }
        /// <summary>
        /// In printer dots a vertical date keeps its height but moves so its bottom edge sits on a
        /// whole unit. For example, Y 10.3 with height 20 has bottom 30.3, which rounds to 30,
        /// giving a top of 10. Horizontal dates, or dates drawn at any other unit scale, are
        /// returned unchanged.
        /// </summary>
        static RectangleF DateBox(AcceptanceDateBox date, bool printerDots)
        {
            if (!date.Vertical || !printerDots)
            {
                return date.Box;
            }
            float top = MathF.Round(date.Box.Bottom);
            return new RectangleF(date.Box.X, top - date.Box.Height, date.Box.Width, date.Box.Height);
        }
        /// <summary>
        /// Refits the date for a font size. InkReferenceEmSize returns the date as is. Otherwise the
        /// digit height is scaled by size / InkReferenceEmSize and rounded to whole device pixels.
        /// The result is never below the smaller of the gap and the original digit height. The date
        /// is then refitted, centred on the old box, and snapped to a device pixel.
        /// </summary>
        static AcceptanceDateBox? SizeAcceptanceDate(Graphics g, AcceptanceDateBox date, int size,
            float unitsPerMm, float devicePerUnit)
        {
            if (size == InkReferenceEmSize)
            {
                return date;
            }
            DateFit fit = date.Fit;
            float digitHeight = fit.DigitHeight;
            // The gap is 0.875 mm rounded up to whole device pixels. The -0.001 stops a product
            // that float error puts just above an integer from gaining a pixel. For example,
            // unitsPerMm 8 and devicePerUnit 1 give 7, and ceiling(6.999) is 7.
            float gap = MathF.Ceiling(0.875f * unitsPerMm * devicePerUnit - 0.001f) / devicePerUnit;
            // For example, digitHeight 20 at half the reference size gives extent 10; with gap 7
            // the floor is min(7, 20) = 7, so 10 stands.
            float extent = MathF.Round(digitHeight * size / InkReferenceEmSize * devicePerUnit,
                MidpointRounding.AwayFromZero) / devicePerUnit;
            extent = Math.Max(extent, Math.Min(gap, digitHeight));
            fit = date.Fit;
            RectangleF sample = fit.Sample;
            if (sample.Width <= 0 || sample.Height <= 0)
            {
                return null;
            }
            fit = date.Fit;
            // A date that was squeezed horizontally (ScaleX below 1) gets a width cap: the new
            // extent times the sample's aspect ratio times the same ScaleX, made a hair larger by
            // 1.00001. An unsqueezed date has no cap.
            float limit = fit.ScaleX < 1 ? extent * sample.Width / sample.Height * fit.ScaleX * 1.00001f : float.PositiveInfinity;
            if (FitAcceptanceDate(g, unitsPerMm, 30, limit,
                sample, float.PositiveInfinity, extent) is not { } fitted)
            {
                return null;
            }
            // Two-line dates use the fit's two-line thickness across the reading direction.
            float thickness = date.TwoLines ? fitted.TwoLineThickness : fitted.Thickness;
            float length = fitted.Length;
            float centreX = date.Box.X + date.Box.Width / 2;
            float centreY = date.Box.Y + date.Box.Height / 2;
            if (!date.Vertical)
            {
                // Horizontal: the top-left corner is snapped, and the box is length wide and
                // thickness tall, centred on the old box.
                PointF outside = SnapToDevicePoint(g, new PointF(centreX - length / 2, centreY - thickness / 2));
                return date with { Fit = fitted, Box = new RectangleF(outside.X, outside.Y, length, thickness) };
            }
            // Vertical: the bottom-left corner is snapped, then Y is moved up by length, so the
            // bottom edge lands on a device pixel.
            PointF vertical = SnapToDevicePoint(g, new PointF(centreX - thickness / 2, centreY + length / 2));
            return date with { Fit = fitted, Box = new RectangleF(vertical.X, vertical.Y - length, thickness, length) };
        }
        /// <summary>
        /// Records the site text at its automatic layout. Nothing is recorded when the device scale
        /// is not positive or LayoutSiteText finds no layout. The resize delegate only allows
        /// shrinking: a size whose ink height would exceed the automatic height by more than 1e-3
        /// gets null.
        /// </summary>
        static void RecordSite(LabelScene? scene, Graphics g, RectangleF band, SiteTextPlan plan,
            float unitsPerMm, bool besideQr)
        {
            float devicePerUnit = MeasureDevicePerUnit(g);
            if (devicePerUnit <= 0 || LayoutSiteText(g, band, plan, unitsPerMm, besideQr) is not { } auto)
            {
                return;
            }
            float pad = 1f / devicePerUnit;
            RectangleF autoInk = SiteInkBox(auto);
            // SiteTextInk's height, multiplied by the layout scale, gives the automatic ink height
            // that later sizes are checked against.
            float inkHeight = SiteTextInk().Height;
            float autoHeight = auto.Scale * inkHeight;
            scene!.Record(new SceneElement(LabelElement.Site, new SceneShape(RectangleF.Inflate(autoInk, pad, pad), auto, pad),
                size =>
                {
                    if (size / InkReferenceEmSize * autoHeight > autoHeight + 1e-3f)
                    {
                        return null;
                    }
                    // The same band and plan are laid out again with CappedSize set to the
                    // requested size, so the snapping rules match the automatic layout.
                    SiteTextLayout? scaled = LayoutSiteText(g, band,
                        plan with { CappedSize = size }, unitsPerMm, besideQr);
                    if (scaled is not { } snapped)
                    {
                        return null;
                    }
                    return new SceneShape(RectangleF.Inflate(SiteInkBox(snapped), pad, pad), snapped, pad);
                }));
        }
        /// <summary>
        /// Gets the site text's ink from a bold path at the layout scale, moved by the layout
        /// shift, then widened for any slashes on both sides. In printer dots the slash edges are
        /// rounded to whole units. For example, Count 2 with Pitch 3 pushes each side out by 3
        /// beyond the first slash.
        /// </summary>
        static RectangleF SiteInkBox(SiteTextLayout layout)
        {
            RectangleF text;
            using (FontFamily family = ResolveSiteFontFamily())
            {
                using StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
                format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
                using GraphicsPath path = new();
                path.AddString(Models.PrinterSettings.WebsiteText, family, (int)FontStyle.Bold,
                    InkReferenceEmSize * layout.Scale, PointF.Empty, format);
                text = path.GetBounds();
            }
            text.Offset(layout.ShiftX, layout.ShiftY);
            SiteSlashes slash = layout.Slash;
            if (slash.Count <= 0)
            {
                return text;
            }
            bool dots = layout.PrinterDots;
            float Snap(float v) => dots ? MathF.Round(v) : v;
            float offset = (slash.Count - 1) * slash.Pitch;
            float left = Snap(text.Left - slash.Gap - slash.Stroke - slash.Slant - offset);
            float right = Snap(text.Right + slash.Gap + offset) + slash.Stroke + slash.Slant;
            // Min and Max keep whichever of the raw and rounded edges lies further out, so
            // snapping never shrinks the box vertically.
            float top = Math.Min(text.Top, Snap(text.Top));
            float bottom = Math.Max(text.Bottom, Snap(text.Bottom));
            // The union with the text bounds means a slash layout can only widen the box.
            return RectangleF.FromLTRB(Math.Min(left, text.Left), top, Math.Max(right, text.Right), bottom);
        }
        /// <summary>
        /// Returns the QR area in world units. The origin is rounded to a whole device pixel
        /// through a round trip of device transforms, and the side is the module count plus four
        /// extra module widths. For example, 21 modules at 3 dots with devicePerUnit 1 give a side
        /// of 75.
        /// </summary>
        static RectangleF QrZone(Graphics g, int modules, PointF origin, int moduleDots, float devicePerUnit)
        {
            PointF[] corner = [origin];
            g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, corner);
            corner[0] = new PointF(MathF.Round(corner[0].X), MathF.Round(corner[0].Y));
            g.TransformPoints(CoordinateSpace.World, CoordinateSpace.Device, corner);
            float side = (modules + 4) * moduleDots / devicePerUnit;
            return new RectangleF(corner[0].X, corner[0].Y, side, side);
        }
        /// <summary>
        /// Runs draw on a white layer that copies g's page unit, quality settings and transform. It
        /// then writes BlackArgb to the canvas, shifted by dx and dy, wherever the layer pixel
        /// counts as TSPL black. Pixels that are not black never change the canvas, and shifted
        /// pixels that fall outside it are dropped. The layer is the same size as the canvas.
        /// </summary>
        static void DrawOnTsplLayer(Graphics g, Bitmap canvas, int dx, int dy, Action<Graphics> draw)
        {
            int width = canvas.Width, height = canvas.Height;
            int[] mark = new int[width * height];
            using (Bitmap layer = new(width, height, PixelFormat.Format32bppArgb))
            {
                layer.SetResolution(canvas.HorizontalResolution, canvas.VerticalResolution);
                using (Graphics lg = Graphics.FromImage(layer))
                {
                    lg.Clear(Color.White);
                    lg.PageUnit = g.PageUnit;
                    lg.PageScale = g.PageScale;
                    lg.SmoothingMode = g.SmoothingMode;
                    lg.TextRenderingHint = g.TextRenderingHint;
                    lg.PixelOffsetMode = g.PixelOffsetMode;
                    lg.CompositingMode = g.CompositingMode;
                    lg.CompositingQuality = g.CompositingQuality;
                    lg.InterpolationMode = g.InterpolationMode;
                    // The Transform getter returns a new Matrix, so it is disposed once it has
                    // been assigned.
                    using (Matrix matrix = g.Transform)
                    {
                        lg.Transform = matrix;
                    }
                    draw(lg);
                    lg.Flush();
                }
                BitmapData lockedLayer = layer.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Copied one row at a time because Stride can differ from width * 4.
                        Marshal.Copy(lockedLayer.Scan0 + y * lockedLayer.Stride, mark, y * width, width);
                    }
                }
                finally
                {
                    layer.UnlockBits(lockedLayer);
                }
            }
            // Pending drawing on g is flushed before the canvas is locked, so the rows read back
            // already hold it.
            g.Flush();
            BitmapData lockedCanvas = canvas.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int[] row = new int[width];
            try
            {
                for (int y = 0; y < height; y++)
                {
                    int target = y + dy;
                    if (target < 0 || target >= height)
                    {
                        continue;
                    }
                    // A canvas row is read only when its first black pixel appears, and written
                    // back only if it was read.
                    bool staged = false;
                    for (int x = 0; x < width; x++)
                    {
                        int color = mark[y * width + x];
                        // -1 is opaque white in 32bpp ARGB, so it skips the IsTsplBlack call for
                        // the most common pixel.
                        if (color == -1 || !IsTsplBlack(color))
                        {
                            continue;
                        }
                        int targetX = x + dx;
                        if (targetX < 0 || targetX >= width)
                        {
                            continue;
                        }
                        if (!staged)
                        {
                            Marshal.Copy(lockedCanvas.Scan0 + target * lockedCanvas.Stride, row, 0, width);
                            staged = true;
                        }
                        row[targetX] = BlackArgb;
                    }
                    if (staged)
                    {
                        Marshal.Copy(row, 0, lockedCanvas.Scan0 + target * lockedCanvas.Stride, width);
                    }
                }
            }
            finally
            {
                canvas.UnlockBits(lockedCanvas);
            }
        }
        /// <summary>
        /// Returns the variant key the inputs would produce, without printing, or null on invalid
        /// input or any exception. The t_ fields are saved first and restored in finally. The scene
        /// runs in Describe mode, the cache is made read-only, and the edit window is cleared for
        /// the duration.
        /// </summary>
        internal LabelVariantKey? DescribeLabelVariant(
            string number, string? qrPayload, string? acceptanceText,
            bool sideDate, float paperWidth, float paperHeight, bool windows, float windowsDpi,
            bool rotate180, float marginX, float marginY, LabelFrame? frame = null)
        {
            LabelScene? saveScene = t_scene; LabelVariantKey? saveVariant = t_variant;
            bool saveDrawn = t_qrDrawn; bool saveShift = t_layoutShifted;
            EditOutcome? saveOut = t_editOutcome;
            bool saveLog = t_qrLogOff;
            RectangleF? saveWindow = t_editWindow;
            bool saveRO = t_cacheReadOnly;
            var scene = new LabelScene(null, LabelSceneMode.Describe);
            t_scene = scene;
            t_editWindow = null;
            t_cacheReadOnly = true;
            t_layoutShifted = false;
            try
            {
                // Writing the paper checks as !(x >= 1) also rejects NaN. Windows runs also need a
                // finite positive DPI and finite margins.
                if (string.IsNullOrWhiteSpace(number)
                    || !(paperWidth >= 1) || !(paperHeight >= 1)
                    || (windows && (windowsDpi <= 0 || !float.IsFinite(windowsDpi)
                        || !float.IsFinite(marginX) || !float.IsFinite(marginY))))
                {
                    return null;
                }
                LabelOptions options = new(qrPayload, acceptanceText, NumberTone.Black, sideDate);
                // An identity frame counts as no frame.
                LabelFrame? positioned = frame is { IsIdentity: false } ? frame : null;
                // For TSPL with a frame, the framed image is tried first with the scene detached
                // and QR logging off. A 180° turn negates the frame's offsets. On success its
                // placement layout is the answer. Otherwise the scene is reattached and a new
                // label begun before the unframed path runs.
                if (!windows && positioned is not null)
                {
                    t_scene = null;
                    t_qrLogOff = true;
                    LabelFrame framed = rotate180 ? LabelFrame.Create(-positioned.DxTenthMm, -positioned.DyTenthMm,
                        positioned.ScalePercent) : positioned;
                    LabelGeometry pictured = new(Landscape: false, Rotate180: false, 0, 0,
                        LabelSet.Empty.WithFrame(framed));
                    PrintPlacement discarded = default;
                    // The paper sizes are truncated to whole ints here, for example 50.9 becomes
                    // 50.
                    if (TryBuildFramedTsplImage(number.Trim(), options, pictured, (int)paperWidth,
                        (int)paperHeight, ref discarded, out _, out _, out _, out _) is not null)
                    {
                        return discarded.Layout;
                    }
                    t_scene = scene;
                    scene.BeginLabel();
                }
                if (!windows)
                {
                    using Bitmap? image = RenderTsplBitmap(
                        number.Trim(), (int)paperWidth, (int)paperHeight, options,
                        true, out var driverMap);
                    return scene.Variant;
                }
                using Bitmap measure = new(1, 1, PixelFormat.Format32bppArgb);
                measure.SetResolution(InkReferenceEmSize, InkReferenceEmSize);
                using Graphics g = Graphics.FromImage(measure);
                g.ScaleTransform(windowsDpi / InkReferenceEmSize, windowsDpi / InkReferenceEmSize);
                if (marginX != 0 || marginY != 0)
                {
                    // Applied after scaling, the margins shift the drawing in page units.
                    g.TranslateTransform(-marginX, -marginY);
                }
                g.PageUnit = GraphicsUnit.Display;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                LabelGeometry job = new(Landscape: false, Rotate180: rotate180, 0, 0,
                    positioned is null ? null : LabelSet.Empty.WithFrame(positioned));
                float postedWidth = paperWidth, postedHeight = paperHeight;
                PrintPlacement unrelated = default;
                string prepared = number.Trim();
                // The prepare step may change the posted width and height by ref, and the body is
                // then drawn with those values.
                PrepareGdiLabelPage(g, job, prepared, options, ref postedWidth, ref postedHeight, ref unrelated);
                RenderGdiLabelBody(g, prepared, options, postedWidth, postedHeight);
                return scene.Variant;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                t_scene = saveScene;
                t_variant = saveVariant;
                t_editOutcome = saveOut;
                t_editWindow = saveWindow;
                t_cacheReadOnly = saveRO;
                t_qrDrawn = saveDrawn;
                t_layoutShifted = saveShift;
                t_qrLogOff = saveLog;
            }
        }
        /// <summary>
        /// Checks the license and the selected printer; either failure returns an already-completed
        /// failed result. Otherwise the job is enqueued and the returned task completes when
        /// ExecuteServiceLabel finishes it. Any exception thrown while enqueuing becomes a failed
        /// result carrying its message.
        /// </summary>
        public Task<ServiceLabelResult> PrintServiceLabelAsync(ServiceLabel label)
        {
            try
            {
                if (!IsLicensed)
                {
                    LogPrintSkipped(label.Source, label.Reference, label.Caption, "license");
                    return Task.FromResult(new ServiceLabelResult(false, Messages.LicenseInvalid));
                }
                if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
                {
                    LogPrintSkipped(label.Source, label.Reference, label.Caption, "no-printer");
                    return Task.FromResult(new ServiceLabelResult(false, Messages.Print.NoPrinterSelected));
                }
                // RunContinuationsAsynchronously keeps the caller's continuations from running
                // inline inside TrySetResult on the thread that executes the job.
                var tcs = new TaskCompletionSource<ServiceLabelResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                _printQueue.Add(new PrintJob(label.Caption, Stopwatch.GetTimestamp(),
                    label.Source, label.Reference, label.QrText, DateTime.Now, label.Caption, false)
                {
                    Service = label,
                    ServiceDone = tcs
                });
                return tcs.Task;
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ServiceLabelResult(false, ex.Message));
            }
        }

        /// <summary>
        /// Turns any exception into a failed WINDOWS_GDI result. It always logs the queue wait and
        /// run time, and always completes the caller's task, so an awaiting caller is never left
        /// hanging.
        /// </summary>
        void ExecuteServiceLabel(PrintJob job)
        {
            ServiceLabel label = job.Service!;
            long waitMs = GetElapsedMilliseconds(job.EnqueuedTimestamp);
            long started = Stopwatch.GetTimestamp();
            PrintExecutionResult execution;
            try
            {
                execution = ExecuteServiceLabelCore(label, waitMs);
            }
            catch (Exception ex)
            {
                execution = new PrintExecutionResult(false, ex.Message, Mode: "WINDOWS_GDI");
            }
            LogServiceLabelResult(label, execution, waitMs, GetElapsedMilliseconds(started));
            job.ServiceDone?.TrySetResult(new ServiceLabelResult(execution.Success, execution.Error));
        }

        /// <summary>
        /// Waits for _printExecutionGate so only one job uses the shared _steps and _placement at a
        /// time. Both are reset here with a geometry snapshot. A failed job clears the cached
        /// driver answers. The gate is released in finally even if the run throws.
        /// </summary>
        PrintExecutionResult ExecuteServiceLabelCore(ServiceLabel label, long queueWaitMs)
        {
            long gateStarted = Stopwatch.GetTimestamp();
            _printExecutionGate.Wait();
            try
            {
                _steps = new PrintSteps { GateMs = Stopwatch.GetElapsedTime(gateStarted).TotalMilliseconds };
                var job = SnapshotLabelGeometry();
                _placement = new PrintPlacement
                {
                    ShiftXTenthMm = job.FrameDxTenthMm,
                    ShiftYTenthMm = job.FrameDyTenthMm,
                    LabelMm = (job.SettingsWidthMm, job.SettingsHeightMm)
                };
                var execution = ExecuteServiceLabelGated(label, queueWaitMs, job);
                if (!execution.Success)
                {
                    ForgetDriverAnswers();
                }
                execution.Steps = _steps;
                execution.Placement = _placement;
                return execution;
            }
            finally
            {
                _printExecutionGate.Release();
            }
        }

        /// <summary>
        /// Skips TSPL in Windows mode, with no printer, or for a PDF printer. CodeTspl mode
        /// first runs a code attempt and keeps its error text, then still sends the bitmap payload.
        /// If the bitmap fails, the errors are joined with "; ", the fallback is remembered, and
        /// the job prints through PrintDocument. An exception reports the route in use at that
        /// moment.
        /// </summary>
        PrintExecutionResult ExecuteServiceLabelGated(ServiceLabel label, long queueWaitMs, LabelGeometry job)
        {
            PrintDocument? document = null;
            string route = "WINDOWS_GDI";
            string? fallback = null;
            var eventData = label.Source;
            try
            {
                PrintSpeedMode mode = ResolveCurrentPrintSpeedMode();
                string printer = _cfg.PrinterName?.Trim() ?? string.Empty;
                string? code = null;
                if (mode != PrintSpeedMode.Windows
                    && !string.IsNullOrWhiteSpace(printer) && !IsPdfPrinter(printer))
                {
                    route = mode == PrintSpeedMode.CodeTspl ? "TSPL_CODE" : "TSPL_BITMAP";
                    if (mode == PrintSpeedMode.CodeTspl)
                    {
                        var codeFailure = TryExecuteCodeTspl();
                        code = codeFailure.Error;
                        route = "TSPL_BITMAP";
                    }
                    long built = Stopwatch.GetTimestamp();
                    byte[] payload = BuildServiceTsplPayload(label, job, ref _placement);
                    _steps.TsplBuildMs = Stopwatch.GetElapsedTime(built).TotalMilliseconds;
                    var tspl = TryExecuteTspl(eventData, queueWaitMs, payload, "TSPL_BITMAP", code, job);
                    if (tspl.Success)
                    {
                        RememberDriverFallback(printer, false);
                        return tspl;
                    }
                    code = string.IsNullOrWhiteSpace(code) ? tspl.Error : code + "; " + tspl.Error;
                    fallback = code;
                    route = "WINDOWS_GDI";
                    RememberDriverFallback(printer, true);
                }

                long build = Stopwatch.GetTimestamp();
                document = BuildServiceDocument(label, job);
                _steps.BuildMs = Stopwatch.GetElapsedTime(build).TotalMilliseconds;
                long jobId = BeginDriverPrint();
                Stopwatch print = Stopwatch.StartNew();
                document.Print();
                print.Stop();
                _steps.PrintCallMs = print.Elapsed.TotalMilliseconds;
                EndDriverPrint(jobId);
                LogPrintPerformance(eventData, "WINDOWS_GDI", print.ElapsedMilliseconds, queueWaitMs, fallback: fallback);
                return new PrintExecutionResult(true, string.Empty,
                    Mode: "WINDOWS_GDI", Fallback: fallback);
            }
            catch (Exception ex)
            {
                return new PrintExecutionResult(false, ex.Message, Mode: route, Fallback: fallback);
            }
            finally
            {
                document?.Dispose();
            }
        }

        /// <summary>
        /// Draws the service label at 8 dots per mm and converts it to packed monochrome. The blank
        /// area is cropped, and the image is wrapped in a SIZE/GAP/SPEED/DENSITY/DIRECTION
        /// prologue, CLS, a BITMAP command and PRINT 1,1. For example, 50x30 mm gives 400x240 dots;
        /// in landscape the canvas is 240x400 and is turned to 400x240 before packing.
        /// </summary>
        byte[] BuildServiceTsplPayload(ServiceLabel label, LabelGeometry job, ref PrintPlacement placement)
        {
            const int DotsPerMillimeter = 8;
            int designWidth = Math.Max(1, job.WidthMm * DotsPerMillimeter);
            int designHeight = Math.Max(1, job.HeightMm * DotsPerMillimeter);
            var (speed, density) = ResolveTsplJobSettings(ResolveTsplDensity());
            string prologue =
                $"SIZE {job.WidthMm} mm,{job.HeightMm} mm\r\nGAP 2 mm,0 mm\r\n" +
                $"SPEED {speed}\r\nDENSITY {density}\r\nDIRECTION 1\r\n";
            int imageWidth = job.Landscape ? designHeight : designWidth;
            int imageHeight = job.Landscape ? designWidth : designHeight;
            byte[] bitmapPayload;
            int rasterArea, top, rasterWidth, rasterHeight;
            using (Bitmap canvas = new Bitmap(imageWidth, imageHeight, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Pixel;
                    var body = ServiceLabelArea(imageWidth, imageHeight, job, DotsPerMillimeter,
                        1f, out var shift);
                    placement.ShiftDots = shift;
                    DrawServiceLabelBody(g, body, DotsPerMillimeter, 1f, label);
                }
                if (job.Landscape)
                {
                    // Rotated after drawing, so DrawServiceLabelBody always works in the unrotated
                    // layout.
                    canvas.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                if (job.Rotate180)
                {
                    canvas.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                bitmapPayload = BuildTsplCroppedBitmapPayload(
                    ConvertToTsplMonochromePacked(canvas), canvas.Width,
                    out rasterArea, out top, out rasterWidth, out rasterHeight);
            }

            // The crop values fill the BITMAP command's four numbers in the same order, and are
            // also kept in the placement.
            placement.Bitmap = (rasterArea, top, rasterWidth, rasterHeight);
            byte[] head = Encoding.ASCII.GetBytes(
                $"{prologue}CLS\r\nBITMAP {rasterArea},{top},{rasterWidth},{rasterHeight},0,");
            byte[] tail = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n");
            // The bitmap bytes are binary, so head, data and tail are joined as raw bytes rather
            // than as a string.
            byte[] payload = new byte[head.Length + bitmapPayload.Length + tail.Length];
            Buffer.BlockCopy(head, 0, payload, 0, head.Length);
            Buffer.BlockCopy(bitmapPayload, 0, payload, head.Length, bitmapPayload.Length);
            Buffer.BlockCopy(tail, 0, payload, head.Length + bitmapPayload.Length, tail.Length);
            return payload;
        }

        /// <summary>
        /// Builds the fallback PrintDocument. Cached driver answers are dropped whenever the
        /// printer, settings size or orientation differ from the last key. An unavailable printer
        /// throws, and ExecuteServiceLabelGated turns that into a failed result.
        /// StandardPrintController prints without a progress dialog, and the PrintPage handler
        /// draws the label for this job.
        /// </summary>
        PrintDocument BuildServiceDocument(ServiceLabel label, LabelGeometry job)
        {
            // Built with the invariant culture so the sizes in the key always format the same way.
            ForgetDriverAnswersOnChange(string.Create(CultureInfo.InvariantCulture,
                $"{_cfg.PrinterName}|{job.SettingsWidthMm}x{job.SettingsHeightMm}|{(job.Landscape ? "L" : "P")}"));
            var settings = new System.Drawing.Printing.PrinterSettings();
            if (!string.IsNullOrWhiteSpace(_cfg.PrinterName))
            {
                settings.PrinterName = _cfg.PrinterName;
            }
            bool valid = IsPrinterValidCached(settings, out bool asked);
            if (asked)
            {
                _steps.Asked |= DriverAsk.Valid;
            }
            if (!valid)
            {
                throw new InvalidOperationException(Messages.Print.PrinterUnavailable(_cfg.PrinterName));
            }
            settings.Copies = (short)1;
            var document = new PrintDocument
            {
                DocumentName = "Label-" + label.Source,
                PrintController = new StandardPrintController(),
                PrinterSettings = settings,
                OriginAtMargins = true
            };
            ConfigurePageSettings(document, job);
            document.PrintPage += (_, e) => RenderServiceLabelPage(e, label, job);
            return document;
        }
    }
}
