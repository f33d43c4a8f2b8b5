namespace Dalrenor.Media.Search;

public static partial class PerceptualHash
{
    /// <summary>
    /// DCT pHash: a 32×32 grayscale grid, its 2-D DCT-II through <see cref="DctCosine"/>, and the 8×8 lowest
    /// frequencies after the DC row and column; each bit says whether a coefficient lies above their median.
    /// </summary>
    private static ulong ComputePHashCore(VideoFrame frame, int redIndex, int blueIndex)
    {
        const int n = PHashSampleSize, k = PHashLowFreqSize;
        var grid = new double[n * n];
        SampleGrayscaleGrid(frame, redIndex, blueIndex, 0d, 0d, 1d, 1d, n, n, grid);

        // Rows first: rowDct[y, u] for u = 1..k.
        var rowDct = new double[n, k];
        for (int y = 0; y < n; y++)
            for (int u = 1; u <= k; u++)
            {
                double sum = 0;
                for (int x = 0; x < n; x++) sum += DctCosine[u, x] * grid[y * n + x];
                rowDct[y, u - 1] = sum;
            }

        var coefficients = new double[k * k];
        for (int v = 1; v <= k; v++)
            for (int u = 0; u < k; u++)
            {
                double sum = 0;
                for (int y = 0; y < n; y++) sum += DctCosine[v, y] * rowDct[y, u];
                coefficients[(v - 1) * k + u] = sum;
            }

        var sorted = (double[])coefficients.Clone();
        Array.Sort(sorted);
        double median = (sorted[k * k / 2 - 1] + sorted[k * k / 2]) / 2;
        ulong hash = 0;
        for (int bit = 0; bit < coefficients.Length; bit++)
            if (coefficients[bit] > median) hash |= 1UL << bit;
        return hash;
    }
}
