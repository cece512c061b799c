/*
 * Holds one immutable layout calibration: a whole-card frame, the printer it was measured on, and
 * per-variant element edits stored under LabelEditKey strings in the order they were added. Each
 * With method returns the same instance when nothing changes and otherwise a new set. WithEdit
 * copies the dictionary before changing it, while WithFrame and WithoutEdits build on the existing
 * one or a fresh one. Create is the entry point for stored data and returns the shared Empty for
 * an identity frame with no edits. LabelVariantKey names the 28 layout variants that edit keys
 * refer to.
 */
namespace pridevio.Models;

public sealed class LabelSet
{
    /// <summary>
    /// Kept in insertion order so TrimOldest can drop from index 0. WithFrame passes this same
    /// dictionary to the set it returns, so it is not changed after construction.
    /// </summary>
    private readonly OrderedDictionary<string, ElementEdit> _edits;

    /// <param name="frame">designer 卡片坐标,整组一份(不按版式)</param>
    /// <param name="printerName">以后印到哪台打印机。标定对象是它所印出来那台机器</param>
    /// <param name="edits">局部覆盖,已按元素归一(键见 <see cref="LabelEditKey"/>)</param>
    private LabelSet(LabelFrame frame, string? printerName, OrderedDictionary<string, ElementEdit> edits)
    {
        Frame = frame;
        // 身份卡片不挂打印机名
        PrinterName = frame.IsIdentity ? null : NormalizePrinterName(printerName);
        _edits = edits;
        Edits = new System.Collections.ObjectModel.ReadOnlyDictionary<string, ElementEdit>(edits);
    }

    public static LabelSet Empty { get; } =
        new(LabelFrame.Identity, null, new OrderedDictionary<string, ElementEdit>(StringComparer.Ordinal));

    public LabelFrame Frame { get; }

    /// <summary><see cref="Frame"/> 在哪台打印机上标出来的;身份卡片恒为 null。</summary>
    public string? PrinterName { get; }

    public IReadOnlyDictionary<string, ElementEdit> Edits { get; }

    public bool HasFrame => !Frame.IsIdentity;
    public bool HasEdits => _edits.Count > 0;

    public bool IsEmpty => !HasFrame && !HasEdits;

    /// <summary>
    /// Builds the string key for the pair and looks it up. It does not check Allows, so any edit
    /// stored under that key is returned.
    /// </summary>
    public ElementEdit? FindEdit(LabelVariantKey variant, LabelElement element)
        => _edits.TryGetValue(LabelEditKey.Of(variant, element), out var edit) ? edit : null;

