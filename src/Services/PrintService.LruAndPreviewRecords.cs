/*
 * Holds a small cache that evicts the least recently used entry, plus the immutable input and
 * output records for one label preview. LruCache pairs a dictionary from key to linked-list node
 * with a list whose head is the most recently used entry and whose tail is evicted next, both
 * guarded by one lock. TryGet moves a hit to the head, while TryPeek reads without reordering.
 * When t_cacheReadOnly is set, TryGet acts as TryPeek and Set stores nothing. LabelPreviewRequest
 * bundles every setting a preview needs, and LabelPreviewResult returns pixels, element frames,
 * warnings and init-only diagnostics.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using pridevio.Models;

namespace pridevio.Services;

public sealed partial class PrintService
{
    private sealed partial class LruCache<TKey, TValue>
    {
        /// <summary>
        /// Each node is shared with _map, so finding, moving and removing an entry never needs a
        /// list search.
        /// </summary>
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new();
        /// <summary>
        /// Guards both _map and _order, which must stay in step: every key in _map points to
        /// exactly one node in _order.
        /// </summary>
        private readonly object _gate = new();

        public LruCache(int capacity)
        {
            // A zero or negative capacity becomes 1, so Set always keeps at least the newest
            // entry; for example, a capacity of 0 still holds one item.
            _capacity = Math.Max(1, capacity);
            _map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        }

        public bool TryGet(TKey key, out TValue value)
        {
            // In read-only mode a read must not change recency order, so the lookup goes through
            // TryPeek instead.
            if (t_cacheReadOnly)
                return TryPeek(key, out value);
            lock (_gate)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // Unlinking the found node and relinking it at the head reuses it without a
                    // new allocation, so the stored node in _map stays valid.
                    _order.Remove(node);
                    _order.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
            }
            // The miss path returns false with the type's default value.
            value = default!;
            return false;
        }

        /// <summary>
        /// Like TryGet but does NOT promote recency. Use for preview StorageCache so the 100+ manifest rows
        /// can't evict the (~10) droplist groups and flush the RasterCache via key cascade.
        /// </summary>
        public bool TryPeek(TKey key, out TValue value)
        {
            lock (_gate)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    value = node.Value.Value;
                    return true;
                }
            }
            value = default!;
            return false;
        }

        public void Set(TKey key, TValue value)
        {
            if (t_cacheReadOnly) return;
            // A NaN key (or any key whose Equals is not reflexive) can never be found again by Dictionary.Remove
            // below, so caching it would permanently leak a +1 slot in _capacity. Skip it instead.
            if (!EqualityComparer<TKey>.Default.Equals(key, key)) return;
            lock (_gate)
            {
                // Replacing an existing key frees its old slot, so nothing is evicted. Only a new
                // key arriving at full capacity forces an eviction.
                if (_map.Remove(key, out var existing))
                    _order.Remove(existing);
                else if (_map.Count >= _capacity)
                {
                    // With capacity 2 holding A at the head and B at the tail, Set(C) evicts B and
                    // leaves C, A.
                    var last = _order.Last;
                    if (last != null)
                    {
                        _order.RemoveLast();
                        // The evicted key is read from the node itself, so _map drops exactly the
                        // entry that left the list.
                        _map.Remove(last.Value.Key);
                    }
                }
                // AddFirst returns the new node, and storing it in _map lets later reads relink it
                // directly.
                _map[key] = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
            }
        }

        public void Clear()
        {
            // Both collections are cleared under the lock so no reader sees a map entry whose node
            // is gone.
            lock (_gate)
            {
                _map.Clear();
                _order.Clear();
            }
        }
    }

    /// <summary>Everything a preview/print run needs. Immutable → safe to hand to a background thread.</summary>
    internal sealed record LabelPreviewRequest(
        string Number,
        string? QrPayload,
        bool PrintDate,
        DateTime AcceptedAt,
        ProfileType Profile,
        int WidthMm,
        int HeightMm,
        bool Landscape,
        bool Rotate180,
        int Density,
        PrintSpeedMode Mode,
        LabelSet? Draft,
        string? HiddenElement,
        string? OnlyElement,
        float GdiDpi,
        float MarginX = 0f,
        float MarginY = 0f);

    internal sealed partial record LabelPreviewResult(
        int WidthDots,
        int HeightDots,
        byte[] Bgra, // WinUI-ready: top-down BGRA8, premultiplied. Always allocated fresh → caller owns it.
        string VariantKey,
        IReadOnlyList<PreviewElement> Elements,
        RectangleF FrameMm, // union of all element frames — the selection hit area must match what we draw, not the bitmap
        IReadOnlyList<string> Warnings,
        bool QrDrawn)
    {
        // ---- diagnostics (HITTRACE(finish::diag)) ----
        public float DotsPerMm { get; init; }
        public PointF PaperOrigin { get; init; }        // paper (0,0) in render-bitmap dot space
        public bool Approximate { get; init; }          // true = legacy EMF fallback (dots are a /6 approximation)
        public float Dpi { get; init; }                 // dpiX
        /// <summary>
        /// Defaults to FullScalePercent unless the creator sets it in an initializer.
        /// </summary>
        public int FrameScale { get; init; } = FullScalePercent; // area-representative factor used for cached frames
        public string? FrameSkip { get; init; }         // why one element kind never got a cache entry this run (or null)
        public string? FrameQr { get; init; }           // QR branch-gate summary, clamped- vs raw-derived side by side
        public string? FrameClamp { get; init; }        // Math.Clamp activity on raw vs effective QR geometry for the surviving key
        public int EditsApplied { get; set; }          // how many edits landed (out-of-range edits are dropped)
        public string? EditClamp { get; set; }         // per-edit clamped-vs-proposed comparison (out-of-range handling)
        public string? EditSkip { get; set; }          // why an edit producing identical dots was not absorbed into variantKey
        public double ElapsedMs { get; set; }
        // ---- visible-ink bounds ----
        // The matching surface for hit-checking. The Image frames above are the registration rectangles
        // the printer expanded, not the drawn glyphs. These carry the elements' SourceRect.
        public RectangleF? NumberOnlyInkMm { get; set; } // number-only pass only
        public RectangleF? MarkInkMm { get; set; }       // mark pass only
    }
}
