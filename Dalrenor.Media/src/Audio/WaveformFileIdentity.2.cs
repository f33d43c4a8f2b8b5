using System.IO;

namespace Dalrenor.Media.Audio;

/// <summary>
/// A path + length + mtime snapshot proving we sampled the audio as it is now,
/// not as it was.
/// </summary>
public readonly record struct WaveformFileIdentity(string FullPath, long Length, long MtimeTicks)
{
    /// <summary>Degraded identity for media that does not exist.</summary>
    public static WaveformFileIdentity Missing => new(string.Empty, 0, 0);

    public static WaveformFileIdentity Capture(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives Missing instead of an exception, and so does any failure while
            // reading file info.
            return info.Exists
                ? new WaveformFileIdentity(Path.GetFullPath(path), info.Length, info.LastWriteTimeUtc.Ticks)
                : Missing;
        }
        catch
        {
            return Missing;
        }
    }

    /// <summary>True when the file still has this identity — a changed length or
    /// mtime (or a different path) does not match.</summary>
    public bool Matches(string path)
    {
        var current = Capture(path);
        // A file that cannot be captured never matches, even against a Missing identity.
        return current != Missing
            && PathEquals(current.FullPath, FullPath)
            && current.Length == Length
            && current.MtimeTicks == MtimeTicks;
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and ordinally elsewhere.
    /// </summary>
    private static bool PathEquals(string a, string b) =>
        OperatingSystem.IsWindows()
            ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            : string.Equals(a, b, StringComparison.Ordinal);
}
