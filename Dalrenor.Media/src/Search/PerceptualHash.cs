/*
 * Reduces a packed four-byte-per-pixel RGBA or BGRA frame to three 64-bit fingerprints and scores
 * pairs of fingerprints by how many bits they share. Each public entry point first runs
 * ValidateFrame, which rejects bad frames and yields the byte offsets of red and blue. It then
 * passes those offsets to the core routines. The dHash routine averages a 9×8 grayscale grid
 * through SampleGrayscaleGrid and records which neighbour is brighter. CombinedSimilarity blends
 * the per-hash scores, so a match in the centre region can outweigh differences near the edges.
 */
using System.Numerics;
using Dalrenor.Core;

namespace Dalrenor.Media.Search;

/// <summary>
/// Fast 64-bit frame fingerprints: a gradient dHash (visual edge structure), a DCT
/// perceptual pHash (low-frequency structure), and a centre-region dHash. Comparing
/// hashes by Hamming distance gives layer-1 continuity before heavier SigLIP comparison.
/// </summary>
public static partial class PerceptualHash
{
    // BT.709 luma weights used to reduce pixels to grayscale for both hashes.
    private const double RedLuma = 0.2126;
    private const double GreenLuma = 0.7152;
    private const double BlueLuma = 0.0722;

    // dHash gradient grid: 9 columns give 8 horizontal neighbour comparisons per row.
    private const int DHashWidth = 9;
    /// <summary>
    /// Eight rows of eight comparisons give exactly 64 bits, filling one ulong.
    /// </summary>
    private const int DHashHeight = 8;

    // pHash sample grid and low-frequency DCT block (8x8 coefficients).
    private const int PHashSampleSize = 32;
    private const int PHashLowFreqSize = 8;

    // Centre-weighted region: aspect/letterbox noise is far lower in the centre.
    private const double CenterRoiX = 0.2;
    /// <summary>
    /// With CenterRoiX these place the centre region at 20%–80% of the width and 25%–75% of the
    /// height.
    /// </summary>
    private const double CenterRoiY = 0.25;
    private const double CenterRoiW = 0.6;
    private const double CenterRoiH = 0.5;

    /// <summary>
    /// The frame is validated once, and the channel offsets are reused for all three hashes; the
    /// full-frame dHash uses the region 0, 0, 1, 1.
    /// </summary>
    public static PerceptualFrameHash Compute(VideoFrame frame)
    {
        ValidateFrame(frame, out int redIndex, out int blueIndex);
        ulong dHash = ComputeRegionDHashCore(frame, redIndex, blueIndex, 0d, 0d, 1d, 1d);
        ulong pHash = ComputePHashCore(frame, redIndex, blueIndex);
        ulong centerDHash = ComputeRegionDHashCore(
            frame, redIndex, blueIndex, CenterRoiX, CenterRoiY, CenterRoiW, CenterRoiH);
        return new PerceptualFrameHash(dHash, pHash, centerDHash);
    }

    public static ulong ComputeDHash(VideoFrame frame)
    {
        ValidateFrame(frame, out int redIndex, out int blueIndex);
        return ComputeRegionDHashCore(frame, redIndex, blueIndex, 0d, 0d, 1d, 1d);
    }

    public static ulong ComputeCenterDHash(VideoFrame frame)
    {
        ValidateFrame(frame, out int redIndex, out int blueIndex);
        return ComputeRegionDHashCore(
            frame, redIndex, blueIndex, CenterRoiX, CenterRoiY, CenterRoiW, CenterRoiH);
    }

    public static ulong ComputeRegionDHash(
        VideoFrame frame,
        double xFrac,
        double yFrac,
        double wFrac,
        double hFrac)
    {
        ValidateFrame(frame, out int redIndex, out int blueIndex);
        // Fractions are clamped so the region stays inside the frame. With xFrac 0.9 and wFrac 0.5
        // the width becomes 0.1, ending at the right edge, and a width or height below 1/10000 is
        // raised to that minimum.
        double x = Math.Clamp(xFrac, 0d, 1d);
        double y = Math.Clamp(yFrac, 0d, 1d);
        double w = Math.Clamp(wFrac, 1d / 10000d, Math.Max(1d / 10000d, 1d - x));
        double h = Math.Clamp(hFrac, 1d / 10000d, Math.Max(1d / 10000d, 1d - y));
        return ComputeRegionDHashCore(frame, redIndex, blueIndex, x, y, w, h);
    }

