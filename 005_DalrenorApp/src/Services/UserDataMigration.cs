using Dalrenor.Core.IO;

namespace Dalrenor.App.Services;

/// <summary>Brings the user's data into the current folders before anything reads them. Each step does nothing once
/// done and nothing on a fresh install.</summary>
internal static class UserDataMigration
{
    /// <summary>Development and release builds share the folders of <see cref="UserDataRoots"/>, so a development
    /// build finds the user's data where a release build keeps it and has no separate root to seed.</summary>
    public static void EnsureDevelopmentRootSeeded()
    {
    }

    /// <summary>Copies the documents and local app data folders of the editor's earlier name into the current ones,
    /// when those don't exist yet. The old folders stay, so projects the registry names there still open. The home
    /// root needs no copy: its readers fall back to the old one file by file.</summary>
    public static void EnsureMigrated()
    {
        CopyIfMissing(LegacyOf(UserDataRoots.DocumentsRoot), UserDataRoots.DocumentsRoot);
        CopyIfMissing(LegacyOf(UserDataRoots.LocalAppDataRoot), UserDataRoots.LocalAppDataRoot);
    }

    private static string LegacyOf(string root)
    {
        var legacy = EnvCompat.ToLegacyName("DALRENOR_")!.TrimEnd('_');
        return Path.Combine(Path.GetDirectoryName(root)!, legacy[..1] + legacy[1..].ToLowerInvariant());
    }

    private static void CopyIfMissing(string from, string to)
    {
        if (Directory.Exists(to) || !Directory.Exists(from)) return;
        // Copied into a staging folder first, so an interrupted copy is tried again next launch.
        var staging = to + ".migrating";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(staging, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(staging, Path.GetRelativePath(from, file)));
        Directory.Move(staging, to);
    }
}
