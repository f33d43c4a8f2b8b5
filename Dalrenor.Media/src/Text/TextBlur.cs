/*
 * Blurs a premultiplied BGRA pixel buffer in place for glow halos. BlurPremultiplied turns sigma
 * into a box radius with BoxRadiusFor. It then runs three rounds, each a horizontal pass into a
 * scratch buffer followed by a vertical pass back into the caller's buffer. Each pass keeps a
 * running per-channel sum along a row or column, so the cost per pixel does not grow with the
 * radius.
 */
namespace Dalrenor.Media.Text;

/// <summary>
/// Separable box blur for premultiplied BGRA pixels. The three-pass
/// approximation tracks the requested Gaussian sigma closely enough for
/// glow halos and keeps the work proportional to pixel count instead of
/// radius squared.
/// </summary>
internal static class TextBlur
{
    public static int BoxRadiusFor(double sigma)
    {
        // NaN, zero, negative and infinite sigma all give radius 0, and BlurPremultiplied then
        // returns without touching the pixels; the negated comparison is what catches NaN.
        if (!(sigma > 0d) || !double.IsFinite(sigma)) return 0;
        // Takes the positive root of r² + r = sigma²; for sigma 2 that is √4.25 − 0.5 ≈ 1.56,
        // which rounds to 2.
        int r = (int)Math.Round(Math.Sqrt(sigma * sigma + 0.25) - 0.5);
        // A small positive sigma such as 0.3 rounds to 0, so the result is raised to 1 and some
        // blur is always applied.
        return Math.Max(1, r);
    }

    public static void BlurPremultiplied(byte[] pixels, int width, int height, double sigma)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width <= 0 || height <= 0) return;
        // Because of checked, oversized dimensions throw OverflowException instead of wrapping to
        // a small product that would pass this test; a longer buffer is accepted and bytes past
        // width*height*4 are never read.
        if (pixels.Length < checked(width * height * 4))
            throw new ArgumentException("Buffer too small.", nameof(pixels));

        int r = BoxRadiusFor(sigma);
        if (r <= 0) return;

        // Each round writes pixels into scratch and then back, so after the loop the result is in
        // pixels again.
        var scratch = new byte[pixels.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            BoxHorizontal(pixels, scratch, width, height, r);
            BoxVertical(scratch, pixels, width, height, r);
        }
    }

    /// <summary>Horizontal box pass from <paramref name="src"/> into <paramref name="dst"/>; pixels outside the row count as transparent.</summary>
    private static void BoxHorizontal(byte[] src, byte[] dst, int w, int h, int r)
    {
        int diameter = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            // Assumes tightly packed rows of w*4 bytes with no padding.
            int rowBase = y * w * 4;
            int accR = 0, accG = 0, accB = 0, accA = 0;
            // Prime the window with the samples inside the row at its left edge.
            for (int sx = 0; sx <= r && sx < w; sx++)
            {
                int i = rowBase + sx * 4;
                accR += src[i]; accG += src[i + 1]; accB += src[i + 2]; accA += src[i + 3];
            }

            for (int x = 0; x < w; x++)
            {
                int o = rowBase + x * 4;
                // The sum always divides by the full diameter, so samples beyond the row edge
                // count as zero; with r=1 and a row of three 255s, x=0 gets 510/3 = 170. Integer
                // division truncates.
                dst[o] = (byte)(accR / diameter);
                dst[o + 1] = (byte)(accG / diameter);
                dst[o + 2] = (byte)(accB / diameter);
                dst[o + 3] = (byte)(accA / diameter);

                // The window slides after x is written: the sample at x+r+1 enters and x−r leaves,
                // so the sum covers x−r+1..x+r+1 for the next pixel.
                int add = x + r + 1;
                if (add < w)
                {
                    int i = rowBase + add * 4;
                    accR += src[i]; accG += src[i + 1]; accB += src[i + 2]; accA += src[i + 3];
                }

                int sub = x - r;
                if (sub >= 0)
                {
                    int i = rowBase + sub * 4;
                    accR -= src[i]; accG -= src[i + 1]; accB -= src[i + 2]; accA -= src[i + 3];
                }
            }
        }
    }

    /// <summary>Vertical box pass from <paramref name="src"/> into <paramref name="dst"/>; pixels outside the column count as transparent.</summary>
    private static void BoxVertical(byte[] src, byte[] dst, int w, int h, int r)
    {
        int diameter = 2 * r + 1;
        int stride = w * 4;
        for (int x = 0; x < w; x++)
        {
            int col = x * 4;
            int accR = 0, accG = 0, accB = 0, accA = 0;
            for (int sy = 0; sy <= r && sy < h; sy++)
            {
                int i = sy * stride + col;
                accR += src[i]; accG += src[i + 1]; accB += src[i + 2]; accA += src[i + 3];
            }

            for (int y = 0; y < h; y++)
            {
                int o = y * stride + col;
                dst[o] = (byte)(accR / diameter);
                dst[o + 1] = (byte)(accG / diameter);
                dst[o + 2] = (byte)(accB / diameter);
                dst[o + 3] = (byte)(accA / diameter);

                int add = y + r + 1;
                if (add < h)
                {
                    int i = add * stride + col;
                    accR += src[i]; accG += src[i + 1]; accB += src[i + 2]; accA += src[i + 3];
                }

                int sub = y - r;
                if (sub >= 0)
                {
                    int i = sub * stride + col;
                    accR -= src[i]; accG -= src[i + 1]; accB -= src[i + 2]; accA -= src[i + 3];
                }
            }
        }
    }
}
