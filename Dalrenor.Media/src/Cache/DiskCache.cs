using System.Diagnostics;

namespace Dalrenor.Media.Cache;

/// <summary>
/// Size-bounded LRU disk cache for generated content (proxies, thumbnails,
/// waveforms, rendered frames). Entries are immutable and content-keyed, so the
/// cache never invalidates: different source/settings produce a different key.
///
/// Crash safety: generators write to a unique temp path and the result is
/// published with an atomic rename. A temp file is never returned as a hit.
///
/// Concurrency: GetOrCreate creates temps with a unique name and publishes with
/// rename-if-absent, so concurrent calls for the same key both succeed and the
/// winner's file becomes the hit; the loser discards its temp. Eviction after a
/// publish never deletes the just-published path.
///
/// Recency: <see cref="TryGet"/>, <see cref="Rent"/> and GetOrCreate hits touch the
/// file's last-write time as the LRU recency signal.
/// </summary>
public sealed class DiskCache
{
    /// <summary>Default total byte budget (2 GiB), evicted least-recently-used.</summary>
    public const long DefaultMaxTotalBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Directory-format marker: the key format version stamped into every cache root
    /// (<c>.cache-format</c>). When a directory's marker is missing or differs,
    /// <see cref="EnsureDirectory"/> purges that directory's obsolete entries (and only
    /// those) once, atomically replacing the marker.
    /// </summary>
    public const string FormatMarkerFileName = ".cache-format";

    /// <summary>Sibling advisory-lock file serializing a directory's format-marker migration across processes (see <see cref="EnsureFormat"/>).</summary>
    public const string FormatLockFileName = ".cache-format.lock";

    /// <summary>
    /// A temp file's name always contains this marker. That keeps temps out of the obsolete-entry
    /// purge and out of any key's final path.
    /// </summary>
    private const string TempMarker = ".writing-";
    private const int FormatLockWaitMs = 10_000;
    // Win32: sharing violation (another process holds our lock file open) and lock
    // violation (the range lock taken on it). The low HResult word carries the Win32 code.
    private const int ErrorSharingViolation = 0x20, ErrorLockViolation = 0x21;

    /// <summary>Default pin grace for cached files handed out as playable paths.</summary>
    public static readonly TimeSpan DefaultHandoutGrace = TimeSpan.FromSeconds(30);

    // Directories whose format marker this process has verified or successfully
    // applied; later opens fast-path past the file I/O. Keyed by full path on the
    // directory's own comparison semantics.
    private static readonly object FormatGate = new();
    // Serializes taking a pin for a hand-out with eviction's pin check and delete.
    private static readonly object EvictGate = new();
    /// <summary>
    /// Shared across instances, so every DiskCache on the same directory in this process skips the
    /// marker I/O once any one of them has settled it.
    /// </summary>
    private static readonly HashSet<string> FormatEnsuredDirectories = new(PathComparer);

    private readonly long _handoutGraceMs;
    private readonly string _keyFormatVersion;
    private bool _formatEnsured;

    /// <param name="directoryPath">Cache root directory (created lazily).</param>
    /// <param name="maxTotalBytes">Byte budget; LRU eviction keeps the sum at or below this.</param>
    /// <param name="handoutGrace">
    /// Pin grace applied when a cached file is handed out as a playable path
    /// (<see cref="TryGet"/> and GetOrCreate), so a playback-start rebind can reopen it.
    /// Defaults to <see cref="DefaultHandoutGrace"/>; <see cref="Rent"/> and lease
    /// acquisition hold a lease instead of granting grace.
    /// </param>
    public DiskCache(string directoryPath, long maxTotalBytes = DefaultMaxTotalBytes, TimeSpan? handoutGrace = null, string? keyFormatVersion = null)
    {
        if (string.IsNullOrEmpty(directoryPath)) throw new ArgumentException("Directory path cannot be null or empty.", nameof(directoryPath));
        if (maxTotalBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxTotalBytes), "Byte budget must be positive.");
        var grace = handoutGrace ?? DefaultHandoutGrace;
        if (grace < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(handoutGrace), "Handout grace cannot be negative.");

