using System;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Pure rules for timeline magnification — px/frame limits, zoom-to-fit, and horizontal magnifier
/// mapping.
/// </summary>
public static class TimelineZoom
{
    public const double DefaultPixelsPerFrame = 4.0;
    /// <summary>Absolute lowest px/frame any clamp in this class allows.</summary>
    public const double FloorPixelsPerFrame = 0.0001;
    /// <summary>
    /// Default minimum zoom used when the clip length or viewport width is not known.
    /// </summary>
    public const double DefaultMinPixelsPerFrame = 0.5;
    public const double MaxPixelsPerFrame = 40.0;
    /// <summary>Multiplicative zoom step (keyboard / programmatic).</summary>
    public const double StepFactor = 1.25;
    /// <summary>Zoom-To-Fit fills this fraction of the viewport width for post-fit content (not exactly full-bleed).</summary>
    public const double FitFillFraction = 0.94;
    /// <summary>
    /// At minimum zoom the viewport spans this many times the clip's length. See <see cref="MinPixelsPerFrame"/>.
    /// </summary>
    public const double MinZoomBuffer = 1.5;
    /// <summary>
    /// Empty space, as a fraction of the viewport width, added after the content in <see cref="ContentWidth"/>.
    /// </summary>
    public const double TrailingSlackViewportFraction = 0.5;

    /// <summary>
    /// Whether two zoom values are close enough (relative to their magnitude, with an absolute
    /// floor) to be treated as the same zoom for layout-skip / redundancy checks.
    /// </summary>
    public static bool AreEquivalent(double a, double b)
    {
        if (!double.IsFinite(a) || !double.IsFinite(b)) return false;

        double scale = Math.Max(Math.Abs(a), Math.Abs(b));
        // The relative tolerance is 1e-6 of the larger value, with an absolute floor of 1e-9 for
        // values near zero.
        return Math.Abs(a - b) <= Math.Max(1e-9, scale * 0.000001);
    }

    /// <summary>
    /// Lower bound of the timeline magnifier for a given clip length and host viewport: at this px/frame the
    /// viewport spans <see cref="MinZoomBuffer"/> times the clip. Clamped to
    /// [<see cref="FloorPixelsPerFrame"/>, <see cref="DefaultPixelsPerFrame"/>]; returns
    /// <see cref="DefaultMinPixelsPerFrame"/> when the length or viewport is unusable.
    /// </summary>
    public static double MinPixelsPerFrame(int totalFrames, double viewportWidth)
    {
        if (totalFrames <= 0 || !double.IsFinite(viewportWidth) || viewportWidth <= 0) return DefaultMinPixelsPerFrame;
        // E.g. a 1200 px viewport and 400 frames gives 1200/600 = 2 px/frame; the minimum never
        // exceeds the default zoom.
        return Math.Clamp(viewportWidth / (totalFrames * MinZoomBuffer), FloorPixelsPerFrame, DefaultPixelsPerFrame);
    }

    /// <summary>
    /// Clamp zoom to [<see cref="MinPixelsPerFrame"/>, max]; non-finite input yields
    /// <see cref="DefaultPixelsPerFrame"/>.
    /// </summary>
    public static double Clamp(double pixelsPerFrame, int totalFrames, double viewportWidth)
    {
        if (!double.IsFinite(pixelsPerFrame))
            return DefaultPixelsPerFrame;

        double minFit = MinPixelsPerFrame(totalFrames, viewportWidth);
        return Math.Clamp(pixelsPerFrame, minFit, MaxPixelsPerFrame);
    }

    /// <summary>
    /// Pixels-per-frame that fits <paramref name="totalFrames"/> inside <paramref name="viewportWidth"/>,
    /// intentionally leaving a small gutter by filling only <see cref="FitFillFraction"/> of the width.
    /// </summary>
    public static double FitPixelsPerFrame(int totalFrames, double viewportWidth)
    {
        if (totalFrames <= 0) return DefaultPixelsPerFrame;
        // An unmeasured viewport is taken as 800 px so the fit still returns a usable zoom.
        double fittable = double.IsFinite(viewportWidth) && viewportWidth > 0 ? viewportWidth : 800.0;
        return Math.Clamp(fittable * FitFillFraction / totalFrames, FloorPixelsPerFrame, MaxPixelsPerFrame);
    }

