using System.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Why a clip's audio was dropped or deferred (reported even when nothing could be decoded).</summary>
public sealed record TimelineAudioDiagnostic(string ClipId, string Reason, string? Detail = null);

/// <summary>
/// Whether a clip's audio effects have no effect yet — present on <see cref="TimelineAudioDecodeResult"/>
/// (reported even with nothing to decode) so the app can warn instead of silently bypassing.
/// </summary>
public sealed record TimelineAudioEffectStatus(string ClipId, string EffectType, TimelineAudioEffectState State, string Detail);

public sealed class TimelineAudioDecodeResult
{
    private static readonly IReadOnlyList<TimelineAudioEffectStatus> NoEffects = Array.Empty<TimelineAudioEffectStatus>();

    public TimelineAudioDecodeResult(
        IReadOnlyList<AudioClipSegment> segments,
        IReadOnlyList<TimelineAudioDiagnostic> diagnostics,
        IReadOnlyList<TimelineAudioEffectStatus>? effects,
        int sampleRate,
        int channelCount)
    {
        Segments = segments;
        Diagnostics = diagnostics;
        // A null effects list becomes a shared empty array, so Effects is never null for
        // consumers.
        Effects = effects ?? NoEffects;
        SampleRate = sampleRate;
        ChannelCount = channelCount;
    }

    public IReadOnlyList<AudioClipSegment> Segments { get; }
    public IReadOnlyList<TimelineAudioDiagnostic> Diagnostics { get; }

    /// <summary>Every non-disabled audio clip's effect state — including clips with no usable audio.</summary>
    public IReadOnlyList<TimelineAudioEffectStatus> Effects { get; }

    public int SampleRate { get; }
    public int ChannelCount { get; }

    /// <summary>
    /// <c>clampOutput</c> is a <b>master-bus</b> property, not a section one: it limits the
    /// finished sum back into [-1, 1] — reasonable for a final mix, but for the section this
    /// program feeds back into a parent it would clip pre-fader overlaps (and everything the
    /// parent adds on top) into the section's own fader. Such mixes go through
    /// <see cref="MixAsSubmix"/>.
    /// </summary>
    public TimelineAudioProgram Mix(Timeline timeline) =>
        TimelineAudioProgram.Create(timeline, Segments, SampleRate, ChannelCount);

    /// <summary>
    /// Same mix without the final clamp, for a section whose output a parent timeline sums again.
    /// </summary>
    public TimelineAudioProgram MixAsSubmix(Timeline timeline) =>
        TimelineAudioProgram.Create(timeline, Segments, SampleRate, ChannelCount, clampOutput: false);
}

/// <summary>
/// A linear-PCM audio program aligned to a timeline — the unit both preview playback and
/// export consume (identical frame→sample mapping, so what you preview is what gets muxed).
/// </summary>
public sealed class TimelineAudioProgram
{
    private TimelineAudioProgram(
        float[] samples,
        int sampleRate,
        int channelCount,
        FrameRate fps,
        int durationFrames)
    {
        Samples = samples;
        SampleRate = sampleRate;
        ChannelCount = channelCount;
        Rate = fps;
        DurationFrames = durationFrames;
    }

    public float[] Samples { get; }
    public int SampleRate { get; }
    public int ChannelCount { get; }

    /// <summary>The timeline's exact rate — frame→sample mapping and muxed PTS must agree.</summary>
    public FrameRate Rate { get; }

    /// <summary>
    /// Nominal frame rate as an integer, a coarse hint only — never use it for sample or PTS math.
    /// </summary>
    public int Fps => Rate.Nominal;

    public int DurationFrames { get; }

    /// <summary>
    /// Interleaved-sample offset where timeline <paramref name="frame"/> begins,
    /// derived from the rate's exact integer ticks (never truncated) — what
    /// consumers seek to so they cannot drift off the instant the frame renders at.
    /// </summary>
    public int InterleavedSampleOffsetForFrame(int frame) =>
        checked((int)(AudioMixer.SampleOffsetForFrame(
            Math.Clamp(frame, 0, DurationFrames), Rate, SampleRate) * ChannelCount));

    public static TimelineAudioProgram Create(
        Timeline timeline,
        IReadOnlyList<AudioClipSegment> segments,
        int sampleRate,
        int channelCount,
        bool clampOutput = true)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(segments);

        // The program is never shorter than one second of frames, so an empty or very short
        // timeline still yields a playable buffer; e.g. at 30 fps a 10-frame timeline mixes 30
        // frames.
        var duration = Math.Max(timeline.TotalFrames, timeline.Fps);
        var samples = AudioMixer.Mix(segments, 0, duration, timeline.Rate, sampleRate, channelCount, clampOutput);
        return new TimelineAudioProgram(samples, sampleRate, channelCount, timeline.Rate, duration);
    }
}

