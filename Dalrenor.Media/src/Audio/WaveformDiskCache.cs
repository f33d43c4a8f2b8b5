/*
 * Stores a waveform envelope as a fixed 32-byte header followed by the raw float peaks, in a file
 * named from a hash of the media path. Save stamps the header with the media's current size and
 * last-write ticks. TryLoad rejects the file on any mismatch of magic, version, requested
 * peaks-per-second, media size, media timestamp or total length, so a changed source or a
 * different resolution leads to recomputing. Every I/O failure is swallowed: loads report false
 * and saves do nothing.
 */
using System.Security.Cryptography;
using System.Text;
using Dalrenor.Media.Cache;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Disk cache for waveform envelopes: one file per media path, valid only while the
/// media's size and last write time match what was stored.
/// </summary>
public sealed class WaveformDiskCache
{
    public const string SubdirectoryName = "waveforms";
    private const uint Magic = 0x574D4E54;
    private const int Version = 1;
    /// <summary>
    /// The header is magic (4), version (4), peaks per second (4), bucket count (4), media length
    /// (8) and media ticks (8), which sums to 32 bytes. Save and TryLoad must keep this same order.
    /// </summary>
    private const int HeaderBytes = 32;
    private readonly string _directory;

    public WaveformDiskCache(string? cacheRootDirectory = null)
    {
        var root = cacheRootDirectory ?? MediaCachePaths.Default.Root;
        _directory = Path.Combine(root, SubdirectoryName);
    }

    public string CacheDirectory => _directory;

    /// <summary>
    /// Returns false with a null envelope when the media is gone, no cache file exists, or any
    /// check fails. A file cached at one peaks-per-second rate never serves a request for another.
    /// </summary>
    public bool TryLoad(string mediaPath, int peaksPerSecond, out WaveformEnvelope? envelope)
    {
        envelope = null;
        try
        {
            var info = new FileInfo(mediaPath);
            if (!info.Exists)
            {
                return false;
            }

            var path = CachePathFor(mediaPath);
            if (!File.Exists(path))
            {
                return false;
            }

            using var handle = File.OpenRead(path);
            if (handle.Length < HeaderBytes)
            {
                return false;
            }

            using var reader = new BinaryReader(handle, Encoding.UTF8, leaveOpen: true);
            if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Version)
            {
                return false;
            }

            if (reader.ReadInt32() != peaksPerSecond)
            {
                return false;
            }

            var bucketCount = reader.ReadInt32();
            var length = reader.ReadInt64();
            var ticks = reader.ReadInt64();
            // A negative count, or one larger than the file itself, is rejected before it is
            // multiplied into a byte size below.
            if (bucketCount < 0 || bucketCount > handle.Length)
            {
                return false;
            }

            if (length != info.Length || ticks != info.LastWriteTimeUtc.Ticks)
            {
                return false;
            }

            // The file must be exactly the header plus four bytes per bucket; for example, 200
            // buckets means 832 bytes. Truncated or padded files count as a miss.
            if (handle.Length != HeaderBytes + (long)bucketCount * sizeof(float))
            {
                return false;
            }

            var peaks = new float[bucketCount];
            var peakBytes = reader.ReadBytes(bucketCount * sizeof(float));
            if (peakBytes.Length != bucketCount * sizeof(float))
            {
                return false;
            }

            Buffer.BlockCopy(peakBytes, 0, peaks, 0, peakBytes.Length);
            envelope = new WaveformEnvelope(peaks, peaksPerSecond);
            return true;
        }
        catch
        {
            envelope = null;
            return false;
        }
    }

    /// <summary>
    /// Writes to a ".tmp" sibling and moves it over the final name only after the writer is closed,
    /// so the cache file is replaced whole.
    /// </summary>
    public void Save(string mediaPath, WaveformEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        try
        {
            var info = new FileInfo(mediaPath);
            if (!info.Exists)
            {
                return;
            }

            Directory.CreateDirectory(_directory);
            var final = CachePathFor(mediaPath);
            var temp = final + ".tmp";
            using (var handle = File.Open(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(handle, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(envelope.PeaksPerSecond);
                writer.Write(envelope.Peaks.Length);
                writer.Write(info.Length);
                writer.Write(info.LastWriteTimeUtc.Ticks);
                var peakBytes = new byte[envelope.Peaks.Length * sizeof(float)];
                Buffer.BlockCopy(envelope.Peaks, 0, peakBytes, 0, peakBytes.Length);
                writer.Write(peakBytes);
            }

            File.Move(temp, final, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The name is the uppercase hex SHA-256 of the UTF-8 path string, so the same media reached
    /// through a differently spelled path gets its own entry.
    /// </summary>
    private string CachePathFor(string mediaPath)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(mediaPath));
        return Path.Combine(_directory, Convert.ToHexString(hash) + ".waveform");
    }
}
