namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// The parallel slash pairs ahead of a site, sized from the slot height: how many, their stroke, their
    /// slant, their pitch, and the gap left between the last pair and the text.
    /// </summary>
    private readonly record struct SiteSlashes(int Count, float Stroke, float Slant, float Pitch, float Gap)
    {
        public int Count { get; init; } = Count;
        public float Stroke { get; init; } = Stroke;
        public float Slant { get; init; } = Slant;
        public float Pitch { get; init; } = Pitch;
        public float Gap { get; init; } = Gap;

        /// <summary>
        /// Gets the ink width of all the slashes in one row.
        /// </summary>
        public float GroupWidth => (Count - 1) * Pitch + Stroke + Slant;
    }
}
