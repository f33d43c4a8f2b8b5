/*
 * Handles media selection, drag-and-drop moves and inline renaming in the media library. Clicks on
 * media items update the shared selection state (_selectedMediaIds, the anchor id and
 * _selectedFolderId), then raise focus and selection events and report a status line, while
 * presses on empty workspace clear that state. WireDropTarget attaches drag handlers that decode
 * dragged media ids or a folder id, check them against the current session manifest and call the
 * core move commands. Inline rename records which item is being renamed and refreshes the
 * workspace. The text box from CreateInlineRenameTextBox reports through its commit and cancel
 * callbacks, and the Commit and Cancel methods clear that state and apply valid names through core
 * commands.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.App.ViewModels;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl
{
    /// <summary>
    /// Selection with modifiers: plain click replaces; Ctrl toggles; Shift extends a range from the last
    /// anchor through the visible order.
    /// </summary>
    private void SelectMediaItemWithModifiers(MediaEntryItem item)
    {
        // Modifier state is read from the keyboard at the moment of the click rather than from
        // event arguments.
        var command = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

        // Any media click drops the folder selection, so a folder and media items are never
        // selected together by this method.
        _selectedFolderId = null;

        // Shift without an anchor falls through to the Ctrl or plain branch, and the plain branch
        // sets the anchor for later Shift clicks.
        if (shift && _selectionAnchorMediaId != null)
        {
            // Indices come from the visible order; an anchor at 5 and a click at 2 select indices
            // 2 through 5, four items. If either item is not visible (index -1), only the clicked
            // item is added.
            var anchorIndex = _visibleOrderedMedia.FindIndex(m => m.Id == _selectionAnchorMediaId);
            var currentIndex = _visibleOrderedMedia.FindIndex(m => m.Id == item.Id);
            if (anchorIndex >= 0 && currentIndex >= 0)
            {
                // Shift+Ctrl adds the range to the existing selection, while Shift alone replaces
                // it. The anchor is not moved, so repeated Shift clicks pivot on the same item.
                if (!command)
                    _selectedMediaIds.Clear();
                var from = Math.Min(anchorIndex, currentIndex);
                var to = Math.Max(anchorIndex, currentIndex);
                for (var i = from; i <= to; i++)
                    _selectedMediaIds.Add(_visibleOrderedMedia[i].Id);
            }
            else
            {
                _selectedMediaIds.Add(item.Id);
            }
        }
        else if (command)
        {
            // Add returns false when the id is already selected, which turns Ctrl-click into a
            // toggle. The anchor moves to the item even when it was just deselected.
            if (!_selectedMediaIds.Add(item.Id))
                _selectedMediaIds.Remove(item.Id);
            _selectionAnchorMediaId = item.Id;
        }
        else
        {
            _selectedMediaIds.Clear();
            _selectedMediaIds.Add(item.Id);
            _selectionAnchorMediaId = item.Id;
        }

        // Other selections are cleared and visuals repainted before listeners hear about the
        // change.
        RequestClearTimelineSelection();
        MediaFocusRequested?.Invoke(this, EventArgs.Empty);
        UpdateMediaSelectionVisuals();
        MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        // A Ctrl toggle that leaves nothing selected reports no status at all.
        if (_selectedMediaIds.Count == 1)
        {
            // Suffix priority is generating, then failed, then offline; only the first matching
            // state is shown.
            var suffix = item.IsGenerating
                ? $" ({item.GeneratingLabel ?? "Generating…"})"
                : item.IsGenerationFailed
                    ? " (failed)"
                    : item.IsOffline
                        ? " (offline)"
                        : "";
            ReportStatus($"Selected · {item.Name}{suffix}");
        }
        else if (_selectedMediaIds.Count > 1)
            ReportStatus($"{_selectedMediaIds.Count} media items selected");
    }

    private void MediaWorkspaceScroll_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Presses already handled or landing inside a media or folder element are ignored, so only
        // empty space clears the selection.
        if (e.Handled || IsInsideMediaOrFolderElement(e.OriginalSource))
            return;
        _pendingPlainClickMediaId = null;
        MediaFocusRequested?.Invoke(this, EventArgs.Empty);
        // Repaint and the change event happen only when something was actually selected.
        if (_selectedMediaIds.Count > 0 || _selectedFolderId != null)
        {
            _selectedMediaIds.Clear();
            _selectedFolderId = null;
            UpdateMediaSelectionVisuals();
            MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        // Raised on every empty-space press, whether or not a selection was cleared.
        RestoreKeyboardFocusIfTypingRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// onEnter runs on every DragOver that accepts, so it can fire many times in one drag. onLeave
    /// runs on DragLeave and at the start of Drop.
    /// </summary>
    private void WireDropTarget(
        UIElement target,
        string? destinationFolderId,
        string destinationLabel,
        Action onEnter,
        Action onLeave)
    {
        target.DragOver += (_, args) =>
        {
            var hasMedia = args.DataView.Properties.ContainsKey(MediaIdsDragKey);
            var hasFolder = args.DataView.Properties.ContainsKey(MediaFolderDragKey);
            // Drags carrying neither key are left unhandled so other handlers can still process
            // them.
            if (!hasMedia && !hasFolder)
                return;

            var session = Services.AppSession.Current.Session;
            if (session == null)
            {
                args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
                args.Handled = true;
                return;
            }

            if (hasMedia)
            {
                // The payload may be an encoded string or a string list. Any other type yields no
                // ids.
                var ids = args.DataView.Properties[MediaIdsDragKey] is string encoded
                    ? Core.Ui.MediaLibraryScope.DecodeDragIds(encoded)
                    : (args.DataView.Properties[MediaIdsDragKey] as IReadOnlyList<string>) ?? Array.Empty<string>();
                // An empty payload falls back to the control's own record of the ids being
                // dragged.
                if (ids.Count == 0 && _draggingMediaIds.Count > 0)
                    ids = _draggingMediaIds.ToList();

                var destNorm = Core.Ui.MediaLibraryScope.NormalizeFolderId(destinationFolderId);
                // The drop is accepted if at least one id exists in the manifest and sits outside
                // the destination, compared by normalized id, ordinal. With two items where one is
                // already in the destination, it is accepted; with both there, it is refused.
                var anyCanMove = ids.Any(id =>
                {
                    var e = session.Manifest.Entries.FirstOrDefault(x => x.Id == id);
                    return e != null
                           && !string.Equals(Core.Ui.MediaLibraryScope.NormalizeFolderId(e.FolderId), destNorm, StringComparison.Ordinal);
                });
                if (!anyCanMove)
                {
                    args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
                    args.Handled = true;
                    return;
                }
            }

            // When both keys are present, the media and folder checks must both pass.
            if (hasFolder)
            {
                var movingFolderId = args.DataView.Properties[MediaFolderDragKey] as string;
                if (!Core.Ui.MediaLibraryScope.CanDropFolderInto(session.Manifest.Folders, movingFolderId, destinationFolderId))
                {
                    args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
                    args.Handled = true;
                    return;
                }
            }

            args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            args.Handled = true;
            if (args.DragUIOverride != null)
            {
                args.DragUIOverride.Caption = $"Move to {destinationLabel}";
                args.DragUIOverride.IsCaptionVisible = true;
                args.DragUIOverride.IsGlyphVisible = true;
            }
            // Highlight callback fires only after every check has accepted the drag.
            onEnter();
        };
        target.DragLeave += (_, _) => onLeave();
        target.Drop += (_, args) =>
        {
            // Called first so the highlight clears even when there is no session.
            onLeave();
            var session = Services.AppSession.Current.Session;
            if (session == null)
                return;

            // The media key wins over the folder key; a folder move is tried only when no media
            // ids are present.
            if (args.DataView.Properties.TryGetValue(MediaIdsDragKey, out var mediaObj))
            {
                var ids = mediaObj is string e
                    ? Core.Ui.MediaLibraryScope.DecodeDragIds(e)
                    : (mediaObj as IReadOnlyList<string>) ?? Array.Empty<string>();
                if (ids.Count == 0 && _draggingMediaIds.Count > 0)
                    ids = _draggingMediaIds.ToList();

                var destNorm = Core.Ui.MediaLibraryScope.NormalizeFolderId(destinationFolderId);
                // Same filter as DragOver, so only items that really change folder go to
                // MoveAssets.
                var toMove = ids
                    .Where(id =>
                    {
                        var entry = session.Manifest.Entries.FirstOrDefault(en => en.Id == id);
                        return entry != null
                               && !string.Equals(Core.Ui.MediaLibraryScope.NormalizeFolderId(entry.FolderId), destNorm, StringComparison.Ordinal);
                    })
                    .ToList();
                // Marked handled before the empty check, so a drop with nothing to move is still
                // consumed.
                args.Handled = true;
                if (toMove.Count == 0)
                    return;
                var mr = Core.Session.MediaLibraryCommands.MoveAssets(session, toMove, destinationFolderId);
                if (!mr.Ok)
                {
                    ReportStatus(mr.Error ?? "Could not move media");
                    return;
                }
                // Drag state is cleared only on success; a failed move leaves _draggingMediaIds
                // for the fallback above.
                _draggingMediaIds.Clear();
                SessionMutated?.Invoke(this, EventArgs.Empty);
                ReportStatus(toMove.Count == 1
                    ? $"Moved 1 item → {destinationLabel}"
                    : $"Moved {toMove.Count} items → {destinationLabel}");
            }
            else if (args.DataView.Properties.TryGetValue(MediaFolderDragKey, out var folObj)
                     && folObj is string movingId)
            {
                args.Handled = true;
                var fr = Core.Session.MediaLibraryCommands.MoveFolders(session, new[] { movingId }, destinationFolderId);
                if (!fr.Ok)
                {
                    ReportStatus(fr.Error ?? "Could not move folder");
                    return;
                }
                _draggingFolderId = null;
                SessionMutated?.Invoke(this, EventArgs.Empty);
                ReportStatus($"Moved folder → {destinationLabel}");
            }
        };
    }

    private TextBox CreateInlineRenameTextBox(
        string initialText,
        Action<string> onCommit,
        Action onCancel)
    {
        // committed is shared by the closures below and stops LostFocus from committing a second
        // time after Enter, Escape or a flush.
        var committed = false;
        var focusedOnce = false;
        var box = new TextBox
        {
            Text = initialText,
            MinHeight = 28,
            Padding = Theme.AppTheme.Padding.SmXxs,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The field holds the flush for the most recently created box. It commits only while that
        // box has focus and marks it committed so the later LostFocus does nothing.
        _flushInlineRename = () =>
        {
            if (box.FocusState == FocusState.Unfocused)
                return;
            committed = true;
            onCommit(box.Text);
        };

        box.GotFocus += (_, _) =>
        {
            // Only the first focus selects text. For "clip.mp4" the base name is "clip", so four
            // characters are selected and ".mp4" is left out. For ".mp4" the base name is empty
            // and the whole text is selected.
            if (!focusedOnce && !string.IsNullOrEmpty(box.Text))
            {
                focusedOnce = true;
                var baseName = System.IO.Path.GetFileNameWithoutExtension(box.Text);
                var start = initialText == box.Text ? 0 : initialText.Length;
                var len = baseName.Length;
                box.Select(start, len > 0 ? len : box.Text.Length);
            }
        };
        box.Loaded += (_, _) =>
        {
            // Focus is requested on load and the same name selection is applied here, independent
            // of the focusedOnce guard.
            box.Focus(FocusState.Programmatic);
            if (!string.IsNullOrEmpty(box.Text))
            {
                var baseName = System.IO.Path.GetFileNameWithoutExtension(box.Text);
                var start = initialText == box.Text ? 0 : initialText.Length;
                var len = baseName.Length;
                box.Select(start, len > 0 ? len : box.Text.Length);
            }
        };
        box.KeyDown += (_, e) =>
        {
            // Both keys set committed before moving focus to the workspace, because that focus
            // move raises LostFocus.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                committed = true;
                onCommit(box.Text);
                ((UIElement?)MediaWorkspaceStack ?? MediaWorkspaceScroll)?.Focus(FocusState.Programmatic);
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                committed = true;
                onCancel();
                ((UIElement?)MediaWorkspaceStack ?? MediaWorkspaceScroll)?.Focus(FocusState.Programmatic);
            }
        };
        // Losing focus commits unless Enter or Escape already ended the edit, so the LostFocus
        // that follows Escape does not apply the cancelled name.
        box.LostFocus += (_, _) =>
        {
            if (!committed)
                onCommit(box.Text);
        };
        return box;
    }

    private void StartInlineMediaRename(string mediaId)
    {
        // Only one rename is active; starting one on media clears any folder rename, and vice
        // versa.
        _renamingFolderId = null;
        _renamingMediaId = mediaId;
        RefreshMediaWorkspace();
    }

    private void StartInlineFolderRename(string folderId)
    {
        _renamingMediaId = null;
        _renamingFolderId = folderId;
        RefreshMediaWorkspace();
    }

    private void CancelInlineRename()
    {
        _renamingMediaId = null;
        _renamingFolderId = null;
        // Dropping the flush closure stops a stale box from committing after cancel.
        _flushInlineRename = null;
        RefreshMediaWorkspace();
    }

    private void CommitInlineMediaRename(string mediaId, string rawName)
    {
        // Rename state is cleared before validation, so every exit path leaves rename mode.
        _renamingMediaId = null;
        _flushInlineRename = null;
        var session = Services.AppSession.Current.Session;
        var trimmed = rawName.Trim();
        // Blank or whitespace-only names and a missing session abandon the edit and refresh to
        // show the old name.
        if (session == null || trimmed.Length == 0)
        {
            RefreshMediaWorkspace();
            return;
        }
        var current = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaId);
        // Unchanged names skip the command and SessionMutated. The comparison is ordinal, so
        // "Clip" to "clip" still counts as a rename.
        if (current == null || string.Equals(current.Name, trimmed, StringComparison.Ordinal))
        {
            RefreshMediaWorkspace();
            return;
        }
        var r = Core.Session.EditCommands.RenameMediaEntry(session, mediaId, trimmed);
        if (!r.Ok)
        {
            ReportStatus(r.Error ?? "Rename failed");
            RefreshMediaWorkspace();
            return;
        }
        // The success path does no refresh here and raises SessionMutated instead.
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Renamed · {trimmed}");
    }

    private void CommitInlineFolderRename(string folderId, string rawName)
    {
        _renamingFolderId = null;
        _flushInlineRename = null;
        var session = Services.AppSession.Current.Session;
        var trimmed = rawName.Trim();
        if (session == null || trimmed.Length == 0)
        {
            RefreshMediaWorkspace();
            return;
        }
        // Mirrors the media rename: trim, skip blank or unchanged names, then call the folder
        // command.
        var folder = session.Manifest.Folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null || string.Equals(folder.Name, trimmed, StringComparison.Ordinal))
        {
            RefreshMediaWorkspace();
            return;
        }
        var r = Core.Session.MediaLibraryCommands.RenameFolder(session, folderId, trimmed);
        if (!r.Ok)
        {
            ReportStatus(r.Error ?? "Rename folder failed");
            RefreshMediaWorkspace();
            return;
        }
        // Like the media path, success raises SessionMutated rather than refreshing directly.
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Renamed folder · {trimmed}");
    }
}
