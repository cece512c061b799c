namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Describes one laid-out label line with its text and vertical bounds within the print area.
    /// </summary>
    private readonly record struct LabelLine(string Text, float Top, float Height)
    {
        public string Text { get; init; } = Text;
        public float Top { get; init; } = Top;
        public float Height { get; init; } = Height;
    }
}
