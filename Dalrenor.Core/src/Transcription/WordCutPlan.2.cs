using Dalrenor.Core.Editing;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// Frame ranges to remove from one track for a transcript cut, plus the frames
/// where clips are split. Applying the plan routes through
/// <see cref="EditCommands.RippleDeleteRanges"/> and reports an <see cref="EditResult"/>.
/// </summary>
public sealed class WordCutPlan
{
    public WordCutPlan(
        int trackIndex,
        IReadOnlyList<FrameRange> ranges,
        IReadOnlyList<int> splitFrames)
    {
        TrackIndex = trackIndex;
        Ranges = ranges;
        SplitFrames = splitFrames;
    }

    public int TrackIndex { get; }
    public IReadOnlyList<FrameRange> Ranges { get; }
    public IReadOnlyList<int> SplitFrames { get; }

    /// <summary>
    /// An empty plan applies as success without touching the timeline.
    /// </summary>
    public bool IsEmpty => Ranges.Count == 0;
    public int RemovedFrames => Ranges.Sum(r => r.Length);

    public EditResult ApplyTo(ProjectSession session)
    {
        if (IsEmpty)
            return EditResult.Success();
        var timeline = session.ActiveTimeline;
        // The track index is checked against the current timeline, since the plan may be applied
        // after tracks change.
        if (TrackIndex < 0 || TrackIndex >= timeline.Tracks.Count)
            return EditResult.Fail($"trackIndex {TrackIndex} out of range");
        return EditCommands.RippleDeleteRanges(
            session, TrackIndex, Ranges.Select(r => (r.Start, r.End)).ToList());
    }
}
