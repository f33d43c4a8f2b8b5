/*
 * Implements the organize_media tool plus the text-style and export-preset tools. organize_media
 * first resolves every item reference and folder path against the current session, rejecting the
 * whole request on the first error. It then records an undo point and applies folder creation,
 * moves, renames and deletes in that fixed order. If anything throws during that phase, the catch
 * rolls the recorded edit back. The text-style tools read and write the shared PresetStore, and
 * apply_style routes its changes through TextClipCommands.UpdateText. The export-preset listing
 * reloads the store and maps enum settings to wire values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // -------------------------------------------------------------------------
    // organize_media
    // -------------------------------------------------------------------------

    private static object OrganizeMedia(JsonObject args)
    {
        // One session object is used for both the validation pass and the apply pass, so
        // references resolved below refer to the same manifest and project that are later mutated.
        var session = GetSession();

        var createFolders = ParseStringArray(args["createFolders"]);
        var moves = args["moves"];
        var renames = args["renames"];
        var deletes = ParseStringArray(args["deletes"]);

        // Only a present but non-array value is rejected here; an absent key leaves the node null
        // and that operation is simply skipped.
        if (moves != null && moves is not JsonArray) throw new InvalidOperationException("'moves' must be a non-empty array");
        if (renames != null && renames is not JsonArray) throw new InvalidOperationException("'renames' must be a non-empty array");

        // ---- Validate EVERY piece of input up front — nothing touches the
        // ---- project until all of it resolves, so a typo anywhere aborts
        // ---- cleanly rather than half-applying.

        var moveOps = new List<(List<OrganizeTarget> Targets, string Into)>();
        if (moves is JsonArray mArr)
        {
            // Each move entry needs a non-empty items list and takes an optional into path, and
            // errors are labelled with the entry's index, e.g. "moves[2]".
            for (var i = 0; i < mArr.Count; i++)
            {
                if (mArr[i] is not JsonObject m) throw new InvalidOperationException($"moves[{i}] must be an object");
                var refs = ParseStringArray(m["items"]);
                if (refs.Count == 0) throw new InvalidOperationException($"moves[{i}]: items is required");
                // Resolving every reference now means an unknown id or path throws before
                // RecordBeforeEdit, so nothing is half-applied.
                var targets = refs.Select(r => ResolveOrganizeItem(session, r, $"moves[{i}]")).ToList();
                var intoRaw = m["into"]?.GetValue<string>();
                // A missing, empty or whitespace-only into becomes null, which the apply phase
                // treats as the top level: moved assets and timelines get a null FolderId and
                // moved folders a null ParentFolderId.
                var into = string.IsNullOrWhiteSpace(intoRaw) ? null : intoRaw.Trim();
                if (into != null)
                {
                    if (!MediaLibraryCommands.TryParseFolderSegments(into, out var segments, out var parseErr))
                        throw new InvalidOperationException(parseErr ?? $"Invalid folder path '{into}'");
                    // Pre-check folder→descendant cycles from the (possibly
                    // not-yet-created) destination. Catches "into=Stock/Aerial,
                    // move folder 'Stock'" even before the folder is made.
                    var intoParts = segments
                        .Select(s => s.ToLowerInvariant())
                        .ToList();
                    // The path-based check compares lowercased segments as a prefix. Folder
                    // "Stock" with into "Stock/Aerial" gives self [stock] and into [stock,
                    // aerial], a prefix match, so it throws. Into "Stockpile" gives [stockpile],
                    // which does not match.
                    foreach (var t in targets.Where(x => x.Kind == OrganizeItemKind.Folder))
                    {
                        // Falls back to the raw reference text when no path string is produced.
                        // Trimming and dropping empty segments makes "Stock/" and " Stock "
                        // compare the same as "Stock".
                        var selfParts = (MediaLibraryCommands.FolderPathString(session.Manifest, t.Id) ?? t.RawRef)
                            .Split('/')
                            .Select(s => s.Trim().ToLowerInvariant())
                            .Where(s => s.Length > 0)
                            .ToList();
                        // A folder whose path yields no segments skips this check; the id-based
                        // subtree check in the apply phase still runs for it.
                        if (selfParts.Count > 0 && intoParts.Count >= selfParts.Count
                            && selfParts.SequenceEqual(intoParts.Take(selfParts.Count)))
                        {
                            throw new InvalidOperationException(
                                $"Can't move folder '{t.RawRef}' into itself or its own subfolder.");
                        }
                    }
                }
                moveOps.Add((targets, into));
            }
        }

        // Each rename needs a non-blank item and name. The name is trimmed but not checked against
        // existing names.
        var renameOps = new List<(OrganizeTarget Target, string Name)>();
        if (renames is JsonArray rArr)
        {
            for (var i = 0; i < rArr.Count; i++)
            {
                if (rArr[i] is not JsonObject r) throw new InvalidOperationException($"renames[{i}] must be an object");
                var itemRef = r["item"]?.GetValue<string>();
                var name = r["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(itemRef)) throw new InvalidOperationException($"renames[{i}]: item is required");
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException($"renames[{i}]: name is required");
                renameOps.Add((ResolveOrganizeItem(session, itemRef, $"renames[{i}]"), name.Trim()));
            }
        }

        // Delete references are resolved here, still before any change, and errors carry the label
        // "deletes" without an index.
        var deleteTargets = deletes.Select(r => ResolveOrganizeItem(session, r, "deletes")).ToList();

        // Rejects a request in which every operation list ended up empty, even when the keys were
        // present.
        if (createFolders.Count == 0 && moveOps.Count == 0 && renameOps.Count == 0 && deleteTargets.Count == 0)
            throw new InvalidOperationException("Nothing to do — pass at least one of createFolders, moves, renames, deletes.");

        // ---- Sort deletes by item type.
        var assetDeleteIds = new HashSet<string>(StringComparer.Ordinal);
        var timelineDeleteIds = new HashSet<string>(StringComparer.Ordinal);
        var folderDeleteIds = new HashSet<string>(StringComparer.Ordinal);
        // The ordinal hash sets collapse duplicate references, so listing the same id twice
        // deletes it once and counts it once in the result.
        foreach (var t in deleteTargets)
        {
            switch (t.Kind)
            {
                case OrganizeItemKind.Asset: assetDeleteIds.Add(t.Id); break;
                case OrganizeItemKind.Timeline: timelineDeleteIds.Add(t.Id); break;
                case OrganizeItemKind.Folder: folderDeleteIds.Add(t.Id); break;
            }
        }
        // Every id in the set is an existing timeline, so reaching the timeline count means all
        // would go. For example, with 2 timelines and both listed, 2 >= 2 throws. This guarantee
        // is what later makes Timelines[0] available.
        if (timelineDeleteIds.Count >= session.ProjectFile.Timelines.Count)
            throw new InvalidOperationException("Can't delete every timeline — the project needs at least one.");

        // Check create and move-destination paths without changing the
        // manifest yet.
        foreach (var path in createFolders.Concat(
                     moveOps.Where(m => m.Into != null).Select(m => m.Into!)))
        {
            // These paths are checked against the untouched manifest; the resolved id is
            // discarded, because creation happens only after the undo record exists.
            if (!MediaLibraryCommands.TryResolveFolderPath(session.Manifest, path, out _, out var resolveErr))
                throw new InvalidOperationException(resolveErr ?? $"Invalid folder path '{path}'");
        }

        // ---- Apply through the undo stack.
        var beforeTimeline = TakeTimelineSnapshot(session.ActiveTimeline);
        // The active timeline snapshot and active id are taken before any edit; preActiveId is
        // compared at the end to detect a switch caused by deleting the active timeline.
        var preActiveId = session.ProjectFile.ActiveTimelineId;
        // Must run before the first mutation so that RollbackLastRecord in the catch block
        // restores exactly this request's changes.
        session.RecordBeforeEdit();

        try
        {
            var folderIdsCreated = new List<string>();
            var moved = 0;
            var renamed = 0;
            var clipsRemoved = 0;
            var warnings = new List<string>();

            // Folders are created before moves so a move into a just-created path resolves to the
            // same folder. Ids created here and during moves are all collected for the result.
            foreach (var path in createFolders)
            {
                if (!MediaLibraryCommands.TryResolveOrCreateFolderPath(session.Manifest, path, out var _, out var createdIds, out var err))
                    throw new InvalidOperationException(err ?? $"Invalid folder path '{path}'");
                folderIdsCreated.AddRange(createdIds);
            }

            // Moves run in request order, so if one item appears in two moves, the later
            // destination wins. Counters increase only for items actually found by id.
            foreach (var (targets, into) in moveOps)
            {
                string? destFolderId = null;
                if (into != null)
                {
                    // The destination is resolved or created now; a missing into leaves
                    // destFolderId null, meaning top level.
                    if (!MediaLibraryCommands.TryResolveOrCreateFolderPath(session.Manifest, into, out destFolderId, out var createdIds, out var err))
                        throw new InvalidOperationException(err ?? $"Invalid folder path '{into}'");
                    folderIdsCreated.AddRange(createdIds);
                }
                foreach (var item in targets)
                {
                    switch (item.Kind)
                    {
                        case OrganizeItemKind.Asset:
                            var asset = session.Manifest.Entries.FirstOrDefault(e => e.Id == item.Id);
                            if (asset != null) { asset.FolderId = destFolderId; moved++; }
                            break;
                        case OrganizeItemKind.Timeline:
                            var tl = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == item.Id);
                            if (tl != null) { tl.FolderId = destFolderId; moved++; }
                            break;
                        case OrganizeItemKind.Folder:
                            var folder = session.Manifest.Folders.FirstOrDefault(f => f.Id == item.Id);
                            if (folder != null)
                            {
                                // Can't move a folder into itself or one of its
                                // own descendants — that orphans the subtree.
                                if (destFolderId != null)
                                {
                                    // This second cycle check works on real folder ids. The
                                    // subtree includes the folder itself, so moving a folder into
                                    // itself or any descendant throws, and the exception reaches
                                    // the catch block and rolls back earlier steps.
                                    var subtree = MediaLibraryCommands.CollectFolderIdsIncludingDescendants(
                                        session.Manifest, new[] { folder.Id });
                                    if (subtree.Contains(destFolderId))
                                        throw new InvalidOperationException(
                                            $"Can't move folder '{item.RawRef}' into itself or its own subfolder.");
                                }
                                folder.ParentFolderId = destFolderId;
                                moved++;
                            }
                            break;
                    }
                }
            }

            // Renames run after moves and look items up by the ids resolved during validation.
            foreach (var (item, name) in renameOps)
            {
                switch (item.Kind)
                {
                    case OrganizeItemKind.Asset:
                        var asset = session.Manifest.Entries.FirstOrDefault(e => e.Id == item.Id);
                        if (asset != null) { asset.Name = name; renamed++; }
                        break;
                    case OrganizeItemKind.Timeline:
                        var tl = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == item.Id);
                        if (tl != null) { tl.Name = name; renamed++; }
                        break;
                    case OrganizeItemKind.Folder:
                        var folder = session.Manifest.Folders.FirstOrDefault(f => f.Id == item.Id);
                        if (folder != null) { folder.Name = name; renamed++; }
                        break;
                }
            }

            // Deleting a folder recursively takes its subfolders and assets.
            if (folderDeleteIds.Count > 0)
            {
                // Descendants are collected before any folder is removed. Timelines inside become
                // unfiled, while assets inside are added to assetDeleteIds so the next block
                // deletes them and their clips.
                var allDeletedFolders = MediaLibraryCommands.CollectFolderIdsIncludingDescendants(session.Manifest, folderDeleteIds);
                foreach (var timeline in session.ProjectFile.Timelines)
                    if (timeline.FolderId != null && allDeletedFolders.Contains(timeline.FolderId))
                        timeline.FolderId = null; // timeline survives, just unfiled
                foreach (var entry in session.Manifest.Entries)
                    if (entry.FolderId != null && allDeletedFolders.Contains(entry.FolderId))
                        assetDeleteIds.Add(entry.Id); // asset goes with its folder
                session.Manifest.Folders.RemoveAll(f => allDeletedFolders.Contains(f.Id));
            }

            if (assetDeleteIds.Count > 0)
            {
                // Clips that reference the doomed assets are removed before the manifest entries,
                // and the returned count feeds clipsRemoved.
                clipsRemoved += MediaLibraryCommands.RemoveClipsReferencingAssetsCore(session, assetDeleteIds);
                session.Manifest.Entries.RemoveAll(e => assetDeleteIds.Contains(e.Id));
            }

            if (timelineDeleteIds.Count > 0)
            {
                // Deleted ids are also dropped from the open-timeline list when that list exists.
                session.ProjectFile.Timelines.RemoveAll(t => timelineDeleteIds.Contains(t.Id));
                session.ProjectFile.OpenTimelineIds?.RemoveAll(id => timelineDeleteIds.Contains(id));
                // If the active timeline was deleted, the first remaining one becomes active and
                // is added to the open list. The earlier count check ensures at least one timeline
                // remains.
                if (session.ProjectFile.ActiveTimelineId is { } activeId && timelineDeleteIds.Contains(activeId))
                {
                    var next = session.ProjectFile.Timelines[0].Id;
                    session.ProjectFile.ActiveTimelineId = next;
                    if (session.ProjectFile.OpenTimelineIds is { } open && !open.Contains(next))
                        open.Add(next);
                }

                // Any nest clips elsewhere that still pointed at these
                // timelines are now orphaned — flag it rather than leave
                // a mystery black clip.
                var orphaned = session.ProjectFile.Timelines
                    .SelectMany(t => t.Tracks)
                    .SelectMany(tr => tr.Clips)
                    .Count(c => timelineDeleteIds.Contains(c.MediaRef));
                // Nest clips are matched by MediaRef equal to a deleted timeline id; they are only
                // reported in a warning, not removed.
                if (orphaned > 0)
                    warnings.Add($"{orphaned} nest clip(s) still reference deleted timeline(s) and will render black.");
            }

            session.MarkDirty();

            // itemsDeleted sums the sets after folder expansion, so deleting one folder that holds
            // 3 assets gives 3 + 1 + 0 = 4, with deleted.assets = 3 and deleted.folders = 1.
            var data = new Dictionary<string, object?>
            {
                ["foldersCreated"] = folderIdsCreated.Count,
                ["itemsMoved"] = moved,
                ["itemsRenamed"] = renamed,
                ["itemsDeleted"] = assetDeleteIds.Count + folderDeleteIds.Count + timelineDeleteIds.Count,
            };
            if (folderIdsCreated.Count > 0) data["createdFolders"] = folderIdsCreated;
            if (moved > 0) data["moved"] = moved;
            if (renamed > 0) data["renamed"] = renamed;
            // The breakdown is added whenever any delete was requested, and each kind appears only
            // when its count is non-zero.
            if (deleteTargets.Count > 0)
            {
                var breakdown = new Dictionary<string, object?>();
                if (assetDeleteIds.Count > 0) breakdown["assets"] = assetDeleteIds.Count;
                if (folderDeleteIds.Count > 0) breakdown["folders"] = folderDeleteIds.Count;
                if (timelineDeleteIds.Count > 0) breakdown["timelines"] = timelineDeleteIds.Count;
                data["deleted"] = breakdown;
            }
            if (clipsRemoved > 0) data["clipsRemoved"] = clipsRemoved;
            if (warnings.Count > 0) data["warnings"] = warnings;

            // When the active timeline switched, the raw data is returned without
            // GetMutationResult, because the before-snapshot belongs to a timeline that is no
            // longer active.
            if (!string.Equals(session.ProjectFile.ActiveTimelineId, preActiveId, StringComparison.Ordinal))
            {
                data["notes"] = new[] { "Active timeline changed — re-read get_timeline." };
                return data;
            }

            return GetMutationResult(session, beforeTimeline, null, data);
        }
        catch
        {
            // Undoes the record made by RecordBeforeEdit, then rethrows so the caller still sees
            // the original error.
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>
    /// Resolution order is asset id, then timeline id, then folder id, then folder path; ids match
    /// exactly with ordinal comparison, so if an id exists under two kinds the earlier kind wins.
    /// The path argument is only the label used in error messages.
    /// </summary>
    private static OrganizeTarget ResolveOrganizeItem(ProjectSession session, string rawRef, string path)
    {
        if (session.Manifest.Entries.Any(e => string.Equals(e.Id, rawRef, StringComparison.Ordinal)))
            return new(OrganizeItemKind.Asset, rawRef, rawRef);
        if (session.ProjectFile.Timelines.Any(t => string.Equals(t.Id, rawRef, StringComparison.Ordinal)))
            return new(OrganizeItemKind.Timeline, rawRef, rawRef);
        if (session.Manifest.Folders.Any(f => string.Equals(f.Id, rawRef, StringComparison.Ordinal)))
            return new(OrganizeItemKind.Folder, rawRef, rawRef);

        // A folder path resolves to the folder's id while keeping the caller's text as RawRef. A
        // successful lookup with a null id falls through to the generic error.
        if (MediaLibraryCommands.TryResolveFolderPath(session.Manifest, rawRef, out var fid, out var folderErr))
        {
            if (fid != null) return new(OrganizeItemKind.Folder, fid, rawRef);
        }
        else if (!string.IsNullOrWhiteSpace(folderErr) && folderErr.Contains("ambiguous", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(folderErr);
        }

        var paths = MediaLibraryCommands.AllFolderPaths(session.Manifest);
        // "(none yet)" is shown when the manifest has no folders, so the message always lists the
        // options.
        var known = paths.Count == 0 ? "(none yet)" : string.Join(", ", paths);
        throw new InvalidOperationException(
            $"{path}: '{rawRef}' is not an asset id, timeline id, or folder path. Folders: {known}");
    }

    // -------------------------------------------------------------------------
    // Text styles
    // -------------------------------------------------------------------------

    private static object ListTextStyles(JsonObject args)
    {
        // The store is reloaded before reading. Only id, name, font name and font size are
        // returned per style.
        PresetStore.Shared.LoadAll();
        return new
        {
            textStyles = PresetStore.Shared.TextStyles.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                fontName = s.Style.FontName,
                fontSize = s.Style.FontSize,
            }).ToList(),
        };
    }

    /// <summary>
    /// Save a text style. Two sources:
    /// - <c>clipIds</c>/<c>captionGroupId</c>: snapshot the first clip's
    ///   current style, then overlay any <c>style</c> fields given (so
    ///   "this, but red" works).
    /// - otherwise: start from default and apply the <c>style</c> object.
    /// </summary>
    private static object SaveTextStyle(JsonObject args)
    {
        var name = args["name"]?.GetValue<string>();
        if (name == null) throw new InvalidOperationException("save_text_style: name is required");
        var clipIds = ParseStringArray(args["clipIds"]);
        var groupId = args["captionGroupId"]?.GetValue<string>();

        TextStyle style;
        // A clip source is used when clipIds is non-empty or the caption group id is non-blank;
        // otherwise the style starts from defaults.
        if (clipIds.Count > 0 || !string.IsNullOrWhiteSpace(groupId))
        {
            var source = ResolveStyleSourceClip(GetSession(), clipIds, groupId);
            // If the source clip yields no style, a default TextStyle is used, and the patch is
            // still applied on top.
            style = ReadClipTextStyle(source) ?? new TextStyle();
            ParseTextStylePatch(args, "save_text_style").ApplyTo(style);
        }
        else
        {
            style = new TextStyle();
            ParseTextStylePatch(args, "save_text_style").ApplyTo(style);
        }

        // The store assigns the id returned to the caller.
        var preset = PresetStore.Shared.SaveTextStyle(name, style);
        return new { status = "success", styleId = preset.Id, name = preset.Name };
    }

    private static object RemoveTextStyle(JsonObject args)
    {
        var id = args["styleId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("remove_text_style: styleId is required");
        // A false result from the store is reported as not found.
        if (!PresetStore.Shared.RemoveTextStyle(id))
            throw new InvalidOperationException($"Text style not found: {id}");
        return new { status = "success", styleId = id };
    }

    /// <summary>
    /// Apply a saved text style to text clips — every field, non-destructive
    /// to text + transform. Routed through <c>UpdateText</c> so it records
    /// and undoes like any other edit.
    /// </summary>
    private static object ApplyStyle(JsonObject args)
    {
        var session = GetSession();
        var styleId = args["styleId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("apply_style: styleId is required");
        // An unknown style id fails before the session is touched.
        var preset = PresetStore.Shared.GetTextStyle(styleId)
            ?? throw new InvalidOperationException($"Text style not found: {styleId}");

        // Every stored field is copied into the patch. Border and background colours are passed
        // only when that part is enabled and are null otherwise, while the enabled flags
        // themselves are always copied.
        var patch = new TextPatch
        {
            Style = new TextStylePatch
            {
                FontName = preset.Style.FontName,
                FontSize = preset.Style.FontSize,
                IsBold = preset.Style.IsBold,
                IsItalic = preset.Style.IsItalic,
                Color = preset.Style.Color,
                Alignment = preset.Style.Alignment,
                BorderColor = preset.Style.Border.Enabled ? preset.Style.Border.Color : null,
                BackgroundColor = preset.Style.Background.Enabled ? preset.Style.Background.Color : null,
                BorderEnabled = preset.Style.Border.Enabled,
                BackgroundEnabled = preset.Style.Background.Enabled,
                ShadowEnabled = preset.Style.Shadow.Enabled,
                ShadowBlur = preset.Style.Shadow.Blur,
                ShadowOffsetX = preset.Style.Shadow.OffsetX,
                ShadowOffsetY = preset.Style.Shadow.OffsetY,
            },
        };

        // The snapshot is taken before UpdateText so GetMutationResult can compare the timeline
        // before and after. A failed result is turned into an exception, and the skipped ids are
        // passed through to the response.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = TextClipCommands.UpdateText(session,
            ParseStringArray(args["clipIds"]),
            args["captionGroupId"]?.GetValue<string>(),
            patch,
            out var updatedIds,
            out var skippedIds);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "apply_style failed");

        return GetMutationResult(session, before, updatedIds, new Dictionary<string, object?>
        {
            ["styleId"] = preset.Id,
            ["styleName"] = preset.Name,
        }, skippedIds);
    }

    // -------------------------------------------------------------------------
    // Export presets
    // -------------------------------------------------------------------------

    private static object ListExportPresets(JsonObject args)
    {
        // The store is reloaded before listing. Codec and resolution use the enum names, while
        // quality and ProRes profile go through their wire-value helpers.
        PresetStore.Shared.LoadAll();
        return new
        {
            exportPresets = PresetStore.Shared.ExportPresets.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                codec = p.Codec.ToString(),
                quality = ExportQualityParsing.ToWireValue(p.Quality),
                proResProfile = ProResProfileParsing.ToWireValue(p.ProResProfile),
                resolution = p.Resolution.ToString(),
                customWidth = p.CustomWidth,
                customHeight = p.CustomHeight,
                audio = p.Audio,
                bitrateMbps = p.BitrateMbps,
            }).ToList(),
        };
    }

}
