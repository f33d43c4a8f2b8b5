namespace Dalrenor.Core.Ui;

/// <summary>
/// Window-aware placement for the editor's presenter popouts.
///
/// A popout is wall-anchored: it docks against an edge (top or bottom) of the
/// presenter rather than floating freely. Here the available height is clamped
/// to the window, so the popout uses the space that remains on its side.
/// </summary>
public readonly record struct PopoutLayout(PopoutSide Side, double MaxHeight);

/// <summary>
/// All heights are in the same window coordinate space as the anchor edges.
/// </summary>
public static class PopoutPlacement
    {
    public const double DefaultMinPreferredHeight = 180.0;

    /// <summary>
    /// Floor for the clamped presenter height when the window allows it.
    /// </summary>
    public const double MinPresenterHeight = 64.0;

    /// <param name="anchorTop">Popout anchor's upper edge, in window coordinates.</param>
    /// <param name="anchorBottom">Popout anchor's lower edge in identical coordinates.</param>
    /// <param name="windowHeight">Client height of the host window.</param>
    /// <param name="preferredSide">The caller's natural side.</param>
    /// <param name="margin">Gap kept between the popout and the window edge.</param>
    /// <param name="maxCap">Ceiling still applied when positive.</param>
    /// <param name="minPreferredHeight">Below this, the preferred side is considered too cramped to keep, and the other side is used when it has more room.</param>
    /// <param name="topMargin">
    /// Gap kept above the popout when it docks on top. Defaults to <paramref name="margin"/>.
    /// </param>
    public static PopoutLayout Resolve(
        double anchorTop,
        double anchorBottom,
        double windowHeight,
        PopoutSide preferredSide,
        double margin,
        double? maxCap = null,
        double minPreferredHeight = DefaultMinPreferredHeight,
        double? topMargin = null)
        {
        // Before the window is measured there is no geometry to fit, so the cap or a 400 fallback
        // is returned on the preferred side.
        if (windowHeight <= 0)
            {
            return new PopoutLayout(preferredSide, maxCap is > 0 ? maxCap.Value : 400.0);
            }

        double m = Math.Max(0, margin);
        double tm = Math.Max(0, topMargin ?? margin);
        // Anchors are clamped into the window and bottom is kept at or below top's complement, so
        // a partly offscreen anchor cannot yield negative space.
        double top = Math.Clamp(anchorTop, 0, windowHeight);
        double bottom = Math.Clamp(anchorBottom, top, windowHeight);
        double belowSpace = Math.Max(0, windowHeight - bottom - m);
        double aboveSpace = Math.Max(0, top - tm);

        double preferredSpace = preferredSide == PopoutSide.Top ? aboveSpace : belowSpace;
        double otherSpace = preferredSide == PopoutSide.Top ? belowSpace : aboveSpace;
        PopoutSide other = preferredSide == PopoutSide.Top ? PopoutSide.Bottom : PopoutSide.Top;

        // The preferred side is kept when it meets the minimum or is at least as roomy as the
        // other; it flips only when cramped and strictly smaller.
        bool preferPreferred = preferredSpace >= minPreferredHeight || preferredSpace >= otherSpace;
        PopoutSide side = preferPreferred ? preferredSide : other;
        double space = preferPreferred ? preferredSpace : otherSpace;

        // Never below the minimum height the window allows, never above the cap.
        double sideMargin = side == PopoutSide.Top ? tm : m;
        // Height is the side's space, raised to 64 when the window minus the side's margin allows
        // it; e.g. window 500, margin 10, space 40 gives 64.
        double height = Math.Max(Math.Min(MinPresenterHeight, Math.Max(0, windowHeight - sideMargin)), space);
        // The cap applies last, so a positive cap can still push the height below the 64 floor.
        if (maxCap is > 0)
            {
            height = Math.Min(height, maxCap.Value);
            }

        return new PopoutLayout(side, height);
        }

    /// <summary>
    /// Presenter height cap when no popout is active.
    /// </summary>
    public static double ContextMaxHeight(double windowHeight, double margin, double? maxCap = null)
        {
        // Same unmeasured-window fallback as Resolve.
        if (windowHeight <= 0)
            {
            return maxCap is > 0 ? maxCap.Value : 400;
            }
        double m = Math.Max(0, margin);
        double reachable = Math.Max(0, windowHeight - 2 * m);
        // Reachable height is window minus both margins, but never below 64 when window minus one
        // margin allows; e.g. window 100, margin 20 gives 64.
        double floor = Math.Max(Math.Min(MinPresenterHeight, Math.Max(0, windowHeight - m)), reachable);
        if (maxCap is > 0)
            {
            floor = Math.Min(floor, maxCap.Value);
            }
        return floor;
        }

    /// <summary>
    /// Clamps a preferred popover width to the window minus its margins,
    /// keeping at least 160 pixels available.
    /// </summary>
    public static double PopoverWidth(double preferredWidth, double windowWidth, double margin)
    {
        if (windowWidth <= 0)
        {
            return preferredWidth;
        }

        // The 160 floor can exceed the window itself, so a narrow window still gets at least 160
        // or the preferred width, whichever is smaller.
        double available = Math.Max(160, windowWidth - 2 * Math.Max(0, margin));
        return Math.Min(preferredWidth, available);
    }
}
