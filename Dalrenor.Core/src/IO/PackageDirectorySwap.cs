/*
 * Publishes staged package content into a destination by renaming, either swapping a whole
 * directory or replacing listed files one by one, and clones a directory tree by hard-linking or
 * copying its files. Replace moves the old destination aside as a uniquely named sibling, moves
 * the staging directory in, and moves the old one back if that move fails. ReplaceEntries resolves
 * each relative path inside staging, destination and a sibling rollback directory, and records
 * every entry it touches. On any failure it undoes the recorded entries in reverse order. The
 * rollback directory is removed after success or after a complete rollback, and the staging
 * directory only after success.
 */
namespace Dalrenor.Core.IO;

public static class PackageDirectorySwap
{
    public static void Replace(string staging, string destination, string backupPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(staging);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPrefix);

        // With no existing destination there is nothing to preserve, so staging is renamed
        // straight into place.
        if (!Directory.Exists(destination))
        {
            Directory.Move(staging, destination);
            return;
        }

        string parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("Destination has no parent directory.");
        // The backup is a sibling of the destination with a random 32-hex-digit suffix, so the old
        // tree is renamed within the same parent directory and is unlikely to clash with an
        // earlier backup.
        string backup = Path.Combine(parent, backupPrefix + Guid.NewGuid().ToString("N"));
        Directory.Move(destination, backup);
        try
        {
            Directory.Move(staging, destination);
        }
        catch
        {
            // The old tree is put back only when the destination slot is still empty and the
            // backup still exists, so a move that did create the destination is not overwritten;
            // the original exception is rethrown either way.
            if (!Directory.Exists(destination) && Directory.Exists(backup))
                Directory.Move(backup, destination);
            throw;
        }

