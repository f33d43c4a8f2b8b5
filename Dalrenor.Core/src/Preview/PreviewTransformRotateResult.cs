namespace Dalrenor.Core.Preview;

/// <summary>
/// Result of a single modal rotate tick: the new rotation value (clamped and possibly snapped),
/// the unwrapped cumulative pointer-angle delta carried into the next frame, the snapped angle
/// for the readout (if a snap engaged), the pivot-deadzone flag, and the last pointer angle for
/// the next frame.
/// </summary>
public readonly record struct PreviewTransformRotateResult(
    double RotationDegrees,
    double UnwrappedDeltaDegrees,
    double? SnappedAngleDegrees,
    bool IsInDeadzone,
    double LastPointerAngleRadians)
{
    /// <summary>
    /// True when a snap is engaged (a cardinal snap or the Shift-snap step produced a readout
    /// value).
    /// </summary>
    public bool Snapped => SnappedAngleDegrees.HasValue;
}
