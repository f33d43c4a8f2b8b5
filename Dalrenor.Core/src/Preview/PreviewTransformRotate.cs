using System.Globalization;

namespace Dalrenor.Core.Preview;

/// <summary>
/// Pure pivot math for the modal Preview transform rotate drag. Kept in Core — no UI — so it is
/// deterministic and indifferent to whether the anchor is the Preview image clip or the
/// path-backed Monitor video. The pointer angle is accumulated as an <b>unwrapped cumulative</b>
/// delta (the shortest signed angular difference each frame, no modular collapse), clamped to the
/// bounds, and optionally snapped to Shift steps or cardinal angles.
///
/// Pivot: the rendered visual center of the drawn content —
/// <c>CenterX - offset * letterboxW</c>, <c>CenterY - offset * letterboxH</c>.
/// </summary>
public static class PreviewTransformRotate
{
    /// <summary>Default clamp floor when the caller does not override.</summary>
    public const double DefaultMinDegrees = -360.0;

    /// <summary>Default clamp ceiling when the caller does not override.</summary>
    public const double DefaultMaxDegrees = 360.0;

    /// <summary>Default tolerance (degrees either side of a multiple of 90°) for the cardinal
    /// snap.</summary>
    public const double DefaultCardinalSnapThresholdDegrees = 3.0;

    /// <summary>Default Shift-snap step (degrees).</summary>
    public const double DefaultShiftSnapStepDegrees = 15.0;

    /// <summary>Default pivot deadzone (displayed-view pixels). Inside it the accumulated angle
    /// is held.</summary>
    public const double DefaultPivotDeadzonePixels = 6.0;

    /// <summary>Tolerance used by the bound and snap comparisons.</summary>
    private const double BoundTolerance = 1e-9;

    /// <summary>Cardinal snap step (90°).</summary>
    private const double CardinalStepDegrees = 90.0;

    /// <summary>
    /// The visual center of the drawn content:
    /// <c>CenterX - offset * letterboxW</c>, <c>CenterY - offset * letterboxH</c>. A non-finite
    /// offset or letterbox extent falls back to 0 per component.
    /// </summary>
    public static (double X, double Y) TransformPivot(PreviewOverlayBox box)
    {
        double offsetX = double.IsFinite(box.VisualCenterOffsetX) ? box.VisualCenterOffsetX : 0;
        double offsetY = double.IsFinite(box.VisualCenterOffsetY) ? box.VisualCenterOffsetY : 0;
        double width = double.IsFinite(box.Letterbox.Width) ? box.Letterbox.Width : 0;
        double height = double.IsFinite(box.Letterbox.Height) ? box.Letterbox.Height : 0;
        // The offset is a fraction of the letterbox extent, so it is scaled by width and height. A
        // non-finite extent is treated as 0, which makes the pivot the center itself.
        return (box.CenterX - offsetX * width, box.CenterY - offsetY * height);
    }

    /// <summary>
    /// The pivot-relative pointer angle in radians (<c>atan2(dy, dx)</c>), or <c>false</c> for a
    /// non-finite input or a pointer on the pivot (squared distance at most 1e-12).
    /// </summary>
    public static bool TryComputePointerAngle(
        double pivotX,
        double pivotY,
        double pointerX,
        double pointerY,
        out double angleRadians)
    {
        if (!double.IsFinite(pivotX)
            || !double.IsFinite(pivotY)
            || !double.IsFinite(pointerX)
            || !double.IsFinite(pointerY))
        {
            angleRadians = 0;
            return false;
        }

        double dx = pointerX - pivotX;
        double dy = pointerY - pivotY;
        // A pointer on the pivot has no defined angle, and atan2(0, 0) would give a misleading 0.
        if (dx * dx + dy * dy <= 1e-12)
        {
            angleRadians = 0;
            return false;
        }

        angleRadians = Math.Atan2(dy, dx);
        return true;
    }

