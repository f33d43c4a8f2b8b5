namespace Dalrenor.Core.Preview;

/// <summary>
/// The eight transform handle roles: four corners (both axes) and four edges (one axis),
/// listed clockwise from the top-left.
/// </summary>
public enum PreviewTransformHandle
{
    /// <summary>No handle.</summary>
    None,
    /// <summary>Top-left corner.</summary>
    TopLeft,
    /// <summary>Top edge.</summary>
    Top,
    /// <summary>Top-right corner.</summary>
    TopRight,
    /// <summary>Right edge.</summary>
    Right,
    /// <summary>Bottom-right corner.</summary>
    BottomRight,
    /// <summary>Bottom edge.</summary>
    Bottom,
    /// <summary>Bottom-left corner.</summary>
    BottomLeft,
    /// <summary>Left edge.</summary>
    Left,
}

/// <summary>
/// What a preview press grabbed: nothing, a transform handle, the selected item body, or a rotate corner.
/// </summary>
public enum PreviewTransformHitKind
{
    /// <summary>No hit.</summary>
    None,
    /// <summary>One of the eight transform handles.</summary>
    Resize,
    /// <summary>The visible item body (starts a drag/move).</summary>
    Move,
    /// <summary>A corner rotate strip, or a corner handle pressed with Ctrl.</summary>
    Rotate,
}

/// <summary>A transform handle position projected into view space plus its raw position.</summary>
/// <param name="Handle">Which handle this point is.</param>
/// <param name="X">Projected view X (clamped into the viewport when one is known).</param>
/// <param name="Y">Projected view Y (clamped into the viewport when one is known).</param>
/// <param name="RawX">Raw, unprojected view X of the ideal handle position.</param>
/// <param name="RawY">Raw, unprojected view Y of the ideal handle position.</param>
public readonly record struct PreviewHandlePoint(
    PreviewTransformHandle Handle,
    double X,
    double Y,
    double RawX,
    double RawY);

/// <summary>Outcome of pressing inside the preview.</summary>
/// <param name="Kind">What was grabbed, or <see cref="PreviewTransformHitKind.None"/>.</param>
/// <param name="Handle">The grabbed handle when resizing or rotating; <see cref="PreviewTransformHandle.None"/> otherwise.</param>
public readonly record struct PreviewTransformHit(
    PreviewTransformHitKind Kind,
    PreviewTransformHandle Handle)
{
    /// <summary>No interaction.</summary>
    public static PreviewTransformHit Empty { get; } = new(
        PreviewTransformHitKind.None,
        PreviewTransformHandle.None);
}

/// <summary>
/// Pure geometry for the selection outline handles, the move hit area, and the corner
/// rotate strip. All coordinates are in viewport space, so handle hit regions track what is drawn.
/// </summary>
public static class PreviewTransformHandles
{
    /// <summary>Default handle hit radius in pixels.</summary>
    public const double DefaultHitRadius = 10d;

    /// <summary>Default outer rotate-strip radius in pixels.</summary>
    public const double DefaultRotateOuterRadius = 28d;

    /// <summary>Rotate cursor bucket count: 45° per bucket.</summary>
    public const int RotateCursorBucketCount = 8;

    /// <summary>Handle order: clockwise from the top-left corner.</summary>
    public static readonly IReadOnlyList<PreviewTransformHandle> All =
    [
        PreviewTransformHandle.TopLeft,
        PreviewTransformHandle.Top,
        PreviewTransformHandle.TopRight,
        PreviewTransformHandle.Right,
        PreviewTransformHandle.BottomRight,
        PreviewTransformHandle.Bottom,
        PreviewTransformHandle.BottomLeft,
        PreviewTransformHandle.Left,
    ];

    /// <summary>Floor for the interior hit radius used when the press point is inside the outline.</summary>
    private const double MinInteriorHitRadius = 4.5d;

    /// <summary>Grace for hidden-handle detection; avoids hiding a boundary-identical handle from float drift.</summary>
    private const double ViewportEdgeTolerance = 1d;

    private const double TieTolerance = 1e-9d;

