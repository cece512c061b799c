/*
 * Holds the records the label print service passes around: per-variant summaries, printer page
 * geometry, and the layout editor's model. A layout element keeps its auto shape and computes,
 * then caches, one shape per width key on demand. An edit records an element's dot and unit
 * offsets at one width key, and an edit outcome gathers the applied elements, clamp rectangle and
 * unit scales.
 */
using System.Drawing;
using System.Drawing.Printing;
using pridevio.Models;

namespace pridevio.Services;

/// <summary>ラベル印刷。</summary>
public sealed partial class PrintService
{
    /// <summary>プリンタ名・解像度・余白。</summary>
    internal sealed record PrinterPageInfo(
        string PrinterName,
        float Dpi,
        float MarginX,
        float MarginY,
        string Source);

    /// <summary>レイアウトエディタの図形（矩形・状態・ゆとり）。</summary>
    private readonly record struct SceneShape(
        RectangleF Rect, object State, float Pad = 0);

    /// <summary>番号のフォントサイズと描画領域。</summary>
    private readonly record struct NumberPlace(float FontSize, RectangleF Rect);

    /// <summary>レイアウトエディタの 1 要素。幅ごとの図形をキャッシュする。</summary>
    private sealed class SceneElement
    {
        /// <summary>
        /// Optional; when it is null, every width other than the seeded one resolves to null.
        /// </summary>
        private readonly Func<int, SceneShape?>? _sizer;
        /// <summary>幅ごとの図形（<c>size</c> キー）。</summary>
        private readonly Dictionary<int, SceneShape?> _shapes = new();

        public SceneElement(LabelElement id, SceneShape auto, Func<int, SceneShape?>? sizer)
        {
            Id = id;
            Auto = auto;
            _sizer = sizer;
            // Seeding the cache with the auto shape means ShapeAt(id.IdentitySize) returns Auto
            // without calling the sizer.
            _shapes[id.IdentitySize] = auto;
        }

        public LabelElement Id { get; }

        /// <summary>オートの図形。</summary>
        public SceneShape Auto { get; }

        /// <summary>幅 <paramref name="size"/> 向けの図形（<c>size</c> キー）。
        /// キャッシュに無ければ作成し、結果（<c>null</c> を含む）をキャッシュへ取り込む。</summary>
        public SceneShape? ShapeAt(int size)
        {
            // A cached null also counts as a hit. So a width the sizer could not shape is never
            // retried: the first ShapeAt(300) calls the sizer, and every later ShapeAt(300)
            // returns that stored result.
            if (_shapes.TryGetValue(size, out var cached))
            {
                return cached;
            }
            // With no sizer this yields null, which is cached like any other result.
            cached = _sizer?.Invoke(size);
            _shapes[size] = cached;
            return cached;
        }
    }

    /// <summary>1要素の移動分。<c>Size</c> がその編集を当てた幅キー。</summary>
    private readonly record struct SceneEdit(
        int Size,
        int DxDots,
        int DyDots,
        float Dx,
        float Dy,
        SceneShape Shape)
    {
        /// <summary>描画がオートから動いたか。</summary>
        public bool Shifted => DxDots != 0 || DyDots != 0;
    }

    /// <summary>反映の結果。</summary>
    internal sealed partial record EditOutcome(
        LabelVariantKey Variant,
        int Applied,
        string? Clamp,
        string? Skip,
        IReadOnlyList<EditedElement> Elements,
        RectangleF ClampRect,
        float UnitsPerMm,
        float DevicePerUnit,
        int? QrModuleDots)
    {
        /// <summary>キーごとの領域。</summary>
        public IReadOnlyDictionary<string, RectangleF> Inks { get; init; }
    }
}
