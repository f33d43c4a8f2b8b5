using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Services;

/// <summary>Persists the editor's panel-layout preferences as one small JSON file under the per-user local app-data root — never inside any project, so it stays with the user rather than travelling with a project between machines.</summary>
public static class EditorLayoutStore
{
    /// <summary>The file's full path under the per-user local appdata root.</summary>
    public static string DefaultPath => Path.Combine(UserDataRoots.LocalAppDataRoot, "editor-layout.json");

    /// <summary>Load and clamp the saved preferences, defaulting (Media|Program only) on the first run or on a missing/corrupt file. Never throws.</summary>
    public static EditorLayoutPreferences Load(string? path = null)
    {
        string location = path ?? DefaultPath;
        try
        {
            // A missing file is the first-run case and gets the same Media|Program default as a
            // corrupt one.
            if (!File.Exists(location)) return EditorLayoutPreferences.ForPreset(EditorLayoutPreset.Media);
            return EditorLayoutPreferences.FromJson(File.ReadAllText(location));
        }
        catch
        {
            return EditorLayoutPreferences.ForPreset(EditorLayoutPreset.Media);
        }
    }

    /// <summary>Clamp, then persist the preferences, atomically (temp file then move) so a crash mid-write cannot leave a half-written file behind.</summary>
    public static void Save(EditorLayoutPreferences prefs, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        string location = path ?? DefaultPath;
        string? directory = Path.GetDirectoryName(location);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Clamped before writing so the file on disk never holds values that Load would have to
        // correct.
        EditorLayoutPreferences safe = EditorLayoutPreferences.Clamp(prefs);
        // The temp file sits beside the target, so the move stays in one directory; a failed write
        // leaves the old file untouched, though the .tmp may remain.
        string temp = location + ".tmp";
        File.WriteAllText(temp, safe.ToJson());
        File.Move(temp, location, overwrite: true);
    }
}
