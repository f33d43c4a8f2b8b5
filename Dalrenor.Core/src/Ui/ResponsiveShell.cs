namespace Dalrenor.Core.Ui;

/// <summary>
/// Window-fitting arithmetic shared by Editor and Presenter shells.  The
/// frontend owns measurement and pane assignment; this class owns the
/// arithmetic so the two shells cannot drift.
/// </summary>
public static class ResponsiveShell
{
    /// <summary>
    /// Split remaining width between media and inspector while preserving at
    /// least <paramref name="minPreview"/> for the native preview canvas.
    /// </summary>
    /// <remarks>
    /// A pane may be explicitly hidden by passing <c>0</c>; a hidden side has
    /// no width of its own and never receives a splitter share. Only the
    /// width a side holds above its minimum is given up, in proportion to
    /// that slack. Returns <c>applied</c> false when the preferred widths
    /// already fit, or when neither side has any slack to give; the caller
    /// then leaves the preference intact.
    /// </remarks>
    public static (double Media, double Inspector, bool Applied) FitSideColumns(
        double availableWidth,
        double preferredMedia,
        double preferredInspector,
        double minMedia,
        double minInspector,
        double minPreview,
        double splitter = 5.0)
    {
        // An unmeasured width changes nothing and reports not applied.
        if (availableWidth <= 0 || double.IsNaN(availableWidth))
        {
            return (preferredMedia, preferredInspector, false);
        }

        // A splitter is counted only beside a visible side; a hidden side at 0 adds no gap.
        double gaps = (preferredMedia > 0 ? splitter : 0)
            + (preferredInspector > 0 ? splitter : 0);
        // Positive overflow is how much the preferred layout exceeds the window once the preview
        // keeps its minimum.
        double overflow = preferredMedia + preferredInspector + gaps + minPreview
            - availableWidth;

        if (overflow <= 0)
        {
            return (preferredMedia, preferredInspector, false);
        }

        double excessMedia = preferredMedia > 0
            ? Math.Max(0, preferredMedia - minMedia)
            : 0;
        double excessInspector = preferredInspector > 0
            ? Math.Max(0, preferredInspector - minInspector)
            : 0;
        // A hidden or already-minimum side has no slack to give, so the
        // overflow can exceed the pool. Apply the maximum reduction rather
        // than refusing.
        double pool = excessMedia + excessInspector;
        if (pool <= 0)
        {
            return (preferredMedia, preferredInspector, false);
        }

        // When overflow exceeds the pool the sides stop at their minimums and the preview gets
        // less than its minimum.
        double reduce = Math.Min(overflow, pool);
        // Each side gives up in proportion to its slack; e.g. overflow 60, slacks 100 and 50 give
        // reductions 40 and 20.
        double media = preferredMedia - reduce * excessMedia / pool;
        double inspector = preferredInspector - reduce * excessInspector / pool;
        // Results are rounded to whole pixels, so their sum can differ from the exact fit by up to
        // one.
        return (Math.Round(media), Math.Round(inspector), true);
    }

    public static double FitTimelineHeight(
        double lanesHeight,
        double chromeHeight,
        double windowHeight,
        double defaultHeight,
        double maxShare = 0.42)
    {
        double natural = chromeHeight + lanesHeight;
        // No more than the pane's own share of the window, but never below
        // its default height.
        double shareCap = Math.Max(defaultHeight, windowHeight * maxShare);
        // Natural height of chrome plus lanes, held between the default and the share cap, then
        // rounded.
        return Math.Round(Math.Clamp(natural, defaultHeight, shareCap));
    }
}
