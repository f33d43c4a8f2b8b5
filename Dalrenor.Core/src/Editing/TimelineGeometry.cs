using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Pure timeframe ↔ pixel math plus ruler tick-level selection and timecode formatting.
/// </summary>
public sealed class TimelineGeometry
{
    public const double DefaultPixelsPerFrame = 4.0;
    /// <summary>Smallest px/frame this geometry accepts.</summary>
    public const double MinPixelsPerFrame = 0.0001;
    public const double MaxPixelsPerFrame = 40.0;
    public const double DefaultTrackHeight = 50.0;
    public const double MinTrackHeight = 32.0;
    public const double MaxTrackHeight = 200.0;
    public const double TrackResizeHandleZone = 6.0;
    public const double DefaultRulerHeight = 24.0;
    public const double DefaultHeaderWidth = 100.0;
    public const double ClipVerticalInset = 2.0;
    public const double EndPaddingFrames = 90.0; // ~3s at 30fps
    // Ruler tick-label layout:
    public const double RulerLabelCharPx = 6.0;   // approx width per character at ruler font size
    public const double RulerLabelOffsetPx = 3.0; // inset from a tick's left edge to the label
    public const double RulerLabelGapPx = 4.0;    // minimum clear space after a label before the next

    public TimelineGeometry(double pixelsPerFrame,
                            IReadOnlyList<double> trackHeights,
                            double headerWidth = DefaultHeaderWidth,
                            double rulerHeight = DefaultRulerHeight)
    {
        PixelsPerFrame = Math.Clamp(pixelsPerFrame, MinPixelsPerFrame, MaxPixelsPerFrame);
        HeaderWidth = headerWidth;
        RulerHeight = rulerHeight;
        // An empty height list still yields one default lane, so TrackAtY, TrackYAt and
        // CumulativeY never face an empty set.
        TrackHeights = trackHeights.Count == 0 ? new[] { DefaultTrackHeight } : trackHeights.ToArray();
        var cum = new double[TrackHeights.Count];
        double y = RulerHeight;
        // CumulativeY[i] is the top of lane i and starts below the ruler; e.g. ruler 24 with
        // heights 50 and 80 gives tops 24 and 74 and a ContentHeight of 154.
        for (int i = 0; i < TrackHeights.Count; i++) { cum[i] = y; y += TrackHeights[i]; }
        CumulativeY = cum;
        ContentHeight = y;
    }

    public static TimelineGeometry FromTimeline(Timeline timeline, double pixelsPerFrame,
                                                double headerWidth = DefaultHeaderWidth,
                                                double rulerHeight = DefaultRulerHeight)
    {
        // A zero or negative DisplayHeight means the track has no stored height, so it gets the
        // default; every height then goes through the same clamp as a resize.
        double[] heights = timeline.Tracks.Select(t => ClampTrackHeight(t.DisplayHeight > 0 ? t.DisplayHeight : DefaultTrackHeight)).ToArray();
        // This duplicates the constructor's empty rule so that a timeline with no tracks still
        // gets one lane.
        if (heights.Length == 0) heights = new[] { DefaultTrackHeight };
        return new TimelineGeometry(pixelsPerFrame, heights, headerWidth, rulerHeight);
    }

    public double PixelsPerFrame { get; }
    public double HeaderWidth { get; }
    public double RulerHeight { get; }
    public IReadOnlyList<double> TrackHeights { get; }
    public IReadOnlyList<double> CumulativeY { get; }
    public double ContentHeight { get; }
    public int TrackCount => TrackHeights.Count;

    public static double ClampTrackHeight(double height) =>
        !double.IsFinite(height) ? DefaultTrackHeight : Math.Clamp(height, MinTrackHeight, MaxTrackHeight);

    public double TrackHeightAt(int index) =>
        index < 0 || index >= TrackHeights.Count ? DefaultTrackHeight : TrackHeights[index];

    public double TrackYAt(int index) =>
        index < 0 || index >= CumulativeY.Count ? RulerHeight : CumulativeY[index];

    /// <summary>Left edge (content coordinate, includes header) of a frame column.</summary>
    public double XForFrame(int frame) => HeaderWidth + frame * PixelsPerFrame;

    /// <summary>Frame column under a content x-coordinate (clamped to >= 0).</summary>
    public int FrameAtX(double x) => PixelsPerFrame <= 0 ? 0 : Math.Max(0, (int)Math.Floor((x - HeaderWidth) / PixelsPerFrame));

