namespace Dalrenor.Core.Preview;

/// <summary>
/// Result of one transport-overlay drag sample after optional snap.
/// Compat: <see cref="SnapGuideX"/> / <see cref="SnapGuideY"/> also surface as the
/// legacy <see cref="SnappedCenterX"/> / <see cref="SnappedCenterY"/> flags.
/// </summary>
public readonly record struct PreviewTransformDragResult(
    double CenterX,
    double CenterY,
    double? SnapGuideX,
    double? SnapGuideY)
{
    public bool SnappedX => SnapGuideX is not null;

    public bool SnappedY => SnapGuideY is not null;

    /// <summary>Legacy: x-axis latched to the frame center guide.</summary>
    public bool SnappedCenterX => SnapGuideX is double x && Math.Abs(x - 0.5) < 1e-9;

    /// <summary>Legacy: y-axis latched to the frame center guide.</summary>
    public bool SnappedCenterY => SnapGuideY is double y && Math.Abs(y - 0.5) < 1e-9;
}

/// <summary>
/// Host-neutral transport-overlay drag-to-center math.
///
/// Scope: translation drag only — the caller decides whether to route it.
///
/// Mapping: view pixels → unit-space via the current letterbox size. Effective size
/// (post source center offset) drives guide edges.
///
/// Snap policy:
/// <list type="bullet">
///   <item>Per axis, three guides: the frame center (0.5) and the frame edges (0 and 1).
///   The effective center snaps to the frame center; either effective edge may snap
///   flush to either frame edge.</item>
///   <item>Per-axis independent threshold; center wins ties over an edge guide.</item>
///   <item>Rotated transports bypass snapping entirely.</item>
/// </list>
/// </summary>
public static class PreviewTransformDrag
{
    /// <summary>Default tolerance in screen pixels before an axis latches.</summary>
    public const double DefaultSnapThresholdPixels = 8;

    /// <summary>Rotation is "zero" when the angle is within this many degrees.</summary>
    public const double RotationSnapEpsilon = 1e-6;

    /// <summary>
    /// Lets distances equal to within floating-point noise count as ties, so guide priority chooses
    /// between them.
    /// </summary>
    private const double TieTolerance = 1e-12;

    /// <summary>
    /// Computes the next transform center from a view-space delta, optionally
    /// snapping the effective frame to the center and edge guides (see type remarks).
    /// </summary>
    /// <param name="startCenterX">Transform center X when the drag began (unit).</param>
    /// <param name="startCenterY">Transform center Y when the drag began (unit).</param>
    /// <param name="effectiveWidth">
    /// Post center-offset width in unit space — the frame's apparent horizontal extent;
    /// it sets the x edge guides (center ± width/2).
    /// </param>
    /// <param name="effectiveHeight">
    /// Post center-offset height in unit space — the frame's apparent vertical extent;
    /// it sets the y edge guides (center ± height/2).
    /// </param>
    /// <param name="rotationDegrees">Start-of-drag rotation; non-zero bypasses snap.</param>
    /// <param name="deltaViewX">Horizontal pointer delta from drag start, in screen pixels.</param>
    /// <param name="deltaViewY">Vertical pointer delta from drag start, in screen pixels.</param>
    /// <param name="letterboxWidth">Viewport letterbox width in screen pixels (&gt; 0).</param>
    /// <param name="letterboxHeight">Viewport letterbox height in screen pixels (&gt; 0).</param>
    /// <param name="bypassSnap">Alt/Option held — skips snapping.</param>
    /// <param name="snapThresholdPixels">Per-axis tolerance in screen px before guide latch.</param>
    /// <param name="visualCenterOffsetX">
    /// The frame's apparent offset from its transform center on x, in unit space
    /// (source asset center offset plus keyframe offset). Snap targets shift by this
    /// amount. Default <c>0</c>.
    /// </param>
    /// <param name="visualCenterOffsetY">
    /// The frame's apparent offset from its transform center on y, in unit space
    /// (source asset center offset plus keyframe offset). Default <c>0</c>.
    /// </param>
    public static PreviewTransformDragResult Compute(
        double startCenterX,
        double startCenterY,
        double effectiveWidth,
        double effectiveHeight,
        double rotationDegrees,
        double deltaViewX,
        double deltaViewY,
        double letterboxWidth,
        double letterboxHeight,
        bool bypassSnap = false,
        double snapThresholdPixels = DefaultSnapThresholdPixels,
        double visualCenterOffsetX = 0,
        double visualCenterOffsetY = 0)
    {
        // The negated comparisons also reject NaN sizes; with no usable letterbox the start centre
        // comes back unmoved.
        if (!(letterboxWidth > 0) || !(letterboxHeight > 0)
            || !double.IsFinite(letterboxWidth) || !double.IsFinite(letterboxHeight))
        {
            return new PreviewTransformDragResult(
                startCenterX,
                startCenterY,
                SnapGuideX: null,
                SnapGuideY: null);
        }

        // A non-finite pointer delta is read as zero movement, so NaN never spreads into the
        // centre.
        var deltaX = double.IsFinite(deltaViewX) ? deltaViewX : 0;
        var deltaY = double.IsFinite(deltaViewY) ? deltaViewY : 0;
        // Dividing by the letterbox size turns pixels into unit space: 96 px across a 960 px
        // letterbox moves the centre by 0.1.
        var rawCenterX = startCenterX + deltaX / letterboxWidth;
        var rawCenterY = startCenterY + deltaY / letterboxHeight;

        var rotationZero = double.IsFinite(rotationDegrees)
            && Math.Abs(rotationDegrees) <= RotationSnapEpsilon;

        // Rotated, bypassed, or disabled / non-finite threshold
        // skips snap and returns the raw center (no guides).
        if (bypassSnap || !rotationZero || snapThresholdPixels <= 0
            || !double.IsFinite(snapThresholdPixels))
        {
            return new PreviewTransformDragResult(
                rawCenterX,
                rawCenterY,
                SnapGuideX: null,
                SnapGuideY: null);
        }

        var offsetX = double.IsFinite(visualCenterOffsetX) ? visualCenterOffsetX : 0;
        var offsetY = double.IsFinite(visualCenterOffsetY) ? visualCenterOffsetY : 0;
        // The pixel threshold is converted per axis, so on a 1600x900 letterbox, 8 px is 0.005
        // units on x and about 0.0089 on y.
        var thresholdUnitsX = snapThresholdPixels / letterboxWidth;
        var thresholdUnitsY = snapThresholdPixels / letterboxHeight;

        var (snappedCenterX, guideX) = SnapAxis(rawCenterX, offsetX, effectiveWidth, thresholdUnitsX);
        var (snappedCenterY, guideY) = SnapAxis(rawCenterY, offsetY, effectiveHeight, thresholdUnitsY);

        return new PreviewTransformDragResult(
            snappedCenterX,
            snappedCenterY,
            guideX,
            guideY);
    }