    public static ulong ComputePHash(VideoFrame frame)
    {
        ValidateFrame(frame, out int redIndex, out int blueIndex);
        return ComputePHashCore(frame, redIndex, blueIndex);
    }

    /// <summary>Number of differing bits between two 64-bit hashes (0 identical, 64 unrelated).</summary>
    public static int HammingDistance(ulong a, ulong b)
    {
        // XOR leaves a 1 wherever the hashes differ, and PopCount counts those bits.
        return BitOperations.PopCount(a ^ b);
    }

    /// <summary>1 = identical hash, 0 = maximally different.</summary>
    public static double Similarity(ulong a, ulong b)
    {
        // Sixteen differing bits give 1 - 16/64 = 0.75, and the result always lies between 0 and
        // 1.
        return 1d - HammingDistance(a, b) / 64d;
    }

    /// <summary>
    /// Picks the stronger of a global (100%) matcher and a center-emphasized matcher.
    /// </summary>
    public static double CombinedSimilarity(PerceptualFrameHash a, PerceptualFrameHash b)
    {
        double globalDHash = Similarity(a.DHash, b.DHash);
        double globalPHash = Similarity(a.PHash, b.PHash);
        double centerDHash = Similarity(a.CenterDHash, b.CenterDHash);

        // With dHash 0.8 and pHash 0.6 the global score is 0.45×0.8 + 0.55×0.6 = 0.69. A centre
        // dHash of 0.9 then gives 0.35×0.69 + 0.65×0.9 = 0.8265, which wins. The maximum lets a
        // shared centre lift a pair whose edges differ, and it never lowers a strong global score.
        double globalComposite = 0.45d * globalDHash + 0.55d * globalPHash;
        double centerComposite = 0.35d * globalComposite + 0.65d * centerDHash;
        double best = Math.Max(globalComposite, centerComposite);
        return Math.Clamp(best, 0d, 1d);
    }

    private static ulong ComputeRegionDHashCore(
        VideoFrame frame,
        int redIndex,
        int blueIndex,
        double xFrac,
        double yFrac,
        double wFrac,
        double hFrac)
    {
        Span<double> grid = stackalloc double[DHashWidth * DHashHeight];
        SampleGrayscaleGrid(
            frame,
            redIndex,
            blueIndex,
            xFrac,
            yFrac,
            wFrac,
            hFrac,
            DHashWidth,
            DHashHeight,
            grid);

        ulong hash = 0;
        int bit = 0;
        for (int row = 0; row < DHashHeight; row++)
        {
            int rowOffset = row * DHashWidth;
            // Only 8 of the 9 columns start a comparison. Bit row*8+col is set when a cell is
            // brighter than its right neighbour, so equal neighbours leave it 0 and a flat frame
            // hashes to 0.
            for (int col = 0; col < DHashWidth - 1; col++)
            {
                if (grid[rowOffset + col] > grid[rowOffset + col + 1])
                {
                    hash |= 1UL << bit;
                }

                bit++;
            }
        }

        return hash;
    }