    /// <summary>Track index whose lane contains a content y-coordinate (clamped to the last track).</summary>
    public int TrackAtY(double y)
    {
        for (int i = 0; i < CumulativeY.Count; i++)
        {
            // A y above the ruler falls into lane 0 because only the lower edge of each lane is
            // tested.
            if (y < CumulativeY[i] + TrackHeights[i]) return i;
        }
        // A y below the last lane maps to the last track, not to -1.
        return Math.Max(0, TrackCount - 1);
    }

    /// <summary>Clip rectangle (content coords) for a clip on the given track lane.</summary>
    public (double X, double Y, double Width, double Height) ClipRect(Clip clip, int trackIndex)
    {
        double h = TrackHeightAt(trackIndex);
        // Width is floored at 1 px so a zero-length or heavily zoomed-out clip still has a hit
        // target.
        double w = Math.Max(1.0, clip.DurationFrames * PixelsPerFrame);
        return (XForFrame(clip.StartFrame), TrackYAt(trackIndex) + ClipVerticalInset, w, Math.Max(1.0, h - ClipVerticalInset * 2));
    }

    /// <summary>Total content width for <paramref name="totalFrames"/> plus trailing padding.</summary>
    public double ContentWidth(int totalFrames) =>
        HeaderWidth + Math.Max(totalFrames + EndPaddingFrames, 30.0) * PixelsPerFrame;

    /// <summary>
    /// Frame range covering a horizontal viewport, padded by one major tick interval on each side.
    /// </summary>
    public static (int First, int Last) VisibleTickFrames(double viewLeft, double viewRight, double pixelsPerFrame, int majorIntervalFrames)
    {
        if (pixelsPerFrame <= 0 || !double.IsFinite(pixelsPerFrame)) return (0, 0);
        int stride = Math.Max(1, majorIntervalFrames);
        // Padding by one major stride draws the labels of ticks just left of the viewport, since
        // their text extends into view.
        int first = Math.Max(0, (int)Math.Floor(viewLeft / pixelsPerFrame) - stride);
        // Last is never below first, even when viewRight < viewLeft.
        int last = Math.Max(first, (int)Math.Ceiling(Math.Max(viewLeft, viewRight) / pixelsPerFrame) + stride);
        return (first, last);
    }

    /// <summary>Horizontal span intersection of an item with the visible range, or null when they don't overlap.</summary>
    public static (double X, double W)? IntersectHorizontal(double x, double width, double viewLeft, double viewRight)
    {
        double left = Math.Max(x, viewLeft);
        double right = Math.Min(x + width, viewRight);
        if (right <= left) return null;
        return (left, right - left);
    }

