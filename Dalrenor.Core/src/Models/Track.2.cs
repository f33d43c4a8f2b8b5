using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// A video or audio track on the timeline.
/// </summary>
public class Track
{
    /// <summary>True if the track is audio-only; false for a video track.</summary>
    public bool IsAudio { get; init; }

    /// <summary>
    /// Optional ripple margin for the committed drop slot, in points.
    /// </summary>
    public double RippleMargin { get; init; } = 0.0;
}