    /// <summary>
    /// Canvas width for the ruler/lanes at the given zoom: the larger of the viewport and the zoomed
    /// content span plus <see cref="TrailingSlackViewportFraction"/> of the viewport.
    /// </summary>
    public static double ContentWidth(int totalFrames, double pixelsPerFrame, double viewportWidth)
    {
        double viewport = double.IsFinite(viewportWidth) && viewportWidth > 0 ? viewportWidth : 400.0;
        if (totalFrames <= 0 || !double.IsFinite(pixelsPerFrame) || pixelsPerFrame <= 0) return viewport;

        double contentLine = totalFrames * pixelsPerFrame;
        return Math.Max(viewport, contentLine + viewport * TrailingSlackViewportFraction);
    }

    /// <summary>
    /// Normalized slider value (0…1) for a given zoom, using the logarithmic
    /// magnifier mapping: t = (log(zoom) - log(floor)) / (log(ceiling) - log(floor)).
    /// </summary>
    public static double NormalizedFromPixelsPerFrame(double pixelsPerFrame, double minPixelsPerFrame, double maxPixelsPerFrame = MaxPixelsPerFrame)
    {
        var (floor, ceiling) = SafeRange(minPixelsPerFrame, maxPixelsPerFrame);
        // A degenerate range would divide by zero in the log mapping, so it maps to 0.
        if (ceiling <= floor * (1 + 1e-9)) return 0.0;

        // A non-finite zoom falls to the default, which the outer clamp then keeps inside the
        // range.
        double zoom = Math.Clamp(double.IsFinite(pixelsPerFrame) ? Math.Clamp(pixelsPerFrame, floor, ceiling) : DefaultPixelsPerFrame,
            floor, ceiling);
        double logMin = Math.Log(floor);
        double logMax = Math.Log(ceiling);
        return Math.Clamp((Math.Log(zoom) - logMin) / (logMax - logMin), 0.0, 1.0);
    }

    /// <summary>
    /// Inverse of <see cref="NormalizedFromPixelsPerFrame"/>: exp(log(floor) + t*(log(ceiling) - log(floor))).
    /// </summary>
    public static double PixelsPerFrameFromNormalized(double normalized, double minPixelsPerFrame, double maxPixelsPerFrame = MaxPixelsPerFrame)
    {
        var (floor, ceiling) = SafeRange(minPixelsPerFrame, maxPixelsPerFrame);
        if (ceiling <= floor * (1 + 1e-9)) return floor;

        double t = double.IsFinite(normalized) ? Math.Clamp(normalized, 0.0, 1.0) : 0.0;
        double logMin = Math.Log(floor);
        double logMax = Math.Log(ceiling);
        return Math.Clamp(Math.Exp(logMin + t * (logMax - logMin)), floor, ceiling);
    }

    /// <summary>
    /// Horizontal scroll offset across a zoom: if the playhead is visible it keeps its viewport position,
    /// otherwise <see cref="TimelineWheel.ZoomHorizontalOffset"/> anchored at the current viewport center.
    /// Result is clamped to [0, <paramref name="maxScrollOffset"/>].
    /// </summary>
    public static double PlayheadAnchoredOffset(int playheadFrame, double oldPixelsPerFrame, double newPixelsPerFrame,
        double currentOffset, double viewportWidth, double maxScrollOffset)
    {
        double maxOffset = double.IsFinite(maxScrollOffset) ? Math.Max(0.0, maxScrollOffset) : 0.0;
        double oldOffset = double.IsFinite(currentOffset) ? Math.Max(0.0, currentOffset) : 0.0;
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0 ||
            !double.IsFinite(oldPixelsPerFrame) || oldPixelsPerFrame <= 0 ||
            !double.IsFinite(newPixelsPerFrame) || newPixelsPerFrame <= 0)
        {
            return Math.Clamp(oldOffset, 0.0, maxOffset);
        }

