/*
 * Scales a WinUI layout to the window size in two steps. GetDetailedSettings turns a window size
 * into a DetailedResponsiveSettings object, and ApplyDetailedResponsiveLayout writes that object
 * onto a visual tree. Settings start from a baseline scaled against 1920x1080. Every breakpoint
 * whose width test matches then edits them in place, and finally the window width is clamped and
 * the scroll flag recomputed. The applier walks the tree breadth-first in several separate passes
 * and sets spacing, sizes, padding, visibility and scroll modes on elements picked by type and,
 * for some, by name.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace pridevio.Helpers;

public static class DetailedResponsiveHelper
{
    private const double BaseWidth = 1920;
    private const double BaseHeight = 1080;
    /// <summary>
    /// The scale is clamped to 1.0 to 1.4, so windows smaller than the reference never shrink below
    /// baseline sizes, and 2560x1440 gives about 1.333.
    /// </summary>
    private const double MinScale = 1.0;
    private const double MaxScale = 1.4;
    /// <summary>
    /// Scrolling is turned on when height falls below 900 or width below 640, whatever a breakpoint
    /// set.
    /// </summary>
    private const double ScrollableHeightThreshold = 900;
    private const double ScrollableWidthThreshold = 640;

    /// <summary>
    /// Breakpoints are checked in array order, and each matching one mutates the same settings
    /// object. The shown predicates test width only and their ranges do not overlap, so at most one
    /// applies.
    /// </summary>
    private static readonly LayoutBreakpoint[] Breakpoints =
    {
        new((width, _) => width <= 640, settings =>
        {
            settings.CompactMode = true;
            settings.HideOptionalElements = true;
            settings.ScrollingEnabled = true;
            // The baseline width is at least 380 because the scale is at least 1, so this keeps it
            // at exactly 380.
            settings.WindowWidth = Math.Min(settings.WindowWidth, 380);
        }),
        new((width, _) => width is > 640 and <= 1007, settings =>
        {
            settings.CompactMode = false;
            settings.WindowWidth = Math.Max(settings.WindowWidth, 420);
        }),
        new((width, _) => width >= 1008, settings =>
        {
            settings.CompactMode = false;
            settings.WindowWidth = Math.Max(settings.WindowWidth, 480);
        })
    };

    /// <summary>
    /// Sizes of zero or below skip scaling and breakpoints and return the scale-1 baseline, which
    /// has scrolling enabled. Example 500x800: the scale is min(0.26, 0.74), clamped up to 1, and
    /// the baseline width is 380. The first breakpoint turns on compact mode and hides optional
    /// elements, the width stays 380, and a height under 900 enables scrolling.
    /// </summary>
    public static DetailedResponsiveSettings GetDetailedSettings(double height, double width)
    {
        if (height <= 0 || width <= 0)
        {
            return CreateBaseline(MinScale);
        }

        // The smaller ratio wins so that sizes fit both dimensions; 3840x1080 gives min(2, 1) = 1.
        var scale = Math.Min(width / BaseWidth, height / BaseHeight);
        scale = Math.Clamp(scale, MinScale, MaxScale);
        var baseline = CreateBaseline(scale);

        foreach (var breakpoint in Breakpoints)
        {
            if (!breakpoint.IsSatisfiedBy(width, height))
            {
                continue;
            }

            breakpoint.Apply(baseline);
        }

        // The upper bound is at least 320, so Math.Clamp never receives a max below its min, which
        // would throw. A 300-wide window still gets 320.
        baseline.WindowWidth = (int)Math.Clamp(baseline.WindowWidth, 320, Math.Max(width, 320));
        var needsScroll = height < ScrollableHeightThreshold || width < ScrollableWidthThreshold;
        // This replaces any scroll flag a breakpoint set.
        baseline.ScrollingEnabled = needsScroll;

        return baseline;
    }

    /// <summary>
    /// Null arguments throw ArgumentNullException before the tree is touched.
    /// </summary>
    public static void ApplyDetailedResponsiveLayout(FrameworkElement root, DetailedResponsiveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(settings);

        LayoutApplier.Apply(root, settings);
    }

    /// <summary>
    /// Each size is the base value times the scale, rounded to one decimal, then given a floor or,
    /// for the title, a cap. At scale 1.4 the title is min(36.4, 30) = 30, the button height is
    /// 47.6 and the window width is 532.
    /// </summary>
    private static DetailedResponsiveSettings CreateBaseline(double scale)
    {
        double Scale(double value) => Math.Round(value * scale, 1);

        return new DetailedResponsiveSettings
        {
            WindowWidth = (int)Math.Round(380 * scale),
            MainPadding = new Thickness(Math.Max(Scale(10), 8)),
            SectionSpacing = Math.Max(Scale(7), 4),
            ElementSpacing = Math.Max(Scale(4), 3),
            TitleFontSize = Math.Min(Scale(26), 30),
            SubtitleFontSize = Scale(18),
            BodyFontSize = Scale(14),
            CaptionFontSize = Scale(12),
            ButtonHeight = Math.Max(Scale(34), 32),
            ComboBoxHeight = Math.Max(Scale(32), 30),
            TextBoxHeight = Math.Max(Scale(32), 30),
            IconSize = Math.Max(Scale(16), 14),
            LogoSize = Math.Max(Scale(44), 36),
            CardPadding = new Thickness(Math.Max(Scale(12), 10), Math.Max(Scale(8), 6), Math.Max(Scale(12), 10), Math.Max(Scale(8), 6)),
            CardMargin = new Thickness(0, 0, 0, Math.Max(Scale(6), 2)),
            CompactMode = scale <= 0.8,
            HideOptionalElements = false,
            ScrollingEnabled = true
        };
    }

    /// <summary>
    /// Each pass is its own breadth-first walk and writes a different set of properties.
    /// </summary>
    private static class LayoutApplier
    {
        public static void Apply(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            AdjustRootContainer(root, settings);
            ApplyStackPanelSpacing(root, settings);
            ApplyFonts(root, settings);
            ApplyControls(root, settings);
            ApplyCards(root, settings);
            ApplyVisibility(root, settings);
            ApplyScroll(root, settings);
        }

        private static void AdjustRootContainer(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            // Only a Grid root gets padding. An infinite MaxWidth lifts any width cap so the root
            // can fill the window.
            if (root is Grid grid)
            {
                grid.Padding = settings.MainPadding;
                grid.MaxWidth = double.PositiveInfinity;
            }
        }

        private static void ApplyStackPanelSpacing(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var stack in VisualTreeTraversal.FindDescendants<StackPanel>(root))
            {
                // The StackPanel named MainStackPanel gets the wider section spacing; every other
                // one gets element spacing.
                stack.Spacing = string.Equals(stack.Name, "MainStackPanel", StringComparison.Ordinal)
                    ? settings.SectionSpacing
                    : settings.ElementSpacing;
            }
        }

        private static void ApplyFonts(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var text in VisualTreeTraversal.FindDescendants<TextBlock>(root))
            {
                if (text.Name == "AppTitleText")
                {
                    text.FontSize = settings.TitleFontSize;
                }
            }
        }

        private static void ApplyControls(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var image in VisualTreeTraversal.FindDescendants<Image>(root))
            {
                if (string.Equals(image.Name, "LogoImage", StringComparison.Ordinal))
                {
                    image.Width = settings.LogoSize;
                    image.Height = settings.LogoSize;
                }
            }

            foreach (var progressRing in VisualTreeTraversal.FindDescendants<ProgressRing>(root))
            {
                progressRing.Width = settings.IconSize;
                progressRing.Height = settings.IconSize;
            }

            foreach (var progressBar in VisualTreeTraversal.FindDescendants<ProgressBar>(root))
            {
                // The height is a tenth of the button height with a floor of 4. At scale 1, 34/10
                // = 3.4 becomes 4; at scale 1.4 it is 4.76.
                progressBar.Height = Math.Max(4, settings.ButtonHeight / 10);
            }
        }

        private static void ApplyCards(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var border in VisualTreeTraversal.FindDescendants<Border>(root))
            {
                // A Border counts as a card only if it has a Style and already has positive top
                // padding; other borders keep their padding.
                if (border.Style is not null && border.Padding.Top > 0)
                {
                    border.Padding = settings.CardPadding;
                }
            }
        }

        private static void ApplyVisibility(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            // The description is shown unless optional elements are hidden; if it is not in the
            // tree, nothing happens.
            SetVisibility<TextBlock>(root, "AppDescriptionText", !settings.HideOptionalElements);
        }

        private static void ApplyScroll(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var scrollViewer in VisualTreeTraversal.FindDescendants<ScrollViewer>(root))
            {
                // Horizontal scrolling is always disabled; only vertical scrolling follows the
                // flag.
                scrollViewer.HorizontalScrollMode = ScrollMode.Disabled;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

                if (settings.ScrollingEnabled)
                {
                    scrollViewer.VerticalScrollMode = ScrollMode.Auto;
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                else
                {
                    scrollViewer.VerticalScrollMode = ScrollMode.Disabled;
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
            }
        }

        private static void SetVisibility<T>(FrameworkElement root, string elementName, bool visible)
            where T : FrameworkElement
        {
            var element = VisualTreeTraversal.FindByName<T>(root, elementName);
            if (element is null)
            {
                return;
            }

            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static class VisualTreeTraversal
    {
        /// <summary>
        /// Walks lazily and breadth-first, yielding matches but never the root itself, and a null
        /// root yields nothing. Every child is enqueued even when it matches, so matches nested
        /// inside other matches are found too.
        /// </summary>
        public static IEnumerable<T> FindDescendants<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null)
            {
                yield break;
            }

            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var count = VisualTreeHelper.GetChildrenCount(current);
                for (var i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is T match)
                    {
                        yield return match;
                    }

                    queue.Enqueue(child);
                }
            }
        }

        public static T? FindByName<T>(FrameworkElement root, string name)
            where T : FrameworkElement
        {
            // Returns the shallowest match in breadth-first order, comparing names ordinally, or
            // null when none matches.
            return FindDescendants<T>(root)
                .FirstOrDefault(element => string.Equals(element.Name, name, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Pairs a size test with an in-place edit of the settings.
    /// </summary>
    private readonly record struct LayoutBreakpoint(Func<double, double, bool> Predicate, Action<DetailedResponsiveSettings> Mutator)
    {
        public bool IsSatisfiedBy(double width, double height)
        {
            return Predicate(width, height);
        }

        public void Apply(DetailedResponsiveSettings settings)
        {
            Mutator(settings);
        }
    }
}

/// <summary>
/// The settings object is mutable, so breakpoint mutators edit the same instance that
/// GetDetailedSettings returns.
/// </summary>
public class DetailedResponsiveSettings
{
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
