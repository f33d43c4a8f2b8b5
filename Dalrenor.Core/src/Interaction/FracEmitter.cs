namespace Dalrenor.Core.Interaction;

/// <summary>
/// Whole-pixel quantizer for a synthesized pointer glide: a real pointer reports whole pixels, so
/// at a zoom below one pixel per frame it can only land on some frames. Emit gives the frame under
/// the whole pixel that a fractional position falls on.
/// </summary>
public sealed class FracEmitter
{
    public int Emit(double x, double pixelsPerFrame) =>
        (int)Math.Floor(Math.Floor(x) / Math.Max(pixelsPerFrame, 0.0001));
}
