using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Audio;

/// <summary>
/// Per-media cache of <see cref="BeatAnalysis"/> results. Each media gets its own
/// small JSON file, keyed by source <c>(size, last-write-time)</c>, so the same
/// source always maps to the same analysis file.
/// </summary>
public sealed class BeatStore
{
    /// <summary>The cache subdirectory name for beat analyses.</summary>
    public const string CacheSubdirectoryName = "BeatAnalysis";

    private const string FileSuffix = "_beats.json";

    private readonly IBeatDetector? _detector;
    private readonly string _cacheDirectory;
    /// <summary>
    /// The three maps are all keyed by mediaRef with ordinal comparison, so refs differing only in
    /// case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, BeatAnalysis> _analyses = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the size_mtime tag each cached analysis was produced for; DetectAsync compares it with
    /// the file's current tag to tell whether the source changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _fileTags = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task<BeatAnalysis>> _tasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises only the check-then-start of in-flight tasks; the analysis and tag maps are
    /// updated without it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Initialises a cache backed by <paramref name="cacheDirectory"/>.
    /// </summary>
    /// <param name="cacheDirectory">Directory holding the per-media analysis files.</param>
    /// <param name="detector">
    /// Optional default detector for <see cref="DetectAsync"/>.
    /// <c>null</c> leaves the store query-only.
    /// </param>
    public BeatStore(string cacheDirectory, IBeatDetector? detector = null)
    {
        if (string.IsNullOrEmpty(cacheDirectory))
        {
            throw new ArgumentException("Cache directory cannot be null or empty.", nameof(cacheDirectory));
        }

        _cacheDirectory = cacheDirectory;
        _detector = detector;
    }

    /// <summary>Directory holding per-media analysis files.</summary>
    public string CacheDirectory => _cacheDirectory;

    /// <summary>
    /// Returns the cached analysis for <paramref name="mediaRef"/>, or <c>null</c> if
    /// none is cached in memory.
    /// </summary>
    public BeatAnalysis? GetAnalysis(string mediaRef)
    {
        if (string.IsNullOrEmpty(mediaRef))
        {
            return null;
        }

        return _analyses.TryGetValue(mediaRef, out BeatAnalysis? analysis)
            ? analysis
            : null;
    }

    /// <summary>
    /// Populates the cache for <paramref name="mediaRef"/> from its on-disk
    /// analysis file for <paramref name="mediaPath"/>, so a later
    /// <see cref="GetAnalysis(string)"/> can see it. Returns the cached or
    /// hydrated analysis, or null if nothing is cached on disk (or the file
    /// isn't valid JSON).
    /// </summary>
    public BeatAnalysis? Hydrate(string? mediaPath, string? mediaRef)
    {
        if (string.IsNullOrEmpty(mediaPath) || string.IsNullOrEmpty(mediaRef))
        {
            return null;
        }

        if (_analyses.TryGetValue(mediaRef, out BeatAnalysis? cached))
        {
            return cached;
        }

        BeatAnalysis? loaded = LoadFromDisk(mediaPath, mediaRef);
        if (loaded is null)
        {
            return null;
        }

        // Throws FileNotFoundException if the media vanished after LoadFromDisk found its analysis
        // file.
        string tag = SizeMtimeTag(mediaPath);
        _analyses[mediaRef] = loaded;
        _fileTags[mediaRef] = tag;
        return loaded;
    }