    /// <summary>
    /// Unit sign vector of a handle's outward quadrant in the box's local (unrotated) axes:
    /// corners are <c>(+-1, +-1)</c>, edges have a zero component.
    /// </summary>
    public static (int X, int Y) Signs(PreviewTransformHandle handle)
    {
        return handle switch
        {
            PreviewTransformHandle.TopLeft => (-1, -1),
            PreviewTransformHandle.Top => (0, -1),
            PreviewTransformHandle.TopRight => (1, -1),
            PreviewTransformHandle.Right => (1, 0),
            PreviewTransformHandle.BottomRight => (1, 1),
            PreviewTransformHandle.Bottom => (0, 1),
            PreviewTransformHandle.BottomLeft => (-1, 1),
            PreviewTransformHandle.Left => (-1, 0),
            _ => (0, 0),
        };
    }

    public static bool IsCorner(PreviewTransformHandle handle)
    {
        return handle is PreviewTransformHandle.TopLeft
            or PreviewTransformHandle.TopRight
            or PreviewTransformHandle.BottomRight
            or PreviewTransformHandle.BottomLeft;
    }

    public static bool IsEdge(PreviewTransformHandle handle)
    {
        return handle is PreviewTransformHandle.Top
            or PreviewTransformHandle.Right
            or PreviewTransformHandle.Bottom
            or PreviewTransformHandle.Left;
    }

    /// <summary>
    /// Eight handle positions projected into view space (following the outline rotation),
    /// clamped to stay within the viewport by visual radius when one is known.
    /// Ordered by <see cref="All"/>. Returns an empty array for a box with a non-positive or non-finite size or center.
    /// </summary>
    /// <param name="box">Viewport-space outline (rotation already composed in).</param>
    /// <param name="viewWidth">Viewport width; a non-positive value disables viewport clamping.</param>
    /// <param name="viewHeight">Viewport height; a non-positive value disables viewport clamping.</param>
    /// <param name="visualRadius">Handle visual radius used for viewport clamping.</param>
    public static PreviewHandlePoint[] GetHandlePoints(
        PreviewOverlayBox box,
        double viewWidth = 0d,
        double viewHeight = 0d,
        double visualRadius = 0d)
    {
        // A degenerate or non-finite outline has no meaningful handles. The empty result makes
        // every hit test return None.
        if (box.Width <= 0d || box.Height <= 0d ||
            !double.IsFinite(box.CenterX) || !double.IsFinite(box.CenterY) ||
            !double.IsFinite(box.Width) || !double.IsFinite(box.Height))
        {
            return [];
        }

        double halfW = box.Width / 2d;
        double halfH = box.Height / 2d;

        // Near-zero angles are treated as unrotated to avoid trig noise. A non-finite angle is
        // also treated as unrotated rather than producing NaN positions.
        bool rotated = double.IsFinite(box.RotationDegrees) && Math.Abs(box.RotationDegrees) > 1e-6;
        double cos = 1d;
        double sin = 0d;
        if (rotated)
        {
            double theta = box.RotationDegrees * Math.PI / 180d;
            cos = Math.Cos(theta);
            sin = Math.Sin(theta);
        }

        // Clamping needs a usable viewport and a positive visual radius. If any of them is
        // missing, the raw positions are used as they are.
        bool clampToViewport = viewWidth > 0d && viewHeight > 0d && visualRadius > 0d &&
            double.IsFinite(viewWidth) && double.IsFinite(viewHeight) && double.IsFinite(visualRadius);

        var points = new PreviewHandlePoint[All.Count];
        for (int i = 0; i < All.Count; i++)
        {
            PreviewTransformHandle handle = All[i];
            (int sx, int sy) = Signs(handle);
            double lx = sx * halfW;
            double ly = sy * halfH;
            double rawX;
            double rawY;
            if (rotated)
            {
                // Standard 2D rotation of the local offset about the center. With a rotation of 0
                // it reduces to the else branch, which is why that case skips the trig.
                rawX = box.CenterX + (lx * cos) - (ly * sin);
                rawY = box.CenterY + (lx * sin) + (ly * cos);
            }
            else
            {
                rawX = box.CenterX + lx;
                rawY = box.CenterY + ly;
            }

            double projectedX = rawX;
            double projectedY = rawY;
            if (clampToViewport)
            {
                (projectedX, projectedY) = ClampEdgePointToViewport(
                    rawX,
                    rawY,
                    viewWidth,
                    viewHeight,
                    visualRadius);
            }

            points[i] = new PreviewHandlePoint(handle, projectedX, projectedY, rawX, rawY);
        }

        return points;
    }

