namespace Dalrenor.Core.Preview;

/// <summary>
/// Pure edge-resize math for the modal Preview transform handles (Preview image / Monitor video).
/// Mirrors <see cref="PreviewTransformRotate"/>: no UI, deterministic, and indifferent to whether
/// the anchor is a Preview image clip or the path-backed Monitor video.
/// </summary>
public static class PreviewTransformResize
{
    /// <summary>Default scalar bounds applied when the caller does not override them.</summary>
    public const double DefaultMinScale = 0.05;
    public const double DefaultMaxScale = 4.0;

    /// <summary>Smallest normalized base extent an axis may be scaled down to.</summary>
    public const double MinNormalizedExtent = 1e-4;

    /// <summary>Largest normalized base extent an axis may be scaled up to.</summary>
    public const double MaxNormalizedExtent = 16;

    private const double TieTolerance = 1e-12;
    private const double GuideMatchEpsilon = 1e-6;

    /// <summary>
    /// Scalar scale bounds for an edge-resize gesture, relative to the gesture-start scale. The
    /// preferred min/max scale is divided by the start scale (the band always contains 1), then
    /// tightened so each positive base axis stays between <see cref="MinNormalizedExtent"/> and
    /// <see cref="MaxNormalizedExtent"/>. When no scalar satisfies both, <c>(1, 1)</c> is returned.
    /// </summary>
    public static (double lo, double hi) ComputeScaleBounds(
        double startScale,
        double startBaseWidth,
        double startBaseHeight,
        double minScale = DefaultMinScale,
        double maxScale = DefaultMaxScale)
    {
        // Validate the preferred bounds: finite, positive minScale; maxScale never below the
        // chosen min-scale bound. Fall back to the defaults when the caller passes nonsense.
        double safeMinPreferred = double.IsFinite(minScale) && minScale > 0 ? minScale : DefaultMinScale;
        // The max fallback is never below the min, so the returned band cannot invert before the
        // extent limits apply.
        double safeMaxPreferred = double.IsFinite(maxScale) && maxScale >= safeMinPreferred
            ? maxScale
            : Math.Max(safeMinPreferred, DefaultMaxScale);

        // Non-finite or non-positive startScale falls back to 1.0.
        double safeStartScale = double.IsFinite(startScale) && startScale > GuideMatchEpsilon ? startScale : 1.0;

        // Preferred scalar range relative to the gesture-start scale.
        double normalLo = Math.Min(1.0, safeMinPreferred / safeStartScale);
        // Dividing by the start scale makes the band relative. Example: start 2, max 4 gives a hi
        // of 2; start 8 gives 0.5, which is then lifted to 1.
        double normalHi = Math.Max(1.0, safeMaxPreferred / safeStartScale);

        // Normalized extent limits per axis. Bases at or below zero (degenerate input) skip them;
        // bounds stay the preferred values.
        if (startBaseWidth > 0 && startBaseHeight > 0 && double.IsFinite(startBaseWidth) && double.IsFinite(startBaseHeight))
        {
            // Lower bound is the larger of the two per-axis minimums, so the smaller base axis
            // never shrinks below MinNormalizedExtent. Example: base 0.5 x 0.001 gives max(0.0002,
            // 0.1) = 0.1.
            double visibleLo = Math.Max(
                MinNormalizedExtent / startBaseWidth,
                MinNormalizedExtent / startBaseHeight);
            // Upper bound is the smaller of the two per-axis maximums, so the larger base axis
            // caps growth. Example: base 2 x 0.5 gives min(8, 32) = 8.
            double visibleHi = Math.Min(
                MaxNormalizedExtent / startBaseWidth,
                MaxNormalizedExtent / startBaseHeight);

            normalLo = Math.Max(normalLo, visibleLo);
            normalHi = Math.Min(normalHi, visibleHi);
            // This happens when the axes are so unequal that keeping the small one visible would
            // push the large one past its cap.
            if (normalHi < normalLo)
            {
                // Empty intersection: keep the start size rather than reporting an inverted band.
                return (1.0, 1.0);
            }
        }

        return (normalLo, normalHi);
    }

