/*
 * Scores sampled video frames against one example frame and groups the good ones into scenes. Both
 * public overloads reduce their input to (media ref, path) pairs for FindAsync. FindAsync builds
 * the example's hash and embedding once, then probes, samples, scores and merges each item in
 * turn, and ranks all scenes together. The SigLIP model is kept in _embedder, keyed by
 * _embedderPath, so later calls with the same path reuse it.
 */
using System.Diagnostics;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Search;

/// <summary>
/// Finds the scenes that look like an example frame. Media is sampled at <see cref="VisualSimilarityOptions.SampleFps"/>;
/// each sample is scored against the example by perceptual hashes and, when the SigLIP image model loads, by embedding
/// cosine for the samples the hashes let through. Samples at or above the minimum score merge into scenes across gaps up
/// to <see cref="VisualSimilarityOptions.MergeGapSeconds"/>. Without the model the hashes decide
/// (backend <c>perceptual_hash_fallback</c>).
/// </summary>
public sealed class VisualSimilarityDetector : IDisposable
{
    public const string DetectorVersion = "visual-similarity-v1";
    public const string FallbackBackend = "perceptual_hash_fallback";
    public const string SiglipBackend = "siglip_onnx";
    /// <summary>
    /// Frames are fit so the longer side is at most this before hashing and embedding; a 1920×1080
    /// source is sampled at 256×144.
    /// </summary>
    private const int SampleMaxDimension = 256;
    // Below this hash similarity a sample is not worth embedding.
    private const double PrefilterFloor = 0.55;

    private readonly IMediaProbe _probe;
    private readonly FfmpegFrameSource _frames;
    /// <summary>
    /// Cached model and the path it came from; a null model with a set path means that path loaded
    /// but could not encode pixels.
    /// </summary>
    private OnnxSiglipEmbedder? _embedder;
    private string? _embedderPath;

    public VisualSimilarityDetector(IMediaProbe? probe = null)
    {
        _probe = probe ?? new FfmpegMediaProbe();
        _frames = new FfmpegFrameSource(_probe);
    }

