using System.Drawing;
using pridevio.Models;
using pridevio.Services;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// Геометрия редактора этикетки: вписывание растра в холст, перевод координат, шаг
/// сдвига и размера, попадание по элементам и ручкам, упоры и простые операции над
/// растром BGRA. Чистые функции без WinRT-зависимостей, проверяются встроенной
/// самопроверкой.
/// </summary>
public static class EditorGeometry
{
    /// <summary>
    /// Параметры вписывания растра в холст. <c>Scale</c> — число epx на одну точку
    /// растра; <c>PixelFactor</c> — целое число реальных пикселей на точку или 0.
    /// </summary>
    public readonly record struct CanvasFit(
        double Scale, int PixelFactor, double Left, double Top, double Width, double Height)
    {
        /// <summary>
        /// Inverse of ToEpx: subtracts the raster origin and divides by epx per dot. A zero-scale
        /// fit, which is the empty result of Fit, maps every point to (0, 0) instead of dividing by
        /// zero.
        /// </summary>
        public (double X, double Y) ToDots(double xEpx, double yEpx)
            => Scale > 0 ? ((xEpx - Left) / Scale, (yEpx - Top) / Scale) : (0, 0);

        public (double X, double Y) ToEpx(double xDot, double yDot)
            => (Left + xDot * Scale, Top + yDot * Scale);
    }

    /// <summary>
    /// Вписывает растр в холст с полями по меньшей оси и центрирует его по целым
    /// пикселям. Если хватает места, масштаб берётся целым числом реальных пикселей на
    /// точку растра (не больше <paramref name="maxSide"/> по длинной стороне), чтобы
    /// растр не размывался на дробном масштабе отображения.
    /// </summary>
    public static CanvasFit Fit(
        double viewWidth, double viewHeight, int dotsWidth, int dotsHeight,
        double rasterizationScale, double marginEpx, int maxSide = 4096)
    {
        // Rasterization scale is real pixels per epx. A zero, negative, NaN or infinite value is
        // treated as 1, so the later divisions by it stay finite.
        var scale = rasterizationScale > 0 && double.IsFinite(rasterizationScale) ? rasterizationScale : 1.0;
        // An empty raster, or a view without a positive size (NaN included, through the negated
        // comparisons), yields an all-zero fit.
        if (dotsWidth <= 0 || dotsHeight <= 0 || !(viewWidth > 0) || !(viewHeight > 0))
            return new CanvasFit(0, 0, 0, 0, 0, 0);
        // The margin is taken on both sides, and the inner area never drops below 1 epx, so even a
        // tiny view gives a positive scale.
        var innerWidth = Math.Max(1.0, viewWidth - 2 * marginEpx);
        var innerHeight = Math.Max(1.0, viewHeight - 2 * marginEpx);
        // Uniform fit, where the smaller axis ratio decides. For a 600×330 view with an 18 epx
        // margin and a 344×200 raster, 564/344≈1.64 and 294/200=1.47, so the scale is 1.47 epx per
        // dot.
        var scaleEpx = Math.Min(innerWidth / dotsWidth, innerHeight / dotsHeight);
        // Real pixels per dot, rounded down. The 1e-9 keeps an exact ratio such as 2.0, computed
        // as 1.9999999, from dropping to 1. At 125 %, 1.47×1.25=1.8375 gives factor 1.
        var factor = (int)Math.Floor(scaleEpx * scale + 1e-9);
        // Caps the factor so that the longest raster side times the factor stays within maxSide,
        // using integer division (4096/344 gives 11). The cap never goes below 1, so it alone
        // cannot turn a fitting raster into factor 0.
        factor = Math.Min(factor, Math.Max(1, maxSide / Math.Max(dotsWidth, dotsHeight)));
        // With factor ≥ 1 each dot is exactly factor real pixels, so the epx scale is factor/scale
        // (1/1.25 = 0.8). With factor 0 the raster is larger than the view and the fractional
        // uniform scale is kept: 800×480 in a 480×280 inner area gives 0.583.
        var effective = factor >= 1 ? factor / scale : scaleEpx;
        var width = dotsWidth * effective;
        var height = dotsHeight * effective;
        // The centring offset is rounded to a whole real pixel and converted back to epx. At 125
        // %, (600−275.2)/2=162.4 epx is exactly 203 pixels, so Left stays 162.4. Top is
        // (330−160)/2=85 epx, or 106.25 pixels, which rounds to 106 and gives 84.8.
        var left = Math.Round((viewWidth - width) / 2 * scale) / scale;
        var top = Math.Round((viewHeight - height) / 2 * scale) / scale;
        // PixelFactor 0 marks the fractional case for callers, while Scale itself stays positive.
        return new CanvasFit(effective, factor >= 1 ? factor : 0, left, top, width, height);
    }

    /// <summary>
    /// Шаг перемещения в десятых мм: 5 (0,5 мм), с Ctrl — 1 (0,1 мм).
    /// </summary>
    public static int ShiftStep(bool ctrl) => ctrl ? 1 : 5;

    /// <summary>
    /// Абсолютный сдвиг при перетаскивании, округлённый к шагу от нуля и зажатый в
    /// ±<paramref name="maxTenthMm"/>. Shift оставляет только ось с бо́льшим смещением.
    /// </summary>
    public static (int Dx, int Dy) DragShift(
        int startDx, int startDy, double deltaXMm, double deltaYMm,
        bool ctrl, bool shift, int maxTenthMm)
    {
        // The step is in tenths of a millimetre: 1 with Ctrl, 5 otherwise.
        var step = ShiftStep(ctrl);
        // The total offset is snapped, not the delta. A start of 3 plus a 0.6 mm drag (9 tenths)
        // becomes 10, so a start left off the grid by a Ctrl move is pulled back onto the 0.5 mm
        // grid.
        var dx = startDx + deltaXMm * 10;
        var dy = startDy + deltaYMm * 10;
        // With Shift, the axis that moved less keeps its start value, and on equal movement the
        // horizontal axis wins. Start (10,5) dragged +0.4 mm and −1.5 mm keeps x at 10 and gives y
        // 5−15=−10.
        if (shift)
        {
            if (Math.Abs(deltaXMm) >= Math.Abs(deltaYMm)) dy = startDy;
            else dx = startDx;
        }
        // Drag +1.76 mm, −0.2 mm from 0: 17.6/5=3.52 rounds to 4, giving 20, and −2/5=−0.4 rounds
        // to 0. A half step such as −12.5 rounds away from zero to −15.
        return (Snap(dx, step, maxTenthMm), Snap(dy, step, maxTenthMm));
    }

