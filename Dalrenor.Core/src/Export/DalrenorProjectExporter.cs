/*
 * Builds a standalone copy of an open project as a package directory. Export normalises and checks
 * the source and destination paths, then stages everything in a hidden ".partial" directory beside
 * the destination. It walks the manifest entries in order, copying each file it can resolve into
 * the staging media folder and rewriting that entry to point there. It then writes project.json,
 * media.json, the optional generation log, the thumbnail and the chat tree, and swaps the staging
 * directory into place. The Report gathers counts, ids and byte totals along the way, and on any
 * exception the staging directory is deleted before the exception is rethrown.
 */
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Export
{
    /// <summary>
    /// Exports a self-contained <c>.dalrenor-project</c> package (a directory) by copying
    /// project files, internal-cache media, and external-reference media into the destination.
    /// Uses the media manifest for resolution. Authorized external files are collected.
    /// </summary>
    public static class DalrenorProjectExporter
    {
        /// <summary>
        /// Subdirectory copied as a whole tree from the source package, when it exists there.
        /// </summary>
        public const string ChatDirectoryName = "chat";

        /// <summary>
        /// Names a manifest entry that was not copied, by its id and display name.
        /// </summary>
        public sealed class MissingEntry
        {
            public required string Id { get; init; }
            public required string Name { get; init; }
        }

        /// <summary>
        /// Collects the results of one Export call and is returned to the caller only after the
        /// swap succeeds.
        /// </summary>
        public sealed class Report
        {
            /// <summary>Media manifest entries whose source file was copied from project <c>media/</c> (internal cache).</summary>
            public int CopiedInternal { get; set; }

            /// <summary>
            /// Ids of external-source entries whose file ended up in the package, including entries
            /// that reused a copy made for an earlier entry.
            /// </summary>
            public List<string> Collected { get; } = new();
            /// <summary>
            /// Entries whose path resolved to null or to a file that does not exist.
            /// </summary>
            public List<MissingEntry> Missing { get; } = new();
            /// <summary>
            /// External entries skipped because there was no resolver or their state was not
            /// Allowed; their paths are never resolved.
            /// </summary>
            public List<MissingEntry> NotAllowed { get; } = new();
            /// <summary>
            /// Sum of the sizes of the copied files, counting each distinct source file once.
            /// </summary>
            public long TotalBytes { get; set; }

            /// <summary>
            /// Human-readable warnings about anything that could not be copied, in plain language a
            /// user can act on rather than developer jargon about "entries".
            /// </summary>
            public IReadOnlyList<string> Warnings
            {
                get
                {
                    // There are at most two warnings. For example, Missing.Count 1 and
                    // NotAllowed.Count 3 yield "1 media file was missing…" followed by "3 files
                    // outside the project were not included…".
                    var warnings = new List<string>(2);
                    if (Missing.Count > 0)
                    {
                        var word = Missing.Count == 1 ? "media file was" : "media files were";
                        warnings.Add($"{Missing.Count} {word} missing and could not be included.");
                    }

                    if (NotAllowed.Count > 0)
                    {
                        var word = NotAllowed.Count == 1
                            ? "file outside the project was"
                            : "files outside the project were";
                        warnings.Add(
                            $"{NotAllowed.Count} {word} not included because Dalrenor has not been allowed to use them.");
                    }

                    return warnings;
                }
            }
        }

        /// <summary>
        /// A null sourcePackageDirectory makes every project-source entry count as missing and
        /// skips the thumbnail and chat copies. progress receives the fraction of entries processed
        /// so far.
        /// </summary>
        public static Report Export(
            ProjectFile projectFile,
            MediaManifest manifest,
            string? sourcePackageDirectory,
            string destPackageDirectory,
            byte[]? generationLogBytes = null,
            Action<double>? progress = null,
            bool replaceExistingPackage = false,
            MediaResolver? resolver = null)
        {
            ArgumentNullException.ThrowIfNull(projectFile);
            ArgumentNullException.ThrowIfNull(manifest);

            if (string.IsNullOrWhiteSpace(destPackageDirectory))
                throw new ArgumentException("Destination package path is required.", nameof(destPackageDirectory));

            // Both paths are made absolute with no trailing separator, so the overlap test and
            // GetDirectoryName see canonical forms; "out/pkg/" becomes a full path ending in "pkg"
            // whose parent is "out".
            destPackageDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destPackageDirectory));
            if (sourcePackageDirectory is not null)
                sourcePackageDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePackageDirectory));

            // This check and the destination check both run before anything is created, so a
            // refused export leaves no staging directory behind.
            if (sourcePackageDirectory is not null
                && PathsOverlap(sourcePackageDirectory, destPackageDirectory))
                throw new InvalidOperationException(
                    "Self-contained export destination must not overlap the open package path.");
            RequireWritableDestination(destPackageDirectory, replaceExistingPackage);

            var parent = Path.GetDirectoryName(destPackageDirectory);
            if (parent is null)
                throw new InvalidOperationException("Destination has no parent directory.");
            Directory.CreateDirectory(parent);

            // A fresh Guid names the staging directory, and the Exists/Delete step clears any
            // leftover directory that already has that name.
            var partial = Path.Combine(parent, $".dalrenor-export-{Guid.NewGuid():N}.partial");
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
            Directory.CreateDirectory(partial);

            var mediaDir = Path.Combine(partial, "media");
            Directory.CreateDirectory(mediaDir);

            try
            {
                var collected = new Report();
                var newEntries = new List<MediaManifestEntry>();
                // Maps a full source path to the package-relative path already assigned to it,
                // comparing paths with the same comparer as ExternalMediaGrants.
                var copiedBySource = new Dictionary<string, string>(ExternalMediaGrants.PathComparer);

                // Math.Max(1, …) keeps the divisor non-zero. With four entries, progress reports
                // 0.25, 0.5, 0.75 and 1.0, each before that entry is processed.
                int totalEntries = Math.Max(1, manifest.Entries.Count);
                for (int i = 0; i < manifest.Entries.Count; i++)
                {
                    var entry = manifest.Entries[i];
                    progress?.Invoke((double)(i + 1) / totalEntries);

                    // Authorizing external media is not enough by itself: it also must still be
                    // available. Any other state is treated as not allowed.
                    if (entry.Source is MediaSource.ExternalSource)
                    {
                        if (resolver is null || resolver.ExternalState(entry) != ExternalMediaState.Allowed)
                        {
                            // The entry stays in the new manifest with its original source, so the
                            // package still lists it even though its file is absent.
                            collected.NotAllowed.Add(new MissingEntry { Id = entry.Id, Name = entry.Name });
                            newEntries.Add(CloneEntry(entry));
                            continue;
                        }
                    }

                    var sourcePath = ResolveSourcePath(entry, sourcePackageDirectory, resolver);
                    if (sourcePath is null || !File.Exists(sourcePath))
                    {
                        // Missing entries are likewise kept unchanged in the new manifest.
                        collected.Missing.Add(new MissingEntry { Id = entry.Id, Name = entry.Name });
                        newEntries.Add(CloneEntry(entry));
                        continue;
                    }

                    var fullSource = Path.GetFullPath(sourcePath);
                    string relativePath;
                    // Entries that resolve to the same file, compared on the full path as the file
                    // system compares paths, share one copy and one relative path; only the first copy adds to
                    // TotalBytes.
                    if (copiedBySource.TryGetValue(fullSource, out var existingRel))
                    {
                        relativePath = existingRel;
                    }
                    else
                    {
                        // UniquePath picks a name that is not yet used. overwrite: false makes a
                        // name collision throw rather than replace a file copied earlier.
                        var copyFileName = PreferredFileName(entry, sourcePath);
                        var destPath = UniquePath(mediaDir, copyFileName);
                        File.Copy(sourcePath, destPath, overwrite: false);
                        // The manifest path always uses a forward slash, whatever the platform
                        // separator is.
                        relativePath = "media/" + Path.GetFileName(destPath);
                        copiedBySource[fullSource] = relativePath;
                        collected.TotalBytes += new FileInfo(destPath).Length;
                        // Counts only project-source entries that caused a new copy; an entry that
                        // reuses an earlier copy adds nothing.
                        if (entry.Source is MediaSource.ProjectSource) collected.CopiedInternal++;
                    }

                    if (entry.Source is MediaSource.ExternalSource)
                        collected.Collected.Add(entry.Id);

                    var cloned = CloneEntry(entry);
                    // Every copied entry becomes a project source inside the new package, whatever
                    // source it had before.
                    cloned.Source = MediaSource.Project(relativePath);
                    newEntries.Add(cloned);
                }

                // The version carries over unchanged, and the folders are cloned so the new
                // manifest shares no folder objects with the old one.
                var destManifest = new MediaManifest
                {
                    Version = manifest.Version,
                    Entries = newEntries,
                    Folders = manifest.Folders.Select(CloneFolder).ToList(),
                };

                File.WriteAllBytes(Path.Combine(partial, "project.json"), projectFile.Encode());
                File.WriteAllBytes(Path.Combine(partial, "media.json"), destManifest.Encode());
                // A null or empty log produces no generation-log.json file.
                if (generationLogBytes is { Length: > 0 })
                    File.WriteAllBytes(
                        Path.Combine(partial, "generation-log.json"),
                        generationLogBytes);

                if (sourcePackageDirectory is not null)
                {
                    CopyIfPresent(sourcePackageDirectory, partial, "thumbnail.jpg");
                    CopyDirectoryIfPresent(sourcePackageDirectory, partial, ChatDirectoryName);
                }

                // Recheck the destination immediately before replacement: a directory may appear
                // during a large export and must never be swapped away without consent.
                RequireWritableDestination(destPackageDirectory, replaceExistingPackage);

                // Staging is handed over only after the second destination check; the last
                // argument is the prefix used for backups.
                PackageDirectorySwap.Replace(partial, destPackageDirectory, ".dalrenor-export-backup-");
                return collected;
            }
            catch
            {
                // Errors during cleanup are swallowed so that the original exception, not a
                // cleanup error, is the one that propagates.
                try { if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// projectUrl receives the source package directory. External sources are delegated to the
        /// resolver, and a null resolver gives null. Project sources need a non-empty package
        /// directory, and every other case returns null, which Export records as Missing.
        /// </summary>
        private static string? ResolveSourcePath(
            MediaManifestEntry entry,
            string? projectUrl,
            MediaResolver? resolver)
        {
            switch (entry.Source)
            {
                case MediaSource.ExternalSource:
                    return resolver?.ResolvePathForTransfer(entry);
                case MediaSource.ProjectSource ps when !string.IsNullOrEmpty(projectUrl):
                    return MediaResolver.ResolveProjectPath(projectUrl, ps.RelativePath);
                default:
                    return null;
            }
        }

        /// <summary>
        /// PackageRefusal returns a message when the destination may not be written, and that
        /// message becomes the exception text.
        /// </summary>
        private static void RequireWritableDestination(string destination, bool replaceExistingPackage)
        {
            var kind = ExportDestination.Inspect(destination);
            if (ExportDestination.PackageRefusal(destination, kind, replaceExistingPackage) is { } refusal)
                throw new InvalidOperationException(refusal);
        }

        private static bool PathsOverlap(string a, string b) => ExportDestination.Overlaps(a, b);

        /// <summary>
        /// Project files keep their own name, while external files are renamed. For example, id
        /// "a1b2c3d4e5f6" with source "/x/clip.MOV" gives "import-a1b2c3d4.MOV", and an id shorter
        /// than eight characters is used whole.
        /// </summary>
        private static string PreferredFileName(MediaManifestEntry entry, string sourcePath)
        {
            if (entry.Source is MediaSource.ProjectSource)
                return Path.GetFileName(sourcePath);

            var ext = Path.GetExtension(sourcePath);
            var shortId = entry.Id.Length >= 8 ? entry.Id[..8] : entry.Id;
            var baseName = "import-" + shortId;
            return string.IsNullOrEmpty(ext) ? baseName : baseName + ext;
        }

        /// <summary>
        /// Appends -1, -2, … before the extension until the name is free. If "clip.mp4" and
        /// "clip-1.mp4" are both taken, the result is "clip-2.mp4".
        /// </summary>
        private static string UniquePath(string dir, string preferredName)
        {
            var candidate = Path.Combine(dir, preferredName);
            if (!File.Exists(candidate)) return candidate;

            var stem = Path.GetFileNameWithoutExtension(preferredName);
            var ext = Path.GetExtension(preferredName);
            for (int n = 1; ; n++)
            {
                var alt = $"{stem}-{n}{ext}";
                candidate = Path.Combine(dir, alt);
                if (!File.Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// The source file is checked for a reparse point before copying, and an existing file at
        /// the target is overwritten.
        /// </summary>
        private static void CopyIfPresent(string sourceRoot, string destRoot, string fileName)
        {
            var from = Path.Combine(sourceRoot, fileName);
            if (!File.Exists(from)) return;
            RejectReparsePoint(from);
            File.Copy(from, Path.Combine(destRoot, fileName), overwrite: true);
        }

        private static void CopyDirectoryIfPresent(string sourceRoot, string destRoot, string dirName)
        {
            var fromDir = Path.Combine(sourceRoot, dirName);
            if (!Directory.Exists(fromDir)) return;
            var toDir = Path.Combine(destRoot, dirName);
            CopyTree(fromDir, toDir);
        }

        /// <summary>
        /// Checks every directory and file on the way down. The first reparse point throws, which
        /// aborts Export and, through its catch, removes the staging directory.
        /// </summary>
        private static void CopyTree(string source, string dest)
        {
            RejectReparsePoint(source);
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.EnumerateFiles(source))
            {
                RejectReparsePoint(file);
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
            }

            foreach (var sub in Directory.EnumerateDirectories(source))
                CopyTree(sub, Path.Combine(dest, Path.GetFileName(sub)));
        }

        private static void RejectReparsePoint(string path)
        {
            // The ReparsePoint attribute bit marks symbolic links and junctions; only
            // File.GetAttributes is consulted.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new NotSupportedException(
                    "Self-contained export does not follow reparse points: " + path);
        }

        /// <summary>
        /// Copies the listed properties one by one; reference-valued properties are shared with the
        /// original entry rather than duplicated.
        /// </summary>
        private static MediaManifestEntry CloneEntry(MediaManifestEntry e) => new()
        {
            Id = e.Id,
            Name = e.Name,
            Type = e.Type,
            Source = e.Source,
            Duration = e.Duration,
            GenerationInput = e.GenerationInput,
            SourceWidth = e.SourceWidth,
            SourceHeight = e.SourceHeight,
            SourceFps = e.SourceFps,
            HasAudio = e.HasAudio,
            FolderId = e.FolderId,
            CachedRemoteUrl = e.CachedRemoteUrl,
            CachedRemoteUrlExpiresAt = e.CachedRemoteUrlExpiresAt,
            GenerationStatus = e.GenerationStatus,
            ImportInput = e.ImportInput,
        };

        private static MediaFolder CloneFolder(MediaFolder f) =>
            new() { Id = f.Id, Name = f.Name, ParentFolderId = f.ParentFolderId };
    }
}
