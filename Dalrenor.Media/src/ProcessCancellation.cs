/*
 * Registers a token callback that kills a still-running process and its whole tree; disposing the
 * returned registration removes the callback.
 */
using System.Diagnostics;

namespace Dalrenor.Media;

/// <summary>Ends an ffmpeg/ffprobe process (and its children) when a token is cancelled.</summary>
public static class ProcessCancellation
{
    public static CancellationTokenRegistration KillOnCancellation(Process process, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(process);
        // The static lambda gets the process as state, so nothing is captured.
        return cancellationToken.Register(static state =>
        {
            try
            {
                var p = (Process)state!;
                if (!p.HasExited) p.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }, process);
    }
}
