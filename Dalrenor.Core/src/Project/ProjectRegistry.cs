/*
 * Stores every known project folder as one entry in a JSON array file, reloading the whole list
 * from disk on each operation. Every change follows the same cycle: Load the list, edit it in
 * memory, then Save it back through a temporary file, so no state lives between calls. Paths and
 * file URIs are matched through NormalizeComparisonPath, ignoring case. New and re-registered
 * entries are always stored in file URI form.
 */
using System.Text.Json;

namespace Dalrenor.Core.Project;

/// <summary>
/// Persists the registry of locally known projects (file URIs) to a single
/// JSON document.
/// </summary>
public static class ProjectRegistry
{
    private static string RegistryPath
    {
        // Evaluated on every access: a non-null result for DALRENOR_REGISTRY_PATH wins, otherwise the
        // file sits in the documents root.
        get => IO.EnvCompat.Get("DALRENOR_REGISTRY_PATH")
               ?? Path.Combine(IO.UserDataRoots.DocumentsRoot, "project-registry.json");
    }

    public static List<ProjectEntry> Load()
    {
        // A missing file means an empty registry rather than an error; I/O failures while reading
        // still propagate.
        if (!File.Exists(RegistryPath)) return [];
        try
        {
            var bytes = File.ReadAllBytes(RegistryPath);
            // A document holding JSON null deserializes to null and is rejected like malformed
            // JSON, so bad content always surfaces as InvalidDataException.
            return JsonSerializer.Deserialize<List<ProjectEntry>>(
                Models.JsonOptions.StripUtf8Bom(bytes))
                ?? throw new InvalidDataException("Project registry must contain a JSON array.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Project registry is invalid: {RegistryPath}", ex);
        }
    }

