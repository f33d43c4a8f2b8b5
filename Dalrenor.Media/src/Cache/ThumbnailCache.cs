using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dalrenor.Media.Cache;

/// <summary>
/// Disk cache of frame thumbnails (JPEG, a given height) for the media library, the generation
/// composer and the timeline's filmstrips. Entries are keyed by the source file's identity (path,
/// size, last write time), the frame time and the height, so an edited source gets new entries.
/// </summary>
public sealed class ThumbnailCache
{
    public const string SubdirectoryName = "thumbnails";
    private const string Extension = ".jpg";
    private readonly DiskCache _cache;

    public ThumbnailCache(MediaCachePaths paths, long maxTotalBytes = DiskCache.DefaultMaxTotalBytes, TimeSpan? handoutGrace = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _cache = new DiskCache(Path.Combine(paths.Root, SubdirectoryName), maxTotalBytes, handoutGrace);
    }

    /// <summary>Returns the cached thumbnail's path, extracting the frame with FFmpeg on a miss.</summary>
    public Task<string> GetOrCreateAsync(string mediaPath, double seconds, int height, CancellationToken cancellationToken = default)
    {
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        return _cache.GetOrCreateAsync(KeyFor(mediaPath, seconds, height), Extension,
            (target, token) => ExtractAsync(mediaPath, seconds, height, target, token), cancellationToken);
    }

    /// <summary>Looks up a thumbnail already made for this frame and height; never extracts.</summary>
    public bool TryGet(string mediaPath, double seconds, int height, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrEmpty(mediaPath) || !File.Exists(mediaPath)) return false;
        return _cache.TryGet(KeyFor(mediaPath, seconds, height), Extension, out path);
    }

    private static string KeyFor(string mediaPath, double seconds, int height)
    {
        var info = new FileInfo(mediaPath);
        var identity = string.Join('|', info.FullName, info.Exists ? info.Length : 0L,
            info.Exists ? info.LastWriteTimeUtc.Ticks : 0L,
            Math.Round(seconds * 1000).ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture));
        // 40 hex digits: not the 32-digit stem that DiskCache purges as an older format.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..40];
    }

    private static async Task ExtractAsync(string mediaPath, double seconds, int height, string target, CancellationToken cancellationToken)
    {
        if (!File.Exists(mediaPath)) throw new FileNotFoundException("Media file not found.", mediaPath);
        var pi = new ProcessStartInfo
        {
            FileName = FFmpegResolver.GetFFmpegPath(),
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        pi.ArgumentList.Add("-y");
        if (FfmpegPlaybackDecoder.ShouldEmitInputSeek(seconds, out var seek))
        {
            pi.ArgumentList.Add("-ss");
            pi.ArgumentList.Add(seek);
        }
        foreach (var arg in new[] { "-i", mediaPath, "-frames:v", "1", "-vf", $"scale=-2:{height}", "-f", "image2", "-c:v", "mjpeg", target })
            pi.ArgumentList.Add(arg);

        using var process = Process.Start(pi) ?? throw new InvalidOperationException("Failed to start FFmpeg for a thumbnail.");
        using var cancellation = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg thumbnail failed (exit {process.ExitCode}): {stderr[..Math.Min(stderr.Length, 300)]}");
    }
}