    /// <summary>这一版式有没有局部覆盖:只认此版式允许的元素。</summary>
    public bool HasEditsFor(LabelVariantKey variant)
    {
        // Returns early so no keys are built for a set with no edits.
        if (_edits.Count == 0)
        {
            return false;
        }
        // For noqr.free.row only the number, date and site keys are probed, so a qr entry stored
        // for that variant is ignored.
        foreach (var element in LabelElement.Known)
        {
            if (variant.Allows(element) && _edits.ContainsKey(LabelEditKey.Of(variant, element)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>当前装着的标定是不是另一台机器的:Frame 跟着打印机跑,跑偏了就应提醒重标定。</summary>
    public bool IsFrameForOtherPrinter(string? currentPrinter)
        => HasFrame && PrinterName != null && !string.Equals(PrinterName.Trim(), (currentPrinter ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>两套标定的修正项是不是一样。designer 卡片坐标不参与比较。</summary>
    public static bool SameEdits(LabelSet? a, LabelSet? b)
    {
        // Null counts as Empty, so SameEdits(null, Empty) is true.
        var left = (a ?? Empty).Edits;
        var right = (b ?? Empty).Edits;
        // Equal counts, plus every left key found in right with an equal value, prove the maps are
        // equal. Record equality compares dx, dy and size, and insertion order is ignored.
        if (left.Count != right.Count)
        {
            return false;
        }
        foreach (var (key, edit) in left)
        {
            if (!right.TryGetValue(key, out var other) || other != edit)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Keeps the current printer name. The constructor drops it if the new frame is identity.
    /// </summary>
    public LabelSet WithFrame(LabelFrame frame)
        => WithFrame(frame, PrinterName);

    public LabelSet WithFrame(LabelFrame frame, string? printerName)
    {
        // Normalizes the name the same way the constructor does, so the comparison sees the name
        // the new set would hold. A whitespace-only name becomes null.
        var name = frame.IsIdentity ? null : NormalizePrinterName(printerName);
        // Returns this when the frame (by record value) and the name are both unchanged.
        return frame == Frame && string.Equals(name, PrinterName, StringComparison.Ordinal)
            ? this
            : new LabelSet(frame, name, _edits);
    }

    public LabelSet WithEdit(LabelVariantKey variant, LabelElement element, ElementEdit? edit)
    {
        var key = LabelEditKey.Of(variant, element);
        // A null edit and an element the variant does not allow, such as qr on a noqr variant,
        // both mean removing the entry.
        var normalized = edit is null || !variant.Allows(element)
            ? null
            : element.Normalize(edit.DxTenthMm, edit.DyTenthMm, edit.Size);
        // An edit that normalizes to the element's identity, such as number 0,0,102 rounding to
        // 100, is stored as absent. Identity entries therefore never take up any of the 64 slots.
        if (normalized is not null && element.IsIdentity(normalized))
        {
            normalized = null;
        }
        // current is null when the key is absent. An unchanged value, or removing a key that is
        // not there, returns this.
        _edits.TryGetValue(key, out var current);
        if (current == normalized)
        {
            return this;
        }
        // Works on a copy so this set keeps its own entries.
        var items = new OrderedDictionary<string, ElementEdit>(_edits, StringComparer.Ordinal);
        // Removing and then adding moves a re-edited key to the end. The 64-entry cap then drops
        // the least recently changed entries first.
        items.Remove(key);
        if (normalized is not null)
        {
            items.Add(key, normalized);
        }
        TrimOldest(items, 64);
        return new LabelSet(Frame, PrinterName, items);
    }

    public LabelSet WithoutEdits()
        => _edits.Count == 0
            ? this
            : new LabelSet(Frame, PrinterName, new OrderedDictionary<string, ElementEdit>(StringComparer.Ordinal));

    // 空集有且只有一份:身份卡片且无局部覆盖时返回 Empty。
    internal static LabelSet Create(LabelFrame frame, string? printerName, OrderedDictionary<string, ElementEdit> edits)
    {
        // 外部传进来再多的局部覆盖也截到 64 条
        TrimOldest(edits, 64);
        // The trimmed dictionary itself, not a copy, becomes the new set's store. The constructor
        // still normalizes printerName, or drops it for an identity frame.
        return frame.IsIdentity && edits.Count == 0 ? Empty : new LabelSet(frame, printerName, edits);
    }

    // 空白或超过 260 字的打印机名视为没有
    internal static string? NormalizePrinterName(string? name)
        => string.IsNullOrWhiteSpace(name) || name.Length > 260 ? null : name;

    // 超出条数上限时最旧的先丢(键按加入顺序)
    internal static void TrimOldest<TValue>(OrderedDictionary<string, TValue> items, int max)
    {
        // Removing index 0 repeatedly keeps the newest max entries. With 66 entries and a max of
        // 64, the first two added are dropped.
        while (items.Count > max)
        {
            items.RemoveAt(0);
        }
    }
}

public readonly record struct LabelVariantKey : IEquatable<LabelVariantKey>
{
    public const string QrNone = "noqr";
    public const string QrCorner = "corner";
    public const string QrStack = "stack";
    public const string QrLegacy = "old";
    public const string NumberFree = "free";
    public const string NumberAbove = "above";
    public const string NumberBeside = "beside";
    public const string DateNone = "none";
    public const string DateSide = "side";
    public const string DateRow = "row";
    public const string DateRows2 = "rows2";

    /// <summary>
    /// The word order in these arrays fixes the order of All.
    /// </summary>
    private static readonly string[] s_qrWords = [QrNone, QrCorner, QrStack, QrLegacy];
    private static readonly string[] s_numberWords = [NumberFree, NumberAbove, NumberBeside];
    private static readonly string[] s_dateWords = [DateNone, DateSide, DateRow, DateRows2];

    /// <summary>28 种,固定顺序:先 noqr/free 配日期四态,
    /// 再其余三种二维码 × 两种位号 × 日期四态。</summary>
    public static IReadOnlyList<LabelVariantKey> All { get; } = BuildAll();

    /// <param name="Qr">corner/stack/old/noqr 四值互斥</param>
    /// <param name="Number">free/above/beside 三值互斥</param>
    /// <param name="Date">none/side/row/rows2 四值互斥</param>
    public LabelVariantKey(string Qr, string Number, string Date)
    {
        this.Qr = Qr;
        this.Number = Number;
        this.Date = Date;
    }

    public string Qr { get; init; }
    public string Number { get; init; }
    public string Date { get; init; }

    public bool HasQr => !string.Equals(Qr, QrNone, StringComparison.Ordinal);
    public bool HasDate => !string.Equals(Date, DateNone, StringComparison.Ordinal);

    /// <summary>
    /// corner.above.row and noqr.free.none are known; corner.free.row and noqr.beside.none are not.
    /// All holds exactly the 28 known keys.
    /// </summary>
    public bool IsKnown
        => s_qrWords.Contains(Qr, StringComparer.Ordinal)
           && s_numberWords.Contains(Number, StringComparer.Ordinal)
           && s_dateWords.Contains(Date, StringComparer.Ordinal)
           // 有二维码时位号不能是 free,无二维码时必须是 free
           && HasQr != string.Equals(Number, NumberFree, StringComparison.Ordinal);

    /// <summary>
    /// Number and Site are always allowed. Qr needs a word other than noqr, and Date a word other
    /// than none. Elements are compared by reference against LabelElement's fixed instances.
    /// </summary>
    public bool Allows(LabelElement element)
        => !ReferenceEquals(element, LabelElement.Qr) && !ReferenceEquals(element, LabelElement.Date)
            || (ReferenceEquals(element, LabelElement.Qr) ? HasQr : HasDate);

    public static bool TryParse(string? text, out LabelVariantKey key)
    {
        key = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Only the shape is checked. Three dot-separated words pass even when IsKnown is false, as
        // with stack.free.row.
        var parts = text.Split('.');
        if (parts.Length != 3 || !parts.All(LabelEditKey.IsWord))
        {
            return false;
        }
        key = new LabelVariantKey(parts[0], parts[1], parts[2]);
        return true;
    }

    /// <summary>
    /// This text is what TryParse reads and is the variant half of a LabelEditKey.
    /// </summary>
    public override string ToString() => Qr + "." + Number + "." + Date;

    public void Deconstruct(out string Qr, out string Number, out string Date)
    {
        Qr = this.Qr;
        Number = this.Number;
        Date = this.Date;
    }

    /// <summary>
    /// Yields 4 + 3 × 2 × 4 = 28 keys.
    /// </summary>
    private static LabelVariantKey[] BuildAll()
    {
        var list = new List<LabelVariantKey>(28);
        foreach (var date in s_dateWords)
        {
            list.Add(new LabelVariantKey(QrNone, NumberFree, date));
        }
        foreach (var qr in s_qrWords.Where(q => q != QrNone))
        {
            foreach (var number in s_numberWords.Where(n => n != NumberFree))
            {
                foreach (var date in s_dateWords)
                {
                    list.Add(new LabelVariantKey(qr, number, date));
                }
            }
        }
        return [.. list];
    }
}
