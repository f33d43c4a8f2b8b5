using System;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Preview;

/// <summary>A preview-space rectangle.</summary>
public readonly record struct PreviewRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public static PreviewRect Empty => default;

    public double Right => X + Width;

    public double Bottom => Y + Height;

    public double CenterX => X + Width / 2;

    public double CenterY => Y + Height / 2;

    /// <summary>
    /// NaN or infinite fields make the rectangle empty, so Contains rejects every point.
    /// </summary>
    public bool IsEmpty =>
        Width <= 0 ||
        Height <= 0 ||
        !double.IsFinite(X) ||
        !double.IsFinite(Y) ||
        !double.IsFinite(Width) ||
        !double.IsFinite(Height);

    public bool Contains(double x, double y)
    {
        if (IsEmpty || !double.IsFinite(x) || !double.IsFinite(y))
            return false;

        // Both edges are inclusive: a point on Right or Bottom is inside.
        return x >= X &&
               x <= Right &&
               y >= Y &&
               y <= Bottom;
    }
}

/// <summary>
/// Centre-anchored preview overlay geometry in preview-space units.
/// </summary>
public readonly record struct PreviewOverlayBox(
    string ClipId,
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
    // Raw size of the clip as it lands onto the canvas before the
    // visual-centre offset is applied. When PlacedWidth or PlacedHeight
    // is not positive, the base size falls back to
    // (EffectiveWidth, EffectiveHeight).
    double PlacedWidth = 0,
    double PlacedHeight = 0)
{
    public double Left => CenterX - Width / 2;

    public double Top => CenterY - Height / 2;

    [JsonIgnore]
    public double BaseWidth => PlacedWidth > 0 && double.IsFinite(PlacedWidth)
        ? PlacedWidth
        : EffectiveWidth;

    [JsonIgnore]
    public double BaseHeight => PlacedHeight > 0 && double.IsFinite(PlacedHeight)
        ? PlacedHeight
        : EffectiveHeight;

    /// <summary>
    /// Canonical rotated hit test. Keep hover and selection on the same
    /// geometry as preview/export transforms by using this core-owned method.
    /// </summary>
    public bool ContainsViewPoint(double viewX, double viewY)
    {
        // Non-positive sizes and non-finite coordinates never hit, so NaN never reaches the
        // comparisons below.
        if (Width <= 0 || Height <= 0 ||
            !double.IsFinite(viewX) ||
            !double.IsFinite(viewY) ||
            !double.IsFinite(CenterX) ||
            !double.IsFinite(CenterY)) return false;

        var dx = viewX - CenterX;
        var dy = viewY - CenterY;
        double localX;
        double localY;
        // Rotations within 1e-6 degrees of zero, and NaN or infinite rotations, skip the trig and
        // test the box unrotated.
        if (Math.Abs(RotationDegrees) > 1e-6 && double.IsFinite(RotationDegrees))
        {
            var radians = RotationDegrees * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            // Rotates the offset by the negative angle into the box's own axes. At 90 degrees a
            // point 10 right of centre maps to local (0, -10), so it is tested against the
            // half-height.
            localX = dx * cos + dy * sin;
            localY = -dx * sin + dy * cos;
        }
        else
        {
            localX = dx;
            localY = dy;
        }

        // Edges are inclusive, so a point exactly on the border counts as a hit; the centre is the
        // origin, hence half extents.
        return Math.Abs(localX) <= Width / 2 &&
               Math.Abs(localY) <= Height / 2;
    }
}
