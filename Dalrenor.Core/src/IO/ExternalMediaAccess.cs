using System.Collections.Concurrent;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.IO;

/// <summary>
/// One medium outside the document's own access: the captured path spelling and the canonical
/// target it resolved to when captured. An empty <see cref="Target"/> means the file did not exist
/// then, so whatever lands there later is new rather than changed.
/// </summary>
public sealed record ExternalMediaGrant([property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path, [property: System.Text.Json.Serialization.JsonPropertyName("target")] string Target);

/// <summary>
/// Why a medium cannot be read. A fixed vocabulary rather than a string, so a consumer decides
/// from the value.
/// </summary>
public enum ExternalMediaConcern
{
    None,
    NetworkLocation,
    DevicePath,
    NotAFullPath,
    TypeMismatch,

    /// <summary>A grant exists but what the path reaches changed afterwards (a file was created
    /// where there was none, or a link now points elsewhere).</summary>
    TargetChanged,
}

/// <summary>One medium the editor refused, described for a confirmation rather than for a log.</summary>
public sealed record BlockedExternalMedia(
    string MediaRef,
    string Name,
    ClipType Type,
    string Path,
    string FileName,
    ExternalMediaConcern Concern,
    /// <summary>
    /// Where the path now resolves when its target changed after the grant; null when nothing is
    /// known.
    /// </summary>
    string? NowLeadsTo = null)
{
    /// <summary>Whether a remedy exists. Derived so it cannot disagree with <see cref="Concern"/>.</summary>
    public bool CanAllow => Concern is ExternalMediaConcern.None or ExternalMediaConcern.NetworkLocation or ExternalMediaConcern.TargetChanged;
}

/// <summary>
/// Read access to one document's outside media.
/// </summary>
/// <remarks>Thread-safe by construction, because loaders call <see cref="IsAllowed"/> from worker threads
/// while the player serves frames. The grant set is replaced atomically behind a snapshot; the
/// memoised lexical answers live in that same snapshot, so a stale entry can never be read against
/// a changed grant set.</remarks>
public sealed class ExternalMediaAccess
{
    /// <summary>
    /// One coherent view of the world. Publishing a new set of spellings replaces the whole
    /// snapshot and its memo in a single write, so reader threads can never pair one generation's
    /// answers with another's grants.
    /// </summary>
    private sealed class Snapshot(Dictionary<string, ExternalMediaGrant> grants)
    {
        /// <summary>
        /// Never mutated after publication; a writer copies it into a new snapshot instead.
        /// </summary>
        public Dictionary<string, ExternalMediaGrant> Grants { get; } = grants;

        /// <summary>Lexical membership, keyed by the caller's own spelling.</summary>
        public ConcurrentDictionary<string, bool> Lexical { get; } = new(StringComparer.Ordinal);
    }

    private readonly Func<string?> _packagePath;
    private readonly object _gate = new();

    // Replaced whole on every write, so every reader answers for one generation.
    private volatile Snapshot _snapshot;

    // Granted spellings whose target changed after the grant, with what they now reach (empty when
    // missing).
    private readonly ConcurrentDictionary<string, string> _changed = new(ExternalMediaGrants.PathComparer);

    /// <summary>
    /// Raised when a recorded target change appears, moves, or clears. Carries no payload, because
    /// "something changed" is all a re-read needs to know.
    /// </summary>
    public event EventHandler? StatesChanged;

    private ExternalMediaAccess(bool restricted, Func<string?> packagePath, IEnumerable<ExternalMediaGrant> grants)
    {
        IsRestricted = restricted;
        _packagePath = packagePath;
        var set = new Dictionary<string, ExternalMediaGrant>(ExternalMediaGrants.PathComparer);
        foreach (var grant in grants)
        {
            var normalized = Normalize(grant.Path);
            // Keys and stored paths both use the normalized spelling, so lookups from any spelling
            // of the same path meet; unapprovable spellings are dropped.
            if (normalized is not null) set[normalized] = grant with { Path = normalized };
        }

        _snapshot = new Snapshot(set);
    }

    /// <summary>Access to everything on disk.</summary>
    public static ExternalMediaAccess Unrestricted(Func<string?> packagePath) =>
        new(false, packagePath, []);

    /// <param name="packagePath">Where the document's package lives right now (it can be saved under another name).</param>
    public static ExternalMediaAccess Restricted(Func<string?> packagePath, IEnumerable<ExternalMediaGrant> grants) =>
        new(true, packagePath, grants);

    /// <summary>Whether reads outside the grants are refused.</summary>
    public bool IsRestricted { get; }

    /// <summary>The current grants.</summary>
    public IReadOnlyList<ExternalMediaGrant> Grants => [.. _snapshot.Grants.Values];

    /// <summary>
    /// Whether this spelling is granted; always true when unrestricted.
    /// </summary>
    public bool IsAllowed(string absolutePath)
    {
        if (!IsRestricted) return true;
        // Null is refused, not a crash.
        if (absolutePath is null) return false;
        var snapshot = _snapshot;
        // The memo sits in the snapshot read once here, so the answer and the grants it came from
        // share one generation.
        return snapshot.Lexical.GetOrAdd(absolutePath, static (path, grants) =>
        {
            var normalized = Normalize(path);
            return normalized is not null && grants.ContainsKey(normalized);
        }, snapshot.Grants);
    }

    /// <summary>
    /// What a path-bearing transfer may do with this exact string, after comparing canonical targets.
    /// </summary>
    public ExternalMediaState StateForTransfer(string absolutePath)
    {
        var normalized = Normalize(absolutePath);
        // Unknown or unapprovable spellings fall back to the restriction mode alone.
        if (normalized is null || !_snapshot.Grants.TryGetValue(normalized, out var grant))
        {
            return IsRestricted ? ExternalMediaState.NotAllowed : ExternalMediaState.Allowed;
        }

        if (string.IsNullOrEmpty(grant.Target))
        {
            // Captured when nothing was there: whatever lands later is new, not changed.
            if (File.Exists(normalized) && TryResolve(normalized) is { } landed)
            {
                // The file that appeared is adopted as the grant's target and persisted, so later
                // moves of it are reported as changes.
                Record(new[] { grant with { Target = landed } }, persist: true);
            }

            return ExternalMediaState.Allowed;
        }

        var target = TryResolve(normalized);
        // Targets compare with the same path comparer as grant keys, so case rules agree with
        // lookups.
        if (target is not null && ExternalMediaGrants.PathComparer.Equals(target, grant.Target))
        {
            // A medium that came back unchanged stops being reported as changed.
            if (_changed.TryRemove(normalized, out _)) StatesChanged?.Invoke(this, EventArgs.Empty);
            return ExternalMediaState.Allowed;
        }

        // A missing target is recorded as empty here too, so a file that appears later still
        // counts as a change.
        var observed = target ?? "";
        // The event fires only when the recorded target is new or differs, so repeated checks of
        // an unchanged situation stay quiet.
        if (!_changed.TryGetValue(normalized, out var previous)
            || !ExternalMediaGrants.PathComparer.Equals(previous, observed))
        {
            _changed[normalized] = observed;
            StatesChanged?.Invoke(this, EventArgs.Empty);
        }

        return ExternalMediaState.TargetChanged;
    }

    /// <summary>
    /// A grant for this exact path spelling, or null when the spelling is not approvable at all
    /// (not lexically absolute, or a device namespace).
    /// </summary>
    /// <remarks>A path with nothing there yet is captured with an empty target.</remarks>
    public static ExternalMediaGrant? CreateGrant(string absolutePath)
    {
        var normalized = Normalize(absolutePath);
        if (normalized is null) return null;
        // Missing paths are not resolved, which gives the empty target that marks something new
        // rather than changed.
        var target = File.Exists(normalized) || Directory.Exists(normalized) ? TryResolve(normalized) : null;
        return new ExternalMediaGrant(normalized, target ?? "");
    }

    /// <summary>Resolves an approved path using the same comparison transfer admission relies on.</summary>
    public static string? ResolveTarget(string absolutePath)
    {
        var normalized = Normalize(absolutePath);
        return normalized is null ? null : TryResolve(normalized);
    }

    /// <summary>Records grants a caller resolved off this thread.</summary>
    /// <remarks>Grant creation resolves every link in a medium's path, which on slow media is I/O no
    /// user interface thread should wait on; this is the one place the result is applied.</remarks>
    public int AllowPrepared(IEnumerable<ExternalMediaGrant> grants) =>
        Record(grants.Where(static g => g is not null && Normalize(g.Path) is not null)
            .Select(g => g with { Path = Normalize(g.Path)! }).ToList(), persist: true);

    /// <summary>Grants one medium, replacing any earlier grant for the same spelling.</summary>
    public bool Allow(string absolutePath) =>
        Allow([absolutePath]) == 1;

    /// <summary>
    /// Spellings that cannot be approved are skipped, so the count can be lower than the number of
    /// paths given.
    /// </summary>
    public int Allow(IEnumerable<string> absolutePaths) =>
        Record(absolutePaths
            .Select(CreateGrant)
            .Where(static g => g is not null)
            .Select(static g => g!)
            .ToList(), persist: true);

    /// <summary>Outside media in the manifest that are refused, or whose target changed after the grant.</summary>
    public IReadOnlyList<BlockedExternalMedia> Blocked(MediaManifest manifest)
    {
        // Unrestricted access with no recorded changes has nothing to report, so the manifest is
        // not scanned.
        if (!IsRestricted && _changed.IsEmpty) return [];
        var blocked = new List<BlockedExternalMedia>();
        foreach (var entry in manifest.Entries)
        {
            if (entry.Source is not MediaSource.ExternalSource external) continue;
            var path = external.AbsolutePath ?? "";
            // Refused media get a concern explaining why; only allowed media are then checked for
            // a changed target.
            if (!IsAllowed(path))
            {
                blocked.Add(new BlockedExternalMedia(entry.Id, entry.Name, entry.Type, path, FileNameOf(path), ConcernFor(entry.Type, path)));
                continue;
            }

            var normalized = Normalize(path);
            if (normalized is not null && _changed.TryGetValue(normalized, out var nowLeadsTo))
            {
                blocked.Add(new BlockedExternalMedia(entry.Id, entry.Name, entry.Type, path, FileNameOf(path),
                    ExternalMediaConcern.TargetChanged, string.IsNullOrEmpty(nowLeadsTo) ? null : nowLeadsTo));
            }
        }

        return blocked;
    }

    /// <summary>
    /// The one place the set is written, so the file on disk can never disagree with what is
    /// enforced, and so every memoised answer goes out with the snapshot it was derived from.
    /// </summary>
    private int Record(IReadOnlyList<ExternalMediaGrant> grants, bool persist)
    {
        string? packagePath;
        List<ExternalMediaGrant> resulting;
        int changed;
        lock (_gate)
        {
            var current = _snapshot.Grants;
            // Exact equality includes the target, so re-granting a path whose target moved counts
            // as a change.
            changed = grants.Count(grant =>
                !current.TryGetValue(grant.Path, out var existing) || !existing.Equals(grant));

            // Nothing new: keep the snapshot and its memo.
            if (changed == 0) return 0;

            var updated = new Dictionary<string, ExternalMediaGrant>(current, ExternalMediaGrants.PathComparer);
            foreach (var grant in grants) updated[grant.Path] = grant;
            // The package path is read under the lock so the file is written for the same
            // generation being published.
            packagePath = persist ? _packagePath() : null;
            resulting = [.. updated.Values];
            // The new snapshot starts with an empty memo, so no answer from the old grants
            // survives.
            _snapshot = new Snapshot(updated);
        }

        // Writing happens outside the lock to keep slow I/O from blocking readers and other
        // writers.
        if (packagePath is not null) ExternalMediaGrants.Write(packagePath, resulting);
        return changed;
    }

    /// <summary>Adopts the package's current path when the document is saved somewhere new.</summary>
    internal void PersistTo(string packagePath)
    {
        try
        {
            ExternalMediaGrants.Replace(packagePath, [.. _snapshot.Grants.Values]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Saving the project itself already succeeded; the grants file is best-effort.
        }
    }

    // The one definition of which spellings the grant model accepts.
    public static string? Normalize(string absolutePath)
    {
        // A path chosen on another desktop may not fit this one.
        if (string.IsNullOrWhiteSpace(absolutePath) || !Path.IsPathFullyQualified(absolutePath)) return null;
        // Device and local extended-length paths are outside the grant model entirely.
        if (IsDeviceNamespace(absolutePath)) return null;
        // Drive-relative and NTFS stream names are not ordinary media spellings: refuse any colon
        // past the drive.
        if (absolutePath.IndexOf(':', startIndex: 2) >= 0) return null;
        try
        {
            // Full-path expansion folds dot segments and separators, so different spellings of one
            // file share a key.
            return Path.GetFullPath(absolutePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed spellings are not approvable.
            return null;
        }
    }

    /// <summary>Why a path is refused.</summary>
    internal static ExternalMediaConcern ConcernFor(ClipType type, string path)
    {
        // This order matters: the reachability checks run before the type check, so a refused
        // spelling is never reported as a type mismatch.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return ExternalMediaConcern.NotAFullPath;
        // One definition of reachability rules the type check below too, so a claimed medium can
        // never present a concern that contradicts why it is refused.
        if (Normalize(path) is null) return ExternalMediaConcern.DevicePath;
        if (!MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(path), out var actual) || actual != type)
        {
            return ExternalMediaConcern.TypeMismatch;
        }

        return IsNetworkLocation(path) ? ExternalMediaConcern.NetworkLocation : ExternalMediaConcern.None;
    }

    /// <summary>Advice only, never a blocker.</summary>
    internal static bool IsNetworkLocation(string path)
    {
        // UNC paths in either separator form count as network without asking the system.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        // Drive type is only consulted for a Windows drive-letter spelling.
        if (!OperatingSystem.IsWindows() || path.Length < 3 || path[1] != ':') return false;
        try
        {
            return new DriveInfo(path[..1]).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // An unreadable drive is not reported as a network location.
            return false;
        }
    }

    // The device and extended-length namespaces, in either separator form.
    private static bool IsDeviceNamespace(string path) =>
        path.Length >= 4
        && path[0] is '/' or '\\'
        && path[1] is '/' or '\\'
        && path[2] is '.' or '?'
        && path[3] is '/' or '\\';

    // Last path component, accepting either separator.
    private static string FileNameOf(string path)
    {
        var slash = path.LastIndexOfAny(['\\', '/']);
        return slash < 0 ? path : path[(slash + 1)..];
    }

    private static string? TryResolve(string fullPath)
    {
        try
        {
            return PathContainment.Resolve(fullPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                              or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            // An unresolvable target counts as missing.
            return null;
        }
    }
}
