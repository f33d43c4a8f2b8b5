/*
 * Folder-scope rules plus small library helpers: which folder ids a view mode shows, whether an
 * item is in scope, why a view is empty, count labels, drag payload encoding and folder-move
 * checks. Folders form a flat list linked by ParentFolderId, and a null or empty id means the
 * root. NormalizeFolderId maps empty to null so both compare as root. MediaLibraryQuery.Execute
 * pairs VisibleFolderIds with ItemIsVisible.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Folder scope rules for <see cref="MediaLibraryViewMode"/>.
/// <see cref="MediaLibraryViewMode.Folders"/> = folder tiles + direct items only (one level);
/// <see cref="MediaLibraryViewMode.List"/> = all descendants, no tile strip.
/// </summary>
public static class MediaLibraryScope
{
	public static bool ShowsFolderTiles(MediaLibraryViewMode mode)
		=> mode == MediaLibraryViewMode.Folders;

	/// <summary>
	/// Only Grouped and Flat show items regardless of folder.
	/// </summary>
	public static bool IgnoresFolders(MediaLibraryViewMode mode)
		=> mode is MediaLibraryViewMode.Grouped or MediaLibraryViewMode.Flat;

	public static bool IncludesDescendants(MediaLibraryViewMode mode)
		=> mode == MediaLibraryViewMode.List;

	/// <summary>Folder ids whose <see cref="MediaManifestEntry.FolderId"/> may appear in the grid for <paramref name="mode"/>.</summary>
	public static IReadOnlyCollection<string> VisibleFolderIds(
		IReadOnlyList<MediaFolder> folders,
		string? currentFolderId,
		MediaLibraryViewMode mode)
	{
		// The set starts with the current folder, where null stands for the root, and outside List
		// mode it holds only that folder. In List mode, a breadth-first walk adds every
		// descendant. Each step scans the whole folder list, and seen skips folders with an empty
		// id or one already added, which stops loops in cyclic data.
		var visible = new HashSet<string> { currentFolderId };
		if (!IncludesDescendants(mode) || folders is null || folders.Count == 0)
			return visible;

		var seen = new HashSet<string>(StringComparer.Ordinal);
		var pending = new Queue<string>();
		pending.Enqueue(currentFolderId);
		while (pending.Count > 0)
		{
			var parentId = pending.Dequeue();
			foreach (var folder in folders)
			{
				if (folder.ParentFolderId != parentId
				    || string.IsNullOrEmpty(folder.Id)
				    || !seen.Add(folder.Id))
					continue;
				visible.Add(folder.Id);
				pending.Enqueue(folder.Id);
			}
		}

		return visible;
	}

	public static bool ItemIsVisible(
		string? itemFolderId,
		IReadOnlyCollection<string> visibleFolderIds,
		MediaLibraryViewMode mode)
	{
		if (IgnoresFolders(mode))
			return true;
		// An empty item folder id becomes null so that root items match a null current folder.
		return visibleFolderIds.Contains(NormalizeFolderId(itemFolderId));
	}

	public static string? NormalizeFolderId(string? folderId)
		=> string.IsNullOrEmpty(folderId) ? null : folderId;

	public static MediaLibraryEmptyReason EmptyReason(
		int projectMediaCount,
		int visibleItemCount,
		int visibleFolderCount)
		=> EmptyReason(projectMediaCount, visibleItemCount, visibleFolderCount, hasActiveFilters: false);

	/// <summary>
	/// Anything visible means the view is not empty. Otherwise the result tells apart a project
	/// with no media, an empty folder with no filters, and filters that matched nothing. The
	/// three-argument overload assumes no filters are active.
	/// </summary>
	public static MediaLibraryEmptyReason EmptyReason(
		int projectMediaCount,
		int visibleItemCount,
		int visibleFolderCount,
		bool hasActiveFilters)
	{
		if (visibleItemCount > 0 || visibleFolderCount > 0)
			return MediaLibraryEmptyReason.None;
		if (projectMediaCount == 0)
			return MediaLibraryEmptyReason.ProjectHasNoMedia;
		if (!hasActiveFilters)
			return MediaLibraryEmptyReason.NothingInThisFolder;
		return MediaLibraryEmptyReason.NoFilterMatches;
	}

	/// <summary>
	/// Example: (2, 1) gives "2 folders · 1 item" and (0, 0) gives "0 items"; a zero or negative
	/// folder count leaves out the folder part.
	/// </summary>
	public static string CountLabel(int folderCount, int itemCount)
	{
		var items = itemCount == 1 ? "1 item" : $"{itemCount} items";
		if (folderCount <= 0)
			return items;
		var folders = folderCount == 1 ? "1 folder" : $"{folderCount} folders";
		return $"{folders} · {items}";
	}

	/// <summary>
	/// Ids are joined with newlines after blank ids and duplicates are dropped, keeping first-seen
	/// order. DecodeDragIds reverses this, and it also trims each id.
	/// </summary>
	public static string EncodeDragIds(IEnumerable<string> ids)
	{
		if (ids is null)
			return "";
		return string.Join('\n', ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal));
	}

	public static IReadOnlyList<string> DecodeDragIds(string? encoded)
	{
		if (string.IsNullOrWhiteSpace(encoded))
			return Array.Empty<string>();
		return encoded
			.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Distinct(StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// Refuses a blank dragged id, a drop onto itself, a drop into the folder's current parent
	/// (which would change nothing), and a drop into any of its own descendants. A null destination
	/// is the root. With no folder list, any move other than onto itself is allowed.
	/// </summary>
	public static bool CanDropFolderInto(
		IReadOnlyList<MediaFolder> folders,
		string? draggedFolderId,
		string? destinationFolderId)
	{
		if (string.IsNullOrWhiteSpace(draggedFolderId))
			return false;
		var dest = NormalizeFolderId(destinationFolderId);
		if (string.Equals(draggedFolderId, dest, StringComparison.Ordinal))
			return false;
		if (folders is null || folders.Count == 0)
			return true;

		var byId = new Dictionary<string, MediaFolder>(StringComparer.Ordinal);
		foreach (var f in folders)
		{
			if (!string.IsNullOrEmpty(f.Id))
				byId[f.Id] = f;
		}

		if (byId.TryGetValue(draggedFolderId, out var dragged)
		    && string.Equals(NormalizeFolderId(dragged.ParentFolderId), dest, StringComparison.Ordinal))
		{
			return false;
		}

		// Walk up from destination; fail if we hit the moved folder (cycle).
		var seen = new HashSet<string>(StringComparer.Ordinal);
		// Walks the parent chain up from the destination, and an unknown id ends the walk.
		// Example: with root > A > B > C, dragging A onto C visits C, B, A, meets A and refuses.
		for (var cur = dest; cur is not null; cur = byId.TryGetValue(cur, out var f)
			     ? NormalizeFolderId(f.ParentFolderId)
			     : null)
		{
			if (!seen.Add(cur))
				break;
			if (string.Equals(cur, draggedFolderId, StringComparison.Ordinal))
				return false;
		}

		return true;
	}
}
