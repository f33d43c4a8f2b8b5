/*
 * Keeps named project templates as JSON files in a templates folder under a base directory, with
 * an optional legacy folder read alongside it. List merges both folders by file name, ignoring
 * case, and the current folder overrides legacy entries of the same name. Save writes a payload
 * holding the display name, save time, project and optional manifest. TryLoad finds a template
 * through List, checks that its path lies inside one of the folders, and returns a project and
 * manifest re-created by encoding and decoding.
 */
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.IO;

public sealed class ProjectTemplateStore
{
    /// <summary>
    /// A non-blank DALRENOR_TEMPLATES_DIR gives a new store rooted at that value on every access;
    /// otherwise one lazily created default instance is reused.
    /// </summary>
    public static ProjectTemplateStore Shared =>
        EnvCompat.Get("DALRENOR_TEMPLATES_DIR") is { } env && !string.IsNullOrWhiteSpace(env)
            ? new ProjectTemplateStore(env)
            : _instance ??= new();

    static ProjectTemplateStore? _instance;
    public static string DefaultDirectory => Path.Combine(UserDataRoots.HomeRoot, "templates");
    public static string LegacyDirectory => Path.Combine(UserDataRoots.LegacyHomeRoot, "templates");

    readonly string _dir;
    readonly string? _legacyDir;

    /// <summary>
    /// With no base directory, the default and legacy folders are used. With a base directory, a
    /// legacy folder exists only if a legacy base is also passed, and a templates subfolder is
    /// appended to each.
    /// </summary>
    public ProjectTemplateStore(string? baseDirectory = null, string? legacyBaseDirectory = null)
    {
        if (baseDirectory is null)
        {
            _dir = DefaultDirectory;
            _legacyDir = legacyBaseDirectory ?? LegacyDirectory;
        }
        else
        {
            _dir = Path.Combine(baseDirectory, "templates");
            _legacyDir = legacyBaseDirectory is null
                ? null
                : Path.Combine(legacyBaseDirectory, "templates");
        }
    }

    public string TemplateDirectory => _dir;

    public IReadOnlyList<ProjectTemplateInfo> List()
    {
        // Legacy is collected first so that a current template with the same name, compared
        // ignoring case, replaces it.
        var byName = new Dictionary<string, ProjectTemplateInfo>(StringComparer.OrdinalIgnoreCase);
        if (_legacyDir is not null) Collect(_legacyDir, byName);
        Collect(_dir, byName);
        return byName.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static void Collect(string dir, Dictionary<string, ProjectTemplateInfo> byName)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            var info = new FileInfo(f);
            // The listed name is the file name without extension, not the Name stored inside the
            // payload.
            byName[name] = new ProjectTemplateInfo(name, f, info.LastWriteTimeUtc);
        }
    }

    public ProjectTemplateInfo Save(string name, ProjectFile project, MediaManifest? manifest = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(project);
        Directory.CreateDirectory(_dir);
        // Characters invalid in file names become underscores after trimming. For example, "a/b "
        // is saved as a_b.json, and a later save with the same sanitized name overwrites it.
        var file = Sanitize(name);
        var path = Path.Combine(_dir, file + ".json");
        var payload = new ProjectTemplatePayload
        {
            Name = name.Trim(),
            SavedAt = DateTimeOffset.UtcNow,
            Project = project,
            Manifest = manifest,
        };
        var json = JsonSerializer.Serialize(payload, TemplateJson);
        File.WriteAllText(path, json);
        return new ProjectTemplateInfo(name.Trim(), path, DateTimeOffset.UtcNow);
    }

    public bool Remove(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var path = Path.Combine(_dir, Sanitize(name) + ".json");
        // Looks in the current folder first, then in the legacy folder by the same sanitized name.
        if (!File.Exists(path) && _legacyDir is not null)
        {
            var legacy = Path.Combine(_legacyDir, Sanitize(name) + ".json");
            if (File.Exists(legacy)) path = legacy;
        }
        // As a last resort, uses a listed template whose file-derived name equals name, ignoring
        // case.
        if (!File.Exists(path))
        {
            var match = List().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match is null) return false;
            path = match.Path;
        }
        File.Delete(path);
        return true;
    }

    public ProjectTemplateContents? TryLoad(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Names that are rooted or contain a separator are rejected rather than searched for.
        if (Path.IsPathRooted(name) ||
            name.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
            throw new InvalidOperationException("Project template '" + name + "' is not a template name.");

        // Matches either the raw name or its sanitized form against the listed file names.
        var match = List().FirstOrDefault(t =>
            string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.Name, Sanitize(name), StringComparison.OrdinalIgnoreCase));
        if (match is null) return null;
        // The matched file must lie inside the current or legacy templates folder.
        if (!IsTemplatePath(match.Path))
            throw new InvalidOperationException("Project template '" + name + "' is outside the templates directory.");

        ProjectTemplatePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<ProjectTemplatePayload>(File.ReadAllText(match.Path), TemplateJson);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Project template '" + name + "' is unreadable.");
        }

        // A payload with no project or no timelines counts as unreadable, and JSON errors are
        // reported with the same exception.
        if (payload?.Project is null || payload.Project.Timelines.Count == 0)
            throw new InvalidOperationException("Project template '" + name + "' is unreadable.");

        // Round-tripping through Encode and Decode gives a ProjectFile built by the project
        // decoder, and the timeline check is repeated on that result.
        var project = ProjectFile.Decode(payload.Project.Encode());
        if (project.Timelines.Count == 0)
            throw new InvalidOperationException("Project template '" + name + "' is unreadable.");
        var manifest = payload.Manifest is null
            ? null
            : MediaManifest.Decode(payload.Manifest.Encode());
        return new ProjectTemplateContents(project, manifest);
    }

    bool IsTemplatePath(string path)
    {
        if (Dalrenor.Core.Project.PathContainment.IsInside(_dir, path)) return true;
        return _legacyDir is not null
            && Dalrenor.Core.Project.PathContainment.IsInside(_legacyDir, path);
    }

    static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    static readonly JsonSerializerOptions TemplateJson = JsonOptions.ForProject;
}

public sealed record ProjectTemplateInfo(string Name, string Path, DateTimeOffset ModifiedUtc);

public sealed record ProjectTemplateContents(ProjectFile Project, MediaManifest? Manifest);

internal sealed class ProjectTemplatePayload
{
    public string Name { get; set; } = "";
    public DateTimeOffset SavedAt { get; set; }
    public ProjectFile Project { get; set; } = null!;
    public MediaManifest? Manifest { get; set; }
}
