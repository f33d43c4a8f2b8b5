/*
 * Holds the single active project session through ProjectHub and forwards its change
 * notifications. It also puts the recent-projects registry and the package operations behind one
 * object. Open and CreateNew both require that no session is current. Close saves the session if
 * it has a package path, then clears it. Delete, rename and duplicate are delegated to
 * ProjectPackageOperations, which gets the current session's package path. Deletion uses a Recycle
 * Bin move built here on the shell's SHFileOperationW, and Explorer helpers plus name and path
 * utilities complete the class.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.IO;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Services;

/// <summary>
/// Application-level state: holds the active <see cref="Session"/> and persists the
/// recent-projects registry. Presentation-free (no WinUI types) so it stays testable.
/// </summary>
public sealed class AppSession
{
    /// <summary>
    /// The one shared instance; the static constructor's forwarding handler always raises
    /// SessionChanged on this object.
    /// </summary>
    public static AppSession Current { get; } = new();

    static AppSession()
    {
        // Re-raises ProjectHub's ActiveSessionChanged as SessionChanged, with Current as sender
        // and empty args.
        ProjectHub.ActiveSessionChanged += (_, _) => Current.SessionChanged?.Invoke(Current, EventArgs.Empty);
    }

    /// <summary>
    /// The state lives in ProjectHub, not in this class; the private setter means only Open,
    /// CreateNew and Close change it from here.
    /// </summary>
    public ProjectSession? Session
    {
        get => ProjectHub.ActiveSession;
        private set => ProjectHub.ActiveSession = value;
    }

    /// <summary>Fires whenever the active project session changes or is closed (e.g. New / restart).</summary>
    public event EventHandler? SessionChanged;

    /// <summary>Fixed location for auto-managed project packages (<c>Projects</c> under the documents root, or <c>DALRENOR_PROJECTS_DIR</c>).</summary>
    public static string ProjectsDirectory =>
        EnvCompat.Get("DALRENOR_PROJECTS_DIR") is { } overrideDir && !string.IsNullOrWhiteSpace(overrideDir)
            ? overrideDir
            : Path.Combine(UserDataRoots.DocumentsRoot, "Projects");

    /// <summary>App storage root (the documents root).</summary>
    public static string StorageDirectory => UserDataRoots.DocumentsRoot;

    /// <summary>All recent projects (newest first), for the Home gallery and command palette.</summary>
    public IReadOnlyList<ProjectEntry> LoadRecentProjects() =>
        ProjectRegistry.Load().OrderByDescending(e => e.LastOpenedDate).ToList();

    /// <summary>Open an existing project package at <paramref name="packagePath"/> and make it current.</summary>
    public ProjectSession Open(string packagePath)
    {
        // Resolves a relative path once, so the checks, the session and the registry entry all use
        // the same full path.
        string path = Path.GetFullPath(packagePath);
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"No project package at {path}");
        }
        string manifest = Path.Combine(path, "project.json");
        // A folder counts as a project only if it contains project.json.
        if (!File.Exists(manifest))
        {
            throw new FileNotFoundException("Not a Dalrenor project (missing project.json)", manifest);
        }

        // The package checks run before this guard, so a missing package is reported even while a
        // project is open. The registry is updated only after ProjectSession.Open returns, so a
        // failed open leaves the list untouched.
        if (Session is not null) throw new InvalidOperationException("Close the current project before opening another.");
        Session = ProjectSession.Open(path);
        ProjectRegistry.Register(path);
        return Session;
    }

    /// <summary>Create a new project package, open it, and make it current.</summary>
    public ProjectSession CreateNew(string name, FrameRate? fps = null, int width = 1920, int height = 1080)
    {
        // Sanitizing can leave a blank name (for example input "   "), which then falls back to
        // the default.
        name = SanitizeProjectName(name);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Untitled Project";
        }

        if (Session is not null) throw new InvalidOperationException("Close the current project before creating another.");

        Directory.CreateDirectory(ProjectsDirectory);
        // Picks a folder name under the projects directory that is not already taken; the package
        // folder and its media subfolder are created before any session exists.
        string path = AllocateUniquePackagePath(ProjectsDirectory, name);
        Directory.CreateDirectory(path);
        Directory.CreateDirectory(Path.Combine(path, "media"));

        // The new project starts with one timeline named "Timeline 1". It is saved into the
        // package before becoming current, so a failed save leaves Session and the registry
        // unchanged, although the folders remain.
        var session = ProjectSession.CreateNew("Timeline 1", 30, width, height, fps);
        session.Save(path);
        Session = session;
        ProjectRegistry.Register(path);
        return session;
    }

    /// <summary>Save any open project to disk and clear the active session.</summary>
    public void Close(bool save = true)
    {
        if (Session is null) return;
        // A session without a package path is dropped unsaved, even when save is true.
        if (save && Session.PackagePath is not null)
        {
            // A null target path saves in place.
            Session.Save(null);
        }

        // Reached only if Save did not throw; a failing save leaves the session current.
        Session = null;
    }

    public void RemoveFromRegistry(string packagePath) => ProjectRegistry.Remove(packagePath);

    /// <summary>Remove many projects from the list in one disk write (used by Clean up).</summary>
    public int RemoveManyFromRegistry(IEnumerable<string> packagePaths) =>
        ProjectRegistry.RemoveMany(packagePaths);

    /// <summary>Clean up: drop every stale project entry from the list.</summary>
    public int RemoveMissingFromRegistry() => ProjectRegistry.RemoveMissing();

    /// <summary>Re-adds previously-discovered project packages to the list.</summary>
    public int RegisterManyProjects(IEnumerable<string> packagePaths) => ProjectRegistry.RegisterMany(packagePaths);

    /// <summary>Move a project package to the Windows Recycle Bin and remove it from the list (recoverable).</summary>
    public DeleteProjectResult DeleteProjectToRecycleBin(string packagePath) =>
        ProjectPackageOperations.DeleteToRecycleBin(packagePath, SendDirectoryToRecycleBin, Session?.PackagePath, true);

    /// <summary>Move many project packages to the Windows Recycle Bin.</summary>
    public BatchDeleteResult DeleteProjectsToRecycleBin(
        IEnumerable<string> packagePaths,
        bool removeFromRegistry = true,
        CancellationToken ct = default) =>
        ProjectPackageOperations.DeleteManyToRecycleBin(packagePaths, SendDirectoryToRecycleBin, Session?.PackagePath, removeFromRegistry, ct);

    /// <summary>Rename a project package folder and keep the list entry + open session in sync.</summary>
    public string RenameProject(string packagePath, string newDisplayName) =>
        ProjectPackageOperations.RenameProject(packagePath, newDisplayName, Session?.PackagePath);

    /// <summary>Duplicate a project package folder; returns the new package path.</summary>
    public string DuplicateProject(string packagePath, CancellationToken ct = default) =>
        ProjectPackageOperations.DuplicateProject(packagePath, ct);

    /// <summary>
    /// Compares packages under ProjectsDirectory with a freshly loaded registry, to find those the
    /// list does not hold.
    /// </summary>
    public IReadOnlyList<DiscoveredProject> DiscoverUnmanagedProjects(CancellationToken ct = default) =>
        ProjectPackageOperations.DiscoverUnmanagedProjects(ProjectsDirectory, ProjectRegistry.Load(), ct);

    public static void OpenProjectsFolder()
    {
        // Creating the folder first means Explorer always has a target; the path is quoted so
        // spaces survive as one argument.
        Directory.CreateDirectory(ProjectsDirectory);
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{ProjectsDirectory}\"", UseShellExecute = true });
    }

    /// <summary>
    /// Moves one folder to the Recycle Bin through the shell. UNC paths and non-fixed drives are
    /// refused up front. A shell-reported abort becomes OperationCanceledException and any nonzero
    /// return becomes IOException.
    /// </summary>
    private static void SendDirectoryToRecycleBin(string folder)
    {
        // Trims a trailing separator, so "C:\Projects\A\" becomes "C:\Projects\A" before the share
        // check and the shell call.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // A leading double backslash marks a UNC network path.
        if (full.StartsWith("\\\\", StringComparison.Ordinal))
        {
            throw new IOException(
                "Projects on a network share cannot be moved to the Windows Recycle Bin. " +
                "Use Remove from list or delete the folder in Explorer.");
        }

        string? root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root))
        {
            var drive = new DriveInfo(root);
            // Any drive type other than Fixed (removable, network-mapped, optical and so on) is
            // rejected.
            if (drive.DriveType is not DriveType.Fixed)
            {
                throw new IOException(
                    "Projects on removable or non-local drives may not support the Windows Recycle Bin. " +
                    "Use Remove from list or delete the folder in Explorer.");
            }
        }

        // pFrom is a list of null-terminated paths ended by an empty entry, so two nulls close the
        // single path.
        string pathList = full + '\0' + '\0';
        int result;
        bool aborted;
        // Pointer size selects the struct layout: the 32-bit form is declared with Pack = 1 and
        // the 64-bit form with default alignment.
        if (IntPtr.Size == 4)
        {
            var op = new ShFileOpStruct32
            {
                wFunc = FO_DELETE,
                pFrom = pathList,
                fFlags = FOF_ALLOWUNDO | FOF_SILENT | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING,
            };
            result = SHFileOperation32(ref op);
            aborted = op.fAnyOperationsAborted;
        }
        else
        {
            var op = new ShFileOpStruct64
            {
                wFunc = FO_DELETE,
                pFrom = pathList,
                fFlags = FOF_ALLOWUNDO | FOF_SILENT | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING,
            };
            result = SHFileOperation64(ref op);
            aborted = op.fAnyOperationsAborted;
        }

        // An abort is checked before the return code, so a cancelled move is reported as
        // cancellation, not as a shell error.
        if (aborted)
        {
            throw new OperationCanceledException("Moving the project to the Recycle Bin was canceled.");
        }

        if (result != 0)
        {
            // The code is shown in hex; for example a return of 2 reads "shell error 0x2".
            throw new IOException($"Windows could not move the project to the Recycle Bin (shell error 0x{result:X}).");
        }
    }

    #region Shell recycle

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Field order must match the native struct, because the shell reads it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct32
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct64
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    /// <summary>
    /// Both imports bind the same entry point and differ only in the struct type they marshal.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    private static extern int SHFileOperation32(ref ShFileOpStruct32 fileOp);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    private static extern int SHFileOperation64(ref ShFileOpStruct64 fileOp);

    #endregion

    /// <summary>
    /// Selects the item in Explorer if it still exists. Otherwise it opens the parent folder, and
    /// it does nothing if neither exists.
    /// </summary>
    public static void RevealInExplorer(string packagePath)
    {
        string path = Path.GetFullPath(packagePath);
        if (Directory.Exists(path) || File.Exists(path))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true,
            });
            return;
        }

        string? parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{parent}\"",
                UseShellExecute = true,
            });
        }
    }

    public static string PathFromEntry(ProjectEntry entry)
    {
        string url = entry.Url;
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return new Uri(url).LocalPath;
        }

        return url;
    }

    /// <summary>
    /// Replaces each character Windows forbids in file names with an underscore, so "My/Project"
    /// becomes "My_Project".
    /// </summary>
    public static string SanitizeProjectName(string name)
    {
        name = name.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name.Trim();
    }

    public static string AllocateUniquePackagePath(string parentDir, string name) =>
        ProjectConstants.AllocateUniquePackagePath(parentDir, name);
}