    /// <summary>
    /// Ruler major-tick interval in frames: the smallest standard span whose on-screen width is ≥ 80 px.
    /// Falls back to <paramref name="fps"/> (or 30) when the inputs are unusable.
    /// </summary>
    public static int MajorTickIntervalFrames(double pixelsPerFrame, int fps)
    {
        if (pixelsPerFrame <= 0 || !double.IsFinite(pixelsPerFrame) || fps <= 0)
        {
            return fps > 0 ? fps : 30;
        }

        double minMajorPx = 80.0;
        // At 4 px/frame, a major tick needs at least 20 frames.
        double minFrames = minMajorPx / pixelsPerFrame;

        // Sub-second spans: frame counts that divide the frame rate evenly, only considered while the
        // minimum span is under one second.
        if (minFrames < fps)
        {
            foreach (int k in new[] { 1, 2, 3, 4, 5, 6, 8, 10, 12, 15, 20, 30 })
            {
                // Spans must divide fps so ticks land on whole seconds; at 30 fps and 20 frames
                // minimum, 20 is chosen (30/20 would not divide it, but 20 does, since 30 % 20 !=
                // 0; the loop actually picks the next divisor, 30 is excluded by k < fps, so it
                // falls through to 1 s).
                if (k < fps && fps % k == 0 && k >= minFrames) return k;
            }
        }

        int[] spanSeconds = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200, 1800, 3600, 7200, 14400, 21600, 43200, 86400 };
        foreach (int span in spanSeconds)
        {
            int t = span * fps;
            if (t >= minFrames) return t;
        }
        // When even a full day is too narrow, the largest span is used rather than growing
        // further.
        return spanSeconds[^1] * fps;
    }

    /// <summary>
    /// Unlabeled minor-grid divisions between two major ticks: the largest even divisor of the major span
    /// that leaves at least 12 px per division. Returns 0 when minors would not fit.
    /// </summary>
    public static int MinorSubdivisions(int framesPerMajor, double pixelsPerFrame)
    {
        if (framesPerMajor <= 1 || pixelsPerFrame <= 0 || !double.IsFinite(pixelsPerFrame)) return 0;

        double majorPx = framesPerMajor * pixelsPerFrame;
        foreach (int divisor in new[] { 10, 6, 5, 4, 3, 2 })
        {
            // Divisors are tried from the largest down, so the finest grid that still keeps 12 px
            // per division wins; e.g. 30 frames at 4 px = 120 px, so 10 divisions of 12 px.
            if (framesPerMajor % divisor == 0 && majorPx / divisor >= 12.0) return divisor;
        }
        return 0;
    }

    /// <summary>Format a frame as a timecode at the given fps (SMPTE or drop-frame labels via <paramref name="dropFrame"/>).</summary>
    public static string FormatTimecode(int frame, int fps, bool dropFrame = false)
    {
        if (fps <= 0) fps = 30;
        // Drop-frame numbering is resolved before splitting, so the fields below are plain
        // arithmetic on the label count.
        long labelFrames = FrameRate.TimecodeLabelFrame(frame, fps, dropFrame);
        long ff = labelFrames % fps;
        long totalSeconds = labelFrames / fps;
        char sep = dropFrame ? ';' : ':';
        long ss = totalSeconds % 60;
        long mm = (totalSeconds / 60) % 60;
        long hh = totalSeconds / 3600;
        // The hour field appears only when it is non-zero, which keeps short timelines as
        // MM:SS:FF.
        return hh > 0
            ? $"{hh}:{mm:D2}:{ss:D2}{sep}{ff:D2}"
            : $"{mm:D2}:{ss:D2}{sep}{ff:D2}";
    }

    /// <summary>
    /// Monitor / transport playhead frame clamped to the last decodable picture: at the timeline end we show
    /// the final frame, not a blank canvas at frame count.
    /// </summary>
    public static int MonitorPictureFrame(int playhead, int totalFrames)
    {
        if (totalFrames <= 0) return Math.Max(0, playhead);
        // The frame count itself is one past the last picture, so it maps to count - 1.
        if (playhead >= totalFrames) return totalFrames - 1;
        return Math.Max(0, playhead);
    }

    /// <summary>
    /// Always-full SMPTE / drop-frame timecode (<c>HH:MM:SS:FF</c> or <c>;FF</c>) — never truncated. Use
    /// <see cref="RulerLabel"/> for space-limited ruler ticks.
    /// </summary>
    public static string FormatTimecodeFull(int frame, int fps, bool dropFrame = false)
    {
        if (fps <= 0) fps = 30;
        long labelFrames = FrameRate.TimecodeLabelFrame(frame, fps, dropFrame);
        long ff = labelFrames % fps;
        long totalSeconds = labelFrames / fps;
        long ss = totalSeconds % 60;
        long mm = (totalSeconds / 60) % 60;
        long hh = totalSeconds / 3600;
        char sep = dropFrame ? ';' : ':';
        return $"{hh:D2}:{mm:D2}:{ss:D2}{sep}{ff:D2}";
    }

    /// <summary>
    /// Ruler tick label that degrades gracefully rather than getting cut off: the full timecode
    /// (drop-frame with <c>;</c>) is preferred when it fits, then compact
    /// <c>H:MM:SS</c> / <c>M:SS</c>, then whole seconds, and finally empty when there's no room.
    /// </summary>
    public static string RulerLabel(int frame, int fps, double availablePx, bool dropFrame = false)
    {
        // Below 10 px not even the shortest label plus its gap can fit, so none is attempted.
        if (!double.IsFinite(availablePx) || availablePx < 10) return "";

        string full = FormatTimecode(frame, fps, dropFrame);
        if (LabelFits(full, availablePx)) return full;

        string compact = CompactTimecode(frame, fps, dropFrame);
        if (LabelFits(compact, availablePx)) return compact;

        if (fps <= 0) fps = 30;
        string seconds = $"{FrameRate.TimecodeLabelFrame(frame, fps, dropFrame) / fps}s";
        if (LabelFits(seconds, availablePx)) return seconds;

        return "";
    }

    private static bool LabelFits(string text, double availablePx) =>
        text.Length * RulerLabelCharPx + RulerLabelGapPx <= availablePx;

    /// <summary>Shorter timecode for the ruler/transport when there's no room for the full frame-level one.</summary>
    public static string CompactTimecode(int frame, int fps, bool dropFrame = false)
    {
        if (fps <= 0) fps = 30;
        long trunc = FrameRate.TimecodeLabelFrame(frame, fps, dropFrame) / fps;
        long ss = trunc % 60;
        long mm = (trunc / 60) % 60;
        long hh = trunc / 3600;
        // The minutes field is unpadded here, unlike FormatTimecode, so "1:05" is shorter than
        // "01:05".
        return hh > 0 ? $"{hh}:{mm:D2}:{ss:D2}" : $"{mm}:{ss:D2}";
    }

    /// <summary>Frame column under a viewport x-coordinate at the given scroll offset (clamped to >= 0).</summary>
    public static int FrameAtViewportX(double viewX, double horizontalOffset, double pixelsPerFrame)
    {
        if (!double.IsFinite(viewX) || !double.IsFinite(horizontalOffset) || !double.IsFinite(pixelsPerFrame))
            return 0;

        return Math.Max(0, (int)Math.Floor((horizontalOffset + viewX) / Math.Max(pixelsPerFrame, MinPixelsPerFrame)));
    }

    /// <summary>Nearest frame boundary under a viewport x-coordinate, used for drop positions (clamped to >= 0).</summary>
    public static int DropFrameAtViewportX(double viewX, double horizontalOffset, double pixelsPerFrame)
    {
        if (!double.IsFinite(viewX) || !double.IsFinite(horizontalOffset) || !double.IsFinite(pixelsPerFrame))
            return 0;

        // Rounding to the nearest boundary, rather than flooring, lets a drop snap to whichever
        // frame edge is closer.
        return Math.Max(0, (int)Math.Round((horizontalOffset + viewX) / Math.Max(pixelsPerFrame, MinPixelsPerFrame),
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Drag-past-edge auto-scroll: while the pointer is within <paramref name="edgePx"/> of either viewport
    /// edge, returns the offset moved by the overshoot, or null when no scroll is needed.
    /// </summary>
    public static double? AutoScrollHorizontalOffset(double viewX, double currentOffset, double viewportWidth,
        double contentWidth, double scrollableWidth, double edgePx = 36)
    {
        if (!double.IsFinite(viewX) || !double.IsFinite(currentOffset) || !double.IsFinite(viewportWidth) || viewportWidth <= 0)
            return null;

        double offset = Math.Max(0, currentOffset);
        if (viewX < edgePx)
        {
            double next = Math.Max(0, offset - (edgePx - viewX));
            // Moves under 0.01 px return null, so callers don't repaint for no change.
            return next < offset - 0.01 ? next : null;
        }

        if (viewX > viewportWidth - edgePx)
        {
            // The right-overshoot offset is bounded by the current scrollable extent.
            double extent = double.IsFinite(contentWidth) ? contentWidth : 0;
            double scrollable = double.IsFinite(scrollableWidth) ? scrollableWidth : 0;
            // The larger of the two extents is taken, so the drag can scroll as far as either
            // figure allows.
            double maxOffset = Math.Max(scrollable, Math.Max(0, extent - viewportWidth));
            double next = Math.Min(maxOffset, offset + (viewX - (viewportWidth - edgePx)));
            return next > offset + 0.01 ? next : null;
        }

        return null;
    }

    /// <summary>
    /// Extra vertical scroll allowance of the header scroller over the body: from the two viewport heights
    /// when both are known, otherwise from the body's actual height.
    /// </summary>
    public static double HeaderScrollHeightAllowance(double headerViewportHeight, double bodyViewportHeight,
        double bodyActualHeight)
    {
        if (double.IsFinite(headerViewportHeight) && headerViewportHeight > 1.0 &&
            double.IsFinite(bodyViewportHeight) && bodyViewportHeight > 1.0)
        {
            return Math.Max(0.0, headerViewportHeight - bodyViewportHeight);
        }

        if (double.IsFinite(bodyViewportHeight) && bodyViewportHeight > 1.0 &&
            double.IsFinite(bodyActualHeight) && bodyActualHeight > 1.0)
        {
            return Math.Max(0.0, bodyActualHeight - bodyViewportHeight);
        }

        return 0.0;
    }

    /// <summary>
    /// Bottom new-audio-track threshold: when the content can scroll, or already exceeds the viewport once
    /// <paramref name="bottomDropLip"/> is added, the threshold moves up by the lip; otherwise it is the
    /// content height.
    /// </summary>
    public static double BottomNewAudioTrackThreshold(double contentHeight, double viewportHeight,
        double scrollableHeight, double bottomDropLip)
    {
        double ch = double.IsFinite(contentHeight) ? Math.Max(0.0, contentHeight) : 0.0;
        double lip = double.IsFinite(bottomDropLip) ? Math.Max(0.0, bottomDropLip) : 0.0;
        bool overflow = (double.IsFinite(scrollableHeight) && scrollableHeight > 1.0) ||
                         (double.IsFinite(viewportHeight) && viewportHeight > 1.0 && ch + lip > viewportHeight);
        // The threshold is lifted by the lip so the drop zone stays reachable inside a scrolling
        // view.
        return overflow ? Math.Max(0.0, ch - lip) : ch;
    }
}
