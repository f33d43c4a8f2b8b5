/*
 * Stores a square grid of per-cell feature vectors as signed bytes with one float scale per cell,
 * and scores two grids against each other either cell by cell or after merging 2×2 blocks of a 6×6
 * grid into a 3×3 grid. Both scorers use the row-major layout where cell c's components occupy
 * Quantized[c*Dim] through Quantized[c*Dim+Dim-1]. The pooled scorer hands any other shape to the
 * per-cell scorer. ToBytes and FromBytes round-trip the grid through a flat byte array, and
 * FromBytes returns null instead of throwing on any header or length that does not fit.
 */
using System.Numerics;
using Dalrenor.Core;

namespace Dalrenor.Media.Search;

/// <summary>
/// Int8-quantized per-cell spatial token grid for coarse SigLIP 2 scoring.
/// Row-major layout: <c>index = row * Side + col</c>, each cell has <see cref="Dim"/> components.
/// </summary>
internal sealed class QuantizedSpatialGrid
{
    public int Side { get; }
    public int Dim { get; }
    public sbyte[] Quantized { get; }
    public float[] Scales { get; }

    /// <summary>
    /// The arrays are kept as given and their lengths are not checked. The scorers read Quantized
    /// up to CellCount*Dim and Scales up to CellCount, so callers must pass arrays at least that
    /// long.
    /// </summary>
    public QuantizedSpatialGrid(int side, int dim, sbyte[] quantized, float[] scales)
    {
        Side = side;
        Dim = dim;
        Quantized = quantized;
        Scales = scales;
    }

    public int CellCount => Side * Side;

    /// <summary>Mean cell-wise cosine similarity (dot of int8 values scaled by per-cell L2 norms).</summary>
    public static double MeanCellCosine(QuantizedSpatialGrid a, QuantizedSpatialGrid b)
    {
        // Grids of different shapes score 0, and so does an empty grid, which also avoids dividing
        // by zero below.
        if (a.Side != b.Side || a.Dim != b.Dim || a.CellCount == 0)
        {
            return 0d;
        }

        int cells = a.CellCount;
        int dim = a.Dim;
        sbyte[] va = a.Quantized;
        sbyte[] vb = b.Quantized;
        double sum = 0d;
        for (int c = 0; c < cells; c++)
        {
            int baseIndex = c * dim;
            // The dot product stays in integers, widened to long, and each cell's two scales are
            // applied once to the whole sum. For example, cells [100, 0] and [100, 0] with scales
            // 0.01 and 0.01 give 10000 × 0.01 × 0.01 = 1.0.
            long dot = 0;
            for (int d = 0; d < dim; d++)
            {
                dot += (long)va[baseIndex + d] * vb[baseIndex + d];
            }

            sum += dot * (double)a.Scales[c] * b.Scales[c];
        }

        // The clamp bounds the mean to -1..1 whatever the scales are.
        return Math.Clamp(sum / cells, -1d, 1d);
    }

    /// <summary>
    /// Coarser organizational cosine: mean-pool 2×2 macro-blocks on the 6×6 grid
    /// then compare the resulting 3×3 feature grid.
    /// </summary>
    public static double MeanPooled3x3Cosine(QuantizedSpatialGrid a, QuantizedSpatialGrid b)
    {
        // Any shape other than 6×6 on both sides, or a Dim mismatch, goes to MeanCellCosine, which
        // returns 0 when the shapes differ.
        if (a.Side != 6 || b.Side != 6 || a.Dim != b.Dim)
        {
            return MeanCellCosine(a, b);
        }

        int dim = a.Dim;
        float[] pooledA = new float[dim];
        float[] pooledB = new float[dim];
        double total = 0d;
        for (int macroRow = 0; macroRow < 3; macroRow++)
        {
            for (int macroCol = 0; macroCol < 3; macroCol++)
            {
                Array.Clear(pooledA);
                Array.Clear(pooledB);
                for (int dr = 0; dr < 2; dr++)
                {
                    for (int dc = 0; dc < 2; dc++)
                    {
                        // For macroRow 1, macroCol 2, dr 1, dc 0 the cell index is (2+1)*6 + (4+0)
                        // = 22.
                        int idx = (macroRow * 2 + dr) * 6 + (macroCol * 2 + dc);
                        int o = idx * dim;
                        float sa = a.Scales[idx];
                        float sb = b.Scales[idx];
                        for (int d = 0; d < dim; d++)
                        {
                            // Each cell is dequantized by its own scale before summing. The sums
                            // are not divided by 4, but the cosine below is unaffected by that.
                            pooledA[d] += a.Quantized[o + d] * sa;
                            pooledB[d] += b.Quantized[o + d] * sb;
                        }
                    }
                }

                double dot = 0d;
                double normA = 0d;
                double normB = 0d;
                for (int d = 0; d < dim; d++)
                {
                    float va = pooledA[d];
                    float vb = pooledB[d];
                    dot += va * vb;
                    normA += va * va;
                    normB += vb * vb;
                }

                double denom = Math.Sqrt(normA * normB);
                // A macro-block that is all zeros on either side adds 0, yet the total is still
                // divided by all nine blocks.
                if (denom > 1e-12)
                {
                    total += dot / denom;
                }
            }
        }

        return Math.Clamp(total / 9d, -1d, 1d);
    }

    /// <summary>Serializes as side(4) + dim(4) + scales(Side² floats) + quantized(Side² × Dim).</summary>
    public byte[] ToBytes()
    {
        int scalesBytes = CellCount * sizeof(float);
        int quantBytes = CellCount * Dim;
        // A 6×6 grid with Dim 768 takes 8 + 36×4 + 36×768 = 27800 bytes.
        byte[] bytes = new byte[8 + scalesBytes + quantBytes];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), Side);
        BitConverter.TryWriteBytes(bytes.AsSpan(4, 4), Dim);
        Buffer.BlockCopy(Scales, 0, bytes, 8, scalesBytes);
        Buffer.BlockCopy(Quantized, 0, bytes, 8 + scalesBytes, quantBytes);
        return bytes;
    }

    public static QuantizedSpatialGrid? FromBytes(byte[]? bytes)
    {
        if (bytes == null || bytes.Length < 8)
        {
            return null;
        }

        int side = BitConverter.ToInt32(bytes, 0);
        int dim = BitConverter.ToInt32(bytes, 4);
        // Limiting Side to 16 and Dim to 4096 keeps cells*dim at most 1,048,576, so the size
        // arithmetic below cannot overflow.
        if (side <= 0 || side > 16 || dim <= 0 || dim > 4096)
        {
            return null;
        }

        int cells = side * side;
        int scalesBytes = cells * sizeof(float);
        int expectedTotal = 8 + scalesBytes + cells * dim;
        if (bytes.Length != expectedTotal)
        {
            return null;
        }

        float[] scales = new float[cells];
        Buffer.BlockCopy(bytes, 8, scales, 0, scalesBytes);
        sbyte[] quantized = new sbyte[cells * dim];
        Buffer.BlockCopy(bytes, 8 + scalesBytes, quantized, 0, quantized.Length);
        return new QuantizedSpatialGrid(side, dim, quantized, scales);
    }
}