    /// <summary>
    /// Pure scale-from-handle calculator for the modal Preview image/video transform gesture.
    /// <paramref name="deltaViewX"/>/<paramref name="deltaViewY"/> are the pointer movement in
    /// displayed-view pixels; they are rotated into the local frame, projected onto the handle
    /// direction and turned into a single clamped scalar. Unrotated drags may snap the dragged
    /// edge to the 0, 0.5 and 1 guides of the letterbox.
    /// </summary>
    public static PreviewTransformResizeResult Compute(
        PreviewTransformHandle handle,
        double startCenterX,
        double startCenterY,
        double startBaseWidth,
        double startBaseHeight,
        double effectiveWidth,
        double effectiveHeight,
        double rotationDegrees,
        double deltaViewX,
        double deltaViewY,
        double letterboxWidth,
        double letterboxHeight,
        double minScaleFactor = DefaultMinScale,
        double maxScaleFactor = DefaultMaxScale,
        bool bypassSnap = false,
        double snapThresholdPixels = 8.0,
        double visualCenterOffsetX = 0.0,
        double visualCenterOffsetY = 0.0)
    {
        // Guard rails: unknown handle, degenerate letterbox/base/effective extents or
        // non-finite center → pass the start geometry through, no snap.
        if (handle == PreviewTransformHandle.None
            || !(letterboxWidth > 0) || !(letterboxHeight > 0)
            || !(startBaseWidth > 0) || !(startBaseHeight > 0)
            || !(effectiveWidth > 0) || !(effectiveHeight > 0)
            || !double.IsFinite(letterboxWidth) || !double.IsFinite(letterboxHeight)
            || !double.IsFinite(startBaseWidth) || !double.IsFinite(startBaseHeight)
            || !double.IsFinite(effectiveWidth) || !double.IsFinite(effectiveHeight)
            || !double.IsFinite(startCenterX) || !double.IsFinite(startCenterY))
        {
            return new PreviewTransformResizeResult(
                startCenterX, startCenterY, startBaseWidth, startBaseHeight, 1.0, null, null);
        }

        var (signX, signY) = PreviewTransformHandles.Signs(handle);
        if (signX == 0 && signY == 0)
        {
            return new PreviewTransformResizeResult(
                startCenterX, startCenterY, startBaseWidth, startBaseHeight, 1.0, null, null);
        }

        // Per-gesture scalar bounds passed by the caller, validated here.
        double safeMinK = double.IsFinite(minScaleFactor) && minScaleFactor > 0
            ? minScaleFactor
            : DefaultMinScale;
        // An invalid max falls back to at least 1.0 here, not DefaultMaxScale, so the gesture can
        // still return to its start size but no further unless the caller allows it.
        double safeMaxK = double.IsFinite(maxScaleFactor) && maxScaleFactor >= safeMinK
            ? maxScaleFactor
            : Math.Max(safeMinK, 1.0);

        double safeDx = double.IsFinite(deltaViewX) ? deltaViewX : 0.0;
        double safeDy = double.IsFinite(deltaViewY) ? deltaViewY : 0.0;

        // Displayed-pixel size of the effective extent on each axis.
        double pxPerViewPixelX = effectiveWidth * letterboxWidth;
        double pxPerViewPixelY = effectiveHeight * letterboxHeight;

        // Step 1 — displayed-view delta into the rotated local frame. Plain translation when
        // not rotated.
        bool isRotated = !double.IsFinite(rotationDegrees) || Math.Abs(rotationDegrees) > GuideMatchEpsilon;
        double cosR = 1.0;
        double sinR = 0.0;
        double localDx;
        double localDy;
        if (isRotated && double.IsFinite(rotationDegrees))
        {
            double theta = rotationDegrees * Math.PI / 180.0;
            cosR = Math.Cos(theta);
            sinR = Math.Sin(theta);
            // Inverse rotation of the view delta into the content's local frame; the matching
            // forward rotation maps the center shift back below.
            localDx = safeDx * cosR + safeDy * sinR;
            localDy = -safeDx * sinR + safeDy * cosR;
        }
        else
        {
            localDx = safeDx;
            localDy = safeDy;
        }

        // Step 2 — signed handle direction in displayed pixels.
        double epxCornerIncX = signX * pxPerViewPixelX;
        double epxCornerIncY = signY * pxPerViewPixelY;
        // Squared length of the signed handle vector; dividing by it turns the dot product into a
        // ratio where zero pointer movement gives exactly 1.
        double epxEffectiveSquared = epxCornerIncX * epxCornerIncX + epxCornerIncY * epxCornerIncY;

        // Defensive: return the start geometry rather than degenerate scales.
        if (!(epxEffectiveSquared > 0.0) || !double.IsFinite(epxEffectiveSquared))
        {
            return new PreviewTransformResizeResult(
                startCenterX, startCenterY, startBaseWidth, startBaseHeight, 1.0, null, null);
        }

        // Step 3 — project the moved handle (direction plus local delta) onto the handle
        // direction; the ratio is the requested scalar.
        double axisX = ((epxCornerIncX + localDx) * epxCornerIncX + (epxCornerIncY + localDy) * epxCornerIncY) / epxEffectiveSquared;

        // Clamp the requested scalar into the caller's bounds.
        double scale = Math.Clamp(axisX, safeMinK, safeMaxK);

        double offsetX = double.IsFinite(visualCenterOffsetX) ? visualCenterOffsetX : 0.0;
        double offsetY = double.IsFinite(visualCenterOffsetY) ? visualCenterOffsetY : 0.0;
        double visualCenterX = startCenterX + offsetX;
        double visualCenterY = startCenterY + offsetY;

        double? snappedGuideX = null;
        double? snappedGuideY = null;

        // ---- Step 3.5: edge-match snap (unrotated only) ---------------------------------
        // On each axis the handle moves, the dragged edge may snap to the 0 and 1 end guides or
        // the 0.5 center guide of the letterbox when its pixel distance is within
        // snapThresholdPixels. The nearest guide wins; end guides win ties against the center.
        if (!bypassSnap && !isRotated && snapThresholdPixels > 0 && double.IsFinite(snapThresholdPixels))
        {
            // Snap edges are measured from the visual center, not the placed center, so guides
            // line up with what is drawn.
            double startEdgeLeft = visualCenterX - effectiveWidth / 2.0;
            double startEdgeRight = visualCenterX + effectiveWidth / 2.0;
            double startEdgeBottom = visualCenterY - effectiveHeight / 2.0;
            double startEdgeTop = visualCenterY + effectiveHeight / 2.0;

            bool snapped = false;
            double bestDistPx = double.PositiveInfinity;
            int bestPriority = int.MaxValue;
            // If no candidate is accepted, bestK stays as the clamped drag scalar.
            double bestK = scale;

            // Helper: try one (guide, axis) pair. Accepts the candidate scalar when it falls
            // inside the bounds and the dragged edge is within snapThresholdPixels of the guide.
            // Picks the nearest; lower priority wins ties.
            void ConsiderSnap(
                double rawEdge,
                double guide,
                double axisExtentPx,
                double candidateK,
                int priority)
            {
                if (!double.IsFinite(candidateK)) return;
                // Candidates outside the bounds are dropped rather than clamped, so a snap never
                // reports a guide the edge cannot reach.
                if (candidateK < safeMinK - TieTolerance || candidateK > safeMaxK + TieTolerance)
                {
                    return;
                }

                // Distance is converted to displayed pixels by the letterbox extent, so the
                // threshold means the same on screen at any preview size.
                double distPx = Math.Abs(rawEdge - guide) * axisExtentPx;
                if (distPx > snapThresholdPixels + TieTolerance) return;

                // Strict-nearest with priority tie-break.
                if (distPx < bestDistPx - TieTolerance
                    || (Math.Abs(distPx - bestDistPx) <= TieTolerance && priority < bestPriority))
                {
                    bestDistPx = distPx;
                    bestPriority = priority;
                    bestK = Math.Clamp(candidateK, safeMinK, safeMaxK);
                    snapped = true;
                }
            }

            // Horizontal-axis snap (handle grabs an X-edge or a corner).
            if (signX != 0)
            {
                // Despite the name, this is whichever X edge moves: the left edge for a
                // negative-sign handle (right edge fixed), otherwise the right edge.
                double rawLeft = signX < 0
                    ? startEdgeRight - scale * effectiveWidth
                    : startEdgeLeft + scale * effectiveWidth;

                // Candidate scalar that puts the moving edge exactly on the guide, with the
                // opposite edge held fixed.
                ConsiderSnap(
                    rawLeft, 0.0, letterboxWidth,
                    candidateK: signX < 0
                        ? (startEdgeRight - 0.0) / effectiveWidth
                        : (0.0 - startEdgeLeft) / effectiveWidth,
                    0);
                ConsiderSnap(
                    rawLeft, 1.0, letterboxWidth,
                    candidateK: signX < 0
                        ? (startEdgeRight - 1.0) / effectiveWidth
                        : (1.0 - startEdgeLeft) / effectiveWidth,
                    0);
                // The center guide has priority 1, so at equal distance the 0 and 1 end guides
                // win.
                ConsiderSnap(
                    rawLeft, 0.5, letterboxWidth,
                    candidateK: signX < 0
                        ? (startEdgeRight - 0.5) / effectiveWidth
                        : (0.5 - startEdgeLeft) / effectiveWidth,
                    1);
            }

            if (signY != 0)
            {
                double rawBottom = signY < 0
                    ? startEdgeTop - scale * effectiveHeight
                    : startEdgeBottom + scale * effectiveHeight;

                ConsiderSnap(
                    rawBottom, 0.0, letterboxHeight,
                    candidateK: signY < 0
                        ? (startEdgeTop - 0.0) / effectiveHeight
                        : (0.0 - startEdgeBottom) / effectiveHeight,
                    0);
                ConsiderSnap(
                    rawBottom, 1.0, letterboxHeight,
                    candidateK: signY < 0
                        ? (startEdgeTop - 1.0) / effectiveHeight
                        : (1.0 - startEdgeBottom) / effectiveHeight,
                    0);
                ConsiderSnap(
                    rawBottom, 0.5, letterboxHeight,
                    candidateK: signY < 0
                        ? (startEdgeTop - 0.5) / effectiveHeight
                        : (0.5 - startEdgeBottom) / effectiveHeight,
                    1);
            }

            if (snapped)
            {
                scale = bestK;
                if (signX != 0)
                {
                    // The guide is recomputed from the final scale, so an axis that did not win
                    // the snap reports a guide only if it happens to land on one within
                    // GuideMatchEpsilon.
                    snappedGuideX = MatchGuide(signX < 0 ? startEdgeRight - scale * effectiveWidth : startEdgeLeft + scale * effectiveWidth);
                }

                if (signY != 0)
                {
                    snappedGuideY = MatchGuide(signY < 0 ? startEdgeTop - scale * effectiveHeight : startEdgeBottom + scale * effectiveHeight);
                }
            }
        }

        // Signed displayed-pixel center shift matching the chosen scalar.
        double effectiveScalarX = signX * (scale - 1.0);
        double effectiveScalarY = signY * (scale - 1.0);

        double effPxX = effectiveScalarX * pxPerViewPixelX / 2.0;
        double effPxY = effectiveScalarY * pxPerViewPixelY / 2.0;

        double finalCenterPxX;
        double finalCenterPxY;
        if (isRotated && double.IsFinite(rotationDegrees))
        {
            double theta = rotationDegrees * Math.PI / 180.0;
            double cosR2 = Math.Cos(theta);
            double sinR2 = Math.Sin(theta);
            finalCenterPxX = effPxX * cosR2 - effPxY * sinR2;
            finalCenterPxY = effPxX * sinR2 + effPxY * cosR2;
        }
        else
        {
            finalCenterPxX = effPxX;
            finalCenterPxY = effPxY;
        }

        // Displayed pixels back to normalized units.
        double finalCenterX = visualCenterX + finalCenterPxX / letterboxWidth;
        double finalCenterY = visualCenterY + finalCenterPxY / letterboxHeight;

        // Remove the scaled visual-center offset to get back to the placed center.
        double correctedCenterX = finalCenterX - offsetX * scale;
        double correctedCenterY = finalCenterY - offsetY * scale;

        // Base extents scale linearly by the same scalar.
        double newBaseWidth = startBaseWidth * scale;
        double newBaseHeight = startBaseHeight * scale;

        return new PreviewTransformResizeResult(
            correctedCenterX,
            correctedCenterY,
            newBaseWidth,
            newBaseHeight,
            scale,
            snappedGuideX,
            snappedGuideY);
    }

