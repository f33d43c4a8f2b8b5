using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Split a clip into two at a frame without losing its fade and
/// attribute-track behavior. Fades that one half no longer carries are baked
/// into that half's opacity/volume track as dense per-frame keyframes.
/// </summary>
public static class ClipSplitPreservation
{
    /// <summary>
    /// Tolerance for comparing fade factors and for treating a divisor as zero.
    /// </summary>
    private const double Epsilon = 1e-12;

    /// <summary>
    /// Deep copy of <paramref name="source"/>: transform, crop, text nodes,
    /// word timings, attribute tracks and effects are cloned so the copy
    /// does not alias the original's instances.
    /// </summary>
    public static Clip DeepCopy(Clip source) => new()
    {
        Id = source.Id,
        MediaRef = source.MediaRef,
        MediaType = source.MediaType,
        SourceClipType = source.SourceClipType,
        StartFrame = source.StartFrame,
        DurationFrames = source.DurationFrames,
        TrimStartFrame = source.TrimStartFrame,
        TrimEndFrame = source.TrimEndFrame,
        Speed = source.Speed,
        Volume = source.Volume,
        FadeInFrames = source.FadeInFrames,
        FadeOutFrames = source.FadeOutFrames,
        FadeInInterpolation = source.FadeInInterpolation,
        FadeOutInterpolation = source.FadeOutInterpolation,
        Opacity = source.Opacity,
        Transform = source.Transform.Clone(),
        Crop = source.Crop.Clone(),
        LinkGroupId = source.LinkGroupId,
        CaptionGroupId = source.CaptionGroupId,
        MulticamGroupId = source.MulticamGroupId,
        TextContent = source.TextContent,
        TextStyle = source.TextStyle?.Clone(),
        TextAnimation = source.TextAnimation?.Clone(),
        WordTimings = source.WordTimings?.Select(w => w.Clone()).ToList(),
        OpacityTrack = source.OpacityTrack?.Clone(null),
        PositionTrack = source.PositionTrack?.Clone(p => p.Clone()),
        ScaleTrack = source.ScaleTrack?.Clone(p => p.Clone()),
        RotationTrack = source.RotationTrack?.Clone(null),
        CropTrack = source.CropTrack?.Clone(crop => crop.Clone()),
        VolumeTrack = source.VolumeTrack?.Clone(null),
        Effects = source.Effects?.Select(e => e.Clone()).ToList(),
        BlendMode = source.BlendMode,
        Enabled = source.Enabled,
    };