    /// <summary>
    /// Resolves which handle a press lands on, by Euclidean distance from the press point to
    /// each projected handle. Returns <see cref="PreviewTransformHandle.None"/> when nothing is
    /// within the hit radius, when the outline is unusable, or when the press point is outside
    /// a known viewport. Ties go to a corner handle, then to the earlier <see cref="All"/> entry.
    /// </summary>
    public static PreviewTransformHandle HitTest(
        PreviewOverlayBox box,
        double viewX,
        double viewY,
        double hitRadius = DefaultHitRadius,
        double viewWidth = 0d,
        double viewHeight = 0d,
        double visualRadius = 0d)
    {
        // Bad inputs give no hit rather than NaN comparisons, which would quietly fail every
        // distance check.
        if (hitRadius <= 0 || !double.IsFinite(hitRadius) || !double.IsFinite(viewX) || !double.IsFinite(viewY))
        {
            return PreviewTransformHandle.None;
        }

        PreviewHandlePoint[] points = GetHandlePoints(box, viewWidth, viewHeight, visualRadius);
        if (points.Length == 0)
        {
            return PreviewTransformHandle.None;
        }

        bool viewportKnown = viewWidth > 0d && viewHeight > 0d &&
            double.IsFinite(viewWidth) && double.IsFinite(viewHeight);
        // Presses outside a known viewport never grab a handle, even one within the radius of a
        // clamped handle.
        if (viewportKnown && (viewX < 0d || viewX > viewWidth || viewY < 0d || viewY > viewHeight))
        {
            return PreviewTransformHandle.None;
        }

        bool visualRadiusKnown = visualRadius > 0d && double.IsFinite(visualRadius);
        double effectiveHitRadius = hitRadius;
        if (box.ContainsViewPoint(viewX, viewY))
        {
            // Presses inside the outline use a smaller hit radius so a small body stays movable.
            double shorter = Math.Min(box.Width, box.Height);
            // The interior radius is 30% of the shorter side, with a floor of min(hitRadius, 4.5).
            // It is then capped at hitRadius. Example: a 10x40 box inside gives max(4.5, 3) = 4.5;
            // a 100x100 box gives min(10, 30) = 10.
            double smallTargetRadius = Math.Max(
                Math.Min(hitRadius, MinInteriorHitRadius),
                shorter * 0.30d);
            // This never enlarges the radius beyond the caller's hitRadius. It only shrinks it for
            // small outlines, leaving the remaining interior to Move.
            effectiveHitRadius = Math.Min(hitRadius, smallTargetRadius);
        }
        double hitDistanceSquared = effectiveHitRadius * effectiveHitRadius;

        PreviewTransformHandle best = PreviewTransformHandle.None;
        double bestDistanceSquared = double.PositiveInfinity;
        for (int i = 0; i < points.Length; i++)
        {
            PreviewHandlePoint point = points[i];
            // Handles pushed well outside the viewport can't be seen, so they are skipped. This
            // stops an invisible handle from stealing a press near the edge.
            if (viewportKnown && !IsHandleVisibleInViewport(point.X, point.Y, viewWidth, viewHeight, visualRadiusKnown ? visualRadius : 0d))
            {
                continue;
            }

            double dx = viewX - point.X;
            double dy = viewY - point.Y;
            double distanceSquared = (dx * dx) + (dy * dy);

            // The squared distances are compared, so the tolerance applies in squared units. A
            // press exactly on the radius still counts as a hit.
            if (distanceSquared > hitDistanceSquared + TieTolerance)
            {
                continue;
            }

            // Strictly closer must beat the best by more than the tolerance. Otherwise, on an
            // equal distance, only a corner may replace a non-corner. Any other tie keeps the
            // earlier entry in All.
            bool closer = distanceSquared < bestDistanceSquared - TieTolerance;
            bool preferCorner = Math.Abs(distanceSquared - bestDistanceSquared) <= TieTolerance
                && IsCorner(point.Handle)
                && !IsCorner(best);
            if (closer || preferCorner)
            {
                bestDistanceSquared = distanceSquared;
                best = point.Handle;
            }
        }

        return best;
    }

