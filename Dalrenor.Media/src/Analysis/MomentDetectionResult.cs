using System.Text.Json.Serialization;

namespace Dalrenor.Media.Analysis;

/// <summary>One detected event acceptable to application code.</summary>
public sealed record DetectedMoment(
    [property: JsonPropertyName("startSeconds")] double StartSeconds,
    [property: JsonPropertyName("endSeconds")] double EndSeconds,
    [property: JsonPropertyName("peakSeconds")] double PeakSeconds,
    [property: JsonPropertyName("score")] double Score,
    [property: JsonPropertyName("kind")] MomentKind Kind,
    [property: JsonPropertyName("subKind")] string SubKind,
    [property: JsonPropertyName("trackIndex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? TrackIndex = null,
    [property: JsonPropertyName("label"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null);

/// <summary>Result durably cached by the worker for one media file and options key.</summary>
public sealed record MomentDetectionResult(
    [property: JsonPropertyName("mediaRef")] string MediaRef,
    [property: JsonPropertyName("kind")] MomentKind Kind,
    [property: JsonPropertyName("fromCache")] bool FromCache,
    [property: JsonPropertyName("moments")] IReadOnlyList<DetectedMoment> Moments,
    [property: JsonPropertyName("detectorVersion")] string DetectorVersion,
    [property: JsonPropertyName("elapsedMs")] long ElapsedMs,
    [property: JsonPropertyName("notes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Notes = null);
