/*
 * Edits a project's media library (folders, where assets and timelines are filed, color labels,
 * tags and removal) and brings media files into the project package. Each command that takes a
 * session checks all of its input before changing anything. It then brackets the change with
 * session.RecordBeforeEdit and session.MarkDirty, and many commands return Success without either
 * call when nothing would change. Folders form a tree through ParentFolderId, with null meaning
 * the library root, and the tree walks keep visited sets so a malformed parent loop ends. File
 * import has two phases: PrepareImportedFile validates and copies bytes without touching the
 * session, and CommitImportedFile re-checks against the live session and appends the entry,
 * deleting the copy if that fails. Inline bytes and mattes go through AddPackageOwnedFile instead,
 * which writes and commits in one step.
 */
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static class MediaLibraryCommands
{
    /// <summary>
    /// Result of import phase one, handed to CommitImportedFile. For a package copy,
    /// DestinationPath is the file under media/ and Grant stays null. For a reference import,
    /// DestinationPath is the absolute source path itself and Grant carries the access grant that
    /// commit registers with the session.
    /// </summary>
    public readonly record struct PreparedMediaImport(
        string DestinationPath,
        MediaManifestEntry Entry,
        bool IsReference = false,
        ExternalMediaGrant? Grant = null);

    /// <summary>
    /// Limit on the base64 text length, not on decoded bytes. 15 MiB is 15,728,640 characters,
    /// which decode to at most 11,796,480 bytes because every 4 characters carry 3 bytes.
    /// ImportBase64 checks it before decoding, so oversized input is refused without allocating the
    /// decoded array.
    /// </summary>
    public const int MaxInlineBase64Length = 15 * 1024 * 1024;
    /// <summary>
    /// Used both as the FileStream buffer size and as the chunk size of the read loop in
    /// CopyAtomically, so cancellation is checked once per 1 MiB copied.
    /// </summary>
    private const int CopyBufferBytes = 1024 * 1024;

    /// <summary>
    /// Dot-prefixed, lower-case extensions. This list and the switch in TryGetTypeFromExtension
    /// hold the same set but are kept separately, so a new format must be added to both.
    /// </summary>
    public static IReadOnlyList<string> SupportedFileExtensions { get; } = Array.AsReadOnly(new[]
    {
        ".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi",
        ".png", ".jpg", ".jpeg", ".gif", ".tiff", ".webp", ".heic", ".heif",
        ".mp3", ".wav", ".m4a", ".aac", ".aiff", ".aif", ".aifc", ".flac",
        ".json", ".lottie",
        ".srt", ".vtt",
    });

    /// <summary>
    /// Adds a folder under parentFolderId, where null means the library root, and reports its new
    /// id through folderId, which stays null on any failure. The name is trimmed. No check is made
    /// for an existing sibling with the same name; TryMatchChildFolder later deals with siblings
    /// that differ only by case.
    /// </summary>
    public static EditResult CreateFolder(ProjectSession session, string name, string? parentFolderId, out string? folderId)
    {
        folderId = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return EditResult.Fail("folder name is required");
        }

        if (!FolderExistsOrRoot(session.Manifest, parentFolderId))
        {
            return EditResult.Fail($"parent folder not found: {parentFolderId}");
        }

        // Ids are upper-case GUID strings, the form used for every id this class creates. All id
        // comparisons here are ordinal, so case is significant.
        var folder = new MediaFolder
        {
            Id = Guid.NewGuid().ToString().ToUpperInvariant(),
            Name = name.Trim(),
            ParentFolderId = parentFolderId,
        };
        // RecordBeforeEdit is called only after all validation has passed, so a failed command
        // leaves no undo step behind.
        session.RecordBeforeEdit();
        session.Manifest.Folders.Add(folder);
        session.MarkDirty();
        folderId = folder.Id;
        return EditResult.Success();
    }

    /// <summary>
    /// Root-first chain of folders containing <paramref name="folderId"/>.
    /// Null folderId returns an empty chain (Root). Cycles and missing parents
    /// terminate the walk safely.
    /// </summary>
    public static IReadOnlyList<MediaFolder> FolderPath(MediaManifest manifest, string? folderId)
    {
        // Built once so each step up the tree is a dictionary lookup. ToDictionary throws if two
        // folders share an id.
        var byId = manifest.Folders.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var chain = new List<MediaFolder>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var cursor = folderId;
        // The walk stops at a null or blank parent (the root), at an id already seen (a loop), or
        // at an id with no folder. Example: with A at the root, B under A and C under B,
        // FolderPath(C) collects C, B, A, and the reverse yields A, B, C. A dangling parent simply
        // cuts the chain at that point.
        while (!string.IsNullOrWhiteSpace(cursor) && seen.Add(cursor) && byId.TryGetValue(cursor, out var folder))
        {
            chain.Add(folder);
            cursor = folder.ParentFolderId;
        }

        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// Refiles media entries into folderId, with null meaning the root. Blank refs are dropped and
    /// repeats collapse; every remaining ref must then name an entry, or nothing changes.
    /// </summary>
    public static EditResult MoveAssets(ProjectSession session, IEnumerable<string> mediaRefs, string? folderId)
    {
        if (!FolderExistsOrRoot(session.Manifest, folderId))
        {
            return EditResult.Fail($"destination folder not found: {folderId}");
        }

        var ids = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }

        // Each id is found by a linear scan of Entries, so cost grows with selection size times
        // library size.
        var entries = ids.Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)).ToList();
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        // Entries already in the destination are skipped. When all of them are, the command
        // succeeds without recording an undo step or marking the session dirty.
        var changed = entries.Where(e => e!.FolderId != folderId).Cast<MediaManifestEntry>().ToList();
        if (changed.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var entry in changed)
        {
            entry.FolderId = folderId;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Reparents folders under parentFolderId, with null meaning the root. The move is rejected
    /// when the destination is one of the moved folders or lies inside one, since that would detach
    /// the subtree into a parent loop.
    /// </summary>
    public static EditResult MoveFolders(ProjectSession session, IEnumerable<string> folderIds, string? parentFolderId)
    {
        if (!FolderExistsOrRoot(session.Manifest, parentFolderId))
        {
            return EditResult.Fail($"destination folder not found: {parentFolderId}");
        }

        var ids = folderIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one folder id is required");
        }

        // One dictionary serves the existence check, the descendant walk and the final lookup of
        // the folders to change.
        var byId = session.Manifest.Folders.ToDictionary(folder => folder.Id, StringComparer.Ordinal);
        if (ids.Any(id => !byId.ContainsKey(id)))
        {
            return EditResult.Fail("one or more folders were not found");
        }

        // IsDescendant walks up from the destination. Example: with A > B > C, moving A into C
        // walks C, B, A, meets A and fails. A null destination is the root, which cannot sit
        // inside any folder, so the check is skipped.
        if (parentFolderId is not null && ids.Any(id => parentFolderId == id || IsDescendant(byId, parentFolderId, id)))
        {
            return EditResult.Fail("a folder cannot be moved into itself or one of its descendants");
        }

        // Folders already under the destination are left out. If none remain, no undo step is
        // recorded.
        var changed = ids.Select(id => byId[id]).Where(f => f.ParentFolderId != parentFolderId).ToList();
        if (changed.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var folder in changed)
        {
            folder.ParentFolderId = parentFolderId;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    public static EditResult RenameFolder(ProjectSession session, string folderId, string newName)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return EditResult.Fail("folderId is required");
        }

        if (string.IsNullOrWhiteSpace(newName))
        {
            return EditResult.Fail("folder name is required");
        }

        var folder = session.Manifest.Folders.FirstOrDefault(f => f.Id == folderId);
        if (folder is null)
        {
            return EditResult.Fail($"folder not found: {folderId}");
        }

        var trimmed = newName.Trim();
        // The comparison is ordinal, so a case-only rename such as 'clips' to 'Clips' counts as a
        // change and records an undo step.
        if (string.Equals(folder.Name, trimmed, StringComparison.Ordinal))
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        folder.Name = trimmed;
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Overload that discards the outcome counts.
    /// </summary>
    public static EditResult DeleteFolders(ProjectSession session, IEnumerable<string> folderIds, bool deleteContents = false)
        => DeleteFolders(session, folderIds, deleteContents, out _);

    /// <summary>
    /// Deletes the selected folders together with all their descendant folders. Timelines filed
    /// anywhere in that scope go back to the root in both modes. With deleteContents, assets in
    /// scope are deleted along with every clip that uses them; otherwise each asset moves up to the
    /// nearest folder outside the deleted scope. The outcome is filled in only on success and stays
    /// default on failure.
    /// </summary>
    public static EditResult DeleteFolders(
        ProjectSession session,
        IEnumerable<string> folderIds,
        bool deleteContents,
        out DeleteFoldersOutcome outcome)
    {
        outcome = default;

        var ids = folderIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one folder id is required");
        }

        // Taken before anything is removed, so FindNearestSurvivingParent can still climb through
        // folders that are about to be deleted.
        var byId = session.Manifest.Folders.ToDictionary(folder => folder.Id, StringComparer.Ordinal);
        if (ids.Any(id => !byId.ContainsKey(id)))
        {
            return EditResult.Fail("one or more folders were not found");
        }

        // Expands the selection to whole subtrees, so selecting a folder and its child together is
        // the same as selecting the parent alone.
        var allFolderIds = CollectFolderIdsIncludingDescendants(session.Manifest, ids);
        if (allFolderIds.Count == 0)
        {
            return EditResult.Success();
        }

        // Recorded before timelines, entries and folders change, so a single undo step covers all
        // three.
        session.RecordBeforeEdit();

        // Release timelines in scope to the library root regardless of mode.
        int timelinesUnfiled = 0;
        foreach (var timeline in session.ProjectFile.Timelines)
        {
            if (timeline.FolderId is not null && allFolderIds.Contains(timeline.FolderId))
            {
                timeline.FolderId = null;
                timelinesUnfiled++;
            }
        }

        int unfiled = 0;
        int assetsDeleted = 0;
        int clipsRemoved = 0;
        if (deleteContents)
        {
            var assetIdsToDelete = session.Manifest.Entries
                .Where(e => e.FolderId is not null && allFolderIds.Contains(e.FolderId))
                .Select(e => e.Id)
                .ToHashSet(StringComparer.Ordinal);
            if (assetIdsToDelete.Count > 0)
            {
                // Clips are removed first, with their transitions, while the asset ids are still
                // at hand. The entries themselves are removed afterwards.
                clipsRemoved = RemoveClipsReferencingAssetsCore(session, assetIdsToDelete);
                assetsDeleted = session.Manifest.Entries.RemoveAll(e => assetIdsToDelete.Contains(e.Id));
            }
        }
        else
        {
            // Bubble surviving contents up to the deleted-subtree boundary.
            foreach (var entry in session.Manifest.Entries)
            {
                if (entry.FolderId is not null && allFolderIds.Contains(entry.FolderId))
                {
                    // byId still holds the folders pending removal, which lets the walk climb
                    // through them. Example: with A > B > C and B deleted, C is in scope too, so
                    // assets in both B and C land in A. Deleting A as well sends them to the root
                    // (null).
                    entry.FolderId = FindNearestSurvivingParent(byId, entry.FolderId, allFolderIds);
                    unfiled++;
                }
            }
        }

        // Folders go last, after every entry and timeline that pointed at them has been moved or
        // removed.
        int foldersDeleted = session.Manifest.Folders.RemoveAll(f => allFolderIds.Contains(f.Id));
        session.MarkDirty();
        outcome = new DeleteFoldersOutcome(foldersDeleted, assetsDeleted, unfiled, clipsRemoved, timelinesUnfiled);
        return EditResult.Success();
    }

    /// <summary>
    /// Same shape as MoveAssets, but for timelines in the project file. The destination is checked
    /// against the manifest's folders, which timelines share with media.
    /// </summary>
    public static EditResult MoveTimelines(ProjectSession session, IEnumerable<string> timelineIds, string? folderId)
    {
        if (!FolderExistsOrRoot(session.Manifest, folderId))
        {
            return EditResult.Fail($"destination folder not found: {folderId}");
        }

        var ids = timelineIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one timeline id is required");
        }

        var byId = ids.Select(id => session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == id)).ToList();
        if (byId.Any(t => t is null))
        {
            return EditResult.Fail("one or more timelines were not found");
        }

        var changed = byId.Where(t => t!.FolderId != folderId).Cast<Timeline>().ToList();
        if (changed.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var timeline in changed)
        {
            timeline.FolderId = folderId;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Creates a folder and moves the given entries into it as one undo step. An empty or all-blank
    /// selection is allowed and just creates an empty folder, because unlike MoveAssets there is no
    /// count check.
    /// </summary>
    public static EditResult CreateFolderFromSelection(
        ProjectSession session,
        string name,
        string? parentFolderId,
        IEnumerable<string> mediaRefs,
        out string? folderId)
    {
        folderId = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return EditResult.Fail("folder name is required");
        }

        if (!FolderExistsOrRoot(session.Manifest, parentFolderId))
        {
            return EditResult.Fail($"parent folder not found: {parentFolderId}");
        }

        var ids = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // All refs are resolved before the folder is built, so an unknown ref fails with no folder
        // added.
        var entries = ids.Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)).ToList();
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        var folder = new MediaFolder
        {
            Id = Guid.NewGuid().ToString().ToUpperInvariant(),
            Name = name.Trim(),
            ParentFolderId = parentFolderId,
        };
        session.RecordBeforeEdit();
        session.Manifest.Folders.Add(folder);
        foreach (var entry in entries)
        {
            entry!.FolderId = folder.Id;
        }
        session.MarkDirty();
        folderId = folder.Id;
        return EditResult.Success();
    }

    /// <summary>
    /// The label is first passed through TryNormalize. Its canonical output, not the caller's text,
    /// is what is compared and stored, so entries already carrying that value are left untouched.
    /// </summary>
    public static EditResult SetMediaLabel(ProjectSession session, IEnumerable<string> mediaRefs, string colorLabel)
    {
        if (!Ui.MediaLabelPalette.TryNormalize(colorLabel, out var canonical))
        {
            return EditResult.Fail($"unknown color label: {colorLabel}");
        }
        var ids = mediaRefs.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }

        var entries = ids.Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)).ToList();
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        var changed = entries.Where(e => !string.Equals(e!.ColorLabel, canonical, StringComparison.Ordinal)).Cast<MediaManifestEntry>().ToList();
        if (changed.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var entry in changed)
        {
            entry.ColorLabel = canonical;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Folder counterpart of SetMediaLabel, with the same order of checks: the label first, then
    /// the ids.
    /// </summary>
    public static EditResult SetFolderLabel(ProjectSession session, IEnumerable<string> folderIds, string colorLabel)
    {
        if (!Ui.MediaLabelPalette.TryNormalize(colorLabel, out var canonical))
        {
            return EditResult.Fail($"unknown color label: {colorLabel}");
        }
        var ids = folderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one folder id is required");
        }

        var folders = ids.Select(id => session.Manifest.Folders.FirstOrDefault(f => f.Id == id)).ToList();
        if (folders.Any(f => f is null))
        {
            return EditResult.Fail("one or more folders were not found");
        }

        var changed = folders.Where(f => !string.Equals(f!.ColorLabel, canonical, StringComparison.Ordinal)).Cast<MediaFolder>().ToList();
        if (changed.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var folder in changed)
        {
            folder.ColorLabel = canonical;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Replaces one entry's tags with the normalized list. A null, empty or all-blank collection
    /// normalizes to null, which clears the tags. Because TagsEqual treats null and an empty list
    /// alike, clearing tags that are already an empty list is a no-op.
    /// </summary>
    public static EditResult SetMediaTags(ProjectSession session, string mediaRef, IEnumerable<string>? tags)
    {
        if (string.IsNullOrWhiteSpace(mediaRef))
        {
            return EditResult.Fail("mediaRef is required");
        }

        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        if (entry is null)
        {
            return EditResult.Fail($"media not found: {mediaRef}");
        }

        // The tags collection is the complete proposed state; duplicates collapse to one entry.
        var normalized = NormalizeTags(tags);
        if (TagsEqual(entry.Tags, normalized))
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        entry.Tags = normalized;
        session.MarkDirty();
        return EditResult.Success();
    }

    public static EditResult AddMediaTags(ProjectSession session, IEnumerable<string> mediaRefs, IEnumerable<string>? tagsToAdd)
    {
        // Additions are normalized first. When nothing usable remains, the command succeeds at
        // once, before the refs are even checked.
        var additions = NormalizeTags(tagsToAdd);
        if (additions is null || additions.Count == 0)
        {
            return EditResult.Success();
        }

        var ids = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }

        var entries = ids.Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)).ToList();
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        // Changes are planned for every entry before any is applied, so RecordBeforeEdit runs
        // once, and only when at least one entry differs.
        var planned = new List<(MediaManifestEntry Entry, List<string> Next)>();
        foreach (var entry in entries.Cast<MediaManifestEntry>())
        {
            // Existing tags come first, so the merge keeps their order and spelling and appends
            // only new ones. Example: ['Beach'] plus ['beach', 'Sun'] gives ['Beach', 'Sun'],
            // since the case-insensitive dedupe keeps the first spelling.
            var merged = NormalizeTags((entry.Tags ?? Enumerable.Empty<string>()).Concat(additions));
            if (!TagsEqual(entry.Tags, merged))
            {
                planned.Add((entry, merged!));
            }
        }

        if (planned.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var (entry, next) in planned)
        {
            entry.Tags = next;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    public static EditResult RemoveMediaTag(ProjectSession session, IEnumerable<string> mediaRefs, string tagToRemove)
    {
        // A null or blank tag is a successful no-op, and it is checked before the refs.
        var needle = (tagToRemove ?? "").Trim();
        if (needle.Length == 0)
        {
            return EditResult.Success();
        }

        var ids = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }

        var entries = ids.Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)).ToList();
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        var planned = new List<(MediaManifestEntry Entry, List<string> Next)>();
        foreach (var entry in entries.Cast<MediaManifestEntry>())
        {
            // Entries with no tags have nothing to remove and are left out of the plan.
            if (entry.Tags is not { Count: > 0 })
            {
                continue;
            }
            // Removal ignores case, so removing 'sunset' from ['Sunset', 'beach'] leaves
            // ['beach']. When nothing remains, NormalizeTags returns null and the entry's Tags
            // becomes null rather than an empty list.
            var remaining = entry.Tags.Where(t => !string.Equals(t, needle, StringComparison.OrdinalIgnoreCase));
            // Missing tag is a no-op; normalize the remainder in case existing tags were duplicated.
            var next = NormalizeTags(remaining);
            if (!TagsEqual(entry.Tags, next))
            {
                planned.Add((entry, next!));
            }
        }

        if (planned.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var (entry, next) in planned)
        {
            entry.Tags = next;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Removes <paramref name="tagsToRemove"/> (ignoring case) from each entry and adds
    /// <paramref name="tagsToAdd"/>, as one undo step; a tag in both lists stays.
    /// </summary>
    public static EditResult UpdateMediaTags(
        ProjectSession session, IEnumerable<string> mediaRefs, IEnumerable<string>? tagsToAdd, IEnumerable<string>? tagsToRemove)
    {
        // Lookup happens inside the query, so the count check sees one slot per distinct non-blank
        // ref, found or not. An unknown ref then fails the null check that follows.
        var entries = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(id => session.Manifest.Entries.FirstOrDefault(e => e.Id == id))
            .ToList();
        if (entries.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }
        if (entries.Any(e => e is null))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        // Removals are trimmed and matched, ignoring case, against the trimmed existing tags. A
        // null list removes nothing.
        var removals = new HashSet<string>((tagsToRemove ?? []).Select(t => t.Trim()), StringComparer.OrdinalIgnoreCase);
        var additions = NormalizeTags(tagsToAdd) ?? [];
        var planned = new List<(MediaManifestEntry Entry, List<string> Next)>();
        foreach (var entry in entries.Cast<MediaManifestEntry>())
        {
            // Removal runs before the additions are appended, so a tag in both lists survives but
            // moves to the end. For example, ['a', 'b'] with 'a' both removed and added becomes
            // ['b', 'a'], which TagsEqual sees as a change. An empty result is stored as an empty
            // list, not null.
            var next = NormalizeTags((entry.Tags ?? []).Where(t => !removals.Contains(t.Trim())).Concat(additions)) ?? [];
            if (!TagsEqual(entry.Tags, next))
            {
                planned.Add((entry, next));
            }
        }

        if (planned.Count == 0)
        {
            return EditResult.Success();
        }

        session.RecordBeforeEdit();
        foreach (var (entry, next) in planned)
        {
            entry.Tags = next;
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Removes manifest entries. Without either flag, the command fails if any clip on any timeline
    /// still uses one of the entries. force skips that check and leaves such clips in place;
    /// removeReferencingClips deletes those clips and their transitions first.
    /// </summary>
    public static EditResult RemoveMediaEntries(
        ProjectSession session,
        IEnumerable<string> mediaRefs,
        bool force = false,
        bool removeReferencingClips = false)
    {
        var ids = mediaRefs
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0)
        {
            return EditResult.Fail("at least one mediaRef is required");
        }

        var existing = session.Manifest.Entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        if (ids.Any(id => !existing.Contains(id)))
        {
            return EditResult.Fail("one or more media entries were not found");
        }

        if (!force && !removeReferencingClips)
        {
            var used = session.ProjectFile.Timelines.SelectMany(t => t.Tracks).SelectMany(tr => tr.Clips)
                .Any(c => ids.Contains(c.MediaRef));
            if (used)
            {
                return EditResult.Fail("one or more selected media items are used on a timeline; remove those clips first or pass force");
            }
        }

        // Recorded before clips and entries change, so one undo step restores both.
        session.RecordBeforeEdit();
        if (removeReferencingClips)
        {
            RemoveClipsReferencingAssetsCore(session, ids);
        }

        session.Manifest.Entries.RemoveAll(e => ids.Contains(e.Id));
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Returns the ids of entries that no clip on any timeline references, in manifest order. Clips
    /// with blank refs are ignored when the used set is built. A null session throws
    /// ArgumentNullException.
    /// </summary>
    public static IReadOnlyList<string> SelectUnusedMedia(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var used = session.ProjectFile.Timelines
            .SelectMany(t => t.Tracks)
            .SelectMany(tr => tr.Clips)
            .Select(c => c.MediaRef)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .ToHashSet(StringComparer.Ordinal);
        return session.Manifest.Entries
            .Where(e => !used.Contains(e.Id))
            .Select(e => e.Id)
            .ToList();
    }

    /// <summary>
    /// Joins the names from FolderPath with '/', e.g. 'B-roll/Sunset'. Returns null for the root
    /// and for an id that matches no folder, since both give an empty chain.
    /// </summary>
    public static string? FolderPathString(MediaManifest manifest, string? folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return null;
        }

        var chain = FolderPath(manifest, folderId);
        return chain.Count == 0 ? null : string.Join("/", chain.Select(folder => folder.Name));
    }

    /// <summary>
    /// Gives one path per folder, sorted ignoring case. Folders with identical names under the same
    /// parent produce identical strings. Each path walks up from its own folder, so cost grows with
    /// folder count times tree depth.
    /// </summary>
    public static IReadOnlyList<string> AllFolderPaths(MediaManifest manifest)
    {
        return manifest.Folders
            .Select(folder => FolderPathString(manifest, folder.Id))
            .Where(path => !string.IsNullOrEmpty(path))
            .Cast<string>()
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Folder ids rooted at <paramref name="seedIds"/> plus every descendant.
    /// Cycles and duplicate child links are guarded. Missing seed ids are skipped silently.
    /// </summary>
    public static HashSet<string> CollectFolderIdsIncludingDescendants(MediaManifest manifest, IEnumerable<string> seedIds)
    {
        // Builds a parent-to-children index in one pass, so each step of the breadth-first walk
        // reads children without rescanning the folder list.
        var included = new HashSet<string>(StringComparer.Ordinal);
        var childrenByParent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var validIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in manifest.Folders)
        {
            validIds.Add(folder.Id);
            if (folder.ParentFolderId is not null)
            {
                if (!childrenByParent.TryGetValue(folder.ParentFolderId, out var children))
                {
                    children = [];
                    childrenByParent[folder.ParentFolderId] = children;
                }

                children.Add(folder.Id);
            }
        }

        var queue = new Queue<string>();
        foreach (var id in seedIds)
        {
            // Seeds that name no folder are dropped here. included doubles as the visited set, so
            // a child reached twice or through a loop is queued only once.
            if (validIds.Contains(id) && included.Add(id))
            {
                queue.Enqueue(id);
            }
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!childrenByParent.TryGetValue(current, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                if (included.Add(child))
                {
                    queue.Enqueue(child);
                }
            }
        }

        return included;
    }

    /// <summary>
    /// Counts media entries only, not folders or timelines. A null or blank folderId returns 0, so
    /// the root gets no count here. With includeDescendants the count covers the whole subtree;
    /// without it, only entries filed directly in the folder are counted.
    /// </summary>
    public static int CountItemsInFolder(MediaManifest manifest, string? folderId, bool includeDescendants = true)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return 0;
        }

        if (!includeDescendants)
        {
            return manifest.Entries.Count(entry => string.Equals(entry.FolderId, folderId, StringComparison.Ordinal));
        }

        var scope = CollectFolderIdsIncludingDescendants(manifest, [folderId]);
        return manifest.Entries.Count(entry => entry.FolderId is not null && scope.Contains(entry.FolderId));
    }

    /// <summary>
    /// Splits a folder path on <c>/</c> into trimmed, non-empty segments.
    /// Punctuation and spaces are fine; empty segments are malformed. Returns false on bad input.
    /// </summary>
    public static bool TryParseFolderSegments(string? path, out List<string> segments, out string? error)
    {
        segments = [];
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = $"Invalid folder path '{path}'. Use segment names joined by '/', e.g. 'B-roll/Sunset'.";
            return false;
        }

        // Each piece is trimmed, so ' B-roll / Sunset ' gives ['B-roll', 'Sunset'].
        // 'B-roll//Sunset', '/Sunset' and 'Sunset/' fail on their empty piece and clear any
        // segments gathered so far.
        foreach (var raw in path.Split('/'))
        {
            var segment = raw.Trim();
            if (segment.Length == 0)
            {
                error = $"Invalid folder path '{path}'. Use segment names joined by '/', e.g. 'B-roll/Sunset'.";
                segments.Clear();
                return false;
            }

            segments.Add(segment);
        }

        return segments.Count > 0;
    }

    /// <summary>
    /// Case-insensitively resolves segments against existing folders from the library root.
    /// If multiple siblings share a segment name, prefers the case-sensitive match, else errors as ambiguous.
    /// A null folder id with no error means the path doesn't exist (caller may create it).
    /// </summary>
    public static bool TryResolveFolderPath(MediaManifest manifest, string? path, out string? folderId, out string? error)
    {
        folderId = null;
        if (!TryParseFolderSegments(path, out var segments, out error))
        {
            return false;
        }

        // parentId starts at null, the root, and advances one level per matched segment.
        string? parentId = null;
        foreach (var segment in segments)
        {
            if (!TryMatchChildFolder(manifest, segment, parentId, path!, out var matchId, out error))
            {
                return false;
            }

            // The first segment with no match ends the walk with success and a null id. Because
            // blank paths are rejected during parsing, a successful null result here always means
            // the path was not found.
            if (matchId is null)
            {
                folderId = null;
                return true;
            }

            parentId = matchId;
        }

        folderId = parentId;
        return true;
    }

    /// <summary>
    /// Walks segments, creating missing folders under each parent. <paramref name="createdPaths"/> lists
    /// only folders actually created (full paths from the root), so existing re-usages are excluded.
    /// </summary>
    public static bool TryResolveOrCreateFolderPath(
        MediaManifest manifest,
        string? path,
        out string? folderId,
        out List<string> createdPaths,
        out string? error)
    {
        // Edits the manifest directly without a session, so it records no undo step and marks
        // nothing dirty.
        folderId = null;
        createdPaths = [];
        if (!TryParseFolderSegments(path, out var segments, out error))
        {
            return false;
        }

        string? parentId = null;
        var walked = new List<string>(segments.Count);
        foreach (var segment in segments)
        {
            // walked holds the segments up to the current one, and each created folder is reported
            // as that prefix joined by '/'. Example: with only 'B-roll' existing,
            // 'B-roll/Sunset/Wide' reports ['B-roll/Sunset', 'B-roll/Sunset/Wide'].
            walked.Add(segment);
            if (!TryMatchChildFolder(manifest, segment, parentId, path!, out var matchId, out error))
            {
                return false;
            }

            if (matchId is not null)
            {
                parentId = matchId;
                continue;
            }

            // Once a folder is created, later segments sit under a brand-new id that has no
            // children. They therefore never match or turn ambiguous and are created too, so an
            // ambiguity error can only arise before anything has been added.
            var created = new MediaFolder
            {
                Id = Guid.NewGuid().ToString().ToUpperInvariant(),
                Name = segment,
                ParentFolderId = parentId,
            };
            manifest.Folders.Add(created);
            parentId = created.Id;
            createdPaths.Add(string.Join("/", walked));
        }

        folderId = parentId;
        return true;
    }

    /// <summary>
    /// Case-insensitive match among direct children of <paramref name="parentFolderId"/>.
    /// Multiple siblings differing only by case prefer the exact-case match; otherwise this is ambiguous.
    /// </summary>
    private static bool TryMatchChildFolder(
        MediaManifest manifest,
        string segment,
        string? parentFolderId,
        string fullPath,
        out string? folderId,
        out string? error)
    {
        folderId = null;
        error = null;
        // Only direct children of the parent are considered. A null parent matches root-level
        // folders because both sides of the comparison are null.
        var candidates = manifest.Folders
            .Where(f => f.ParentFolderId == parentFolderId &&
                        string.Equals(f.Name, segment, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
        {
            return true;
        }

        // Example: with siblings 'Clips' and 'clips', the segment 'clips' resolves to the exact
        // spelling, while 'CLIPS' has no exact match and fails as ambiguous. A single
        // case-insensitive match is taken whatever its case.
        if (candidates.Count > 1)
        {
            var exact = candidates.FirstOrDefault(f => string.Equals(f.Name, segment, StringComparison.Ordinal));
            if (exact is not null)
            {
                folderId = exact.Id;
                return true;
            }

            error = $"Folder path '{fullPath}' is ambiguous at '{segment}' ({candidates.Count} matches). Rename one of the duplicates first.";
            return false;
        }

        folderId = candidates[0].Id;
        return true;
    }

    /// <summary>
    /// Clears <c>MediaRef</c>-matching clips from all timelines and prunes transitions that pointed at them.
    /// Returns the number of clips removed.
    /// </summary>
    public static int RemoveClipsReferencingAssetsCore(ProjectSession session, IReadOnlySet<string> assetIds)
    {
        int removed = 0;
        foreach (var timeline in session.ProjectFile.Timelines)
        {
            var removedClipIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var track in timeline.Tracks)
            {
                // Walks backwards so RemoveAt does not shift clips that are still to be checked.
                for (int i = track.Clips.Count - 1; i >= 0; i--)
                {
                    if (assetIds.Contains(track.Clips[i].MediaRef))
                    {
                        removedClipIds.Add(track.Clips[i].Id);
                        track.Clips.RemoveAt(i);
                        removed++;
                    }
                }
            }

            // Transitions are matched per timeline by either clip id, so a transition goes when
            // either of its sides is removed. Blank ids never match.
            if (removedClipIds.Count > 0 && timeline.Transitions is { Count: > 0 })
            {
                timeline.Transitions.RemoveAll(tr =>
                    (!string.IsNullOrEmpty(tr.ClipIdA) && removedClipIds.Contains(tr.ClipIdA)) ||
                    (!string.IsNullOrEmpty(tr.ClipIdB) && removedClipIds.Contains(tr.ClipIdB)));
            }
        }
        // The count covers clips across all timelines; DeleteFolders reports it as clipsRemoved.
        return removed;
    }

    /// <summary>
    /// Walks up from <paramref name="folderId"/> and returns the nearest ancestor that survives the delete,
    /// or null for the library root. <paramref name="deletedIds"/> holds every id pending removal.
    /// A cycle guard stops malformed parent chains.
    /// </summary>
    private static string? FindNearestSurvivingParent(
        IReadOnlyDictionary<string, MediaFolder> byId,
        string? folderId,
        IReadOnlySet<string> deletedIds)
    {
        // Starts at the parent of folderId, not the folder itself, because in DeleteFolders the
        // folder passed in is one being deleted. A folderId missing from byId goes straight to the
        // root.
        var cursor = byId.TryGetValue(folderId!, out var current) ? current.ParentFolderId : null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (!string.IsNullOrEmpty(cursor) && seen.Add(cursor))
        {
            // An ancestor id not present in byId is not returned; the next lookup then yields
            // null, so the entry goes to the root.
            if (!deletedIds.Contains(cursor) && byId.ContainsKey(cursor))
            {
                return cursor;
            }

            cursor = byId.TryGetValue(cursor, out var folder) ? folder.ParentFolderId : null;
        }

        return null;
    }

    /// <summary>
    /// Trims each tag, drops blank and null ones, and removes repeats ignoring case, keeping the
    /// first spelling and the input order. Returns null for null input and also when nothing
    /// survives, so it never returns an empty list. Example: [' Sun ', 'sun', '', 'Beach'] gives
    /// ['Sun', 'Beach'].
    /// </summary>
    private static List<string>? NormalizeTags(IEnumerable<string>? tags)
    {
        if (tags is null)
        {
            return null;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>();
        foreach (var raw in tags)
        {
            var trimmed = (raw ?? "").Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            if (seen.Add(trimmed))
            {
                normalized.Add(trimmed);
            }
        }

        return normalized.Count > 0 ? normalized : null;
    }

    /// <summary>
    /// Ordinal and order-sensitive: ['a', 'b'] differs from ['b', 'a'], and 'Sun' differs from
    /// 'sun'. A null list counts as length zero, so null and an empty list are equal.
    /// </summary>
    private static bool TagsEqual(List<string>? left, List<string>? right)
    {
        var l = left?.Count ?? 0;
        var r = right?.Count ?? 0;
        if (l != r)
        {
            return false;
        }

        for (var i = 0; i < l; i++)
        {
            if (!string.Equals(left![i], right![i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Overload without an import-time callback.
    /// </summary>
    public static EditResult ImportBase64(
        ProjectSession session,
        string base64,
        string? mimeType,
        string? name,
        string? folderId,
        out MediaManifestEntry? entry)
        => ImportBase64(session, base64, mimeType, name, folderId, prepareEntry: null, out entry);

    /// <summary>Imports inline media bytes and allows media-specific import-time metadata before commit.</summary>
    public static EditResult ImportBase64(
        ProjectSession session,
        string base64,
        string? mimeType,
        string? name,
        string? folderId,
        Action<MediaManifestEntry, string>? prepareEntry,
        out MediaManifestEntry? entry)
    {
        entry = null;
        // Checks run cheapest first: empty input, the length cap, MIME type, folder, and only then
        // the decode, so rejected input is never decoded.
        if (base64 is null || base64.Length == 0)
        {
            return EditResult.Fail("source.bytes must be non-empty base64");
        }

        if (base64.Length > MaxInlineBase64Length)
        {
            return EditResult.Fail($"source.bytes is too large (max {MaxInlineBase64Length} characters); use source.path or source.url");
        }

        if (!TryGetMimeType(mimeType, out var extension, out var type))
        {
            return EditResult.Fail($"unsupported source.mimeType: {mimeType}");
        }

        if (!FolderExistsOrRoot(session.Manifest, folderId))
        {
            return EditResult.Fail($"destination folder not found: {folderId}");
        }

        if (!TryDecodeBase64(base64, out var bytes))
        {
            return EditResult.Fail("source.bytes is not valid non-empty base64");
        }

        // The MIME table supplies the file extension; the bytes are not inspected for their
        // format. The name falls back to 'Imported asset'.
        return AddPackageOwnedFile(
            session,
            bytes,
            extension,
            type,
            name ?? "Imported asset",
            folderId,
            out entry,
            prepareEntry: prepareEntry);
    }

    /// <summary>
    /// Copies an on-disk media file into <c>media/</c> and appends a manifest entry.
    /// Only supported extensions are accepted.
    /// Does not transcode, remux, or read stream metadata.
    /// </summary>
    public static EditResult ImportFile(
        ProjectSession session,
        string? sourcePath,
        string? name,
        string? folderId,
        out MediaManifestEntry? entry)
        => ImportFile(session, sourcePath, name, folderId, prepareEntry: null, out entry);

    /// <summary>Copies media and allows import-time decoding before the shared rollback/commit path.</summary>
    public static EditResult ImportFile(
        ProjectSession session,
        string? sourcePath,
        string? name,
        string? folderId,
        Action<MediaManifestEntry, string>? prepareEntry,
        out MediaManifestEntry? entry)
    {
        // Runs both import phases back to back on the calling thread. The folder check is
        // evaluated once here and passed in as a plain bool, because PrepareImportedFile takes no
        // session.
        entry = null;
        var prepare = PrepareImportedFile(session.PackagePath, session.ManifestUnreadable,
            FolderExistsOrRoot(session.Manifest, folderId), sourcePath, name, folderId, prepareEntry, out var prepared);
        if (!prepare.Ok || prepared is null)
        {
            return prepare;
        }

        var commit = CommitImportedFile(session, prepared.Value);
        if (!commit.Ok)
        {
            return commit;
        }
        // entry is set only after the commit succeeds, so this method never hands back an entry
        // that is missing from the manifest.
        entry = prepared.Value.Entry;
        return EditResult.Success();
    }

    /// <summary>
    /// Phase one is safe to run on a background thread: it validates and copies bytes but never mutates
    /// the session. Phase two is the only step that may need marshalling to the UI snapshot owner.
    /// </summary>
    public static EditResult PrepareImportedFile(
        string? packagePath,
        bool manifestUnreadable,
        bool folderExists,
        string? sourcePath,
        string? name,
        string? folderId,
        Action<MediaManifestEntry, string>? prepareEntry,
        out PreparedMediaImport? prepared,
        bool referenceInPlace = false,
        CancellationToken cancellationToken = default)
    {
        // All checks use the arguments alone. folderExists was computed by the caller and may be
        // out of date by commit time, which is why CommitImportedFile checks the folder again.
        prepared = null;
        if (manifestUnreadable)
        {
            return EditResult.Fail("media manifest is unreadable; save a compatible project before adding media");
        }

        if (string.IsNullOrWhiteSpace(packagePath))
        {
            return EditResult.Fail("open a project package before importing media");
        }

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return EditResult.Fail("source path is required");
        }

        if (!folderExists)
        {
            return EditResult.Fail($"destination folder not found: {folderId}");
        }

        string source;
        try
        {
            // GetFullPath resolves a relative path against the process's current directory. The
            // caught exceptions cover malformed path text.
            source = Path.GetFullPath(sourcePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return EditResult.Fail($"invalid source path: {ex.Message}");
        }

        if (!File.Exists(source))
        {
            return EditResult.Fail($"file not found: {sourcePath}");
        }

        // The extension alone decides the clip type; the file content is not examined. A name with
        // no extension yields '', which is rejected.
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (!TryGetTypeFromExtension(extension, out var type))
        {
            return EditResult.Fail($"unsupported file extension '{extension}'");
        }

        // In copy mode, the first 8 characters of this id also name the file in media/.
        var entryId = Guid.NewGuid().ToString().ToUpperInvariant();
        // Reference mode copies nothing. The entry points at the absolute source path, and a grant
        // for that path travels with the result for commit to register.
        if (referenceInPlace)
        {
            try
            {
                var externalEntry = CreateExternalEntry(
                    entryId,
                    name ?? Path.GetFileNameWithoutExtension(source),
                    type,
                    source,
                    folderId);
                // The callback receives the path the entry will point at: the source here, the
                // package copy in copy mode.
                prepareEntry?.Invoke(externalEntry, source);
                prepared = new PreparedMediaImport(
                    source,
                    externalEntry,
                    IsReference: true,
                    Grant: ExternalMediaAccess.CreateGrant(source));
                return EditResult.Success();
            }
            catch (Exception ex)
            {
                return EditResult.Fail($"failed to reference media: {ex.Message}");
            }
        }
        var mediaDir = Path.Combine(Path.GetFullPath(packagePath), "media");
        Directory.CreateDirectory(mediaDir);
        // Example: an id starting '3F2A9C1B-' with source 'clip.MOV' gives
        // 'imported-3f2a9c1b.mov'; extension already carries its dot and was lower-cased above.
        // The manifest path always uses '/', whatever the platform separator.
        var relativeName = $"imported-{entryId[..8].ToLowerInvariant()}{extension}";
        var destination = Path.Combine(mediaDir, relativeName);
        var relativePath = $"media/{relativeName}";

        try
        {
            // The copy lands under a temporary name and is moved into place only when complete, so
            // the destination never holds a partial file.
            CopyAtomically(source, destination, cancellationToken);
            var entry = CreatePackageEntry(entryId, name ?? Path.GetFileNameWithoutExtension(source), type, relativePath, folderId);
            prepareEntry?.Invoke(entry, destination);
            prepared = new PreparedMediaImport(destination, entry);
            return EditResult.Success();
        }
        catch (Exception ex)
        {
            // Any failure in this block, including one thrown by prepareEntry, removes the copied
            // file so no orphan stays in media/.
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
            // Cancellation reaches here as OperationCanceledException from the copy loop and is
            // reported separately from I/O errors.
            return ex is OperationCanceledException
                ? EditResult.Fail("import cancelled")
                : EditResult.Fail($"failed to copy package media: {ex.Message}");
        }
    }

    /// <summary>
    /// Phase two. It re-checks the manifest and the destination folder against the live session,
    /// since either may have changed while phase one ran, then registers any grant and appends the
    /// prepared entry. On a failed check the copied package file is deleted; a referenced external
    /// file is left as it is.
    /// </summary>
    public static EditResult CommitImportedFile(ProjectSession session, PreparedMediaImport prepared)
    {
        void RollBackCopiedBytes()
        {
            // Reference imports retain the caller-owned external file. Package
            // copies are Dalrenor-owned and must not remain after a failed commit.
            if (prepared.IsReference)
            {
                return;
            }

            if (File.Exists(prepared.DestinationPath))
            {
                File.Delete(prepared.DestinationPath);
            }
        }

        if (session.ManifestUnreadable)
        {
            RollBackCopiedBytes();
            return EditResult.Fail("media manifest is unreadable; save a compatible project before adding media");
        }

        if (!FolderExistsOrRoot(session.Manifest, prepared.Entry.FolderId))
        {
            RollBackCopiedBytes();
            return EditResult.Fail($"destination folder not found: {prepared.Entry.FolderId}");
        }

        if (prepared.IsReference)
        {
            // Registers the grant before the entry is added. When no grant came with the result,
            // one is built from DestinationPath, which for a reference is the external source
            // path.
            session.ExternalMedia.AllowPrepared(
                [prepared.Grant ?? ExternalMediaAccess.CreateGrant(prepared.DestinationPath)]);
        }

        session.RecordBeforeEdit();
        session.Manifest.Entries.Add(prepared.Entry);
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Writes a solid matte PNG into <c>media/</c> and registers a color-only image asset with
    /// the canvas dimensions for the selected aspect. Postcondition: no referenced files outside
    /// the package are read, copied, or transcoded.
    /// </summary>
    public static EditResult CreateMatte(
        ProjectSession session,
        string hex,
        string aspectRatio,
        string? name,
        string? folderId,
        out MediaManifestEntry? entry)
    {
        entry = null;
        if (!MatteAspectExtensions.TryParse(aspectRatio, out var aspect))
        {
            return EditResult.Fail($"unknown matte aspectRatio: {aspectRatio}");
        }

        if (!FolderExistsOrRoot(session.Manifest, folderId))
        {
            return EditResult.Fail($"destination folder not found: {folderId}");
        }

        // Pixel size comes from the aspect and the active timeline's dimensions, so the matte
        // depends on which timeline is active when this runs.
        var (width, height) = MatteAspectExtensions.PixelSize(aspect, session.ActiveTimeline.Width, session.ActiveTimeline.Height);
        // The hex is parsed during PNG creation, so a bad color fails before anything is written.
        if (!SolidMattePng.TryCreate(hex, (width, height), out var bytes))
        {
            return EditResult.Fail("source.matte.hex must be a CSS-style RGB hex color");
        }

        // Example: a Project-aspect matte on a 1920×1080 timeline is labelled 'Matte · 1920×1080';
        // other aspects use their wire name.
        var label = aspect == MatteAspect.Project
            ? $"Matte · {width}×{height}"
            : $"Matte · {MatteAspectExtensions.ToWire(aspect)}";
        // The extension is passed without a dot because AddPackageOwnedFile inserts it. The
        // 'matte' prefix yields names such as 'matte-3f2a9c1b.png'.
        var result = AddPackageOwnedFile(
            session,
            bytes,
            extension: "png",
            type: ClipType.image,
            name ?? label,
            folderId,
            out entry,
            filenamePrefix: "matte");
        // These assignments replace the null dimensions that CreatePackageEntry gives every new
        // entry. They run after the entry is already in the manifest and after MarkDirty.
        if (result.Ok && entry is not null)
        {
            entry.SourceWidth = width;
            entry.SourceHeight = height;
            entry.HasAudio = false;
        }
        return result;
    }

    /// <summary>
    /// Maps a MIME type, trimmed and ignoring case, to a dot-less file extension and a clip type.
    /// Several aliases share one result; for example, 'audio/x-wav' and 'audio/wave' both give
    /// 'wav'. On failure, extension is empty and type is video, so the out values mean nothing
    /// unless the method returns true.
    /// </summary>
    public static bool TryGetMimeType(string? mimeType, out string extension, out ClipType type)
    {
        extension = "";
        type = ClipType.video;
        switch (mimeType?.Trim().ToLowerInvariant())
        {
            case "video/mp4":
            case "video/mpeg4":
                extension = "mp4";
                type = ClipType.video;
                return true;
            case "video/quicktime":
                extension = "mov";
                type = ClipType.video;
                return true;
            case "audio/mp3":
            case "audio/mpeg":
                extension = "mp3";
                type = ClipType.audio;
                return true;
            case "audio/wav":
            case "audio/x-wav":
            case "audio/wave":
                extension = "wav";
                type = ClipType.audio;
                return true;
            case "audio/aac":
                extension = "aac";
                type = ClipType.audio;
                return true;
            case "audio/mp4":
            case "audio/m4a":
            case "audio/x-m4a":
                extension = "m4a";
                type = ClipType.audio;
                return true;
            case "audio/aiff":
            case "audio/x-aiff":
                extension = "aiff";
                type = ClipType.audio;
                return true;
            case "audio/aifc":
            case "audio/x-aifc":
                extension = "aifc";
                type = ClipType.audio;
                return true;
            case "audio/flac":
            case "audio/x-flac":
                extension = "flac";
                type = ClipType.audio;
                return true;
            case "image/png":
                extension = "png";
                type = ClipType.image;
                return true;
            case "image/jpg":
            case "image/jpeg":
                extension = "jpg";
                type = ClipType.image;
                return true;
            case "image/tiff":
                extension = "tiff";
                type = ClipType.image;
                return true;
            case "image/webp":
                extension = "webp";
                type = ClipType.image;
                return true;
            // HEIC and HEIF are both stored with the 'heic' extension.
            case "image/heic":
            case "image/heif":
                extension = "heic";
                type = ClipType.image;
                return true;
            // JSON is taken as a Lottie animation and zip as a .lottie archive; no other use of
            // JSON or zip is recognised.
            case "application/json":
            case "application/vnd.lottie+json":
                extension = "json";
                type = ClipType.lottie;
                return true;
            case "application/zip":
            case "application/vnd.lottie+zip":
                extension = "lottie";
                type = ClipType.lottie;
                return true;
            case "text/x-srt":
            case "application/x-subrip":
            case "application/x-subtitle":
            case "text/srt":
                extension = "srt";
                type = ClipType.subtitle;
                return true;
            case "text/webvtt":
            case "text/vtt":
                extension = "vtt";
                type = ClipType.subtitle;
                return true;
            default:
                return false;
        }
    }

    public static bool TryGetTypeFromExtension(string? extension, out ClipType type)
    {
        // Video is the preset default, so the video arm just returns true; the other arms use
        // SetType to assign and return true in one expression. A leading dot is expected, so 'mp4'
        // without it is rejected.
        type = ClipType.video;
        return extension?.Trim().ToLowerInvariant() switch
        {
            ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".webm" => true,
            ".jpg" or ".png" or ".gif" or ".jpeg" or ".tiff" or ".heif" or ".webp" or ".heic" => SetType(ClipType.image, out type),
            ".mp3" or ".m4a" or ".aif" or ".wav" or ".aac" or ".aiff" or ".aifc" or ".flac" => SetType(ClipType.audio, out type),
            ".json" or ".lottie" => SetType(ClipType.lottie, out type),
            ".srt" or ".vtt" => SetType(ClipType.subtitle, out type),
            _ => false,
        };
    }

    /// <summary>
    /// Writes in-memory bytes into media/ and commits the entry in one step on the calling thread,
    /// unlike the two-phase file import.
    /// </summary>
    private static EditResult AddPackageOwnedFile(
        ProjectSession session,
        byte[] bytes,
        string extension,
        ClipType type,
        string name,
        string? folderId,
        out MediaManifestEntry? entry,
        string filenamePrefix = "imported",
        Action<MediaManifestEntry, string>? prepareEntry = null)
    {
        entry = null;
        // These checks repeat those in PrepareImportedFile because inline and matte imports do not
        // pass through it.
        if (session.ManifestUnreadable)
        {
            return EditResult.Fail("media manifest is unreadable; save a compatible project before adding media");
        }

        if (string.IsNullOrWhiteSpace(session.PackagePath))
        {
            return EditResult.Fail("open a project package before importing media");
        }

        var mediaDir = Path.Combine(Path.GetFullPath(session.PackagePath), "media");
        Directory.CreateDirectory(mediaDir);
        var entryId = Guid.NewGuid().ToString().ToUpperInvariant();
        // The extension has no dot here, unlike in PrepareImportedFile, so the dot is added in the
        // format string.
        var relativeName = $"{filenamePrefix}-{entryId[..8].ToLowerInvariant()}.{extension}";
        var destination = Path.Combine(mediaDir, relativeName);
        var relativePath = $"media/{relativeName}";

        try
        {
            WriteAtomically(destination, bytes);
            var packageEntry = CreatePackageEntry(entryId, name, type, relativePath, folderId);
            // prepareEntry runs before RecordBeforeEdit. A throwing callback therefore leaves the
            // manifest and undo history untouched, and the catch removes the written file.
            prepareEntry?.Invoke(packageEntry, destination);
            session.RecordBeforeEdit();
            session.Manifest.Entries.Add(packageEntry);
            session.MarkDirty();
            entry = packageEntry;
            return EditResult.Success();
        }
        catch (Exception ex)
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
            return EditResult.Fail($"failed to write package media: {ex.Message}");
        }
    }

    /// <summary>
    /// Only null means the root. An empty or blank id is looked up like any other and fails unless
    /// a folder has exactly that id.
    /// </summary>
    public static bool FolderExistsOrRoot(MediaManifest manifest, string? folderId)
        => folderId is null || manifest.Folders.Any(folder => folder.Id == folderId);

    private static bool IsDescendant(
        IReadOnlyDictionary<string, MediaFolder> byId,
        string candidateId,
        string ancestorId)
    {
        // Walks from candidateId up through its parents and returns true on reaching ancestorId,
        // including when the two are equal. A missing folder, the root or a repeated id ends the
        // walk with false.
        var cursor = candidateId;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(cursor) && byId.TryGetValue(cursor, out var folder))
        {
            if (cursor == ancestorId)
            {
                return true;
            }

            if (folder.ParentFolderId is null)
            {
                return false;
            }

            cursor = folder.ParentFolderId;
        }

        return false;
    }

    private static bool TryDecodeBase64(string base64, out byte[] bytes)
    {
        try
        {
            // Returns false both for malformed text, caught as FormatException, and for input that
            // decodes to no bytes.
            bytes = Convert.FromBase64String(base64);
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    private static void WriteAtomically(string destination, byte[] bytes)
    {
        // The temporary file sits in the destination directory with a dot-prefixed, GUID-suffixed
        // name. The final Move is then a rename within one directory, and names from concurrent
        // writes cannot collide.
        var temp = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // With overwrite set to false, Move throws if the destination already exists instead
            // of replacing it.
            File.Move(temp, destination, overwrite: false);
        }
        finally
        {
            // After a successful Move the temporary name no longer exists, so this cleanup acts
            // only when the write or the move failed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static void CopyAtomically(string source, string destination, CancellationToken cancellationToken = default)
    {
        var temp = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The source is opened with FileShare.Read so other readers are not blocked. The
            // temporary output uses CreateNew, which fails if that name somehow exists, and
            // FileShare.None.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferBytes))
            {
                var buffer = new byte[CopyBufferBytes];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read and before writing that chunk, so cancellation stops
                    // the copy within one buffer. The finally block then deletes the partial temp
                    // file.
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
            }
            // Runs only after the using block has closed both streams, because the output stream
            // was opened with FileShare.None on the temp file being moved.
            File.Move(temp, destination, overwrite: false);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Builds an entry whose source is relative to the package. Duration and frame rate are fixed
    /// values (0 for images and 10 for other types; 30 fps for video), and dimensions start null,
    /// since nothing here reads stream metadata. prepareEntry callbacks and CreateMatte can
    /// overwrite these fields.
    /// </summary>
    private static MediaManifestEntry CreatePackageEntry(
        string id,
        string name,
        ClipType type,
        string relativePath,
        string? folderId)
        => new()
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(name) ? "Imported asset" : name.Trim(),
            Type = type,
            Source = MediaSource.Project(relativePath),
            Duration = type == ClipType.image ? 0 : 10,
            SourceWidth = null,
            SourceHeight = null,
            SourceFps = type == ClipType.video ? 30 : null,
            HasAudio = type is ClipType.video or ClipType.audio,
            FolderId = folderId,
        };

    /// <summary>
    /// Same defaults as CreatePackageEntry; the only difference is that Source holds the absolute
    /// external path.
    /// </summary>
    private static MediaManifestEntry CreateExternalEntry(
        string id,
        string name,
        ClipType type,
        string absolutePath,
        string? folderId)
        => new()
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(name) ? "Imported asset" : name.Trim(),
            Type = type,
            Source = MediaSource.External(absolutePath),
            Duration = type == ClipType.image ? 0 : 10,
            SourceWidth = null,
            SourceHeight = null,
            SourceFps = type == ClipType.video ? 30 : null,
            HasAudio = type is ClipType.video or ClipType.audio,
            FolderId = folderId,
        };

    /// <summary>
    /// Lets a switch-expression arm assign the out parameter and yield true in one expression.
    /// </summary>
    private static bool SetType(ClipType value, out ClipType type)
    {
        type = value;
        return true;
    }
}