        DirectoryPath = directoryPath;
        MaxTotalBytes = maxTotalBytes;
        // Stored as milliseconds because CachePins compares grace deadlines against
        // Environment.TickCount64.
        _handoutGraceMs = (long)grace.TotalMilliseconds;
        // When no version is given, "2" is used. This string is compared ordinally with the
        // trimmed marker contents.
        _keyFormatVersion = keyFormatVersion ?? "2";
    }

    public string DirectoryPath { get; }

    public long MaxTotalBytes { get; }

    /// <summary>How long a freshly handed-out file is protected from eviction (<see cref="TryGet"/>/GetOrCreate).</summary>
    public TimeSpan HandoutGrace => TimeSpan.FromMilliseconds(_handoutGraceMs);

    /// <summary>The on-disk path for a key. The key must already be a safe file stem.</summary>
    public string PathForKey(string key, string extension)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key cannot be null or empty.", nameof(key));
        return Path.Combine(DirectoryPath, key + NormalizeExtension(extension));
    }

    /// <summary>Creates the cache directory and atomically applies/migrates its format marker if not already done this process.</summary>
    public void EnsureDirectory() => EnsureFormat();

    /// <summary>Looks up a cached entry. Never creates. A hit is touched and pinned with the handout grace.</summary>
    public bool TryGet(string key, string extension, out string path)
    {
        EnsureFormat();
        path = PathForKey(key, extension);
        // A miss pins nothing. Only an existing file is touched and given grace.
        lock (EvictGate)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            CachePins.Grace(path, _handoutGraceMs);
        }
        Touch(path);
        return true;
    }

    /// <summary>
    /// Rents a cached entry by key, or returns null on a miss (never generates).
    /// The returned lease is already held: the caller must dispose it once the
    /// file is no longer read.
    /// </summary>
    public CacheLease? Rent(string key, string extension)
    {
        EnsureFormat();
        var path = PathForKey(key, extension);
        // The lease is taken before the existence check. A file that exists at the check is
        // therefore already pinned, and eviction cannot delete it between the check and the
        // return.
        CacheLease lease;
        lock (EvictGate)
        {
            lease = new CacheLease(path);
        }
        if (!File.Exists(path))
        {
            lease.Dispose();
            return null;
        }
        Touch(path);
        return lease;
    }

    /// <summary>
    /// Returns the cached entry, generating it on a miss. The generator writes the
    /// full content to the path it is handed; the entry is published with an atomic
    /// rename only if the generator succeeds, and the generator's temp file is
    /// deleted otherwise. The published path is pinned with grace before this returns.
    /// </summary>
    public async Task<string> GetOrCreateAsync(string key, string extension, Func<string, CancellationToken, Task> generator, CancellationToken cancellationToken = default)
        => (await GetOrCreateCoreAsync(key, extension, generator, grace: true, cancellationToken).ConfigureAwait(false)).Path;

    /// <summary>
    /// As <see cref="GetOrCreateAsync"/>, but returns the entry already leased (no grace
    /// needed): the caller must dispose the result once the file is no longer read.
    /// </summary>
    public async Task<CacheLease> GetOrCreateLeaseAsync(string key, string extension, Func<string, CancellationToken, Task> generator, CancellationToken cancellationToken = default)
        => await GetOrCreateCoreAsync(key, extension, generator, grace: false, cancellationToken).ConfigureAwait(false);

    private async Task<CacheLease> GetOrCreateCoreAsync(string key, string extension, Func<string, CancellationToken, Task> generator, bool grace, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(generator);
        EnsureFormat();

        var finalPath = PathForKey(key, extension);
        // A hit never runs the generator. Eviction also runs only after a publish, never on a hit.
        CacheLease hit;
        lock (EvictGate)
        {
            hit = Hold(finalPath, grace);
        }
        if (File.Exists(finalPath))
        {
            Touch(finalPath);
            return hit;
        }
        hit.Dispose();

        Directory.CreateDirectory(DirectoryPath);
        // The GUID makes every attempt's temp name unique, so concurrent generators for one key
        // never write the same file.
        var tempPath = Path.Combine(DirectoryPath, key + TempMarker + Guid.NewGuid().ToString("N") + NormalizeExtension(extension));
        try
        {
            await generator(tempPath, cancellationToken).ConfigureAwait(false);
            if (!File.Exists(tempPath))
            {
                throw new InvalidOperationException($"Cache generator did not produce a file at '{tempPath}'.");
            }

            try
            {
                // Rename-if-absent: publish only if no other caller published first.
                // A file already there is byte-equivalent (content-keyed), so losing
                // the race is success and the loser's temp is discarded in the finally.
                File.Move(tempPath, finalPath);
            }
            catch (IOException) when (File.Exists(finalPath))
            {
            }
        }
        finally
        {
            // Runs on success too. After a successful move the temp is already gone, so this
            // removes only a loser's or a failed generator's file.
            TryDelete(tempPath);
        }

        // The path is pinned before eviction runs, and eviction also skips it explicitly, so this
        // call's own result cannot be evicted.
        var lease = Hold(finalPath, grace);
        EvictCore(protectedPath: finalPath);
        return lease;
    }

    private CacheLease Hold(string path, bool grace)
        => grace ? CacheLease.Graced(path, _handoutGraceMs) : new CacheLease(path);

    /// <summary>Sum of regular-file sizes in the cache directory (temp files included).</summary>
    public long CurrentSizeBytes()
    {
        // Temp files count toward the size, so in-progress generations press against the budget.
        long total = 0;
        foreach (var file in EnumerateFilesSafe())
        {
            try { total += file.Length; } catch (IOException) { }
        }
        return total;
    }

    /// <summary>
    /// Evicts least-recently-used entries (oldest last-write time first) until the
    /// total size is within the budget. Pinned files are never evicted. Returns
    /// the number of entries evicted.
    /// </summary>
    public int Evict() => EvictCore(protectedPath: null);

    /// <summary>Removes every cache entry (pinned files included; an entry still open by a playback process may survive deletion).</summary>
    public void Clear()
    {
        foreach (var file in EnumerateFilesSafe())
        {
            TryDelete(file.FullName);
        }
    }

    /// <summary>
    /// Removes every file under <paramref name="root"/>, then the emptied subdirectories
    /// and the root itself. Unlike <see cref="Clear"/> this covers whole cache trees
    /// (<see cref="CacheTreeClearResult"/> reports what was removed and what survived).
    /// </summary>
    public static CacheTreeClearResult ClearTree(string root)
    {
        if (string.IsNullOrEmpty(root)) throw new ArgumentException("Root cannot be null or empty.", nameof(root));
        if (!Directory.Exists(root))
        {
            return CacheTreeClearResult.Missing;
        }

        var files = new List<string>();
        var directories = new List<string>();
        CollectTree(root, files, directories);

        long bytes = 0;
        var deleted = 0;
        var failed = 0;
        foreach (var file in files)
        {
            long length = 0;
            try { length = new FileInfo(file).Length; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (TryDeleteFile(file))
            {
                bytes += length;
                deleted++;
            }
            else if (File.Exists(file))
            {
                failed++;
            }
        }

        // Deletes the deepest paths first, since a child's path is longer than its parent's, which
        // lets each non-recursive delete find its directory already empty. The root is left for
        // last.
        foreach (var directory in directories.Where(d => !string.Equals(d, root, PathComparison)).OrderByDescending(d => d.Length))
        {
            TryDeleteDirectory(directory);
        }

        var directoriesRemoved = TryDeleteDirectory(root);
        return new CacheTreeClearResult(bytes, deleted, failed, true, directoriesRemoved);
    }

    private int EvictCore(string? protectedPath)
    {
        var files = EnumerateFilesSafe().ToList();
        long total = 0;
        foreach (var file in files)
        {
            try { total += file.Length; } catch (IOException) { }
        }
        // Sizes are summed once up front. After that, the running total is reduced only by
        // successful deletes.
        if (total <= MaxTotalBytes) return 0;

        var evicted = 0;
        var protectedFull = protectedPath is { } applied ? CanonicalPinPath(applied) : null;
        // Files whose write time cannot be read sort as oldest, so they are tried first.
        foreach (var file in files.OrderBy(SafeLastWriteUtc))
        {
            if (total <= MaxTotalBytes) break;
            // Comparing canonical paths lets a spelling difference such as a trailing separator
            // still match the protected file.
            if (protectedFull != null && PathComparer.Equals(CanonicalPinPath(file.FullName), protectedFull)) continue;
            try
            {
                var length = file.Length;
                lock (EvictGate)
                {
                    if (CachePins.IsPinned(file.FullName)) continue;
                    file.Delete();
                }
                total -= length;
                evicted++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return evicted;
    }

    // ---- Directory format version ----

    private void EnsureFormat()
    {
        // Tick-count deadline immune to system clock changes. Bounded so a busy
        // directory degrades the wait instead of hanging callers.
        var deadline = Environment.TickCount64 + FormatLockWaitMs;
        // Returns without settling once the deadline passes, so callers go ahead after about 10 s
        // even if another process still holds the lock.
        while (!TryEnsureFormatOnce())
        {
            if (Environment.TickCount64 >= deadline)
            {
                return;
            }
            Thread.Sleep(1);
        }
    }

    // True when settled: verified, applied, or legacy-tolerated. False when another
    // process currently holds the directory's format lock to apply/migrate the
    // marker, so the cache key could otherwise briefly derive from an old marker.
    internal bool TryEnsureFormatOnce()
    {
        // This per-instance flag avoids both the global lock and path canonicalization after the
        // first success.
        if (_formatEnsured)
        {
            return true;
        }
        var directory = CanonicalDirectoryPath(DirectoryPath);
        lock (FormatGate)
        {
            if (FormatEnsuredDirectories.Contains(directory))
            {
                _formatEnsured = true;
                return true;
            }
        }

        // File I/O happens outside FormatGate, so a slow migration does not block other
        // directories in this process.
        if (!TryApplyFormat())
        {
            return false;
        }

        lock (FormatGate)
        {
            FormatEnsuredDirectories.Add(directory);
        }
        _formatEnsured = true;
        return true;
    }

    /// <summary>
    /// Drops the process-wide record only. Instances that already set _formatEnsured are not reset.
    /// </summary>
    internal static void ForgetEnsuredDirectory(string directoryPath)
    {
        lock (FormatGate)
        {
            FormatEnsuredDirectories.Remove(CanonicalDirectoryPath(directoryPath));
        }
    }

    // The marker's advisory lock: an open handle with FileShare.None whose
    // acquisition fails while any other process still holds the file. DeleteOnClose
    // removes our sibling sentinel with the handle; a surviving sentinel from a killed
    // process reopens cleanly, its held lock dead with its owner. Creates the directory
    // first; a sharing violation yields null, other open failures propagate.
    internal static FileStream? TryAcquireFormatLock(string directoryPath)
    {
        var directory = CanonicalDirectoryPath(directoryPath);
        Directory.CreateDirectory(directory);
        return TryOpenFormatLock(Path.Combine(directory, FormatLockFileName));
    }

    private static FileStream? TryOpenFormatLock(string lockPath)
    {
        try
        {
            // FileShare.None makes the open itself the lock. The buffer size of 1 keeps it to a
            // plain handle, since nothing is ever written to it.
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && IsSharingViolation(ex))
        {
            return null;
        }
    }

    private static bool IsSharingViolation(Exception ex)
    {
        // Only the low 16 bits are compared, e.g. an HResult of 0x80070020 gives 0x20.
        var code = ex.HResult & 0xFFFF;
        return code is ErrorSharingViolation or ErrorLockViolation;
    }

    private bool TryApplyFormat()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
        }
        catch (IOException)
        {
            // A file squatting the cache path: unusable but not lock-protectable.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }

        // If the directory exists but the lock file itself cannot be created
        // (permissions, quota), the migration proceeds unlocked.
        FileStream? lockStream;
        try
        {
            lockStream = TryOpenFormatLock(Path.Combine(CanonicalDirectoryPath(DirectoryPath), FormatLockFileName));
        }
        catch (IOException)
        {
            // An unlocked migration is still reported as settled, so the directory is recorded as
            // ensured.
            ApplyFormatBody();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            ApplyFormatBody();
            return true;
        }

        if (lockStream is null)
        {
            // Another process holds the lock, possibly mid-migration with the stale
            // marker this call must not read yet; the caller retries.
            return false;
        }

        try
        {
            ApplyFormatBody();
            return true;
        }
        finally
        {
            // Disposing closes the handle, which releases the lock and deletes the sentinel
            // through DeleteOnClose.
            lockStream.Dispose();
        }
    }

    private void ApplyFormatBody()
    {
        var markerPath = Path.Combine(DirectoryPath, FormatMarkerFileName);
        try
        {
            string? existing = null;
            var unreadable = false;
            try
            {
                if (File.Exists(markerPath))
                {
                    existing = File.ReadAllText(markerPath).Trim();
                }
            }
            catch (IOException)
            {
                // An unreadable marker skips the migration: deleting unprotected
                // siblings on that basis could destroy data when the marker is
                // merely locked or transiently unreadable.
                unreadable = true;
            }
            catch (UnauthorizedAccessException)
            {
                unreadable = true;
            }
            if (unreadable)
            {
                return;
            }
            // An exact match, after trimming, is a no-op. Any other content, including a missing
            // marker, triggers the purge.
            if (string.Equals(existing, _keyFormatVersion, StringComparison.Ordinal))
            {
                return;
            }

            foreach (var file in EnumerateFilesSafe().ToList())
            {
                // Pinned entries survive the purge, so a file a player is reading is never deleted
                // by migration.
                if (IsObsoleteCacheEntryName(file.Name) && !CachePins.IsPinned(file.FullName))
                {
                    TryDelete(file.FullName);
                }
            }

            // The marker is written only after the purge. A crash between the two leaves the old
            // marker in place, and the purge reruns next time.
            PublishMarker(markerPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void PublishMarker(string markerPath)
    {
        // A unique temp name next to the marker, so concurrent publishers never clash before the
        // atomic rename.
        var temp = markerPath + TempMarker + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, _keyFormatVersion);
            // Atomic replace: every other version finds a missing or mismatched
            // marker; this version finds only its own.
            File.Move(temp, markerPath, overwrite: true);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    // True only for old-format persistent entries: <32 hex digits> with no extension
    // or an alphanumeric extension. Markers, temps, and other siblings are left untouched.
    internal static bool IsObsoleteCacheEntryName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Contains(TempMarker, StringComparison.Ordinal)
            || string.Equals(fileName, FormatMarkerFileName, PathComparison)
            || string.Equals(fileName, FormatLockFileName, PathComparison))
        {
            return false;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Only a stem of exactly 32 hex digits matches, e.g.
        // "0123456789abcdef0123456789ABCDEF.mp4". A bare trailing dot is rejected.
        if (stem.Length is not 32)
        {
            return false;
        }
        foreach (var c in stem)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        var extension = Path.GetExtension(fileName);
        if (extension.Length == 0)
        {
            return true;
        }
        if (extension.Length == 1)
        {
            return false;
        }
        for (var i = 1; i < extension.Length; i++)
        {
            if (!char.IsAsciiLetterOrDigit(extension[i]))
            {
                return false;
            }
        }
        return true;
    }

    internal static string CanonicalPinPath(string path) => TrimTrailingSeparators(FullPathOrSelf(path));

    internal static string CanonicalDirectoryPath(string path) => CanonicalPinPath(path);

    // ---- internals ----

    private IEnumerable<FileInfo> EnumerateFilesSafe()
    {
        // Without a directory there are no files, so eviction and sizing see an empty cache.
        var directory = new DirectoryInfo(DirectoryPath);
        if (!directory.Exists)
        {
            return Array.Empty<FileInfo>();
        }
        try
        {
            // Enumeration is lazy, so errors thrown later during iteration are not caught here.
            return directory.EnumerateFiles().Where(f =>
                !string.Equals(f.Name, FormatMarkerFileName, PathComparison)
                && !string.Equals(f.Name, FormatLockFileName, PathComparison));
        }
        catch (DirectoryNotFoundException)
        {
            return Array.Empty<FileInfo>();
        }
    }

    private static DateTime SafeLastWriteUtc(FileInfo file)
    {
        try { return file.LastWriteTimeUtc; }
        catch (IOException) { return DateTime.MinValue; }
    }

    private static void Touch(string path)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void CollectTree(string directory, List<string> files, List<string> directories)
    {
        directories.Add(directory);
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                files.Add(file);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        try
        {
            foreach (var sub in Directory.EnumerateDirectories(directory))
            {
                CollectTree(sub, files, directories);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string FullPathOrSelf(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    private static string TrimTrailingSeparators(string full)
    {
        var root = Path.GetPathRoot(full);
        // A root such as "/" or "C:\" keeps its separator. Trimming it would change which path is
        // meant.
        if (string.IsNullOrEmpty(root) || string.Equals(full, root, PathComparison))
        {
            return full;
        }
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static void TryDelete(string path) => TryDeleteFile(path);

    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // Reports success by the file's absence, so a file already gone counts as deleted.
        return !File.Exists(path);
    }

    private static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: false);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return !Directory.Exists(path);
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return string.Empty;
        return extension[0] == '.' ? extension : "." + extension;
    }

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    internal static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}

/// <summary>
/// A handed-out cache path. Holding the lease marks the file non-evictable so
/// eviction cannot delete it out from under a playback process. Touching the
/// file marks it most-recently-used; eviction deletes only unpinned files, in
/// oldest-last-write order, until the byte budget holds.
/// </summary>
public sealed class CacheLease : IDisposable
{
    /// <summary>
    /// 0 means a lease is held and 1 means it is released. The Exchange makes Release run at most
    /// once even when Dispose races.
    /// </summary>
    private int _released;

    internal CacheLease(string path)
    {
        Path = path;
        CachePins.Acquire(path);
    }

    /// <summary>
    /// A lease whose safety is carried by pin grace alone (GetOrCreate hits and
    /// publishes): disposal is a no-op, and the grace applied until the playback
    /// process claims the path keeps it from eviction meanwhile.
    /// </summary>
    private CacheLease(string path, bool grace)
    {
        Path = path;
        // Starts already released, because no lease was acquired, so Dispose never decrements
        // another holder's count.
        _released = 1;
    }

    public string Path { get; }

    /// <summary>A hit/published-entry result: grace protects the handout, and disposal is a no-op.</summary>
    internal static CacheLease Graced(string path, long graceMs)
    {
        CachePins.Grace(path, graceMs);
        return new CacheLease(path, grace: false);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            CachePins.Release(Path);
        }
    }
}

/// <summary>
/// Process-wide eviction-pin table. Keyed by canonical path on one directory
/// comparer so the protection regime cannot diverge by spelling. Two protection families:
///   - Lease: held while a playback process has the handed-out path open.
///   - Grace: a short window granted when a path is handed out as a playable URL, so
///     a player/renderer rebind that opens the file stays protected until it claims it.
/// A file is pinned while it has any lease, or while its grace has not expired.
/// </summary>
internal static class CachePins
{
    // Dead entries are dropped on release and lookup; a full scan for lapsed
    // grace entries runs only once the table grows past this count (bursts of
    // graced handouts such as render segments or thumbnails).
    private const int PruneAboveCount = 1024;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Pin> Entries = new(DiskCache.PathComparer);

    private sealed class Pin
    {
        public int Leases;
        public long GraceUntilMs;
    }

    public static void Acquire(string path)
    {
        lock (Gate)
        {
            // Leases are counted, so several renters of one path each keep it pinned until the
            // last one releases.
            GetOrAdd(Key(path)).Leases++;
        }
    }

    public static void Release(string path)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(Key(path), out var pin))
            {
                return;
            }
            if (pin.Leases > 0)
            {
                pin.Leases--;
            }
            // Dead entries are removed outright (a dead pin protects nothing);
            // Prune passes collect whatever else lapses.
            if (IsDead(pin))
            {
                Entries.Remove(Key(path));
            }
        }
    }

    /// <summary>Grants or extends grace on a path being handed out as a playable URL.</summary>
    public static void Grace(string path, long graceMs)
    {
        // Zero or negative grace returns before any entry is added to the table.
        if (graceMs <= 0) return; // zero grace never pins; do not mint dead entries
        var until = Environment.TickCount64 + graceMs;
        lock (Gate)
        {
            var pin = GetOrAdd(Key(path));
            // Grace only ever extends. A shorter later handout never cuts an existing window
            // short.
            if (until > pin.GraceUntilMs)
            {
                pin.GraceUntilMs = until;
            }
            // The prune runs inside the lock, at most once per graced handout after the table
            // passes 1024 entries.
            if (Entries.Count > PruneAboveCount)
            {
                Prune();
            }
        }
    }

    // Canonical key ignores trailing separators, so spellings of the same path
    // share one pin.
    public static bool IsPinned(string path)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(Key(path), out var pin))
            {
                return false;
            }
            if (IsDead(pin))
            {
                Entries.Remove(Key(path));
                return false;
            }
            return true;
        }
    }

    private static string Key(string path) => DiskCache.CanonicalPinPath(path);

    private static Pin GetOrAdd(string path)
    {
        if (!Entries.TryGetValue(path, out var pin))
        {
            pin = new Pin();
            Entries[path] = pin;
        }
        return pin;
    }

    private static void Prune()
    {
        foreach (var dead in Entries.Where(e => IsDead(e.Value)).Select(e => e.Key).ToList())
        {
            Entries.Remove(dead);
        }
    }

    /// <summary>
    /// An entry is dead once it has no leases and its grace deadline is not later than now.
    /// </summary>
    private static bool IsDead(Pin pin) => pin.Leases <= 0 && pin.GraceUntilMs <= Environment.TickCount64;
}
