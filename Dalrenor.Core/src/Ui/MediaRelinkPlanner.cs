/*
 * Finds candidate files for relinking offline manifest entries, with no UI code.
 * FindOfflineEntries collects offline manifest entries in manifest order, can move one focused
 * entry to the front, and attaches tier-1 suggestions from SuggestPackageMatches, which scores
 * unreferenced files under the package's media folder. PlanFolderRelink (tier 2) and MatchSiblings
 * match expected file names against a chosen folder tree or against the directory of one located
 * file. Every candidate is built by BuildCandidate and keyed by media id, and each directory walk
 * skips reparse points through IsRedirectedPath. An optional DimensionProbe supplies width and
 * height for video and image files, and any exception it throws is caught and the size left
 * unknown.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;
using static Dalrenor.Core.Models.MediaSource;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Pure tier-1/2/3 matching and validation logic for the re-link media queue (M-43). No UI, no Avalonia.
/// </summary>
public static class MediaRelinkPlanner
{
    /// <summary>
    /// One unreferenced file found under media/: its full path, its package-relative path with
    /// forward slashes, its lowercased extension, and the clip type derived from that extension.
    /// </summary>
    private sealed record PackageMediaFile(
        string FullPath,
        string RelativePath,
        string Extension,
        ClipType Type);

    /// <summary>
    /// Caller-supplied reader of pixel dimensions. It is called only for video and image entries,
    /// and every caller here catches its exceptions and treats the size as (null, null).
    /// </summary>
    public delegate (int? Width, int? Height) DimensionProbe(string filePath, ClipType type);

    /// <summary>
    /// Succeeds only when absolutePath lies strictly inside packagePath/media and the relative form
    /// resolves back to the same file through MediaResolver.ResolveProjectPath. Blank input, a path
    /// outside media/, a failed round trip or a listed path exception all return false with an
    /// empty relativePath.
    /// </summary>
    public static bool TryGetPackageMediaRelativePath(
        string packagePath,
        string absolutePath,
        out string relativePath)
    {
        // Set before any check, so every false return leaves the out value empty rather than
        // unassigned.
        relativePath = "";
        if (string.IsNullOrWhiteSpace(packagePath) || string.IsNullOrWhiteSpace(absolutePath))
        {
            return false;
        }

        try
        {
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagePath));
            var mediaRoot = Path.Combine(fullRoot, "media");
            var fullMedia = Path.GetFullPath(absolutePath);
            // Case-insensitive on Windows, whose file system usually ignores case; ordinal
            // elsewhere.
            var cmp = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // Appending the separator makes containment strict. With root "/p", "/p/media2/x.png"
            // fails because it does not start with "/p/media/", and the media folder itself fails
            // too.
            if (!fullMedia.StartsWith(mediaRoot + Path.DirectorySeparatorChar, cmp))
            {
                return false;
            }

            // Taken relative to the package root rather than to media/, so rel keeps the "media/"
            // prefix, such as "media/a/b.mp4". Backslashes become '/'.
            var rel = Path.GetRelativePath(fullRoot, fullMedia).Replace('\\', '/');
            var resolved = Dalrenor.Core.IO.MediaResolver.ResolveProjectPath(fullRoot, rel);
            // The round trip rejects any relative form the resolver refuses (null) or maps to a
            // different file. Only paths that resolve back to this exact file are accepted.
            if (resolved is null || !string.Equals(resolved, fullMedia, cmp))
            {
                return false;
            }

            relativePath = rel;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Missing manifest rows for the Missing Files queue, in manifest order,
    /// with <paramref name="focusMediaRef"/> forced to the head of the list when provided. Includes
    /// cached tier-1 suggestions computed in the same pass so the Relink gate can render without
    /// rescanning.
    /// </summary>
    public static IReadOnlyList<OfflineMediaEntry> FindOfflineEntries(
        ProjectSession session,
        string? focusMediaRef = null,
        DimensionProbe? dimensionProbe = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Maps media id to the clips that use it; only the count is used, for usedCount.
        var usage = MediaLibraryQuery.BuildTimelineUsageMap(session);
        var ranked = new List<(Dalrenor.Core.Models.MediaManifestEntry Entry, bool AlreadyReported)>();
        // ranked keeps manifest order and carries the alreadyReported flag from IsEntryOffline
        // through unchanged.
        foreach (var e in session.Manifest.Entries)
        {
            if (MediaLibraryQuery.IsEntryOffline(session, e, out _, out var alreadyReported))
            {
                ranked.Add((e, alreadyReported));
            }
        }

        // With no offline entries, the package media scan for suggestions is skipped entirely.
        if (ranked.Count == 0)
        {
            return Array.Empty<OfflineMediaEntry>();
        }

        if (!string.IsNullOrWhiteSpace(focusMediaRef))
        {
            var focusIdx = ranked.FindIndex(x => string.Equals(x.Entry.Id, focusMediaRef, StringComparison.Ordinal));
            // Index 0 is already at the head, and -1 (id not offline or unknown) leaves the order
            // alone. Example: ranked [A, B, C] with focus C becomes [C, A, B].
            if (focusIdx > 0)
            {
                var pick = ranked[focusIdx];
                ranked.RemoveAt(focusIdx);
                ranked.Insert(0, pick);
            }
        }

        // Suggestions for all offline entries are computed in one pass, so each package file is
        // offered to at most one entry.
        var suggestions = SuggestPackageMatches(session, ranked.Select(x => x.Entry).ToList(), dimensionProbe);
        var result = new List<OfflineMediaEntry>(ranked.Count);
        foreach (var (entry, alreadyReported) in ranked)
        {
            // An entry that no timeline clip uses reports a count of 0.
            var usedCount = usage.TryGetValue(entry.Id, out var clips) ? clips.Count : 0;
            var (detail, expected, unsafeRef) = DescribeMissingSource(entry);
            // suggestion stays null when no tier-1 file was assigned to this entry.
            suggestions.TryGetValue(entry.Id, out var suggestion);

            // The display name falls back to the media id when the manifest name is blank.
            result.Add(new OfflineMediaEntry(
                entry.Id,
                string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name,
                entry.Type,
                detail,
                expected,
                unsafeRef,
                alreadyReported,
                usedCount,
                entry.SourceWidth,
                entry.SourceHeight,
                suggestion));
        }

        return result;
    }

    /// <summary>Tier-1: top name (and compatible type) matches under the project's <c>media/</c> folder.</summary>
    public static Dictionary<string, RelinkCandidate> SuggestPackageMatches(
        ProjectSession session,
        IReadOnlyList<Dalrenor.Core.Models.MediaManifestEntry> offlineEntries,
        DimensionProbe? dimensionProbe = null)
    {
        var suggestions = new Dictionary<string, RelinkCandidate>(StringComparer.Ordinal);
        // Without a package path there is no media folder to search.
        if (offlineEntries.Count == 0 || string.IsNullOrWhiteSpace(session.PackagePath))
        {
            return suggestions;
        }

        var packageFiles = EnumerateUnreferencedPackageMedia(session);
        if (packageFiles.Count == 0)
        {
            return suggestions;
        }

        // Holds the full paths already given to some entry; case sensitivity follows the OS.
        var claimed = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        var scored = new List<(int Score, Dalrenor.Core.Models.MediaManifestEntry Entry, PackageMediaFile File,
            int? ProbeWidth, int? ProbeHeight, string Reason)>();
        // Caches probe results per file, because each file is scored against every offline entry
        // of its type. A failed probe is cached as (null, null) as well, so it is not retried.
        var dimensionByPath = new Dictionary<string, (int? Width, int? Height)>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (var entry in offlineEntries)
        {
            // Empty when the source kind has no path, which turns off the extension bonus below.
            var expected = Path.GetExtension(ExpectedFileNameFor(entry));
            // Counts every candidate file of the entry's type, not only those still unclaimed. A
            // value of 1 earns the sole-file bonus.
            var sameTypeCount = 0;
            foreach (var pair in packageFiles)
            {
                if (pair.Type == entry.Type)
                {
                    sameTypeCount++;
                }
            }

            foreach (var file in packageFiles)
            {
                if (file.Type != entry.Type)
                {
                    continue;
                }

                var score = 10;
                var reasons = new List<string>();

                var sameExtension = !string.IsNullOrEmpty(expected)
                    && string.Equals(file.Extension, expected, StringComparison.OrdinalIgnoreCase);
                if (sameExtension)
                {
                    score += 20;
                }

                if (entry.Source is ProjectSource)
                {
                    score += 15;
                }

                (int? Width, int? Height) probed = (null, null);
                // Only video and image entries are probed; other types keep (null, null).
                if (dimensionProbe is not null && entry.Type is ClipType.video or ClipType.image)
                {
                    if (!dimensionByPath.TryGetValue(file.FullPath, out probed))
                    {
                        try
                        {
                            probed = dimensionProbe(file.FullPath, entry.Type);
                        }
                        catch
                        {
                            probed = (null, null);
                        }

                        dimensionByPath[file.FullPath] = probed;
                    }
                }

                // All four values must be present and equal. A missing manifest size or a failed
                // probe means no size match.
                var dimensionsMatch = entry.SourceWidth is int ew
                    && entry.SourceHeight is int eh
                    && probed.Width is int pw
                    && probed.Height is int ph
                    && ew == pw
                    && eh == ph;
                // Exactly one of these branches adds a reason, so reasons is never empty at the
                // Add below.
                if (dimensionsMatch)
                {
                    score += 40;
                    reasons.Add("same type and size as the missing file");
                }
                else if (sameTypeCount == 1)
                {
                    score += 25;
                    reasons.Add("unreferenced file of the same type in the project folder");
                }
                else if (sameExtension)
                {
                    reasons.Add($"same {file.Extension.TrimStart('.').ToUpperInvariant()} type in the project folder");
                }
                else
                {
                    reasons.Add("unreferenced compatible file in the project folder");
                }

                // Compared case-insensitively. The name reason is inserted first so it becomes the
                // displayed reason, ahead of the size or type reason.
                if (string.Equals(Path.GetFileName(file.FullPath), ExpectedFileNameFor(entry), StringComparison.OrdinalIgnoreCase))
                {
                    score += 100;
                    reasons.Insert(0, "same file name in the project folder");
                }

                // Only the first reason travels with the pair and becomes the candidate's reason
                // text.
                scored.Add((score, entry, file, probed.Width, probed.Height, reasons[0]));
            }
        }

        // Highest score first. Ties are broken by the package-relative path compared
        // case-insensitively, so "a.mp4" beats "b.mp4" at equal scores.
        scored.Sort((a, b) =>
        {
            var cmp = b.Score.CompareTo(a.Score);
            return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.File.RelativePath, b.File.RelativePath);
        });

        foreach (var item in scored)
        {
            // The ContainsKey test runs first. Because of that, a file is marked claimed only when
            // it is actually assigned, and an entry that already has a suggestion cannot reserve a
            // second file.
            if (suggestions.ContainsKey(item.Entry.Id) || !claimed.Add(item.File.FullPath))
            {
                continue;
            }

            // Carries the probe result for this exact entry–file pair into the candidate.
            suggestions[item.Entry.Id] = BuildCandidate(session.PackagePath, item.File.FullPath, item.File.Type,
                "suggested", item.Reason, item.ProbeWidth, item.ProbeHeight);
        }

        return suggestions;
    }

    /// <summary>Tier-2: recursive selected-folder name (and compatible type) matches.</summary>
    public static Dictionary<string, RelinkCandidate> PlanFolderRelink(
        string packagePath,
        IReadOnlyList<OfflineMediaEntry> offlineEntries,
        string folderPath,
        DimensionProbe? dimensionProbe = null)
    {
        var plan = new Dictionary<string, RelinkCandidate>(StringComparer.Ordinal);
        // A blank or missing folder gives an empty plan without walking anything.
        if (offlineEntries.Count == 0 || string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return plan;
        }

        var byName = BuildRecursiveFileIndex(folderPath);
        foreach (var entry in offlineEntries)
        {
            // Name lookup is case-insensitive. When several files share a name, the first one
            // found in the breadth-first walk is used.
            if (string.IsNullOrWhiteSpace(entry.ExpectedFileName)
                || !byName.TryGetValue(entry.ExpectedFileName!, out var fullPath)
                || !IsCompatibleFile(fullPath, entry.Type))
            {
                continue;
            }

            (int? Width, int? Height) dims = (null, null);
            // Probed once per matched entry; a throw leaves dims as (null, null).
            if (dimensionProbe is not null && entry.Type is ClipType.video or ClipType.image)
            {
                try
                {
                    dims = dimensionProbe(fullPath, entry.Type);
                }
                catch
                {
                    // Dimension probe is advisory only.
                }
            }

            plan[entry.MediaRef] = BuildCandidate(packagePath, fullPath, entry.Type, "folder",
                "matched by name in selected folder", dims.Width, dims.Height);
        }

        return plan;
    }

    /// <summary>
    /// True when <paramref name="fullPath"/> itself, or any ancestor directory already existing
    /// on disk, is a directory/file link/junction (M-56). Those point at storage the user never
    /// chose explicitly, so neither a live picker result pointing the same way nor auto-sibling
    /// matching through one may treat them as ordinary files. <paramref name="resolvedTarget"/>
    /// is the canonical target when the path itself is such a link; null when the redirect is
    /// only on an ancestor, or when the target can't be resolved.
    /// </summary>
    public static bool IsRedirectedPath(string fullPath, out string? resolvedTarget)
    {
        // Cleared first, so every false return and the blank-path return leave no target.
        resolvedTarget = null;
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            // A blank path counts as redirected, so callers skip it.
            return true;
        }

        try
        {
            var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
            // The path itself is a link or junction. It is always reported as redirected, whether
            // or not its target resolves.
            if ((File.GetAttributes(trimmed) & FileAttributes.ReparsePoint) != 0)
            {
                try
                {
                    resolvedTarget = PathContainment.Resolve(trimmed);
                }
                catch (Exception)
                {
                    // No determinable target (broken link, unreadable target): callers treat
                    // the path as redirected and fall back to plain path text.
                }

                return true;
            }

            // Compares the text path with PathContainment.Resolve's result. Any difference, such
            // as one coming from a redirected ancestor, reports a redirect and hands back the
            // resolved form in resolvedTarget.
            var resolved = Path.TrimEndingDirectorySeparator(PathContainment.Resolve(trimmed));
            if (!Dalrenor.Core.IO.ExternalMediaGrants.PathComparer.Equals(trimmed, resolved))
            {
                resolvedTarget = resolved;
                return true;
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return true;
        }
    }

    /// <summary>
    /// Given one located sibling on disk, match the remaining broken manifest entries' expected
    /// file names against that directory's regular files, ignoring anything on disk that only
    /// reaches that name through a link/junction (M-56). Name-only and extension-compatible, no
    /// contents or timestamp guessing. An entirely redirected directory (e.g. the user picked a
    /// link itself) yields no candidates.
    /// </summary>
    public static Dictionary<string, RelinkCandidate> MatchSiblings(
        string packagePath,
        IReadOnlyList<OfflineMediaEntry> stillMissing,
        string locatedFilePath,
        DimensionProbe? dimensionProbe = null)
    {
        // Keyed by MediaRef. Entries are matched independently, so several entries can map to the
        // same file.
        var plan = new Dictionary<string, RelinkCandidate>(StringComparer.Ordinal);
        var dir = Path.GetDirectoryName(locatedFilePath);
        if (stillMissing.Count == 0 || string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return plan;
        }

        // A redirected directory yields nothing, so no file inside it is considered.
        if (IsRedirectedPath(dir, out _))
        {
            return plan;
        }

        // Names are compared case-insensitively, and the first file seen with a given name is
        // kept.
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The enumeration is lazy, so IO errors can arise partway through the loop. Any such
            // error abandons the whole plan rather than returning partial matches.
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                if (IsRedirectedPath(path, out _))
                {
                    continue;
                }

                var name = Path.GetFileName(path);
                if (!byName.ContainsKey(name))
                {
                    byName[name] = path;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return plan;
        }

        foreach (var entry in stillMissing)
        {
            // Needs a non-blank expected name, a name hit, and an extension that maps to the
            // entry's ClipType.
            if (!string.IsNullOrWhiteSpace(entry.ExpectedFileName)
                && byName.TryGetValue(entry.ExpectedFileName!, out var fullPath)
                && IsCompatibleFile(fullPath, entry.Type))
            {
                (int? Width, int? Height) dims = (null, null);
                if (dimensionProbe is not null && entry.Type is ClipType.video or ClipType.image)
                {
                    try
                    {
                        dims = dimensionProbe(fullPath, entry.Type);
                    }
                    catch
                    {
                        // Dimension probe is advisory only.
                    }
                }

                plan[entry.MediaRef] = BuildCandidate(packagePath, fullPath, entry.Type, "sibling",
                    "found beside located file", dims.Width, dims.Height);
            }
        }

        return plan;
    }

    /// <summary>
    /// Normalizes to a full path and fills RelativePath only when the file round-trips under the
    /// package's media/ folder. File size is best-effort and stays 0 when it cannot be read. The
    /// display name drops the extension but falls back to the whole name when nothing remains:
    /// ".mov" strips to "" and so displays as ".mov".
    /// </summary>
    public static RelinkCandidate BuildCandidate(
        string? packagePath,
        string fullPath,
        ClipType type,
        string sourceKind,
        string reason,
        int? width = null,
        int? height = null)
    {
        var full = Path.GetFullPath(fullPath);
        // A null package path becomes "", which the blank check turns into false, so the candidate
        // counts as outside the project.
        var underProject = TryGetPackageMediaRelativePath(packagePath ?? "", full, out var rel);
        long fileSize = 0;
        try
        {
            if (File.Exists(full))
            {
                fileSize = new FileInfo(full).Length;
            }
        }
        catch
        {
            // Size is best-effort metadata for candidate display.
        }

        var fileName = Path.GetFileNameWithoutExtension(full);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Path.GetFileName(full);
        }

        return new RelinkCandidate(full, underProject ? rel : null, underProject, fileSize, width, height, sourceKind, reason, fileName);
    }

    /// <summary>
    /// Judged by extension alone through TryGetTypeFromExtension; file contents are never read.
    /// </summary>
    public static bool IsCompatibleFile(string filePath, ClipType expectedType)
    {
        return MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(filePath), out var type) && type == expectedType;
    }

    /// <summary>
    /// Uses binary units with at most one decimal place, or two for GB. Examples: 1536 gives "1.5
    /// KB" and 5368709120 gives "5 GB". Negative input falls into the first branch and prints as
    /// bytes.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        if (bytes < 1024 * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.#} MB";
        }

        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }

    /// <summary>
    /// Keeps only the parent folder and the file name. Example: "/a/b/c.mp4" gives "b" + separator
    /// + "c.mp4". Blank input gives an em dash.
    /// </summary>
    public static string FormatShortDisplayPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "—";
        }

        // Both separator styles become the platform separator, so paths in Windows or Unix style
        // shorten the same way on either OS.
        var normalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var file = Path.GetFileName(normalized);
        var dir = Path.GetDirectoryName(normalized);
        // A file at a root or with no folder has an empty parent, so only its file name is
        // returned.
        var parent = string.IsNullOrEmpty(dir) ? "" : Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrEmpty(parent))
        {
            return file;
        }

        return $"{parent}{Path.DirectorySeparatorChar}{file}";
    }

    /// <summary>
    /// Lists media files under the package's media/ folder that no manifest entry points to. Each
    /// kept file round-trips as a package-relative path, is not redirected, and has an extension
    /// with a known ClipType.
    /// </summary>
    private static List<PackageMediaFile> EnumerateUnreferencedPackageMedia(ProjectSession session)
    {
        var result = new List<PackageMediaFile>();
        if (string.IsNullOrWhiteSpace(session.PackagePath))
        {
            return result;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(session.PackagePath));
        var mediaRoot = Path.Combine(root, "media");
        if (!Directory.Exists(mediaRoot))
        {
            return result;
        }

        try
        {
            // A media folder that is itself a reparse point yields no files at all, and an
            // unreadable one does the same.
            if ((File.GetAttributes(mediaRoot) & FileAttributes.ReparsePoint) != 0)
            {
                return result;
            }
        }
        catch
        {
            return result;
        }

        // Holds full paths referenced by project sources, resolved against the package root, and
        // by external sources.
        var referenced = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        foreach (var entry in session.Manifest.Entries)
        {
            if (entry.Source is ProjectSource ps)
            {
                var resolved = Dalrenor.Core.IO.MediaResolver.ResolveProjectPath(root, ps.RelativePath);
                if (resolved is not null)
                {
                    referenced.Add(resolved);
                }
            }
            else if (entry.Source is ExternalSource ext && !string.IsNullOrWhiteSpace(ext.AbsolutePath))
            {
                try
                {
                    referenced.Add(Path.GetFullPath(ext.AbsolutePath));
                }
                catch
                {
                    // Malformed manifest path: not counted as referenced.
                }
            }
        }

        // Directory.EnumerateFiles(SearchOption.AllDirectories) would follow every media/ subfolder
        // junction (M-56) with no protection at all; walk the tree ourselves, skipping any
        // directory that's itself a reparse point, forcing the dot-prefixed internal space out,
        // and skipping any file/folder that only reaches that name through a redirect.
        var queue = new Queue<string>();
        // Breadth-first walk. An unreadable directory is skipped and the walk goes on with the
        // rest of the queue.
        queue.Enqueue(mediaRoot);
        while (queue.Count > 0)
        {
            var dir = queue.Dequeue();
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir);
            }
            catch
            {
                continue;
            }

            foreach (var full in files)
            {
                // Only file names starting with '.' are skipped here.
                if (Path.GetFileName(full).StartsWith('.'))
                {
                    continue;
                }

                // Drops files reached through a link as well as any file that does not round-trip
                // as a media/ relative path. rel is reused for the record below.
                if (IsRedirectedPath(full, out _) || !TryGetPackageMediaRelativePath(root, full, out var rel))
                {
                    continue;
                }

                // Comparison follows the referenced set's OS-dependent case rule.
                if (referenced.Contains(Path.GetFullPath(full)))
                {
                    continue;
                }

                // Lowercased before lookup and storage. SuggestPackageMatches compares extensions
                // case-insensitively anyway.
                var ext = Path.GetExtension(full).ToLowerInvariant();
                if (!MediaLibraryCommands.TryGetTypeFromExtension(ext, out var type))
                {
                    continue;
                }

                result.Add(new PackageMediaFile(Path.GetFullPath(full), rel, ext, type));
            }

            IEnumerable<string> subdirs;
            try
            {
                subdirs = Directory.EnumerateDirectories(dir);
            }
            catch
            {
                continue;
            }

            foreach (var sub in subdirs)
            {
                try
                {
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                    {
                        queue.Enqueue(sub);
                    }
                    // else: a subfolder that is itself a reparse point, skipped here;
                    // IsRedirectedPath's ancestor walk guards every file beneath anyway.
                }
                catch
                {
                    continue;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Maps file name to full path for the whole tree under rootFolder, with names compared
    /// case-insensitively. The walk is breadth-first, so on a name clash the shallower file wins,
    /// and within one directory the first file enumerated wins.
    /// </summary>
    private static Dictionary<string, string> BuildRecursiveFileIndex(string rootFolder)
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var full = Path.GetFullPath(rootFolder);
        // A redirected root yields an empty index, so no candidates come from that folder.
        if (IsRedirectedPath(full, out _))
        {
            return byName;
        }

        // Directory.EnumerateFiles(SearchOption.AllDirectories) would follow every nested junction
        // (M-56) with no protection at all; walk the tree ourselves, skipping any subdirectory
        // that's itself a reparse point, and skipping any file that only reaches that name
        // through a link too.
        var queue = new Queue<string>();
        queue.Enqueue(full);
        while (queue.Count > 0)
        {
            var dir = queue.Dequeue();
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir);
            }
            catch
            {
                continue;
            }

            foreach (var path in files)
            {
                if (IsRedirectedPath(path, out _))
                {
                    continue;
                }

                var name = Path.GetFileName(path);
                if (!byName.ContainsKey(name))
                {
                    byName[name] = Path.GetFullPath(path);
                }
            }

            IEnumerable<string> subdirs;
            try
            {
                subdirs = Directory.EnumerateDirectories(dir);
            }
            catch
            {
                continue;
            }

            foreach (var sub in subdirs)
            {
                try
                {
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                    {
                        queue.Enqueue(sub);
                    }
                    // else: a subdirectory that is itself a reparse point, skipped here;
                    // IsRedirectedPath's ancestor walk guards every file beneath anyway.
                }
                catch
                {
                    continue;
                }
            }
        }

        return byName;
    }

    /// <summary>
    /// Returns the detail text, the expected file name, and a third element that is true only for
    /// project sources. Forward slashes are converted first so that Path.GetFileName splits on them
    /// on every platform. Unknown source kinds give an em dash, an empty name and false.
    /// </summary>
    private static (string Detail, string Expected, bool Unsafe) DescribeMissingSource(Dalrenor.Core.Models.MediaManifestEntry entry) =>
        entry.Source switch
        {
            ProjectSource p => (
                p.RelativePath,
                Path.GetFileName(p.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
                true),
            ExternalSource e => (
                FormatShortDisplayPath(e.AbsolutePath) + " · linked file",
                Path.GetFileName(e.AbsolutePath.Replace('/', Path.DirectorySeparatorChar)),
                false),
            _ => ("—", "", false),
        };

    /// <summary>
    /// Uses the same name rule as DescribeMissingSource's second element. The result is empty for
    /// other source kinds, which disables both the extension bonus and the name bonus in
    /// SuggestPackageMatches.
    /// </summary>
    private static string ExpectedFileNameFor(Dalrenor.Core.Models.MediaManifestEntry entry) =>
        entry.Source switch
        {
            ProjectSource p => Path.GetFileName(p.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
            ExternalSource e => Path.GetFileName(e.AbsolutePath.Replace('/', Path.DirectorySeparatorChar)),
            _ => "",
        };
}