    /// <summary>
    /// Сдвиг от нажатия клавиши (направления ±1, 0 ось не трогает): 0,5 мм, с Ctrl —
    /// 0,1 мм, с Shift — 2 мм. Ограничение ±<paramref name="maxTenthMm"/> десятых мм.
    /// </summary>
    public static (int Dx, int Dy) KeyShift(
        int dx, int dy, int dirX, int dirY, bool ctrl, bool shift, int maxTenthMm)
    {
        // Ctrl wins over Shift when both are held: step 1, else 20 with Shift, else 5.
        var step = ctrl ? 1 : shift ? 20 : 5;
        // Only the sign of each direction counts, and the sum is not snapped to the step. −48
        // moved left by 5 would be −53 and is clamped to −50.
        return (Math.Clamp(dx + Math.Sign(dirX) * step, -maxTenthMm, maxTenthMm),
            Math.Clamp(dy + Math.Sign(dirY) * step, -maxTenthMm, maxTenthMm));
    }

    /// <summary>
    /// Размер элемента после <paramref name="steps"/> шагов колеса или клавиш,
    /// ограниченный <paramref name="min"/> и <paramref name="max"/>.
    /// </summary>
    public static int StepSize(int size, int steps, int min, int max, int step)
    {
        // Steps may be negative to shrink, and a step below 1 is treated as 1. 100 plus one step
        // of 5 gives 105, while 150 plus one step against max 150 stays 150.
        return Math.Clamp(size + steps * Math.Max(1, step), min, max);
    }

    /// <summary>
    /// Новый размер элемента по ручке трансформации: множитель — отношение расстояния
    /// ручки от центра после перетаскивания к исходному. Результат округляется к шагу
    /// от <paramref name="identity"/> и зажимается в пределы.
    /// </summary>
    public static int ResizeFromHandle(
        int startSize, double cx, double cy,
        double x0, double y0, double x1, double y1, int min, int max, int step, int identity)
    {
        // Distance from the centre to the handle where the drag began. Only distances are used, so
        // a rotated element resizes the same way as an upright one.
        var before = Math.Sqrt(((x0 - cx) * (x0 - cx)) + ((y0 - cy) * (y0 - cy)));
        // A handle on the centre has no defined ratio, so the start size is returned rather than
        // dividing by zero.
        if (before < 1e-6) return startSize;
        var after = Math.Sqrt(((x1 - cx) * (x1 - cx)) + ((y1 - cy) * (y1 - cy)));
        // Size scales linearly with the distance ratio: dragging from (10,0) to (12.4,0) around
        // (0,0) gives 100×12.4/10=124.
        var size = startSize * after / before;
        var s = Math.Max(1, step);
        // Snapping is relative to identity, so sizes stay on the grid identity ± k·step:
        // (124−100)/5=4.8 rounds to 5, giving 125. The multiple is formed as a long and only then
        // clamped into [min, max]. For 110 with the handle distance going from 5 to 10, the result
        // is 220, clamped to 150.
        return (int)Math.Clamp(
            identity + (long)Math.Round((size - identity) / s, MidpointRounding.AwayFromZero) * s,
            min, max);
    }

    /// <summary>
    /// Новый размер QR в ступенях: модуль <paramref name="moduleMm"/> масштабируется
    /// отношением расстояний ручки от центра, разница переводится в ступени по 0,125 мм.
    /// </summary>
    public static int ResizeQrFromHandle(
        int startSteps, double moduleMm,
        double cx, double cy, double x0, double y0, double x1, double y1, int min, int max)
    {
        // Uses the same distance ratio as ResizeFromHandle, but applies it to the QR module side
        // in millimetres.
        var before = Math.Sqrt(((x0 - cx) * (x0 - cx)) + ((y0 - cy) * (y0 - cy)));
        // A handle on the centre, or a module that is not positive (NaN included), leaves the step
        // count unchanged.
        if (before < 1e-6 || !(moduleMm > 0)) return startSteps;
        var after = Math.Sqrt(((x1 - cx) * (x1 - cx)) + ((y1 - cy) * (y1 - cy)));
        var side = moduleMm * after / before;
        // The change in side is counted in 0.125 mm steps, halves rounded away from zero, and
        // added to the start steps. Module 0.375 halved to 0.1875 is −1.5 steps, which rounds to
        // −2, so +1 becomes −1.
        return Math.Clamp(startSteps + (int)Math.Round((side - moduleMm) / 0.125,
            MidpointRounding.AwayFromZero), min, max);
    }

    /// <summary>
    /// Попадание точки по охватывающим прямоугольникам элементов. Каждый элемент
    /// получает зону не меньше <paramref name="minSize"/> вокруг своего бокса, и из
    /// попавших побеждает тот, у которого площадь бокса меньше — мелкое поверх крупного.
    /// </summary>
    public static string? HitTest(IReadOnlyList<HitBox> boxes, double x, double y, double minSize)
    {
        // An empty list, or a point outside every zone, returns null.
        string? winner = null;
        var winnerArea = double.MaxValue;
        foreach (var box in boxes)
        {
            // Zones only grow. A box smaller than minSize is widened evenly about its centre, and
            // a larger box keeps its own edges. A 6 epx tall box at y 140 with minSize 32 spans
            // 127..159.
            var w = Math.Max(box.Width, minSize);
            var h = Math.Max(box.Height, minSize);
            var left = box.X + (box.Width - w) / 2;
            var top = box.Y + (box.Height - h) / 2;
            // Edges are inclusive, so a point exactly on a zone border still hits.
            if (x < left || x > left + w || y < top || y > top + h) continue;
            // Ranking uses the real box area, not the widened zone, and counts negative sizes as
            // 0. A box nested inside another (4000 against 24000) therefore wins the click.
            var area = Math.Max(0, box.Width) * Math.Max(0, box.Height);
            // The strict comparison keeps the earlier box when areas are equal, and the negated
            // form also skips a NaN area.
            if (!(area < winnerArea)) continue;
            winnerArea = area;
            winner = box.Id;
        }
        return winner;
    }

