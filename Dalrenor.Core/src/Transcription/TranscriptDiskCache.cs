using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// A per-user on-disk cache of transcripts, keyed by what the media IS.
///
/// A project's derived data — proxies, conforms — is rebuildable, so it travels
/// with the project. A transcript is the opposite: reproducing it means
/// reloading an ASR model and running inference for minutes. That is real spend,
/// and it should survive the user deleting a project. So it is kept by the user,
/// in their profile.
/// </summary>
public static class TranscriptDiskCache
{
    /// <summary>Root directory of the cache. Exposed for diagnostics.</summary>
    public static string RootDirectory
    {
        get
        {
            // The test override wins over the default-root override, and both win over the profile
            // location; whitespace-only values count as unset.
            if (!string.IsNullOrWhiteSpace(_rootOverride))
            {
                return _rootOverride;
            }

            if (!string.IsNullOrWhiteSpace(_defaultRootOverride))
            {
                return _defaultRootOverride;
            }

            return Path.Combine(UserDataRoots.LocalAppDataRoot, "transcripts");
        }
    }

    public static void SetRootForTests(string? rootDirectory) => _rootOverride = rootDirectory;

    public static void SetDefaultRootForTests(string? rootDirectory) => _defaultRootOverride = rootDirectory;

    private static string? _defaultRootOverride;

    private static string? _rootOverride;
    private static readonly object Gate = new();

    /// <summary>
    /// A stable key for one version of one file. Path + length + modified time,
    /// so a file that changed on disk misses here instead of serving a transcript
    /// that described its previous self.
    /// </summary>
    public static string KeyForPath(string mediaPath)
    {
        string full = Path.GetFullPath(mediaPath);
        var info = new FileInfo(full);
        // The unit separator keeps fields from running together, and lowercasing the path makes it
        // case-insensitive, matching the builder's comparers.
        string raw = string.Join('\u001f',
            full.ToLowerInvariant(),
            info.Exists ? info.Length : 0L,
            info.Exists ? info.LastWriteTimeUtc.Ticks : 0L);
        // The key is lowercase hex of SHA-256, 64 characters, which is safe as a file name on
        // every platform.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public static string PathForKey(string key) => Path.Combine(RootDirectory, key + ".json");

    /// <summary>
    /// Reads a cached transcript. A stale or corrupt entry is a miss (and is left
    /// to be overwritten) rather than an error: a transcript that can't be read is
    /// one transcript to regenerate, not a project that won't open.
    /// </summary>
    public static bool TryLoad(string mediaPath, out TranscriptionResult? result)
    {
        result = null;
        try
        {
            if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
            {
                return false;
            }

            string entry = PathForKey(KeyForPath(mediaPath));
            if (!File.Exists(entry))
            {
                return false;
            }

            byte[] bytes = File.ReadAllBytes(entry);
            result = JsonSerializer.Deserialize<TranscriptionResult>(
                JsonOptions.StripUtf8Bom(bytes), JsonOptions.ForProject);
            // A JSON document of literal null deserializes to null and is reported as a miss.
            return result is not null;
        }
        catch
        {
            return false;
        }
    }

    public static void Store(string mediaPath, TranscriptionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
        {
            return;
        }

        // The lock only serializes writers within this process; another process writing the same
        // key can still collide on the shared temp name.
        lock (Gate)
        {
            Directory.CreateDirectory(RootDirectory);
            string target = PathForKey(KeyForPath(mediaPath));
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions.ForProject);

            // Writing to a temp file and then moving it means a reader never sees a half-written
            // entry; a crash leaves at most a stray temp file.
            string temporary = target + ".tmp";
            File.WriteAllBytes(temporary, payload);
            File.Move(temporary, target, overwrite: true);
        }
    }

    public static bool HasCached(string mediaPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
            {
                return false;
            }

            // This only checks that an entry exists; a corrupt entry still counts as cached here
            // even though TryLoad would miss.
            return File.Exists(PathForKey(KeyForPath(mediaPath)));
        }
        catch
        {
            return false;
        }
    }
}
