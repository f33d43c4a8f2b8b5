namespace Dalrenor.Media.Compositing;

/// <summary>
/// Area (box) filtering for shrinking layers, shared by <see cref="CpuCompositor"/> and the GPU tables.
/// Weights are Q16 (65536 = 1.0); the GPU shader's AreaAxis/AreaWeight follow the same arithmetic.
/// </summary>
internal static class Minification
{
    public const int WeightScale = 1 << 16;

    /// <summary>One output sample's source taps along an axis: indices First..Last and their Q16 weights.</summary>
    public readonly struct Kernel
    {
        private readonly double _left;
        private readonly double _width;
        private readonly int _bilinearWeight;

        internal Kernel(int first, int last, double left, double width, int bilinearWeight)
        {
            First = first;
            Last = last;
            _left = left;
            _width = width;
            _bilinearWeight = bilinearWeight;
        }

        public int First { get; }
        public int Last { get; }

        public int Weight(int index)
        {
            if (_bilinearWeight >= 0)
                return First == Last ? WeightScale : index == First ? WeightScale - _bilinearWeight : _bilinearWeight;
            if (double.IsInfinity(_width))
                return First == Last ? WeightScale : index == First || index == Last ? WeightScale / 2 : 0;
            int previous = index == First ? 0 : Quantize((index - _left) / _width);
            int next = index == Last ? WeightScale : Quantize((index + 1 - _left) / _width);
            return next - previous;
        }
    }

    /// <summary>
    /// The box of <paramref name="width"/> source pixels centred on <paramref name="center"/> (source pixel units);
    /// a box no wider than one pixel is a bilinear pair.
    /// </summary>
    public static Kernel Axis(double center, double width, int extent)
    {
        if (width <= 1)
        {
            int raw = (int)Math.Floor(center - 0.5);
            int first = Math.Clamp(raw, 0, extent - 1);
            return new Kernel(first, Math.Min(first + 1, extent - 1), center - width / 2, width, Quantize(center - 0.5 - raw));
        }
        double left = center - width / 2;
        return new Kernel(
            (int)Math.Clamp(Math.Floor(left), 0, extent - 1),
            (int)Math.Clamp(Math.Ceiling(center + width / 2) - 1, 0, extent - 1),
            left, width, -1);
    }

    /// <summary>
    /// Whether an axis drawn from <paramref name="sourceExtent"/> pixels onto <paramref name="destinationExtent"/>
    /// canvas pixels (starting at <paramref name="destinationOrigin"/>) shrinks, so bilinear sampling would skip source pixels.
    /// </summary>
    public static bool NeedsArea(int sourceExtent, double destinationExtent, double destinationOrigin)
        => destinationExtent > 0 && sourceExtent > destinationExtent + 1e-6 && double.IsFinite(destinationOrigin);

    /// <summary>Whether a rotated layer shrinks along either of its own axes.</summary>
    public static bool NeedsRotatedArea(int sourceWidth, int sourceHeight, double destinationWidth, double destinationHeight)
        => NeedsArea(sourceWidth, destinationWidth, 0) || NeedsArea(sourceHeight, destinationHeight, 0);

    public static int Quantize(double value) => (int)Math.Clamp(value * WeightScale + 0.5, 0, WeightScale);
}