/// <summary>
/// Live meter values for the timeline transport: peak magnitude per stereo channel 0/1, each in [0, 1].
/// </summary>
public sealed class TimelineAudioLevelSampler
{
    private readonly IAudioSource _source;
    private string? _lastKey;
    private DateTime _lastSampleUtc = DateTime.MinValue;
    private (float Left, float Right) _last;

    public TimelineAudioLevelSampler(IAudioSource? source = null)
    {
        _source = source ?? new FfmpegAudioSource(null);
    }

    public float LeftPeak => _last.Left;
    public float RightPeak => _last.Right;

    public void Reset()
    {
        _last = (0, 0);
        _lastKey = null;
        _lastSampleUtc = DateTime.MinValue;
    }

    /// <summary>
    /// <c>timelineLookup</c> (optional, resolves a sequence clip's <c>MediaRef</c> to that
    /// section's timeline model) lets the meter follow audio inside compound sections —
    /// without it a project whose audio lives only in sections keeps every meter stuck at
    /// zero (nothing top-level covers the frame).
    /// </summary>
    public async Task<(float Left, float Right)> SampleAsync(
        Timeline timeline,
        Func<string, string?> resolvePath,
        int frame,
        bool active,
        bool force = false,
        CancellationToken cancellationToken = default,
        Func<string, Timeline?>? timelineLookup = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(resolvePath);

        if (!active)
        {
            Reset();
            return (0, 0);
        }

        var now = DateTime.UtcNow;
        // Cap level reads at ~12 Hz so preview ticks cannot stack many media reads.
        if (!force && (now - _lastSampleUtc).TotalMilliseconds < 80)
        {
            return _last;
        }

        // Only the first covering clip is metered; the enumeration order follows track order, then
        // start frame.
        var covering = CollectCoveringAudio(timeline, frame, resolvePath).ToList();
        if (covering.Count == 0)
        {
            // Nothing audible at the top level — descend into compound sections before
            // reporting silence.
            if (timelineLookup != null)
            {
                var nested = TryCollectNestedCoveringAudio(timeline, frame, resolvePath, timelineLookup, depth: 0);
                if (nested is { } audible)
                {
                    return await SampleNestedAsync(audible, force, now, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // The "silence" key keeps the next non-silent sample from matching a stale media key.
            _last = (0, 0);
            _lastKey = "silence";
            _lastSampleUtc = now;
            return _last;
        }

        var (clip, path) = covering[0];
        // A path that vanished after collection still reports zero but leaves _lastKey, so a later
        // read of the same key is skipped.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            _last = (0, 0);
            _lastSampleUtc = now;
            return _last;
        }

        var frameRate = timeline.Rate.FramesPerSecond;
        // A non-positive speed is treated as 1 here, so media time never runs backwards.
        var speed = clip.Speed <= 0 ? 1 : clip.Speed;
        // Media time is the trim plus the elapsed timeline time scaled by speed; e.g. trim 30,
        // frame 60, start 30, 30 fps, speed 2 gives 1 + 1 × 2 = 3 s.
        var mediaSeconds = clip.TrimStartFrame / (double)frameRate +
                           ((frame - clip.StartFrame) / (double)frameRate) * speed;
        // At 60 fps one frame is about 16.7 ms, so the window stays at 40 ms; below 25 fps it
        // widens to one frame.
        var windowSeconds = Math.Max(0.04, 1.0 / timeline.Rate.FramesPerSecond); // at least 40 ms

        // Media time is rounded to milliseconds in the key, so ticks landing in the same
        // millisecond at the same volume reuse the last peaks.
        var key = $"{path}|{mediaSeconds:F3}|{clip.Volume}";
        if (!force && key == _lastKey)
        {
            _lastSampleUtc = now;
            return _last;
        }

        try
        {
            const int rate = 22050;
            var buffer = await _source.ReadAudioAsync(path, rate, 2, Math.Max(0, mediaSeconds), windowSeconds, cancellationToken)
                .ConfigureAwait(false);
            var peaks = PeakStereo(buffer.Samples, buffer.ChannelCount);
            // Clip gain is limited to [0, 4] before scaling, and each scaled peak is then clamped
            // to the meter range [0, 1].
            var clipVolume = (float)Math.Clamp(clip.VolumeAt(frame), 0, 4);
            _last = (Math.Clamp(peaks.Left * clipVolume, 0, 1), Math.Clamp(peaks.Right * clipVolume, 0, 1));
            _lastKey = key;
            _lastSampleUtc = now;
            return _last;
        }
        catch
        {
            _last = (0, 0);
            _lastSampleUtc = now;
            return _last;
        }
    }

    private static IEnumerable<(Clip Clip, string? MediaPath)> CollectCoveringAudio(
        Timeline timeline,
        int frame,
        Func<string, string?> resolvePath)
    {
        foreach (var track in timeline.Tracks)
        {
            if (track.Muted || track.Hidden || track.Type != ClipType.audio)
            {
                continue;
            }

            // Clips that start before the previous accepted clip ends are overlaps and are
            // skipped; the earlier-starting clip wins.
            var previousEndFrame = int.MinValue;
            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                if (!clip.Enabled
                    || clip.DurationFrames <= 0
                    || clip.StartFrame < previousEndFrame)
                {
                    continue;
                }

                // The end is recorded before the playhead test, so non-covering clips still shadow
                // later overlapping ones.
                previousEndFrame = clip.EndFrame;
                if (frame < clip.StartFrame || frame >= clip.EndFrame ||
                    IsSequenceClip(clip) || !double.IsFinite(clip.Speed) || clip.Speed <= 0)
                {
                    continue;
                }

                if (clip.MediaType is not (ClipType.video or ClipType.audio)
                    || string.IsNullOrEmpty(clip.MediaRef))
                {
                    continue;
                }

                var path = resolvePath(clip.MediaRef);
                if (path is not { Length: > 0 } || !File.Exists(path))
                {
                    continue;
                }

                yield return (clip, path);
            }
        }
    }

    /// <summary>
    /// Finds an audible clip inside a covering compound section: the playhead lands on a
    /// sequence clip, the section's timeline is mapped to its own frame space, audio there
    /// is peaked, then scaled by the sequence clip's fader — otherwise a project whose
    /// audio lives entirely inside sections meters permanently dead.
    /// </summary>
    private static (string Path, double MediaSeconds, double Volume, int InnerFrame, double InnerFps)?
        TryCollectNestedCoveringAudio(
            Timeline timeline,
            int frame,
            Func<string, string?> resolvePath,
            Func<string, Timeline?> timelineLookup,
            int depth)
    {
        // Recursion stops at depth 8, which also ends cycles where a section contains itself.
        if (depth >= 8)
        {
            return null;
        }
        // Only a clip that speaks for its link group is followed, so linked video and audio
        // carriers of one section are not counted twice.
        var owners = TimelineAudioDecoder.LinkedCarrierOwners(timeline);
        var outerFrameRate = timeline.Rate;
        var outerFps = outerFrameRate.FramesPerSecond;
        foreach (var track in timeline.Tracks)
        {
            if (track.Muted || track.Hidden || track.Type is not (ClipType.video or ClipType.audio))
            {
                continue;
            }

            var previousEndFrame = int.MinValue;
            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                if (!clip.Enabled || clip.DurationFrames <= 0 || clip.StartFrame < previousEndFrame)
                {
                    continue;
                }

                previousEndFrame = clip.EndFrame;
                if (frame < clip.StartFrame || frame >= clip.EndFrame ||
                    !IsSequenceClip(clip) ||
                    !TimelineAudioDecoder.SpeaksForItsLinkGroup(clip, owners) ||
                    string.IsNullOrWhiteSpace(clip.MediaRef) ||
                    !double.IsFinite(clip.Speed) || clip.Speed <= 0)
                {
                    continue;
                }

                var inner = timelineLookup(clip.MediaRef!);
                if (inner == null)
                {
                    continue;
                }

                var innerSeconds = Math.Max(0, clip.TrimStartFrame) / (double)outerFps +
                                   ((frame - clip.StartFrame) / (double)outerFps) *
                                   clip.Speed;
                var innerFrameRate = inner.Rate;
                var innerFps = innerFrameRate.FramesPerSecond;
                // The inner frame is floored, so it never runs ahead of the inner timeline's
                // playhead.
                var innerFrame = (int)Math.Floor(innerSeconds * innerFps);
                var volume = clip.VolumeAt(frame);
                foreach (var hit in CollectCoveringAudio(inner, innerFrame, resolvePath))
                {
                    var innerSpeed = hit.Clip.Speed <= 0 ? 1 : hit.Clip.Speed;
                    var audible = hit.Clip.TrimStartFrame / (double)innerFps +
                                  ((innerFrame - hit.Clip.StartFrame) / (double)innerFps) *
                                  innerSpeed;
                    // The first covering inner clip is returned; section fader and inner clip
                    // volume multiply.
                    return (hit.MediaPath ?? "", audible, volume * hit.Clip.VolumeAt(innerFrame), innerFrame, innerFps);
                }

                // With no direct audio inside, deeper sections are searched and each level's fader
                // is multiplied in.
                if (TryCollectNestedCoveringAudio(inner, innerFrame, resolvePath, timelineLookup, depth + 1) is { } deeper)
                {
                    return (deeper.Path, deeper.MediaSeconds, volume * deeper.Volume, deeper.InnerFrame, deeper.InnerFps);
                }
            }
        }

        return null;
    }

