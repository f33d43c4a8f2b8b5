using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Project;

/// <summary>
/// One row of the per-user project registry. The JSON key names (<c>url</c>,
/// <c>createdDate</c>, <c>lastOpenedDate</c>) match OpenCut's
/// <c>apps/desktop/src/renderer/src/stores/project-registry.ts</c> so a registry
/// written by either app can be read by the other.
/// </summary>
public sealed class ProjectEntry
{
    /// <summary>Project directory — a <c>file:</c> URI inside the registry on disk.</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("createdDate")]
    public DateTimeOffset CreatedDate { get; set; }

    [JsonPropertyName("lastOpenedDate")]
    public DateTimeOffset LastOpenedDate { get; set; }

    /// <summary>Derived from the project's folder name.</summary>
    [JsonIgnore]
    public string Name
    {
        get
        {
            try
            {
                // The trailing separator is trimmed, otherwise the file name would be empty. Only a
                // package extension is dropped: "My.Project" stays "My.Project".
                var path = (Url.StartsWith("file:") ? new Uri(Url).LocalPath : Url)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return ProjectConstants.HasPackageExtension(path) ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>Whether the project's directory still exists (mirrors OpenCut's renderability check).</summary>
    [JsonIgnore]
    public bool IsAccessible
    {
        get
        {
            try
            {
                var path = Url.StartsWith("file:") ? new Uri(Url).LocalPath : Url;
                return Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}

/// <summary>
/// The per-user project registry, <c>project-registry.json</c> under
/// <see cref="Dalrenor.Core.IO.UserDataRoots.DocumentsRoot"/> (or the path in
/// <c>DALRENOR_REGISTRY_PATH</c>) — a JSON array the same shape OpenCut writes.
/// </summary>
/// <remarks>
/// The registry sits under Dalrenor's own documents root, not OpenCut's paths, so the two
/// registries cannot collide.
/// </remarks>
public static class ProjectRegistry
{
    /// <summary>
    /// The environment variable is read on every access, so an override takes effect without a
    /// restart.
    /// </summary>
    private static string RegistryPath
        => EnvCompat.Get("DALRENOR_REGISTRY_PATH")
           ?? Path.Combine(UserDataRoots.DocumentsRoot, "project-registry.json");

    public static List<ProjectEntry> Load()
    {
        // Only a missing file gives an empty list. A file that is corrupt or holds JSON null
        // throws InvalidDataException instead of being silently emptied.
        if (!File.Exists(RegistryPath))
            return new List<ProjectEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<ProjectEntry>>(
                       Models.JsonOptions.StripUtf8Bom(File.ReadAllBytes(RegistryPath))) ??
                   throw new InvalidDataException("Project registry must contain a JSON array.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Project registry is invalid: {RegistryPath}", ex);
        }
    }

    public static void Save(List<ProjectEntry> entries)
    {
        var path = RegistryPath;
        var directory = Path.GetDirectoryName(path);
        if (directory != null)
            Directory.CreateDirectory(directory);
        // A unique temp name per call keeps two concurrent saves from writing the same temp file.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(entries,
                new JsonSerializerOptions { WriteIndented = true });
            // Writing to the temp file first means a failed write leaves the previous registry
            // untouched.
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, path, true);
        }
        finally
        {
            // After a successful move the temp file is gone. After a failure it is deleted here,
            // and the original exception still propagates.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Best-effort temp cleanup; the registry itself was replaced atomically.
            }
        }
    }

    /// <summary>Register a project (or refresh its <c>lastOpenedDate</c> if already known).</summary>
    public static ProjectEntry Register(string path)
    {
        var entries = Load();
        var normalizedPath = Path.GetFullPath(path);
        // AbsoluteUri percent-encodes, so a space becomes %20. That is why matching goes through
        // PathEquals.
        var fileUrl = new Uri(normalizedPath).AbsoluteUri;

        // Both URI entries and plain-path entries are matched.
        var existing = entries.Find(e =>
            PathEquals(e.Url, fileUrl) || PathEquals(e.Url, normalizedPath));
        if (existing != null)
        {
            // CreatedDate is kept and only the open time is refreshed.
            existing.LastOpenedDate = DateTimeOffset.UtcNow;
            existing.Url = fileUrl; // normalize legacy plain paths to file: URIs
            Save(entries);
            return existing;
        }

        var entry = new ProjectEntry
        {
            Id = Guid.NewGuid(),
            Url = fileUrl,
            CreatedDate = DateTimeOffset.UtcNow,
            LastOpenedDate = DateTimeOffset.UtcNow
        };
        entries.Add(entry);
        Save(entries);
        return entry;
    }

    /// <summary>Drop a project from the registry by path (quarantine/delete cleanup).</summary>
    public static void Remove(string path)
    {
        var entries = Load();
        var normalizedPath = Path.GetFullPath(path);
        var fileUrl = new Uri(normalizedPath).AbsoluteUri;
        // Every matching entry is removed, including duplicates. The file is saved even when
        // nothing matched.
        entries.RemoveAll(e =>
            PathEquals(e.Url, fileUrl) || PathEquals(e.Url, normalizedPath));
        Save(entries);
    }

    /// <summary>
    /// Compare a registry URL against a candidate path/URL with <b>file-system</b> semantics.
    /// Registry URLs are already encoded (<c>%20</c>, <c>%C3%A9</c>, …); a literal string
    /// compare with a space/unicode path would never match, so an open-existing project would
    /// register a duplicate.
    /// </summary>
    private static bool PathEquals(string url1, string url2)
    {
        try
        {
            var p1 = url1.StartsWith("file:") ? new Uri(url1).LocalPath : url1;
            var p2 = url2.StartsWith("file:") ? new Uri(url2).LocalPath : url2;
            return string.Equals(Path.GetFullPath(p1), Path.GetFullPath(p2), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If either side cannot be parsed or resolved, fall back to a case-insensitive literal
            // compare.
            return string.Equals(url1, url2, StringComparison.OrdinalIgnoreCase);
        }
    }

}
