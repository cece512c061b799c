/*
 * Turns the available window size into a DetailedResponsiveSettings object and then pushes those
 * values onto a WinUI visual tree. GetDetailedSettings builds a scaled baseline, lets the width
 * breakpoints adjust it, and sets the final window width and scrolling flag last.
 * ApplyDetailedResponsiveLayout then walks the tree under the given root and sets padding,
 * spacing, font size, control sizes, visibility and scroll modes on elements found by type or
 * name. Settings are computed first and only read by the applier, which never changes them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
#pragma warning disable CA1416

namespace pridevio.Helpers;

/// <summary>
/// Computes the WinUI desktop layout profile: a uniform scale derived from
/// the available size against a 1920x1080 base, bounded to 1.0-1.4, then
/// adjusted by width breakpoints.
/// </summary>
public static class DetailedResponsiveHelper
{
    private const double BaseWidth = 1920.0;
    private const double BaseHeight = 1080.0;
    private const double MinScale = 1.0;
    private const double MaxScale = 1.4;
    private const double ScrollableHeightThreshold = 900.0;
    private const double ScrollableWidthThreshold = 640.0;

    /// <summary>
    /// Tested in order and every match is applied; the three width ranges do not overlap, so for
    /// whole-pixel widths exactly one runs. Each lambda takes (width, height), the reverse of the
    /// parameter order of GetDetailedSettings.
    /// </summary>
    private static readonly LayoutBreakpoint[] Breakpoints =
    {
        new(
            static (width, height) => width <= 640.0, // ultraSlim
            static settings =>
            {
                settings.CompactMode = true;
                settings.HideOptionalElements = true;
                settings.ScrollingEnabled = true;
                // The baseline is 380 at scale 1.0, so this cap leaves that unchanged and only
                // trims scaled widths, e.g. 532 at scale 1.4 becomes 380.
                settings.WindowWidth = Math.Min(settings.WindowWidth, 380);
            }),
        new(
            static (width, height) => width > 640.0 && width <= 1007.0, // medium
            static settings =>
            {
                settings.CompactMode = false;
                settings.WindowWidth = Math.Max(settings.WindowWidth, 420);
            }),
        new(
            static (width, height) => width >= 1008.0, // wide
            static settings =>
            {
                settings.CompactMode = false;
                settings.WindowWidth = Math.Max(settings.WindowWidth, 480);
            }),
    };

    public static DetailedResponsiveSettings GetDetailedSettings(double height, double width)
    {
        // A non-positive dimension returns the unscaled baseline directly, skipping breakpoints
        // and the later clamps: window width 380, scrolling on.
        if (height <= 0.0 || width <= 0.0)
        {
            return CreateBaseline(MinScale);
        }

        // Scale follows the tighter axis: 1280x720 gives 0.67 and is raised to 1.0, 2560x1440
        // gives 1.33, and 3840x2160 gives 2.0, capped at 1.4.
        var baselineScale = Math.Clamp(Math.Min(width / BaseWidth, height / BaseHeight), MinScale, MaxScale);
        var settings = CreateBaseline(baselineScale);

        foreach (var breakpoint in Breakpoints)
        {
            if (breakpoint.IsSatisfiedBy(width, height))
                breakpoint.Apply(settings);
        }

        // Keeps the width between 320 and the available width, with 320 winning when the window is
        // narrower: width 400 keeps 380, width 300 gives 320.
        settings.WindowWidth = (int)Math.Clamp(settings.WindowWidth, 320.0, Math.Max(width, 320.0));
        // This replaces whatever a breakpoint set, so at width 640 and height 1000 scrolling ends
        // off although the ultraSlim breakpoint turned it on.
        var allowScrolling = height < ScrollableHeightThreshold || width < ScrollableWidthThreshold;
        settings.ScrollingEnabled = allowScrolling;

        return settings;
    }

    public static void ApplyDetailedResponsiveLayout(FrameworkElement root, DetailedResponsiveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(settings);

        LayoutApplier.Apply(root, settings);
    }

    private static DetailedResponsiveSettings CreateBaseline(double scale)
    {
        // Values are rounded to one decimal and then held to a floor or, for the title, a ceiling:
        // at scale 1.4 the title would be 36.4 and is capped at 30.
        double Scale(double value) => Math.Round(value * scale, 1);

        // Scale is never below 1.0 here, so CompactMode starts false and is switched on only by
        // the narrowest breakpoint.
        return new DetailedResponsiveSettings
        {
            WindowWidth = (int)Math.Round(380.0 * scale),
            MainPadding = new Thickness(Math.Max(Scale(10.0), 8.0)),
            SectionSpacing = Math.Max(Scale(7.0), 4.0),
            ElementSpacing = Math.Max(Scale(4.0), 3.0),
            TitleFontSize = Math.Min(Scale(26.0), 30.0),
            SubtitleFontSize = Scale(18.0),
            BodyFontSize = Scale(14.0),
            CaptionFontSize = Scale(12.0),
            ButtonHeight = Math.Max(Scale(34.0), 32.0),
            ComboBoxHeight = Math.Max(Scale(32.0), 30.0),
            TextBoxHeight = Math.Max(Scale(32.0), 30.0),
            IconSize = Math.Max(Scale(16.0), 14.0),
            LogoSize = Math.Max(Scale(44.0), 36.0),
            CardPadding = new Thickness(
                Math.Max(Scale(12.0), 10.0),
                Math.Max(Scale(8.0), 6.0),
                Math.Max(Scale(12.0), 10.0),
                Math.Max(Scale(8.0), 6.0)),
            CardMargin = new Thickness(0, 0, 0, Math.Max(Scale(6.0), 2.0)),
            CompactMode = scale <= 0.8,
            HideOptionalElements = false,
            ScrollingEnabled = true,
        };
    }

    /// <summary>
    /// Pairs a size test with an in-place change to the settings object.
    /// </summary>
    private readonly record struct LayoutBreakpoint(
        Func<double, double, bool> Predicate,
        Action<DetailedResponsiveSettings> Mutator)
    {
        public bool IsSatisfiedBy(double width, double height) => Predicate(width, height);

        public void Apply(DetailedResponsiveSettings settings) => Mutator(settings);
    }

    private static class LayoutApplier
    {
        public static void Apply(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            // Steps run in this fixed order, and each one searches the realized visual tree under
            // root separately, so elements not yet loaded when Apply runs are left untouched.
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
            // Padding and the unbounded MaxWidth are applied only when the root is a Grid; any
            // other root keeps its own values.
            if (root is Grid grid)
            {
                grid.Padding = settings.MainPadding;
                // An explicit MaxWidth caps content and clips the wider row
                // when the window outgrows it; keep the container fluid.
                grid.MaxWidth = double.PositiveInfinity;
            }
        }

        private static void ApplyStackPanelSpacing(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var panel in VisualTreeTraversal.FindDescendants<StackPanel>(root))
            {
                // Only the panel named MainStackPanel gets section spacing; every other descendant
                // StackPanel, but never the root itself, gets element spacing.
                panel.Spacing = string.Equals(panel.Name, "MainStackPanel", StringComparison.Ordinal)
                    ? settings.SectionSpacing
                    : settings.ElementSpacing;
            }
        }

        private static void ApplyFonts(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var textBlock in VisualTreeTraversal.FindDescendants<TextBlock>(root))
            {
                if (textBlock.Name == "AppTitleText")
                {
                    textBlock.FontSize = settings.TitleFontSize;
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
                // Bar height is a tenth of the button height but at least 4: 34 gives 3.4, raised
                // to 4, while 47.6 at scale 1.4 gives 4.76.
                progressBar.Height = Math.Max(4, settings.ButtonHeight / 10);
            }
        }

        private static void ApplyCards(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var border in VisualTreeTraversal.FindDescendants<Border>(root))
            {
                // A Border counts as a card only if it has a style and a positive top padding, so
                // unstyled or top-flush borders keep their padding.
                if (border.Style is not null && border.Padding.Top > 0)
                {
                    border.Padding = settings.CardPadding;
                }
            }
        }

        private static void ApplyVisibility(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            // Only the first TextBlock named AppDescriptionText in breadth-first order is changed;
            // if none exists nothing happens.
            if (settings.HideOptionalElements)
            {
                SetVisibility<TextBlock>(root, "AppDescriptionText", visible: false);
            }
            else
            {
                SetVisibility<TextBlock>(root, "AppDescriptionText", visible: true);
            }
        }

        private static void ApplyScroll(FrameworkElement root, DetailedResponsiveSettings settings)
        {
            foreach (var scrollViewer in VisualTreeTraversal.FindDescendants<ScrollViewer>(root))
            {
                // Horizontal scrolling is turned off in every case; only the vertical direction
                // follows ScrollingEnabled.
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
        /// Breadth-first and lazy: the root itself is never returned, children of a match are still
        /// searched, and a null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindDescendants<T>(DependencyObject? root)
            where T : DependencyObject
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
                var childrenCount = VisualTreeHelper.GetChildrenCount(current);

                for (var i = 0; i < childrenCount; i++)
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
            return FindDescendants<T>(root)
                .FirstOrDefault(element => string.Equals(element.Name, name, StringComparison.Ordinal));
        }
    }

}