    /// <summary>
    /// Splits <paramref name="clip"/> into two at absolute
    /// <paramref name="frame"/>, mutating <paramref name="clip"/> in place
    /// to become the LEFT half (same Id). Returns the NEW RIGHT half (fresh
    /// Id, starts at <paramref name="frame"/>); caller appends it.
    /// <paramref name="frame"/> must be strictly inside
    /// <c>(StartFrame, EndFrame)</c>.
    /// </summary>
    public static Clip SplitOffRight(Clip clip, int frame)
    {
        // Strict bounds give both halves at least one frame, so neither duration can be zero.
        if (frame <= clip.StartFrame || frame >= clip.EndFrame)
            throw new ArgumentOutOfRangeException(nameof(frame),
                "Split frame must be strictly inside the clip.");

        int start = clip.StartFrame;
        // Example: StartFrame 100, EndFrame 160, frame 130 gives leftDuration 30 and rightDuration
        // 30.
        int leftDuration = frame - start;
        int rightDuration = clip.EndFrame - frame; // = end - frame
        int fadeIn = clip.FadeInFrames;
        int fadeOut = clip.FadeOutFrames;
        Interpolation inInterp = clip.FadeInInterpolation;
        Interpolation outInterp = clip.FadeOutInterpolation;
        // Audio clips bake only volume; their opacity tracks stay as copied.
        bool isAudio = clip.MediaType == ClipType.audio;

        // Bake per-frame overrides BEFORE mutating the original: each half's
        // relative frame is converted to absolute via +StartFrame.
        List<double>? leftOpacity = isAudio ? null
            : BakeTrack(clip, 0, leftDuration,
                preFull: (c, rel) => c.OpacityAt(start + rel),
                preRaw: (c, rel) => c.RawOpacityAt(start + rel),
                postFade: rel => FadeMath(leftDuration, fadeIn, inInterp, 0, outInterp, rel));
        // The left half keeps the fade-in and drops the fade-out; the right half below does the
        // opposite. DbAt takes the clip-relative frame, unlike the opacity samplers.
        List<double>? leftDb = BakeTrack(clip, 0, leftDuration,
            preFull: (c, rel) => c.VolumeAt(start + rel),
            preRaw: (c, rel) => DbAt(c, rel),
            postFade: rel => FadeMath(leftDuration, fadeIn, inInterp, 0, outInterp, rel),
            forVolume: true);

        List<double>? rightOpacity = isAudio ? null
            : BakeTrack(clip, leftDuration, rightDuration,
                preFull: (c, rel) => c.OpacityAt(start + rel),
                preRaw: (c, rel) => c.RawOpacityAt(start + rel),
                postFade: rel => FadeMath(rightDuration, 0, inInterp, fadeOut, outInterp, rel));
        List<double>? rightDb = BakeTrack(clip, leftDuration, rightDuration,
            preFull: (c, rel) => c.VolumeAt(start + rel),
            preRaw: (c, rel) => DbAt(c, rel),
            postFade: rel => FadeMath(rightDuration, 0, inInterp, fadeOut, outInterp, rel),
            forVolume: true);

        // The copy is taken while the original still has its full duration and fade-out.
        var right = DeepCopy(clip);
        // DeepCopy keeps the source Id, so the right half needs a fresh one.
        right.Id = Timeline.NewId();
        right.StartFrame = frame;
        right.DurationFrames = rightDuration;
        // Source frames used by the left half: 30 frames at Speed 1.5 advance the trim by 45.
        // Math.Round rounds halves to even, so 4.5 becomes 4.
        right.TrimStartFrame = clip.TrimStartFrame + (int)Math.Round(leftDuration * clip.Speed);
        right.FadeInFrames = 0;
        right.FadeOutFrames = fadeOut;

        // Mutate the original in place into the LEFT half.
        // The right half's source frames are left unused after the left half's end.
        clip.TrimEndFrame += clip.SourceFramesConsumed - (int)Math.Round(leftDuration * clip.Speed);
        clip.DurationFrames = leftDuration;
        clip.FadeOutFrames = 0;

        // Re-key every relative timing on the right half by -leftDuration,
        // then apply the baked tracks to each half.
        ShiftRelativeTimings(right, -leftDuration);

        if (rightOpacity != null) right.OpacityTrack = DenseTrack(rightOpacity);
        if (rightDb != null) right.VolumeTrack = DenseTrack(rightDb);
        if (leftOpacity != null) clip.OpacityTrack = DenseTrack(leftOpacity);
        if (leftDb != null) clip.VolumeTrack = DenseTrack(leftDb);

        return right;
    }

    /// <summary>
    /// Shifts every relative-frame timing on <paramref name="clip"/> by
    /// <paramref name="delta"/>: attribute tracks, effect param tracks and
    /// word timings.
    /// </summary>
    public static void ShiftRelativeTimings(Clip clip, int delta)
    {
        if (delta == 0) return;

        Shift(clip.OpacityTrack, delta);
        Shift(clip.PositionTrack, delta);
        Shift(clip.ScaleTrack, delta);
        Shift(clip.RotationTrack, delta);
        Shift(clip.CropTrack, delta);
        Shift(clip.VolumeTrack, delta);

        if (clip.Effects is not null)
        {
            foreach (var effect in clip.Effects)
            {
                // Effect parameter tracks are clip-relative too; Shift skips a null Track.
                foreach (var param in effect.Params.Values)
                    Shift(param.Track, delta);
            }
        }

        if (clip.WordTimings is not null)
        {
            foreach (var word in clip.WordTimings)
            {
                // Word frames are clip-relative and move with the keyframes.
                word.StartFrame += delta;
                word.EndFrame += delta;
            }
        }
    }

    private static void Shift<T>(KeyframeTrack<T>? track, int delta)
    {
        if (track is null) return;
        foreach (var keyframe in track.Keyframes)
            keyframe.Frame += delta;
    }

    /// <summary>
    /// Clip-relative decibel of <paramref name="clip"/> at
    /// <paramref name="clipRelativeFrame"/>, with a 0 dB fallback for
    /// unanimated clips.
    /// </summary>
    private static double DbAt(Clip clip, int clipRelativeFrame)
        => KeyframeMath.Sample(clip.VolumeTrack, clipRelativeFrame, 0.0);