    /// <summary>
    /// Reads the analysis for a media from disk (no detector, no cache).
    /// Returns <c>null</c> if nothing has been written for this
    /// <c>(size, mtime)</c> tag, or if the file is invalid JSON.
    /// </summary>
    public BeatAnalysis? LoadFromDisk(string mediaPath, string mediaRef)
    {
        if (string.IsNullOrEmpty(mediaPath) || string.IsNullOrEmpty(mediaRef) || !File.Exists(mediaPath))
        {
            return null;
        }

        // The file name embeds the current size and mtime, so after the source changes this path
        // simply does not exist and the stale analysis is never read.
        string analysisPath = AnalysisPath(mediaPath, mediaRef);
        if (!File.Exists(analysisPath))
        {
            return null;
        }

        try
        {
            string json = File.ReadAllText(analysisPath);
            // The literal JSON null deserializes to null, which callers treat the same as a
            // missing file.
            return JsonSerializer.Deserialize<BeatAnalysis>(json, JsonOptions.ForProject);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Persists <paramref name="analysis"/> to disk under the current source tag
    /// and updates the in-memory cache. <see cref="DetectAsync"/> routes through
    /// here.
    /// </summary>
    public void Store(string mediaPath, string mediaRef, BeatAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        if (string.IsNullOrEmpty(mediaPath))
        {
            throw new ArgumentException("Media path cannot be null or empty.", nameof(mediaPath));
        }

        if (string.IsNullOrEmpty(mediaRef))
        {
            throw new ArgumentException("Media ref cannot be null or empty.", nameof(mediaRef));
        }

        // A fresh store retires any same-mediaRef file a previous (differently
        // tagged) source left behind, so switching media under one ref never
        // serves the old analysis from disk.
        string tag = SizeMtimeTag(mediaPath);
        // Computes the tag a second time; if the media is modified between the two calls the file
        // name and the cached tag can disagree.
        string filePath = AnalysisPath(mediaPath, mediaRef);
        Directory.CreateDirectory(_cacheDirectory);

        // Runs before the write so the file being written is excluded by exact path, and only
        // older tags for this ref are deleted.
        RemoveStaleCaches(mediaRef, filePath);

        string json = JsonSerializer.Serialize(analysis, JsonOptions.ForProject);
        File.WriteAllText(filePath, json);

        _analyses[mediaRef] = analysis;
        _fileTags[mediaRef] = tag;
    }

    /// <summary>
    /// Runs detection for a media, or returns the cached analysis if this exact
    /// source (size and mtime) has already been analysed (unless
    /// <paramref name="force"/> is set). Concurrent calls with the same
    /// <paramref name="mediaRef"/> share one in-flight task.
    /// </summary>
    public Task<BeatAnalysis> DetectAsync(
        string mediaPath,
        string mediaRef,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(mediaPath))
        {
            throw new ArgumentException("Media path cannot be null or empty.", nameof(mediaPath));
        }

        if (string.IsNullOrEmpty(mediaRef))
        {
            throw new ArgumentException("Media ref cannot be null or empty.", nameof(mediaRef));
        }

        if (_detector is null)
        {
            throw new InvalidOperationException(
                "BeatStore was created without an IBeatDetector.");
        }

        // A missing media file yields an empty tag, which never matches a stored tag, so the
        // memory cache is bypassed; LoadFromDisk then returns null and detection is attempted.
        string currentTag = File.Exists(mediaPath) ? SizeMtimeTag(mediaPath) : string.Empty;
        if (!force)
        {
            if (_analyses.TryGetValue(mediaRef, out BeatAnalysis? cached)
                && _fileTags.TryGetValue(mediaRef, out string? cachedTag)
                && cachedTag == currentTag)
            {
                return Task.FromResult(cached);
            }

            // A disk hit is adopted only when the file's name carries the current tag, so it is
            // known fresh.
            BeatAnalysis? fromDisk = LoadFromDisk(mediaPath, mediaRef);
            if (fromDisk is not null)
            {
                _analyses[mediaRef] = fromDisk;
                _fileTags[mediaRef] = currentTag;
                return Task.FromResult(fromDisk);
            }
        }

        lock (_gate)
        {
            // A forced call never joins an existing task and replaces it in _tasks, so two
            // detections for one ref can run at once.
            if (!force && _tasks.TryGetValue(mediaRef, out Task<BeatAnalysis>? inFlight)
                && !inFlight.IsCompleted)
            {
                return inFlight.WaitAsync(cancellationToken);
            }

            IBeatDetector detector = _detector;
            Task<BeatAnalysis> task = Task.Run(
                async () =>
                {
                    try
                    {
                        // The shared detection is not tied to any single caller's token; each
                        // caller's token only ends that caller's wait.
                        BeatAnalysis result = await detector
                            .DetectAsync(mediaPath, CancellationToken.None)
                            .ConfigureAwait(false);
                        Store(mediaPath, mediaRef, result);
                        return result;
                    }
                    finally
                    {
                        // Removes by key, so a task that finishes after a forced replacement also
                        // removes the newer task's entry.
                        _tasks.TryRemove(mediaRef, out _);
                    }
                },
                CancellationToken.None);

            // Task.Run may already be running the body; if it finishes before this assignment, the
            // entry points at a completed task, which the IsCompleted check above skips.
            _tasks[mediaRef] = task;
            return task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Drops the cached analysis for <paramref name="mediaRef"/> and any in-flight
    /// task ref.
    /// </summary>
    public void Invalidate(string mediaRef)
    {
        if (string.IsNullOrEmpty(mediaRef))
        {
            return;
        }

        _analyses.TryRemove(mediaRef, out BeatAnalysis? _);
        _fileTags.TryRemove(mediaRef, out string? _);
        // Only forgets the in-flight task; it keeps running and its Store will repopulate the
        // cache when it completes.
        _tasks.TryRemove(mediaRef, out Task<BeatAnalysis>? _);
    }

    /// <summary>Drops every cached beat analysis in memory.</summary>
    public void Reset()
    {
        _analyses.Clear();
        _fileTags.Clear();
        _tasks.Clear();
    }

    /// <summary>
    /// Path on disk for the beat-analysis file of <paramref name="mediaRef"/>, at
    /// the source's current (size, mtime) tag.
    /// </summary>
    public string AnalysisPath(string mediaPath, string mediaRef)
    {
        string tag = SizeMtimeTag(mediaPath);
        string fileName = mediaRef + "_" + tag + FileSuffix;
        return Path.Combine(_cacheDirectory, fileName);
    }

    /// <summary>
    /// Returns the <c>"size_mtime"</c> tag for a media path, with the last-write
    /// time expressed as Unix epoch seconds.
    /// </summary>
    public static string SizeMtimeTag(string path)
    {
        FileInfo info = new(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Media file not found.", path);
        }

        // Second resolution means two writes within the same second at the same size produce the
        // same tag and reuse the old analysis.
        long mtimeSeconds = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{info.Length}_{mtimeSeconds}");
    }

    private void RemoveStaleCaches(string mediaRef, string keeping)
    {
        if (!Directory.Exists(_cacheDirectory))
        {
            return;
        }

        // A file belongs to this ref only when the text between the prefix and the suffix is
        // exactly a size_mtime tag, so files of "a_b" are not matched for "a".
        string prefix = mediaRef + "_";
        string[] candidates;
        try
        {
            // Only IOException is handled here; an access failure while listing propagates to
            // Store.
            candidates = Directory.GetFiles(_cacheDirectory);
        }
        catch (IOException)
        {
            return;
        }

        foreach (string candidate in candidates)
        {
            string name = Path.GetFileName(candidate);
            if (!name.StartsWith(prefix, StringComparison.Ordinal)
                || !name.EndsWith(FileSuffix, StringComparison.Ordinal)
                || name.Length < prefix.Length + FileSuffix.Length
                || !IsTag(name.Substring(prefix.Length, name.Length - prefix.Length - FileSuffix.Length)))
            {
                continue;
            }

            if (string.Equals(candidate, keeping, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                File.Delete(candidate);
            }
            catch (IOException)
            {
                // A transient lock or race — leave it; the next successful Store retires it.
            }
            catch (UnauthorizedAccessException)
            {
                // Same rationale as IOException above.
            }
        }
    }

    private static bool IsTag(string text)
    {
        string[] parts = text.Split('_');
        return parts.Length == 2 && parts.All(p => p.Length > 0 && p.All(char.IsDigit));
    }
}