    /// <summary>
    /// One unwrapped frame. Outside the deadzone, the shortest signed angular difference between
    /// the previous and current pointer angles is added to the carried unwrapped delta; inside
    /// the deadzone (or for non-finite inputs) the delta and pointer angle are carried unchanged.
    /// <c>startRotationDegrees + unwrapped</c> is clamped to the bounds (widened to include the
    /// start) and then snapped via <see cref="ApplySnap"/>.
    /// </summary>
    public static PreviewTransformRotateResult Step(
        double startRotationDegrees,
        double previousUnwrappedDeltaDegrees,
        double previousPointerAngleRadians,
        double pivotX,
        double pivotY,
        double pointerX,
        double pointerY,
        bool snapToIncrement = false,
        bool bypassSnap = false,
        double minDegrees = DefaultMinDegrees,
        double maxDegrees = DefaultMaxDegrees,
        double cardinalSnapThresholdDegrees = DefaultCardinalSnapThresholdDegrees,
        double shiftSnapStepDegrees = DefaultShiftSnapStepDegrees,
        double pivotDeadzonePixels = DefaultPivotDeadzonePixels)
    {
        double safeStart = double.IsFinite(startRotationDegrees) ? startRotationDegrees : 0;
        double previousUnwrapped = double.IsFinite(previousUnwrappedDeltaDegrees)
            ? previousUnwrappedDeltaDegrees
            : 0;
        double previousPointerAngle = double.IsFinite(previousPointerAngleRadians)
            ? previousPointerAngleRadians
            : 0;
        double requestedMin = double.IsFinite(minDegrees) ? minDegrees : DefaultMinDegrees;
        double requestedMax = double.IsFinite(maxDegrees) && maxDegrees >= requestedMin
            ? maxDegrees
            : Math.Max(requestedMin, DefaultMaxDegrees);

        // The start always lies inside the (possibly widened) range.
        double effectiveMin = Math.Min(requestedMin, safeStart);
        double effectiveMax = Math.Max(requestedMax, safeStart);

        double safeDeadzone = double.IsFinite(pivotDeadzonePixels) && pivotDeadzonePixels > 0
            ? pivotDeadzonePixels
            : 0;

        double unwrapped = previousUnwrapped;
        double newAngle = previousPointerAngle;
        bool inDeadzone = false;

        if (!double.IsFinite(pivotX)
            || !double.IsFinite(pivotY)
            || !double.IsFinite(pointerX)
            || !double.IsFinite(pointerY))
        {
            // Defensive: non-finite inputs pass the accumulator carry through instead of
            // feeding NaN into the math.
            inDeadzone = true;
        }
        else
        {
            double dx = pointerX - pivotX;
            double dy = pointerY - pivotY;
            double distSq = dx * dx + dy * dy;
            // In the deadzone both the delta and the last angle are carried, so the next frame
            // outside it measures from the last good angle. This avoids jitter near the pivot.
            if (distSq < safeDeadzone * safeDeadzone || distSq <= 1e-12)
            {
                inDeadzone = true;
            }
            else
            {
                double angle = Math.Atan2(dy, dx);
                // Shortest signed angular difference in (-pi, pi].
                double delta = NormalizeSignedRadians(angle - previousPointerAngle);
                unwrapped = previousUnwrapped + delta * (180.0 / Math.PI);
                newAngle = angle;
            }
        }

        // Clamping happens before snapping, and each snap re-clamps, so the result stays within
        // effectiveMin..effectiveMax.
        var (clampedRaw, snappedValue) = ApplySnap(
            Math.Clamp(safeStart + unwrapped, effectiveMin, effectiveMax),
            effectiveMin,
            effectiveMax,
            snapToIncrement,
            bypassSnap,
            cardinalSnapThresholdDegrees,
            shiftSnapStepDegrees);
        double clamped = clampedRaw;

        return new PreviewTransformRotateResult(
            RotationDegrees: NormalizeZero(clamped),
            UnwrappedDeltaDegrees: unwrapped,
            SnappedAngleDegrees: snappedValue is double snapped ? NormalizeZero(snapped) : null,
            IsInDeadzone: inDeadzone,
            LastPointerAngleRadians: newAngle);
    }

