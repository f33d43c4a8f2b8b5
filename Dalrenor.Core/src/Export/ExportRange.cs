using Dalrenor.Core.Models;

namespace Dalrenor.Core.Export;

/// <summary>Frame range for export and proxy.
/// <c>EndFrame</c> is exclusive (that frame is not included).</summary>
public readonly record struct ExportRange(int StartFrame, int EndFrame)
{
    /// <summary>
    /// Exclusive end makes this exact, e.g. [10,25) holds 15 frames.
    /// </summary>
    public int FrameCount => EndFrame - StartFrame;

    public bool Overlaps(int startFrame, int endFrame)
        => startFrame < EndFrame && endFrame > StartFrame;

    public bool IsFullTimeline(Timeline timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        return StartFrame == 0 && EndFrame == timeline.TotalFrames;
    }

    public static ExportRange FullTimeline(Timeline timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (timeline.TotalFrames <= 0)
        {
            throw new InvalidOperationException("Timeline has no content to export.");
        }

        return new ExportRange(0, timeline.TotalFrames);
    }

    /// <summary>
    /// Range from In (default 0) inclusive to Out (default TotalFrames) exclusive.
    /// Fails when no mark is set or the span clips to nothing.
    /// </summary>
    public static bool TryFromMarks(Timeline timeline, out ExportRange range, out string? error)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        range = default;
        error = null;

        if (!timeline.HasMarks)
        {
            error = "No In or Out mark is set on this timeline.";
            return false;
        }

        if (timeline.TotalFrames <= 0)
        {
            error = "Timeline has no content to export.";
            return false;
        }

        // A missing In starts at frame 0 and a negative In is raised to 0; only an empty result
        // after clipping fails.
        var start = Math.Max(0, timeline.InFrame ?? 0);
        // Out is clamped to TotalFrames rather than rejected, so a stale Out past the end still
        // exports up to the last frame.
        var end = Math.Min(timeline.OutFrame ?? timeline.TotalFrames, timeline.TotalFrames);
        // Catches In at or after Out and an In beyond the timeline end, e.g. In 120 on a 100-frame
        // timeline gives start 120, end 100.
        if (end <= start)
        {
            error = "Marked In/Out range has no content on the timeline.";
            return false;
        }

        range = new ExportRange(start, end);
        return true;
    }

    /// <summary>
    /// Validates an explicit range against the timeline.
    /// Null StartFrame means the first frame; null EndFrame means through the last frame.
    /// </summary>
    public static ExportRange Validate(Timeline timeline, int? startFrame, int? endFrame)
    {
        ArgumentNullException.ThrowIfNull(timeline);

        if (timeline.TotalFrames <= 0)
        {
            throw new InvalidOperationException("Timeline has no content to export.");
        }

        var start = startFrame ?? 0;
        var end = endFrame ?? timeline.TotalFrames;

        if (start < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startFrame), "Start frame cannot be negative.");
        }

        // Also rejects empty ranges, since end equal to start would export zero frames.
        if (end <= start)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endFrame),
                $"End frame ({end}) must be greater than start frame ({start}).");
        }

        if (end > timeline.TotalFrames)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endFrame),
                $"End frame ({end}) exceeds timeline length ({timeline.TotalFrames} frames).");
        }

        return new ExportRange(start, end);
    }

    /// <summary>Resolve a nullable request range; null means the entire timeline.</summary>
    public static ExportRange ResolveOrFull(Timeline timeline, ExportRange? range)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        // A supplied range is re-checked against the current timeline instead of trusted, so one
        // built for a longer timeline throws here.
        return range is { } value
            ? Validate(timeline, value.StartFrame, value.EndFrame)
            : FullTimeline(timeline);
    }
}
