/*
 * Supplies elapsed time in seconds through one read-only double property.
 */
namespace Dalrenor.Media.Playback;

public interface ITimeSource
{
    double ElapsedSeconds { get; }
}
