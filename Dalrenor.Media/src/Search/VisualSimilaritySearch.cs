/*
 * Defines the inputs and outputs of a visual similarity search as immutable records. Each
 * VisualSimilarityExample factory validates its argument and fills exactly one source, leaving the
 * other sources null, so whichever property is non-null tells what kind of example it is.
 * VisualSimilarityOptions pairs its init-only settings with public default constants that callers
 * can read without building an instance. VisualSimilarityMatch is a positional record whose
 * embedding score defaults to null and whose sample count defaults to one, so a single unembedded
 * sample needs only the first six values.
 */

namespace Dalrenor.Media.Search;

/// <summary>A frame, image or media time used as an explicit visual search example.</summary>
public sealed record VisualSimilarityExample
{
    /// <summary>Gets an already-decoded frame used as the example.</summary>
    public VideoFrame? Frame { get; init; }

    /// <summary>Gets an image path used as the example.</summary>
    public string? ImagePath { get; init; }

    /// <summary>Gets the media path whose frame at <see cref="TimeSeconds"/> supplies the example.</summary>
    public string? MediaPath { get; init; }

    /// <summary>Gets the media time in seconds.</summary>
    public double TimeSeconds { get; init; }

    /// <summary>Creates an explicit decoded-frame example.</summary>
    /// <param name="frame">Decoded frame used as the example.</param>
    public static VisualSimilarityExample FromFrame(VideoFrame frame)
    {
        // A null frame throws ArgumentNullException here, so a frame example built by this factory
        // always has a non-null Frame.
        ArgumentNullException.ThrowIfNull(frame);
        // ImagePath and MediaPath stay null and TimeSeconds stays zero, which keeps the frame as
        // the only source.
        return new() { Frame = frame };
    }

    /// <summary>Creates an explicit image-path example.</summary>
    /// <param name="imagePath">Path of the example image.</param>
    public static VisualSimilarityExample FromImagePath(string imagePath)
    {
        // Null, empty or whitespace-only paths throw. The path is stored as given, without
        // trimming and without checking that a file exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        return new() { ImagePath = imagePath };
    }

    /// <summary>Creates an example from a media time.</summary>
    /// <param name="mediaPath">Media path supplying the example frame.</param>
    /// <param name="timeSeconds">Media time in seconds; negative values become zero.</param>
    public static VisualSimilarityExample FromMediaTimestamp(string mediaPath, double timeSeconds)
    {
        // The media path gets the same null, empty and whitespace validation as the image path.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaPath);
        // Math.Max clamps negative times to the start of the media, so -2.5 becomes 0 while 3.25
        // is kept unchanged; Frame and ImagePath stay null.
        return new() { MediaPath = mediaPath, TimeSeconds = Math.Max(0, timeSeconds) };
    }
}

/// <summary>
/// Controls offline visual similarity search.
/// </summary>
public sealed record VisualSimilarityOptions
{
    /// <summary>Default minimum score for the SigLIP model.</summary>
    public const double DefaultSiglipMinScore = 0.73;

    /// <summary>Default minimum score for the model-free fallback backend.</summary>
    public const double DefaultFallbackMinScore = 0.76;

    /// <summary>Default coarse frames per second.</summary>
    public const double DefaultSampleFps = 2;

    /// <summary>Default time, in seconds, allowing uniform scenes to form one result.</summary>
    public const double DefaultMergeGapSeconds = 1.5;

    /// <summary>Gets the score from zero through one; null uses the active backend default.</summary>
    public double? MinScore { get; init; }

    /// <summary>Gets coarse sampling frequency.</summary>
    public double SampleFps { get; init; } = DefaultSampleFps;

    /// <summary>Gets the maximum returned results after ranking; null returns all survivors.</summary>
    public int? MaxResults { get; init; }

    /// <summary>Gets the maximum time between survivors that still forms one scene.</summary>
    public double MergeGapSeconds { get; init; } = DefaultMergeGapSeconds;

    /// <summary>Gets the inclusive second at which analysis begins.</summary>
    public double StartSeconds { get; init; }

    /// <summary>Gets optional analysis duration from the start; null continues through media duration.</summary>
    public double? DurationSeconds { get; init; }

    /// <summary>Gets whether perceptual hashing prunes samples before embedding.</summary>
    public bool UsePerceptualHashPrefilter { get; init; } = true;

    /// <summary>Gets whether analysis bypasses cached results and computes them again.</summary>
    public bool ForceRecompute { get; init; }

    /// <summary>Gets the cache namespace.</summary>
    public string CacheScope { get; init; } = "moments-visual-similarity";

    /// <summary>
    /// Gets the embedding model path; null selects the default backend.
    /// </summary>
    public string? ModelPath { get; init; }
}

/// <summary>Represents one contiguous result in media time.</summary>
/// <param name="MediaRef">Media path of the match.</param>
/// <param name="StartSeconds">Inclusive start time of the matching scene.</param>
/// <param name="EndSeconds">Exclusive end time of the matching scene.</param>
/// <param name="PeakSeconds">Highest-scoring representative sample time.</param>
/// <param name="Score">Acceptance score from zero through one.</param>
/// <param name="PerceptualScore">Hash score used by the cheap prefilter.</param>
/// <param name="EmbeddingScore">Embedding score when the sample was embedded.</param>
/// <param name="SampleCount">Number of coarse samples unified into the scene.</param>
/// <param name="Label">Optional scene label.</param>
public sealed record VisualSimilarityMatch(
    string MediaRef,
    double StartSeconds,
    double EndSeconds,
    double PeakSeconds,
    double Score,
    double PerceptualScore,
    double? EmbeddingScore = null,
    int SampleCount = 1,
    string? Label = null);
