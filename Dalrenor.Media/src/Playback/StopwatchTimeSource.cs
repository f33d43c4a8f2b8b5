/*
 * Supplies monotonic elapsed seconds from a stopwatch started when the instance is created.
 */
using System.Diagnostics;

namespace Dalrenor.Media.Playback;

public sealed class StopwatchTimeSource : ITimeSource
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;
}
