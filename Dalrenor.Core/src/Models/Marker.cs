using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed class Marker
{
    /// <summary>
    /// A new marker gets a fresh id; a loaded file's "id" overwrites it when present.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("frame")]
    public int Frame { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("color")]
    public string? Color { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>Detector kind ('shot_cut', 'audio_moment', 'visual_match'); null for a manual marker.</summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("score")]
    public double? Score { get; set; }

    /// <summary>End of a range marker (after <see cref="Frame"/>); null for a point marker.</summary>
    [JsonPropertyName("endFrame")]
    public int? EndFrame { get; set; }
}