    /// <summary>Охватывающий прямоугольник элемента для проверки попадания.</summary>
    public readonly record struct HitBox(string Id, double X, double Y, double Width, double Height);

    /// <summary>
    /// Имя угловой ручки трансформации под точкой (зона — квадрат со стороной
    /// <paramref name="hitSize"/>) или <c>null</c>. Если точка попадает в зоны
    /// нескольких углов, берётся ближайший.
    /// </summary>
    public static string? HitHandle(
        double left, double top, double width, double height, double x, double y, double hitSize)
    {
        // Each corner zone is a square of side hitSize centred on the corner, with inclusive
        // borders.
        var half = hitSize / 2;
        string? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var (name, hx, hy) in Corners(left, top, width, height))
        {
            // Point (12,25) against corner (10,10) with hitSize 32 differs by 2 and 15, both
            // within 16, so it hits nw.
            if (Math.Abs(x - hx) > half || Math.Abs(y - hy) > half) continue;
            // Squared distance is enough for comparing. On ties the earlier corner in nw, ne, sw,
            // se order is kept.
            var distance = (x - hx) * (x - hx) + (y - hy) * (y - hy);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = name;
            }
        }
        return nearest;
    }

    /// <summary>Углы охватывающего прямоугольника в порядке nw, ne, sw, se.</summary>
    public static IEnumerable<(string Name, double X, double Y)> Corners(
        double left, double top, double width, double height)
    {
        yield return ("nw", left, top);
        // The names assume y grows downward: top is north, and left + width is east.
        yield return ("ne", left + width, top);
        yield return ("sw", left, top + height);
        yield return ("se", left + width, top + height);
    }

    /// <summary>
    /// Было ли нажатие щелчком на месте (ушло меньше порога) или перетаскиванием.
    /// </summary>
    public static bool IsClick(double dxEpx, double dyEpx, double thresholdEpx = 4)
        => dxEpx * dxEpx + dyEpx * dyEpx < thresholdEpx * thresholdEpx;

    /// <summary>
    /// Направление и величина сдвига в миллиметрах для подписи.
    /// </summary>
    public static (string Direction, double Millimetres) DescribeShift(int tenthMm, bool horizontal)
        => tenthMm == 0 ? ("none", 0) : (
         horizontal ? tenthMm < 0 ? "left" : "right" : tenthMm < 0 ? "up" : "down",
         Math.Abs(tenthMm) / 10.0);

    /// <summary>
    /// Перевод хранимого сдвига кадра в показанный: при повороте на 180° знак меняется.
    /// </summary>
    public static int FrameShown(int storedTenthMm, bool rotate180)
        => rotate180 ? -storedTenthMm : storedTenthMm;

    /// <summary>
    /// Обратный перевод к <see cref="FrameShown"/>: показанный сдвиг в хранимый.
    /// </summary>
    public static int FrameStored(int shownTenthMm, bool rotate180)
        => rotate180 ? -shownTenthMm : shownTenthMm;

    /// <summary>
    /// Десятые мм → точки принтера с округлением от нуля.
    /// </summary>
    public static int TenthToDots(int tenthMm, float dotsPerMm)
        => (int)MathF.Round(tenthMm / 10f * dotsPerMm, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Точки принтера → десятые мм, кратные <paramref name="step"/>, с усечением к нулю.
    /// </summary>
    public static int StopToTenth(int dots, float dotsPerMm, int step)
    {
        // A scale that is not positive (NaN included) gives 0 instead of an infinite or NaN
        // result.
        if (!(dotsPerMm > 0)) return 0;
        // 223 dots at 8 dots per mm is 278.75 tenths.
        var tenth = (double)dots / dotsPerMm * 10;
        var s = Math.Max(1, step);
        // Truncating toward zero keeps the value inside the stop: 278.75/5=55.75 becomes 55, so
        // the result is 275. The 1e-9 nudge in the value's own direction keeps an exact multiple
        // computed as 54.9999999 from losing a step, so −130 stays −130.
        return (int)(Math.Truncate(tenth / s + Math.Sign(tenth) * 1e-9) * s);
    }

    /// <summary>
    /// Элемент раскладки для разрешения упоров.
    /// </summary>
    /// <param name="Id">Имя элемента раскладки.</param>
    /// <param name="AutoMm">Авторазмещение элемента, мм.</param>
    /// <param name="BoxMm">Текущий бокс элемента, мм.</param>
    /// <param name="Edited">Элемент изменён вручную.</param>
    /// <param name="DxDots">Ручной сдвиг X, точки.</param>
    /// <param name="DyDots">Ручной сдвиг Y, точки.</param>
    /// <param name="Size">Текущий размер элемента.</param>
    public sealed record StopElement(
        string Id, RectangleF AutoMm, RectangleF BoxMm, bool Edited, int DxDots, int DyDots, int Size);

    /// <summary>Эффективный сдвиг элемента и причина зажима, если положение пришлось сдвинуть.</summary>
    public readonly record struct Stop(int DxDots, int DyDots, string? Clamp);

    /// <summary>
    /// Эффективный сдвиг элемента <paramref name="id"/> с учётом упоров (край этикетки,
    /// зона QR), вычисленный через <see cref="EditResolver"/>. Если сдвиг пришлось
    /// изменить, в <see cref="Stop.Clamp"/> возвращается причина.
    /// </summary>
    public static Stop ResolveStop(
        IReadOnlyList<StopElement> elements, string id,
        int dxDots, int dyDots, RectangleF clampMm, float dotsPerMm)
    {
        // Null elements throw; id is only compared.
        ArgumentNullException.ThrowIfNull(elements);
        // Items are added in element order, and index records where the edited element went.
        var items = new List<EditResolver.Item>(elements.Count);
        var index = -1;
        foreach (var element in elements)
        {
            // The QR is recognised by ordinal comparison with its name. It gets no box function
            // and is planned at its identity size.
            var turn = string.Equals(element.Id, LabelElement.Qr.Name, StringComparison.Ordinal);
            var own = string.Equals(element.Id, id, StringComparison.Ordinal);
            // If several elements share the id, the last one is used.
            if (own) index = items.Count;
            // Ids unknown to LabelElement borrow the identity size and size step of
            // LabelElement.Number.
            var known = LabelElement.Find(element.Id) ?? LabelElement.Number;
            var plan = turn ? known.IdentitySize : element.Size;
            var box = element.BoxMm;
            var auto = element.AutoMm;
            // The box function captures current. The current size is checked before the identity
            // size, so when they are equal the measured box is returned, not the auto one. Any
            // other size scales the current box about its centre by s/current.
            var current = element.Size;
            // Бокс элемента при заданном размере: текущий, автоматический или масштабированный от центра.
            Func<int, RectangleF?>? boxAt = turn ? null : s =>
                s == current ? box : s == known.IdentitySize ? auto : ScaleAbout(box, (float)s / current);
            // The edited element is always passed as edited and with the proposed shift. Other
            // elements keep their stored shifts and flags.
            items.Add(new EditResolver.Item(element.Id, turn, auto, own || element.Edited,
                own ? dxDots : element.DxDots, own ? dyDots : element.DyDots, plan,
                known.IdentitySize, known.SizeStep, boxAt));
        }
        // If the id is not in the list, the proposed shift comes back with no clamp.
        if (index < 0) return new Stop(dxDots, dyDots, null);
        // The result is read at the same position where the edited element's item was added.
        var result = EditResolver.Resolve(items, clampMm, dotsPerMm)[index];
        // A reason is reported only when the shift actually changed, and a missing reason defaults
        // to "edge". The self-test pushes a 10..15 mm box 300 dots (37.5 mm) on a 43 mm label and
        // expects 224 dots, which is 28 mm and puts its right edge at 43 mm.
        return new Stop(result.DxDots, result.DyDots,
            result.DxDots != dxDots || result.DyDots != dyDots ? result.Clamp ?? "edge" : null);
    }

    /// <summary>
    /// Согласует сохраняемый сдвиг и размер с показанными после упора: при упоре по краю
    /// или по QR сдвиг не выходит за показанный, размер берётся показанный.
    /// </summary>
    public static (int Dx, int Dy, int Size) SettleEdit(
        int dx, int dy, int size, string clamp, int shownDxDots, int shownDyDots, int shownSize, float dotsPerMm)
    {
        // The clamp text is searched for the substrings edge, qr and size, so one reason string
        // may carry several of them.
        ArgumentNullException.ThrowIfNull(clamp);
        var stop = clamp.Contains("edge", StringComparison.Ordinal) || clamp.Contains("qr", StringComparison.Ordinal);
        // Magnitudes are compared in dots. A stored 375 tenths is 300 dots at 8 per mm, more than
        // a shown 224, so dx becomes StopToTenth(224, 8, 1)=280, truncated toward zero so it never
        // passes the stop. A stored value within the shown magnitude is kept.
        if (stop && Math.Abs(TenthToDots(dx, dotsPerMm)) > Math.Abs(shownDxDots))
            dx = StopToTenth(shownDxDots, dotsPerMm, 1);
        if (stop && Math.Abs(TenthToDots(dy, dotsPerMm)) > Math.Abs(shownDyDots))
            dy = StopToTenth(shownDyDots, dotsPerMm, 1);
        // Any difference from shownSize also triggers the replacement, so the returned size always
        // equals shownSize.
        if (clamp.Contains("size", StringComparison.Ordinal) || shownSize != size)
            size = shownSize;
        return (dx, dy, size);
    }

    /// <summary>Масштабирование прямоугольника относительно его центра.</summary>
    public static RectangleF ScaleAbout(RectangleF box, float factor)
    {
        // Both sides scale by the same factor and the origin moves by half the change, so the
        // centre stays put: (10,10,5,5) at factor 2 becomes (7.5,7.5,10,10).
        var width = box.Width * factor;
        var height = box.Height * factor;
        return new RectangleF(box.X + (box.Width - width) / 2f, box.Y + (box.Height - height) / 2f, width, height);
    }

    /// <summary>
    /// Накладывает небелые пиксели спрайта BGRA, сдвинутого на (<paramref name="dx"/>,
    /// <paramref name="dy"/>), на копию подложки по минимуму каналов.
    /// </summary>
    public static byte[] Compose(byte[] under, byte[] sprite, int width, int height, int dx, int dy)
    {
        // The underlay is copied and never changed. Both buffers are read as width×height pixels
        // of 4 bytes in B, G, R, A order.
        var result = (byte[])under.Clone();
        for (var y = 0; y < height; y++)
        {
            // Destination (x, y) reads sprite pixel (x−dx, y−dy), so the sprite moves by +dx, +dy
            // and any part moved outside the frame is dropped. Sprite dot (1,1) shifted by (2,1)
            // lands at (3,2).
            var sy = y - dy;
            if (sy < 0 || sy >= height) continue;
            for (var x = 0; x < width; x++)
            {
                var sx = x - dx;
                if (sx < 0 || sx >= width) continue;
                var s = (sy * width + sx) * 4;
                // A pixel that is pure white in B, G and R counts as transparent whatever its
                // alpha.
                if (sprite[s] == 255 && sprite[s + 1] == 255 && sprite[s + 2] == 255) continue;
                var p = (y * width + x) * 4;
                // The per-channel minimum can only darken, so overlapping dark marks never lighten
                // each other. Each touched pixel becomes opaque.
                result[p] = Math.Min(result[p], sprite[s]);
                result[p + 1] = Math.Min(result[p + 1], sprite[s + 1]);
                result[p + 2] = Math.Min(result[p + 2], sprite[s + 2]);
                result[p + 3] = 255;
            }
        }
        return result;
    }

    /// <summary>Сдвиг растра BGRA на белом фоне.</summary>
    public static byte[] ShiftRaster(byte[] raster, int width, int height, int dx, int dy)
    {
        // The background is white in every channel, alpha included.
        var blank = new byte[raster.Length];
        Array.Fill(blank, (byte)255);
        // Uncovered areas turn white and pixels shifted out of the frame are lost. Dot (1,1) moved
        // by (−1,−1) ends at (0,0).
        return Compose(blank, raster, width, height, dx, dy);
    }

    /// <summary>
    /// Масштабирование спрайта BGRA относительно точки (<paramref name="cx"/>,
    /// <paramref name="cy"/>) методом ближайшего соседа поверх подложки или белого фона.
    /// </summary>
    public static byte[] ScaleSprite(byte[] sprite, int width, int height, double cx, double cy, double factor, byte[]? under = null)
    {
        // The result is either a fresh white buffer the size of the sprite or a copy of the
        // underlay, so neither input is modified.
        byte[] result;
        if (under == null)
        {
            result = new byte[sprite.Length];
            Array.Fill(result, (byte)255);
        }
        else
        {
            result = (byte[])under.Clone();
        }
        // A factor that is not positive or not finite draws nothing and returns the background
        // unchanged.
        if (!(factor > 0) || !double.IsFinite(factor)) return result;
        for (var y = 0; y < height; y++)
        {
            // Maps each destination pixel centre back to the sprite. With centre 1.5 and factor 2,
            // destinations 0 and 1 map to 1.0 and 1.5 (both source 1), and destination 2 maps to
            // 2.0. One dot at (1,1) thus covers (0..1, 0..1), and because every destination pixel
            // is visited, enlarging leaves no gaps.
            var sy = (int)Math.Floor(cy + (y + 0.5 - cy) / factor);
            if (sy < 0 || sy >= height) continue;
            for (var x = 0; x < width; x++)
            {
                var sx = (int)Math.Floor(cx + (x + 0.5 - cx) / factor);
                if (sx < 0 || sx >= width) continue;
                var s = (sy * width + sx) * 4;
                // As in Compose, white source pixels are skipped and the rest darken by channel
                // minimum.
                if (sprite[s] == 255 && sprite[s + 1] == 255 && sprite[s + 2] == 255) continue;
                var p = (y * width + x) * 4;
                result[p] = Math.Min(result[p], sprite[s]);
                result[p + 1] = Math.Min(result[p + 1], sprite[s + 1]);
                result[p + 2] = Math.Min(result[p + 2], sprite[s + 2]);
                result[p + 3] = 255;
            }
        }
        return result;
    }

    /// <summary>Целочисленное увеличение растра BGRA повторением пикселей.</summary>
    public static byte[] Upscale(byte[] bgra, int width, int height, int factor)
    {
        // A factor of 1 or less returns the input array itself, not a copy.
        if (factor <= 1) return bgra;
        var scaledWidth = width * factor;
        // The output is width×factor by height×factor pixels.
        var result = new byte[scaledWidth * height * factor * 4];
        for (var y = 0; y < height; y++)
        {
            // Byte offset of the first output row that belongs to source row y.
            var row = y * factor * scaledWidth * 4;
            for (var x = 0; x < width; x++)
            {
                var source = (y * width + x) * 4;
                // Each source pixel is written factor times along the first output row of its
                // block.
                for (var i = 0; i < factor; i++)
                    Buffer.BlockCopy(bgra, source, result, row + (x * factor + i) * 4, 4);
            }
            // That row is then copied into the remaining factor−1 rows. A 4×3 raster at ×2 becomes
            // 8×6, and dot (1,1) fills (2..3, 2..3).
            for (var line = 1; line < factor; line++)
                Buffer.BlockCopy(result, row, result, row + line * scaledWidth * 4, scaledWidth * 4);
        }
        return result;
    }

    /// <summary>
    /// Уменьшенная копия растра BGRA в пределах <paramref name="maxWidth"/>×<paramref name="maxHeight"/>:
    /// усреднение по первому каналу с усилением контраста. Растр меньше пределов не меняется.
    /// </summary>
    public static (byte[] Bgra, int Width, int Height) Thumbnail(byte[] bgra, int width, int height, int maxWidth, int maxHeight)
    {
        // One ratio for both axes keeps the aspect. A raster already within the limits is returned
        // as the same array.
        var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        if (scale >= 1) return (bgra, width, height);
        // Each side is rounded and kept at least 1: 800×480 into 200×200 gives ratio 0.25 and a
        // 200×120 thumbnail.
        var thumbWidth = Math.Max(1, (int)Math.Round(width * scale));
        var thumbHeight = Math.Max(1, (int)Math.Round(height * scale));
        var result = new byte[thumbWidth * thumbHeight * 4];
        for (var ty = 0; ty < thumbHeight; ty++)
        {
            // Integer division splits the source rows into consecutive ranges that cover every
            // row. The Max keeps each range at least one row wide, so count is never zero.
            var y0 = ty * height / thumbHeight;
            var y1 = Math.Max(y0 + 1, (ty + 1) * height / thumbHeight);
            for (var tx = 0; tx < thumbWidth; tx++)
            {
                var x0 = tx * width / thumbWidth;
                var x1 = Math.Max(x0 + 1, (tx + 1) * width / thumbWidth);
                long sum = 0;
                var count = 0;
                for (var y = y0; y < y1; y++)
                {
                    for (var x = x0; x < x1; x++)
                    {
                        // Only the first byte of each pixel, blue in BGRA, is averaged, so the
                        // source is treated as grey.
                        sum += bgra[(y * width + x) * 4];
                        count++;
                    }
                }
                // The integer average is doubled and reduced by 255: 200 becomes 145, and any
                // average of 127 or less becomes 0. Light grey fades and darker marks turn solid
                // black.
                var value = count == 0 ? 255 : (int)Math.Clamp(sum / count * 2 - 255, 0, 255);
                var p = (ty * thumbWidth + tx) * 4;
                // The output is opaque grey, with B, G and R equal.
                result[p] = result[p + 1] = result[p + 2] = (byte)value;
                result[p + 3] = 255;
            }
        }
        return (result, thumbWidth, thumbHeight);
    }

    /// <summary>
    /// Rounds to the nearest multiple of step, halves away from zero, as a long before clamping to
    /// ±max.
    /// </summary>
    private static int Snap(double tenth, int step, int max)
        => (int)Math.Clamp((long)Math.Round(tenth / step, MidpointRounding.AwayFromZero) * step, -max, max);

    /// <summary>
    /// Таблица самопроверки геометрии редактора: нажатие, ожидание и факт.
    /// </summary>
    public static IReadOnlyList<SelfTestRow> SelfTest()
    {
        // Numbers are written with the invariant culture, so actual text matches expected text
        // whatever the system culture.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var rows = new List<SelfTestRow>();
        // Each row stores expected and actual text, which SelfTestRow.Pass compares ordinally.
        void Row(string group, string press, string delta, string expected, string actual)
            => rows.Add(new SelfTestRow(group, press, delta, expected, actual));
        string Pair((int, int) v)
            => string.Create(inv, $"{v.Item1},{v.Item2}");
        // Millimetres are formatted with ru-RU, so 1.5 prints as "1,5" and trailing zeros are
        // dropped.
        static string Describe((string, double) d)
            => d.Item1 + " " + d.Item2.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));

        // Fills all four channels, alpha included; the value 255 gives an opaque white raster.
        static byte[] Solid(int width, int height, byte value)
        {
            var buffer = new byte[width * height * 4];
            Array.Fill(buffer, value);
            return buffer;
        }
        // Sets only B, G and R, leaving alpha as it was filled.
        static void Paint(byte[] bgra, int width, int x, int y, byte value)
        {
            var p = ((y * width) + x) * 4;
            bgra[p] = bgra[p + 1] = bgra[p + 2] = value;
        }
        // Lists pixels whose blue byte is below 128 as "(x,y)" in row-major order, joined by ";".
        // An all-light raster gives an empty string.
        static string DarkAt(byte[] bgra, int width, int height)
        {
            var dark = new List<string>();
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (bgra[(y * width + x) * 4] < 128)
                        dark.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({x},{y})"));
            return string.Join(";", dark);
        }

        // Limits are 50 tenths for the whole label and 100 for an element. 1.62 mm is 16.2 tenths,
        // or 3.24 steps, which snaps to 15.
        Row("drag", "вся этикетка 0,0", "+1,5 мм; 0", "15,0", Pair(DragShift(0, 0, 1.5, 0, false, false, 50)));
        Row("drag", "вся этикетка 0,0", "+1,62 мм; 0", "15,0", Pair(DragShift(0, 0, 1.62, 0, false, false, 50)));
        Row("drag", "вся этикетка 0,0", "+1,76 мм; −0,2 мм", "20,0", Pair(DragShift(0, 0, 1.76, -0.2, false, false, 50)));
        Row("drag", "вся этикетка 0,0", "−1,25 мм; +1,25 мм (полшага)", "-15,15", Pair(DragShift(0, 0, -1.25, 1.25, false, false, 50)));
        Row("drag", "вся этикетка 0,0 + Ctrl", "+1,62 мм; −0,37 мм", "16,-4", Pair(DragShift(0, 0, 1.62, -0.37, true, false, 50)));
        Row("drag", "вся этикетка 0,0 + Shift", "+1,5 мм; +0,4 мм", "15,0", Pair(DragShift(0, 0, 1.5, 0.4, false, true, 50)));
        Row("drag", "вся этикетка 10,5 + Shift", "+0,4 мм; −1,5 мм", "10,-10", Pair(DragShift(10, 5, 0.4, -1.5, false, true, 50)));
        Row("drag", "вся этикетка 0,0", "+7 мм; −9 мм (за предел ±5 мм)", "50,-50", Pair(DragShift(0, 0, 7, -9, false, false, 50)));
        Row("drag", "элемент 0,0", "−12 мм; +3,3 мм (предел ±10 мм)", "-100,35", Pair(DragShift(0, 0, -12, 3.3, false, false, 100)));
        Row("drag", "элемент 3,0 (после Ctrl)", "+0,6 мм; 0", "10,0", Pair(DragShift(3, 0, 0.6, 0, false, false, 100)));
        // From −20,15: x becomes −17.6, which is −3.52 steps and snaps to −20; y becomes 12.4,
        // which is 2.48 steps and snaps to 10.
        Row("drag", "элемент −20,15", "+0,24 мм; −0,26 мм", "-20,10", Pair(DragShift(-20, 15, 0.24, -0.26, false, false, 100)));
        // Key rows check the step choice and clamping at both limits.
        Row("key", "→ на 0,0", "0,5 мм", "5,0", Pair(KeyShift(0, 0, 1, 0, false, false, 100)));
        Row("key", "Shift+↓ на 0,0", "2 мм", "0,20", Pair(KeyShift(0, 0, 0, 1, false, true, 100)));
        Row("key", "Ctrl+← на 0,0", "0,1 мм", "-1,0", Pair(KeyShift(0, 0, -1, 0, true, false, 100)));
        Row("key", "← на −48,0 (вся этикетка)", "0,5 мм, предел ±5 мм", "-50,0", Pair(KeyShift(-48, 0, -1, 0, false, false, 50)));
        // −95 minus a 20-tenth step is −115, clamped to −100.
        Row("key", "Shift+↑ на 0,−95", "2 мм, предел ±10 мм", "0,-100", Pair(KeyShift(0, -95, 0, -1, false, true, 100)));

        // Size rows step up and down against both limits.
        var size = StepSize(100, 1, 50, 150, 5);
        Row("size", "номер 100 % + колесо", "+1 шаг", "105", size.ToString(inv));
        size = StepSize(150, 1, 50, 150, 5);
        Row("size", "номер 150 % + PageUp", "+1 шаг (предел)", "150", size.ToString(inv));
        size = StepSize(70, -1, 70, 150, 5);
        Row("size", "дата 70 % + PageDown", "−1 шаг (предел)", "70", size.ToString(inv));
        size = StepSize(110, 1, 80, 110, 1);
        Row("size", "вся этикетка 110 % + «+»", "+1 % (предел)", "110", size.ToString(inv));
        size = StepSize(80, -1, 80, 110, 1);
        Row("size", "вся этикетка 80 % + «−»", "−1 % (предел)", "80", size.ToString(inv));
        // QR sizes are step counts and may go negative; −4..6 is also the range used for the
        // handle rows below.
        size = StepSize(0, 1, -4, 6, 1);
        Row("size", "QR 0 ступеней + колесо", "+1 ступень", "1", size.ToString(inv));

        // Sizes snap to multiples of 5 around the 100 identity.
        size = ResizeFromHandle(100, 0, 0, 10, 0, 11, 0, 50, 150, 5, 100);
        Row("handle", "номер 100 %, ручка (10,0) от центра (0,0)", "→ (11,0)", "110", size.ToString(inv));
        size = ResizeFromHandle(100, 0, 0, 10, 0, 12.4, 0, 50, 150, 5, 100);
        Row("handle", "номер 100 %, ручка (10,0)", "→ (12,4;0)", "125", size.ToString(inv));
        size = ResizeFromHandle(110, 0, 0, 3, 4, 6, 8, 50, 150, 5, 100);
        Row("handle", "номер 110 %, ручка (3,4)", "→ (6,8) (предел 150 %)", "150", size.ToString(inv));
        // The handle distance goes from √73 to 0.75×√73, so 100 becomes 75.
        size = ResizeFromHandle(100, 0, 0, -8, -3, -6, -2.25, 70, 150, 5, 100);
        Row("handle", "дата 100 %, ручка (−8,−3)", "→ (−6,−2,25)", "75", size.ToString(inv));
        // Повёрнутая на 90° дата: важно только расстояние ручки от центра.
        var rotatedStart = ResizeFromHandle(100, 20, 10, 30, 13, 32, 13.6, 70, 150, 5, 100);
        var rotatedNow = ResizeFromHandle(100, 20, 10, 23, 20, 23.6, 22, 70, 150, 5, 100);
        Row("handle", "дата сбоку: ручка повёрнута на 90°", "то же |p − c|", rotatedStart.ToString(inv), rotatedNow.ToString(inv));
        // Ручка в самом центре: размер не меняется.
        size = ResizeFromHandle(105, 5, 5, 5, 5, 9, 9, 50, 150, 5, 100);
        Row("handle", "ручка на самом центре", "любое", "105", size.ToString(inv));
        // 0.25×1.5=0.375 is exactly one 0.125 mm step more.
        size = ResizeQrFromHandle(0, 0.25, 0, 0, 10, 10, 15, 15, -4, 6);
        Row("handle", "QR 0 ступеней, модуль 0,25 мм", "сторона ×1,5", "1", size.ToString(inv));
        size = ResizeQrFromHandle(1, 0.375, 0, 0, 10, 0, 5, 0, -4, 6);
        Row("handle", "QR +1 ступень, модуль 0,375 мм", "сторона ×0,5", "-1", size.ToString(inv));
        // 0.25×6=1.5 mm is 10 steps more, clamped to 6.
        size = ResizeQrFromHandle(0, 0.25, 0, 0, 1, 0, 6, 0, -4, 6);
        Row("handle", "QR 0 ступеней, модуль 0,25 мм", "сторона ×6 (предел)", "6", size.ToString(inv));

        // Date is nested inside number, and site is a thin strip below number.
        var hits = new[]
        {
            new HitBox("number", 10, 10, 200, 120),
            new HitBox("date", 150, 20, 40, 100),
            new HitBox("site", 10, 140, 200, 6)
        };
        // Дата лежит внутри номера: меньший бокс выигрывает.
        Row("hit", "щелчок (160,50) — дата внутри номера", "—", "date", HitTest(hits, 160, 50, 32) ?? "none");
        Row("hit", "щелчок (50,50)", "—", "number", HitTest(hits, 50, 50, 32) ?? "none");
        // Тонкая надпись получает зону не меньше минимальной.
        Row("hit", "щелчок (100,157) — надпись 6 epx, зона 32", "—", "site", HitTest(hits, 100, 157, 32) ?? "none");
        Row("hit", "щелчок (100,170) — мимо", "—", "none", HitTest(hits, 100, 170, 32) ?? "none");
        // (209,131) is within 16 epx of the se corner only.
        Row("hit", "ручка (209,131) у угла (210,130)", "зона 32", "se", HitHandle(10, 10, 200, 120, 209, 131, 32) ?? "none");
        Row("hit", "ручка (12,25) у угла (10,10)", "зона 32", "nw", HitHandle(10, 10, 200, 120, 12, 25, 32) ?? "none");
        // (40,40) is 30 epx from the nw corner on each axis, outside its 16 epx half-zone.
        Row("hit", "ручка (40,40)", "зона 32", "none", HitHandle(10, 10, 200, 120, 40, 40, 32) ?? "none");
        // 3²+2²=13 is below 16, a click; 3²+3²=18 is not.
        Row("hit", "нажатие с движением 3;2 epx", "щелчок < 4 epx", "click", IsClick(3, 2) ? "click" : "drag");
        Row("hit", "нажатие с движением 3;3 epx", "щелчок < 4 epx", "drag", IsClick(3, 3) ? "click" : "drag");

        // Rows check the whole-pixel case at 100 % and 125 %, and the fractional case for a raster
        // larger than the view.
        var fit = Fit(600, 330, 344, 200, 1.0, 18);
        Row("fit", "холст 600×330 epx, растр 344×200, 100 %", "поле 18 epx", "1;1;128;65", string.Create(inv, $"{fit.Scale:0.###};{fit.PixelFactor};{fit.Left:0.###};{fit.Top:0.###}"));
        var fitScaled = Fit(600, 330, 344, 200, 1.25, 18);
        // Invariant output is converted to decimal commas to match the expected text.
        Row("fit", "то же, 125 %", "целое число пикселей на точку", "0,8;1;162,4;84,8", string.Create(inv, $"{fitScaled.Scale:0.###};{fitScaled.PixelFactor};{fitScaled.Left:0.###};{fitScaled.Top:0.###}").Replace('.', ','));
        var fitHalf = Fit(500, 300, 800, 480, 1.0, 10);
        Row("fit", "холст 500×300, растр 800×480 (крупнее холста)", "Uniform", "0,583;0", string.Create(inv, $"{fitHalf.Scale:0.###};{fitHalf.PixelFactor}").Replace('.', ','));
        var (dotX, dotY) = fit.ToDots(fit.ToEpx(100, 50).X, fit.ToEpx(100, 50).Y);
        Row("fit", "точка растра (100,50) → epx → растр", "туда и обратно", "100;50", string.Create(inv, $"{dotX:0.###};{dotY:0.###}"));

        // With 180° rotation the stored and shown values differ only by sign, in both directions.
        Row("frame", "вправо на 1,5 мм при 180°", "показано +15", "-15", FrameStored(15, true).ToString(inv));
        Row("frame", "хранится −15 при 180°", "показ", "15", FrameShown(-15, true).ToString(inv));
        Row("frame", "вправо на 1,5 мм без поворота", "показано +15", "15", FrameStored(15, false).ToString(inv));
        Row("frame", "описание −15 по горизонтали", "—", "left 1,5", Describe(DescribeShift(-15, true)));
        Row("frame", "описание 20 по вертикали", "—", "down 2", Describe(DescribeShift(20, false)));
        Row("frame", "описание 0", "—", "none 0", Describe(DescribeShift(0, false)));

        var labelMm = new RectangleF(0, 0, 43, 25);
        var number = new StopElement("number", new RectangleF(10, 10, 5, 5), new RectangleF(10, 10, 5, 5), false, 0, 0, 100);
        // Labels are 43×25 mm at 8 dots per mm.
        var edge = ResolveStop(new[] { number }, "number", 300, 0, labelMm, 8f);
        Row("stop", "номер (10..15 мм) тянут вправо на 37,5 мм", "край 43 мм", "224;0;edge", string.Create(inv, $"{edge.DxDots};{edge.DyDots};{edge.Clamp}"));
        var free = ResolveStop(new[] { number }, "number", 40, -16, labelMm, 8f);
        Row("stop", "номер тянут на +5 мм; −2 мм", "без упора", "40;-16;-", string.Create(inv, $"{free.DxDots};{free.DyDots};{free.Clamp ?? "-"}"));
        var qr = new StopElement("qr", new RectangleF(28, 5, 12, 12), new RectangleF(28, 5, 12, 12), false, 0, 0, 0);
        // A 10..15 mm number moved 160 dots (20 mm) toward a QR at 28..40 mm is expected at 104
        // dots. That is 13 mm, which stops its right edge at 28 mm with reason qr.
        var toQr = ResolveStop(new[] { number, qr }, "number", 160, 0, labelMm, 8f);
        Row("stop", "номер (10..15 мм) тянут вправо на 20 мм к QR (28..40 мм)", "зона QR", "104;0;qr", string.Create(inv, $"{toQr.DxDots};{toQr.DyDots};{toQr.Clamp}"));
        // −104 dots at 8 per mm is exactly −130 tenths, so truncation leaves it unchanged.
        Row("stop", "упор 223 точки → десятые мм, шаг 0,5 мм", "к нулю", "275", StopToTenth(223, 8f, 5).ToString(inv));
        Row("stop", "упор −104 точки → десятые мм, шаг 0,1 мм", "к нулю", "-130", StopToTenth(-104, 8f, 1).ToString(inv));
        Row("stop", "1,5 мм → точки «Быстрой»", "8 на мм", "12", TenthToDots(15, 8f).ToString(inv));
        // At 7.992126 dots per mm, 1.5 mm is about 11.99 dots, which rounds to 12.
        Row("stop", "1,5 мм → точки 203 dpi", "округление от нуля", "12", TenthToDots(15, 7.992126f).ToString(inv));

        // A 4×3 white raster with one black dot at (1,1) feeds all the raster rows.
        var blank = Solid(4, 3, 255);
        var sprite = Solid(4, 3, 255);
        Paint(sprite, 4, 1, 1, 0);
        var composed = Compose(blank, sprite, 4, 3, 2, 1);
        Row("sprite", "точка (1,1) спрайта", "сдвиг (2,1)", "(3,2)", DarkAt(composed, 4, 3));
        var shifted = ShiftRaster(sprite, 4, 3, -1, -1);
        Row("sprite", "растр с точкой (1,1)", "сдвиг (−1,−1)", "(0,0)", DarkAt(shifted, 4, 3));
        // Scaling ×2 about (1.5,1.5) spreads the dot over a 2×2 block at the top-left.
        var scaled = ScaleSprite(sprite, 4, 3, 1.5, 1.5, 2);
        Row("sprite", "точка (1,1) ×2 от центра (1,5;1,5)", "ближайший сосед", "(0,0);(1,0);(0,1);(1,1)", DarkAt(scaled, 4, 3));
        var upscaled = Upscale(sprite, 4, 3, 2);
        Row("sprite", "растр 4×3 ×2", "целое увеличение", "(2,2);(3,2);(2,3);(3,3)", DarkAt(upscaled, 8, 6));
        return rows;
    }

    /// <summary>Строка самопроверки: группа, нажатие, сдвиг, ожидание, факт, совпадение.</summary>
    public sealed record SelfTestRow(string Group, string Press, string Delta, string Expected, string Actual)
    {
        public bool Pass => string.Equals(Expected, Actual, StringComparison.Ordinal);
    }
}
