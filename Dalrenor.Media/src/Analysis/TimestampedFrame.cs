namespace Dalrenor.Media.Analysis;

/// <summary>Presentation timestamp and normalized frame handed to moment analyzers.</summary>
public readonly record struct TimestampedFrame(double TimestampSeconds, VideoFrame Frame);
