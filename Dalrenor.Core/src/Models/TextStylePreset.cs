namespace Dalrenor.Core.Models;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// A reusable text-style recipe owned by a project. Stores only the style
/// and a stable name. <see cref="Id"/> is stable for the
/// preset's lifetime and independent of the display name.
/// </summary>
public sealed class TextStylePreset
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("style")]
    public TextStyle Style { get; set; } = new();

    /// <summary>
    /// Deserialization uses this constructor, so a fresh id is minted first and then replaced by
    /// the stored "id" when one is present.
    /// </summary>
    public TextStylePreset() => Id = Guid.NewGuid().ToString();

    public TextStylePreset(string name, TextStyle style)
    {
        // Each new preset gets its own id, even when the name and style match an existing preset.
        Id = Guid.NewGuid().ToString();
        Name = name;
        Style = style;
    }
}
