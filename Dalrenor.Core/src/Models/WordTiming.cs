/*
 * Records one word's text with its start and end frames, under camelCase JSON keys.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed class WordTiming
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("startFrame")]
    public int StartFrame { get; set; }

    [JsonPropertyName("endFrame")]
    public int EndFrame { get; set; }

    /// <summary>
    /// Copies all three fields, so edits to the copy never reach the original.
    /// </summary>
    public WordTiming Clone() => new() { Text = Text, StartFrame = StartFrame, EndFrame = EndFrame };
}
