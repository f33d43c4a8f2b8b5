/*
 * Fits the timeline tool row into a width by trying layouts from roomiest to tightest. It first
 * tries all tools plus the zoom readout, then drops the readout. Next it shrinks tabs beside every
 * tool, then moves the secondary tools behind an overflow button. After that it uses a compact
 * zoom base, and finally hides zoom entirely. The first layout that fits is returned.
 * EstimateTabsWidth supplies a desired tabs width for the desiredTabsWidth input.
 */
namespace Dalrenor.Core.Ui;

/// <summary>Pure width budgeting for the timeline tool row.</summary>
public static class TimelineToolbarLayout
{
    public const double TabChromeWidth = 62;
    public const double AllTimelinesButtonWidth = 33;
    public const double CoreToolsWidth = 234;
    public const double SecondaryToolsWidth = 324;
    public const double OverflowButtonWidth = 35;
    public const double ZoomSliderFullWidth = 100;
    public const double ZoomSliderCompactWidth = 68;
    public const double ZoomBaseFullWidth = 120;
    public const double ZoomBaseCompactWidth = 88;
    public const double ZoomReadoutWidth = 80;
    public const double MinTabsScrollWidth = 120;
    public const double ComfortableTwoTabWidth = 216;

    public static TimelineToolbarMetrics Compute(
        double toolbarWidth, double desiredTabsWidth, int openTabCount, int totalTimelineCount)
    {
        // Adds the all-timelines button only when it is shown: 62 without it, 95 with it.
        double Chrome(bool showMenu) => TabChromeWidth + (showMenu ? AllTimelinesButtonWidth : 0);
        // A non-finite or negative width becomes 0, so every fit test fails and the last branch is
        // used.
        double width = double.IsFinite(toolbarWidth) ? Math.Max(0, toolbarWidth) : 0;
        // Rounded up and raised to at least 120; NaN or infinity falls back to 120.
        double desired = double.IsFinite(desiredTabsWidth)
            ? Math.Max(MinTabsScrollWidth, Math.Ceiling(desiredTabsWidth))
            : MinTabsScrollWidth;
        // A negative open count is treated as 0, so any timelines at all then count as overflow.
        bool hasOverflow = totalTimelineCount > Math.Max(0, openTabCount);
        // With no menu and desired 120, the full row needs 62 + 120 + 234 + 324 + 120 + 80 = 940.
        if (Chrome(hasOverflow) + desired + CoreToolsWidth + SecondaryToolsWidth + ZoomBaseFullWidth +
            ZoomReadoutWidth <= width)
        {
            return new(desired, false, false, false, hasOverflow, false);
        }
        // Same row without the 80-px zoom readout.
        if (Chrome(hasOverflow) + desired + CoreToolsWidth + SecondaryToolsWidth + ZoomBaseFullWidth <= width)
        {
            return new(desired, false, true, false, hasOverflow, false);
        }

        // Remaining space for tabs beside every tool, always counting the menu button. For
        // example, width 900 gives 900 − 773 = 127.
        double firstTabsWidth = width - (CoreToolsWidth + SecondaryToolsWidth + ZoomBaseFullWidth + Chrome(true));
        // 216 when two or more tabs are open, otherwise 152.
        double minimumFirstTabsWidth = openTabCount >= 2 ? ComfortableTwoTabWidth : 152;
        if (firstTabsWidth >= minimumFirstTabsWidth)
        {
            return new(Math.Floor(firstTabsWidth), false, true, false, true, false);
        }

        // The 35-px overflow button replaces the 324 px of secondary tools.
        double overflowRow = Chrome(hasOverflow) + desired +
                             OverflowButtonWidth + CoreToolsWidth + ZoomBaseFullWidth;
        if (overflowRow <= width)
        {
            // The readout stays only if its extra 80 px also fits.
            bool hideReadout = overflowRow + ZoomReadoutWidth > width;
            return new(desired, true, hideReadout, false, hasOverflow, false);
        }

        // For example, width 600 gives 600 − (35 + 234 + 120 + 95) = 116, which is below 216, so
        // the 88-px base is used. That leaves floor(600 − 452) = 148 for tabs.
        bool zoomBaseCompact = width - (OverflowButtonWidth + CoreToolsWidth + ZoomBaseFullWidth +
                                        Chrome(true)) < ComfortableTwoTabWidth;
        double zoomBase = zoomBaseCompact ? ZoomBaseCompactWidth : ZoomBaseFullWidth;
        double tabsAndZoomWidth = Math.Floor(width - (OverflowButtonWidth + CoreToolsWidth + zoomBase +
                                                      Chrome(true)));

        // Zoom is dropped when tabs would get under 120 px. Tabs are still given at least 120 even
        // if that exceeds the width.
        if (tabsAndZoomWidth < MinTabsScrollWidth)
        {
            double tabsOnlyWidth = Math.Floor(width - (OverflowButtonWidth + CoreToolsWidth + Chrome(true)));
            double tabsWidth = Math.Min(desired, Math.Max(MinTabsScrollWidth, tabsOnlyWidth));
            return new(
                Math.Max(MinTabsScrollWidth, tabsWidth), true, true, true, true, true);
        }

        return new(Math.Min(desired, tabsAndZoomWidth),
            true, true, zoomBaseCompact, true, false);
    }

    /// <summary>
    /// Each tab is sized as 7.5 px per character plus 8, clamped to 48–156, plus 22 for close and
    /// 18 padding, with 4 px between tabs. For example, "Main" gives 38, raised to 48, then 48 + 22
    /// + 18 = 88, and the result is raised to the 120 minimum.
    /// </summary>
    public static double EstimateTabsWidth(IEnumerable<string> tabNames, bool showClose)
    {
        double width = 0;
        int count = 0;
        foreach (string name in tabNames)
        {
            // A null or empty name is measured as 8 characters.
            int labelLength = string.IsNullOrEmpty(name) ? 8 : name.Length;
            double labelWidth = Math.Min(156, Math.Max(48, labelLength * 7.5 + 8));
            double closeWidth = showClose ? 22 : 0;
            width += labelWidth + closeWidth + 18;
            count++;
        }
        if (count > 1) width += (count - 1) * 4;
        return Math.Max(MinTabsScrollWidth, width);
    }
}
