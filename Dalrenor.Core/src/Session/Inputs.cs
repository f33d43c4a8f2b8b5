namespace Dalrenor.Core.Session;

/// <summary>
/// Per-clip move request: the clip's id, the destination track within
/// its media type, and its new local video start frame.
/// </summary>
public readonly record struct ClipMove(string ClipId, int TrackIndex, int NewStartFrame);

/// <summary>
/// Edge-trim request: the clip's id, whether the left edge is being
/// moved (otherwise the right edge), and the new frame value for that
/// edge.
/// </summary>
public readonly record struct ClipEdgeTrim(string ClipId, bool LeftEdge, int EdgeFrame);

/// <summary>
/// Effect entry: the effect type, the map of input names to new numeric
/// values, and optional enabled state and position.
/// </summary>
public sealed class EffectEntry
{
    /// <summary>
    /// Defaults to an empty string rather than null, so readers can compare against it without a
    /// null check.
    /// </summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// Null means no input values change, which is distinct from an empty map.
    /// </summary>
    public Dictionary<string, double>? Params { get; set; }
    /// <summary>
    /// Null leaves the current enabled state and position untouched.
    /// </summary>
    public bool? Enabled { get; set; }
    public int? Position { get; set; }
}
