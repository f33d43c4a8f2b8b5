using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dalrenor.Media.Cache;

/// <summary>
/// Disk cache of preview proxies: a source video re-encoded (H.264, no audio, short GOP for quick seeks) so its
/// longer side is at most a preview size. Entries are keyed by the source file's identity (path, size, last write
/// time) and that size, so an edited source or another preview size gets its own proxy.
/// </summary>
public sealed class ProxyCache
{
    public const string SubdirectoryName = "proxies";
    private const string Extension = ".mp4";
    private readonly DiskCache _cache;

    public ProxyCache(MediaCachePaths paths, string? subdirectory = null, long maxTotalBytes = DiskCache.DefaultMaxTotalBytes, TimeSpan? handoutGrace = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _cache = new DiskCache(Path.Combine(paths.Root, subdirectory ?? SubdirectoryName), maxTotalBytes, handoutGrace);
    }

    /// <summary>Looks up a proxy already made for this source and size; never encodes.</summary>
    public bool TryGet(string sourcePath, int maxDimension, out string proxyPath)
    {
        proxyPath = string.Empty;
        return File.Exists(sourcePath) && _cache.TryGet(KeyFor(sourcePath, maxDimension), Extension, out proxyPath);
    }

    /// <summary>Returns the proxy's path, encoding it with FFmpeg on a miss.</summary>
    public Task<string> GetOrCreateAsync(string sourcePath, int maxDimension, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDimension, 2);
        return _cache.GetOrCreateAsync(KeyFor(sourcePath, maxDimension), Extension,
            (target, token) => EncodeAsync(sourcePath, maxDimension, target, token), cancellationToken);
    }

    private static string KeyFor(string sourcePath, int maxDimension)
    {
        var info = new FileInfo(sourcePath);
        var identity = string.Join('|', info.FullName, info.Exists ? info.Length : 0L,
            info.Exists ? info.LastWriteTimeUtc.Ticks : 0L, maxDimension.ToString(CultureInfo.InvariantCulture));
        // 40 hex digits, like the thumbnails: not the 32-digit stem that DiskCache purges as an older format.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..40];
    }

    private static async Task EncodeAsync(string sourcePath, int maxDimension, string target, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Media file not found.", sourcePath);
        var pi = new ProcessStartInfo
        {
            FileName = FFmpegResolver.GetFFmpegPath(),
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var scale = $"scale=w={maxDimension}:h={maxDimension}:force_original_aspect_ratio=decrease:force_divisible_by=2";
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-y", "-i", sourcePath, "-an", "-vf", scale,
                     "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-g", "15", "-pix_fmt", "yuv420p", "-f", "mp4", target })
            pi.ArgumentList.Add(arg);

        using var process = Process.Start(pi) ?? throw new InvalidOperationException("Failed to start FFmpeg for a proxy.");
        using var cancellation = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg proxy encode failed (exit {process.ExitCode}): {stderr[..Math.Min(stderr.Length, 300)]}");
    }
}
