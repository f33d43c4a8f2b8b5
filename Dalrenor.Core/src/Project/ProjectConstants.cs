using Dalrenor.Core.IO;

namespace Dalrenor.Core.Project;

/// <summary>How project packages are named on disk.</summary>
public static class ProjectConstants
{
    public const string PackageExtension = ".dalrenor";

    /// <summary>The package extension of the editor's earlier name, still opened and managed.</summary>
    public static string LegacyPackageExtension =>
        "." + EnvCompat.ToLegacyName("DALRENOR_")!.TrimEnd('_').ToLowerInvariant();

    public static bool IsPackageExtension(string? extension) =>
        string.Equals(extension, PackageExtension, StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, LegacyPackageExtension, StringComparison.OrdinalIgnoreCase);

    public static bool HasPackageExtension(string path) =>
        IsPackageExtension(Path.GetExtension(Path.TrimEndingDirectorySeparator(path)));

    /// <summary>A project's name from its path: the folder name less a package extension only, so a folder
    /// named "My.Project" keeps its whole name. Trailing separators are trimmed first.</summary>
    public static string ProjectName(string path)
    {
        path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return HasPackageExtension(path) ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
    }

    /// <summary>"Name.dalrenor" in the folder, or "Name 2.dalrenor", "Name 3.dalrenor"… when taken.</summary>
    public static string AllocateUniquePackagePath(string parentDirectory, string baseName)
    {
        var path = Path.Combine(parentDirectory, baseName + PackageExtension);
        for (int n = 2; Directory.Exists(path) || File.Exists(path); n++)
            path = Path.Combine(parentDirectory, $"{baseName} {n}{PackageExtension}");
        return path;
    }
}