    public static void Save(List<ProjectEntry> entries)
    {
        // Read once so the directory, temp file and final move all use the same location.
        string path = RegistryPath;
        string? dir = Path.GetDirectoryName(path);
        if (dir is not null)
            Directory.CreateDirectory(dir);

        // A unique temp name in the same directory keeps concurrent saves apart and lets the move
        // replace the registry in one step, so readers never see a half-written file.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entries,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // Only finds a file after a failed write or move; cleanup errors are ignored so they
            // cannot mask the original exception.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* swallow */ }
        }
    }

    /// <summary>
    /// Registers a project folder.
    /// </summary>
    /// <param name="path">The project folder.</param>
    public static ProjectEntry Register(string path)
    {
        var entries = Load();
        string normalizedPath = Path.GetFullPath(path);
        string fileUrl = new Uri(normalizedPath).AbsoluteUri;

        var existing = entries.Find(e =>
            PathEquals(e.Url, fileUrl) || PathEquals(e.Url, normalizedPath));
        if (existing is not null)
        {
            // Re-registering keeps Id and CreatedDate, refreshes the open time and rewrites Url
            // into URI form.
            existing.LastOpenedDate = DateTimeOffset.UtcNow;
            existing.Url = fileUrl;
            Save(entries);
            return existing;
        }

        var entry = new ProjectEntry
        {
            Id = Guid.NewGuid(),
            Url = fileUrl,
            CreatedDate = DateTimeOffset.UtcNow,
            LastOpenedDate = DateTimeOffset.UtcNow,
        };
        entries.Add(entry);
        Save(entries);
        return entry;
    }

    /// <summary>
    /// Absolute local folder path for a registry entry (<see cref="ProjectEntry.Url"/> stores the project folder).
    /// </summary>
    public static string ResolveEntryPath(ProjectEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return ResolvePathString(entry.Url);
    }

    /// <summary>
    /// Removes a project from the registry.
    /// </summary>
    /// <param name="path">The project path or file URL.</param>
    public static void Remove(string path)
    {
        RemoveMany([path]);
    }

    /// <summary>
    /// Removes several projects from the registry in one atomic save.
    /// </summary>
    public static int RemoveMany(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Blank inputs are dropped; if nothing remains, the registry is never loaded.
        var targets = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(NormalizeComparisonPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (targets.Count == 0)
            return 0;

        var entries = Load();
        // Counts registry entries, which can exceed the number of paths when several entries
        // resolve to one folder; the file is rewritten only if something changed.
        int removed = entries.RemoveAll(e => targets.Contains(NormalizeComparisonPath(e.Url)));
        if (removed > 0)
            Save(entries);
        return removed;
    }

    /// <summary>
    /// Removes registry entries whose project folder is not accessible.
    /// Entries are never deleted from disk by this method.
    /// </summary>
    public static int RemoveMissing()
    {
        var entries = Load();
        int removed = entries.RemoveAll(e => !e.IsAccessible);
        if (removed > 0)
            Save(entries);
        return removed;
    }
    
    /// <summary>
    /// Replaces the registry path entry while preserving the project's id and dates.
    /// Returns null if <paramref name="oldPath"/> is not registered.
    /// </summary>
    public static ProjectEntry? UpdatePath(string oldPath, string newPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPath);

        var entries = Load();
        string normalizedOld = NormalizeComparisonPath(oldPath);
        string normalizedNew = NormalizeComparisonPath(newPath);
        string newUrl = new Uri(normalizedNew).AbsoluteUri;

        // Only the first match is moved, keeping its Id and dates.
        var existing = entries.Find(e => string.Equals(
            NormalizeComparisonPath(e.Url), normalizedOld, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
            return null;

        // Drops any other entry already at the new folder so a rename cannot leave two entries for
        // one path; when old and new normalize alike, the match itself is spared and only its Url
        // is rewritten.
        entries.RemoveAll(e => e != existing
            && string.Equals(NormalizeComparisonPath(e.Url), normalizedNew, StringComparison.OrdinalIgnoreCase));
        existing.Url = newUrl;
        Save(entries);
        return existing;
    }
    
    /// <summary>
    /// Adds entries for project folders that are not already registered.
    /// Returns how many entries were added.
    /// </summary>
    public static int RegisterMany(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var entries = Load();
        // Adding each new path to this set also skips duplicates within the input itself.
        var known = entries.Select(e => NormalizeComparisonPath(e.Url))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int added = 0;
        // One timestamp shared by all added entries, serving as both the default date and the
        // upper bound for dates read from disk.
        DateTimeOffset fallback = DateTimeOffset.UtcNow;
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            string normalized = NormalizeComparisonPath(path);
            if (!known.Add(normalized)) continue;
            DateTimeOffset createdDate = fallback;
            DateTimeOffset lastOpenedDate = fallback;
            try
            {
                if (Directory.Exists(normalized))
                {
                    DateTimeOffset directoryCreated = new(
                        Directory.GetCreationTimeUtc(normalized), TimeSpan.Zero);
                    DateTimeOffset directoryChanged = new(
                        Directory.GetLastWriteTimeUtc(normalized), TimeSpan.Zero);
                    string projectFile = Path.Combine(normalized, "project.json");
                    DateTimeOffset projectChanged = File.Exists(projectFile)
                        ? new DateTimeOffset(File.GetLastWriteTimeUtc(projectFile), TimeSpan.Zero)
                        : directoryChanged;
                    // The last-opened estimate is the later of the folder's write time and
                    // project.json's write time.
                    DateTimeOffset newestActivity = projectChanged > directoryChanged
                        ? projectChanged : directoryChanged;

                    // Times before 2000 or later than now are treated as unreliable and the
                    // fallback is kept; e.g. a folder reporting creation in 1999 gets CreatedDate
                    // set to now.
                    if (directoryCreated.Year >= 2000 && directoryCreated <= fallback)
                        createdDate = directoryCreated;
                    if (newestActivity.Year >= 2000 && newestActivity <= fallback)
                        lastOpenedDate = newestActivity;
                }
            }
            catch
            {
                // inaccessible folders keep the fallback dates
            }

            entries.Add(new ProjectEntry
            {
                Id = Guid.NewGuid(),
                Url = new Uri(normalized).AbsoluteUri,
                CreatedDate = createdDate,
                LastOpenedDate = lastOpenedDate,
            });
            added++;
        }

        if (added > 0)
            Save(entries);
        return added;
    }

    /// <summary>
    /// Turns a file URI into its local path; other strings, and URIs that fail to parse, come back
    /// unchanged.
    /// </summary>
    private static string ResolvePathString(string urlOrPath)
    {
        try
        {
            return urlOrPath.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(urlOrPath).LocalPath
                : urlOrPath;
        }
        catch
        {
            return urlOrPath;
        }
    }

    private static string NormalizeComparisonPath(string urlOrPath)
    {
        string path = ResolvePathString(urlOrPath);
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    private static bool PathEquals(string url1, string url2)
        => string.Equals(
            NormalizeComparisonPath(url1),
            NormalizeComparisonPath(url2),
            StringComparison.OrdinalIgnoreCase);
}
