/*
 * Handles the user actions of the media library panel. These cover the selection menus (color
 * labels, tags, agent organizing, removal), importing or linking files from pickers or external
 * drops, creating and moving folders, creating mattes, relinking offline media and search box
 * input. Most actions read the current project session from AppSession and return early when none
 * is open. They then run one MediaLibraryCommands or EditCommands call and report its EditResult
 * error on failure. On success they raise SessionMutated and show a status line. State shared
 * across actions includes _selectedMediaIds, _currentMediaFolderId, _importCts, the thumbnail
 * cache and the search fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Dalrenor.Core.Models;
using Dalrenor.App.Views.Editor;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// Opens a menu of color labels for the current media selection, with a None entry followed by
    /// one item per palette swatch.
    /// </summary>
    private void SelectionLabel_Click(object sender, RoutedEventArgs e)
    {
        // Snapshots the selection so every menu item acts on the ids selected when the menu
        // opened, even if the selection changes before a click.
        List<string> targetIds = _selectedMediaIds.ToList();
        if (targetIds.Count == 0) return;

        MenuFlyout flyout = new() { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft, ShouldConstrainToRootBounds = true };
        WindowPopout.SetConstrainContextMenu(flyout, true);
        // None passes a null label, which SetColorLabelForMedia treats as clearing the label and
        // reports as "Cleared color label".
        MenuFlyoutItem none = new() { Text = "None" };
        none.Click += (_, _) => SetColorLabelForMedia(targetIds, null);
        flyout.Items.Add(none);
        flyout.Items.Add(new MenuFlyoutSeparator());

        foreach (MediaLabelPalette.Swatch swatch in MediaLabelPalette.Swatches)
        {
            // Each click handler captures this swatch's own id string, so each item applies its
            // own label.
            string key = swatch.Id;
            MenuFlyoutItem item = new() { Text = swatch.Name };
            item.Click += (_, _) => SetColorLabelForMedia(targetIds, key);
            flyout.Items.Add(item);
        }

        flyout.ShowAt(SelectionLabelBtn);
    }

    /// <summary>
    /// Opens the overflow menu for the selection: tag editing, agent organizing and removal, all
    /// acting on the snapshot except the organize item.
    /// </summary>
    private void SelectionMore_Click(object sender, RoutedEventArgs e)
    {
        List<string> targetIds = _selectedMediaIds.ToList();
        if (targetIds.Count == 0) return;

        MenuFlyout flyout = new() { Placement = FlyoutPlacementMode.TopEdgeAlignedRight, ShouldConstrainToRootBounds = true };
        WindowPopout.SetConstrainContextMenu(flyout, true);
        MenuFlyoutItem editTags = new() { Text = "Add tags…" };
        editTags.Click += async (_, _) => await ShowEditTagsDialogAsync(targetIds);
        flyout.Items.Add(editTags);
        MenuFlyoutItem organize = new() { Text = "Organize with Agent…" };
        // StartOrganizeWithAgent reads _selectedMediaIds when clicked rather than the targetIds
        // snapshot.
        organize.Click += (_, _) => StartOrganizeWithAgent(scopedToSelection: true);
        flyout.Items.Add(organize);
        flyout.Items.Add(new MenuFlyoutSeparator());
        // The item text carries the snapshot count, e.g. "Remove 3 items from project".
        MenuFlyoutItem remove = new() { Text = $"Remove {targetIds.Count} items from project" };
        remove.Click += (_, _) => RemoveMediaIds(targetIds);
        flyout.Items.Add(remove);

        flyout.ShowAt(SelectionMoreBtn);
    }

    /// <summary>
    /// Empties the selection, redraws the selection visuals, then notifies listeners so dependent
    /// UI sees the empty selection.
    /// </summary>
    private void SelectionClear_Click(object sender, RoutedEventArgs e)
    {
        _selectedMediaIds.Clear();
        UpdateMediaSelectionVisuals();
        MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
    }


    private async void ImportMedia_Click(object s, RoutedEventArgs e) => await ImportMediaAsync();
    private async void ImportFolder_Click(object s, RoutedEventArgs e) => await ImportFolderAsync();

    /// <summary>
    /// Linking imports one path per ImportPathsAsync call with referenceInPlace set. Each picked
    /// file therefore gets its own busy indicator, cancellation source and status message, and the
    /// calls run one after another because each is awaited.
    /// </summary>
    private async void LinkMedia_Click(object s, RoutedEventArgs e)
    {
        foreach (IStorageItem item in await PickFilesAsync(StorageKind.Files, picked: false))
            await ImportPathsAsync(new[] { item.Path }, referenceInPlace: true);
    }

    /// <summary>
    /// Picks files and imports them all in a single ImportPathsAsync call; an empty pick returns
    /// early inside ImportPathsAsync.
    /// </summary>
    public async Task ImportMediaAsync()
    {
        IReadOnlyList<IStorageItem> items = await PickFilesAsync(StorageKind.Files, picked: true);
        await ImportPathsAsync(items.Select(i => i.Path).ToArray());
    }

    private async Task ImportFolderAsync()
    {
        IReadOnlyList<IStorageItem> folders = await PickFilesAsync(StorageKind.Folders, picked: true);
        await ImportPathsAsync(folders.Select(f => f.Path).ToArray());
    }

    /// <summary>
    /// Accepts an external drag as a copy only when a project is open and the data carries storage
    /// items; anything else is refused. An event already handled by another element is left
    /// untouched.
    /// </summary>
    public void HandleExternalDragOver(DragEventArgs e)
    {
        if (e.Handled) return;
        if (AppSession.Current.Session is not null && e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            if (e.DragUIOverride != null)
            {
                e.DragUIOverride.Caption = "Import media or folder";
                e.DragUIOverride.IsCaptionVisible = true;
                e.DragUIOverride.IsGlyphVisible = true;
            }
        }
        else
        {
            e.AcceptedOperation = DataPackageOperation.None;
        }
    }

    /// <summary>
    /// Imports dropped storage items and marks the event handled only after the import call
    /// returns; drops without storage items or without a session are ignored.
    /// </summary>
    public async Task HandleExternalDropAsync(DragEventArgs e)
    {
        if (AppSession.Current.Session is null) return;
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
            string[] paths = items.Select(i => i.Path).ToArray();
            await ImportPathsAsync(paths);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Imports or links the given paths into the current media folder, reporting progress, errors
    /// and the final count in the status bar. referenceInPlace switches the wording to "Linking"
    /// and is passed to the importer.
    /// </summary>
    public async Task ImportPathsAsync(IReadOnlyList<string> paths,
        bool referenceInPlace = false)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || paths.Count == 0) return;

        // Any earlier import still running is cancelled and its token source disposed before a new
        // one is created, so only the latest import can be cancelled from the busy UI.
        _importCts?.Cancel();
        _importCts?.Dispose();
        _importCts = new CancellationTokenSource();
        var ct = _importCts.Token;

        string activity = referenceInPlace ? "Linking" : "Importing";
        ReportStatus($"{activity} {paths.Count} file(s)…");
        // The cancel callback reads the _importCts field when invoked, not the local token.
        BeginMediaBusy(activity + "…", () => _importCts.Cancel());

        MediaImportService.ImportOutcome outcome;
        try
        {
            outcome = await _importer.ImportAsync(session, paths, ct, referenceInPlace, _currentMediaFolderId);
        }
        catch (OperationCanceledException)
        {
            ReportStatus("Import cancelled.");
            return;
        }
        catch (Exception ex)
        {
            ReportStatus("Import failed: " + ex.Message);
            ShowMediaError("Import failed", ex.Message + " Check the file path and try again.");
            return;
        }
        finally
        {
            EndMediaBusy();
        }

        // SessionMutated is raised whenever the importer returned, even when nothing was imported.
        SessionMutated?.Invoke(this, EventArgs.Empty);
        // An importer that stops early on cancellation without throwing is detected here through
        // the token, and the message notes the skipped remainder.
        var cancelled = ct.IsCancellationRequested;
        var msg = outcome.Imported > 0 ? $"Imported {outcome.Imported} file(s)." : "Nothing imported.";
        if (cancelled) msg += " Remaining files were skipped.";
        // Only the first error is shown. For example, 5 paths with 3 imported and 2 errors produce
        // "Imported 3 file(s).  2 skipped — " followed by the first error text.
        if (outcome.Errors.Count > 0)
        {
            msg += $"  {outcome.Errors.Count} skipped — {outcome.Errors[0]}";
            ShowMediaError("Some files were skipped", outcome.Errors[0] + " Import the files again after fixing the path or type.");
        }
        ReportStatus(msg);
    }

    /// <summary>
    /// Applies or clears (null) one color label on all given media. The status pluralizes by count:
    /// 1 gives "Labeled 1 item", 3 gives "Labeled 3 items", followed by the palette display name.
    /// </summary>
    private void SetColorLabelForMedia(IReadOnlyList<string> mediaIds, string? colorLabel)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || mediaIds.Count == 0) return;

        EditResult result = MediaLibraryCommands.SetMediaLabel(session, mediaIds, colorLabel);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not set color label");
            return;
        }

        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus(colorLabel is null
            ? $"Cleared color label on {mediaIds.Count} item{(mediaIds.Count == 1 ? "" : "s")}"
            : $"Labeled {mediaIds.Count} item{(mediaIds.Count == 1 ? "" : "s")} · {MediaLabelPalette.DisplayNameFor(colorLabel)}");
    }


    /// <summary>
    /// Sets or clears a single folder's label; unlike the media variant it reports nothing on
    /// success.
    /// </summary>
    private void SetColorLabelForFolder(string folderId, string? colorLabel)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;

        EditResult result = MediaLibraryCommands.SetFolderLabel(session, [folderId], colorLabel);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not set folder label");
            return;
        }

        SessionMutated?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>
    /// Shows the tag editor for the given media and applies its add and remove lists in one
    /// command. A cancelled dialog changes nothing.
    /// </summary>
    private async Task ShowEditTagsDialogAsync(IReadOnlyList<string> mediaIds)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || mediaIds.Count == 0) return;

        // The lookup delegate reads the session when the dialog calls it and yields an empty tag
        // list for an id missing from the manifest.
        MediaTagEditorResult result = await MediaTagEditorDialog.ShowAsync(
            XamlRoot,
            mediaIds,
            id => AppSession.Current.Session?.Manifest.Entries.FirstOrDefault(e => e.Id == id)?.Tags ?? [],
            MainWindowHandle());
        if (result.Cancelled) return;

        EditResult edit = MediaLibraryCommands.UpdateMediaTags(session, mediaIds, result.AddTags, result.RemoveTags);
        if (!edit.Ok)
        {
            ReportStatus(edit.Error ?? "Could not update tags");
            return;
        }

        // Entry items are resynced from the session before SessionMutated so the panel shows the
        // new tags.
        SyncAllMediaEntriesFromSession();
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Updated tags on {mediaIds.Count} item{(mediaIds.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Wraps the given media in a new folder under the current folder, then selects that folder and
    /// puts it into inline rename. The fixed name "New Folder" is not de-duplicated here, unlike in
    /// CreateNewFolder.
    /// </summary>
    private void CreateFolderFromMediaIds(IReadOnlyList<string> mediaIds)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || mediaIds.Count == 0) return;

        EditResult result = MediaLibraryCommands.CreateFolderFromSelection(
            session, "New Folder", _currentMediaFolderId, mediaIds, out string? folderId);
        if (!result.Ok || folderId is null)
        {
            ReportStatus(result.Error ?? "Could not create folder from selection");
            return;
        }

        _selectedMediaIds.Clear();
        _selectedFolderId = folderId;
        _renamingFolderId = folderId; // inline rename — type the name in place
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Created folder with {mediaIds.Count} item{(mediaIds.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Removes entries from the project manifest, then drops the removed ids from the selection so
    /// it holds no ids of deleted entries.
    /// </summary>
    private void RemoveMediaIds(IReadOnlyList<string> mediaIds)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || mediaIds.Count == 0) return;

        EditResult result = MediaLibraryCommands.RemoveMediaEntries(session, mediaIds, false, false);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Remove failed");
            return;
        }
        foreach (string id in mediaIds) _selectedMediaIds.Remove(id);
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus(mediaIds.Count == 1 ? "Removed 1 item" : $"Removed {mediaIds.Count} items");
    }

    /// <summary>
    /// Asks for a destination folder, then moves the media there. The dialog title is "Move media"
    /// for one item and "Move 4 items" for four.
    /// </summary>
    private async Task MoveMediaIdsInteractiveAsync(IReadOnlyList<string> mediaIds)
    {
        if (mediaIds.Count == 0) return;
        MediaFolderDestination? dest = await PickMediaFolderDestinationAsync(
            mediaIds.Count == 1 ? "Move media" : $"Move {mediaIds.Count} items");
        if (dest is null) return;

        // The session is read after the dialog closes, so a session closed meanwhile results in no
        // move.
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;
        EditResult result = MediaLibraryCommands.MoveAssets(session, mediaIds, dest.Id);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not move media");
            return;
        }
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Moved {mediaIds.Count} item{(mediaIds.Count == 1 ? "" : "s")} → {dest.Label}");
    }

    /// <summary>
    /// Moves one folder to a picked destination; the folder's own id is passed as excludeFolderId
    /// to the picker.
    /// </summary>
    private async Task MoveFolderInteractiveAsync(MediaFolderItem folder)
    {
        MediaFolderDestination? dest = await PickMediaFolderDestinationAsync("Move folder", excludeFolderId: folder.Id);
        if (dest is null) return;

        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;
        EditResult result = MediaLibraryCommands.MoveFolders(session, new[] { folder.Id }, dest.Id);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not move folder");
            return;
        }
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Moved folder · {folder.Name} → {dest.Label}");
    }

    /// <summary>
    /// Selects every media item that MediaLibraryCommands reports as unused and reports when there
    /// are none.
    /// </summary>
    private void SelectUnusedMediaAction()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;

        IReadOnlyList<string> unused = MediaLibraryCommands.SelectUnusedMedia(session);
        if (unused.Count == 0)
        {
            ReportStatus("All media items are currently used on a timeline.");
            return;
        }

        // The filter switches to unused-only and drops the in-timeline-only flag before the
        // refresh, so the view lists the items just selected.
        _mediaFilter = _mediaFilter with { UnusedOnly = true, InTimelineOnly = false };
        _selectedMediaIds.Clear();
        foreach (string id in unused) _selectedMediaIds.Add(id);
        // The first unused id becomes the selection anchor.
        _selectionAnchorMediaId = unused[0];

        MediaFocusRequested?.Invoke(this, EventArgs.Empty);
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Selected {unused.Count} unused media item{(unused.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Builds a natural-language request for the agent and hands it out through
    /// OrganizeWithAgentRequested. It is scoped to the selection when requested and non-empty,
    /// otherwise it covers the whole library.
    /// </summary>
    private void StartOrganizeWithAgent(bool scopedToSelection)
    {
        if (AppSession.Current.Session is null) return;

        string suggestion;
        if (scopedToSelection && _selectedMediaIds.Count > 0)
        {
            // At most 12 names are listed; with 15 selected the text ends "(and 3 more).", and
            // with 12 or fewer it ends with a plain period.
            suggestion =
                $"Organize these {_selectedMediaIds.Count} selected media items in my library into clean, logical folders " +
                $"using organize_media: {string.Join(", ", _selectedMediaIds.Take(12).Select(MediaName))}" +
                $"{(_selectedMediaIds.Count > 12 ? $" (and {_selectedMediaIds.Count - 12} more)." : ".")}";
        }
        else
        {
            suggestion =
                "Inspect my media library with get_media and organize all unfiled assets into clean, logical folders " +
                "(for example Footage, Audio, Images, Graphics) using organize_media. Propose the folder plan before moving " +
                "anything if it's ambiguous.";
        }

        OrganizeWithAgentRequested?.Invoke(this, suggestion);
    }


    private void NewFolder_Click(object? s, RoutedEventArgs e) => CreateNewFolder();

    /// <summary>
    /// Creates a folder in the current folder with a name unique among its siblings, compared
    /// case-insensitively.
    /// </summary>
    public void CreateNewFolder()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;

        const string baseName = "New Folder";
        HashSet<string> existing = session.Manifest.Folders
            .Where(f => f.ParentFolderId == _currentMediaFolderId)
            .Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Counts upward from 2. With siblings "New Folder" and "new folder 2" the loop tries "New
        // Folder", then "New Folder 2", and settles on "New Folder 3".
        string name = baseName;
        int n = 2;
        while (existing.Contains(name)) name = $"{baseName} {n++}";

        EditResult result = MediaLibraryCommands.CreateFolder(
            session, name, _currentMediaFolderId, out string? folderId);
        if (!result.Ok || folderId is null)
        {
            ReportStatus(result.Error ?? "Could not create folder");
            return;
        }

        // The grouping switches to folders and is persisted, so the new folder appears where it
        // can be renamed.
        if (_mediaViewState.GroupBy != MediaLibraryGroupBy.Folders)
        {
            _mediaViewState = _mediaViewState.WithGroupBy(MediaLibraryGroupBy.Folders);
            MediaLibraryViewStore.Save(_mediaViewState);
        }

        // As in CreateFolderFromMediaIds, the new folder becomes the selected and renaming folder.
        _selectedMediaIds.Clear();
        _selectedFolderId = folderId;
        _renamingFolderId = folderId; // inline rename — type the name in place
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus("Created folder · " + name);
    }

    /// <summary>
    /// Creates a matte entry from the dialog's color, kind and name, placed in the FolderId the
    /// dialog returns. The dialog is seeded with the current folder.
    /// </summary>
    private async void CreateMatte_Click(object s, RoutedEventArgs e)
    {
        MatteCreationRequest? matte = await MatteCreateDialog.ShowAsync(XamlRoot, _currentMediaFolderId);
        if (matte is null) return;

        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;

        EditResult result = MediaLibraryCommands.CreateMatte(
            session, matte.HexColor, matte.Kind, matte.Name, matte.FolderId, out MediaManifestEntry? created);
        if (!result.Ok || created is null)
        {
            ReportStatus(result.Error ?? "Could not create media");
            return;
        }
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus("Created " + matte.Name);
    }

    /// <summary>
    /// Relinks one manifest entry to a file the user picks. It returns false when the entry is
    /// unknown, MediaRelinkLogic rejects its recorded path, the picker is cancelled or the edit
    /// fails.
    /// </summary>
    public async Task<bool> RelinkMediaAsync(string mediaRef, string? displayName)
    {
        ProjectSession? session = AppSession.Current.Session;
        var entry = session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        if (entry is null) return false;
        // The recorded path is the relative path for project sources and the absolute path for
        // external ones; any other source yields null.
        string? recordedPath = entry.Source switch
        {
            MediaSource.ProjectSource p => p.RelativePath,
            MediaSource.ExternalSource x => x.AbsolutePath,
            _ => null,
        };
        if (MediaRelinkLogic.IsInternalOrPreviewModel(recordedPath)) return false;

        string? start = null;
        if (!string.IsNullOrWhiteSpace(recordedPath) && !Path.IsPathRooted(recordedPath))
            start = session!.Resolver.ResolvePath(entry);

        FileOpenPicker picker = new();
        // A desktop WinUI file picker must be associated with a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindowHandle());
        picker.SuggestedStartLocation = PickerLocationId.Desktop;
        picker.ViewMode = PickerViewMode.List;
        // File type filters come from the entry's clip type, so only matching media can be picked.
        foreach (string ext in RelinkMediaDialog.ExtensionsForClipType(entry.Type)) picker.FileTypeFilter.Add(ext);

        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null) return false;

        // The probe delegate reads metadata from the newly picked file for the relinked entry.
        EditResult result = EditCommands.RelinkMediaEntry(session!, mediaRef, file.Path,
            probeEntry: (e, p) => Dalrenor.Mcp.ToolExecutor.TryProbeRelinkedMediaMetadata(e, p));
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Relink failed");
            ShowMediaError("Relink failed", result.Error ?? "Could not relink the selected file.");
            return false;
        }

        InvalidateRelinkedCaches([mediaRef]);
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus("Relinked · " + (displayName ?? mediaRef));
        return true;
    }

    /// <summary>
    /// Relinks offline media through a dialog. It returns false when nothing is offline, the dialog
    /// yields no requests or the edit fails.
    /// </summary>
    public async Task<bool> OpenRelinkOfflineMediaDialogAsync(string? focusMediaId)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return false;
        if (MediaRelinkPlanner.FindOfflineEntries(session, focusMediaId, null).Count == 0)
        {
            ReportStatus("All project media files are online.");
            return false;
        }

        IReadOnlyList<RelinkMediaRequest>? requests =
            await RelinkMediaDialog.ShowAsync(XamlRoot, MainWindowHandle(), session, focusMediaId);
        if (requests is null || requests.Count == 0) return false;

        // Entry types are snapshotted on the UI thread so the background probe never reads the
        // manifest. Entry ids must be unique, because ToDictionary throws on a duplicate key.
        Dictionary<string, ClipType> entryTypes = session.Manifest.Entries
            .ToDictionary(e => e.Id, e => e.Type, StringComparer.Ordinal);

        // Probe on a background thread, then apply the probed metadata on the UI thread.
        Dictionary<string, MediaManifestEntry> probedByRef = await Task.Run(() =>
        {
            // Each request with a known entry id is probed into a fresh scratch entry, leaving the
            // live manifest entries untouched off the UI thread; unknown ids get no probe.
            var probed = new Dictionary<string, MediaManifestEntry>(StringComparer.Ordinal);
            foreach (RelinkMediaRequest request in requests)
            {
                if (!entryTypes.TryGetValue(request.MediaRef, out ClipType type)) continue;
                var probe = new MediaManifestEntry { Id = request.MediaRef, Type = type };
                Dalrenor.Mcp.ToolExecutor.TryProbeRelinkedMediaMetadata(probe, request.TargetPath);
                probed[request.MediaRef] = probe;
            }

            return probed;
        }).ConfigureAwait(true);

        // The await resumes on the captured UI context, so this edit runs on the UI thread. The
        // callback copies probed metadata onto each live entry that has a probe.
        EditResult result = EditCommands.RelinkMediaEntries(session, requests, (entry, _) =>
        {
            if (probedByRef.TryGetValue(entry.Id, out MediaManifestEntry? probe))
                Dalrenor.Mcp.ToolExecutor.CopyRelinkProbedMetadata(probe, entry);
        });
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Relink failed");
            ShowMediaError("Relink failed", result.Error ?? "Could not relink the selected files.");
            return false;
        }

        var ids = requests.Select(r => r.MediaRef).ToList();
        InvalidateRelinkedCaches(ids);
        SessionMutated?.Invoke(this, EventArgs.Empty);
        // One relink reports the media name, several report the count, e.g. "Relinked 4 offline
        // files".
        ReportStatus(ids.Count == 1 ? "Relinked · " + MediaName(ids[0]) : $"Relinked {ids.Count} offline files");
        return true;
    }

    /// <summary>
    /// Drops cached thumbnails for relinked media so they are regenerated from the new files, then
    /// raises MediaCachesInvalidated with the id set.
    /// </summary>
    private void InvalidateRelinkedCaches(IReadOnlyCollection<string> mediaRefs)
    {
        if (mediaRefs.Count == 0) return;
        HashSet<string> idSet = new(mediaRefs, StringComparer.Ordinal);

        // Cache keys carry the media id as their first element. The matching keys are copied to a
        // list first because removing entries while enumerating the live key collection would
        // throw.
        foreach ((string, string, int) key in _mediaThumbCache.Keys.Where(k => idSet.Contains(k.Item1)).ToList())
            _mediaThumbCache.Remove(key);

        foreach (MediaEntryItem item in _allMediaItems)
        {
            if (idSet.Contains(item.Id)) item.Thumbnail = null;
        }

        MediaCachesInvalidated?.Invoke(this, idSet);
    }

    /// <summary>
    /// Reacts only to typing. Programmatic text changes, such as the clearing in ResetMediaSearch,
    /// do not retrigger a refresh.
    /// </summary>
    private void MediaSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        _mediaLiveSearchText = (sender.Text ?? "").Trim();
        // Typing discards any deep search result and query and bumps the search generation, but
        // only when a deep search result is present.
        if (_mediaDeepSearchRefs is not null)
        {
            _mediaDeepSearchRefs = null;
            _mediaDeepSearchQuery = null;
            _mediaSearchGeneration++;
        }
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    private void MediaSearch_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // QueryText is preferred, falling back to the box text. An empty or whitespace-only query
        // resets the search instead of running one.
        string query = (args.QueryText ?? sender.Text ?? string.Empty).Trim();
        if (query.Length == 0)
        {
            ResetMediaSearch();
            return;
        }

        RunMediaSearchAsync(query);
    }

    /// <summary>
    /// Runs the search on whatever the user has typed so far; empty text does nothing.
    /// </summary>
    private void MediaSpokenSearchHint_Click(object sender, RoutedEventArgs e)
    {
        string query = _mediaLiveSearchText.Trim();
        if (query.Length > 0)
            RunMediaSearchAsync(query);
    }

    /// <summary>
    /// Clears live and deep search state and the box text, bumping the generation unconditionally,
    /// then refreshes the workspace and reloads thumbnails for the now visible media.
    /// </summary>
    private void ResetMediaSearch()
    {
        _mediaSearchGeneration++;
        _mediaLiveSearchText = "";
        _mediaDeepSearchRefs = null;
        _mediaDeepSearchQuery = null;
        if (MediaSearchBox is not null)
            MediaSearchBox.Text = string.Empty;
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }
}
