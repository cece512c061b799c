/*
 * Holds the layout values computed by DetailedResponsiveHelper.GetDetailedSettings; plain mutable
 * setters let the breakpoints adjust one instance in place before it is applied to the tree.
 */
using Microsoft.UI.Xaml;

namespace pridevio.Helpers;

public class DetailedResponsiveSettings
{
    /// <summary>
    /// After GetDetailedSettings with a positive size, it lies between 320 and the larger of 320
    /// and the available width.
    /// </summary>
    public int WindowWidth { get; set; }

    public Thickness MainPadding { get; set; }

    public double SectionSpacing { get; set; }

    public double ElementSpacing { get; set; }

    public double TitleFontSize { get; set; }

    public double SubtitleFontSize { get; set; }

    public double BodyFontSize { get; set; }

    public double CaptionFontSize { get; set; }

    public double ButtonHeight { get; set; }

    public double ComboBoxHeight { get; set; }

    public double TextBoxHeight { get; set; }

    public double IconSize { get; set; }

    public double LogoSize { get; set; }

    public bool CompactMode { get; set; }

    public bool HideOptionalElements { get; set; }

    public bool ScrollingEnabled { get; set; }

    public Thickness CardPadding { get; set; }

    public Thickness CardMargin { get; set; }
}
