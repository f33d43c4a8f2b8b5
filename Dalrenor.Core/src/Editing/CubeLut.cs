// Parses the Adobe/Resolve ".cube" format into a normalized RGB lattice that
// can be sampled by either preview engine.

using System.Globalization;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Holds a lattice of RGB outputs already rescaled into 0..1, samples it trilinearly, and blends
/// the result with the input by intensity.
/// </summary>
public sealed class CubeLut
{
    /// <summary>
    /// Lattice points per axis; TryParse only produces values from 2 to 128.
    /// </summary>
    public int Dimension { get; }

    /// RGB triples in 0..1 output space, ordered red, green, then blue.
    public float[] Rgb { get; }

    /// <summary>
    /// The array is stored with no size check, while Get expects Dimension³ × 3 floats, as TryParse
    /// guarantees.
    /// </summary>
    public CubeLut(int dimension, float[] rgb)
    {
        Dimension = dimension;
        Rgb = rgb;
    }

    /// <summary>
    /// Returns null for a blank or missing path and for any exception during reading or parsing, so
    /// callers get either a LUT or null.
    /// </summary>
    public static CubeLut? TryLoadFile(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            return TryParse(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static CubeLut? TryParse(string text)
    {
        int dimension = 0;
        var domainMin = new[] { 0.0f, 0.0f, 0.0f };
        var domainMax = new[] { 1.0f, 1.0f, 1.0f };
        var values = new List<float>();

        // Trimming each line also drops a trailing '\r', so CRLF files parse the same way.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // A null separator splits on any whitespace, so tabs and runs of spaces both separate
            // tokens.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries |
                StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            switch (parts[0].ToUpperInvariant())
            {
                case "TITLE":
                    continue;
                // One-dimensional tables are rejected outright.
                case "LUT_1D_SIZE":
                    return null;
                case "LUT_3D_SIZE":
                    // The last token is the size, and a repeated keyword overwrites the earlier
                    // value. An unparseable size leaves dimension at 0, which the range check
                    // below rejects.
                    if (parts.Length >= 2 && int.TryParse(parts[^1], out int d))
                    {
                        dimension = d;
                    }

                    continue;
                case "DOMAIN_MIN":
                    // A bad domain line rejects the file, and a good one replaces the 0..1
                    // default.
                    if (!TryParseDomain(parts, out domainMin))
                    {
                        return null;
                    }

                    continue;
                case "DOMAIN_MAX":
                    if (!TryParseDomain(parts, out domainMax))
                    {
                        return null;
                    }

                    continue;
            }

            // Lines with fewer than three tokens, such as a keyword with one value, are skipped.
            // An unknown keyword with two or more values falls through and fails the float parse.
            if (parts.Length < 3)
            {
                continue;
            }

            // Only the first three tokens are read, using the invariant culture so the current
            // locale's decimal separator doesn't change parsing. Any non-numeric or non-finite
            // value rejects the whole file.
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ||
                !float.IsFinite(r) || !float.IsFinite(g) || !float.IsFinite(b))
            {
                return null;
            }

            values.Add(r);
            values.Add(g);
            values.Add(b);
        }

        // A 128 lattice already holds 128³ × 3 = 6,291,456 floats.
        if (dimension <= 1 || dimension > 128)
        {
            return null;
        }

        // The entry count must match exactly. For example, size 33 needs 33³ × 3 = 107,811 floats.
        int expected = dimension * dimension * dimension * 3;
        if (values.Count != expected)
        {
            return null;
        }

        if (domainMin.Length != 3 || domainMax.Length != 3)
        {
            return null;
        }

        for (int i = 0; i < 3; i++)
        {
            // Requiring max above min on each channel also keeps the range below positive, so the
            // division can't be by zero.
            if (domainMax[i] <= domainMin[i])
            {
                return null;
            }
        }

        for (int i = 0; i < values.Count; i++)
        {
            // Values alternate r, g, b, so i % 3 picks the channel's domain. Example: domain 0..2
            // turns 1.5 into 0.75, and anything outside the domain clamps to 0 or 1.
            int channel = i % 3;
            float range = domainMax[channel] - domainMin[channel];
            values[i] = Math.Clamp((values[i] - domainMin[channel]) / range, 0, 1);
        }

        return new CubeLut(dimension, values.ToArray());
    }

