namespace Dalrenor.Core.Preview;

/// <summary>
/// Resolved outcome of a resize: the scaled outline's center and extent in viewport space,
/// the applied scale factor, and the snap guides for the axes that snapped.
/// </summary>
/// <param name="CenterX">Resolved, possibly snapped, outline center X in viewport space.</param>
/// <param name="CenterY">Resolved, possibly snapped, outline center Y in viewport space.</param>
/// <param name="Width">Scaled outline width.</param>
/// <param name="Height">Scaled outline height.</param>
/// <param name="ScaleFactor">Applied scale factor.</param>
/// <param name="SnapGuideX">Snap guide X when a snap fired on the X axis, else null.</param>
/// <param name="SnapGuideY">Snap guide Y when a snap fired on the Y axis, else null.</param>
public readonly record struct PreviewTransformResizeResult(
    double CenterX,
    double CenterY,
    double Width,
    double Height,
    double ScaleFactor,
    double? SnapGuideX,
    double? SnapGuideY)
{
    /// <summary>True when a snap fired on the X axis.</summary>
    public bool SnappedX => SnapGuideX.HasValue;

    /// <summary>True when a snap fired on the Y axis.</summary>
    public bool SnappedY => SnapGuideY.HasValue;
}
