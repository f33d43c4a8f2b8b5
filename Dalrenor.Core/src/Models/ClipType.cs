using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Extension methods for ClipType placement policy.
/// </summary>
public static class ClipTypeExtensions
{
    /// <summary>True for completed-clip rows the UI may drop onto timeline tracks.</summary>
    public static bool IsTimelinePlaceable(this ClipType type)
        => type != ClipType.subtitle;
}
