/*
 * Maps a timeline frame to the visible clips to draw, and converts between timeline frames and
 * source media time. Resolve walks the tracks from last to first and picks at most one clip per
 * track with VisibleClipAt. It then samples that clip's opacity, transform and crop at the frame.
 * SourceSecondsAt and TimelineFrameAt are inverse mappings over trim and speed.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

public static class TimelineFrameResolver
{
    public static IReadOnlyList<ResolvedFrameClip> Resolve(Timeline timeline, int frame, Dalrenor.Core.IO.MediaResolver? mediaResolver = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);

        if (timeline.Fps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeline), "Timeline fps must be positive.");
        }

        var resolved = new List<ResolvedFrameClip>();
        // Tracks are visited from the highest index down, so the result lists clips in that order,
        // and TrackOrderIndex keeps each track's original index.
        for (var trackIndex = timeline.Tracks.Count - 1; trackIndex >= 0; trackIndex--)
        {
            var track = timeline.Tracks[trackIndex];
            if (track.Type == ClipType.audio || track.Hidden)
            {
                continue;
            }

            var clip = VisibleClipAt(track, frame);
            if (clip is null || clip.MediaType is ClipType.audio)
            {
                continue;
            }

            var opacity = clip.OpacityAt(frame);
            // Clips that are fully transparent at this frame are left out of the result.
            if (opacity <= 0.0)
            {
                continue;
            }

            // Images always sample at 0 seconds, whatever the frame.
            var sourceSeconds = clip.MediaType == ClipType.image ? 0.0 : SourceSecondsAt(clip, frame, timeline.Rate);
            resolved.Add(new ResolvedFrameClip(
                clip.Id,
                clip.MediaRef,
                clip.MediaType,
                mediaResolver?.ResolvePath(clip.MediaRef),
                sourceSeconds,
                trackIndex,
                opacity,
                clip.TransformAt(frame),
                clip.BlendMode,
                clip.Effects,
                frame - clip.StartFrame,
                clip.CropAt(frame)));
        }

        return resolved;
    }

    public static double SourceSecondsAt(Clip clip, int timelineFrame, FrameRate fps)
    {
        ArgumentNullException.ThrowIfNull(clip);

        if (fps.Numerator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fps), "Fps must be positive.");
        }

        // For trim 30, start 100, frame 110 and speed 2, the source position is 30 + 10 x 2 = 50
        // frames before conversion to seconds.
        var sourceFrames = clip.TrimStartFrame + ((timelineFrame - clip.StartFrame) * clip.Speed);
        return fps.SecondsForFrames(sourceFrames);
    }

    public static int TimelineFrameAt(Clip clip, double sourceSeconds, FrameRate fps)
    {
        ArgumentNullException.ThrowIfNull(clip);

        if (fps.Numerator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fps), "Fps must be positive.");
        }

        // Zero speed is treated as 1, which avoids dividing by zero. Rounding is away from zero,
        // so a local frame of 2.5 becomes 3. The result is clamped into the clip and falls back to
        // StartFrame when EndFrame is not past it.
        var safeSpeed = clip.Speed == 0.0 ? 1.0 : clip.Speed;
        var sourceFrame = fps.FramesForSeconds(sourceSeconds);
        var localFrame = (sourceFrame - clip.TrimStartFrame) / safeSpeed;
        var frame = clip.StartFrame + (int)Math.Round(localFrame, MidpointRounding.AwayFromZero);
        var lastSafeFrame = Math.Max(clip.StartFrame, clip.EndFrame - 1);
        return Math.Clamp(frame, clip.StartFrame, lastSafeFrame);
    }

    private static Clip? VisibleClipAt(Track track, int frame)
    {
        // Clips are taken in start order, and any clip starting before the end of the last
        // accepted enabled clip is skipped, so on overlap the earlier-starting clip wins. The loop
        // stops once a clip starts after the frame, since every later clip starts later still.
        var cursor = int.MinValue;
        foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
        {
            if (!clip.Enabled || clip.StartFrame < cursor)
            {
                continue;
            }

            cursor = clip.EndFrame;
            if (clip.Contains(frame))
            {
                return clip;
            }

            if (clip.StartFrame > frame)
            {
                return null;
            }
        }

        return null;
    }
}
