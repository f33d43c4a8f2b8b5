namespace Dalrenor.Core.Editing;

/// <summary>Ripple arithmetic: closing the gaps that removed clips leave on a track.</summary>
public static class RippleEngine
{
    /// <summary>
    /// New starts for the clips that stay, each moved left by the removed frames before it.
    /// Removed clips that overlap count their shared frames once.
    /// </summary>
    public static List<ClipShift> ComputeRippleShifts(
        List<(string Id, int StartFrame, int EndFrame)> clips,
        HashSet<string> removedIds)
    {
        var removed = MergeRanges(clips.Where(c => removedIds.Contains(c.Id))
            .Select(c => new FrameRange(c.StartFrame, c.EndFrame)).ToList());
        var shifts = new List<ClipShift>();
        foreach (var clip in clips.Where(c => !removedIds.Contains(c.Id)))
        {
            int shift = removed.Where(r => r.Start < clip.StartFrame)
                .Sum(r => Math.Min(r.End, clip.StartFrame) - r.Start);
            if (shift > 0) shifts.Add(new ClipShift(clip.Id, clip.StartFrame - shift));
        }
        return shifts;
    }

    /// <summary>Sorted, with overlapping or touching ranges joined; empty ranges are dropped.</summary>
    public static List<FrameRange> MergeRanges(IEnumerable<FrameRange> ranges)
    {
        var merged = new List<FrameRange>();
        foreach (var range in ranges.Where(r => r.End > r.Start).OrderBy(r => r.Start))
        {
            if (merged.Count > 0 && range.Start <= merged[^1].End)
                merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, range.End) };
            else
                merged.Add(range);
        }
        return merged;
    }
}
