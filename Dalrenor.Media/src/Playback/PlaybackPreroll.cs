using Dalrenor.Core;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

/// <summary>
/// Preroll is scenario policy over CLIP boundaries, not track neighbors: a clip starting within the lookahead window gets its first source frame
/// decoded while the preview is still on the previous frame.
/// </summary>
public static class PlaybackPreroll
{
    public const double LeadSeconds = 1.5;

    public static int LeadFrames(double fps)
    {
        // Rates below 1 fps are treated as 1 so the lead never falls below 2 frames; e.g. 30 fps
        // gives 45.
        return (int)Math.Ceiling(LeadSeconds * Math.Max(1, fps));
    }

    public static IReadOnlyList<PrerollTarget> Plan(
        Timeline timeline, int frame, int lookaheadFrames, MediaResolver? mediaResolver)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (timeline.Fps <= 0 || lookaheadFrames <= 0)
            return [];

        // Targets must lie after the current frame and no later than this horizon, inclusive.
        var horizon = frame + lookaheadFrames;
        // A clip entering through a transition is needed half the transition earlier than its own start frame.
        Dictionary<string, int>? transitionLeads = null;
        foreach (var transition in timeline.ResolvedTransitions)
        {
            if (!transition.ClipA.Enabled || !transition.ClipB.Enabled)
                continue;
            transitionLeads ??= new Dictionary<string, int>(StringComparer.Ordinal);
            // If a clip is the incoming side of several transitions, the last one listed decides
            // its lead.
            transitionLeads[transition.ClipB.Id] = transition.Frames / 2;
        }

        var targets = new List<PrerollTarget>();
        foreach (var track in timeline.Tracks)
        {
            if (track.Type != ClipType.video || track.Hidden)
                continue;

            Clip? previous = null;
            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                // A clip starting before the previous accepted clip ends is overlapped and
                // skipped; it also does not become the neighbour for source continuity.
                if (!clip.Enabled || previous is not null && clip.StartFrame < previous.EndFrame)
                    continue;
                var before = previous;
                previous = clip;

                if (clip.MediaType != ClipType.video || clip.DurationFrames <= 0)
                    continue;

                var shift = transitionLeads is not null && transitionLeads.TryGetValue(clip.Id, out var lead) ? lead : 0;
                var matchFrame = clip.StartFrame - shift;
                if (matchFrame <= frame || matchFrame > horizon)
                    continue;

                // Source time is taken at the clip's own start even when the target is needed
                // earlier, because a transition begins showing the clip from its first frame.
                var sourceSeconds = TimelineFrameResolver.SourceSecondsAt(clip, clip.StartFrame, timeline.Rate);
                // On a plain cut, a clip that seamlessly continues its neighbor's source is already being decoded.
                if (shift is 0 && ContinuesSource(before, clip, sourceSeconds, timeline.Rate))
                    continue;

                var mediaPath = mediaResolver?.ResolvePath(clip.MediaRef);
                if (string.IsNullOrEmpty(mediaPath))
                    continue;

                targets.Add(new PrerollTarget(mediaPath, sourceSeconds, matchFrame));
            }
        }

        // Earliest needed first, so the renderer can decode in order of urgency.
        targets.Sort((a, b) => a.NeededAtFrame.CompareTo(b.NeededAtFrame));
        return targets;
    }

    // True when the directly adjacent previous clip reads the same media at the same speed and its source
    // position at the boundary matches this clip's start within half a frame.
    private static bool ContinuesSource(
        Clip? before, Clip clip, double startSeconds, FrameRate fps)
    {
        if (before is not null &&
            before.EndFrame == clip.StartFrame &&
            before.MediaType == ClipType.video &&
            string.Equals(before.MediaRef, clip.MediaRef, StringComparison.Ordinal) &&
            before.Speed.Equals(clip.Speed))
        {
            // Half a frame at the timeline rate; e.g. 0.5/30 ≈ 0.0167 s at 30 fps.
            var tolerance = fps.SecondsForFrames(0.5);
            return Math.Abs(TimelineFrameResolver.SourceSecondsAt(before, clip.StartFrame, fps) - startSeconds) < tolerance;
        }

        return false;
    }
}
