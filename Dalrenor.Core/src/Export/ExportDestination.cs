using Dalrenor.Core.IO;
using Dalrenor.Core.Project;

namespace Dalrenor.Core.Export;

/// <summary>What lies at an export destination, and where exports may not go.</summary>
public static class ExportDestination
{
    public static ExportDestinationKind Inspect(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // A link is reported as one even when its target is gone, so nothing writes through it.
        if (new FileInfo(full).LinkTarget is not null)
            return Directory.Exists(full) ? ExportDestinationKind.FolderLink : ExportDestinationKind.FileLink;
        if (Directory.Exists(full))
            return ProjectConstants.HasPackageExtension(full) ? ExportDestinationKind.Package : ExportDestinationKind.Folder;
        return File.Exists(full) ? ExportDestinationKind.File : ExportDestinationKind.Absent;
    }

    /// <summary>The nearest folder above the path that is a project package, by name; null for none.</summary>
    public static string? EnclosingPackageFolder(string path)
    {
        for (var folder = Path.GetDirectoryName(Path.GetFullPath(path)); folder is not null; folder = Path.GetDirectoryName(folder))
            if (ProjectConstants.HasPackageExtension(folder))
                return folder;
        return null;
    }

    /// <summary>Whether the path is the root or lies under it.</summary>
    public static bool IsWithin(string root, string path)
    {
        var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return ExternalMediaGrants.PathComparer.Equals(r, p)
            || p.StartsWith(r + Path.DirectorySeparatorChar, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public static bool Overlaps(string a, string b) => IsWithin(a, b) || IsWithin(b, a);

    /// <summary>Why a package can't be written at the destination; null when it can.</summary>
    public static string? PackageRefusal(string destination, ExportDestinationKind kind, bool replaceExistingPackage) => kind switch
    {
        ExportDestinationKind.Absent => null,
        ExportDestinationKind.Package when replaceExistingPackage => null,
        ExportDestinationKind.Package => $"A project package already exists at {destination}.",
        ExportDestinationKind.FolderLink or ExportDestinationKind.FileLink =>
            $"Destination is a symbolic link, which Dalrenor never writes through: {destination}",
        _ => $"Destination already exists and is not a project package: {destination}",
    };
}
