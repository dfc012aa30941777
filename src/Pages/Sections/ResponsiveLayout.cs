namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Layout dimensions by screen size class.
/// Breakpoints are at 600 / 900 / 1280 / 1600 DIP wide. The same breakpoints
/// answer "is this a phone, a tablet, a laptop or an ultrawide screen?"
/// without any per-platform branching.
/// </summary>
internal static class ResponsiveLayout
{
    /// <summary>Assumed width when the platform reports <c>&lt;= 0</c>.</summary>
    public const double AssumedWidth = 1000d;

    /// <summary>Apple HIG / Android Material minimum touch target.</summary>
    public const double TouchTarget = 44d;

    /// <summary>
    /// Resolve the current layout size from the viewport width.
    /// </summary>
    public static LayoutSize For(double width)
    {
        // Zero or negative widths (reported before the first layout pass) fall back to 1000, so
        // they resolve to Expanded rather than Compact.
        if (width <= 0) width = AssumedWidth;

        // Checks run smallest first and each bound is exclusive, so exactly 600 is Medium, 900 is
        // Expanded, 1280 is Large and 1600 or more is XLarge; reordering these lines would change
        // which class a width lands in.
        if (width < 600)  return LayoutSize.Compact;
        if (width < 900)  return LayoutSize.Medium;
        if (width < 1280) return LayoutSize.Expanded;
        // Large shares Spacing and CourseColumns with Expanded, so crossing 1280 only widens the
        // gutter from 24 to 28; the other helpers send any class they do not list to their default
        // arm.
        if (width < 1600) return LayoutSize.Large;
        return LayoutSize.XLarge;
    }

    /// <summary>
    /// Horizontal gutter applied to page content margins.
    /// Phones get tight margins (16 DIP); ultrawide laptops give breathing room (32 DIP).
    /// </summary>
    public static double Gutter(LayoutSize size) => size switch
    {
        LayoutSize.Compact  => 16,
        LayoutSize.Medium   => 20,
        LayoutSize.Expanded => 24,
        LayoutSize.Large    => 28,
        _                   => 32,
    };

    /// <summary>
    /// Spacing between cards in grids / stacks.
    /// Slightly tighter on phones so a Grid row stays visually grouped.
    /// </summary>
    public static double Spacing(LayoutSize size) => size switch
    {
        LayoutSize.Compact  => 12,
        LayoutSize.Medium   => 14,
        LayoutSize.Expanded => 16,
        LayoutSize.Large    => 16,
        _                   => 20,
    };

    /// <summary>
    /// Vertical spacing between distinct sections (header, stats, list).
    /// </summary>
    public static double SectionSpacing(LayoutSize size) => size switch
    {
        LayoutSize.Compact  => 20,
        LayoutSize.Medium   => 24,
        _                   => 28,
    };

    /// <summary>Number of stat tiles per row (2 on phones, 4 on tablet+/desktop).</summary>
    public static int StatColumns(LayoutSize size) => size switch
    {
        LayoutSize.Compact => 2,
        LayoutSize.Medium  => 2,
        _                  => 4,
    };

    /// <summary>Number of course cards per row (1 on phones, up to 4 on a wide desktop).</summary>
    public static int CourseColumns(LayoutSize size) => size switch
    {
        LayoutSize.Compact  => 1,
        LayoutSize.Medium   => 2,
        LayoutSize.Expanded => 3,
        LayoutSize.Large    => 3,
        _                   => 4,
    };

    /// <summary>
    /// Title font size: slightly larger on phones so it stays legible
    /// against the smaller viewport, unchanged on desktop.
    /// </summary>
    public static double Font(double baseSize, LayoutSize size) => size switch
    {
        LayoutSize.Compact => baseSize + 2,
        LayoutSize.Medium  => baseSize + 1,
        _                  => baseSize,
    };
}