    /// <summary>
    /// Rotate strip: outside the outline but within <paramref name="rotateOuterRadius"/> of a visible
    /// corner, and in that corner's outward quadrant (tested in the outline's own local axes) so the
    /// flat parts beside the edges do not rotate. Returns <see cref="PreviewTransformHandle.None"/> when
    /// the press is inside the outline, outside a known viewport, or off the strip.
    /// </summary>
    public static PreviewTransformHandle HitTestRotateCorner(
        PreviewOverlayBox box,
        double viewX,
        double viewY,
        double rotateOuterRadius = DefaultRotateOuterRadius,
        double viewWidth = 0d,
        double viewHeight = 0d,
        double visualRadius = 0d)
    {
        if (rotateOuterRadius <= 0 || !double.IsFinite(rotateOuterRadius) || !double.IsFinite(viewX) || !double.IsFinite(viewY))
        {
            return PreviewTransformHandle.None;
        }

        PreviewHandlePoint[] corners = GetHandlePoints(box, viewWidth, viewHeight, visualRadius);
        if (corners.Length == 0)
        {
            return PreviewTransformHandle.None;
        }

        bool viewportKnown = viewWidth > 0d && viewHeight > 0d &&
            double.IsFinite(viewWidth) && double.IsFinite(viewHeight);
        if (viewportKnown && (viewX < 0d || viewX > viewWidth || viewY < 0d || viewY > viewHeight))
        {
            return PreviewTransformHandle.None;
        }

        // Presses inside the outline belong to the move or resize paths, never to rotation.
        bool inside = box.ContainsViewPoint(viewX, viewY);
        if (inside)
        {
            return PreviewTransformHandle.None;
        }

        // Rotate the press point by the outline angle to test the outward quadrant in local axes.
        double dx = viewX - box.CenterX;
        double dy = viewY - box.CenterY;
        double localX;
        double localY;
        if (double.IsFinite(box.RotationDegrees) && Math.Abs(box.RotationDegrees) > 1e-6)
        {
            double theta = box.RotationDegrees * Math.PI / 180d;
            double cos = Math.Cos(theta);
            double sin = Math.Sin(theta);
            // This is the inverse of the rotation used in GetHandlePoints: it takes a view offset
            // back into the outline's unrotated axes. The outward-quadrant test is only meaningful
            // in those axes.
            localX = (dx * cos) + (dy * sin);
            localY = (-dx * sin) + (dy * cos);
        }
        else
        {
            localX = dx;
            localY = dy;
        }

        bool visualRadiusKnown = visualRadius > 0d && double.IsFinite(visualRadius);
        double ringDistanceSquared = rotateOuterRadius * rotateOuterRadius;
        PreviewTransformHandle best = PreviewTransformHandle.None;
        double bestDistanceSquared = double.PositiveInfinity;

        for (int i = 0; i < corners.Length; i++)
        {
            PreviewHandlePoint corner = corners[i];
            if (!IsCorner(corner.Handle))
            {
                continue;
            }

            if (viewportKnown && !IsHandleVisibleInViewport(corner.X, corner.Y, viewWidth, viewHeight, visualRadiusKnown ? visualRadius : 0d))
            {
                continue;
            }

            (int csx, int csy) = Signs(corner.Handle);
            // Drops presses on the inner side of either of the corner's axes, so the area beside
            // an edge near a corner never rotates. The tolerance keeps a press exactly on an axis
            // line in the quadrant.
            if (csx * localX < -TieTolerance || csy * localY < -TieTolerance)
            {
                continue;
            }

            double ddx = viewX - corner.X;
            double ddy = viewY - corner.Y;
            double distanceSquared = (ddx * ddx) + (ddy * ddy);
            if (distanceSquared > ringDistanceSquared + TieTolerance)
            {
                continue;
            }

            // Among corners within the ring, the nearest wins. On a tie, the earlier entry in All
            // is kept.
            if (distanceSquared < bestDistanceSquared - TieTolerance)
            {
                bestDistanceSquared = distanceSquared;
                best = corner.Handle;
            }
        }

        return best;
    }