    /// <summary>
    /// Linear-or-dB bake over the span [<paramref name="baseOffset"/>,
    /// <paramref name="baseOffset"/> + <paramref name="fragmentDuration"/>)
    /// of the original clip <paramref name="pre"/>. <c>preFull</c> is the
    /// original's full value, <c>preRaw</c> the track-only value, and
    /// <c>postFade(i)</c> the fade factor of the new fragment at rel i.
    /// Returns null when the original's fade already equals postFade across
    /// the span.
    /// </summary>
    private static List<double>? BakeTrack(
        Clip pre,
        int baseOffset,
        int fragmentDuration,
        Func<Clip, int, double> preFull,
        Func<Clip, int, double> preRaw,
        Func<int, double> postFade,
        bool forVolume = false)
    {
        // Only bake when the original's own fade value differs from what
        // the new fragment will apply.
        bool anyDiff = false;
        for (int i = 0; i < fragmentDuration; i++)
        {
            double orig = FadeMath(pre.DurationFrames, pre.FadeInFrames, pre.FadeInInterpolation,
                pre.FadeOutFrames, pre.FadeOutInterpolation, baseOffset + i);
            if (Math.Abs(orig - postFade(i)) > Epsilon)
            {
                anyDiff = true;
                break;
            }
        }
        // A null result keeps the half's copied track. The right half differs only when
        // FadeInFrames exceeds leftDuration; the left only when the original fade-out reaches into
        // its frames.
        if (!anyDiff) return null;

        var frames = new List<double>(fragmentDuration);
        for (int i = 0; i < fragmentDuration; i++)
        {
            int preRel = baseOffset + i;
            double post = postFade(i);
            if (!forVolume)
            {
                // Dividing out the new fade lets the half's own fade multiply back to the original
                // value: full 0.5 at post 0.5 stores 1.0. Where post is zero the track-only value
                // is stored.
                frames.Add(Math.Abs(post) > Epsilon ? preFull(pre, preRel) / post : preRaw(pre, preRel));
            }
            else
            {
                // A zero fade or zero clip Volume cannot be divided out, so the original track's
                // dB is kept.
                if (Math.Abs(post) <= Epsilon || Math.Abs(pre.Volume) <= Epsilon)
                {
                    frames.Add(DbAt(pre, preRel));
                    continue;
                }
                // Clip Volume and the new fade are both divided out before converting to dB; full
                // 0.25, Volume 1, post 0.5 gives linear 0.5.
                double abs = preFull(pre, preRel) / (pre.Volume * post);
                // dB of zero or below is undefined, so those frames take a -60 dB floor.
                frames.Add(abs <= 0 ? -60.0 : VolumeScale.DbFromLinear(abs));
            }
        }
        return frames;
    }

    /// <summary>
    /// One dense keyframe per frame with linear interpolation.
    /// </summary>
    private static KeyframeTrack<double> DenseTrack(List<double> values)
    {
        var track = new KeyframeTrack<double>();
        for (int i = 0; i < values.Count; i++)
            track.Keyframes.Add(new Keyframe<double> { Frame = i, Value = values[i], InterpolationOut = Interpolation.linear });
        return track;
    }

    /// <summary>
    /// Fade factor for one clip at <paramref name="rel"/> (in [0..duration])
    /// — the min of the per-side fade contributions. fadeIn/fadeOut == 0
    /// contribute 1; frames outside the clip return 0.
    /// </summary>
    private static double FadeMath(
        int duration,
        int fadeIn,
        Interpolation inInterp,
        int fadeOut,
        Interpolation outInterp,
        int rel)
    {
        // rel equal to duration is accepted; with a fade-out it yields 0 because remaining is 0.
        if (rel < 0 || rel > duration) return 0;

        double a = 1;
        if (fadeIn > 0)
        {
            // Example: fadeIn 10 at rel 5 gives t 0.5; linear yields 0.5, smooth passes it through
            // Smoothstep.
            double t = Math.Min(1.0, rel / (double)fadeIn);
            a = inInterp == Interpolation.smooth ? KeyframeMath.Smoothstep(t) : t;
        }
        int remaining = duration - rel;
        double b = 1;
        if (fadeOut > 0)
        {
            double t = Math.Min(1.0, remaining / (double)fadeOut);
            b = outInterp == Interpolation.smooth ? KeyframeMath.Smoothstep(t) : t;
        }
        // Overlapping fades take the lower side: duration 10, fadeIn 8, fadeOut 8, rel 3 gives
        // min(0.375, 0.875) = 0.375.
        return Math.Min(a, b);
    }
}