    private static bool IsSequenceClip(Clip clip) =>
        clip.SourceClipType == ClipType.sequence || clip.MediaType == ClipType.sequence;

    private async Task<(float Left, float Right)> SampleNestedAsync(
        (string Path, double MediaSeconds, double Volume, int InnerFrame, double InnerFps) nested,
        bool force,
        DateTime now,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(nested.Path) || !File.Exists(nested.Path))
        {
            _last = (0, 0);
            _lastSampleUtc = now;
            return _last;
        }

        // The read window follows the inner timeline's rate.
        var windowSeconds = Math.Max(0.04, 1.0 / nested.InnerFps);
        // The "nested|" prefix keeps these keys distinct from top-level keys for the same file and
        // time.
        var key = $"nested|{nested.Path}|{nested.MediaSeconds:F3}|{nested.Volume:F4}";
        if (!force && key == _lastKey)
        {
            _lastSampleUtc = now;
            return _last;
        }

        try
        {
            const int rate = 22050;
            var buffer = await _source.ReadAudioAsync(
                nested.Path, rate, 2, Math.Max(0, nested.MediaSeconds), windowSeconds, cancellationToken)
                .ConfigureAwait(false);
            var peaks = PeakStereo(buffer.Samples, buffer.ChannelCount);
            var volume = (float)Math.Clamp(nested.Volume, 0, 4);
            _last = (Math.Clamp(peaks.Left * volume, 0, 1), Math.Clamp(peaks.Right * volume, 0, 1));
            _lastKey = key;
            _lastSampleUtc = now;
            return _last;
        }
        catch
        {
            _last = (0, 0);
            _lastSampleUtc = now;
            return _last;
        }
    }

    /// <summary>
    /// Returns per-channel absolute peaks; mono input is mirrored to both sides, and channels past
    /// the second are ignored.
    /// </summary>
    public static (float Left, float Right) PeakStereo(float[] interleaved, int channels)
    {
        if (interleaved == null || interleaved.Length == 0 || channels <= 0)
        {
            return (0, 0);
        }

        var left = 0f;
        var right = 0f;
        if (channels == 1)
        {
            for (var i = 0; i < interleaved.Length; i++)
            {
                left = Math.Max(left, Math.Abs(interleaved[i]));
            }

            return (left, left);
        }

        // The i + 1 bound keeps the right-channel read inside the array when a trailing frame is
        // incomplete.
        for (var i = 0; i + 1 < interleaved.Length; i += channels)
        {
            left = Math.Max(left, Math.Abs(interleaved[i]));
            right = Math.Max(right, Math.Abs(interleaved[i + 1]));
        }

        return (left, right);
    }

    /// <summary>Peak magnitude over one frame of a mixed program, each channel clamped to [0, 1].</summary>
    public static (float Left, float Right) PeakAtFrame(TimelineAudioProgram program, int frame)
    {
        ArgumentNullException.ThrowIfNull(program);

        // Frames outside the program read as silence instead of being clamped to an edge frame.
        if (frame < 0 || frame >= program.DurationFrames)
        {
            return (0, 0);
        }

        // Both ends come from the same exact offset mapping, so adjacent frames tile the buffer
        // without gaps or overlap.
        var oneSecondFPS = program.InterleavedSampleOffsetForFrame(frame);
        var oneSecondEnd = program.InterleavedSampleOffsetForFrame(frame + 1);

        var left = 0f;
        var right = 0f;
        for (var i = oneSecondFPS; i < oneSecondEnd; i += program.ChannelCount)
        {
            left = Math.Max(left, Math.Abs(program.Samples[i]));
            // For mono programs the right channel reads the same sample as the left.
            right = Math.Max(right, Math.Abs(program.Samples[i + (program.ChannelCount > 1 ? 1 : 0)]));
        }

        return (Math.Clamp(left, 0, 1), Math.Clamp(right, 0, 1));
    }
}
