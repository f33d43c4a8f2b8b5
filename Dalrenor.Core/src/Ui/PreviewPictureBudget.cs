namespace Dalrenor.Core.Ui;

/// <summary>
/// Central budget for a preview picture and the rows beneath it.
///
/// The picture and the timeline compete for the window height.  Setting the
/// picture first prevents it from pushing the timeline below its natural
/// floor.  Native hosts consume this contract directly: callers supply only
/// the exact rows they have measured.
/// </summary>
public static class PreviewPictureBudget
    {
    public const double CompactTransportBreakpoint = 480.0;
    public const double CompactTransportExtraHeight = 28.0;
    /// <summary>
    /// Fixed height of shell and preview controls, subtracted before the picture takes its share.
    /// </summary>
    const double ShellAndPreviewChrome = 164.0;
    const double PresentationMaximumHeight = 540.0;

    /// <summary>Column width that fits the picture at its height for this window.</summary>
    public static double MinimumColumnWidth(double windowHeight) =>
        Math.Max(
            CompactTransportBreakpoint,
            PictureHeight(windowHeight, false) * 16.0 / 9.0 + 6.0);

    public static double TimelineHeight(
        double windowHeight,
        double previewWidth,
        double lanesHeight,
        double timelineChromeHeight,
        double defaultHeight,
        double minimumHeight)
    {
        // NaN, infinity or an unmeasured window falls back to the caller's default instead of
        // propagating through the arithmetic.
        if (!double.IsFinite(windowHeight) || windowHeight <= 0)
        {
            return defaultHeight;
        }
        // Narrow previews use a compact transport that adds 28 pixels of chrome, shrinking what is
        // left for the picture.
        bool compact = previewWidth < CompactTransportBreakpoint;
        double fixedChrome = ShellAndPreviewChrome
            + (compact ? CompactTransportExtraHeight : 0);
        // Height left after chrome and picture, but never below the caller's minimum.
        double naturalFloor = Math.Max(
            minimumHeight,
            windowHeight - fixedChrome - PictureHeight(windowHeight, compact));
        // Default and share are both capped by the natural floor so the timeline cannot grow into
        // the picture's space.
        return ResponsiveShell.FitTimelineHeight(
            lanesHeight,
            timelineChromeHeight,
            windowHeight,
            Math.Min(defaultHeight, naturalFloor),
            Math.Min(0.42, naturalFloor / windowHeight));
    }

    static double PictureHeight(double windowHeight, bool compact)
    {
        if (!double.IsFinite(windowHeight))
        {
            return 0;
        }
        double fixedChrome = ShellAndPreviewChrome
            + (compact ? CompactTransportExtraHeight : 0);
        // The picture takes 62% of the height after chrome, between 0 and 540; e.g. window 800
        // non-compact gives (800 - 164) * 0.62 = 394.32.
        return Math.Clamp(
            (windowHeight - fixedChrome) * 0.62, 0, PresentationMaximumHeight);
    }
}
