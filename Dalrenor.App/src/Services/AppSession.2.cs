/*
 * Wraps the process-wide active project held by ProjectHub and handles the disk side of opening,
 * creating and closing project packages. Open and CreateNew both refuse to run while a session is
 * active, so callers must call Close first; each successful open or create records the package
 * path in ProjectRegistry, which LoadRecentProjects reads back. SessionChanged is raised from
 * ProjectHub.ActiveSessionChanged, so it also fires when the hub's session is changed by code
 * outside this class.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Services;

/// <summary>
/// Thin façade over <see cref="ProjectHub.ActiveSession"/> for project lifecycle I/O.
/// </summary>
public sealed class AppSession
{
    public static AppSession Current { get; } = new();

    /// <summary>
    /// Runs once per process and forwards every hub change with the singleton as sender, so
    /// subscribers never see the hub as the source.
    /// </summary>
    static AppSession()
    {
        ProjectHub.ActiveSessionChanged += (_, _) => Current.SessionChanged?.Invoke(Current, EventArgs.Empty);
    }

    public ProjectSession? Session
    {
        get => ProjectHub.ActiveSession;
        // Writing through to the hub is what raises SessionChanged; this class never raises it
        // directly.
        private set => ProjectHub.ActiveSession = value;
    }

    public event EventHandler? SessionChanged;

    /// <summary>
    /// Clean-tree default: every new project package is created here; users open from this folder
    /// or at arbitrary paths anywhere on disk.
    /// </summary>
    public static string ProjectsDirectory
    {
        get
        {
            // A non-blank DALRENOR_PROJECTS_DIR replaces the default Documents\Projects folder
            // completely.
            var env = Core.IO.EnvCompat.Get("DALRENOR_PROJECTS_DIR");
            // A value made only of spaces counts as unset and falls back to the default folder.
            if (!string.IsNullOrWhiteSpace(env))
                return env;
            return Path.Combine(Core.IO.UserDataRoots.DocumentsRoot, "Projects");
        }
    }

    /// <summary>Back-compat alias for user data (not a Projects subfolder).</summary>
    public static string StorageDirectory => Core.IO.UserDataRoots.DocumentsRoot;

    public IReadOnlyList<ProjectEntry> LoadRecentProjects()
    {
        // Most recently opened projects come first.
        var sorted = ProjectRegistry.Load()
                         .OrderByDescending(e => e.LastOpenedDate);

        return sorted.ToList();
    }

    public ProjectSession Open(string packagePath)
    {
        // The full path, not the caller's relative one, is what gets opened and registered.
        var full = Path.GetFullPath(packagePath);
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException($"No project package at {full}");

        var metaPath = Path.Combine(full, "project.json");
        if (!File.Exists(metaPath))
            throw new FileNotFoundException("Not a Dalrenor project (missing project.json)", metaPath);

        // The package is validated before this check, so a bad path reports the missing folder or
        // file even while another project is open.
        if (Session is not null)
            throw new InvalidOperationException("Close the current project before opening another.");

        Session = ProjectSession.Open(full);
        ProjectRegistry.Register(full);
        return Session;
    }

    public ProjectSession CreateNew(
        string name,
        FrameRate? fps = null,
        int width = 1920,
        int height = 1080)
    {
        // A name that is empty or only spaces after sanitizing gets the fallback name.
        name = SanitizeProjectName(name);
        if (string.IsNullOrWhiteSpace(name))
            name = "Untitled Project";

        if (Session is not null)
            throw new InvalidOperationException("Close the current project before creating another.");

        Directory.CreateDirectory(ProjectsDirectory);
        // The project name only shapes the package folder name; it is not passed into the new
        // session.
        var packagePath = AllocateUniquePackagePath(ProjectsDirectory, name);
        Directory.CreateDirectory(packagePath);
        Directory.CreateDirectory(Path.Combine(packagePath, "media"));

        var session = ProjectSession.CreateNew("Timeline 1", 30, width, height, fps);
        // The package is saved before it becomes active, so a failed save leaves no session set
        // and nothing registered.
        session.Save(packagePath);

        Session = session;
        ProjectRegistry.Register(packagePath);
        return session;
    }

    public void Close(bool save = true)
    {
        if (Session is null)
            return;
        // A session with no PackagePath is dropped unsaved even when save is true.
        if (save && Session.PackagePath is not null)
            Session.Save();
        Session = null;
    }

    public void RemoveFromRegistry(string packagePath) => ProjectRegistry.Remove(packagePath);

    public static void RevealInExplorer(string packagePath)
    {
        var full = Path.GetFullPath(packagePath);
        if (Directory.Exists(full) || File.Exists(full))
        {
            // The /select switch opens Explorer with the item highlighted; the quotes keep paths
            // with spaces intact.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{full}\"",
                UseShellExecute = true,
            });
            return;
        }

        // If the target no longer exists, its parent folder is opened instead; if that is missing
        // too, nothing happens.
        var parent = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{parent}\"",
                UseShellExecute = true,
            });
        }
    }

    public static string PathFromEntry(ProjectEntry entry)
    {
        var url = entry.Url;
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return new Uri(url).LocalPath;
        return url;
    }

    public static string SanitizeProjectName(string name)
    {
        // Each invalid file-name character becomes an underscore, so " a:b " yields "a_b".
        name = name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    public static string AllocateUniquePackagePath(string parentDir, string name) =>
        ProjectConstants.AllocateUniquePackagePath(parentDir, name);
}
