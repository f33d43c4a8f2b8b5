/*
 * Detects shot boundaries by decoding frames on a low-rate grid, reducing each frame to a compact
 * feature (histograms, a 12×8 luminance grid, Sobel gradient grids, edge density and a visual
 * signature), and then classifying the sequence of inter-frame changes. DetectAsync and
 * DetectTimelineAsync validate their input and hand off to DetectCoreAsync, which checks the
 * cache, probes and decodes the file, extracts features and calls AnalyzeFeatures; the timeline
 * path runs DetectCoreAsync once per clip and maps each result onto the timeline. AnalyzeFeatures
 * computes a rolling noise floor and then runs its passes in a fixed order. Fades come first and
 * mark a shared coverage array. Hard cuts skip the covered indices, and the dissolve pass skips
 * both covered indices and accepted cuts. FinalizeMoments applies the score filter and result cap
 * and sorts the output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Models;
using Dalrenor.Media.Search;

namespace Dalrenor.Media.Analysis;

/// <summary>
/// Hard-cut, fade, and cross-dissolve boundary detector. No AI weights or models — decodes the video on a
/// low-resolution, low-rate grid, measures content-only changes (color and luminance histograms, luminance
/// spatial grid, Sobel edge grids and the visual signature), then gates spikes against a rolling
/// median/MAD noise floor. Fade spans are found first and covered so no content cut is reported inside a
/// fade; the dissolve pass runs last over what remains.
/// </summary>
public sealed class ShotCutDetector
{
    /// <summary>Version tag included in the analysis cache key. Bump whenever the heuristics change so stale caches are invalidated.</summary>
    public const string DetectorVersion = "shot-cut-v1";

    /// <summary>
    /// With 4 bins per channel the RGB histogram has 4×4×4 = 64 bins; ExtractFeature indexes it as
    /// r*16 + g*4 + b.
    /// </summary>
    private const int ColorBinsPerChannel = 4;
    private const int ColorHistogramLength = ColorBinsPerChannel * ColorBinsPerChannel * ColorBinsPerChannel;
    private const int LumaHistogramLength = 16;
    /// <summary>
    /// The 12×8 grid gives 96 cells. The luminance grid and both Sobel grids share it, so
    /// ComputeFrameDiff can compare them cell by cell.
    /// </summary>
    private const int SpatialGridCols = 12;
    private const int SpatialGridRows = 8;
    private const int SpatialGridCells = SpatialGridCols * SpatialGridRows;

    /// <summary>
    /// Half-width of the rolling (local) median window in seconds. Input-agnostic: scales with the
    /// analysis sample rate so 24/25/30/50/60 fps sources share a correctly scaled relative spike test.
    /// </summary>
    private const double RollingWindowHalfSeconds = 1.5;

    /// <summary>
    /// Duration bounds in seconds for accepted fade ramps and dissolve spans. Fade walks stop at
    /// the maximum, and spans shorter than the minimum are rejected.
    /// </summary>
    private const double MinFadeDurationSeconds = 0.18;
    private const double MaxFadeDurationSeconds = 4.0;
    private const double MinDissolveDurationSeconds = 0.2;
    private const double MaxDissolveDurationSeconds = 4.0;

    /// <summary>
    /// Both collaborators are fixed at construction. Every detection call on this instance shares
    /// the same cache, so file and timeline results are stored side by side, keyed by fingerprint,
    /// detector version and options hash.
    /// </summary>
    private readonly MomentAnalysisCache _cache;
    private readonly IMediaProbe _probe;

    public ShotCutDetector(MomentAnalysisCache? cache = null, IMediaProbe? probe = null)
    {
        // When no cache or probe is supplied, the detector builds its own defaults, so the
        // parameterless constructor works on its own.
        _cache = cache ?? new MomentAnalysisCache(null);
        _probe = probe ?? new FfmpegMediaProbe();
    }

    /// <summary>Analyze one media file. Returns cached results when the file + options are unchanged.</summary>
    public Task<MomentDetectionResult> DetectAsync(
        string mediaPath,
        string? mediaRef = null,
        ShotCutDetectionOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The path and options are validated before Task.Run. Argument and validation errors are
        // therefore thrown synchronously to the caller instead of surfacing through the returned
        // task.
        if (string.IsNullOrWhiteSpace(mediaPath))
        {
            throw new ArgumentException("Media path cannot be null or empty.", nameof(mediaPath));
        }

        options ??= new ShotCutDetectionOptions();
        options.Validate();
        // The cancellation token is also passed to Task.Run, so a token cancelled before the work
        // starts gives a cancelled task without ever touching the file.
        return Task.Run(() => DetectCoreAsync(mediaPath, mediaRef, options, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Analyze every video-track clip in a timeline (proxy or master). Times are remapped from source
    /// seconds to <b>timeline</b> seconds. Per-clip analysis is cached.
    /// </summary>
    public Task<MomentDetectionResult> DetectTimelineAsync(
        Timeline timeline,
        Func<string, string?> resolvePath,
        ShotCutDetectionOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The timeline and resolver are checked up front because DetectTimelineCoreAsync
        // dereferences both as soon as it runs on the thread pool.
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(resolvePath);
        options ??= new ShotCutDetectionOptions();
        options.Validate();
        return Task.Run(() => DetectTimelineCoreAsync(timeline, resolvePath, options, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Analyze an already-decoded, timestamp-annotated frame sequence (for example, fixtures that
    /// synthesize animation without round-tripping through encoded video).
    /// The sequence must cover its own presentation timeline; sample/fps options are ignored by design.
    /// </summary>
    public static IReadOnlyList<DetectedMoment> AnalyzeFrames(
        IReadOnlyList<TimestampedFrame> frames,
        ShotCutDetectionOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        options ??= new ShotCutDetectionOptions();
        options.Validate();
        // One frame gives no inter-frame difference, so zero or one frame reports completion and
        // returns no moments.
        if (frames.Count < 2)
        {
            progress?.Report(1.0);
            return Array.Empty<DetectedMoment>();
        }

        var features = new List<FrameFeature>(frames.Count);
        // Features take each frame's own timestamp, so irregular spacing is preserved. The noise
        // window in AnalyzeFeatures adapts to the median step between these timestamps.
        for (var i = 0; i < frames.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            features.Add(ExtractFeature(frames[i].Frame, frames[i].TimestampSeconds));
            // Progress is reported every eighth frame and on the last one. Extraction fills the 0
            // to 0.65 range, and the jump to 1.0 comes after AnalyzeFeatures finishes.
            if ((i & 7) == 7 || i == frames.Count - 1)
            {
                progress?.Report(0.65 * (i + 1) / frames.Count);
            }
        }

        var moments = AnalyzeFeatures(features, options, cancellationToken);
        progress?.Report(1.0);
        return moments;
    }

    private async Task<MomentDetectionResult> DetectCoreAsync(
        string mediaPath,
        string? mediaRef,
        ShotCutDetectionOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The existence check runs before fingerprinting, because the fingerprint and the decoder
        // both need the file.
        if (!File.Exists(mediaPath))
        {
            throw new FileNotFoundException("Media file not found.", mediaPath);
        }

        var stopwatch = Stopwatch.StartNew();
        // Results carry the caller's media reference when one is given, falling back to the path.
        // The cache key uses the file fingerprint instead, so one cached entry can serve several
        // references to the same content.
        var sourceRef = string.IsNullOrWhiteSpace(mediaRef) ? mediaPath : mediaRef;
        var fingerprint = MomentAnalysisCache.ComputeFileFingerprint(mediaPath);
        var optionsHash = MomentAnalysisCache.ComputeOptionsHash(options.ToCanonicalOptionsKey());
        // A cache hit is rewritten with the current reference, a FromCache flag and this call's
        // elapsed time, so a cached record never reports the timing of the run that produced it.
        if (!options.ForceRecompute && _cache.TryLoad(fingerprint, MomentKind.ShotCut, DetectorVersion, optionsHash, out var cached) && cached is not null)
        {
            progress?.Report(1.0);
            return cached with { MediaRef = sourceRef, FromCache = true, ElapsedMs = stopwatch.ElapsedMilliseconds };
        }

        var probe = await _probe.ProbeAsync(mediaPath, cancellationToken).ConfigureAwait(false);
        if (!probe.HasVideo || probe.Width is not > 0 || probe.Height is not > 0)
        {
            throw new InvalidOperationException("The media file does not contain a valid video stream.");
        }

        // A negative probe duration is treated as zero. A zero-length file, or a start at or past
        // the end, yields an empty result that is still saved to the cache, so the next call with
        // the same options does not probe the file again.
        var duration = Math.Max(0.0, probe.DurationSeconds);
        if (duration <= 0 || options.StartSeconds >= duration)
        {
            var empty = new MomentDetectionResult(
                sourceRef,
                MomentKind.ShotCut,
                FromCache: false,
                Array.Empty<DetectedMoment>(),
                DetectorVersion,
                stopwatch.ElapsedMilliseconds,
                "Media has no analyzable video duration in the requested window.");
            _cache.Save(fingerprint, MomentKind.ShotCut, DetectorVersion, optionsHash, empty);
            progress?.Report(1.0);
            return empty;
        }

        // The window runs from StartSeconds to the end of the file, shortened to DurationSeconds
        // when that is set. Example: a 60 s file with start 50 and duration 20 analyzes 10 s.
        var analysisDuration = options.DurationSeconds is { } windowDuration
            ? Math.Min(windowDuration, duration - options.StartSeconds)
            : duration - options.StartSeconds;
        // Sampling never goes faster than the source. The rate is the lower of the requested and
        // source rates, clamped to 1–120. Example: SampleFps 12 on a 29.97 fps file samples at 12;
        // SampleFps 30 on a 25 fps file samples at 25. Without a known source rate, the requested
        // rate is used as is.
        var sourceFps = probe.Fps is > 0 ? Math.Clamp(Math.Min(options.SampleFps, probe.Fps.Value), 1, 120) : options.SampleFps;
        // The decoder takes the rate as a rational. sampleFps is rebuilt from that rational so
        // timestamps use exactly the rate the decoder produces.
        var (sampleNumerator, sampleDenominator) = ToRationalFps(sourceFps);
        var sampleFps = (double)sampleNumerator / sampleDenominator;
        var sampleStep = 1.0 / sampleFps;
        // This is an upper bound on reads, with two spare samples. Example: 10 s at 12 fps gives
        // ceil(120) + 2 = 122. The loop also stops early at end of stream.
        var expectedSampleCount = Math.Max(2, (int)Math.Ceiling(analysisDuration * sampleFps) + 2);
        // The decoded size defaults to the probed size when the probe reports none. The target
        // size is the probed frame fitted within AnalysisMaxDimension, which keeps feature
        // extraction cheap.
        var (analysisWidth, analysisHeight) = probe.DecodedSize ?? (probe.Width.Value, probe.Height.Value);
        var (targetWidth, targetHeight) = PreviewRaster.Fit(probe.Width.Value, probe.Height.Value, options.AnalysisMaxDimension);
        var pool = new FrameBufferPool(67108864L);
        // The capacity is capped at 4096 only as an initial allocation. The list still grows when
        // a long file yields more samples.
        var features = new List<FrameFeature>(Math.Min(expectedSampleCount, 4096));

        using (var decoder = await FfmpegPlaybackDecoder.StartAsync(
            mediaPath,
            options.StartSeconds,
            sampleNumerator,
            targetWidth,
            targetHeight,
            analysisWidth,
            analysisHeight,
            cancellationToken,
            framePool: pool,
            outputFpsDenominator: sampleDenominator).ConfigureAwait(false))
        {
            for (var sampleIndex = 0; sampleIndex < expectedSampleCount; sampleIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Timestamps are synthesized from the sample index and step rather than read from
                // the decoder. They assume the decoder delivers one frame per step starting at
                // StartSeconds.
                var timestamp = options.StartSeconds + sampleIndex * sampleStep;
                // With an explicit duration, sampling stops once a timestamp passes the window end
                // by more than half a step. That keeps the sample nearest the boundary and drops
                // the ones after it.
                if (options.DurationSeconds is not null && timestamp > options.StartSeconds + analysisDuration + sampleStep * 0.5)
                {
                    break;
                }

                try
                {
                    using var frame = await decoder.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
                    features.Add(ExtractFeature(frame, timestamp));
                }
                catch (EndOfStreamException)
                {
                    break;
                }

                // Progress is reported every fourth sample and scaled into 0 to 0.85. The fixed
                // 0.88 and 1.0 reports after the loop cover analysis and saving.
                if (analysisDuration > 0 && ((sampleIndex + 1) & 3) == 0)
                {
                    var completed = Math.Clamp((timestamp - options.StartSeconds) / analysisDuration, 0.0, 1.0);
                    progress?.Report(completed * 0.85);
                }
            }
        }

        progress?.Report(0.88);
        var moments = AnalyzeFeatures(features, options, cancellationToken);
        var result = new MomentDetectionResult(
            sourceRef,
            MomentKind.ShotCut,
            FromCache: false,
            moments,
            DetectorVersion,
            stopwatch.ElapsedMilliseconds,
            string.Create(CultureInfo.InvariantCulture, $"Analyzed {features.Count} frames at {sampleFps:0.##} fps ({targetWidth}x{targetHeight})."));
        _cache.Save(fingerprint, MomentKind.ShotCut, DetectorVersion, optionsHash, result);
        progress?.Report(1.0);
        return result;
    }

    private async Task<MomentDetectionResult> DetectTimelineCoreAsync(
        Timeline timeline,
        Func<string, string?> resolvePath,
        ShotCutDetectionOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();

        var clipsToAnalyze = new List<(int TrackIndex, Clip Clip, string SourcePath, string SourceFingerprint)>();
        var skippedOffline = 0;
        // The composite fingerprint is built from these tokens: timeline id, rate, and then for
        // each analyzed clip its track, id, placement, trim, speed and file fingerprint. Moving,
        // trimming or retiming a clip, or changing its media, changes the key and misses the
        // timeline-level cache.
        var fingerprintTokens = new List<string> { $"timeline:{timeline.Id}", $"rate:{timeline.Rate.Numerator}/{timeline.Rate.Denominator}" };
        for (var trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
        {
            var track = timeline.Tracks[trackIndex];
            // Only visible video tracks contribute. Clips are taken in start order within each
            // track, so tokens and analysis order are deterministic for a given timeline.
            if (track.Type != ClipType.video || track.Hidden)
            {
                continue;
            }

            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Clips that cannot map to a positive, finite source span are skipped: disabled
                // clips, zero or negative durations, clips without media, and non-finite or
                // non-positive speeds. The later division by Speed relies on this.
                if (!clip.Enabled
                    || clip.DurationFrames <= 0
                    || string.IsNullOrWhiteSpace(clip.MediaRef)
                    || !double.IsFinite(clip.Speed)
                    || clip.Speed <= 0.0)
                {
                    continue;
                }

                // Clips on video tracks whose media is audio, a still image, text or a solid color
                // have no motion content, so they are skipped without counting as offline.
                if (clip.MediaType is ClipType.audio or ClipType.image or ClipType.text)
                {
                    continue;
                }

                var path = resolvePath(clip.MediaRef);
                // Media that cannot be resolved or is missing on disk is counted in skippedOffline
                // and reported in the result message. It is left out of the fingerprint, so
                // bringing it back online changes the key.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    skippedOffline++;
                    continue;
                }

                var fingerprint = MomentAnalysisCache.ComputeFileFingerprint(path);
                clipsToAnalyze.Add((trackIndex, clip, path, fingerprint));
                fingerprintTokens.Add(string.Create(CultureInfo.InvariantCulture, $"t{trackIndex}:{clip.Id}:{clip.StartFrame}:{clip.DurationFrames}:{clip.TrimStartFrame}:{clip.Speed:R}:{fingerprint}"));
            }
        }

        var compositeFingerprint = MomentAnalysisCache.ComputeCompositeFingerprint(fingerprintTokens);
        var optionsHash = MomentAnalysisCache.ComputeOptionsHash(options.ToCanonicalOptionsKey());
        if (!options.ForceRecompute && _cache.TryLoad(compositeFingerprint, MomentKind.ShotCut, DetectorVersion, optionsHash, out var cached) && cached is not null)
        {
            progress?.Report(1.0);
            return cached with { MediaRef = timeline.Id, FromCache = true, ElapsedMs = stopwatch.ElapsedMilliseconds };
        }

        var moments = new List<DetectedMoment>();
        for (var clipIndex = 0; clipIndex < clipsToAnalyze.Count; clipIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (trackIndex, clip, path, _) = clipsToAnalyze[clipIndex];
            // The source window for the clip starts at its trim point (negative trims clamp to 0).
            // Its source length is the timeline length times speed. Example: 48 frames at 24 fps
            // with speed 2 covers 4 s of source.
            var startSeconds = timeline.Rate.SecondsForFrames(Math.Max(0, clip.TrimStartFrame));
            var timelineStart = timeline.Rate.SecondsForFrames(clip.StartFrame);
            var timelineDuration = timeline.Rate.SecondsForFrames(clip.DurationFrames);
            var sourceDuration = timelineDuration * clip.Speed;
            // Per-clip runs drop the score filter and result cap. Each clip's cache entry then
            // holds every moment, and MinScore and MaxResults are applied once across the whole
            // timeline by FinalizeMoments.
            var clipOptions = options with
            {
                StartSeconds = startSeconds,
                DurationSeconds = sourceDuration,
                MinScore = 0.0,
                MaxResults = null,
            };
            var currentClipIndex = clipIndex;
            var clipProgress = progress is null
                ? null
                : new Progress<double>(p => progress.Report((currentClipIndex + p) / Math.Max(1, clipsToAnalyze.Count)));
            // Each clip goes through the single-file path, so its result is also cached per file
            // and window. A change to one clip leaves the others' cached analyses usable.
            var clipResult = await DetectCoreAsync(path, clip.MediaRef, clipOptions, clipProgress, cancellationToken).ConfigureAwait(false);
            foreach (var moment in clipResult.Moments)
            {
                // Source time maps to timeline time as timelineStart + (source − trimStart) /
                // speed, clamped to the clip's timeline extent. Example: trim 2 s, speed 2, clip
                // at 10 s, a cut at source 6 s lands at 10 + 4/2 = 12 s.
                var start = timelineStart + Math.Clamp((moment.StartSeconds - startSeconds) / clip.Speed, 0.0, timelineDuration);
                var end = timelineStart + Math.Clamp((moment.EndSeconds - startSeconds) / clip.Speed, 0.0, timelineDuration);
                var peak = timelineStart + Math.Clamp((moment.PeakSeconds - startSeconds) / clip.Speed, 0.0, timelineDuration);
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                // The peak is kept inside the mapped span, and the moment is tagged with its track
                // index. FinalizeMoments uses the index to order moments that share a start time.
                peak = Math.Clamp(peak, start, end);
                moments.Add(moment with
                {
                    StartSeconds = start,
                    EndSeconds = end,
                    PeakSeconds = peak,
                    TrackIndex = trackIndex,
                });
            }
        }

        // The caller's MinScore and MaxResults apply here to the merged moments from all clips.
        // The merged result is cached under the composite fingerprint, and its reference is the
        // timeline id.
        var finalized = FinalizeMoments(moments, options.MinScore, options.MaxResults);
        var timelineResult = new MomentDetectionResult(
            timeline.Id,
            MomentKind.ShotCut,
            FromCache: false,
            finalized,
            DetectorVersion,
            stopwatch.ElapsedMilliseconds,
            skippedOffline > 0
                ? $"Analyzed {clipsToAnalyze.Count} timeline video clip(s); skipped {skippedOffline} offline clip(s)."
                : $"Analyzed {clipsToAnalyze.Count} timeline video clip(s).");
        _cache.Save(compositeFingerprint, MomentKind.ShotCut, DetectorVersion, optionsHash, timelineResult);
        progress?.Report(1.0);
        return timelineResult;
    }

    // ------------------------------------------------------------------
    // Analysis core
    // ------------------------------------------------------------------

    /// <summary>
    /// Layered classification over the whole feature sequence. Pass order is intentional: compute noise
    /// floors, extract fade spans first (spans are then <i>covered</i> so no content spike can be reported
    /// inside a fade), then hard cuts, then the dissolve pass over the uncovered remainder.
    /// </summary>
    private static IReadOnlyList<DetectedMoment> AnalyzeFeatures(
        List<FrameFeature> features,
        ShotCutDetectionOptions options,
        CancellationToken cancellationToken)
    {
        var count = features.Count;
        if (count < 2)
        {
            return Array.Empty<DetectedMoment>();
        }

        // 1. Inter-frame change magnitudes (index i = change from frame i-1 to frame i).
        var diffs = new double[count];
        // diffs[0] stays 0 and is never read as a change, so every loop over diffs starts at index
        // 1.
        for (var i = 1; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            diffs[i] = ComputeFrameDiff(features[i - 1], features[i]);
        }

        // 2. Rolling local noise floor (median + scaled median absolute deviation of a centered window,
        //    excluding the center and its direct neighbors). Window half-width: RollingWindowHalfSeconds
        //    at the measured frame step.
        var medianStep = EstimateMedianFrameStep(features);
        // The window half-width in samples is 1.5 s divided by the median step, with at least 4
        // samples. Example: a 1/12 s step gives round(18) = 18, so up to 34 neighbors after
        // excluding the center and its two adjacent samples.
        var halfWindow = Math.Max(4, (int)Math.Round(RollingWindowHalfSeconds / Math.Max(medianStep, 1.0 / 1000.0)));
        // An explicit Threshold replaces the sensitivity-derived floor. Otherwise higher
        // sensitivity lowers both the absolute floor and the spread multiplier. Example:
        // sensitivity 0.5 gives base 0.33 − 0.12 = 0.21 and scale 4.2 − 1.2 = 3.0.
        var base_frac = options.Threshold is double threshold ? threshold : 0.33 - 0.24 * options.Sensitivity;
        var scale = 4.2 - 2.4 * options.Sensitivity;
        var localMedian = new double[count];
        var localSigma = new double[count];
        var floor = new double[count]; // effective minimum spike per index
        var scratch = new List<double>(halfWindow * 2 + 1);
        for (var i = 1; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scratch.Clear();
            var lo = Math.Max(1, i - halfWindow);
            var hi = Math.Min(count - 1, i + halfWindow);
            for (var j = lo; j <= hi; j++)
            {
                // Exclude direct neighbors so a cut's own shoulders do not raise its floor.
                if (Math.Abs(j - i) <= 1)
                {
                    continue;
                }

                scratch.Add(diffs[j]);
            }

            if (scratch.Count == 0)
            {
                localMedian[i] = 0.0;
                localSigma[i] = 0.0;
            }
            else
            {
                scratch.Sort();
                var median = MedianSorted(scratch);
                localMedian[i] = median;
                for (var j = 0; j < scratch.Count; j++)
                {
                    scratch[j] = Math.Abs(scratch[j] - median);
                }

                scratch.Sort();
                // The median absolute deviation times 1.4826 is the usual robust estimate of a
                // normal standard deviation. The next step uses it as the local noise spread.
                localSigma[i] = 1.4826 * MedianSorted(scratch);
            }

            // The spike floor is the larger of the absolute base and median + scale × spread, with
            // the spread floored at 0.02. Example: median 0.04, sigma 0.01, scale 3.0 gives 0.04 +
            // 0.06 = 0.10, so the 0.21 base governs.
            floor[i] = Math.Max(base_frac, localMedian[i] + scale * Math.Max(localSigma[i], 0.02));
        }

        var moments = new List<DetectedMoment>();

        // 3. Fades to and from near-uniform frames.
        var fadeCovered = new bool[count];

        // Fades run before hard cuts because they mark fadeCovered. Without this order, the large
        // change into or out of a blank frame would also be reported as a hard cut.
        if (options.IncludeFades)
        {
            DetectFadesToAndFromUniform(features, diffs, fadeCovered, moments, cancellationToken);
        }

        // 4. Hard-cut peaks: local maxima of the corrected spike metric.
        var peakCandidates = new List<(int Index, double Score, double Diff)>();
        for (var i = 1; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (fadeCovered[i])
            {
                continue;
            }

            var diff = diffs[i];
            var floor_i = floor[i];
            if (diff < floor_i)
            {
                continue;
            }

            // An index is kept only when it is a local maximum. A larger previous value rejects
            // it, and an equal or larger next value defers to the later index.
            if (i > 1 && diffs[i - 1] > diff)
            {
                continue;
            }

            if (i + 1 < count && diffs[i + 1] >= diff)
            {
                continue; // broad/merged peak: prefer the later index when diffs are tied
            }

            // Two-frame step: the frames on either side of this index are still close to each other,
            // so this index is the middle of a gradual change rather than the reset.
            if (i >= 1 && i + 1 < count
                && ComputeFrameDiff(features[i - 1], features[i + 1]) < diff * 0.45
                && diffs[i + 1] >= diff * 0.55)
            {
                continue;
            }

            // This is the mirror test for the second half of a two-frame change: frames i−2 and i
            // are close, and the previous step was comparably big.
            if (i >= 2
                && ComputeFrameDiff(features[i - 2], features[i]) < diff * 0.45
                && diffs[i - 1] >= diff * 0.55)
            {
                continue;
            }

            // A small neighbor followed by a rebound that is still well above the floor, with the outer
            // frames close to each other, means this is a bridge, not a reset — skip it.
            if (i >= 1 && i + 2 < count
                && diffs[i + 1] < floor_i && diffs[i + 2] >= floor_i * 0.75
                && ComputeFrameDiff(features[i - 1], features[i + 2]) < diff * 0.4)
            {
                continue;
            }

            // This is the mirror of the bridge test on the preceding side: a small step at i−1, a
            // large one at i−2, and frames i−3 and i close together.
            if (i >= 3
                && diffs[i - 1] < floor_i && diffs[i - 2] >= floor_i * 0.75
                && ComputeFrameDiff(features[i - 3], features[i]) < diff * 0.4)
            {
                continue;
            }

            // Steady ramp across five frames: a gradual transition, left to the dissolve pass.
            if (options.IncludeFades && i >= 2 && i + 2 < count)
            {
                // The change across five frames exceeds 1.45 times this step, the neighboring
                // steps are non-trivial, and distance from frame i−2 grows at every step. That
                // pattern is a ramp, so the index is left to the dissolve pass. The test runs only
                // when fades are enabled, since that pass also requires them.
                var span = ComputeFrameDiff(features[i - 2], features[i + 2]);
                if (span > diff * 1.45 && diffs[i - 1] >= 0.03 && diffs[i + 1] >= 0.03)
                {
                    var toPrevious = ComputeFrameDiff(features[i - 2], features[i - 1]);
                    var toCurrent = ComputeFrameDiff(features[i - 2], features[i]);
                    var toNext = ComputeFrameDiff(features[i - 2], features[i + 1]);
                    if (toPrevious < toCurrent && toCurrent < toNext && toNext < span)
                    {
                        continue;
                    }
                }
            }

            // The score mixes absolute size (diff / 0.65) with excess over the floor. Example:
            // diff 0.42, floor 0.21 gives ratio 1, magnitude 0.646, spike 1 − e^−1.15 = 0.683,
            // score 0.35 + 0.65 × 0.6645 ≈ 0.78. A candidate exactly at the floor scores at least
            // 0.35.
            var ratio_over = (diff - floor_i) / Math.Max(floor_i, 0.05);
            var magnitude = Math.Clamp(diff / 0.65, 0.0, 1.0);
            var spike = 1.0 - Math.Exp(-Math.Max(0.0, ratio_over) * 1.15);
            var score = Math.Clamp(0.35 + 0.65 * (0.5 * magnitude + 0.5 * spike), 0.0, 1.0);
            peakCandidates.Add((i, score, diff));
        }

        // 5. Greedy non-max suppression with minShot preference for the higher peak.
        var byScore = new List<(int Index, double Score, double Diff)>(peakCandidates);
        // The highest score is tried first, and ties go to the earlier index. Each pick is
        // accepted only if no accepted cut lies within MinShotDurationSeconds, so a weaker nearby
        // peak yields to a stronger one regardless of order in time.
        byScore.Sort((a, b) =>
        {
            var scoreCmp = b.Score.CompareTo(a.Score);
            return scoreCmp != 0 ? scoreCmp : a.Index.CompareTo(b.Index);
        });
        var accepted = new bool[count];
        var acceptedList = new List<(int Index, double Score)>();
        foreach (var pick in byScore)
        {
            var t = features[pick.Index].TimestampSeconds;
            var conflicts = false;
            foreach (var prior in acceptedList)
            {
                if (Math.Abs(t - features[prior.Index].TimestampSeconds) < options.MinShotDurationSeconds)
                {
                    conflicts = true;
                    break;
                }
            }

            if (conflicts)
            {
                continue;
            }

            acceptedList.Add((pick.Index, pick.Score));
            // Accepted indices are recorded so the dissolve pass can exclude them. Suppressed
            // candidates are not recorded and stay eligible for dissolve hills.
            accepted[pick.Index] = true;
        }

        foreach (var (Index, Score) in acceptedList)
        {
            var timestamp = features[Index].TimestampSeconds;
            // A hard cut has no duration, so its start, end and peak share the timestamp of the
            // frame after the cut.
            moments.Add(new DetectedMoment(timestamp, timestamp, timestamp, Score, MomentKind.ShotCut, "hard_cut", null, "Hard cut"));
        }

        // 6. Cross-dissolves over the uncovered, not-yet-accepted remainder.
        if (options.IncludeFades)
        {
            DetectCrossDissolves(features, diffs, localMedian, localSigma, base_frac, fadeCovered, accepted, moments, cancellationToken);
        }

        // Moments from all passes are filtered, capped and sorted together here. The timeline path
        // calls this with MinScore 0 and no cap, then again on the merged set.
        return FinalizeMoments(moments, options.MinScore, options.MaxResults);
    }

    /// <summary>
    /// Finds runs of near-uniform frames and tries a fade-out ending at the first frame of each run and a
    /// fade-in starting at its last frame.
    /// </summary>
    private static void DetectFadesToAndFromUniform(
        List<FrameFeature> features,
        double[] diffs,
        bool[] fadeCovered,
        List<DetectedMoment> moments,
        CancellationToken cancellationToken)
    {
        var count = features.Count;
        var isUniform = new bool[count];
        for (var i = 0; i < count; i++)
        {
            isUniform[i] = IsNearUniform(features[i]);
        }

        // Scans maximal runs of consecutive near-uniform frames, then looks for a fade-out into
        // the run's first frame and a fade-in out of its last frame. A single run can produce
        // both.
        var i2 = 0;
        while (i2 < count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isUniform[i2])
            {
                i2++;
                continue;
            }

            var runStart = i2;
            while (i2 < count && isUniform[i2])
            {
                i2++;
            }

            var runEnd = i2 - 1;

            // A fade-out needs at least three frames before the run, and a fade-in needs at least
            // three after it. That matches the minimum ramp length of 3 in the Try methods.
            if (runStart >= 3)
            {
                TryDetectFadeOut(features, diffs, isUniform, runStart, fadeCovered, moments);
            }

            if (runEnd <= count - 4)
            {
                TryDetectFadeIn(features, diffs, isUniform, runEnd, fadeCovered, moments);
            }
        }
    }

    private static void TryDetectFadeOut(
        List<FrameFeature> features,
        double[] diffs,
        bool[] isUniform,
        int anchorIndex,
        bool[] fadeCovered,
        List<DetectedMoment> moments)
    {
        var anchor = features[anchorIndex];
        var anchorTime = anchor.TimestampSeconds;

        // Walk back over the ramp while the trailing energy continues to increase (allowing small plateau jitter).
        var fadeStart = anchorIndex;
        var startEnergy = 0.0;
        var nonDecreasingLocalSteps = 0;
        for (var i = anchorIndex - 1; i >= 0; i--)
        {
            if (anchorTime - features[i].TimestampSeconds > MaxFadeDurationSeconds || isUniform[i])
            {
                break;
            }

            var energy = VisualEnergyRelativeTo(features[i], anchor);
            if (energy > startEnergy + 0.008)
            {
                startEnergy = energy;
                fadeStart = i;
                nonDecreasingLocalSteps = 0;
            }
            else if (energy >= startEnergy - 0.015)
            {
                nonDecreasingLocalSteps++;
                if (nonDecreasingLocalSteps >= 2)
                {
                    break;
                }
            }
            else
            {
                break;
            }
        }

        var length = anchorIndex - fadeStart;
        var duration = anchorTime - features[fadeStart].TimestampSeconds;
        // The ramp needs at least 3 samples, must last at least MinFadeDurationSeconds, and its
        // peak energy must reach the same 0.18 value.
        if (length < 3 || duration < MinFadeDurationSeconds || startEnergy < MinFadeDurationSeconds)
        {
            return;
        }

        var startToAnchorEnergy = VisualEnergyRelativeTo(features[fadeStart], anchor);
        if (startToAnchorEnergy < MinFadeDurationSeconds)
        {
            return;
        }

        // Monotonic ramp check: count steps where energy does not climb back (small slack), and reject
        // ramps where a single drop carries most of the energy.
        var nonDecCount = 0;
        var scanEnergy = startToAnchorEnergy;
        var scanMaxEnergy = 0.0;
        for (var i = fadeStart + 1; i <= anchorIndex; i++)
        {
            var ei = i == anchorIndex ? 0.0 : VisualEnergyRelativeTo(features[i], anchor);
            var diff = scanEnergy - ei;
            if (diff >= -0.008)
            {
                nonDecCount++;
            }

            if (diff > scanMaxEnergy)
            {
                scanMaxEnergy = diff;
            }

            scanEnergy = ei;
        }

        var nonDecFrac = (double)nonDecCount / length;
        if (scanMaxEnergy > startToAnchorEnergy * 0.70 || nonDecFrac < 0.65)
        {
            return;
        }

        // Guard against a hard cut materializing as the "first dark frame": it would add sharp spikes of
        // its own inside the ramp.
        var maxDiffInRamp = 0.0;
        for (var i = fadeStart + 1; i <= anchorIndex; i++)
        {
            if (diffs[i] > maxDiffInRamp)
            {
                maxDiffInRamp = diffs[i];
            }
        }

        var jump = ComputeFrameDiff(features[fadeStart], anchor);
        // A short ramp of at most 4 samples is rejected when one inter-frame step carries more
        // than 75% of the start-to-anchor change. That leaves it to the hard-cut pass.
        if (jump > 0.05 && maxDiffInRamp > jump * 0.75 && length <= 4)
        {
            return; // short dark prelude followed by a bigger content cut: leave it to the hard-cut pass
        }

        // Every index from fadeStart through the anchor is covered, so the hard-cut and dissolve
        // passes skip changes inside the fade.
        for (var i = fadeStart; i <= anchorIndex; i++)
        {
            fadeCovered[i] = true;
        }

        var energyMagnitude = Math.Clamp(startToAnchorEnergy / 0.65, 0.0, 1.0);
        // Energy counts for 60% and monotonicity for 40%, from a 0.45 base. Example: energy 0.39
        // (magnitude 0.6) and fraction 0.8 give 0.45 + 0.55 × 0.68 ≈ 0.82. The moment runs from
        // the ramp start to the anchor, which is also its peak.
        var score = Math.Clamp(0.45 + 0.55 * (0.6 * energyMagnitude + 0.4 * nonDecFrac), 0.0, 1.0);
        moments.Add(new DetectedMoment(features[fadeStart].TimestampSeconds, anchorTime, anchorTime, score, MomentKind.ShotCut, "fade_out", null, "Fade out"));
    }

    private static void TryDetectFadeIn(
        List<FrameFeature> features,
        double[] diffs,
        bool[] isUniform,
        int anchorIndex,
        bool[] fadeCovered,
        List<DetectedMoment> moments)
    {
        var count = features.Count;
        var anchor = features[anchorIndex];
        var anchorTime = anchor.TimestampSeconds;

        var fadeEnd = anchorIndex;
        var startEnergy = 0.0;
        var nonDecreasingLocalSteps = 0;
        // This walk mirrors the fade-out, moving forward from the last uniform frame. fadeEnd
        // advances while energy relative to the anchor keeps rising, and the same plateau, drop,
        // uniform-frame and duration stops apply.
        for (var i = anchorIndex + 1; i < count; i++)
        {
            if (features[i].TimestampSeconds - anchorTime > MaxFadeDurationSeconds || isUniform[i])
            {
                break;
            }

            var energy = VisualEnergyRelativeTo(features[i], anchor);
            if (energy > startEnergy + 0.008)
            {
                startEnergy = energy;
                fadeEnd = i;
                nonDecreasingLocalSteps = 0;
            }
            else if (energy >= startEnergy - 0.015)
            {
                nonDecreasingLocalSteps++;
                if (nonDecreasingLocalSteps >= 2)
                {
                    break;
                }
            }
            else
            {
                break;
            }
        }

        var length = fadeEnd - anchorIndex;
        var duration = features[fadeEnd].TimestampSeconds - anchorTime;
        if (length < 3 || duration < MinFadeDurationSeconds || startEnergy < MinFadeDurationSeconds)
        {
            return;
        }

        var endToAnchorEnergy = VisualEnergyRelativeTo(features[fadeEnd], anchor);
        if (endToAnchorEnergy < MinFadeDurationSeconds)
        {
            return;
        }

        // Increasing-difference walk-forward.
        var nonDecCount = 0;
        var scanEnergy = 0.0;
        var scanMaxEnergy = 0.0;
        for (var i = anchorIndex + 1; i <= fadeEnd; i++)
        {
            var ei = VisualEnergyRelativeTo(features[i], anchor);
            var diff = ei - scanEnergy;
            if (diff >= -0.008)
            {
                nonDecCount++;
            }

            if (diff > scanMaxEnergy)
            {
                scanMaxEnergy = diff;
            }

            scanEnergy = ei;
        }

        var nonDecFrac = (double)nonDecCount / length;
        if (scanMaxEnergy > endToAnchorEnergy * 0.70 || nonDecFrac < 0.65)
        {
            return;
        }

        var maxDiffInRamp = 0.0;
        for (var i = anchorIndex + 1; i <= fadeEnd; i++)
        {
            if (diffs[i] > maxDiffInRamp)
            {
                maxDiffInRamp = diffs[i];
            }
        }

        // This is the same short-ramp guard as the fade-out. A ramp of at most 4 samples whose
        // largest step exceeds 75% of the anchor-to-end change is treated as a cut, not a fade.
        var jump = ComputeFrameDiff(anchor, features[fadeEnd]);
        if (jump > 0.05 && maxDiffInRamp > jump * 0.75 && length <= 4)
        {
            return;
        }

        for (var i = anchorIndex; i <= fadeEnd; i++)
        {
            fadeCovered[i] = true;
        }

        var energyMagnitude = Math.Clamp(endToAnchorEnergy / 0.65, 0.0, 1.0);
        var score = Math.Clamp(0.45 + 0.55 * (0.6 * energyMagnitude + 0.4 * nonDecFrac), 0.0, 1.0);
        // A fade-in's peak is its anchor, the last uniform frame, so start and peak coincide and
        // the span ends where the energy stops rising.
        moments.Add(new DetectedMoment(anchorTime, features[fadeEnd].TimestampSeconds, anchorTime, score, MomentKind.ShotCut, "fade_in", null, "Fade in"));
    }

    /// <summary>
    /// Cross-dissolve detection over uncovered, not-yet-hard-cut candidate hills of moderate change. A span
    /// qualifies when its endpoints differ clearly, no single step dominates, and every frame's blend
    /// position between the endpoints advances; the score combines endpoint contrast, that monotonicity
    /// and how concentrated the accumulated change is.
    /// </summary>
    private static void DetectCrossDissolves(
        List<FrameFeature> features,
        double[] diffs,
        double[] localMedian,
        double[] localSigma,
        double baseFloor,
        bool[] fadeCovered,
        bool[] acceptedHardCut,
        List<DetectedMoment> moments,
        CancellationToken cancellationToken)
    {
        var count = features.Count;
        var candidate = new bool[count];
        for (var i = 1; i < count; i++)
        {
            if (fadeCovered[i] || acceptedHardCut[i])
            {
                continue;
            }

            // The dissolve floor is far looser than the hard-cut floor: median + 0.6 × spread,
            // with spread at least 0.012 and the result at least 0.025. Sustained moderate change
            // therefore forms candidate hills that hard-cut detection ignores.
            var floorI = Math.Max(0.025, localMedian[i] + 0.6 * Math.Max(localSigma[i], 0.012));
            candidate[i] = diffs[i] >= floorI;
        }

        // Bridge one-frame dips only (never into a fade-covered span or an accepted hard cut).
        for (var i = 2; i < count - 1; i++)
        {
            // A single non-candidate between two candidates is filled in, so one quiet frame does
            // not split a dissolve into two hills. Covered and accepted indices are never filled.
            if (!candidate[i] && !fadeCovered[i] && !acceptedHardCut[i]
                && candidate[i - 1] && candidate[i + 1])
            {
                candidate[i] = true;
            }
        }

        // The endpoints must differ by at least 0.26, or 1.05 times the base floor when that is
        // larger. Example: base 0.21 gives 0.2205, so 0.26 applies.
        var dissolveEnergy = Math.Max(0.26, baseFloor * 1.05);
        var i2 = 1;
        while (i2 < count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!candidate[i2])
            {
                i2++;
                continue;
            }

            var hillStart = i2;
            while (i2 < count && candidate[i2])
            {
                i2++;
            }

            var hillEnd = i2 - 1;

            // The span runs from the frame before the hill to its last frame.
            var spanStart = hillStart - 1;
            var spanEnd = hillEnd;
            // The span length equals the number of frames in the hill. Hills shorter than 3 are
            // too brief to show a blend.
            var length = spanEnd - spanStart;
            if (length < 3)
            {
                continue;
            }

            var duration = features[spanEnd].TimestampSeconds - features[spanStart].TimestampSeconds;
            if (duration < MinDissolveDurationSeconds || duration > MaxDissolveDurationSeconds)
            {
                continue;
            }

            // Endpoints must not be near-uniform (that's the fade-in/out domain).
            if (IsNearUniform(features[spanStart]) || IsNearUniform(features[spanEnd]))
            {
                continue;
            }

            var contrast = ComputeFrameDiff(features[spanStart], features[spanEnd]);
            if (contrast < dissolveEnergy)
            {
                continue;
            }

            var accumulated = 0.0;
            var maxDiff = 0.0;
            var peakIndex = hillStart;
            for (var k = hillStart; k <= hillEnd; k++)
            {
                accumulated += diffs[k];
                if (diffs[k] > maxDiff)
                {
                    maxDiff = diffs[k];
                    peakIndex = k;
                }
            }

            // A dominant single step, above 65% of the endpoint contrast, looks like a cut.
            // Accumulated change above three times the contrast looks like motion rather than a
            // blend between two shots.
            if (maxDiff > contrast * 0.65 || accumulated > contrast * 3.0)
            {
                continue;
            }

            // Each frame's relative position between the two endpoints must advance (small wobble tolerated).
            var advancing = 0;
            var previousPosition = 0.0;
            for (var k = spanStart + 1; k <= spanEnd; k++)
            {
                var fromStart = ComputeFrameDiff(features[spanStart], features[k]);
                var toEnd = ComputeFrameDiff(features[k], features[spanEnd]);
                // Position is the frame's share of the distance from start to end, between 0 and
                // 1. When both distances are near zero it defaults to 0.5. Steps may slip back by
                // up to 0.025 and still count as advancing.
                var position = fromStart + toEnd > 1e-6 ? fromStart / (fromStart + toEnd) : 0.5;
                if (position >= previousPosition - 0.025)
                {
                    advancing++;
                }

                previousPosition = position;
            }

            var monotonicity = (double)advancing / length;
            if (monotonicity < 0.7)
            {
                continue;
            }

            var magnitude = Math.Clamp(contrast / 0.7, 0.0, 1.0);
            var concentration = Math.Clamp(contrast / Math.Max(accumulated, 1e-6), 0.0, 1.0);
            // Example: contrast 0.35, accumulated 0.7, monotonicity 0.9 gives magnitude 0.5 and
            // concentration 0.5, so the score is 0.4 + 0.6 × 0.62 ≈ 0.77. The peak is the hill's
            // largest single step.
            var score = Math.Clamp(0.4 + 0.6 * (0.5 * magnitude + 0.3 * monotonicity + 0.2 * concentration), 0.0, 1.0);
            moments.Add(new DetectedMoment(
                features[spanStart].TimestampSeconds,
                features[spanEnd].TimestampSeconds,
                features[peakIndex].TimestampSeconds,
                score,
                MomentKind.ShotCut,
                "dissolve",
                null,
                "Dissolve"));
        }
    }

    /// <summary>A frame is near-uniform when it is essentially a single-tone (black/white) frame: low luminance contrast and low edge density.</summary>
    private static bool IsNearUniform(FrameFeature feature)
    {
        var signature = feature.Signature;
        // Both conditions must hold, so a dark frame with visible edges or texture still counts as
        // content.
        return signature.LuminanceContrast <= 0.035 && feature.EdgeDensity <= 0.03;
    }

    /// <summary>
    /// Per-frame visual energy measured against an anchor frame. Used by fade detection so fade-in and
    /// fade-out share one monotonic quantity and the same ramp walk.
    /// </summary>
    private static double VisualEnergyRelativeTo(FrameFeature frame, FrameFeature anchor)
    {
        // The larger of the frame's absolute energy and its difference from the anchor: a fade_out ramp
        // climbs away from the uniform anchor even where the plain difference stays small.
        var frameEnergy = frame.Signature.LuminanceContrast + frame.EdgeDensity;
        var diff = ComputeFrameDiff(frame, anchor);
        return Math.Max(frameEnergy, diff);
    }

    private static FrameFeature ExtractFeature(VideoFrame frame, double timestampSeconds)
    {
        var signature = VisualSignature.FromFrame(frame);
        var width = frame.Width;
        var height = frame.Height;
        // The checked multiplication throws on overflow instead of allocating a wrapped-around
        // buffer size.
        var pixelCount = checked(width * height);
        var pixels = frame.Data;
        // Frames are read as 4 bytes per pixel with green at byte 1. For "rgba", red is byte 0 and
        // blue byte 2. Any other format is read with blue at byte 0 and red at byte 2.
        var swapRedBlue = string.Equals(frame.PixelFormat.Trim(), "rgba", StringComparison.OrdinalIgnoreCase);
        var redOffset = swapRedBlue ? 0 : 2;
        var blueOffset = swapRedBlue ? 2 : 0;

        // Luminances (BT.709) cached once; the edge pass works on this float buffer.
        var luma = new float[pixelCount];
        var colorHistogram = new float[ColorHistogramLength];
        var lumaHistogram = new float[LumaHistogramLength];
        // Trilinear color histogram (4×4×4 = 64 bins): every pixel spreads its trilinear weight over the
        // eight neighboring bins instead of adding +1 to a single bin, so small uniform shifts produce a
        // continuous change rather than a staircase.
        var lumaGrid = new float[SpatialGridCells];
        var lumaCounts = new int[SpatialGridCells];

        for (var y = 0; y < height; y++)
        {
            var row = Math.Min(SpatialGridRows - 1, y * SpatialGridRows / height);
            var rowBase = y * width;
            for (var x = 0; x < width; x++)
            {
                var offset = (rowBase + x) * 4;
                var blue = pixels[offset + blueOffset];
                var green = pixels[offset + 1];
                var red = pixels[offset + redOffset];
                var lumaFraction = ((0.2126f * red) + (0.7152f * green) + (0.0722f * blue)) / 255f;
                luma[rowBase + x] = lumaFraction;

                // Trilinear 4×4×4 RGB histogram.
                const float B = ColorBinsPerChannel - 1; // 3.0
                // Each channel is scaled to 0..3. The lower bin is capped at 2 so a value of 255
                // puts its full weight in bin 3. Example: red 128 gives 1.506, so bins 1 and 2 get
                // weights 0.494 and 0.506.
                var cr = (red / 255f) * B;
                var cg = (green / 255f) * B;
                var cb = (blue / 255f) * B;
                var r0 = Math.Min(ColorBinsPerChannel - 2, (int)cr); var r1 = r0 + 1;
                var g0 = Math.Min(ColorBinsPerChannel - 2, (int)cg); var g1 = g0 + 1;
                var b0 = Math.Min(ColorBinsPerChannel - 2, (int)cb); var b1 = b0 + 1;
                var fr = cr - r0; var fg = cg - g0; var fb = cb - b0;
                var wr0 = 1f - fr; var wr1 = fr;
                var wg0 = 1f - fg; var wg1 = fg;
                var wb0 = 1f - fb; var wb1 = fb;

                // The base index is r0·16 + g0·4 + b0. Adding 1, 4 and 16 steps to the next blue,
                // green and red bin, and the eight weights always sum to 1 per pixel.
                var c000 = (r0 << 4) + (g0 << 2) + b0;
                colorHistogram[c000] += wr0 * wg0 * wb0;
                colorHistogram[c000 + 1] += wr0 * wg0 * wb1;
                colorHistogram[c000 + 4] += wr0 * wg1 * wb0;
                colorHistogram[c000 + 5] += wr0 * wg1 * wb1;
                colorHistogram[c000 + 16] += wr1 * wg0 * wb0;
                colorHistogram[c000 + 17] += wr1 * wg0 * wb1;
                colorHistogram[c000 + 20] += wr1 * wg1 * wb0;
                colorHistogram[c000 + 21] += wr1 * wg1 * wb1;

                // Linear 16-bin luminance histogram: each sample splits across its two adjacent bins.
                var lumaScaled = lumaFraction * (LumaHistogramLength - 1);
                var lumaBinLow = Math.Min(LumaHistogramLength - 2, (int)lumaScaled);
                var lumaFrac = lumaScaled - lumaBinLow;
                lumaHistogram[lumaBinLow] += 1f - (float)lumaFrac;
                lumaHistogram[lumaBinLow + 1] += (float)lumaFrac;

                // Cell row and column come from integer division. The Min keeps edge pixels in the
                // last cell, and each cell's luminance is averaged below using its own pixel
                // count.
                var gridCol = Math.Min(SpatialGridCols - 1, x * SpatialGridCols / width);
                var cellIndex = (row * SpatialGridCols) + gridCol;
                lumaGrid[cellIndex] += lumaFraction;
                lumaCounts[cellIndex]++;
            }
        }

        // Dividing by the pixel count makes both histograms sum to 1. That keeps L1Half in 0..1
        // regardless of frame size.
        var invPixels = 1f / pixelCount;
        for (var i = 0; i < ColorHistogramLength; i++)
        {
            colorHistogram[i] *= invPixels;
        }

        for (var i = 0; i < LumaHistogramLength; i++)
        {
            lumaHistogram[i] *= invPixels;
        }

        for (var i = 0; i < SpatialGridCells; i++)
        {
            if (lumaCounts[i] > 0)
            {
                lumaGrid[i] /= lumaCounts[i];
            }
        }

        // Per-pixel Sobel gradients (interior pixels), averaged into the 12×8 spatial grid.
        var edgeGxGrid = new float[SpatialGridCells];
        var edgeGyGrid = new float[SpatialGridCells];
        var edgeCounts = new int[SpatialGridCells];
        var edgeSamples = 0.0;
        var edgeSampleCount = 0;
        // Sobel needs a 3×3 neighborhood, so frames narrower or shorter than 3 pixels keep zero
        // edge grids and an edge density of 0.
        if (width >= 3 && height >= 3)
        {
            for (var y = 1; y < height - 1; y++)
            {
                var row = Math.Min(SpatialGridRows - 1, y * SpatialGridRows / height);
                var rowMinus = (y - 1) * width;
                var rowCenter = y * width;
                var rowPlus = (y + 1) * width;
                for (var x = 1; x < width - 1; x++)
                {
                    var tl = luma[rowMinus + x - 1];
                    var t = luma[rowMinus + x];
                    var tr = luma[rowMinus + x + 1];
                    var l = luma[rowCenter + x - 1];
                    var r = luma[rowCenter + x + 1];
                    var bl = luma[rowPlus + x - 1];
                    var bot = luma[rowPlus + x];
                    var br = luma[rowPlus + x + 1];

                    // The 0.25 factor keeps each gradient within 0..1, since the kernel weights on
                    // each side sum to 4 and luminance is at most 1. The combined magnitude feeds
                    // the frame's mean edge density.
                    var gx = Math.Abs(tr + 2f * r + br - (tl + 2f * l + bl)) * 0.25f;
                    var gy = Math.Abs(bl + 2f * bot + br - (tl + 2f * t + tr)) * 0.25f;
                    var mag = Math.Min(1f, 0.5f * (gx + gy));
                    var gridCol = Math.Min(SpatialGridCols - 1, x * SpatialGridCols / width);
                    var cellIndex = (row * SpatialGridCols) + gridCol;
                    edgeGxGrid[cellIndex] += Math.Min(1f, gx);
                    edgeGyGrid[cellIndex] += Math.Min(1f, gy);
                    edgeCounts[cellIndex]++;
                    edgeSamples += mag;
                    edgeSampleCount++;
                }
            }

            for (var i = 0; i < SpatialGridCells; i++)
            {
                if (edgeCounts[i] > 0)
                {
                    edgeGxGrid[i] /= edgeCounts[i];
                    edgeGyGrid[i] /= edgeCounts[i];
                }
            }
        }

        var edgeDensity = edgeSampleCount > 0 ? edgeSamples / edgeSampleCount : 0.0;

        return new FrameFeature(timestampSeconds, signature, colorHistogram, lumaHistogram, lumaGrid, edgeGxGrid, edgeGyGrid, edgeDensity);
    }

    /// <summary>Feature-space change in <c>[0,1]</c> between two frames: weighted mix of the visual-signature distance, color/luminance histogram L1/2 and the edge/luminance grid change.</summary>
    private static double ComputeFrameDiff(FrameFeature a, FrameFeature b)
    {
        // (1) Spatial perceptual component from the visual signature.
        var spatialDiff = a.Signature.DistanceTo(b.Signature);

        // (2) Global color + luminance histogram L1/2 change — captures camera/scene changes.
        var colorDiff = L1Half(a.ColorHistogram, b.ColorHistogram);
        var lumaHistDiff = L1Half(a.LumaHistogram, b.LumaHistogram);

        // (3) Sobel-gradient and luminance change over the 12×8 (96-cell) spatial grid. The gradient change
        // is normalized against the frames' average edge density so busy content cannot dominate.
        double edgeDiff = 0.0;
        var gridDiffSum = 0.0;
        var gridDiffCount = 0.0;
        // All three grids are compared cell by cell. The gradient term is the mean absolute change
        // over the 192 gx and gy values.
        for (var i = 0; i < SpatialGridCells; i++)
        {
            var dgx = Math.Abs(a.EdgeGxGrid[i] - b.EdgeGxGrid[i]);
            var dgy = Math.Abs(a.EdgeGyGrid[i] - b.EdgeGyGrid[i]);
            edgeDiff += dgx + dgy;
            gridDiffSum += Math.Abs(a.LumaGrid[i] - b.LumaGrid[i]);
            gridDiffCount++;
        }

        edgeDiff /= 2.0 * gridDiffCount; // mean over both gx and gy cells
        // Mean edge density is floored at 0.05, so the divisor is at least 0.07. Nearly flat
        // frames therefore cannot turn tiny gradient changes into a full-scale difference.
        var avgEdgeDensity = Math.Max(0.05, 0.5 * (a.EdgeDensity + b.EdgeDensity));
        var edgeGradDiff = Math.Clamp(edgeDiff / Math.Max(avgEdgeDensity * 1.4, 1e-9), 0.0, 1.0); // gradient change normalized by content busyness, clamped
        var lumaGridDiff = Math.Clamp(gridDiffSum / gridDiffCount * 2.2, 0.0, 1.0); // per-cell luma delta, saturating at an average delta of about 0.45

        // Blend gradient change and luminance-grid change, never below the gradient term alone.
        var edgeFlowScore = Math.Max(0.65 * edgeGradDiff + 0.35 * lumaGridDiff, 0.85 * edgeGradDiff);

        // (4) Mix.
        return Math.Clamp(0.2 * spatialDiff + 0.35 * colorDiff + 0.10 * lumaHistDiff + 0.35 * edgeFlowScore, 0.0, 1.0);
    }

    /// <summary>Half the L1 distance between two distributions, clamped to <c>[0,1]</c>.</summary>
    private static double L1Half(float[] left, float[] right)
    {
        var sum = 0.0;
        // Both arrays must be the same length. Every caller passes histograms of the fixed sizes
        // built by ExtractFeature.
        for (var i = 0; i < left.Length; i++)
        {
            sum += Math.Abs(left[i] - right[i]);
        }

        return Math.Clamp(sum * 0.5, 0.0, 1.0);
    }

    private static double EstimateMedianFrameStep(List<FrameFeature> features)
    {
        if (features.Count < 2)
        {
            return 1.0 / 12.0;
        }

        var steps = new double[features.Count - 1];
        for (var i = 0; i < steps.Length; i++)
        {
            // Each step is floored at 0.0001 s so duplicate or out-of-order timestamps cannot
            // produce a zero or negative step. For an even count the upper middle value is
            // returned.
            steps[i] = Math.Max(0.0001, features[i + 1].TimestampSeconds - features[i].TimestampSeconds);
        }

        Array.Sort(steps);
        return steps[steps.Length / 2];
    }

    private static double MedianSorted(List<double> sorted)
    {
        var n = sorted.Count;
        if (n == 0)
        {
            return 0.0;
        }

        var mid = n / 2;
        // An even count averages the two middle values, and an empty list returns 0.
        if ((n & 1) == 0)
        {
            return 0.5 * (sorted[mid - 1] + sorted[mid]);
        }

        return sorted[mid];
    }

    private static (int Numerator, int Denominator) ToRationalFps(double fps)
    {
        var rounded = Math.Round(fps);
        // Rates within 0.001 of a whole number become n/1; others keep three decimals over 1000.
        // Example: 12 gives (12, 1) and 29.97 gives (29970, 1000). The numerator is at least 1.
        if (Math.Abs(fps - rounded) < 0.001 && rounded >= 1.0)
        {
            return ((int)rounded, 1);
        }

        return (Math.Max(1, (int)Math.Round(fps * 1000.0)), 1000);
    }

    private static IReadOnlyList<DetectedMoment> FinalizeMoments(
        List<DetectedMoment> candidates,
        double minScore,
        int? maxResults)
    {
        // When a cap is set, the top-scoring moments are kept first, with ties going to the
        // earlier start. The survivors are then returned in time order, with moments lacking a
        // track index sorting before track 0.
        var filtered = candidates.Where(m => m.Score >= minScore);
        if (maxResults is { } max)
        {
            filtered = filtered
                .OrderByDescending(m => m.Score)
                .ThenBy(m => m.StartSeconds)
                .Take(max);
        }

        return filtered
            .OrderBy(m => m.StartSeconds)
            .ThenBy(m => m.TrackIndex ?? -1)
            .ThenByDescending(m => m.Score)
            .ToArray();
    }

    /// <summary>
    /// Internal per-frame feature snapshot. <see cref="LumaGrid"/>, <see cref="EdgeGxGrid"/>, and
    /// <see cref="EdgeGyGrid"/> use the 12×8 spatial grid. Histogram lengths are fixed (64-bin trilinear
    /// RGB, 16-bin luminance).
    /// </summary>
    private sealed record FrameFeature(
        double TimestampSeconds,
        VisualSignature Signature,
        float[] ColorHistogram,
        float[] LumaHistogram,
        float[] LumaGrid,
        float[] EdgeGxGrid,
        float[] EdgeGyGrid,
        double EdgeDensity);
}
