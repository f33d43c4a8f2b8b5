/*
 * Validates user-typed project titles and runs guarded disk operations on project package folders:
 * recycling, renaming, duplicating, finding unregistered ones and measuring their size. Every
 * mutating entry point first sends the path through ValidatePackageForMutation. That step
 * normalizes the path and refuses roots, the open session's package, non-package extensions,
 * reparse points and folders without project.json, all before disk is touched. Disk changes always
 * come before the matching ProjectRegistry call. Rename moves the folder back if the registry
 * update throws, and batch delete gathers its successes and removes them from the registry in one
 * call at the end, even when the loop stops early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dalrenor.Core.Project;

/// <summary>
/// Project-package maintenance for Home navigation: name validation, moving packages
/// to the OS recycle/trash, renaming, duplicating, and listing project folders that
/// exist under Projects but are not in the registry.
/// </summary>
public static class ProjectPackageOperations
{
    /// <summary>
    /// Upper bound on the title after trimming and stripping package extensions; the folder name
    /// adds an extension on top of this length.
    /// </summary>
    public const int MaxDisplayNameLength = 120;

    /// <summary>
    /// Paths compare case-insensitively on Windows and ordinally elsewhere; used for root and
    /// active-session equality checks.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Comparer form of PathComparison, used for the set of registered paths during discovery.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    // ── Display name validation ───────────────────────────────────────────

    /// <summary>
    /// Validates a human project title (not a filesystem path). Strips trailing
    /// package extensions and rejects path, invalid and reserved names.
    /// </summary>
    public static ProjectNameValidation ValidateDisplayName(string? rawName)
    {
        // Null, empty and whitespace-only input all fail with an empty normalized name.
        if (string.IsNullOrWhiteSpace(rawName))
            return new ProjectNameValidation(false, string.Empty, "Project name is required.");

        var trimmed = rawName!.Trim();
        var normalized = trimmed;
        // Strips repeated package extensions and the spaces between them, so "Demo.dalrenor .palmier"
        // becomes "Demo"; trimming after each strip lets the next EndsWith see the real end.
        while (true)
        {
            if (normalized.EndsWith(".dalrenor", StringComparison.OrdinalIgnoreCase))
                normalized = normalized[..^".dalrenor".Length].Trim();
            else if (normalized.EndsWith(".palmier", StringComparison.OrdinalIgnoreCase))
                normalized = normalized[..^".palmier".Length].Trim();
            else
                break;
        }

        // A name that was only an extension, such as ".dalrenor", is empty after stripping and is
        // rejected as missing.
        if (string.IsNullOrWhiteSpace(normalized))
            return new ProjectNameValidation(false, string.Empty, "Project name is required.");

        // From here on, failures return the normalized text so the caller can show what was
        // actually checked.
        if (normalized.Length > MaxDisplayNameLength)
            return new ProjectNameValidation(
                false,
                normalized,
                $"Project name must be {MaxDisplayNameLength} characters or fewer.");

        // A trailing period is refused because Windows drops it from folder names, so the folder
        // would not match the title.
        if (normalized.EndsWith('.'))
            return new ProjectNameValidation(false, normalized, "Project name cannot end with a period.");

        // Rooted names, UNC-style prefixes, either separator character and the dot names all count
        // as paths; this runs before the invalid-character check, so such input gets the separator
        // message.
        var looksLikePath =
            Path.IsPathRooted(normalized) ||
            normalized.StartsWith(@"\\", StringComparison.Ordinal) ||
            normalized.StartsWith("//", StringComparison.Ordinal) ||
            normalized.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0 ||
            normalized == "." ||
            normalized == "..";
        if (looksLikePath)
            return new ProjectNameValidation(
                false,
                normalized,
                "Project name cannot contain folder separators.");

        // The character set comes from Path.GetInvalidFileNameChars on the running platform.
        var invalid = Path.GetInvalidFileNameChars();
        if (normalized.IndexOfAny(invalid) >= 0)
            return new ProjectNameValidation(
                false,
                normalized,
                "Project name contains characters that Windows does not allow in file names.");

        // Runs on every platform, not only Windows; see IsReservedDeviceName for which names
        // match.
        if (IsReservedDeviceName(normalized))
            return new ProjectNameValidation(
                false,
                normalized,
                $"“{normalized}” is a reserved Windows device name.");

        // Success carries the cleaned title and no error text.
        return new ProjectNameValidation(true, normalized, null);
    }

    // ── Recycle-bin deletion ──────────────────────────────────────────────

    /// <summary>
    /// Moves a project package folder to the OS recycle bin via <paramref name="recycleDirectory"/>,
    /// then removes it from the registry on success.
    /// </summary>
    public static DeleteProjectResult DeleteToRecycleBin(
        string packagePath,
        Action<string> recycleDirectory,
        string? activeSessionPath = null,
        bool removeFromRegistry = true)
    {
        // The actual move to the trash is done by the caller-supplied action, which receives the
        // normalized path.
        ArgumentNullException.ThrowIfNull(recycleDirectory);

        // requireExists false lets a package that is already gone from disk pass, so its stale
        // registry entry can still be removed; the root, active-session and extension guards still
        // apply.
        var (normalizedPath, exists) = ValidatePackageForMutation(packagePath, activeSessionPath, requireExists: false);
        var name = DisplayNameFromPath(normalizedPath);

        // With no folder there is nothing to recycle, so the result is marked registry-only with
        // size 0.
        if (!exists)
        {
            if (removeFromRegistry)
                ProjectRegistry.Remove(normalizedPath);
            return new DeleteProjectResult(normalizedPath, name, RecycledOnDisk: false, RegistryOnly: true, 0);
        }

        // Size is measured before recycling because the folder is gone afterwards.
        var size = CalculateDirectorySizeBytes(normalizedPath);
        recycleDirectory(normalizedPath);

        // The action's return is not taken as proof: if the folder is still present the call
        // throws and the registry entry stays in place.
        if (Directory.Exists(normalizedPath))
            throw new IOException(
                $"“{name}” is still on disk and was not moved to the Recycle Bin.");

        // The registry entry is removed only after the folder is confirmed gone.
        if (removeFromRegistry)
            ProjectRegistry.Remove(normalizedPath);

        return new DeleteProjectResult(normalizedPath, name, RecycledOnDisk: true, RegistryOnly: false, size);
    }

    /// <summary>
    /// Deletes many packages, continuing past individual failures. Registry entries are
    /// removed for every successful recycle in one write.
    /// </summary>
    public static BatchDeleteResult DeleteManyToRecycleBin(
        IEnumerable<string> packagePaths,
        Action<string> recycleDirectory,
        string? activeSessionPath = null,
        bool removeFromRegistry = true,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(packagePaths);
        ArgumentNullException.ThrowIfNull(recycleDirectory);

        var successes = new List<DeleteProjectResult>();
        var failures = new List<DeleteProjectFailure>();
        // Deduplicates by normalized path, using the platform's path comparison, so the same
        // package listed twice or with a trailing separator is recycled once.
        var seen = new HashSet<string>(PathComparer);

        try
        {
            foreach (var raw in packagePaths)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // TryNormalize never throws, so a malformed path still gets a key and fails inside
                // DeleteToRecycleBin instead of aborting the batch.
                var key = TryNormalize(raw);
                if (!seen.Add(key))
                    continue;

                try
                {
                    // Passes removeFromRegistry false so single deletes do not each write the
                    // registry; the finally block removes all successes together.
                    var result = DeleteToRecycleBin(raw, recycleDirectory, activeSessionPath, removeFromRegistry: false);
                    successes.Add(result);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation of this batch's token propagates and ends the loop; the finally
                    // block still removes the packages already recycled.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // A cancellation not caused by ct, for example one thrown by the recycle
                    // action itself, counts as a failure for that package only.
                    failures.Add(new DeleteProjectFailure(key, DisplayNameFromPath(key), "Moving to the Recycle Bin was canceled."));
                }
                catch (Exception ex)
                    when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
                {
                    // Only these exception types become per-package failures; any other exception
                    // propagates out of the batch.
                    failures.Add(new DeleteProjectFailure(key, DisplayNameFromPath(key), ex.Message));
                }
            }
        }
        finally
        {
            // Runs even on cancellation or an unexpected exception, so packages already moved to
            // the trash do not stay listed.
            if (removeFromRegistry && successes.Count > 0)
                ProjectRegistry.RemoveMany(successes.Select(s => s.PackagePath));
        }

        return new BatchDeleteResult(successes, failures);
    }

    // ── Rename ────────────────────────────────────────────────────────────

    /// <summary>
    /// Renames the project package folder (and registry URL) so Home display name matches.
    /// The folder keeps its package extension, or gets <c>.dalrenor</c> if it has none.
    /// </summary>
    /// <returns>Full path of the renamed package folder.</returns>
    public static string RenameProject(string packagePath, string newDisplayName, string? activeSessionPath = null)
    {
        // Requires the package to exist and not be the open session; the existence flag is not
        // needed afterwards.
        var (normalizedPath, _) = ValidatePackageForMutation(packagePath, activeSessionPath, requireExists: true);
        var validation = ValidateDisplayName(newDisplayName);
        if (!validation.IsValid)
            throw new InvalidOperationException(validation.Error ?? "Invalid project name.");

        var parent = Path.GetDirectoryName(normalizedPath)
            ?? throw new InvalidOperationException("Project package has no parent folder.");
        // Keeps the source's extension when ProjectConstants recognizes it, otherwise uses .dalrenor.
        var extension = Path.GetExtension(normalizedPath);
        if (!ProjectConstants.IsPackageExtension(extension))
            extension = ".dalrenor";
        // Normalized the same way as normalizedPath, so the two can be compared directly below.
        var targetPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            Path.Combine(parent, validation.NormalizedName + extension)));
        // Second guard after name validation: the new folder must lie inside the old folder's
        // parent, as judged by PathContainment.IsLexicalChild.
        if (!PathContainment.IsLexicalChild(parent, targetPath))
            throw new InvalidOperationException("Renamed project escapes its parent folder.");
        // An exact, case-sensitive match means nothing changes; a case-only change such as "demo"
        // to "Demo" gets past this check.
        if (string.Equals(normalizedPath, targetPath, StringComparison.Ordinal))
            return normalizedPath;

        // Do not preflight with a case-insensitive Directory.Exists on a source
        // (a case-only rename usually resolves to the source). Let the
        // filesystem prove target existence for genuine collisions.
        var caseOnlyWindowsRename = OperatingSystem.IsWindows() &&
                                    string.Equals(normalizedPath, targetPath, StringComparison.OrdinalIgnoreCase);
        // Off Windows, or when more than case differs, any existing file or folder at the target
        // blocks the rename before anything moves.
        if (!caseOnlyWindowsRename && (Directory.Exists(targetPath) || File.Exists(targetPath)))
            throw new IOException($"A project named “{validation.NormalizedName}” already exists in that folder.");

        if (caseOnlyWindowsRename)
        {
            // NTFS is case-insensitive: go through a unique sibling first.
            var tempPath = Path.Combine(parent, $".dalrenor-rename-{Guid.NewGuid():N}.tmp");
            // First hop of the two-step rename; afterwards the original name is free.
            Directory.Move(normalizedPath, tempPath);
            try
            {
                Directory.Move(tempPath, targetPath);
            }
            catch
            {
                // Moves the temp folder back only when it is still there and the original name is
                // free; the rethrow keeps the first error.
                if (!Directory.Exists(normalizedPath) && Directory.Exists(tempPath))
                {
                    try { Directory.Move(tempPath, normalizedPath); }
                    catch { /* preserve the original filesystem exception */ }
                }
                throw;
            }
        }
        else
        {
            Directory.Move(normalizedPath, targetPath);
        }

        try
        {
            // The registry is rewritten only after the folder has moved, so a failed move leaves
            // the registry untouched.
            ProjectRegistry.UpdatePath(normalizedPath, targetPath);
        }
        catch
        {
            // Keep disk and registry coherent if registry write fails.
            try
            {
                // A case-only rollback needs the same two hops as the forward rename.
                if (caseOnlyWindowsRename)
                {
                    var rollbackTemp = Path.Combine(parent, $".dalrenor-rename-rb-{Guid.NewGuid():N}.tmp");
                    Directory.Move(targetPath, rollbackTemp);
                    Directory.Move(rollbackTemp, normalizedPath);
                }
                else if (Directory.Exists(targetPath) && !Directory.Exists(normalizedPath))
                {
                    // Moves back only when the renamed folder exists and the old name is free, so
                    // rollback never overwrites or merges folders.
                    Directory.Move(targetPath, normalizedPath);
                }
            }
            catch
            {
                // Best effort rollback; original exception is more useful.
            }

            // The registry exception is rethrown whether or not the rollback worked.
            throw;
        }

        // Callers must use this new full path in place of the old one.
        return targetPath;
    }

    // ── Duplicate ─────────────────────────────────────────────────────────

    /// <summary>
    /// Copies the package directory tree to a sibling folder named
    /// <c>&lt;Name&gt; Copy[ N].dalrenor</c>, refusing reparse points.
    /// </summary>
    public static string DuplicateProject(string packagePath, CancellationToken ct = default)
    {
        // Passes no active session, so an open project can still be duplicated; the existence,
        // manifest and other guards still apply.
        var (sourcePath, _) = ValidatePackageForMutation(packagePath, null, requireExists: true);
        // A full scan for reparse points runs before anything is created, so a package holding a
        // link fails without leaving a partial folder.
        EnsureNoReparsePointsInside(sourcePath, ct);
        var parent = Path.GetDirectoryName(sourcePath)
            ?? throw new InvalidOperationException("Project package has no parent folder.");
        var baseName = DisplayNameFromPath(sourcePath);
        var copyBase = baseName + " Copy";
        // ProjectConstants.AllocateUniquePackagePath picks the final name from the "Name Copy"
        // base; for "Demo.dalrenor" the base is "Demo Copy".
        var destinationPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            ProjectConstants.AllocateUniquePackagePath(parent, copyBase)));
        // The copy is built in a hidden, uniquely named sibling; discovery skips ".dalrenor-" names,
        // so a half-written package is never listed.
        var hiddenTemp = Path.Combine(parent, $".dalrenor-dup-{Guid.NewGuid():N}.partial");

        Directory.CreateDirectory(hiddenTemp);
        try
        {
            CopyDirectoryIndependent(sourcePath, hiddenTemp, ct);
            // The finished copy is placed by one rename within the same parent, so the destination
            // name appears only once the copy is complete.
            Directory.Move(hiddenTemp, destinationPath);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial copy before rethrowing; the
            // registry is not touched.
            TryDeleteQuietly(hiddenTemp);
            throw;
        }

        // Registered only after the folder has its final name.
        ProjectRegistry.Register(destinationPath);
        return destinationPath;
    }

    // ── Unmanaged project discovery ───────────────────────────────────────

    /// <summary>
    /// Lists <c>*.dalrenor</c> (and legacy <c>*.palmier</c>) folders under <paramref name="projectsDirectory"/> that are not
    /// already referenced by <paramref name="registeredEntries"/>.
    /// </summary>
    public static IReadOnlyList<DiscoveredProject> DiscoverUnmanagedProjects(
        string projectsDirectory,
        IEnumerable<ProjectEntry> registeredEntries,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(registeredEntries);

        // A blank or missing Projects folder gives an empty list, not an error.
        if (string.IsNullOrWhiteSpace(projectsDirectory) || !Directory.Exists(projectsDirectory))
            return Array.Empty<DiscoveredProject>();

        // Each registered entry adds both its normalized path and the form returned by
        // PathContainment.Resolve, and each candidate is checked against both.
        var managed = new HashSet<string>(PathComparer);
        foreach (var entry in registeredEntries)
        {
            // Entries that resolve to no path are ignored.
            var path = ProjectRegistry.ResolveEntryPath(entry);
            if (string.IsNullOrWhiteSpace(path))
                continue;
            var normalized = TryNormalize(path);
            managed.Add(normalized);
            managed.Add(Path.TrimEndingDirectorySeparator(PathContainment.Resolve(normalized)));
        }

        var results = new List<DiscoveredProject>();
        IEnumerable<string> children;
        try
        {
            // If the Projects folder cannot be listed, discovery returns nothing instead of
            // failing.
            children = Directory.EnumerateDirectories(projectsDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<DiscoveredProject>();
        }

        foreach (var child in children)
        {
            ct.ThrowIfCancellationRequested();

            var dirName = Path.GetFileName(child);
            // Skips the hidden ".dalrenor-" work folders made by rename and duplicate, and anything
            // without a package extension.
            if (string.IsNullOrEmpty(dirName) ||
                dirName.StartsWith(".dalrenor-", StringComparison.OrdinalIgnoreCase) ||
                !ProjectConstants.HasPackageExtension(child))
                continue;

            // Skip symlink/junction alias roots so discovery matches containment validation.
            try
            {
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                    continue;
            }
            catch
            {
                // A folder whose attributes cannot be read is also skipped.
                continue;
            }

            // Only folders with a project.json count, the same manifest rule mutations require.
            var manifestPath = Path.Combine(child, "project.json");
            if (!File.Exists(manifestPath))
                continue;

            var normalized = TryNormalize(child);
            var physicalNormalized = Path.TrimEndingDirectorySeparator(PathContainment.Resolve(normalized));
            // Matching either the plain or the resolved form marks the folder as already managed.
            if (managed.Contains(normalized) || managed.Contains(physicalNormalized))
                continue;

            // Falls back to the current time if timestamps cannot be read, which places such a
            // project first in the sort.
            var lastModified = DateTimeOffset.UtcNow;
            try
            {
                var dirTime = new DateTimeOffset(Directory.GetLastWriteTimeUtc(normalized), TimeSpan.Zero);
                var fileTime = new DateTimeOffset(File.GetLastWriteTimeUtc(manifestPath), TimeSpan.Zero);
                // Takes the later of the two times, e.g. folder written at 10:00 and manifest at
                // 10:05 gives 10:05.
                lastModified = fileTime > dirTime ? fileTime : dirTime;
            }
            catch
            {
                // Keep fallback timestamp.
            }

            // The size walk uses the same token, so cancelling also stops inside a large folder.
            var sizeBytes = CalculateDirectorySizeBytes(normalized, ct);
            results.Add(new DiscoveredProject(
                DisplayNameFromPath(normalized),
                normalized,
                lastModified,
                sizeBytes));
        }

        // Newest first; equal timestamps are ordered by name, case-insensitively.
        return results
            .OrderByDescending(r => r.LastModified)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ── Size and formatting ───────────────────────────────────────────────

    /// <summary>
    /// Sums file bytes under <paramref name="directoryPath"/>, skipping reparse points
    /// and paths that disappear or become unreadable mid-walk.
    /// </summary>
    public static long CalculateDirectorySizeBytes(string directoryPath, CancellationToken ct = default)
    {
        // Blank, missing or link-rooted folders count as 0 bytes, as do folders whose attributes
        // cannot be read.
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            return 0;

        try
        {
            if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                return 0;
        }
        catch
        {
            return 0;
        }

        long total = 0;
        // An explicit stack walks the tree without recursion, so deep trees cannot overflow the
        // call stack.
        var stack = new Stack<string>();
        stack.Push(directoryPath);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that cannot be listed contributes nothing, and the rest of the walk
                // continues.
                continue;
            }

            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var attrs = File.GetAttributes(entry);
                    // Links are neither followed nor counted, so a link cannot add outside data to
                    // the total or cause a loop.
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                        continue;

                    if ((attrs & FileAttributes.Directory) != 0)
                    {
                        stack.Push(entry);
                    }
                    else
                    {
                        total += new FileInfo(entry).Length;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Entry vanished or is unreadable; skip it.
                }
            }
        }

        // Entries skipped because of errors are simply missing from this sum.
        return total;
    }

    /// <summary>
    /// Formats a byte count as KB, MB, GB, or TB (1024-based), using invariant culture.
    /// </summary>
    public static string FormatByteSize(long bytes)
    {
        // Negative counts render as a dash.
        if (bytes < 0)
            return "—";

        const double kb = 1024d;
        const double mb = kb * 1024d;
        const double gb = mb * 1024d;
        const double tb = gb * 1024d;

        // Below 1024 the exact integer is shown, e.g. "512 B".
        if (bytes < 1024)
            return $"{bytes.ToString(CultureInfo.InvariantCulture)} B";

        // Values of 100 or more round to whole units; smaller ones keep one optional decimal, e.g.
        // 1536 bytes gives "1.5 KB" and 1024 gives "1 KB".
        static string Trim(double value) =>
            value >= 100
                ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.#", CultureInfo.InvariantCulture);

        // Thresholds use whole-unit byte counts, e.g. 1,048,575 bytes is still below 1 MB:
        // 1023.999 KB rounds to "1024 KB".
        if (bytes < (long)mb)
        {
            var v = bytes / kb;
            return $"{Trim(v)} KB";
        }

        if (bytes < (long)gb)
        {
            var v = bytes / mb;
            return $"{Trim(v)} MB";
        }

        // GB and TB keep up to two decimals instead of the Trim rule, e.g. 2,684,354,560 bytes
        // gives "2.5 GB".
        if (bytes < (long)tb)
        {
            var v = bytes / gb;
            return $"{v.ToString("0.##", CultureInfo.InvariantCulture)} GB";
        }

        // Everything from 1 TB upward stays in TB, however large.
        var tbv = bytes / tb;
        return $"{tbv.ToString("0.##", CultureInfo.InvariantCulture)} TB";
    }

    /// <summary>
    /// Trailing separators are removed first, so "C:\P\Demo.dalrenor\" gives "Demo"; if removing the
    /// extension leaves nothing, as with ".dalrenor", the full file name is returned.
    /// </summary>
    public static string DisplayNameFromPath(string packagePath)
    {
        var trimmed = packagePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileNameWithoutExtension(trimmed);
        if (!string.IsNullOrWhiteSpace(name))
            return name;
        return Path.GetFileName(trimmed);
    }

    // ── Guards ────────────────────────────────────────────────────────────

    private static (string NormalizedPath, bool Exists) ValidatePackageForMutation(
        string? packagePath,
        string? activeSessionPath,
        bool requireExists)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
            throw new ArgumentException("Project package path is required.", nameof(packagePath));

        // Full path plus trimmed trailing separator gives the one canonical form that callers and
        // the registry calls use.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagePath));
        var root = Path.GetPathRoot(normalized);
        // Blocks drive roots such as "C:\" and any path without a parent folder.
        if (string.IsNullOrEmpty(root) ||
            string.Equals(normalized, Path.TrimEndingDirectorySeparator(root), PathComparison) ||
            Path.GetDirectoryName(normalized) is null)
        {
            throw new InvalidOperationException("Refusing to modify a drive root or top-level path.");
        }

        // The open project is matched both textually and through PathContainment.Resolve; see
        // SamePackagePath.
        if (!string.IsNullOrWhiteSpace(activeSessionPath) &&
            SamePackagePath(normalized, activeSessionPath))
        {
            throw new InvalidOperationException("Close this project before renaming or deleting it.");
        }

        if (!ProjectConstants.HasPackageExtension(normalized))
            throw new InvalidOperationException("Only .dalrenor or .palmier project packages can be modified or deleted here.");

        // Existence is checked only after the path-level rules, so a missing package still gets
        // the root, session and extension checks.
        var exists = Directory.Exists(normalized);
        if (!exists)
        {
            if (requireExists)
                throw new DirectoryNotFoundException($"Project package was not found on disk: {normalized}");
            return (normalized, false);
        }

        // A link or junction at the package root is refused before the manifest check.
        if ((File.GetAttributes(normalized) & FileAttributes.ReparsePoint) != 0)
            throw new NotSupportedException("Refusing to modify or delete a symbolic link or junction package.");

        var manifest = Path.Combine(normalized, "project.json");
        if (!File.Exists(manifest))
            throw new InvalidOperationException(
                "This folder is missing project.json and is not a valid Dalrenor package. Use Remove from list or inspect it in Explorer.");

        return (normalized, true);
    }

    /// <summary>
    /// Refuses package tree mutation when any entry is a reparse point, so a
    /// recursive move/copy can never retarget outside the package.
    /// </summary>
    private static void EnsureNoReparsePointsInside(string rootDirectory, CancellationToken ct)
    {
        // Unlike the size walk, errors here are not swallowed: any entry that cannot be listed or
        // read makes duplication fail.
        var stack = new Stack<string>();
        stack.Push(rootDirectory);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                ct.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new NotSupportedException(
                        $"Project duplication does not follow symbolic links or junctions: {entry}");
                if ((attributes & FileAttributes.Directory) != 0)
                    stack.Push(entry);
            }
        }
    }

    /// <summary>
    /// Byte-for-byte independent package copy that refuses symbolic links and junctions.
    /// </summary>
    private static void CopyDirectoryIndependent(string sourceDirectory, string destinationDirectory, CancellationToken ct)
    {
        // Each source folder is paired with its destination so the same tree shape is rebuilt as
        // the stack is drained.
        var stack = new Stack<(string Source, string Destination)>();
        stack.Push((sourceDirectory, destinationDirectory));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (source, destination) = stack.Pop();
            Directory.CreateDirectory(destination);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entry);
                var target = Path.Combine(destination, name);
                // Reparse points are checked again during the copy, so the tree is guarded at copy
                // time as well as by the earlier scan.
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new NotSupportedException(
                        $"Project duplication does not follow symbolic links or junctions: {entry}");
                // Files are copied with overwrite false, so a name clash in the fresh destination
                // throws instead of replacing.
                if ((attributes & FileAttributes.Directory) != 0)
                    stack.Push((entry, target));
                else
                    File.Copy(entry, target, overwrite: false);
            }
        }
    }

    /// <summary>
    /// Swallows every error so cleanup never hides the exception that triggered it.
    /// </summary>
    private static void TryDeleteQuietly(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch
        {
            // Best-effort cleanup for hidden partial copies.
        }
    }

    /// <summary>
    /// A textual comparison runs first; only when it differs are both sides passed through
    /// PathContainment.Resolve and compared again.
    /// </summary>
    private static bool SamePackagePath(string left, string right)
    {
        var a = TryNormalize(left);
        var b = TryNormalize(right);
        if (string.Equals(a, b, PathComparison))
            return true;

        var aFull = Path.TrimEndingDirectorySeparator(PathContainment.Resolve(a));
        var bFull = Path.TrimEndingDirectorySeparator(PathContainment.Resolve(b));
        return string.Equals(aFull, bFull, PathComparison);
    }

    /// <summary>
    /// Never throws: when GetFullPath rejects the input, the raw path without trailing separators
    /// is used as it stands.
    /// </summary>
    private static string TryNormalize(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Rejects Windows reserved device names such as CON, PRN, COM1, LPT1 as the first segment.
    /// </summary>
    private static bool IsReservedDeviceName(string name)
    {
        // Only the text before the first period is checked, so "con.backup" matches like "CON"; an
        // empty first segment, as in ".hidden", also counts as reserved.
        var first = name.Split('.')[0];
        if (first.Length == 0)
            return true;

        if (first.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase))
            return true;

        // COM or LPT plus exactly one digit matches, e.g. "LPT1" or "com0"; "COM10" fails the
        // length test.
        if (first.Length != 4)
            return false;
        if (!first.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
            !first.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            return false;

        return first[3] is >= '0' and <= '9';
    }
}