    /// <summary>
    /// The media ref falls back to the path, so matches always carry an identifier.
    /// </summary>
    public Task<VisualSimilarityResult> FindSimilarFramesAsync(string mediaPath, VisualSimilarityExample example, string? mediaRef,
        VisualSimilarityOptions options, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => FindAsync([(mediaRef ?? mediaPath, mediaPath)], example, options, progress, cancellationToken);

    /// <summary>
    /// Non-visual and offline assets are dropped here, so they are neither scored nor counted in
    /// progress.
    /// </summary>
    public Task<VisualSimilarityResult> FindSimilarFramesAsync(IReadOnlyList<VisualSearchAsset> assets, VisualSimilarityExample example,
        VisualSimilarityOptions options, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => FindAsync(assets.Where(a => a.IsVisual && a.SourcePath is not null).Select(a => (a.MediaRef, a.SourcePath!)).ToList(),
            example, options, progress, cancellationToken);

    private async Task<VisualSimilarityResult> FindAsync(IReadOnlyList<(string MediaRef, string Path)> media, VisualSimilarityExample example,
        VisualSimilarityOptions options, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(example);
        ArgumentNullException.ThrowIfNull(options);
        var stopwatch = Stopwatch.StartNew();
        // Whether a model loads fixes the backend name and, unless MinScore is set, which default
        // threshold applies.
        var embedder = LoadEmbedder(options.ModelPath);
        string backend = embedder is null ? FallbackBackend : SiglipBackend;
        double minScore = options.MinScore ?? (embedder is null ? VisualSimilarityOptions.DefaultFallbackMinScore : VisualSimilarityOptions.DefaultSiglipMinScore);

        using var exampleFrame = await ExampleFrameAsync(example, cancellationToken).ConfigureAwait(false);
        var exampleHash = PerceptualHash.Compute(exampleFrame);
        // The example is embedded once, as a batch of one, and reused for every sample.
        var exampleEmbedding = embedder?.EncodeFrames([exampleFrame])[0];

        int sampled = 0, prefiltered = 0, embedded = 0;
        var matches = new List<VisualSimilarityMatch>();
        // SampleFps 2 gives a 0.5 s step; rates below 0.1, including zero or negative, are clamped
        // to a 10 s step, so the loop always advances.
        double step = 1.0 / Math.Max(0.1, options.SampleFps);
        for (int m = 0; m < media.Count; m++)
        {
            var (mediaRef, path) = media[m];
            var probe = await _probe.ProbeAsync(path, cancellationToken).ConfigureAwait(false);
            // Items with no video stream or no positive size are skipped before any sampling or
            // progress report.
            if (!probe.HasVideo || probe.Width is not > 0 || probe.Height is not > 0) continue;
            double end = options.DurationSeconds is { } d ? options.StartSeconds + d : probe.DurationSeconds;
            // The clamp keeps end within the file yet leaves room for one sample: a 5 s window
            // from 0 on a zero-length source with step 0.5 gives end 0.25, sampled once at 0.
            end = Math.Min(end, Math.Max(probe.DurationSeconds, options.StartSeconds + step / 2));
            var (w, h) = PreviewRaster.Fit(probe.Width.Value, probe.Height.Value, SampleMaxDimension);

            var survivors = new List<(double Seconds, double Score, double Perceptual, double? Embedding)>();
            for (double t = options.StartSeconds; t < end; t += step)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var frame = await _frames.GetFrameAsync(path, t, w, h, cancellationToken).ConfigureAwait(false);
                sampled++;
                double perceptual = PerceptualHash.CombinedSimilarity(exampleHash, PerceptualHash.Compute(frame));
                double? embeddingScore = null;
                // Only with a model are samples embedded, and with the prefilter on, only those
                // whose hash similarity reaches PrefilterFloor.
                if (exampleEmbedding is not null && (!options.UsePerceptualHashPrefilter || perceptual >= PrefilterFloor))
                {
                    prefiltered++;
                    var vector = embedder!.EncodeFrames([frame])[0];
                    embedded++;
                    embeddingScore = SemanticConceptEmbedder.Cosine(exampleEmbedding, vector);
                }
                // With a model the score is the cosine alone, so a sample the prefilter rejects
                // scores 0 and is dropped for any positive MinScore.
                double score = embedder is null ? perceptual : embeddingScore ?? 0;
                if (score >= minScore) survivors.Add((t, score, perceptual, embeddingScore));
            }

            // Survivors close in time are one scene; its peak is its best sample.
            for (int i = 0; i < survivors.Count;)
            {
                // Survivors at 1.0, 1.5, 2.0 and 5.0 s with MergeGapSeconds 1 form two scenes:
                // 1.0–2.0, and 5.0 alone.
                int j = i;
                while (j + 1 < survivors.Count && survivors[j + 1].Seconds - survivors[j].Seconds <= options.MergeGapSeconds) j++;
                var scene = survivors.GetRange(i, j - i + 1);
                var peak = scene.MaxBy(s => s.Score);
                // A scene ends one step past its last sample, capped at end.
                matches.Add(new VisualSimilarityMatch(mediaRef, scene[0].Seconds, Math.Min(end, scene[^1].Seconds + step), peak.Seconds,
                    peak.Score, peak.Perceptual, peak.Embedding, scene.Count));
                i = j + 1;
            }
            progress?.Report((m + 1) / (double)media.Count);
        }

        // Scenes from every item are ranked together by peak score before MaxResults trims them.
        IEnumerable<VisualSimilarityMatch> ranked = matches.OrderByDescending(x => x.Score);
        if (options.MaxResults is { } max) ranked = ranked.Take(max);
        return new VisualSimilarityResult(backend, embedder is null ? null : embedder.ModelId, DetectorVersion, false, ranked.ToList(),
            sampled, prefiltered, embedded, stopwatch.ElapsedMilliseconds,
            embedder is null ? "SigLIP image model not installed; matched by perceptual hashes." : null);
    }

    /// <summary>
    /// An in-memory frame is rebuilt as a new VideoFrame; otherwise ImagePath wins over MediaPath,
    /// read at time 0 for an image and at TimeSeconds for media.
    /// </summary>
    private async Task<VideoFrame> ExampleFrameAsync(VisualSimilarityExample example, CancellationToken cancellationToken)
    {
        if (example.Frame is { } frame)
            return new VideoFrame(frame.Width, frame.Height, frame.Data, frame.PixelFormat);
        string path = example.ImagePath ?? example.MediaPath ?? throw new ArgumentException("The example names no frame, image or media.", nameof(example));
        return await _frames.GetFrameAsync(path, example.ImagePath is null ? example.TimeSeconds : 0, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The SigLIP model from the given path or the model store; null when none loads and encodes pixels.</summary>
    private OnnxSiglipEmbedder? LoadEmbedder(string? modelPath)
    {
        string? path = modelPath ?? SiglipModelStore.TryResolvePath();
        if (path is null || !File.Exists(path)) return null;
        // The same path returns the cached result without reloading, including a cached null.
        if (_embedderPath == path) return _embedder;
        // A different path disposes the old model first; an exception from Load is not caught
        // here.
        _embedder?.Dispose();
        _embedder = OnnxSiglipEmbedder.Load(path);
        _embedderPath = path;
        if (!_embedder.EncodesPixels)
        {
            _embedder.Dispose();
            _embedder = null;
        }
        return _embedder;
    }

    public void Dispose()
    {
        _embedder?.Dispose();
        _embedder = null;
    }
}
