/*
 * Finds loudness jumps in one media file or in a timeline's audio and returns them as scored,
 * cached moments. Both entry points validate options and build a cache key: a file fingerprint, or
 * tokens for the clips on the chosen unmuted audio tracks plus the frame range. They return a
 * cached copy when allowed; otherwise they decode audio, run Detect, shift moments by the analysed
 * start and save. Detect compares each hop's momentary loudness with a median baseline, groups
 * qualifying hops into spans, merges close spans, then filters and ranks them.
 */
using System.Diagnostics;
using System.Globalization;
using Dalrenor.Core.Models;
using Dalrenor.Media.Analysis;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Audio moments are loudness jumps: stretches where the momentary loudness (EBU R128, 400 ms) rises at least
/// <see cref="AudioMomentDetectionOptions.MinJumpLu"/> above the median of the preceding
/// <see cref="AudioMomentDetectionOptions.BaselineWindowSeconds"/>. Close stretches merge, short ones drop, and a
/// stretch scores its largest jump over four times the minimum (so a jump of exactly the minimum scores 0.25).
/// Results are cached per source (or timeline) fingerprint and options, like shot cuts.
/// </summary>
public sealed class AudioMomentDetector
{
    /// <summary>
    /// This string is part of every cache key, so changing it leaves earlier cached results
    /// unreachable rather than reused.
    /// </summary>
    public const string DetectorVersion = "loudness-jump-v1";
    private readonly MomentAnalysisCache _cache;
    private readonly IAudioSource _audioSource;

    public AudioMomentDetector(MomentAnalysisCache? cache = null, IAudioSource? audioSource = null)
    {
        _cache = cache ?? new MomentAnalysisCache(null);
        _audioSource = audioSource ?? new FfmpegAudioSource();
    }

    /// <summary>Loudness jumps in one media file, in source seconds.</summary>
    public async Task<MomentDetectionResult> DetectAsync(string mediaPath, string? mediaRef = null, AudioMomentDetectionOptions? options = null,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        options ??= new AudioMomentDetectionOptions();
        options.Validate();
        var stopwatch = Stopwatch.StartNew();
        // The caller's media ref names the result, but the cache key comes from the file itself.
        // The same file under different refs therefore shares one entry, and the ref is rewritten
        // when a cached result is loaded.
        string sourceRef = string.IsNullOrWhiteSpace(mediaRef) ? mediaPath : mediaRef;
        string fingerprint = MomentAnalysisCache.ComputeFileFingerprint(mediaPath);
        string optionsHash = MomentAnalysisCache.ComputeOptionsHash(options.ToCanonicalOptionsKey());
        if (!options.ForceRecompute && _cache.TryLoad(fingerprint, MomentKind.Audio, DetectorVersion, optionsHash, out var cached) && cached is not null)
        {
            progress?.Report(1.0);
            return cached with { MediaRef = sourceRef, FromCache = true, ElapsedMs = stopwatch.ElapsedMilliseconds };
        }

        // Audio is read as two channels from StartSeconds for DurationSeconds, so detected times
        // start at zero and are shifted back by StartSeconds below. PerTrack is turned off because
        // a file yields a single input with track index 0.
        var audio = await _audioSource.ReadAudioAsync(mediaPath, options.SampleRate, 2, options.StartSeconds, options.DurationSeconds, cancellationToken)
            .ConfigureAwait(false);
        var moments = Detect([new AudioTrackInput(0, audio.Samples, audio.SampleRate, audio.ChannelCount)], options with { PerTrack = false })
            .Select(m => m with { StartSeconds = m.StartSeconds + options.StartSeconds, EndSeconds = m.EndSeconds + options.StartSeconds, PeakSeconds = m.PeakSeconds + options.StartSeconds })
            .ToList();
        var result = new MomentDetectionResult(sourceRef, MomentKind.Audio, false, moments, DetectorVersion, stopwatch.ElapsedMilliseconds);
        _cache.Save(fingerprint, MomentKind.Audio, DetectorVersion, optionsHash, result);
        progress?.Report(1.0);
        return result;
    }