        // Once the new tree is in place, a failed backup delete is ignored, which can leave the
        // backup directory behind in the destination's parent.
        try { Directory.Delete(backup, recursive: true); }
        catch { }
    }

    public static void CloneContents(string sourceDirectory, string destinationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // The destination is created if missing but not emptied; a file name already present there
        // makes the hard link fail and then File.Copy throw.
        Directory.CreateDirectory(destinationDirectory);
        CopyTree(sourceDirectory, destinationDirectory);
    }

    public static void ReplaceEntries(
        string staging,
        string destination,
        IReadOnlyList<string> relativePaths,
        string rollbackPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(staging);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(relativePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(rollbackPrefix);
        if (!Directory.Exists(staging))
            throw new DirectoryNotFoundException(staging);
        if (!Directory.Exists(destination))
            throw new DirectoryNotFoundException(destination);

        string parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("Destination has no parent directory.");
        // Each replaced file is kept here at the same relative path, so old files can be found by
        // their package-relative names if recovery is needed.
        string rollback = Path.Combine(parent, rollbackPrefix + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(rollback);

        // Holds entries in the order they were published; RollBack walks it backwards.
        var published = new List<PublishedEntry>(relativePaths.Count);
        try
        {
            foreach (string relative in relativePaths)
            {
                // All three paths are checked to stay inside their roots before this entry's files
                // are touched, so an entry such as "../x" throws before anything changes for it.
                string source = ResolveContainedPath(staging, relative);
                string target = ResolveContainedPath(destination, relative);
                string backup = ResolveContainedPath(rollback, relative);
                if (!File.Exists(source))
                    throw new FileNotFoundException("Staged package entry is missing: " + relative, source);

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // This check runs after parent folders are created, so a directory sitting at the
                // target's own path is reported rather than replaced.
                if (Directory.Exists(target))
                    throw new IOException("Cannot replace directory with file: " + target);

                // An existing file goes through File.Replace, which keeps the old file at the
                // backup path; a new entry is a plain move.
                bool hadDestination = File.Exists(target);
                FileAttributes? restoredAttributes = null;
                if (hadDestination)
                {
                    FileAttributes attributes = File.GetAttributes(target);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new NotSupportedException("Package publish does not replace reparse points: " + target);
                    // The read-only flag is cleared before replacing, and the original attributes
                    // are kept so rollback can set them again on the restored file.
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        restoredAttributes = attributes;
                        File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
                    }
                    try
                    {
                        File.Replace(source, target, backup, ignoreMetadataErrors: true);
                    }
                    catch
                    {
                        // If the old target already went to the backup path, the entry is recorded
                        // so rollback moves it back.
                        if (!File.Exists(target) && File.Exists(backup))
                            published.Add(new PublishedEntry(target, backup, true, restoredAttributes));
                        // This only acts if a file is still at the target path, and it puts the
                        // saved attributes back on whichever file is there.
                        TryRestoreAttributes(target, restoredAttributes);
                        throw;
                    }
                }
                else
                {
                    // The staged file is consumed by the move, so rollback deletes the moved file
                    // rather than restoring anything.
                    File.Move(source, target);
                }

                // Entries that fully landed are recorded here; an entry that threw is recorded only
                // when its old file had already been moved to the backup.
                published.Add(new PublishedEntry(target, backup, hadDestination, restoredAttributes));
            }
        }
        catch (Exception initial)
        {
            // Undo runs for every recorded entry even when some steps fail; failures are collected
            // rather than stopping the undo.
            List<Exception> rollbackFailures = RollBack(published);
            if (rollbackFailures.Count > 0)
            {
                // The publish error comes first, followed by each rollback failure in reverse
                // publish order, and the rollback directory is kept because it may still hold the
                // only copy of old files.
                rollbackFailures.Insert(0, initial);
                throw new IOException(
                    "Package metadata publish failed and could not be fully rolled back. "
                    + "Recovery files remain at '" + rollback + "'.",
                    new AggregateException(rollbackFailures));
            }
            TryDelete(rollback);
            throw;
        }

        TryDelete(rollback);
        // Listed entries have already left staging, so this only removes whatever relativePaths
        // did not name.
        TryDelete(staging);
    }

    /// <summary>
    /// Best effort: a missing directory is skipped and any delete error is swallowed.
    /// </summary>
    public static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch { }
    }

    private static void CopyTree(string sourceDirectory, string destinationDirectory)
    {
        // Each entry is checked for a reparse point before recursion, so links and junctions are
        // rejected instead of being followed; directories are recreated and files cloned under the
        // same name.
        foreach (string entry in Directory.EnumerateFileSystemEntries(sourceDirectory))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new NotSupportedException("Package clone does not follow reparse points: " + entry);

            string target = Path.Combine(destinationDirectory, Path.GetFileName(entry));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.CreateDirectory(target);
                CopyTree(entry, target);
            }
            else
            {
                CloneFile(entry, target);
            }
        }
    }

    private static void CloneFile(string source, string destination)
    {
        // A hard link shares the source's file data, so no bytes are copied; if linking is
        // unavailable or fails, a full copy is made.
        if (TryCreateHardLink(destination, source))
            return;

        File.Copy(source, destination, overwrite: false);
    }

    private sealed record PublishedEntry(
        string DestinationPath,
        string BackupPath,
        bool HadDestination,
        FileAttributes? AttributesToRestore);

    private static List<Exception> RollBack(IReadOnlyList<PublishedEntry> published)
    {
        var failures = new List<Exception>();
        // Newest entries are undone first, so later changes are reversed before earlier ones.
        for (int i = published.Count - 1; i >= 0; i--)
        {
            PublishedEntry entry = published[i];
            try
            {
                if (entry.HadDestination)
                {
                    // A replaced target that still exists gets the backup put back over it, which
                    // consumes the backup; if the target is gone, as when File.Replace failed
                    // partway, the backup is simply moved back.
                    if (File.Exists(entry.DestinationPath))
                    {
                        File.Replace(
                            entry.BackupPath,
                            entry.DestinationPath,
                            destinationBackupFileName: null,
                            ignoreMetadataErrors: true);
                        TryRestoreAttributes(entry.DestinationPath, entry.AttributesToRestore);
                    }
                    else
                    {
                        File.Move(entry.BackupPath, entry.DestinationPath);
                        TryRestoreAttributes(entry.DestinationPath, entry.AttributesToRestore);
                    }
                }
                else if (File.Exists(entry.DestinationPath))
                {
                    File.Delete(entry.DestinationPath);
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }
        return failures;
    }

    private static void TryRestoreAttributes(string path, FileAttributes? attributes)
    {
        // Null attributes mean nothing was changed; a missing file is skipped and any failure is
        // ignored, so this never throws.
        if (attributes is not { } value || !File.Exists(path))
            return;
        try
        {
            File.SetAttributes(path, value);
        }
        catch
        {
        }
    }

    private static string ResolveContainedPath(string root, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (Path.IsPathRooted(relativePath))
            throw new IOException("Package entry path must be relative: " + relativePath);
        // The root's trailing separator is trimmed, then root plus one separator must be a prefix:
        // with root /pkg, "a/b.json" gives /pkg/a/b.json, while "../pkgx/b" gives /pkgx/b and
        // fails the /pkg/ test, and "." resolves to the root itself and is refused too.
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        // Windows paths are compared ignoring case; other systems use exact ordinal matching.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparison))
            throw new IOException("Package entry escapes its root: " + relativePath);
        return fullPath;
    }

    private static bool TryCreateHardLink(string newPath, string existingPath)
    {
        try
        {
            // CreateHardLink takes the new name first and returns true on success, while link
            // takes the existing name first and returns 0. Other platforms and any exception, such
            // as a missing native library, give false so the caller copies instead.
            if (OperatingSystem.IsWindows())
                return NativeMethods.CreateHardLink(newPath, existingPath, IntPtr.Zero);
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                return NativeMethods.Link(existingPath, newPath) == 0;
        }
        catch
        {
            return false;
        }
        return false;
    }

    private static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateHardLink", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "link", SetLastError = true)]
        public static extern int Link(string oldpath, string newpath);
    }
}
