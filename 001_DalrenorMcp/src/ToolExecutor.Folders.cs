using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp;

// Library folders for imports: the destination a file, URL, bytes or matte import lands in, and the
// folder tree a directory import mirrors. Callers hold the serialized context.
public static partial class ToolExecutor
{
    /// <summary>A new folder under <paramref name="parentId"/> (null is the root), made through the undoable command.</summary>
    private static MediaFolder AddFolderWithParent(ProjectSession session, string? parentId, string name)
    {
        var result = MediaLibraryCommands.CreateFolder(session, name, parentId, out var folderId);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "folder could not be created");
        return session.Manifest.Folders.First(f => f.Id == folderId);
    }

    /// <summary>The child of <paramref name="parentId"/> named <paramref name="name"/>, exact case first.</summary>
    private static MediaFolder? ChildFolder(ProjectSession session, string? parentId, string name) =>
        session.Manifest.Folders.FirstOrDefault(f => f.ParentFolderId == parentId && string.Equals(f.Name, name, StringComparison.Ordinal))
        ?? session.Manifest.Folders.FirstOrDefault(f => f.ParentFolderId == parentId && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Makes the chain <paramref name="folderPath"/> under <paramref name="parentFolderId"/>, reusing a folder of the
    /// same name there when <paramref name="preferExistingInTargetParent"/>, and moves the entry into its leaf while it
    /// still sits in <paramref name="assignedFolderId"/>, where the import put it. Returns how many folders were made.
    /// </summary>
    private static int EnsureFolderPath(ProjectSession session, string? parentFolderId, IReadOnlyList<string> folderPath,
        bool preferExistingInTargetParent, string? assignedFolderId, MediaManifestEntry entry)
    {
        int created = 0;
        string? parent = parentFolderId;
        foreach (var segment in folderPath)
        {
            var existing = preferExistingInTargetParent ? ChildFolder(session, parent, segment) : null;
            if (existing is null) created++;
            parent = (existing ?? AddFolderWithParent(session, parent, segment)).Id;
        }
        if (entry.FolderId == assignedFolderId) entry.FolderId = parent;
        return created;
    }

    /// <summary>
    /// The folder a single import lands in: the <paramref name="folderPath"/> chain under <paramref name="folderId"/>
    /// (made where missing), or <paramref name="folderId"/> itself when no path is given.
    /// </summary>
    private static string? FolderBlobFolderId(string? folderId, string? folderPath)
    {
        var segments = folderPath?.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments is not { Length: > 0 }) return folderId;
        return ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            string? parent = folderId;
            foreach (var segment in segments)
                parent = (ChildFolder(session, parent, segment) ?? AddFolderWithParent(session, parent, segment)).Id;
            return parent;
        });
    }
}

/// <summary>Keeps the media library's folder list consistent after a bulk change.</summary>
internal static class MediaLibraryService
{
    /// <summary>Each folder once (the first copy of an id wins); a parent that no longer exists becomes the root.</summary>
    public static List<MediaFolder> CanonicalizeFolders(List<MediaFolder> folders)
    {
        var unique = folders.GroupBy(f => f.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        var ids = unique.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var folder in unique)
            if (folder.ParentFolderId is { } parent && !ids.Contains(parent)) folder.ParentFolderId = null;
        return unique;
    }
}
