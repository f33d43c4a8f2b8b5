using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// The media type of a clip, determined by probing or file extension.
/// </summary>
public enum ClipType
{
    /// <summary>Video clip (has both video and audio streams).</summary>
    video,

    /// <summary>Audio only — music, voiceover, timeline audio track.</summary>
    audio,

    /// <summary>Still image — no frame rate, no audio.</summary>
    image,

    /// <summary>Vector animation — Lottie JSON (.json, .lottie). No native frame rate, no audio.</summary>
    lottie,

    /// <summary>Subtitle timing track (.srt/.vtt). No frame rate, no audio.</summary>
    subtitle,

    /// <summary>Nested timeline reference (recursive compose).</summary>
    sequence,
}

/// <summary>
/// Extension methods for ClipType placement policy.
/// </summary>
public static class ClipTypeExtensions
{
    /// <summary>True for completed-clip rows the UI may drop onto timeline tracks.</summary>
    public static bool IsTimelinePlaceable(this ClipType type)
        => type != ClipType.subtitle;
}
