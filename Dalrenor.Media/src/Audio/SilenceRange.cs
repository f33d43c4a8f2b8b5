/*
 * Span in seconds; Duration is negative if End precedes Start.
 */
namespace Dalrenor.Media.Audio;

public sealed record SilenceRange(double Start, double End)
{
    public double Start { get; init; } = Start;
    public double End { get; init; } = End;
    public double Duration => End - Start;
}
