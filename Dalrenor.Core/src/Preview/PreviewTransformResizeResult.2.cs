namespace Dalrenor.Core.Preview;

/// <summary>
/// Result of a single modal-transform resize tick: the new center and base dimensions, the
/// scale factor applied, and the guide each axis snapped to, if any.
/// </summary>
public readonly record struct PreviewTransformResizeResult(
    double CenterX,
    double CenterY,
    double BaseWidth,
    double BaseHeight,
    double Scale,
    double? SnappedGuideX,
    double? SnappedGuideY)
{
    /// <summary>
    /// True when an edge snap guide engaged on either axis.
    /// </summary>
    public bool Snapped => SnappedGuideX.HasValue || SnappedGuideY.HasValue;
}
