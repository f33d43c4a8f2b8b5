using System.Text.Json.Serialization;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Inclusive range of frames (0-based, sample-index aligned) flagged by an
/// analysis pass, such as clipping or silence detection.
/// </summary>
public sealed record AudioAnalysisSpan(
    [property: JsonPropertyName("startFrame")] int StartFrame,
    [property: JsonPropertyName("endFrame")] int EndFrame);

/// <summary>
/// Loudness, level and peak statistics for a piece of authored audio, together
/// with the clipping and silence spans found in it. The measurements are
/// nullable because some are only meaningful with content (LRA needs gating
/// windows). <see cref="ClippedSamples"/> is exposed pre-computed so callers
/// do not have to walk <see cref="ClippingSpans"/>.
/// </summary>
public sealed record AudioAnalysisResult(
    [property: JsonPropertyName("integratedLufs")] double? IntegratedLufs,
    [property: JsonPropertyName("shortTermMaxLufs")] double? ShortTermMaxLufs,
    [property: JsonPropertyName("momentaryMaxLufs")] double? MomentaryMaxLufs,
    [property: JsonPropertyName("loudnessRangeLu")] double? LoudnessRangeLu,
    [property: JsonPropertyName("rmsDbfs")] double? RmsDbfs,
    [property: JsonPropertyName("truePeakDbtp")] double? TruePeakDbtp,
    [property: JsonPropertyName("clippedSamples")] long ClippedSamples,
    [property: JsonPropertyName("clippingSpans")] IReadOnlyList<AudioAnalysisSpan> ClippingSpans,
    [property: JsonPropertyName("silenceSpans")] IReadOnlyList<AudioAnalysisSpan> SilenceSpans,
    [property: JsonPropertyName("dialogueToBedDb")] double? DialogueToBedDb = null,
    [property: JsonPropertyName("clippingSpansTruncated")] bool ClippingSpansTruncated = false,
    [property: JsonPropertyName("silenceSpansTruncated")] bool SilenceSpansTruncated = false);
