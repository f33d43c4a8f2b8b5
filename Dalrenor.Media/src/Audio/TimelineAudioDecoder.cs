/*
 * Turns a timeline into mix-ready segments. DecodeAsync walks each unmuted, visible audio or video
 * track in start order, drops disabled, zero-length and overlapping clips, and widens each kept
 * clip's window to the transitions it shares. Media clips on audio tracks are read through the
 * audio source, fitted to that window by SampleLayout and optionally denoised. Sequence clips on
 * either track type are decoded by a recursive DecodeAsync, mixed into one program, cached by
 * media reference and sliced to the carrier clip. Segments, diagnostics and effect statuses build
 * up in lists that nested calls feed into; per-clip problems such as offline media or failed
 * decodes become diagnostics.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Decodes the sound-bearing clips of a timeline into positioned float buffers for one mix.</summary>
public sealed class TimelineAudioDecoder(IAudioSource? source = null)
{
    public const int DefaultSampleRate = 48_000;
    public const int DefaultChannelCount = 2;
    private readonly IAudioSource _source = source ?? new FfmpegAudioSource();

    /// <param name="rangeStartFrame">
    /// Optional inclusive start frame of the mixed range. It applies to the top-level timeline only.
    /// </param>
    /// <param name="rangeEndFrame">
    /// Optional exclusive end frame of the mixed range. Clips that end at or before the range start, or
    /// begin at or after the range end, are not decoded.
    /// </param>
    public async Task<TimelineAudioDecodeResult> DecodeAsync(
        Timeline timeline,
        Func<string, string?> resolvePath,
        int sampleRate = DefaultSampleRate,
        int channelCount = DefaultChannelCount,
        CancellationToken cancellationToken = default,
        Func<string, Timeline?>? timelineLookup = null,
        int nestingDepth = 0,
        int? rangeStartFrame = null,
        int? rangeEndFrame = null,
        Func<Clip, bool>? includeClip = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(resolvePath);
        if (timeline.Fps <= 0) throw new ArgumentOutOfRangeException(nameof(timeline), "Timeline fps must be positive.");
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount));
        var segments = new List<AudioClipSegment>();
        var diagnostics = new List<TimelineAudioDiagnostic>();
        var effects = new List<TimelineAudioEffectStatus>();
        // Ownership is settled once over the whole timeline before the clip loop, so which carrier
        // speaks does not depend on the order in which tracks are visited.
        var linkedCarrierOwners = LinkedCarrierOwners(timeline);
        // Caches each nested timeline's mixed program by media reference for this call only, so
        // several carriers of the same sequence decode it once; a null entry records a sequence
        // that produced no segments.
        var nestedPrograms = new Dictionary<string, TimelineAudioProgram?>(StringComparer.Ordinal);
        var incoming = new Dictionary<string, ResolvedTransition>(StringComparer.Ordinal);
        var outgoing = new Dictionary<string, ResolvedTransition>(StringComparer.Ordinal);
        foreach (var transition in timeline.ResolveTransitions(true))
            if (transition.ClipA.Enabled && transition.ClipB.Enabled)
            {
                // TryAdd keeps the first transition found for a clip, so a clip fades in through
                // at most one incoming transition and out through at most one outgoing transition.
                incoming.TryAdd(transition.ClipB.Id, transition); outgoing.TryAdd(transition.ClipA.Id, transition);
            }
        foreach (var track in timeline.Tracks)
            if (!track.Muted && !track.Hidden && track.Type is ClipType.audio or ClipType.video)
            {
                // int.MinValue lets the first clip of each track pass the overlap test.
                var previousEndFrame = int.MinValue;
                foreach (var clip in track.Clips.OrderBy(clip => clip.StartFrame))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!clip.Enabled)
                        continue;
                    // Guard geometry before overlap: invalid geometry sorts and rejects the same way regardless of its position.
                    if (clip.DurationFrames <= 0)
                    {
                        // Zero-length plain video clips are dropped without a diagnostic, since
                        // they supply no audio here.
                        if (track.Type == ClipType.audio || IsSequenceClip(clip))
                            diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Skipped zero-duration clip."));
                        continue;
                    }
                    // Clips are sorted by start, so any clip that begins before the last kept clip
                    // ends overlaps it and is dropped; on video tracks this happens silently.
                    if (clip.StartFrame < previousEndFrame)
                    {
                        if (track.Type == ClipType.audio)
                            diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Skipped overlapping clip on the same audio track."));
                        continue;
                    }
                    // The end is recorded before the includeClip filter, so a clip the caller
                    // filters out still blocks later clips that overlap it.
                    previousEndFrame = clip.EndFrame;
                    if (includeClip is not null && !includeClip(clip))
                        continue;
                    var placement = new DecodeWindow(clip, incoming.GetValueOrDefault(clip.Id), outgoing.GetValueOrDefault(clip.Id));
                    // A null range bound compares as false, so an open end excludes nothing. The
                    // test uses the transition-widened window, so a clip whose crossfade reaches
                    // into the range is kept.
                    if (nestingDepth == 0 && (placement.EndFrame <= rangeStartFrame || placement.StartFrame >= rangeEndFrame))
                        continue; // outside the requested range
                    if (IsSequenceClip(clip))
                    {
                        if (!SpeaksForItsLinkGroup(clip, linkedCarrierOwners))
                            continue;
                        await AppendNestedSequenceAudioAsync(placement, timeline, resolvePath, sampleRate, channelCount,
                            cancellationToken, timelineLookup, nestingDepth, segments, diagnostics, effects, nestedPrograms).ConfigureAwait(false);
                        continue;
                    }
                    // Plain video clips stop here; only audio tracks supply media audio, while
                    // sequence clips were handled above on both track types.
                    if (track.Type != ClipType.audio)
                        continue;

                    string? path;
                    if (string.IsNullOrWhiteSpace(clip.MediaRef))
                    {
                        diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Skipped clip without a media reference."));
                        continue;
                    }
                    if (!double.IsFinite(clip.Speed) || clip.Speed <= 0)
                    {
                        diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Skipped clip with an invalid playback speed."));
                        continue;
                    }
                    // path is assigned inside the condition so the offline diagnostic can report
                    // what the reference resolved to, which may be null.
                    if (string.IsNullOrWhiteSpace(path = resolvePath(clip.MediaRef)) || !File.Exists(path))
                    {
                        diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Source media is offline.", path));
                        continue;
                    }

                    // Cancellation is rethrown only when this call's token asked for it; any other
                    // exception from reading, fitting or denoising becomes a diagnostic for this
                    // clip, and the loop moves on.
                    try
                    {
                        // The read starts at the layout's source start and asks for SourceCount
                        // samples' worth of seconds; FitAndResample then pads or cuts to that
                        // count, so a short read leaves silence at the end.
                        var layout = placement.Samples(timeline.Rate, sampleRate);
                        var decoded = await _source.ReadAudioAsync(path, sampleRate, channelCount, layout.SourceStartSeconds,
                            layout.SourceCount / (double)sampleRate, cancellationToken).ConfigureAwait(false);
                        var samples = layout.FitAndResample(decoded, channelCount);
                        samples = ApplyDenoise(clip, samples, sampleRate, channelCount, effects);
                        segments.Add(placement.Segment(clip, samples, timeline.Rate, sampleRate, channelCount));
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                    catch (Exception exception) { diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Audio decode failed.", exception.Message)); }
                }
            }
        return new TimelineAudioDecodeResult(segments, diagnostics, effects, sampleRate, channelCount);
    }

    private async Task AppendNestedSequenceAudioAsync(
        DecodeWindow placement,
        Timeline parentTimeline,
        Func<string, string?> resolvePath,
        int sampleRate,
        int channelCount,
        CancellationToken cancellationToken,
        Func<string, Timeline?>? timelineLookup,
        int nestingDepth,
        List<AudioClipSegment> segments,
        List<TimelineAudioDiagnostic> diagnostics,
        List<TimelineAudioEffectStatus> effects,
        Dictionary<string, TimelineAudioProgram?> nestedPrograms)
    {
        var clip = placement.Clip;
        // The limit also stops a sequence that contains itself. The top level is depth 0, so at
        // most eight levels of nested timelines are decoded before carriers are omitted.
        if (nestingDepth >= 8)
        {
            diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Nested-sequence audio omitted: nesting depth limit reached."));
            return;
        }

        var mediaRef = clip.MediaRef;
        if (timelineLookup is null || string.IsNullOrWhiteSpace(mediaRef) || timelineLookup(mediaRef) is not { } nestedTimeline)
        {
            diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Nested-sequence audio omitted: nested timeline not found."));
            return;
        }
        if (!double.IsFinite(clip.Speed) || clip.Speed <= 0)
        {
            diagnostics.Add(new TimelineAudioDiagnostic(clip.Id, "Skipped clip with an invalid playback speed."));
            return;
        }
        // Only the first carrier of a media reference decodes it, so the nested timeline's
        // diagnostics and effect statuses are reported once, not once per carrier.
        if (!nestedPrograms.TryGetValue(mediaRef, out var program))
        {
            // The nested decode gets no range or clip filter: the whole program is mixed, and
            // SliceProgramToClip then picks out the part this carrier shows.
            var nestedResult = await DecodeAsync(nestedTimeline, resolvePath, sampleRate, channelCount, cancellationToken, timelineLookup, nestingDepth + 1).ConfigureAwait(false);
            diagnostics.AddRange(nestedResult.Diagnostics);
            effects.AddRange(nestedResult.Effects);
            program = nestedResult.Segments.Count == 0 ? null : nestedResult.MixAsSubmix(nestedTimeline);
            nestedPrograms[mediaRef] = program;
        }
        if (program is null)
            return;
        var samples = SliceProgramToClip(program, placement, parentTimeline.Rate, sampleRate, channelCount);
        ReportUnappliedCarrierEffects(clip, effects);
        // The copy keeps identity, placement, volume and fades but does not copy effects, speed or
        // trim; the slice has already used those.
        segments.Add(placement.Segment(CopyForNestedPlacement(clip), samples, parentTimeline.Rate, sampleRate, channelCount));
    }

    /// <summary>Denoise on a nested-sequence carrier is not applied; an enabled one is reported as unavailable.</summary>
    private static void ReportUnappliedCarrierEffects(Clip clip, ICollection<TimelineAudioEffectStatus> statuses)
    {
        // Only the first audio.denoise effect on the carrier is checked, and a disabled one is not
        // reported.
        var effect = clip.Effects?.FirstOrDefault(candidate => candidate.Type == "audio.denoise");
        if (effect is null || !effect.Enabled)
            return;
        statuses.Add(new TimelineAudioEffectStatus(clip.Id, "audio.denoise", TimelineAudioEffectState.Unavailable,
            "Denoise on a nested-sequence clip is not applied; apply it to the clips inside the sequence."));
    }

    /// <summary>
    /// A nested-sequence carrier stops speaking once another carrier of its link group has claimed the
    /// same nested timeline; an audio-track carrier wins over a video-track one, and otherwise the
    /// lowest ordinal clip id keeps the carried audio.
    /// </summary>
    internal static Dictionary<(string LinkGroupId, string NestedTimeline), string> LinkedCarrierOwners(Timeline timeline)
    {
        // Keyed by link group and nested timeline reference, so one link group can carry several
        // sequences, each with its own owner. Worked: in one group and sequence, carriers b and a
        // on video and c on audio leave c as the owner; with only a and b, a wins by ordinal
        // order.
        var owners = new Dictionary<(string, string), (string ClipId, bool IsAudio)>();
        foreach (var track in timeline.Tracks)
            // Sequence carriers live on video and audio tracks.
            if (track.Type is ClipType.video or ClipType.audio)
            {
                var isAudio = track.Type == ClipType.audio;
                foreach (var clip in track.Clips)
                    if (clip.DurationFrames > 0 && IsSequenceClip(clip) && !string.IsNullOrEmpty(clip.LinkGroupId))
                    {
                        // A missing media reference becomes the empty string, so it still forms a
                        // key.
                        var key = (clip.LinkGroupId, clip.MediaRef ?? string.Empty);
                        var candidate = (clip.Id, isAudio);
                        if (!owners.TryGetValue(key, out var current) || Outranks(candidate, current)) owners[key] = candidate;
                    }
            }
        return owners.ToDictionary(entry => entry.Key, entry => entry.Value.ClipId);
    }

    /// <summary>
    /// True when the candidate should replace the incumbent. Across track kinds the audio-track
    /// clip wins; within the same kind the ordinally smaller id wins.
    /// </summary>
    private static bool Outranks((string ClipId, bool IsAudio) candidate, (string ClipId, bool IsAudio) incumbent) =>
        candidate.IsAudio == incumbent.IsAudio
            ? string.CompareOrdinal(candidate.ClipId, incumbent.ClipId) < 0
            : candidate.IsAudio;

    internal static bool SpeaksForItsLinkGroup(Clip clip, IReadOnlyDictionary<(string LinkGroupId, string NestedTimeline), string> owners)
    {
        // Clips outside any link group always speak, as does a group member whose key has no
        // recorded owner; otherwise only the owning clip id passes.
        if (string.IsNullOrEmpty(clip.LinkGroupId))
            return true;
        return !owners.TryGetValue((clip.LinkGroupId, clip.MediaRef ?? string.Empty), out var ownerId)
               || string.Equals(ownerId, clip.Id, StringComparison.Ordinal);
    }

    private static bool IsSequenceClip(Clip clip) =>
        clip.SourceClipType == ClipType.sequence || clip.MediaType == ClipType.sequence;

    private static Clip CopyForNestedPlacement(Clip clip) => new()
    {
        Id = clip.Id,
        MediaRef = clip.MediaRef,
        MediaType = clip.MediaType,
        SourceClipType = clip.SourceClipType,
        StartFrame = clip.StartFrame,
        DurationFrames = clip.DurationFrames,
        Volume = clip.Volume,
        VolumeTrack = clip.VolumeTrack,
        FadeInFrames = clip.FadeInFrames,
        FadeOutFrames = clip.FadeOutFrames,
        FadeInInterpolation = clip.FadeInInterpolation,
        FadeOutInterpolation = clip.FadeOutInterpolation,
        Enabled = clip.Enabled
    };

    private static float[] SliceProgramToClip(
        TimelineAudioProgram program,
        DecodeWindow placement,
        FrameRate parentFps,
        int sampleRate,
        int channelCount)
    {
        var layout = placement.Samples(parentFps, sampleRate, nested: true);
        // SourceStartSeconds is turned back into a sample index into the program, rounding halves
        // away from zero.
        var start = (long)Math.Round(layout.SourceStartSeconds * sampleRate, MidpointRounding.AwayFromZero);
        var count = layout.SourceCount;
        var output = new float[checked(count * channelCount)];
        var programFrames = program.ChannelCount == 0 ? 0 : program.Samples.Length / program.ChannelCount;
        // Frames before the program start or past its end stay zero, so reading beyond the nested
        // timeline's audio gives silence. Worked: with a 48000-frame program, a start of 40000 and
        // a count of 12000, 8000 frames are copied and 4000 stay silent.
        if (count > 0 && programFrames > 0 && channelCount > 0)
        {
            var inputStart = (int)Math.Max(0, start);
            var available = Math.Max(0, programFrames - inputStart);
            var copyCount = Math.Min(count, available);
            if (copyCount > 0)
                Array.Copy(program.Samples, checked(inputStart * channelCount), output, 0, checked(copyCount * channelCount));
        }
        // The buffer already holds exactly SourceCount frames, so FitAndResample only has to map
        // its lead, body and tail onto the timeline lengths.
        return layout.FitAndResample(new AudioBuffer(output, sampleRate, channelCount), channelCount);
    }

    private static float[] ApplyDenoise(Clip clip, float[] samples, int sampleRate, int channelCount, ICollection<TimelineAudioEffectStatus> statuses)
    {
        var effect = clip.Effects?.FirstOrDefault(candidate => candidate.Type == "audio.denoise");
        if (effect is null)
            return samples;
        if (!effect.Enabled)
        {
            statuses.Add(new TimelineAudioEffectStatus(clip.Id, effect.Type, TimelineAudioEffectState.Bypassed, "Effect is disabled."));
            return samples;
        }

        // A missing amount parameter means 0.6. An amount that is not finite or lies outside 0 to
        // 1 is reported as unavailable, and the clip passes through unchanged.
        var amount = effect.Params.TryGetValue("amount", out var parameter) ? parameter.Resolved(0, 0.6) : 0.6;
        if (!double.IsFinite(amount) || amount is < 0 or > 1)
        {
            statuses.Add(new TimelineAudioEffectStatus(clip.Id, effect.Type, TimelineAudioEffectState.Unavailable, "Denoise amount must be a finite value in [0, 1]."));
            return samples;
        }
        if (amount == 0)
        {
            statuses.Add(new TimelineAudioEffectStatus(clip.Id, effect.Type, TimelineAudioEffectState.Bypassed, "Strength is 0."));
            return samples;
        }

        // A result the processor marks as not applied is recorded as bypassed with its detail; an
        // exception keeps the original samples and marks the effect unavailable.
        try
        {
            var result = DenoiseProcessor.Apply(samples, sampleRate, channelCount, amount);
            statuses.Add(new TimelineAudioEffectStatus(clip.Id, effect.Type, result.Applied ? TimelineAudioEffectState.Applied : TimelineAudioEffectState.Bypassed, result.Detail));
            return result.Samples;
        }
        catch (Exception exception)
        {
            statuses.Add(new TimelineAudioEffectStatus(clip.Id, effect.Type, TimelineAudioEffectState.Unavailable, $"Windows denoise could not be applied: {exception.Message}"));
            return samples;
        }
    }

    internal static AudioBuffer FitToSampleFrames(AudioBuffer source, int sampleFrames)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (sampleFrames < 0) throw new ArgumentOutOfRangeException(nameof(sampleFrames));
        // checked makes a frame count too large for int throw instead of wrapping.
        var expected = checked(sampleFrames * source.ChannelCount);
        // A buffer of exactly the right length is returned as is; otherwise a new buffer takes the
        // leading samples, cut off or padded with zeros to exactly sampleFrames frames.
        if (source.Samples.Length == expected) return source;
        var output = new float[expected];
        Array.Copy(source.Samples, output, Math.Min(source.Samples.Length, expected));
        return new AudioBuffer(output, source.SampleRate, source.ChannelCount);
    }

    /// <summary>Linear resampling between interleaved buffers. Equal lengths copy unchanged.</summary>
    private static void Resample(ReadOnlySpan<float> source, Span<float> output, int channelCount)
    {
        if (source.Length == output.Length)
        {
            source.CopyTo(output);
            return;
        }
        // Maps the first and last output frames onto the first and last input frames and
        // interpolates between them. Worked: 3 input frames stretched to 5 output frames read
        // positions 0, 0.5, 1, 1.5 and 2.
        var inputFrames = source.Length / channelCount;
        var outputFrames = output.Length / channelCount;
        // An empty side leaves the output untouched. That output is the zero-filled buffer
        // FitAndResample allocated, so a missing part comes out silent.
        if (inputFrames == 0 || outputFrames == 0)
            return;
        for (var frame = 0; frame < outputFrames; frame++)
        {
            // A single output frame takes the first input frame.
            var inputPosition = outputFrames == 1 ? 0 : frame * (inputFrames - 1d) / (outputFrames - 1d);
            var lower = (int)Math.Floor(inputPosition);
            var upper = Math.Min(lower + 1, inputFrames - 1);
            var fraction = inputPosition - lower;
            for (var channel = 0; channel < channelCount; channel++)
            {
                var from = source[lower * channelCount + channel];
                var to = source[upper * channelCount + channel];
                output[frame * channelCount + channel] = (float)(from + (to - from) * fraction);
            }
        }
    }

    private readonly record struct DecodeWindow(Clip Clip, ResolvedTransition? Incoming, ResolvedTransition? Outgoing)
    {
        /// <summary>
        /// The window reaches back to the start of an incoming transition and on to the end of an
        /// outgoing one, so the clip's audio covers the whole crossfade overlap.
        /// </summary>
        public int StartFrame => Incoming?.StartFrame ?? Clip.StartFrame;
        public int EndFrame => Outgoing?.EndFrame ?? Clip.EndFrame;

        /// <param name="nested">A nested sequence is bounded by its own duration's worth of source.</param>
        public SampleLayout Samples(FrameRate rate, int sampleRate, bool nested = false)
        {
            var speed = Clip.Speed;
            long Offset(int frame) => rate.SampleOffset(frame, sampleRate);
            int AtSpeed(int count) => checked((int)Math.Round(count * speed, MidpointRounding.AwayFromZero));
            // Lead, body and tail are timeline sample counts: the incoming overlap before the
            // clip, the clip itself, and the outgoing overlap after it.
            var visualLead = checked((int)(Offset(Clip.StartFrame) - Offset(StartFrame)));
            var body = checked((int)(Offset(Clip.EndFrame) - Offset(Clip.StartFrame)));
            var visualTail = checked((int)(Offset(EndFrame) - Offset(Clip.EndFrame)));
            var sourceTrim = Math.Max(0, Clip.TrimStartFrame);
            // Truncates the number of source frames the clip uses, with a minimum of one. Worked:
            // 48 frames at speed 1.5 use 72 source frames; at speed 0.01 the product 0.48 becomes
            // 1.
            var usedSourceFrames = Math.Max(1, (int)(Clip.DurationFrames * Clip.Speed));
            // At speed 1 the source body equals the timeline body, so Resample copies it without
            // interpolating. At other speeds the scaled source length is read, and resampling the
            // body changes its duration and so its pitch. A nested carrier measures its source
            // from the trim point.
            var sourceCount = nested
                ? Offset(checked(sourceTrim + usedSourceFrames)) - Offset(sourceTrim)
                : Clip.Speed == 1 ? body : Offset(usedSourceFrames);
            // The handle cannot reach before the start of the source.
            var handle = (int)Math.Min(Offset(sourceTrim), AtSpeed(visualLead));
            // The source start backs up from the trim point by the handle's seconds and is floored
            // at zero. The tail is read at speed past the clip's end with no cap, and any audio
            // the source lacks is padded with silence by FitToSampleFrames.
            return new SampleLayout(Math.Max(0, rate.SecondsForFrames(sourceTrim) - handle / (double)sampleRate),
                handle, checked((int)sourceCount), AtSpeed(visualTail), visualLead, body, visualTail);
        }

        public AudioClipSegment Segment(Clip clip, float[] samples, FrameRate rate, int sampleRate, int channels)
        {
            // origin is the window start in timeline samples; transition offsets are taken
            // relative to it, so index 0 of samples is the first lead sample.
            var origin = rate.SampleOffset(StartFrame, sampleRate);
            if (Incoming is { } incomingTransition) ApplyCrossfade(incomingTransition, fadeIn: true, origin, samples, rate, sampleRate, channels);
            if (Outgoing is { } outgoingTransition) ApplyCrossfade(outgoingTransition, fadeIn: false, origin, samples, rate, sampleRate, channels);
            return new AudioClipSegment(clip, samples, StartFrame, EndFrame);
        }

        private static void ApplyCrossfade(ResolvedTransition transition, bool fadeIn, long origin, float[] samples, FrameRate rate, int sampleRate, int channels)
        {
            // Fade from the start of the overlap to its last sample.
            var first = checked((int)(rate.SampleOffset(transition.StartFrame, sampleRate) - origin));
            var end = checked((int)(rate.SampleOffset(transition.EndFrame, sampleRate) - origin));
            // Dividing by one less than the sample count makes the last overlap sample land
            // exactly on weight 1 for a fade-in and 0 for a fade-out. Worked: 5 samples give
            // progress 0, 0.25, 0.5, 0.75 and 1.
            var span = Math.Max(1, end - first - 1);
            var linear = transition.Transition.Type == TransitionType.EqualGain;
            for (var sample = first; sample < end; sample++)
            {
                var progress = (sample - first) / (double)span;
                var outgoingWeight = fadeIn ? progress : 1 - progress;
                // EqualGain fades linearly. Any other type uses a quarter sine, so the two clips'
                // squared weights add up to 1 at each overlap sample.
                var weight = (float)(linear ? outgoingWeight : Math.Sin(outgoingWeight * Math.PI / 2));
                var offset = sample * channels;
                // The weight is applied in place per sample frame, to every channel alike.
                for (var channel = 0; channel < channels; channel++) samples[offset + channel] *= weight;
            }
        }
    }

    /// <summary>
    /// The Source fields count samples to read from the media; Lead, Body and Tail count the
    /// timeline samples those reads must fill.
    /// </summary>
    private readonly record struct SampleLayout(double SourceStartSeconds, int SourceLead, int SourceBody, int SourceTail,
        int Lead, int Body, int Tail)
    {
        public int SourceCount => checked(SourceLead + SourceBody + SourceTail);

        public float[] FitAndResample(AudioBuffer decoded, int channels)
        {
            // A channel mismatch throws; for media clips, DecodeAsync turns this into an Audio
            // decode failed diagnostic.
            if (decoded.ChannelCount != channels) throw new InvalidOperationException("Decoded audio channel count does not match the requested mix format.");
            var source = TimelineAudioDecoder.FitToSampleFrames(decoded, SourceCount).Samples.AsSpan();
            var samples = new float[checked((Lead + Body + Tail) * channels)];
            // Each part is resampled on its own, so a speed change stretches the body without
            // moving where the lead and tail meet it.
            TimelineAudioDecoder.Resample(source[..(SourceLead * channels)], samples.AsSpan(0, Lead * channels), channels);
            TimelineAudioDecoder.Resample(source.Slice(SourceLead * channels, SourceBody * channels), samples.AsSpan(Lead * channels, Body * channels), channels);
            TimelineAudioDecoder.Resample(source[((SourceLead + SourceBody) * channels)..], samples.AsSpan((Lead + Body) * channels), channels);
            return samples;
        }
    }
}
