/*
 * Geometry for the preview: plain rectangles with containment tests, and clip overlay boxes that
 * may be rotated and are hit-tested against points in view space.
 */
namespace Dalrenor.Core.Preview;

public readonly record struct PreviewRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public static PreviewRect Empty => default;

    public double Right => X + Width;

    public double Bottom => Y + Height;

    public double CenterX => X + Width / 2.0;

    public double CenterY => Y + Height / 2.0;

    /// <summary>
    /// The all-zero default counts as empty, as does any non-positive size or non-finite component,
    /// so Empty never contains a point.
    /// </summary>
    public bool IsEmpty => Width <= 0
        || Height <= 0
        || !double.IsFinite(X)
        || !double.IsFinite(Y)
        || !double.IsFinite(Width)
        || !double.IsFinite(Height);

    /// <summary>
    /// Edges are inclusive, so points on Right or Bottom are inside; NaN or infinite coordinates
    /// never hit.
    /// </summary>
    public bool Contains(double x, double y) => !IsEmpty
        && double.IsFinite(x)
        && double.IsFinite(y)
        && x >= X
        && x <= Right
        && y >= Y
        && y <= Bottom;
}

public readonly record struct PreviewOverlayBox(
    string? ClipId,
    double CenterX,
    double CenterY,
    double Width,
    double Height,
    double RotationDegrees,
    PreviewRect Letterbox,
    double EffectiveWidth,
    double EffectiveHeight,
    double VisualCenterOffsetX,
    double VisualCenterOffsetY,
    double PlacedWidth = 0,
    double PlacedHeight = 0)
{
    public double Left => CenterX - Width / 2.0;
    public double Top => CenterY - Height / 2.0;
    /// <summary>
    /// The placed size wins only when positive and finite; the default 0 falls back to the
    /// effective size.
    /// </summary>
    public double BaseWidth => PlacedWidth > 0 && double.IsFinite(PlacedWidth)
        ? PlacedWidth
        : EffectiveWidth;
    public double BaseHeight => PlacedHeight > 0 && double.IsFinite(PlacedHeight)
        ? PlacedHeight
        : EffectiveHeight;

    /// <summary>
    /// Hit-tests a point expressed in final-layout view coordinates against
    /// this box: translation back to the box center, inverse rotation by
    /// <see cref="RotationDegrees"/>, then an axis-aligned extent check. Boxes
    /// with zero size or non-finite coordinates never hit.
    /// </summary>
    /// <param name="viewX">Horizontal coordinate in final-layout view space.</param>
    /// <param name="viewY">Vertical coordinate in final-layout view space.</param>
    /// <returns>True when the point lies within the box's rotated extent.</returns>
    public bool ContainsViewPoint(double viewX, double viewY)
    {
        // Written as !(Width > 0) so NaN sizes are rejected too, since every comparison with NaN
        // is false.
        if (!(Width > 0)
            || !(Height > 0)
            || !double.IsFinite(viewX)
            || !double.IsFinite(viewY)
            || !double.IsFinite(CenterX)
            || !double.IsFinite(CenterY))
        {
            return false;
        }

        // Translate the point back to the unrotated box's frame.
        double tx = viewX - CenterX;
        double ty = viewY - CenterY;

        // Rotate back by -RotationDegrees (inverse of the layout's forward rotation).
        double localX;
        double localY;

        // Angles within 1e-6 degrees, and non-finite angles, skip the trigonometry and test the
        // point unrotated.
        if (Math.Abs(RotationDegrees) > 1e-6 && double.IsFinite(RotationDegrees))
        {
            double radians = RotationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);

            // Example: a 100×20 box centered at the origin, rotated 90°, and point (0, 40): cos≈0
            // and sin=1 give nx=40 and ny≈0, inside the half extents 50 and 10, so it hits.
            double nx = tx * cos + ty * sin;
            double ny = -tx * sin + ty * cos;

            localX = nx;
            localY = ny;
        }
        else
        {
            localX = tx;
            localY = ty;
        }

        double halfW = Width / 2.0;
        double halfH = Height / 2.0;

        // Inclusive bounds keep boundary points as hits, as PreviewRect.Contains does.
        return Math.Abs(localX) <= halfW && Math.Abs(localY) <= halfH;
    }
}
