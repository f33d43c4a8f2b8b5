/*
 * Keeps parsed .cube LUTs in a process-wide map keyed by path, ignoring case, and reuses an entry
 * only while the file's last-write time still matches. Files that are missing, fail to parse or
 * throw yield null and are not stored.
 */
using Dalrenor.Core.Editing;

namespace Dalrenor.Media.Effects;

/// <summary>Path + file-write-time keyed cache for .cube LUTs (avoids re-parsing per frame).</summary>
internal static class CubeLutCache
{
    private const int MaxEntries = 32;
    private static readonly object Gate = new();
    private static readonly System.Collections.Generic.Dictionary<string, (long LastWriteTicks, CubeLut Lut)> Map =
        new(StringComparer.OrdinalIgnoreCase);

    public static CubeLut? Get(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var writeTicks = File.GetLastWriteTimeUtc(path).Ticks;
            lock (Gate)
            {
                if (Map.TryGetValue(path, out var cached) && cached.LastWriteTicks == writeTicks)
                {
                    return cached.Lut;
                }
            }

            // Parsing runs outside the lock, so concurrent misses may each parse the file; the
            // last result written is the one kept.
            var parsed = CubeLut.TryLoadFile(path);
            if (parsed is null)
            {
                return null;
            }

            lock (Gate)
            {
                // At 32 entries, a new path clears the whole map rather than evicting a single
                // entry.
                if (Map.Count >= MaxEntries && !Map.ContainsKey(path))
                {
                    Map.Clear();
                }

                Map[path] = (writeTicks, parsed);
            }

            return parsed;
        }
        catch
        {
            return null;
        }
    }
}
