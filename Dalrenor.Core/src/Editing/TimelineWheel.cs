using System;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Testable rules for timeline wheel behavior: Ctrl+wheel zooms; Shift+wheel, Alt+wheel and
/// horizontal-axis input pan horizontally; a plain wheel scrolls vertically.
/// </summary>
public static class TimelineWheel
{
    public const double WheelZoomFactor = 1.15;

    /// <summary>
    /// Wheel delta units for one standard desktop notch. Incoming deltas are divided by this to get
    /// (possibly fractional) notches.
    /// </summary>
    public const double WheelDeltaStandard = 120.0;

    /// <summary>
    /// Per-event notch cap, after normalization by <see cref="WheelDeltaStandard"/>, so a huge delta
    /// cannot produce an extreme zoom step.
    /// </summary>
    public const double MaxWheelNotchesPerEvent = 6.0;

    /// <summary>
    /// Multiplicative zoom factor for a wheel delta — sign decides direction, magnitude (normalized
    /// by <see cref="WheelDeltaStandard"/> and capped) decides strength.
    /// </summary>
    public static double ZoomFactorForDelta(int wheelDelta)
    {
        if (wheelDelta == 0) return 1.0;

        // A 240-unit delta is 2 notches and gives 1.15^2 ≈ 1.32; a 2000-unit delta is capped at 6
        // notches.
        double notches = Math.Clamp(wheelDelta / WheelDeltaStandard, -MaxWheelNotchesPerEvent, MaxWheelNotchesPerEvent);
        return Math.Pow(WheelZoomFactor, notches);
    }

    public static TimelineWheelAction Resolve(bool control, bool shift, bool alt, bool horizontalWheel)
    {
        // Ctrl is checked first, so Ctrl+Shift zooms rather than pans.
        if (control) return TimelineWheelAction.Zoom;
        if (shift || alt || horizontalWheel) return TimelineWheelAction.HorizontalPan;
        return TimelineWheelAction.VerticalScroll;
    }

    public static double ZoomHorizontalOffset(double contentX, double oldPixelsPerFrame, double newPixelsPerFrame, double currentOffset)
    {
        // Keeps content at viewport x fixed: new offset = contentX scaled by the zoom ratio, minus
        // its viewport x. E.g. contentX 500, offset 300, zoom 4→8 gives 1000 - 200 = 800.
        if (oldPixelsPerFrame <= 0) return Math.Max(0.0, currentOffset);

        double viewX = contentX - currentOffset;
        double mappedContentX = contentX * (newPixelsPerFrame / oldPixelsPerFrame);
        return Math.Max(0.0, mappedContentX - viewX);
    }

    /// <summary>
    /// Zoom offset that pins the left edge of the whole frame under <paramref name="contentX"/> rather than
    /// the exact content position (see <see cref="ZoomHorizontalOffset"/> for the continuous form).
    /// </summary>
    public static double LegacyIntegerFrameOffset(double contentX, double oldPixelsPerFrame, double newPixelsPerFrame, double currentOffset)
    {
        if (oldPixelsPerFrame <= 0) return Math.Max(0.0, currentOffset);

        // Truncating to the frame index pins that frame's left edge instead of the pointer's
        // sub-frame position.
        double pinnedFrameLeft = Math.Max(0, (int)(contentX / oldPixelsPerFrame)) * newPixelsPerFrame;
        return Math.Max(0.0, currentOffset + (pinnedFrameLeft - contentX));
    }
}