    /// <summary>
    /// <see cref="PreviewRect"/> overload for hosts that already allocate the
    /// viewport letterbox rect. Shared logic with the doubles overload.
    /// </summary>
    public static PreviewTransformDragResult Compute(
        double startCenterX,
        double startCenterY,
        double effectiveWidth,
        double effectiveHeight,
        double rotationDegrees,
        double deltaViewX,
        double deltaViewY,
        PreviewRect letterbox,
        bool bypassSnap = false,
        double snapThresholdPixels = DefaultSnapThresholdPixels,
        double visualCenterOffsetX = 0,
        double visualCenterOffsetY = 0) =>
        Compute(
            startCenterX,
            startCenterY,
            effectiveWidth,
            effectiveHeight,
            rotationDegrees,
            deltaViewX,
            deltaViewY,
            letterbox.Width,
            letterbox.Height,
            bypassSnap,
            snapThresholdPixels,
            visualCenterOffsetX,
            visualCenterOffsetY);

    // The candidates are the effective quad's center against the frame center,
    // and its edges against the frame edges (clip-flush). Each candidate resolves
    // to the transform center that places the matching part of the quad on that guide:
    //   currentValue = rawTransformCenter + visualOffset
    //   edgeMin / edgeMax = currentValue ∓ effectiveExtent/2
    //   snappedVisualCenter = targetGuide (center) | targetGuide ± extent/2 (flush)
    //   snappedTransformCenter = snappedVisualCenter − visualOffset
    private static (double CenterOut, double? Guide) SnapAxis(
        double rawTransformCenter,
        double visualOffset,
        double effectiveExtent,
        double threshold)
    {
        var visualCenter = rawTransformCenter + visualOffset;
        // A zero, negative or non-finite extent gives a zero half-width, so the edge guides then
        // test the centre point itself.
        var halfExtent = effectiveExtent > 0 && double.IsFinite(effectiveExtent)
            ? effectiveExtent / 2
            : 0;
        var edgeMin = visualCenter - halfExtent;
        var edgeMax = visualCenter + halfExtent;

        // Fallback when no guide qualifies: the raw center, and nothing latches.
        var bestCenter = rawTransformCenter;
        double? bestGuide = null;
        var bestDist = double.PositiveInfinity;
        // Lower priority wins ties at equal distance.
        var bestPriority = int.MaxValue;

        void Consider(
            double currentValue,
            double targetGuide,
            double snappedVisCenter,
            int priority)
        {
            var distance = Math.Abs(currentValue - targetGuide);
            // The threshold is inclusive up to the tie tolerance, so a distance exactly at the
            // threshold still latches.
            if (distance > threshold + TieTolerance)
            {
                return;
            }

            // A new candidate wins only when it is clearly closer, or within the tie tolerance and
            // of lower priority.
            if (distance < bestDist - TieTolerance
                || (Math.Abs(distance - bestDist) <= TieTolerance && priority < bestPriority))
            {
                bestDist = distance;
                bestPriority = priority;
                // Transform center = snapped apparent center − apparent center offset.
                bestCenter = snappedVisCenter - visualOffset;
                bestGuide = targetGuide;
            }
        }

        // Priority order: center guide first, then inside-flush edges, then outside-flush
        // edges, so ties prefer center.
        Consider(visualCenter, 0.5, 0.5, 0);
        // Inside-flush: the left edge sits on 0, so the visual centre becomes halfExtent; a
        // 0.4-wide frame centres at 0.2.
        Consider(edgeMin, 0.0, 0.0 + halfExtent, 1);
        Consider(edgeMax, 1.0, 1.0 - halfExtent, 1);
        // Outside-flush: the right edge sits on 0, putting the frame just past the left border,
        // centred at minus halfExtent.
        Consider(edgeMax, 0.0, 0.0 - halfExtent, 2);
        Consider(edgeMin, 1.0, 1.0 + halfExtent, 2);

        return (bestCenter, bestGuide);
    }
}
