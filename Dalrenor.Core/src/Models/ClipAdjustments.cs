using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Per-clip edit operations.
/// </summary>
public record ClipAdjustments
{
    /// <summary>Color correction parameters.</summary>
    public ColorParams Color { get; init; } = new();

    /// <summary>Per-clip audio offset in seconds (positive = delay).</summary>
    public double AudioOffset { get; init; }

    /// <summary>X axis mirror flag.</summary>
    public bool FlipHorizontal { get; init; }
}
