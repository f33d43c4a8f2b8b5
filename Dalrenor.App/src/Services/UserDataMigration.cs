using Dalrenor.Core.IO;

namespace Dalrenor.App.Services;

/// <summary>Brings the user's data into the current folders before anything reads them. Each step does nothing once
/// done and nothing on a fresh install.</summary>
internal static class UserDataMigration
{
    /// <summary>A development build keeps its local data in its own root (<c>Dalrenor-Dev</c>), which starts as a copy
    /// of the release root at its first launch where a release build has run. The single-instance claim has written
    /// into that root by then, so a marker file, not the folder, says the seed is done; files already there stay.</summary>
    public static void EnsureDevelopmentRootSeeded() =>
        CopyOnce(UserDataRoots.ReleaseLocalAppDataRoot, UserDataRoots.LocalAppDataRoot, ".seeded-from-release");

    /// <summary>Copies the documents folder of the editor's earlier name into the current one when that doesn't exist
    /// yet, and its local app data folder into the current one once, file by file as the development seed does, since
    /// the single-instance claim has written there first. The old folders stay, so projects the registry names there
    /// still open. The home root needs no copy: its readers fall back to the old one file by file.</summary>
    public static void EnsureMigrated()
    {
        CopyIfMissing(LegacyOf(UserDataRoots.DocumentsRoot), UserDataRoots.DocumentsRoot);
        CopyOnce(LegacyOf(UserDataRoots.LocalAppDataRoot), UserDataRoots.LocalAppDataRoot, ".migrated-from-earlier-name");
    }

    private static string LegacyOf(string root)
    {
        var legacy = EnvCompat.ToLegacyName("DALRENOR_")!.TrimEnd('_');
        return Path.Combine(Path.GetDirectoryName(root)!, legacy[..1] + legacy[1..].ToLowerInvariant());
    }

    /// <summary>Copies each file of <paramref name="from"/> that <paramref name="to"/> lacks, once: a marker file in
    /// <paramref name="to"/>, not the folder, says it is done.</summary>
    private static void CopyOnce(string from, string to, string markerName)
    {
        var marker = Path.Combine(to, markerName);
        if (from == to || File.Exists(marker) || !Directory.Exists(from)) return;
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copied under another name first, so an interrupted copy is tried again next launch.
            File.Copy(file, target + ".seeding", overwrite: true);
            File.Move(target + ".seeding", target);
        }
        File.WriteAllText(marker, "");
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