        int frame = Math.Max(0, playheadFrame);
        double oldPlayheadX = frame * oldPixelsPerFrame;
        double offset;
        if (oldPlayheadX >= oldOffset && oldPlayheadX <= oldOffset + viewportWidth)
        {
            double viewX = oldPlayheadX - oldOffset;
            // E.g. the playhead at frame 100, 4→8 px, offset 200 gives viewX 200 and a new offset
            // of 800 - 200 = 600.
            offset = frame * newPixelsPerFrame - viewX;
        }
        else
        {
            offset = TimelineWheel.ZoomHorizontalOffset(
                oldOffset + viewportWidth * 0.5, oldPixelsPerFrame, newPixelsPerFrame, oldOffset);
        }

        return Math.Clamp(offset, 0.0, maxOffset);
    }

    /// <summary>
    /// Horizontal scroll offset that keeps the content under the cursor at the same screen x across a zoom.
    /// An invalid cursor position falls back to the viewport center; clamps to [0, maxScrollOffset].
    /// </summary>
    public static double CursorAnchoredOffset(double cursorViewportX, double oldPixelsPerFrame,
        double newPixelsPerFrame, double currentOffset, double viewportWidth, double maxScrollOffset)
    {
        double maxOffset = double.IsFinite(maxScrollOffset) ? Math.Max(0.0, maxScrollOffset) : 0.0;
        double oldOffset = double.IsFinite(currentOffset) ? Math.Max(0.0, currentOffset) : 0.0;
        double vw = double.IsFinite(viewportWidth) && viewportWidth > 0 ? viewportWidth : 1.0;
        double viewportX = double.IsFinite(cursorViewportX) && cursorViewportX >= 0
            ? Math.Clamp(cursorViewportX, 0.0, vw)
            : vw * 0.5;

        double contentX = oldOffset + viewportX;
        double offset = TimelineWheel.ZoomHorizontalOffset(contentX, oldPixelsPerFrame, newPixelsPerFrame, oldOffset);
        return Math.Clamp(offset, 0.0, maxOffset);
    }

    /// <summary>
    /// Human-readable time span currently visible: fractional seconds below a minute (e.g.
    /// <c>"8.5 s in view"</c>), <c>M:SS</c> below an hour, then hours with optional minutes
    /// (e.g. <c>"2h 05m in view"</c>). Returns empty when the viewport is not measured yet.
    /// </summary>
    public static string FormatViewSpan(double viewportWidth, double pixelsPerFrame, FrameRate rate)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0 ||
            !double.IsFinite(pixelsPerFrame) || pixelsPerFrame <= 0)
        {
            return "";
        }

        double frames = viewportWidth / pixelsPerFrame;
        double seconds = rate.SecondsForFrames(frames);
        if (!double.IsFinite(seconds) || seconds <= 0) return "";

        // The cutoff is 0.995, not 1, so values that round up to 1.00 don't print as "1 s" through
        // the fractional branch.
        if (seconds < 0.995)
        {
            double s = Math.Max(0.01, Math.Round(seconds, 2));
            return s >= 1 ? "1 s in view" : $"{s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} s in view";
        }

        double half = Math.Round(seconds, 1);
        if (half < 60)
        {
            return $"{half.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} s in view";
        }

        long rounded = (long)Math.Round(seconds);
        if (rounded < 3600)
        {
            long m = rounded / 60;
            long s = rounded % 60;
            return $"{m}:{s:00} in view";
        }

        long hours = rounded / 3600;
        long minutes = rounded % 3600 / 60;
        if (minutes != 0)
        {
            return $"{hours}h {minutes:00}m in view";
        }
        return $"{hours}h in view";
    }

    private static (double floor, double ceiling) SafeRange(double minPixelsPerFrame, double maxPixelsPerFrame)
    {
        double floor = Math.Clamp(double.IsFinite(minPixelsPerFrame) ? minPixelsPerFrame : DefaultMinPixelsPerFrame,
            FloorPixelsPerFrame, MaxPixelsPerFrame);
        double ceiling = Math.Clamp(double.IsFinite(maxPixelsPerFrame) ? maxPixelsPerFrame : MaxPixelsPerFrame,
            floor, MaxPixelsPerFrame);
        return (floor, ceiling);
    }

}

/// <summary>What a wheel event means inside the timeline viewport.</summary>
public enum TimelineWheelAction
{
    Zoom,
    HorizontalPan,
    VerticalScroll,
    None,
}
