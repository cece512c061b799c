/*
 * Defines the four fixed layout elements, each with its own size range, step and identity size.
 * Normalize turns raw offsets and sizes into clamped, step-aligned ElementEdit values.
 * LabelSet.WithEdit calls Normalize and then IsIdentity to decide whether an edit is kept or
 * removed.
 */
namespace pridevio.Models;

/// <summary>
/// 四个固定的排版元素;相等按引用判定。
/// 元素名("number"/"qr"/"date"/"site")是局部覆盖键的一部分,改动会使已存的键失效。
/// </summary>
public sealed class LabelElement
{
    public static readonly LabelElement Number = new("number", 50, 150, 5, 100);

    /// <summary>
    /// Qr size counts single steps from -4 to 6 around 0, not around 100.
    /// </summary>
    public static readonly LabelElement Qr = new("qr", -4, 6, 1, 0);

    public static readonly LabelElement Date = new("date", 70, 150, 5, 100);

    public static readonly LabelElement Site = new("site", 70, 150, 5, 100);

    public static IReadOnlyList<LabelElement> Known { get; } = [Number, Qr, Date, Site];

    private LabelElement(string name, int minSize, int maxSize, int sizeStep, int identitySize)
    {
        Name = name;
        MinSize = minSize;
        MaxSize = maxSize;
        SizeStep = sizeStep;
        IdentitySize = identitySize;
        // Each element builds its own 0,0,identitySize edit here.
        Identity = ElementEdit.Create(0, 0, identitySize);
    }

    /// <summary>持久化键:编辑文件按这些字面建立。</summary>
    public string Name { get; }

    public int MinSize { get; }
    public int MaxSize { get; }
    public int SizeStep { get; }

    public int IdentitySize { get; }

    /// <summary>不做任何调整的身份项。</summary>
    public ElementEdit Identity { get; }

    public static LabelElement? Find(string? name)
    {
        foreach (var element in Known)
        {
            if (string.Equals(element.Name, name, StringComparison.Ordinal))
            {
                return element;
            }
        }
        return null;
    }

    public bool IsIdentity(ElementEdit edit) => edit.DxTenthMm == 0 && edit.DyTenthMm == 0 && edit.Size == IdentitySize;

    public ElementEdit Normalize(long dxTenthMm, long dyTenthMm, long size)
    {
        // Offsets clamp to ±100 tenths, that is ±10 mm, for every element.
        var dx = (int)Math.Clamp(dxTenthMm, -100L, 100L);
        var dy = (int)Math.Clamp(dyTenthMm, -100L, 100L);
        // Size is clamped first, then snapped to the nearest multiple of SizeStep away from
        // IdentitySize, with halves rounded away from zero. For number, 103 gives 0.6 → 1 step →
        // 105, and 72 gives -5.6 → -6 → 70. A qr size of 9 clamps to 6.
        var steps = (long)Math.Round((double)(Math.Clamp(size, MinSize, MaxSize) - IdentitySize) / SizeStep, MidpointRounding.AwayFromZero);
        // The second clamp keeps the snapped value inside MinSize..MaxSize.
        var value = Math.Clamp(IdentitySize + steps * SizeStep, MinSize, MaxSize);
        return ElementEdit.Create(dx, dy, (int)value);
    }

    public override string ToString() => Name;
}
