using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Foundation;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, Dalrenor.App.Views.Editor.IEditorPanelSurface
{
    private const double NearBlackLuminance = 16.0;

    internal const string MediaRefDragKey = "dalrenorMediaRef";
    private const string MediaIdsDragKey = "Dalrenor.MediaIds";
    private const string MediaFolderDragKey = "Dalrenor.MediaFolderId";
    private const string FolderHeaderTag = "Dalrenor.MediaFolderHeader";
    private const int PanelBusyDelayMs = 200;

    private ProjectSession? _boundSession;
    private string? _currentMediaFolderId;
    /// <summary>
    /// When the open library has no media, the empty-state call to action should jump back to
    /// the root instead of importing into a just-deleted folder. True when the empty state
    /// appeared because the user was looking inside a subfolder.
    /// </summary>
    private bool _mediaEmptyOffersLibraryRoot;
    /// <summary>
    /// Non-null while a transcript phrase search is displaying (async) results. Editing the text — or a
    /// new search generation — drops back to the synchronous filename search.
    /// </summary>
    private IReadOnlyList<string>? _mediaDeepSearchRefs;
    /// <summary>Query text the current deep-search result set was computed for.</summary>
    private string? _mediaDeepSearchQuery;
    private string? _selectionAnchorMediaId;
    private string? _selectedFolderId;
    private string? _renamingMediaId;
    private string? _renamingFolderId;
    private Action? _flushInlineRename;
    private bool _syncingThumbSlider;
    private double _lastMediaGridWidth;
    private string? _draggingFolderId;
    /// <summary>
    /// Set on pointer-down when the gesture began on an already-selected row. If the matching
    /// Tapped event (no drag happened) arrives while this is still set, the user is performing
    /// a plain left-click on a previously multi-selected row — which per Explorer semantics
    /// must collapse the selection to just that row, matching the right-click /
    /// context-menu path. (We can't mutate the selection on pointer-down itself because that
    /// would destroy the multi-selection before the user had a chance to drag the whole
    /// stack into Explorer / the timeline.)
    /// </summary>
    private string? _pendingPlainClickMediaId;
    /// <summary>
    /// Set while the Media ribbon tab is showing: binding / folder state updates should not redraw the
    /// workspace or breadcrumbs until the user switches back to Media. Cleared on <see cref="MediaWorkspaceScroll"/> load.
    /// </summary>
    private bool _deferMediaWorkspaceRebuild;

    // --- Generation guards ---
    private int _thumbnailGeneration;
    private int _mediaSearchGeneration;

    // --- Import cancellation + panel busy/stop ---
    private CancellationTokenSource? _importCts;
    /// <summary>
    /// Debounces the panel busy indicator: only shows the ring + Stop button once background
    /// media work (import, relink, delete, organize-with-agent) has been running for at least
    /// <c>PanelBusyDelayMs</c>. Short jobs (a renamed tooltip thumbnail, a small drag-drop) finish
    /// before the timer fires and never appear in the panel; only the heavier operations leak
    /// a stoppable bar into the panel.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _mediaBusyDelay;
    /// <summary>Per-job cancel delegate wired by whoever started the background work; null when nothing is running.</summary>
    private Action? _mediaBusyCancel;

    // --- Root workspace scroll ---
    private bool _scrollSizeWired;

    // --- External media bar ---
    private Dalrenor.Core.Session.ProjectSession? _externalMediaDismissedSession;
    private string? _externalMediaDismissedSignature;
    private bool _externalMediaReviewOpen;

    // -------------------------------------------------------------------------
    // Context menus
    // -------------------------------------------------------------------------

    private Microsoft.UI.Xaml.Controls.MenuFlyout BuildMediaContextMenu(MediaEntryItem item)
    {
        // Right-click is the flyout when there's an explicit multi-selection (Explorer
        // semantics: "applies to all selected items" for Move / Color / Tags / Delete)
        // even if the right-clicked row isn't in that selection — single-target actions
        // (Open in source, Reveal, Relink, Rename) still key off `item.Id`.
        var multi = _selectedMediaIds.Count > 1;
        // The list is a snapshot taken when the menu is built, so a selection change while the
        // menu is open does not change which items Label, Tags, Move, New folder or Remove act on.
        var targetIds = multi ? _selectedMediaIds.ToList() : new List<string> { item.Id };
        var flyout = new MenuFlyout
        {
            ShouldConstrainToRootBounds = true
        };

        // Keep the context menu constrained to the hosting window.
        WindowPopout.SetConstrainContextMenu(flyout, true);

        // Open, Add to timeline, Properties, Reveal, Relink and Rename act on a single item, so
        // they appear only when the menu targets one entry.
        if (!multi)
        {
            var open = new MenuFlyoutItem { Text = "Open in Source monitor" };
            open.Click += (_, _) => OpenSourceTabRequested?.Invoke(this, item);
            flyout.Items.Add(open);

            var insert = new MenuFlyoutItem { Text = "Add to timeline at playhead" };
            insert.Click += (_, _) => InsertAtPlayheadRequested?.Invoke(this, item);
            flyout.Items.Add(insert);

            var props = new MenuFlyoutItem { Text = "Properties" };
            props.Click += (_, _) => OpenPropertiesRequested?.Invoke(this, EventArgs.Empty);
            flyout.Items.Add(props);

            if (item.UsageCount > 0)
            {
                var reveal = new MenuFlyoutItem { Text = "Reveal in Timeline" };
                // Only the first usage is revealed; UsageCount > 0 guarantees Usages has at least
                // one entry.
                reveal.Click += (_, _) => RevealClipInTimelineRequested?.Invoke(this, item.Usages[0]);
                flyout.Items.Add(reveal);
            }

            var revealExplorer = new MenuFlyoutItem
            {
                Text = "Reveal in Explorer",
                IsEnabled = !item.IsOffline && !string.IsNullOrEmpty(item.SourcePath) && File.Exists(item.SourcePath),
            };
            revealExplorer.Click += (_, _) =>
            {
                if (!string.IsNullOrEmpty(item.SourcePath) && File.Exists(item.SourcePath))
                    Dalrenor.App.Services.AppSession.RevealInExplorer(item.SourcePath!);
            };
            flyout.Items.Add(revealExplorer);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var relink = new MenuFlyoutItem { Text = item.IsOffline ? "Relink offline media…" : "Relink…" };
            relink.Click += async (_, _) => await RelinkMediaAsync(item.Id, item.Name);
            flyout.Items.Add(relink);

            var rename = new MenuFlyoutItem { Text = "Rename", KeyboardAcceleratorTextOverride = "F2" };
            rename.Click += (_, _) =>
                DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => StartInlineMediaRename(item.Id));
            flyout.Items.Add(rename);
        }

        var colorSub = new MenuFlyoutSubItem { Text = "Label" };
        // With a multi-selection no label is shown as checked, not even None, because the selected
        // items may carry different labels.
        var currentLabel = multi ? null : item.ColorLabel;
        var noneLabel = new ToggleMenuFlyoutItem
        {
            Text = "None",
            IsChecked = !multi && currentLabel is null
        };
        noneLabel.Click += (_, _) => SetColorLabelForMedia(targetIds, null);
        colorSub.Items.Add(noneLabel);
        colorSub.Items.Add(new MenuFlyoutSeparator());
        foreach (var swatch in Dalrenor.Core.Ui.MediaLabelPalette.Swatches)
        {
            // The swatch id is copied into a local so each Click handler captures its own value.
            var id = swatch.Id;
            var labelItem = new ToggleMenuFlyoutItem
            {
                Text = swatch.Name,
                IsChecked = !multi && string.Equals(currentLabel, id, StringComparison.OrdinalIgnoreCase)
            };
            labelItem.Click += (_, _) => SetColorLabelForMedia(targetIds, id);
            colorSub.Items.Add(labelItem);
        }
        flyout.Items.Add(colorSub);

        var tagsItem = new MenuFlyoutItem { Text = "Tags…" };
        tagsItem.Click += async (_, _) => await ShowEditTagsDialogAsync(targetIds);
        flyout.Items.Add(tagsItem);

        var moveItem = new MenuFlyoutItem { Text = "Move to folder…" };
        moveItem.Click += async (_, _) => await MoveMediaIdsInteractiveAsync(targetIds);
        flyout.Items.Add(moveItem);

        var newFolderItem = new MenuFlyoutItem { Text = "New folder from selection" };
        newFolderItem.Click += (_, _) =>
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => CreateFolderFromMediaIds(targetIds));
        flyout.Items.Add(newFolderItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var selectUnusedItem = new MenuFlyoutItem { Text = "Select unused" };
        selectUnusedItem.Click += (_, _) => SelectUnusedMediaAction();
        flyout.Items.Add(selectUnusedItem);

        var organizeItem = new MenuFlyoutItem { Text = "Organize with Agent…" };
        organizeItem.Click += (_, _) => StartOrganizeWithAgent(true);
        flyout.Items.Add(organizeItem);

        flyout.Items.Add(new MenuFlyoutSeparator());
        var removeItem = new MenuFlyoutItem
        {
            Text = multi ? $"Remove {targetIds.Count} items from project" : "Remove from project",
            KeyboardAcceleratorTextOverride = "Delete",
        };
        removeItem.Click += (_, _) => RemoveMediaIds(targetIds);
        flyout.Items.Add(removeItem);

        return flyout;
    }

    private Microsoft.UI.Xaml.Controls.MenuFlyout BuildFolderContextMenu(MediaFolderItem folder)
    {
        var flyout = new MenuFlyout
        {
            ShouldConstrainToRootBounds = true
        };

        // See BuildMediaContextMenu's same call.
        WindowPopout.SetConstrainContextMenu(flyout, true);

        var open = new MenuFlyoutItem { Text = "Open folder" };
        open.Click += (_, _) => NavigateToMediaFolder(folder.Id);
        flyout.Items.Add(open);

        var rename = new MenuFlyoutItem { Text = "Rename", KeyboardAcceleratorTextOverride = "F2" };
        rename.Click += (_, _) =>
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => StartInlineFolderRename(folder.Id));
        flyout.Items.Add(rename);

        var colorSub = new MenuFlyoutSubItem { Text = "Label" };
        var noneLabel = new ToggleMenuFlyoutItem
        {
            Text = "None",
            IsChecked = folder.ColorLabel is null
        };
        noneLabel.Click += (_, _) => SetColorLabelForFolder(folder.Id, null);
        colorSub.Items.Add(noneLabel);
        colorSub.Items.Add(new MenuFlyoutSeparator());
        foreach (var swatch in Dalrenor.Core.Ui.MediaLabelPalette.Swatches)
        {
            var id = swatch.Id;
            var labelItem = new ToggleMenuFlyoutItem
            {
                Text = swatch.Name,
                IsChecked = string.Equals(folder.ColorLabel, id, StringComparison.OrdinalIgnoreCase)
            };
            labelItem.Click += (_, _) => SetColorLabelForFolder(folder.Id, id);
            colorSub.Items.Add(labelItem);
        }
        flyout.Items.Add(colorSub);

        var move = new MenuFlyoutItem { Text = "Move to folder…" };
        move.Click += async (_, _) => await MoveFolderInteractiveAsync(folder);
        flyout.Items.Add(move);

        flyout.Items.Add(new MenuFlyoutSeparator());
        var delete = new MenuFlyoutItem
        {
            Text = "Delete folder…",
            KeyboardAcceleratorTextOverride = "Delete"
        };
        delete.Click += async (_, _) => await DeleteFolderAsync(folder);
        flyout.Items.Add(delete);

        return flyout;
    }

    // -------------------------------------------------------------------------
    // Inline rename
    // -------------------------------------------------------------------------

    /// <summary>
    /// Toolbar Rename button / "F2" keyboard shortcut. Renames whichever object is
    /// currently "selected": exactly one media entry, or if none, the selected folder. Multi-select
    /// is excluded since renaming N items at once has no sensible name to apply.
    /// Returns false when neither is selected, so the caller can tell the user.
    /// </summary>
    public bool TryStartInlineRename()
    {
        // Only a selection of exactly one media item is renamed here; with two or more selected
        // this falls through to the folder check.
        if (_selectedMediaIds.Count == 1)
        {
            // The selection holds one id, so First() cannot throw.
            StartInlineMediaRename(_selectedMediaIds.First());
            return true;
        }

        if (!string.IsNullOrEmpty(_selectedFolderId))
        {
            StartInlineFolderRename(_selectedFolderId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// "Select All" over whatever is currently visible (Explorer's Ctrl+A). Selects
    /// every media entry listed in <c>_visibleOrderedMedia</c> and clears the folder selection.
    /// </summary>
    public void SelectAllVisible()
    {
        // The folder selection is cleared first so that media and a folder are never selected at
        // the same time.
        _selectedFolderId = null;
        _selectedMediaIds.Clear();
        foreach (var m in _visibleOrderedMedia)
            _selectedMediaIds.Add(m.Id);

        // The anchor is set to the first visible item so that a later Shift-click extends the
        // range from the top; it is null when nothing is visible.
        _selectionAnchorMediaId = _visibleOrderedMedia.FirstOrDefault()?.Id;
        UpdateMediaSelectionVisuals();
        MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        ReportStatus(_selectedMediaIds.Count == 1
            ? "1 media item selected"
            : $"{_selectedMediaIds.Count} media items selected");
    }

    /// <summary>
    /// Alt+Up (Explorer's shortcut): step up one level in the library tree, stopping
    /// at root. Returns false when already at root so the caller can let Alt+Up fall through to
    /// whatever else would normally happen with that combination.
    /// </summary>
    public bool TryNavigateUp()
    {
        var session = Dalrenor.App.Services.AppSession.Current.Session;
        // A null folder id means the view is at root, so the method returns false and Alt+Up can
        // be handled elsewhere.
        if (session == null || _currentMediaFolderId is null)
            return false;

        // If the current folder is no longer in the manifest, folder is null and navigation goes
        // to root (a null id).
        var folder = session.Manifest.Folders.FirstOrDefault(f => f.Id == _currentMediaFolderId);
        NavigateToMediaFolder(folder?.ParentFolderId);
        return true;
    }

    /// <summary>
    /// Delete-key dispatch for the control panel: removes the selected media that is
    /// currently visible, else deletes the currently selected folder, else returns false so the
    /// caller can show a "nothing selected" message. Thin wrapper over the <c>RemoveMediaIds</c> /
    /// <c>DeleteFolderAsync</c> helpers the right-click context menu already uses.
    /// </summary>
    public bool TryDeleteSelected()
    {
        if (_selectedMediaIds.Count > 0)
        {
            // Only selected items that are currently visible are removed, so ids hidden by a
            // search or kept from another folder are left alone.
            var visible = _visibleOrderedMedia.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            var ids = _selectedMediaIds.Where(visible.Contains).ToList();
            // Returns false when none of the selected items is visible, so the caller shows its
            // nothing-selected message.
            if (ids.Count == 0) return false;
            RemoveMediaIds(ids);
            return true;
        }

        if (!string.IsNullOrEmpty(_selectedFolderId))
        {
            // The folder must be one of the visible subfolders; a selected id that is not listed
            // there falls through to false.
            var folder = _visibleSubfolders.FirstOrDefault(f => f.Id == _selectedFolderId);
            if (folder is not null)
            {
                // The delete runs without being awaited, so this method can return true
                // synchronously; any confirmation is handled inside the async call.
                _ = DeleteFolderAsync(folder);
                return true;
            }
        }

        return false;
    }

    // -------------------------------------------------------------------------
    // Selection bar handlers
    // -------------------------------------------------------------------------

    private void SelectionNewFolder_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a copy, so the folder is created from the selection as it is at click time
        // even if the selection changes while the work runs.
        CreateFolderFromMediaIds(_selectedMediaIds.ToList());
    }

    private async void SelectionMove_Click(object sender, RoutedEventArgs e)
    {
        // The copy matters here too, because the move is interactive and the selection can change
        // while its dialog is open.
        await MoveMediaIdsInteractiveAsync(_selectedMediaIds.ToList());
    }
}