    /// <summary>Loudness jumps in a timeline's audio mix (per audio track when asked), in timeline seconds.</summary>
    public async Task<MomentDetectionResult> DetectTimelineAsync(Timeline timeline, Func<string, string?> resolvePath,
        AudioMomentDetectionOptions? options = null, Func<string, Timeline?>? timelineLookup = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(resolvePath);
        options ??= new AudioMomentDetectionOptions();
        options.Validate();
        var stopwatch = Stopwatch.StartNew();
        // Seconds become frames by rounding. For example, at 30 fps, StartSeconds 2.5 with
        // DurationSeconds 10 gives frames 75 to 375, capped at TotalFrames.
        int startFrame = (int)Math.Round(options.StartSeconds * timeline.Rate.FramesPerSecond);
        int endFrame = options.DurationSeconds is { } duration
            ? Math.Min(timeline.TotalFrames, startFrame + (int)Math.Round(duration * timeline.Rate.FramesPerSecond))
            : timeline.TotalFrames;

        // Only unmuted audio tracks are kept, narrowed to TrackIndex when it is set. Each index is
        // the track's position among all tracks.
        var tracks = new List<(int Index, Track Track)>();
        for (int i = 0; i < timeline.Tracks.Count; i++)
            if (timeline.Tracks[i].Type == ClipType.audio && !timeline.Tracks[i].Muted && (options.TrackIndex is null || options.TrackIndex == i))
                tracks.Add((i, timeline.Tracks[i]));

        // Each token records what shapes an enabled clip's audio: track, id, placement, trim,
        // speed, volume and source fingerprint. A missing file is recorded as "offline". Doubles
        // use round-trip formatting, so small changes still alter the key.
        var tokens = new List<string>();
        foreach (var (index, track) in tracks)
            foreach (var clip in track.Clips.Where(c => c.Enabled))
            {
                string? path = resolvePath(clip.MediaRef);
                string file = path is not null && File.Exists(path) ? MomentAnalysisCache.ComputeFileFingerprint(path) : "offline";
                tokens.Add(string.Create(CultureInfo.InvariantCulture,
                    $"t{index}:{clip.Id}:{clip.StartFrame}:{clip.DurationFrames}:{clip.TrimStartFrame}:{clip.Speed:R}:{clip.Volume:R}:{file}"));
            }
        // The range token adds the frame span and frame rate, so a different analysed range or
        // rate gets its own cache entry.
        tokens.Add(string.Create(CultureInfo.InvariantCulture, $"range:{startFrame}:{endFrame}:{timeline.Rate.FramesPerSecond:R}"));
        string fingerprint = MomentAnalysisCache.ComputeCompositeFingerprint(tokens);
        string optionsHash = MomentAnalysisCache.ComputeOptionsHash(options.ToCanonicalOptionsKey());
        if (!options.ForceRecompute && _cache.TryLoad(fingerprint, MomentKind.Audio, DetectorVersion, optionsHash, out var cached) && cached is not null)
        {
            progress?.Report(1.0);
            return cached with { MediaRef = timeline.Id, FromCache = true, ElapsedMs = stopwatch.ElapsedMilliseconds };
        }

        var inputs = new List<AudioTrackInput>();
        var decoder = new TimelineAudioDecoder(_audioSource);
        // One input per track, or one for the whole mix.
        var groups = options.PerTrack ? tracks.Select(t => (t.Index, Clips: t.Track.Clips.ToHashSet())).ToList()
            : [(0, tracks.SelectMany(t => t.Track.Clips).ToHashSet())];
        // An empty range, such as StartSeconds past the timeline's end, skips decoding and leaves
        // no inputs.
        for (int g = 0; g < groups.Count && endFrame > startFrame; g++)
        {
            var (index, clips) = groups[g];
            // Each group decodes the same frame range, filtered to the clips in its set, and is
            // mixed into one stereo buffer. A group whose decode yields no segments adds no input.
            var decoded = await decoder.DecodeAsync(timeline, resolvePath, options.SampleRate, 2, cancellationToken, timelineLookup, 0,
                startFrame, endFrame, clips.Contains).ConfigureAwait(false);
            if (decoded.Segments.Count > 0)
                inputs.Add(new AudioTrackInput(index, AudioMixer.Mix(decoded.Segments, startFrame, endFrame - startFrame, timeline.Rate,
                    options.SampleRate, 2, false), options.SampleRate, 2));
            progress?.Report((g + 1) / (double)groups.Count);
        }
        double offset = startFrame / timeline.Rate.FramesPerSecond;
        var moments = Detect(inputs, options)
            .Select(m => m with { StartSeconds = m.StartSeconds + offset, EndSeconds = m.EndSeconds + offset, PeakSeconds = m.PeakSeconds + offset })
            .ToList();
        var result = new MomentDetectionResult(timeline.Id, MomentKind.Audio, false, moments, DetectorVersion, stopwatch.ElapsedMilliseconds,
            inputs.Count == 0 ? "No audible audio tracks." : null);
        _cache.Save(fingerprint, MomentKind.Audio, DetectorVersion, optionsHash, result);
        progress?.Report(1.0);
        return result;
    }

