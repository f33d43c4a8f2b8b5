/*
 * Captures a file's absolute path, byte length and UTC last-write ticks. Matches captures the
 * given path again and requires all three to be equal, so a replaced file or missing path fails.
 */
namespace Dalrenor.Media.Audio;

/// <summary>
/// Snapshot of the full path, length and last write time of the file a waveform was built from,
/// so a same-path file replacement does not match. Files that are missing or unreadable
/// map to <see cref="Missing"/>.
/// </summary>
public readonly record struct WaveformFileIdentity(string FullPath, long Length, long MtimeTicks)
{
    private static bool PathEquals(string a, string b)
    {
        // Paths compare case-insensitively on Windows and exactly elsewhere.
        return OperatingSystem.IsWindows()
            ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            : string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>
    /// Empty path and zero values; used both for a missing file and after any failure.
    /// </summary>
    public static WaveformFileIdentity Missing => new("", 0L, 0L);

    public static WaveformFileIdentity Capture(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return Missing;
            }

            var full = Path.GetFullPath(path);
            var length = info.Length;
            var mtime = info.LastWriteTimeUtc.Ticks;
            return new WaveformFileIdentity(full, length, mtime);
        }
        catch
        {
            return Missing;
        }
    }

    public bool Matches(string path)
    {
        var snapshot = Capture(path);
        // The Missing check comes first, so an identity captured from a missing file never
        // matches, even when the file is still missing.
        return snapshot != Missing
            && PathEquals(snapshot.FullPath, FullPath)
            && snapshot.Length == Length
            && snapshot.MtimeTicks == MtimeTicks;
    }
}
