/*
 * Records timestamped events into fixed parallel arrays only when the trace variable is set. Mark
 * appends one event under a lock, and Flush writes all buffered events to a file and empties the
 * buffer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Dalrenor.Core.IO;

namespace Dalrenor.App.Controls;

/// <summary>
/// Stopwatch timeline: set DALRENOR_TIMELINE_TRACE to a file path to record a
/// pre-allocated buffer of raw Stopwatch.GetTimestamp() ticks (no per-push
/// allocation), written out by Flush.
/// </summary>
internal static class TimelineTrace
{
    internal static readonly string? TracePath = EnvCompat.Get("DALRENOR_TIMELINE_TRACE");
    internal static bool On => TracePath != null;
    private const int Capacity = 524288;
    /// <summary>
    /// When tracing is off, the four arrays are empty, so no memory is reserved; when on, index _n
    /// is shared across all four.
    /// </summary>
    private static readonly long[] Ts = On ? new long[Capacity] : Array.Empty<long>();
    private static readonly string[] Ev = On ? new string[Capacity] : Array.Empty<string>();
    private static readonly long[] A = On ? new long[Capacity] : Array.Empty<long>();
    private static readonly long[] B = On ? new long[Capacity] : Array.Empty<long>();
    private static readonly object Gate = new();
    private static int _n;

    public static void Mark(string evt, long a = 0, long b = 0)
    {
        if (!On) return;
        // The timestamp is read before taking the lock, so time spent waiting on the lock is not
        // counted in it.
        var t = Stopwatch.GetTimestamp();
        lock (Gate)
        {
            // Once full, further events are dropped until Flush resets _n.
            if (_n >= Capacity) return;
            Ts[_n] = t;
            Ev[_n] = evt;
            A[_n] = a;
            B[_n] = b;
            _n++;
        }
    }

    public static void Flush(string path)
    {
        if (!On) return;
        var sb = new StringBuilder();
        lock (Gate)
        {
            // The frequency header lets ticks convert to seconds: ticks divided by freq.
            sb.Append("freq ").Append(Stopwatch.Frequency.ToString(CultureInfo.InvariantCulture)).Append('\n');
            for (var i = 0; i < _n; i++)
                sb.Append(Ts[i].ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(Ev[i]).Append(' ')
                  .Append(A[i].ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(B[i].ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The file is written after the lock is released, so Mark is not blocked by disk I/O.
            _n = 0;
        }
        File.WriteAllText(path, sb.ToString());
    }
}
