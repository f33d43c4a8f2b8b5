using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>Per-edge crop (0–1 each, fraction of width at left/right, fraction
/// of height at top/bottom).</summary>
public sealed class Crop
{
    [JsonPropertyName("left")]
    public double Left { get; set; }
    [JsonPropertyName("top")]
    public double Top { get; set; }
    [JsonPropertyName("right")]
    public double Right { get; set; }
    [JsonPropertyName("bottom")]
    public double Bottom { get; set; }

    /// <summary>
    /// Zero is compared exactly, so any nonzero edge, however small, counts as a crop.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

    public Crop Clone() => new() { Left = Left, Top = Top, Right = Right, Bottom = Bottom };
}
