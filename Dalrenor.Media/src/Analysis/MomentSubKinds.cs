namespace Dalrenor.Media.Analysis;

/// <summary>The sub kinds <see cref="ShotCutDetector"/> writes on its moments.</summary>
public static class MomentSubKinds
{
    /// <summary>A gradual transition (fade in, fade out or dissolve) rather than a hard cut.</summary>
    public static bool IsFade(string? subKind) => subKind is "fade_in" or "fade_out" or "dissolve";
}