    /// <summary>
    /// Compact badge/tooltip angle readout: snapped values render as rounded-away-from-zero
    /// integer degrees (a cardinal-snapped <c>89.61</c> reads <c>90°</c>, not <c>89.6°</c>);
    /// free values display at one decimal, trimming a trailing <c>.0</c> so whole-degree angles
    /// stay clean.
    /// </summary>
    public static string FormatAngleBadge(double degrees, bool snapped)
    {
        if (!double.IsFinite(degrees))
        {
            return "0°";
        }

        if (snapped)
        {
            // NormalizeZero keeps -0.4 from printing as "-0°".
            double rounded = NormalizeZero(Math.Round(degrees, MidpointRounding.AwayFromZero));
            return string.Create(CultureInfo.InvariantCulture, $"{rounded:0}°");
        }

        // Whole degrees read clean (`90°`) and `-0` folds to `0`; genuine fractions keep the
        // one-decimal readout.
        double degreesRounded = NormalizeZero(Math.Round(degrees, 1, MidpointRounding.AwayFromZero));
        // Checks the one-decimal value: 89.96 rounds to 90.0 and prints "90°", not "90.0°".
        if (Math.Abs(degreesRounded - Math.Round(degreesRounded)) < BoundTolerance)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{degreesRounded:0}°");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{degreesRounded:0.0}°");
    }

    /// <summary>
    /// Snap step over the clamped raw angle. Precedence: bypass → raw value, no readout; Shift
    /// with a finite positive <paramref name="shiftSnapStepDegrees"/> → nearest step (away from
    /// zero at midpoints), re-clamped, with readout; cardinal with a finite positive
    /// <paramref name="cardinalSnapThresholdDegrees"/> → nearest multiple of 90° when within
    /// <c>threshold + BoundTolerance</c> and inside the bounds, with readout; otherwise the raw
    /// value with no readout.
    /// </summary>
    private static (double value, double? snapped) ApplySnap(
        double rawClamped,
        double effectiveMin,
        double effectiveMax,
        bool snapToIncrement,
        bool bypassSnap,
        double cardinalSnapThresholdDegrees,
        double shiftSnapStepDegrees)
    {
        if (bypassSnap)
        {
            return (rawClamped, null);
        }

        // Shift snapping takes precedence over cardinal snapping and ignores the cardinal
        // threshold.
        if (snapToIncrement && double.IsFinite(shiftSnapStepDegrees) && shiftSnapStepDegrees > 0)
        {
            // Round half away from zero, then re-clamp into the bounds.
            double shiftStepValue = Math.Clamp(
                Math.Round(rawClamped / shiftSnapStepDegrees, MidpointRounding.AwayFromZero) * shiftSnapStepDegrees,
                effectiveMin,
                effectiveMax);
            return (shiftStepValue, shiftStepValue);
        }

        if (double.IsFinite(cardinalSnapThresholdDegrees) && cardinalSnapThresholdDegrees > 0)
        {
            // Example: 88° rounds to 90 and snaps with the default 3° threshold; 86° stays free.
            double rounded = Math.Round(rawClamped / CardinalStepDegrees, MidpointRounding.AwayFromZero)
                * CardinalStepDegrees;
            if (Math.Abs(rawClamped - rounded) <= cardinalSnapThresholdDegrees + BoundTolerance
                && rounded >= effectiveMin - BoundTolerance
                && rounded <= effectiveMax + BoundTolerance)
            {
                // Re-clamp so a multiple accepted within the tolerance never lands past a bound.
                double snappedValue = Math.Clamp(rounded, effectiveMin, effectiveMax);
                return (snappedValue, snappedValue);
            }
        }

        return (rawClamped, null);
    }

    // Wrap a difference into (-pi, pi] so consecutive-frame steps stay below pi in magnitude
    // and the cumulative never wraps.
    private static double NormalizeSignedRadians(double radians)
    {
        // The C# % operator keeps the dividend's sign, so negative results are shifted up by 2π
        // before centering.
        double wrapped = (radians + Math.PI) % (2.0 * Math.PI);
        if (wrapped < 0)
        {
            wrapped += 2.0 * Math.PI;
        }

        wrapped -= Math.PI;

        // Report the -pi boundary as +pi.
        return Math.Abs(wrapped + Math.PI) <= 1e-12 ? Math.PI : wrapped;
    }

    private static double NormalizeZero(double value)
    {
        return Math.Abs(value) < 1e-12 ? 0.0 : value;
    }
}
