/*
 * Holds the immutable value records for one element's edit and for the whole-card frame, both
 * written and read as invariant-culture a,b,c text. Record value equality is what LabelSet uses to
 * detect unchanged edits and frames. ElementEdit values are built through Create by LabelElement.
 * LabelFrame.Create and TryParse clamp their input and return the shared Identity for zero offsets
 * at 100 percent.
 */
using System.Globalization;

namespace pridevio.Models;

/// <summary>
/// 一个打印元素的局部排版覆盖(不可变)。
/// 偏移以 0.1 mm 计,归一后每轴不超过 ±10 mm。
/// </summary>
public sealed record ElementEdit
{
	private ElementEdit(int dxTenthMm, int dyTenthMm, int size)
	{
		DxTenthMm = dxTenthMm;
		DyTenthMm = dyTenthMm;
		Size = size;
	}

	public int DxTenthMm { get; }
	public int DyTenthMm { get; }

	/// <summary>尺寸;范围与步长由所属元素决定,二维码的身份值为 0。</summary>
	public int Size { get; }

	/// <summary>
	/// An edit of -1.2 mm, 0.5 mm at size 105 writes as -12,5,105.
	/// </summary>
	public string ToText() => LabelLayoutText.Triple(DxTenthMm, DyTenthMm, Size);

	public override string ToString() => ToText();

	// 归一已由 LabelElement.Normalize 做过,这里不重做一遍
	internal static ElementEdit Create(int dxTenthMm, int dyTenthMm, int size)
		=> new(dxTenthMm, dyTenthMm, size);
}

/// <summary>
/// 整张 designer 卡片的版式微调:偏移以 0.1 mm 计,缩放以百分比计。
/// </summary>
public sealed record LabelFrame
{
    public static LabelFrame Identity { get; } = new(0, 0, 100);

    private LabelFrame(int dxTenthMm, int dyTenthMm, int scalePercent)
    {
        DxTenthMm = dxTenthMm;
        DyTenthMm = dyTenthMm;
        ScalePercent = scalePercent;
    }

    /// <summary>横向偏移,0.1 mm。</summary>
    public int DxTenthMm { get; }

    /// <summary>纵向偏移,0.1 mm。</summary>
    public int DyTenthMm { get; }

    public int ScalePercent { get; }

    public bool IsIdentity => DxTenthMm == 0 && DyTenthMm == 0 && ScalePercent == 100;

    /// <summary>截断到每轴 ±5 mm、原尺寸的 80–110%。</summary>
    public static LabelFrame Create(long dxTenthMm, long dyTenthMm, long scalePercent)
    {
        // 70,-3,120 becomes 50,-3,110. The inputs are long, so parsed text beyond the int range is
        // clamped rather than overflowing.
        var dx = (int)Math.Clamp(dxTenthMm, -50L, 50L);
        var dy = (int)Math.Clamp(dyTenthMm, -50L, 50L);
        var scale = (int)Math.Clamp(scalePercent, 80, 110);
        // Any input that clamps to identity returns the shared instance, so 0,0,100 parsed from
        // text is Identity itself.
        return dx == 0 && dy == 0 && scale == 100 ? Identity : new LabelFrame(dx, dy, scale);
    }

    public static bool TryParse(string? text, out LabelFrame frame)
    {
        // frame stays Identity when parsing fails. A successful parse never fails on range,
        // because Create clamps.
        frame = Identity;
        if (!LabelLayoutText.TryParseTriple(text, out var dx, out var dy, out var scale))
        {
            return false;
        }
        frame = Create(dx, dy, scale);
        return true;
    }

    public string ToText() => LabelLayoutText.Triple(DxTenthMm, DyTenthMm, ScalePercent);

    public override string ToString() => ToText();
}

/// <summary>"a,b,c" 三元组的文本格式。</summary>
internal static class LabelLayoutText
{
    /// <summary>
    /// Invariant culture keeps the minus sign and digits the same whatever the current culture, so
    /// TryParseTriple reads back exactly what was written.
    /// </summary>
    public static string Triple(int a, int b, int c)
        => string.Create(CultureInfo.InvariantCulture, $"{a},{b},{c}");

    public static bool TryParseTriple(string? text, out long a, out long b, out long c)
    {
        a = b = c = 0;
        // 只拒绝超长文本;数值范围由调用方截断
        if (string.IsNullOrEmpty(text) || text.Length > 40)
        {
            return false;
        }
        // Exactly three parts are required, each an integer with an optional leading sign.
        // Whitespace, decimals and thousands separators fail, so " 1,2,3" and "1,2" are rejected.
        var parts = text.Split(',');
        return parts.Length == 3
            && long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out a)
            && long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out b)
            && long.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out c);
    }
}
