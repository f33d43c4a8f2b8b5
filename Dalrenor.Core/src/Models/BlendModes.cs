namespace Dalrenor.Core.Models;

/// <summary>
/// Blend mode names as a clip stores them (<see cref="Clip.BlendMode"/>): normal is kept as null.
/// </summary>
public static class BlendModes
{
    /// <summary>The mode a clip draws with: a null or empty stored value is "normal".</summary>
    public static string ResolveNullable(string? blendMode) =>
        string.IsNullOrEmpty(blendMode) ? "normal" : blendMode;
}