    /// <summary>
    /// Classifies a press: a handle hit is Resize (or Rotate for a corner with Ctrl held),
    /// a press inside the outline is Move, a press on a corner rotate strip is Rotate, and
    /// everything else is <see cref="PreviewTransformHit.Empty"/>. Handle hits win over rotate.
    /// </summary>
    public static PreviewTransformHit HitTestInteraction(
        PreviewOverlayBox box,
        double viewX,
        double viewY,
        double hitRadius = DefaultHitRadius,
        double rotateOuterRadius = DefaultRotateOuterRadius,
        double viewWidth = 0d,
        double viewHeight = 0d,
        double visualRadius = 0d,
        bool ctrlPressed = false)
    {
        // The handle test runs first, so a handle overlapping the body or a rotate strip always
        // takes the press.
        PreviewTransformHandle handle = HitTest(box, viewX, viewY, hitRadius, viewWidth, viewHeight, visualRadius);
        if (handle != PreviewTransformHandle.None)
        {
            // Ctrl turns only corner handles into rotation. Edge handles keep resizing even with
            // Ctrl held.
            return ctrlPressed && IsCorner(handle)
                ? new PreviewTransformHit(PreviewTransformHitKind.Rotate, handle)
                : new PreviewTransformHit(PreviewTransformHitKind.Resize, handle);
        }

        bool viewportKnown = viewWidth > 0d && viewHeight > 0d &&
            double.IsFinite(viewWidth) && double.IsFinite(viewHeight);
        // HitTest already returned None for an out-of-viewport press. This check keeps that press
        // from being read as Move or Rotate.
        if (viewportKnown && (viewX < 0d || viewX > viewWidth || viewY < 0d || viewY > viewHeight))
        {
            return PreviewTransformHit.Empty;
        }

        // A press inside the outline that missed every handle moves the item. This is checked
        // before the rotate strip, which also excludes the interior.
        if (box.ContainsViewPoint(viewX, viewY))
        {
            return new PreviewTransformHit(PreviewTransformHitKind.Move, PreviewTransformHandle.None);
        }

        PreviewTransformHandle rotateHandle = HitTestRotateCorner(
            box,
            viewX,
            viewY,
            rotateOuterRadius,
            viewWidth,
            viewHeight,
            visualRadius);

        return rotateHandle != PreviewTransformHandle.None
            ? new PreviewTransformHit(PreviewTransformHitKind.Rotate, rotateHandle)
            : PreviewTransformHit.Empty;
    }

    /// <summary>
    /// 45° rotate-cursor bucket for a corner's outward direction: each corner maps to its base
    /// angle (BottomRight 45°, BottomLeft 135°, TopLeft 225°, TopRight 315°) plus the outline
    /// rotation. Bucket = round(angle / 45°) mod 8.
    /// </summary>
    public static int RotateCursorBucketForCorner(PreviewTransformHandle corner, double rotationDegrees = 0d)
    {
        double baseOutwardDegrees = corner switch
        {
            PreviewTransformHandle.BottomRight => 45d,
            PreviewTransformHandle.BottomLeft => 135d,
            PreviewTransformHandle.TopLeft => 225d,
            PreviewTransformHandle.TopRight => 315d,
            // Edges are never rotate corners; fall back to a fixed angle so the result is stable.
            _ => 225d,
        };

        // A non-finite rotation falls back to the unrotated corner angle, so the bucket is still
        // valid.
        double rotation = double.IsFinite(rotationDegrees) ? rotationDegrees : 0d;
        return RotateCursorBucketForAngle(baseOutwardDegrees + rotation);
    }

    /// <summary>Maps an outward angle in degrees to its 45° rotate-cursor bucket (0..7).</summary>
    public static int RotateCursorBucketForAngle(double outwardDegrees)
    {
        if (!double.IsFinite(outwardDegrees))
        {
            return 0;
        }

        // The C# remainder keeps the dividend's sign, so -90 % 360 is -90. The correction below
        // turns it into 270.
        double normalised = outwardDegrees % 360d;
        if (normalised < 0d)
        {
            normalised += 360d;
        }

        // Rounds to the nearest 45° sector by shifting half a bucket before flooring. Example: 30°
        // becomes 52.5 / 45 = 1.17, so bucket 1; 20° becomes 42.5 / 45 = 0.94, so bucket 0. An
        // angle in [337.5°, 360°) reaches 8, and the modulo folds it back to 0.
        double bucket = Math.Floor(normalised + 22.5d) / 45d;
        return (int)Math.Floor(bucket) % RotateCursorBucketCount;
    }

