/*
 * Describes how an export frame range is split into consecutive segments, some of which copy
 * frames from a source file. Create checks its arguments, runs Validate, then totals the frames of
 * Copy segments into CopiedFrames. The optional frame rate and the range start are attached to the
 * plan as init properties. Validate can also be called on its own and throws unless the segments
 * exactly tile the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>A segment of frames, either requiring transcoding or fast-copying.</summary>
public sealed record SmartRenderSegment(
    SmartRenderSegmentKind Kind,
    int StartFrame,
    int FrameCount,
    string? SourcePath = null,
    double SourceStartSeconds = 0.0);

/// <summary>A finalized plan for partitioning an export timeline into smart-render segments.</summary>
public sealed record SmartRenderPlan(
    IReadOnlyList<SmartRenderSegment> Segments,
    int CopiedFrames,
    int TotalFrames,
    string Reason)
{
    public bool HasCopySegments => CopiedFrames > 0;

    /// <summary>
    /// The rate is stored only in Rate. Reading Fps gives Rate's Nominal value, or 0 when there is
    /// no rate. Setting Fps to 0 clears Rate, and any other value becomes a rate of value/1.
    /// </summary>
    public int Fps
    {
        get => Rate?.Nominal ?? 0;
        init => Rate = value != 0 ? new FrameRate(value, 1) : null;
    }

    public FrameRate? Rate { get; init; }

    public int RangeStartFrame { get; init; }

    /// <summary>
    /// The end is exclusive. For example, start 100 with 50 total frames gives 150, the first frame
    /// after the range.
    /// </summary>
    public int RangeEndFrame => RangeStartFrame + TotalFrames;

    /// <summary>
    /// An fps of 0 means no frame rate, so the plan's Rate is null.
    /// </summary>
    public static SmartRenderPlan Create(IReadOnlyList<SmartRenderSegment> segments, int totalFrames, string reason, int fps = 0, int rangeStartFrame = 0)
        => Create(segments, totalFrames, reason, fps != 0 ? new FrameRate(fps, 1) : null, rangeStartFrame);

    public static SmartRenderPlan Create(IReadOnlyList<SmartRenderSegment> segments, int totalFrames, string reason, FrameRate? rate, int rangeStartFrame = 0)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(reason);

        if (totalFrames < 0)
            throw new ArgumentOutOfRangeException(nameof(totalFrames), "Total frames must be non-negative.");
        if (rangeStartFrame < 0)
            throw new ArgumentOutOfRangeException(nameof(rangeStartFrame), "Range start frame must be non-negative.");

        Validate(segments, totalFrames, rangeStartFrame);

        // Only Copy segments are counted. For example, a Copy segment of 30 frames plus another
        // kind of segment of 20 frames gives CopiedFrames 30 out of 50.
        var copiedFrames = segments.Where(s => s.Kind == SmartRenderSegmentKind.Copy).Sum(s => s.FrameCount);

        return new SmartRenderPlan(segments, copiedFrames, totalFrames, reason)
        {
            Rate = rate,
            RangeStartFrame = rangeStartFrame,
        };
    }

    public static void Validate(IReadOnlyList<SmartRenderSegment> segments, int totalFrames, int rangeStartFrame = 0)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (totalFrames < 0)
            throw new ArgumentOutOfRangeException(nameof(totalFrames), "Total frames must be non-negative.");
        if (rangeStartFrame < 0)
            throw new ArgumentOutOfRangeException(nameof(rangeStartFrame), "Range start frame must be non-negative.");

        // For an empty range, an empty list passes, as does a list whose frame counts sum to zero.
        // The per-segment checks are skipped in this case.
        if (totalFrames == 0)
        {
            if (segments.Count > 0 && segments.Sum(s => s.FrameCount) != 0)
                throw new InvalidOperationException("Non-empty segment list with non-zero frame count provided for 0 total frames.");
            return;
        }

        if (segments.Count == 0)
            throw new InvalidOperationException("Segments list cannot be empty when totalFrames > 0.");

        // Each segment must begin exactly where the previous one ended, so there are no gaps or
        // overlaps. For example, segments (100,30) and (130,20) from start 100 move the expected
        // start to 150.
        var expectedStart = rangeStartFrame;
        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            if (s.FrameCount <= 0)
                throw new InvalidOperationException($"Segment {i} has non-positive frame count: {s.FrameCount}.");
            if (s.StartFrame != expectedStart)
                throw new InvalidOperationException($"Segment {i} start frame {s.StartFrame} does not match expected frame {expectedStart}.");
            // A Copy segment needs a path to copy from, while other kinds may leave it null.
            if (s.Kind == SmartRenderSegmentKind.Copy && string.IsNullOrEmpty(s.SourcePath))
                throw new InvalidOperationException($"Copy segment {i} has null or empty SourcePath.");

            expectedStart += s.FrameCount;
        }

        // After the walk, the covered span must equal totalFrames. In the example above, 150 − 100
        // = 50.
        var actualFramesCovered = expectedStart - rangeStartFrame;
        if (actualFramesCovered != totalFrames)
            throw new InvalidOperationException($"Segments do not tile total frames: covered {actualFramesCovered} frames, expected {totalFrames}.");
    }
}
