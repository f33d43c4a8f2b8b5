using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Pure geometry helpers for host-level clip placement.
/// </summary>
public static class ClipPlacement
{
    /// <summary>
    /// Tolerance for comparisons between the picture's aspect and the box's aspect.
    /// </summary>
    public const double AspectTolerance = 0.02;

    /// <summary>
    /// Reshapes a clip's box (width/height in normalized canvas units) to the
    /// picture's true aspect by shrinking one side, so <c>Scale="Uniform"</c>
    /// rendering fills the box exactly (no pillarbox / letterbox).
    /// </summary>
    /// <param name="box">Box dimensions in normalized canvas units.</param>
    /// <param name="pictureWidth">Source picture width in pixels.</param>
    /// <param name="pictureHeight">Source picture height in pixels.</param>
    /// <param name="canvasWidth">Canvas width in pixels.</param>
    /// <param name="canvasHeight">Canvas height in pixels.</param>
    /// <returns>A new transform matching the picture aspect and fitting inside the original box.</returns>
    public static Transform FitInBox(Transform box, double pictureWidth, double pictureHeight,
                                     int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(box);
        // NaN picture sizes fail the "> 0" test too, so they return the box unchanged instead of
        // producing a NaN transform.
        if (!(pictureWidth > 0) || !(pictureHeight > 0) || canvasWidth <= 0 || canvasHeight <= 0)
            return box;

        // Box size in pixels.
        double boxWidthPx = box.Width * canvasWidth;
        double boxHeightPx = box.Height * canvasHeight;
        // Zero, negative or NaN box sizes also return the box unchanged, which keeps the later
        // aspect division away from zero and NaN.
        if (!(boxWidthPx > 0) || !(boxHeightPx > 0)) return box;

        double pictureAspect = pictureWidth / pictureHeight;
        // Both sides are in pixels, so canvas shape counts. Example: a 0.5 x 0.5 box on 1920x1080
        // is 960x540, an aspect of about 1.78.
        double boxAspect   = (box.Width * canvasWidth) / (box.Height * canvasHeight);

        // Already close enough — don't nudge it.
        if (Math.Abs(boxAspect - pictureAspect) < AspectTolerance) return box;

        // The clone leaves the caller's transform untouched and carries rotation, flip and centre
        // over unchanged. Only one side shrinks, so the result stays inside the box.
        var fit = box.Clone();
        if (pictureAspect > boxAspect)
        {
            // Wider picture → keep the width, shrink the height.
            double heightPx = (box.Width * canvasWidth) / pictureAspect;
            // Example: a 960x540 box and a 4:3 picture take the else branch, giving a width of
            // 540*1.333 = 720 px, or 0.375 of a 1920 canvas.
            fit.Height = heightPx / canvasHeight;
        }
        else
        {
            // Taller picture → keep the height, shrink the width.
            double widthPx = (box.Height * canvasHeight) * pictureAspect;
            fit.Width = widthPx / canvasWidth;
        }
        return fit;
    }