    /// <summary>
    /// Host cursor for a grabbed handle, with the outline's own rotation applied so the cursor
    /// stays aligned as the outline spins. <see cref="PreviewTransformHandle.None"/> yields an arrow.
    /// Corners are diagonal (45° / 135° base), Top/Bottom use the vertical
    /// <see cref="PreviewTransformCursor.ResizeNorthSouth"/> (90° base) and Left/Right use the horizontal
    /// <see cref="PreviewTransformCursor.ResizeWestEast"/> (0° base). Rotation maps the base
    /// to whichever of the four resize cursors best matches the rotated outline.
    /// </summary>
    public static PreviewTransformCursor CursorForHandle(PreviewTransformHandle handle, double rotationDegrees = 0d)
    {
        if (handle == PreviewTransformHandle.None)
        {
            return PreviewTransformCursor.Arrow;
        }

        double baseDegrees = handle switch
        {
            PreviewTransformHandle.Right or PreviewTransformHandle.Left => 0d,
            PreviewTransformHandle.TopLeft or PreviewTransformHandle.BottomRight => 45d,
            PreviewTransformHandle.Top or PreviewTransformHandle.Bottom => 90d,
            PreviewTransformHandle.TopRight or PreviewTransformHandle.BottomLeft => 135d,
            _ => 0d,
        };

        double rotation = double.IsFinite(rotationDegrees) ? rotationDegrees : 0d;
        // Resize cursors are double-headed, so opposite directions share a cursor and only the
        // angle mod 180 matters. Example: Top (90°) on an outline rotated 60° gives 150°, which
        // falls in the NE-SW band.
        double angle = (baseDegrees + rotation) % 180d;
        if (angle < 0d)
        {
            angle += 180d;
        }

        // Four 45°-wide bands centred on 0°, 45°, 90° and 135°. The first band wraps around 180°,
        // so it takes both ends of the range.
        if (angle < 22.5d || angle >= 157.5d)
        {
            return PreviewTransformCursor.ResizeWestEast;
        }

        if (angle < 67.5d)
        {
            return PreviewTransformCursor.ResizeNorthWestSouthEast;
        }

        if (angle < 112.5d)
        {
            return PreviewTransformCursor.ResizeNorthSouth;
        }

        return PreviewTransformCursor.ResizeNorthEastSouthWest;
    }

    /// <summary>
    /// Handles within <paramref name="visualRadius"/> of the viewport rectangle must stay visible/hittable.
    /// When <paramref name="visualRadius"/> is 0, uses <see cref="ViewportEdgeTolerance"/> geometry fallback.
    /// </summary>
    private static bool IsHandleVisibleInViewport(
        double x,
        double y,
        double viewWidth,
        double viewHeight,
        double visualRadius)
    {
        if (visualRadius > 0d)
        {
            // With a visual radius, a handle counts as visible while any part of its drawn disc
            // could overlap the viewport. The bounds are strict here.
            return x > -visualRadius
                && x < viewWidth + visualRadius
                && y > -visualRadius
                && y < viewHeight + visualRadius;
        }

        // Without a radius, only the small edge tolerance is allowed, so float drift cannot hide a
        // handle sitting on the boundary.
        return x >= -ViewportEdgeTolerance
            && x <= viewWidth + ViewportEdgeTolerance
            && y >= -ViewportEdgeTolerance
            && y <= viewHeight + ViewportEdgeTolerance;
    }
    /// <summary>
    /// Keeps a handle point visibly inside a known viewport. Each axis is clamped only when its
    /// span exceeds <c>2 * visualRadius</c> and the raw coordinate lies within the viewport (plus tolerance).
    /// </summary>
    private static (double X, double Y) ClampEdgePointToViewport(
        double rawX,
        double rawY,
        double viewWidth,
        double viewHeight,
        double visualRadius)
    {
        double x = rawX;
        double y = rawY;
        // An axis is clamped only when the viewport is wider than one handle diameter, so the
        // Clamp bounds stay ordered. It is also clamped only when the raw point lies roughly
        // inside the viewport. A handle far offscreen stays put, so the visibility test can then
        // hide it.
        if (viewWidth > visualRadius * 2d && rawX >= -ViewportEdgeTolerance && rawX <= viewWidth + ViewportEdgeTolerance)
        {
            // This pulls the handle centre in by its radius so the whole disc is drawn inside the
            // viewport. Example: a view width of 800 with radius 6 clamps x into [6, 794].
            x = Math.Clamp(rawX, visualRadius, viewWidth - visualRadius);
        }

        if (viewHeight > visualRadius * 2d && rawY >= -ViewportEdgeTolerance && rawY <= viewHeight + ViewportEdgeTolerance)
        {
            y = Math.Clamp(rawY, visualRadius, viewHeight - visualRadius);
        }

        return (x, y);
    }
}
