using System.Drawing;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// One rendered line of the site band: its text and where the ink actually lies within the cell.
    /// </summary>
    /// <param name="Text">The site text, or null for a filler row evening out gap underruns.</param>
    /// <param name="Ink">The ink bounds in cell coordinates, re-measured rather than assumed.</param>
    private sealed partial record SiteInk(string? Text, RectangleF Ink);
}
