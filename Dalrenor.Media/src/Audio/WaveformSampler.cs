/*
 * Maps timeline geometry to source time and samples a waveform envelope for the visible columns of
 * a clip. SampleVisibleColumns splits the visible content-x range into equal columns and turns
 * each column's edges into timeline frames. It limits those frames to the clip's span, maps both
 * ends through SourceSecondsForTimelineFrame and asks the envelope for the peak over that source
 * range. Invalid input yields NaN or zeros rather than exceptions.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Pure mapping from timeline geometry to <see cref="WaveformEnvelope"/> peaks.</summary>
public static class WaveformSampler
{
    /// <summary>Timeline frame → source seconds using stored clip speed and trim. Returns NaN for invalid geometry.</summary>
    public static double SourceSecondsForTimelineFrame(Clip clip, double timelineFrame, double fps)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (fps <= 0)
        {
            return double.NaN;
        }

        var durationFrames = clip.DurationFrames;
        if (durationFrames <= 0)
        {
            return double.NaN;
        }

        var speed = clip.Speed;
        if (double.IsNaN(speed) || speed <= 0 || double.IsInfinity(speed))
        {
            return double.NaN;
        }

        // A negative trim is treated as zero.
        var trimStart = Math.Max(0, clip.TrimStartFrame);
        var framesFromStart = timelineFrame - clip.StartFrame;
        if (double.IsNaN(framesFromStart) || double.IsInfinity(framesFromStart))
        {
            return double.NaN;
        }

        // StartFrame 100, trim 50, speed 2, fps 25 and timeline frame 110 give (50 + 10 × 2) / 25
        // = 2.8 seconds.
        return (trimStart + framesFromStart * speed) / fps;
    }

    /// <summary>Visible-only column buckets for waveform drawing. Each column is the max peak overlapping its content-x span; columns outside the clip stay zero.</summary>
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
        {
            return Array.Empty<float>();
        }

        var result = new float[columnCount];
        // Invalid geometry still returns columnCount zeros, so callers always get the length they
        // asked for.
        if (fps <= 0 || pixelsPerFrame <= 0 || double.IsNaN(pixelsPerFrame) || double.IsInfinity(pixelsPerFrame))
        {
            return result;
        }

        var durationFrames = clip.DurationFrames;
        if (durationFrames <= 0)
        {
            return result;
        }

        var speed = clip.Speed;
        if (double.IsNaN(speed) || speed <= 0 || double.IsInfinity(speed))
        {
            return result;
        }

        if (double.IsNaN(visibleStartContentX) || double.IsNaN(visibleEndContentX)
            || double.IsInfinity(visibleStartContentX) || double.IsInfinity(visibleEndContentX))
        {
            return result;
        }

        if (visibleEndContentX <= visibleStartContentX)
        {
            return result;
        }

        var tlStart = (double)clip.StartFrame;
        var tlEnd = (double)clip.EndFrame;
        var span = visibleEndContentX - visibleStartContentX;
        // A visible span of 0 to 400 across 4 columns gives columns 100 wide.
        var columnWidth = span / columnCount;
        for (var c = 0; c < columnCount; c++)
        {
            var left = visibleStartContentX + c * columnWidth;
            var right = visibleStartContentX + (c + 1) * columnWidth;
            // Dividing content x by pixelsPerFrame assumes content x 0 is timeline frame 0.
            var startFrame = left / pixelsPerFrame;
            var endFrame = right / pixelsPerFrame;
            startFrame = Math.Max(startFrame, tlStart);
            endFrame = Math.Min(endFrame, tlEnd);
            // Columns wholly before or after the clip, or too narrow to overlap it, stay silent.
            if (endFrame <= startFrame)
            {
                result[c] = 0f;
                continue;
            }

            var startSec = SourceSecondsForTimelineFrame(clip, startFrame, fps);
            var endSec = SourceSecondsForTimelineFrame(clip, endFrame, fps);
            result[c] = envelope.PeakForRange(startSec, endSec);
        }

        return result;
    }
}