    /// <summary>
    /// The clip's source pixel rectangle after applying <c>crop</c>, plus a
    /// <see cref="Transform"/> that renders that crop window correctly
    /// framed by the clip's existing on-screen rect. Returns <see langword="null"/>
    /// when the fractions collapse to an empty rectangle (over-cropped).
    ///
    /// The <paramref name="placed"/> argument is the clip's fit-in-box
    /// transform — resolve via <see cref="FitInBox"/> first. Rotation and flip
    /// state is retained on the returned transform so the orientation
    /// matches what the user already sees.
    /// </summary>
    /// <param name="placed">The clip's fit-in-box transform.</param>
    /// <param name="pictureWidth">Source picture width in pixels.</param>
    /// <param name="pictureHeight">Source picture height in pixels.</param>
    /// <param name="crop">Per-edge crop fractions.</param>
    /// <param name="canvasWidth">Canvas width in pixels.</param>
    /// <param name="canvasHeight">Canvas height in pixels.</param>
    /// <returns>The crop region descriptor, or <see langword="null"/> when the crop collapses to empty.</returns>
    public static CropRegion? VisibleRegion(Transform placed, int pictureWidth, int pictureHeight,
                                            Crop crop, int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(placed);
        ArgumentNullException.ThrowIfNull(crop);
        if (pictureWidth <= 0 || pictureHeight <= 0 || canvasWidth <= 0 || canvasHeight <= 0)
            return null;

        // Each edge is rounded to whole source pixels and clamped into the picture, so crop
        // fractions below 0 or above 1 cannot move an edge outside the source.
        int left   = Math.Clamp((int)Math.Round(crop.Left   * pictureWidth), 0, pictureWidth);
        // Right and bottom are stored as exclusive edges measured from the far side. Example:
        // Right = 0.25 on a 1000 px picture gives right = 750.
        int right  = Math.Clamp(pictureWidth  - (int)Math.Round(crop.Right  * pictureWidth), 0, pictureWidth);
        int topPx  = Math.Clamp((int)Math.Round(crop.Top    * pictureHeight), 0, pictureHeight);
        int botPx  = Math.Clamp(pictureHeight - (int)Math.Round(crop.Bottom * pictureHeight), 0, pictureHeight);

        // Overlapping or touching crops leave less than one pixel, and null tells the caller the
        // clip is fully cropped away.
        if (right - left < 1 || botPx - topPx < 1) return null;

        // Fraction-of-source → fraction-of-placed-on-screen (pre-rotation).
        double fracLeft = left / (double)pictureWidth;
        double fracRight = right / (double)pictureWidth;
        double fracTop = topPx / (double)pictureHeight;
        double fracBot = botPx / (double)pictureHeight;

        // Center of the crop window in placed-relative units, flipped per
        // the clip's flags so the on-canvas offset matches the rendered orientation.
        double cropCenterRelX = ((fracLeft + fracRight) / 2.0 - 0.5)
                                * placed.Width * canvasWidth
                                * (placed.FlipHorizontal ? -1 : 1);
        // The 0.5 offset measures from the picture centre. Example: Top 0.2 and Bottom 0 put the
        // centre at 0.6, which is 0.1 of the placed height below centre.
        double cropCenterRelY = ((fracTop + fracBot) / 2.0 - 0.5)
                                * placed.Height * canvasHeight
                                * (placed.FlipVertical ? -1 : 1);

        // Rotate that offset into the canvas frame so the picture-relative
        // crop center lands in the right on-screen direction.
        double r = placed.Rotation * Math.PI / 180.0;
        // Rotation is in degrees. The offset is rotated in pixel space, before it is divided by
        // the canvas size, so non-square canvases keep the angle correct.
        double cos = Math.Cos(r);
        double sin = Math.Sin(r);
        double rotRelX = cropCenterRelX * cos - cropCenterRelY * sin;
        double rotRelY = cropCenterRelX * sin + cropCenterRelY * cos;

        var transform = placed.Clone();
        // CenterX and CenterY are normalized, so the pixel offset is divided back by the canvas
        // dimensions.
        transform.CenterX = placed.CenterX + rotRelX / canvasWidth;
        transform.CenterY = placed.CenterY + rotRelY / canvasHeight;
        // The size shrinks by the kept fraction, which keeps the on-screen pixels per source pixel
        // the same as before the crop.
        transform.Width   = placed.Width  * (fracRight - fracLeft);
        transform.Height  = placed.Height * (fracBot  - fracTop);

        // The pixel rectangle is half-open: Width = right - left, which is at least 1 after the
        // check above.
        return new CropRegion(left, topPx, right - left, botPx - topPx, transform);
    }
}

/// <summary>
/// Descriptor returned by <see cref="ClipPlacement.VisibleRegion"/>: the
/// source-pixel sub-rectangle that survives the crop, plus the
/// <see cref="Transform"/> that positions it correctly within the clip's existing frame.
/// </summary>
/// <param name="X">Left edge of the visible source window in pixels.</param>
/// <param name="Y">Top edge of the visible source window in pixels.</param>
/// <param name="Width">Width of the visible source window in pixels.</param>
/// <param name="Height">Height of the visible source window in pixels.</param>
/// <param name="Placement">A cloned <see cref="Transform"/>, sized and centered so the cropped picture renders in the same on-screen region as the original would have.</param>
public sealed record CropRegion(int X, int Y, int Width, int Height, Transform Placement);