    /// <summary>
    /// Overload that consumes a <see cref="PreviewRect"/> letterbox directly so callers
    /// holding that record don't read both fields at every call site.
    /// </summary>
    public static PreviewTransformResizeResult Compute(
        PreviewTransformHandle handle,
        double startCenterX,
        double startCenterY,
        double startBaseWidth,
        double startBaseHeight,
        double effectiveWidth,
        double effectiveHeight,
        double rotationDegrees,
        double deltaViewX,
        double deltaViewY,
        PreviewRect letterbox,
        double minScaleFactor = DefaultMinScale,
        double maxScaleFactor = DefaultMaxScale,
        bool bypassSnap = false,
        double snapThresholdPixels = 8.0,
        double visualCenterOffsetX = 0.0,
        double visualCenterOffsetY = 0.0)
        => Compute(
            handle,
            startCenterX,
            startCenterY,
            startBaseWidth,
            startBaseHeight,
            effectiveWidth,
            effectiveHeight,
            rotationDegrees,
            deltaViewX,
            deltaViewY,
            letterbox.Width,
            letterbox.Height,
            minScaleFactor,
            maxScaleFactor,
            bypassSnap,
            snapThresholdPixels,
            visualCenterOffsetX,
            visualCenterOffsetY);

    private static double? MatchGuide(double edge)
    {
        // The end guides are checked before the center, in the same order as snap priority.
        if (Math.Abs(edge - 0.0) <= GuideMatchEpsilon) return 0.0;
        if (Math.Abs(edge - 1.0) <= GuideMatchEpsilon) return 1.0;
        if (Math.Abs(edge - 0.5) <= GuideMatchEpsilon) return 0.5;
        return null;
    }
}
