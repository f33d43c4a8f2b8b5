using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Maps timeline content (column) x-ranges to source waveform peaks through the
/// clip's own frame ↔ source math. Columns are clamped to the clip's timeline
/// extent; columns outside it render as silence.
/// </summary>
public static class WaveformSampler
{
    /// <summary>
    /// Source-time, in seconds (source frame ÷ fps), of a clip's fractional
    /// TIMELINE frame: <c>(TrimStartFrame + (timelineFrame − StartFrame) ×
    /// speed) / fps</c>. <c>double.NaN</c> where that mapping is undefined
    /// (fps ≤ 0, an empty clip, a non-finite or non-positive speed, or a
    /// non-finite frame).
    /// </summary>
    public static double SourceSecondsForTimelineFrame(Clip clip, double timelineFrame, double fps)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (fps <= 0)
            return double.NaN;
        if (clip.DurationFrames <= 0)
            return double.NaN;
        if (!double.IsFinite(clip.Speed) || clip.Speed <= 0)
            return double.NaN;
        if (!double.IsFinite(timelineFrame))
            return double.NaN;

        // A negative trim start counts as zero. Example: trim 100, start 50, frame 60, speed 2,
        // fps 25 gives (100 + 20) / 25 = 4.8 s.
        var sourceFrame = Math.Max(0, clip.TrimStartFrame) + ((timelineFrame - clip.StartFrame) * clip.Speed);
        return sourceFrame / fps;
    }

    /// <summary>
    /// Peaks for <paramref name="columnCount"/> equal columns of the visible
    /// content-x range, each intersected with the clip's
    /// <c>[StartFrame, EndFrame)</c> span. Empty when
    /// <paramref name="columnCount"/> is not positive; all zero when the inputs
    /// cannot be mapped; columns outside the clip are zero.
    /// </summary>
    public static float[] SampleVisibleColumns(
        Clip clip,
        double fps,
        WaveformEnvelope envelope,
        double pixelsPerFrame,
        double visibleStartContentX,
        double visibleEndContentX,
        int columnCount)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(envelope);
        if (columnCount <= 0)
            return Array.Empty<float>();

        var peaks = new float[columnCount];
        // From here every invalid input returns all-zero peaks of the requested length, never an
        // empty array, so callers always get columnCount values.
        if (fps <= 0 || pixelsPerFrame <= 0 || !double.IsFinite(pixelsPerFrame))
            return peaks;
        if (clip.DurationFrames <= 0)
            return peaks;
        if (!double.IsFinite(clip.Speed) || clip.Speed <= 0)
            return peaks;
        if (!double.IsFinite(visibleStartContentX) || !double.IsFinite(visibleEndContentX))
            return peaks;
        if (visibleEndContentX <= visibleStartContentX)
            return peaks;

        var clipStartFrame = clip.StartFrame;
        var clipEndFrame = clip.EndFrame;
        // Columns split the visible content x range evenly; dividing by pixelsPerFrame turns an x
        // value into a timeline frame.
        var columnWidth = (visibleEndContentX - visibleStartContentX) / columnCount;
        for (var column = 0; column < columnCount; column++)
        {
            var firstFrame = (visibleStartContentX + column * columnWidth) / pixelsPerFrame;
            var endFrame = (visibleStartContentX + (column + 1) * columnWidth) / pixelsPerFrame;
            // Each column is clipped to the clip's span, so edge columns sample only the part that
            // overlaps the clip.
            firstFrame = Math.Max(firstFrame, clipStartFrame);
            endFrame = Math.Min(endFrame, clipEndFrame);
            // Columns wholly outside the clip render as silence.
            if (endFrame <= firstFrame)
            {
                peaks[column] = 0f;
            }
            else
            {
                var firstSecond = SourceSecondsForTimelineFrame(clip, firstFrame, fps);
                var endSecond = SourceSecondsForTimelineFrame(clip, endFrame, fps);
                peaks[column] = envelope.PeakForRange(firstSecond, endSecond);
            }
        }

        return peaks;
    }
}
