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
}