    /// <summary>The loudness jumps in each input, in seconds from the input's start, in time order.</summary>
    public static IReadOnlyList<DetectedMoment> Detect(IReadOnlyList<AudioTrackInput> inputs, AudioMomentDetectionOptions options)
    {
        var found = new List<DetectedMoment>();
        foreach (var input in inputs)
        {
            var series = EbuR128LoudnessMeter.Measure(input.Samples, input.SampleRate, input.ChannelCount);
            double hop = series.HopSeconds;
            var loudness = series.MomentaryLufs;
            // Converts the baseline window from seconds to hops, with a minimum of one. For
            // example, a 3 s window at a 0.1 s hop is 30 hops.
            int window = Math.Max(1, (int)Math.Round(options.BaselineWindowSeconds / hop));
            var jumps = new double[loudness.Length];
            var history = new List<double>();
            for (int i = 0; i < loudness.Length; i++)
            {
                // The baseline is the median of the audible part of the window before this hop; silence counts as the floor.
                history.Clear();
                // Earlier hops are raised to the noise floor, so silence counts as the floor. The
                // first hop has no history and uses the floor as its baseline.
                for (int j = Math.Max(0, i - window); j < i; j++) history.Add(Math.Max(loudness[j], options.NoiseFloorLufs));
                double baseline = history.Count == 0 ? options.NoiseFloorLufs : Median(history);
                // A hop at or below the floor never counts as a jump, however quiet its baseline.
                jumps[i] = loudness[i] > options.NoiseFloorLufs ? loudness[i] - baseline : 0;
            }

            var spans = new List<(int Start, int End, int Peak)>();
            for (int i = 0; i < jumps.Length; i++)
            {
                // A span covers consecutive hops at or above MinJumpLu, keeps its largest jump as
                // the peak, and ends one past its last qualifying hop.
                if (jumps[i] < options.MinJumpLu) continue;
                int start = i, peak = i;
                while (i + 1 < jumps.Length && jumps[i + 1] >= options.MinJumpLu)
                {
                    i++;
                    if (jumps[i] > jumps[peak]) peak = i;
                }
                // A span that starts within MergeGapSeconds of the previous span's end extends
                // that span and keeps the higher peak. For example, at a 0.1 s hop with a 0.5 s
                // gap, [10,14) and [18,20) merge into [10,20), because (18-14)*0.1 = 0.4.
                if (spans.Count > 0 && (start - spans[^1].End) * hop <= options.MergeGapSeconds)
                    spans[^1] = (spans[^1].Start, i + 1, jumps[peak] > jumps[spans[^1].Peak] ? peak : spans[^1].Peak);
                else spans.Add((start, i + 1, peak));
            }

            foreach (var (start, end, peak) in spans)
            {
                // Duration is checked after merging, so short spans that merged into a longer one
                // can pass.
                if ((end - start) * hop < options.MinDurationSeconds) continue;
                // With MinJumpLu 6, a 12 LU peak scores 0.5, and anything at 24 LU or more scores
                // 1.
                double score = Math.Clamp(jumps[peak] / (options.MinJumpLu * 4), 0, 1);
                if (score < options.MinScore) continue;
                found.Add(new DetectedMoment(start * hop, end * hop, peak * hop, score, MomentKind.Audio, "loudness_jump",
                    options.PerTrack ? input.TrackIndex : null,
                    string.Create(CultureInfo.InvariantCulture, $"Loudness jump +{jumps[peak]:0.#} LU")));
            }
        }
        // MaxResults keeps the highest scores across all inputs before the moments are sorted back
        // into time order, with ties ordered by track index.
        IEnumerable<DetectedMoment> kept = found.OrderByDescending(m => m.Score);
        if (options.MaxResults is { } max) kept = kept.Take(max);
        return kept.OrderBy(m => m.StartSeconds).ThenBy(m => m.TrackIndex).ToList();
    }

    /// <summary>
    /// Sorts the given list in place. An even count averages the two middle values; for example,
    /// [-30, -20] gives -25. It is only called with a non-empty list.
    /// </summary>
    private static double Median(List<double> values)
    {
        values.Sort();
        int mid = values.Count / 2;
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
    }
}