    /// <summary>
    /// Averages each source pixel block into one grid cell, deriving the block height and
    /// width from the measured destination-to-source scale, clamped to a cheap 4x4 sample.
    /// </summary>
    private static void SampleGrayscaleGrid(
        VideoFrame frame,
        int redIndex,
        int blueIndex,
        double xFrac,
        double yFrac,
        double wFrac,
        double hFrac,
        int gridW,
        int gridH,
        Span<double> output)
    {
        int sourceW = frame.Width;
        int sourceH = frame.Height;
        byte[] data = frame.Data;

        // Fractions become source-pixel coordinates. A crop under one pixel is widened to one
        // pixel so the scales below are never zero.
        double cropX = xFrac * sourceW;
        double cropY = yFrac * sourceH;
        double cropW = Math.Max(1, wFrac * sourceW);
        double cropH = Math.Max(1, hFrac * sourceH);

        // How many source pixels each destination cell spans along each axis.
        double scaleX = cropW / gridW;
        double scaleY = cropH / gridH;
        // At most 4×4 samples are read per cell, however large the frame. For a full 1920-wide
        // frame, scaleX is 1920/9 ≈ 213.3, so blockX is 4 and samples sit about 26.7, 80, 133.3
        // and 186.7 pixels into the cell.
        int blockX = Math.Clamp((int)Math.Ceiling(scaleX), 1, 4);
        int blockY = Math.Clamp((int)Math.Ceiling(scaleY), 1, 4);
        double inverse = 1d / (blockX * blockY);

        for (int gy = 0; gy < gridH; gy++)
        {
            double originY = cropY + gy * scaleY;
            for (int gx = 0; gx < gridW; gx++)
            {
                double originX = cropX + gx * scaleX;
                double sum = 0d;
                for (int by = 0; by < blockY; by++)
                {
                    // Samples sit at the centres of equal sub-blocks, and the clamp keeps any
                    // rounding past the last row inside the image.
                    int sy = Math.Clamp((int)(originY + (by + 0.5) * scaleY / blockY), 0, sourceH - 1);
                    // Rows are read as tightly packed Width*4 bytes, the same size ValidateFrame
                    // requires as a minimum.
                    int rowOffset = sy * sourceW * 4;
                    for (int bx = 0; bx < blockX; bx++)
                    {
                        int sx = Math.Clamp((int)(originX + (bx + 0.5) * scaleX / blockX), 0, sourceW - 1);
                        int p = rowOffset + sx * 4;
                        // Green is at offset 1 in both layouts; only red and blue swap places.
                        sum += data[p + redIndex] * RedLuma
                            + data[p + 1] * GreenLuma
                            + data[p + blueIndex] * BlueLuma;
                    }
                }

                output[gy * gridW + gx] = sum * inverse;
            }
        }
    }

    private static void ValidateFrame(VideoFrame frame, out int redIndex, out int blueIndex)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(frame), "Perceptual hashes require positive frame dimensions.");
        }

        // The checked multiplication makes an oversized Width*Height*4 throw OverflowException
        // instead of wrapping. Longer data is accepted, and its extra bytes are ignored.
        int requiredBytes = checked(frame.Width * frame.Height * 4);
        if (frame.Data.Length < requiredBytes)
        {
            throw new ArgumentException(
                "Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(frame));
        }

        // The format name is trimmed and matched without regard to case, so " BGRA" is accepted.
        string format = frame.PixelFormat.Trim();
        bool isRgba = string.Equals(format, "rgba", StringComparison.OrdinalIgnoreCase);
        bool isBgra = string.Equals(format, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!isRgba && !isBgra)
        {
            throw new NotSupportedException(
                "Perceptual hashes require RGBA or BGRA frames, not '" + frame.PixelFormat + "'.");
        }

        redIndex = isRgba ? 0 : 2;
        blueIndex = isRgba ? 2 : 0;
    }

    /// <summary>
    /// Precomputed orthonormal DCT-II cosine terms for the low-frequency rows (0..8)
    /// over the 32-sample pHash grid.
    /// </summary>
    private static double[,] BuildDctTable()
    {
        // Rows 0 through PHashLowFreqSize make nine rows of 32 cosine terms each.
        double[,] table = new double[PHashLowFreqSize + 1, PHashSampleSize];
        for (int u = 0; u <= PHashLowFreqSize; u++)
        {
            // Row 0 uses sqrt(1/32) and the other rows sqrt(2/32), which makes every row a unit
            // vector over the 32 samples.
            double alpha = u == 0
                ? Math.Sqrt(1d / PHashSampleSize)
                : Math.Sqrt(2d / PHashSampleSize);
            for (int x = 0; x < PHashSampleSize; x++)
            {
                table[u, x] = alpha * Math.Cos(Math.PI * (2d * x + 1d) * u / (2d * PHashSampleSize));
            }
        }

        return table;
    }

    /// <summary>
    /// The table is built once, when the class is first initialized, and is shared by every call.
    /// </summary>
    private static readonly double[,] DctCosine = BuildDctTable();
}