    /// <summary>
    /// Intensity 0 returns the input without sampling, and 1 takes the LUT output. Values in
    /// between mix linearly: input 0.2, mapped 0.6 and intensity 0.5 give 0.4.
    /// </summary>
    public void Apply(ref double red, ref double green, ref double blue, double intensity = 1)
    {
        intensity = Math.Clamp(intensity, 0, 1);
        if (intensity <= 0)
        {
            return;
        }

        Sample(red, green, blue, out var mapped_red, out var mapped_green, out var mapped_blue);
        if (intensity >= 1)
        {
            red = mapped_red;
            green = mapped_green;
            blue = mapped_blue;
            return;
        }

        red = red + (mapped_red - red) * intensity;
        green = green + (mapped_green - green) * intensity;
        blue = blue + (mapped_blue - blue) * intensity;
    }

    public void Sample(double r, double g, double b, out double or, out double og, out double ob)
    {
        // Linear blend from the first value toward the second by the fraction in the third.
        static double Lerp(double end, double env, double eog) => end + (env - end) * eog;

        int maxIndex = Dimension - 1;
        // Inputs are clamped to 0..1 and scaled to lattice coordinates. With Dimension 33, 0.5
        // becomes 16.0 with fraction 0.
        r = Math.Clamp(r, 0, 1) * maxIndex;
        g = Math.Clamp(g, 0, 1) * maxIndex;
        b = Math.Clamp(b, 0, 1) * maxIndex;

        int r0 = (int)Math.Floor(r);
        int g0 = (int)Math.Floor(g);
        int b0 = (int)Math.Floor(b);
        // Capping the upper index lets an input of exactly 1 reuse the last lattice point with
        // fraction 0 instead of reading past the edge.
        int r1 = Math.Min(r0 + 1, maxIndex);
        int g1 = Math.Min(g0 + 1, maxIndex);
        int b1 = Math.Min(b0 + 1, maxIndex);

        double fr = r - r0;
        double fg = g - g0;
        double fb = b - b0;

        // The eight corners of the lattice cell that contains the point.
        Get(r0, g0, b0, out var r000, out var g000, out var b000);
        Get(r1, g0, b0, out var r100, out var g100, out var b100);
        Get(r0, g1, b0, out var r010, out var g010, out var b010);
        Get(r1, g1, b0, out var r110, out var g110, out var b110);
        Get(r0, g0, b1, out var r001, out var g001, out var b001);
        Get(r1, g0, b1, out var r101, out var g101, out var b101);
        Get(r0, g1, b1, out var r011, out var g011, out var b011);
        Get(r1, g1, b1, out var r111, out var g111, out var b111);

        // Blends along red first, then green, then blue, reducing eight corners to four, then two,
        // then one value per channel.
        double rx0 = Lerp(r000, r100, fr);
        double gx0 = Lerp(g000, g100, fr);
        double bx0 = Lerp(b000, b100, fr);
        double rx1 = Lerp(r010, r110, fr);
        double gx1 = Lerp(g010, g110, fr);
        double bx1 = Lerp(b010, b110, fr);
        double rx2 = Lerp(r001, r101, fr);
        double gx2 = Lerp(g001, g101, fr);
        double bx2 = Lerp(b001, b101, fr);
        double rx3 = Lerp(r011, r111, fr);
        double gx3 = Lerp(g011, g111, fr);
        double bx3 = Lerp(b011, b111, fr);

        double ry0 = Lerp(rx0, rx1, fg);
        double gy0 = Lerp(gx0, gx1, fg);
        double by0 = Lerp(bx0, bx1, fg);
        double ry1 = Lerp(rx2, rx3, fg);
        double gy1 = Lerp(gx2, gx3, fg);
        double by1 = Lerp(bx2, bx3, fg);

        or = Lerp(ry0, ry1, fb);
        og = Lerp(gy0, gy1, fb);
        ob = Lerp(by0, by1, fb);
    }

    private void Get(int ri, int gi, int bi, out double r, out double g, out double b)
    {
        // Red varies fastest, then green, then blue, matching the row order TryParse reads.
        // Example with Dimension 2: (1,0,1) gives ((1·2+0)·2+1)·3 = offset 15.
        int offset = ((bi * Dimension + gi) * Dimension + ri) * 3;
        r = Rgb[offset];
        g = Rgb[offset + 1];
        b = Rgb[offset + 2];
    }

    /// <summary>
    /// Expects the keyword plus exactly three numbers. On failure domain is an empty array, and it
    /// is set to the parsed values only on success.
    /// </summary>
    private static bool TryParseDomain(string[] parts, out float[] domain)
    {
        domain = Array.Empty<float>();
        if (parts.Length != 4)
        {
            return false;
        }

        var values = new float[3];
        for (int i = 0; i < 3; i++)
        {
            if (!float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                !float.IsFinite(values[i]))
            {
                return false;
            }
        }

        domain = values;
        return true;
    }
}
