namespace Dalrenor.Media.Analysis;

/// <summary>Which detector found a moment.</summary>
public enum MomentKind
{
    ShotCut,
    Audio,
    VisualSimilarity,
}
