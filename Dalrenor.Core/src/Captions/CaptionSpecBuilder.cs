/*
 * Normalizes a list of caption clips in place into an ordered, non-overlapping run on frame
 * timing. Apply sorts the clips by start and resolves overlaps between neighbours. It then bridges
 * short gaps, optionally including one up to the timeline end, and finally removes or trims
 * whatever overlap is left. The static helpers validate gap limits in seconds and convert them to
 * frames.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Captions;

/// <summary>Builds timing and style specifications shared by caption importers.</summary>
public static class CaptionSpecBuilder
{
    /// <summary>A one-word gap still within 0.5 seconds is bridged; longer gaps remain gaps.</summary>
    public const double DefaultMaximumGapSeconds = 0.5;

    /// <summary>Two seconds bridges every realistic spoken gap while retaining a sane limit.</summary>
    public const double MaximumGapSecondsLimit = 2.0;

    /// <summary>Subtitle import stays literal; transcript generation chooses its own small gap.</summary>
    public const double SubtitleImportGapSeconds = 0.0;

    public static bool IsValidGapSeconds(double seconds)
        => double.IsFinite(seconds) && seconds is >= 0.0 and <= MaximumGapSecondsLimit;

    /// <summary>
    /// Non-finite input falls back to the 0.5 s default rather than to either bound; finite values
    /// are clamped into 0..2 s.
    /// </summary>
    public static double ClampGapSeconds(double seconds)
        => double.IsFinite(seconds)
            ? Math.Clamp(seconds, 0.0, MaximumGapSecondsLimit)
            : DefaultMaximumGapSeconds;

    /// <summary>Close only real gaps; explicit blanks and overlaps remain authoritative.</summary>
    public static void Apply(
        List<Clip> clips,
        double fps,
        double maximumGapSeconds = DefaultMaximumGapSeconds,
        int? timelineEndFrame = null)
    {
        ArgumentNullException.ThrowIfNull(clips);
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive");
        if (clips.Count == 0) return;

        // OrderBy is stable, so clips sharing a start frame keep their relative order, and the
        // later one in the list wins in ResolveOverlaps. The list is then refilled so the caller's
        // list object is reordered.
        var ordered = clips.OrderBy(c => c.StartFrame).ToList();
        clips.Clear();
        clips.AddRange(ordered);

        // The order of steps matters: gaps are measured only after overlaps are trimmed, and the
        // final pass cleans up the one-frame stubs ResolveOverlaps leaves behind.
        ResolveOverlaps(clips);
        int gapFrames = GapFrames(ClampGapSeconds(maximumGapSeconds), fps);
        CloseGaps(clips, gapFrames, timelineEndFrame);
        FlattenToOverwrite(clips);
    }

    /// <summary>
    /// Midpoints round away from zero: 0.5 s at 25 fps is 12.5 and becomes 13 frames.
    /// </summary>
    public static int GapFrames(double seconds, double fps)
        => (int)Math.Round(seconds * fps, MidpointRounding.AwayFromZero);

    private static void ResolveOverlaps(List<Clip> clips)
    {
        // The durations are snapshotted before any edit, so the shorter-than-next test compares
        // original lengths even after an earlier pass has trimmed a clip.
        var durations = clips.Select(c => c.DurationFrames).ToArray();
        for (int i = 0; i + 1 < clips.Count; i++)
        {
            var current = clips[i];
            var next = clips[i + 1];
            int overlap = current.EndFrame - next.StartFrame;
            if (overlap <= 0) continue;

            // After sorting, this means both clips start on the same frame. The earlier clip is
            // cut to a single frame, which still overlaps, and FlattenToOverwrite later removes
            // it.
            if (next.StartFrame <= current.StartFrame)
            {
                // A later cue starting at the same frame supersedes the earlier one.
                current.DurationFrames = 1;
                continue;
            }

            int nextStart = next.StartFrame + 1;
            // Delaying next by one frame is allowed only if it still starts before the clip after
            // it.
            bool laterClipUnaffected = i + 2 >= clips.Count || nextStart < clips[i + 2].StartFrame;
            bool canMoveOneFrameLater = overlap == 1
                && durations[i] < durations[i + 1]
                && next.DurationFrames > 1
                && laterClipUnaffected;

            // Example: a clip ending at 10 and a longer next clip starting at 9 overlap by 1
            // frame, so next moves to start at 10 and loses one frame, and the shorter clip keeps
            // its full length.
            if (canMoveOneFrameLater)
            {
                next.StartFrame = nextStart;
                next.DurationFrames -= 1;
            }
            else
            {
                // In every other overlap the earlier clip is cut to end where next starts. Because
                // both starts differ here, that is at least one frame.
                current.DurationFrames = Math.Max(1, next.StartFrame - current.StartFrame);
            }
        }
    }

    private static void CloseGaps(List<Clip> clips, int maxGapFrames, int? timelineEndFrame)
    {
        // A gap limit of 0 frames (as with SubtitleImportGapSeconds) leaves every gap as it is.
        if (maxGapFrames <= 0) return;

        for (int i = 0; i + 1 < clips.Count; i++)
        {
            int gap = clips[i + 1].StartFrame - clips[i].EndFrame;
            // Only true gaps up to the limit are bridged by stretching the earlier clip to the
            // next start. At 13 frames a 13-frame gap closes and a 14-frame gap stays open.
            if (gap > 0 && gap <= maxGapFrames)
            {
                clips[i].DurationFrames = clips[i + 1].StartFrame - clips[i].StartFrame;
            }
        }

        // The trailing gap is bridged only when the caller supplies a timeline end, using the same
        // limit.
        if (timelineEndFrame is not { } timelineEnd) return;

        var last = clips[^1];
        int trailingGap = timelineEnd - last.EndFrame;
        if (trailingGap > 0 && trailingGap <= maxGapFrames)
        {
            last.DurationFrames = timelineEnd - last.StartFrame;
        }
    }

    private static void FlattenToOverwrite(List<Clip> clips)
    {
        // Walks backwards so that removing clip i leaves the already-checked later clips in place,
        // and the next comparison pairs clip i-1 with the clip that superseded i.
        for (int i = clips.Count - 2; i >= 0; i--)
        {
            var current = clips[i];
            var next = clips[i + 1];
            if (current.EndFrame <= next.StartFrame) continue;
            // A clip whose successor starts on the same frame is dropped entirely; any other
            // overlap is trimmed so the earlier clip ends at the successor's start.
            if (next.StartFrame <= current.StartFrame)
            {
                clips.RemoveAt(i);
                continue;
            }
            current.DurationFrames = next.StartFrame - current.StartFrame;
        }
    }
}
