/*
 * Builds the media library panel's contents: it lays out folders and media, runs the local search
 * tool and shows the matching empty-state messages. RefreshMediaWorkspace rebuilds the whole
 * workspace stack from the session manifest, the current folder, the view state, the facet filters
 * and the live search text. When present, the deep-search id list replaces that filtering. It then
 * updates the status text, scope badge, breadcrumb, filter chips and selection.
 * RunMediaSearchAsync runs search_media off the UI thread, and ParseMediaSearchResult turns its
 * JSON into an ordered id list, which RunMediaSearchAsync stores before refreshing. A generation
 * counter drops search results that finish after a newer search or a cancel, and the single
 * empty-state button picks its action from the current filter and search state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Editor;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;
using Windows.Storage.Pickers;
using AC = Dalrenor.App.Controls;
using DalrenorGeneration = Dalrenor.Generation;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>
/// Shared BROWSE / SELECT surface over the full project media library — not timeline-scoped.
/// Local search is lexical; "Search media" uses the local search_media tool for colors,
/// mood/tone, similarity, free-text moments, and spoken keywords.
/// Timeline insert is a separate "Add to timeline" action.
/// </summary>
public sealed partial class MediaLibraryControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// Fills the empty-state title, body and button for the given reason, and records whether the
    /// button should return to the library root (only for NothingInThisFolder). Any other reason,
    /// including ProjectHasNoMedia, falls through to the import copy.
    /// </summary>
    private void SetMediaEmptyCopy(Core.Ui.MediaLibraryEmptyReason reason)
    {
        // If the template parts are missing, this returns before the root flag is written, so
        // _mediaEmptyOffersLibraryRoot keeps its previous value.
        if (MediaEmptyTitle is null || MediaEmptyBody is null) return;
        _mediaEmptyOffersLibraryRoot = reason == Core.Ui.MediaLibraryEmptyReason.NothingInThisFolder;
        if (reason == Core.Ui.MediaLibraryEmptyReason.NoFilterMatches)
        {
            MediaEmptyTitle.Text = "No matching media";
            MediaEmptyBody.Text = "Nothing matches your current filters or search. Clear filters to see the library.";
            if (MediaEmptyAction is not null)
            {
                MediaEmptyAction.Content = "Clear filters";
                AutomationProperties.SetName(MediaEmptyAction, "Clear filters and search");
                ToolTipService.SetToolTip(MediaEmptyAction, "Clear all active filters and search");
            }
            return;
        }
        if (reason == Core.Ui.MediaLibraryEmptyReason.NothingInThisFolder)
        {
            // The body reports the library-wide total from _allMediaItems, not a folder count: 1
            // gives the singular sentence, while 0 or 5 give the plural form.
            int count = _allMediaItems.Count;
            MediaEmptyTitle.Text = "Nothing here";
            MediaEmptyBody.Text = count == 1
                ? "This folder is empty. 1 item is elsewhere in the library."
                : $"This folder is empty. {count} items are elsewhere in the library.";
            if (MediaEmptyAction is not null)
            {
                MediaEmptyAction.Content = "Back to Library";
                AutomationProperties.SetName(MediaEmptyAction, "Back to library root");
                ToolTipService.SetToolTip(MediaEmptyAction, "Show the whole library");
            }
            return;
        }
        MediaEmptyTitle.Text = "No media yet";
        MediaEmptyBody.Text = "Import video, image, or audio to use on the timeline.";
        if (MediaEmptyAction is not null)
        {
            MediaEmptyAction.Content = "Import";
            AutomationProperties.SetName(MediaEmptyAction, "Import media");
            ToolTipService.SetToolTip(MediaEmptyAction, "Import video, image, or audio files");
        }
    }

    /// <summary>
    /// Used by RefreshMediaWorkspace when a deep search returned no visible items; the query text
    /// is quoted back in the body.
    /// </summary>
    private void SetMediaEmptySearchMissCopy(string query)
    {
        MediaEmptyTitle.Text = "No media matched";
        MediaEmptyBody.Text = "Nothing in this project matches “" + query + "”. Clear search to see the library.";
        if (MediaEmptyAction is not null)
        {
            MediaEmptyAction.Content = "Clear search";
            AutomationProperties.SetName(MediaEmptyAction, "Clear media search");
            ToolTipService.SetToolTip(MediaEmptyAction, "Clear search and show the library");
        }
    }

    private void MediaEmptyAction_Click(object sender, RoutedEventArgs e)
    {
        // The action is recomputed from live state, not from the copy last shown. Any facet
        // filter, live text or deep-search list (even an empty one) clears everything. Otherwise
        // the root flag sends the user back to the library root, and the last resort starts an
        // import without awaiting it.
        if (_mediaFilter.HasActiveFacetFilters
            || !string.IsNullOrWhiteSpace(_mediaLiveSearchText)
            || _mediaDeepSearchRefs is not null)
            ClearAllMediaFiltersAndSearch();
        else if (_mediaEmptyOffersLibraryRoot)
            NavigateToMediaFolder(null);
        else
            _ = ImportMediaAsync();
    }

    private async Task RunMediaSearchAsync(string query)
    {
        if (AppSession.Current.Session is null) return;
        // Each search takes a new generation number, for example 2 after an earlier search took 1;
        // when the earlier one finishes, its 1 no longer matches and its result is dropped.
        int generation = ++_mediaSearchGeneration;
        MediaSearchStatus.Text = "Searching locally…";
        // Cancelling the busy indicator bumps the generation again, so the in-flight result is
        // ignored when it arrives, and then it resets the search.
        BeginMediaBusy("Searching…", () =>
        {
            _mediaSearchGeneration++;
            EndMediaBusy();
            ResetMediaSearch();
        });

        // Both scopes are searched, and the limit caps how many hits the tool returns.
        var args = new JsonObject
        {
            ["query"] = query,
            ["scope"] = "both",
            // The most hits search_media returns.
            ["limit"] = 100,
        };
        MediaSearchResult searchResult;
        try
        {
            // Task.Run keeps the tool call off the UI thread, and ConfigureAwait(true) resumes on
            // the UI context so controls can be touched afterwards. Parsing sits inside the same
            // try, so malformed JSON also becomes a failure result.
            searchResult = ParseMediaSearchResult(await Task.Run(() => ToolExecutor.Execute("search_media", args))
                .ConfigureAwait(true));
        }
        catch (Exception ex)
        {
            searchResult = MediaSearchResult.Failure(ex.Message);
        }

        // Checked before EndMediaBusy so an outdated search never ends the busy state of a newer
        // one.
        if (generation != _mediaSearchGeneration) return;
        EndMediaBusy();
        MediaSearchResult resolved = searchResult;
        if (!resolved.Ok)
        {
            // On failure the deep-search list and query are cleared, so the grid falls back to
            // lexical filtering before the error is shown.
            _mediaDeepSearchRefs = null;
            _mediaDeepSearchQuery = null;
            RefreshMediaWorkspace();
            MediaSearchStatus.Text = resolved.Message;
            ShowMediaError("Search failed", resolved.Message + " Check the query grammar, then try again.");
            return;
        }

        // The ordered ids decide both membership and order in the next rebuild; thumbnails are
        // then requested for what actually became visible, without awaiting.
        _mediaDeepSearchRefs = resolved.OrderedMediaRefs;
        _mediaDeepSearchQuery = query;
        RefreshMediaWorkspace();
        _ = LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    /// <summary>Parses <c>search_media</c> tool output into ordered media refs for the grid.</summary>
    private static MediaSearchResult ParseMediaSearchResult(ToolCallResult result)
    {
        // All content blocks are joined with newlines and treated as one JSON document.
        string text = string.Join("\n", result.Content.Select(c => c.Text));
        if (result.IsError)
        {
            // Removes a leading "Error: " prefix, which is 7 characters, so the message reads
            // cleanly.
            string error = text.StartsWith("Error: ", StringComparison.Ordinal) ? text[7..] : text;
            return MediaSearchResult.Failure(error);
        }

        // Text that parses to anything other than a JSON object, such as an array or the literal
        // null, is reported as an unexpected response.
        if (JsonNode.Parse(text) is not JsonObject root)
            return MediaSearchResult.Failure("Search returned an unexpected response.");

        string status = root["status"]?.GetValue<string>() ?? "";
        string message = root["message"]?.GetValue<string>() ?? "";
        // These statuses count as failures; when the tool gives no message, a hint listing the
        // supported query forms is shown instead.
        if (status is "unsupported_query" or "unsupported" or "model_not_installed")
        {
            return MediaSearchResult.Failure(string.IsNullOrWhiteSpace(message)
                ? "Unsupported query. #RRGGBB, named colors, dark/bright, high/low contrast, similar:<mediaRef>, free-text Moments, or spoken keywords"
                : message);
        }

        var ordered = new List<string>();
        // Appends ids in array order, reading ratUnitId first and mediaRef as the fallback;
        // non-object entries, empty ids and repeats are skipped.
        void AddFrom(JsonArray? array)
        {
            if (array is null) return;
            foreach (JsonNode? node in array)
            {
                if (node is not JsonObject obj) continue;
                string mediaRef = obj["ratUnitId"]?.GetValue<string>()
                    ?? obj["mediaRef"]?.GetValue<string>()
                    ?? "";
                if (!string.IsNullOrEmpty(mediaRef) && !ordered.Contains(mediaRef))
                    ordered.Add(mediaRef);
            }
        }

        // Section order sets priority, and an id keeps its first position. For example, ranking
        // [a, b] with moments [b, c] yields [a, b, c].
        AddFrom(root["ranking"] as JsonArray);
        AddFrom(root["moments"] as JsonArray);
        AddFrom(root["spokenResults"] as JsonArray);

        // An empty list still counts as success; the message defaults to "No matches." when the
        // tool sends none.
        return MediaSearchResult.Success(ordered, string.IsNullOrWhiteSpace(message) ? "No matches." : message);
    }

    /// <summary>
    /// Discards and rebuilds every workspace element. While a rebuild is deferred, only the
    /// selection visuals are refreshed on the existing elements.
    /// </summary>
    private void RefreshMediaWorkspace()
    {
        if (MediaWorkspaceStack is null) return;
        if (_deferMediaWorkspaceRebuild)
        {
            UpdateMediaSelectionVisuals();
            return;
        }
        // The element maps and pending rename callback are cleared together with the stack's
        // children. Generating-overlay anchors are pruned to the ids of items still generating.
        StopAllGeneratingOverlays();
        MediaWorkspaceStack.Children.Clear();
        _liveMediaElements.Clear();
        _liveFolderElements.Clear();
        _flushInlineRename = null;
        GeneratingOverlayControl.PruneAnchors(
            _allMediaItems.Where(m => m.IsGenerating).Select(m => m.Id).ToHashSet(StringComparer.Ordinal));
        Core.Session.ProjectSession? session = AppSession.Current.Session;

        // The library workspace is always on, so its own empty states apply even with no session.
        if (session is null)
        {
            // With no project open, everything resets to an empty root view showing the no-media
            // copy and "0 items".
            _currentMediaFolderId = null;
            _workspaceMediaItems = Array.Empty<MediaEntryItem>();
            _visibleOrderedMedia = new List<MediaEntryItem>();
            _visibleSubfolders = Array.Empty<MediaFolderItem>();
            _selectedMediaIds.Clear();
            SyncMediaSelectionBar();
            RebuildActiveFilterChips();
            UpdateSpokenSearchHint();
            SetMediaEmptyCopy(Core.Ui.MediaLibraryEmptyReason.ProjectHasNoMedia);
            MediaEmpty.Visibility = Visibility.Visible;
            MediaSearchStatus.Text = "0 items";
            MediaScopeBadge.Visibility = Visibility.Collapsed;
            RebuildMediaBreadcrumb();
            return;
        }

        // A current or selected folder that is no longer in the manifest falls back to the root or
        // to no selection. Selected media ids missing from the library are dropped.
        if (_currentMediaFolderId is not null
            && session.Manifest.Folders.All(f => f.Id != _currentMediaFolderId))
            _currentMediaFolderId = null;

        // ToDictionary throws if two items share an id, so ids in _allMediaItems must be unique.
        var byId = _allMediaItems.ToDictionary(m => m.Id, StringComparer.Ordinal);
        _selectedMediaIds.RemoveWhere(id => !byId.ContainsKey(id));
        if (_selectedFolderId is not null
            && session.Manifest.Folders.All(f => f.Id != _selectedFolderId))
            _selectedFolderId = null;

        // The live search text is merged into the facet filter for the lexical query.
        Core.Ui.MediaLibraryFilter filter = _mediaFilter with { SearchText = _mediaLiveSearchText };
        Core.Ui.MediaLibraryQueryResult queryResult = Core.Ui.MediaLibraryQuery.Execute(
            session, _currentMediaFolderId, _mediaViewState, filter);

        var matchedTagsById = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        List<MediaEntryItem> visible;
        // In deep-search mode the order comes from the tool's ranking, not from the view-state
        // sort, and live text is ignored. Facet filters still apply: the query is rerun with empty
        // search text and its ids are intersected with the results. No matched tags are recorded
        // in this mode.
        if (_mediaDeepSearchRefs is not null)
        {
            visible = new List<MediaEntryItem>();
            HashSet<string>? facetIds = _mediaFilter.HasActiveFacetFilters
                ? Core.Ui.MediaLibraryQuery
                    .Execute(session, _currentMediaFolderId, _mediaViewState, _mediaFilter with { SearchText = "" })
                    .Items.Select(x => x.Entry.Id)
                    .ToHashSet(StringComparer.Ordinal)
                : null;
            foreach (string id in _mediaDeepSearchRefs)
            {
                if (facetIds is not null && !facetIds.Contains(id)) continue;
                if (byId.TryGetValue(id, out MediaEntryItem? item) && !visible.Contains(item))
                    visible.Add(item);
            }
        }
        else
        {
            // In lexical mode the query's order is kept, and matched tags are stored only for rows
            // that have some.
            visible = new List<MediaEntryItem>(queryResult.Items.Count);
            foreach (Core.Ui.MediaLibraryItemSnapshot row in queryResult.Items)
            {
                if (byId.TryGetValue(row.Entry.Id, out MediaEntryItem? item))
                {
                    visible.Add(item);
                    if (row.MatchedTags.Count > 0) matchedTagsById[item.Id] = row.MatchedTags;
                }
            }
        }
        _mediaMatchedTags = matchedTagsById;

        // Grid and list use different pixel sizes. Because the cache key is (id, path, size),
        // switching layout or thumbnail size misses the cache until new thumbnails load.
        int visualThumbPixelSize = _mediaViewState.Layout == Core.Ui.MediaLibraryLayout.Grid
            ? Core.Ui.MediaThumbnailSizes.ToGridPixels(_mediaViewState.ThumbnailSize)
            : Core.Ui.MediaThumbnailSizes.ToPixels(_mediaViewState.ThumbnailSize);
        foreach (MediaEntryItem media in _allMediaItems)
        {
            // Only visual items that have a source path and no thumbnail yet, and that are neither
            // generating nor failed, take a cached thumbnail.
            if (!media.IsVisual || media.HasThumbnail || media.IsGenerating || media.IsGenerationFailed
                || string.IsNullOrEmpty(media.SourcePath))
                continue;
            if (_mediaThumbCache.TryGetValue((media.Id, media.SourcePath, visualThumbPixelSize), out var cachedThumb))
                media.Thumbnail = cachedThumb;
        }

        bool hasFilters = filter.HasAnyFilter || _mediaDeepSearchRefs is not null;
        // Subfolders appear only when ungrouped and with no filter, live search or deep search;
        // they are sorted by name, ignoring case, in the current culture.
        bool showFolders = _mediaViewState.GroupBy == Core.Ui.MediaLibraryGroupBy.None && !hasFilters;
        _visibleSubfolders = showFolders
            ? session.Manifest.Folders
                .Where(f => f.ParentFolderId == _currentMediaFolderId)
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(f => new MediaFolderItem(
                    f.Id,
                    f.Name,
                    f.ParentFolderId,
                    f.ColorLabel,
                    MediaLibraryCommands.CountItemsInFolder(session.Manifest, f.Id, true),
                    MediaLibraryCommands.FolderPathString(session.Manifest, f.Id) ?? ""))
                .ToList()
            : new List<MediaFolderItem>();
        _workspaceMediaItems = visible;

        _visibleOrderedMedia = new List<MediaEntryItem>();
        // Each subfolder gets a header row. An expanded folder also lists its own items,
        // unfiltered and ungrouped, and those items enter _visibleOrderedMedia ahead of the
        // top-level items so the list matches on-screen order.
        if (showFolders && _visibleSubfolders.Count > 0)
        {
            var expandViewState = _mediaViewState.WithGroupBy(Core.Ui.MediaLibraryGroupBy.None);
            foreach (MediaFolderItem folder in _visibleSubfolders)
            {
                bool isExpanded = _expandedFolderIds.Contains(folder.Id);
                MediaWorkspaceStack.Children.Add(BuildFolderHeaderRow(folder, isExpanded));
                if (!isExpanded) continue;

                Core.Ui.MediaLibraryQueryResult childResult = Core.Ui.MediaLibraryQuery.Execute(
                    session, folder.Id, expandViewState, Core.Ui.MediaLibraryFilter.Empty);
                List<MediaEntryItem> childItems = childResult.Items
                    .Select(ci => byId.TryGetValue(ci.Entry.Id, out MediaEntryItem? vm) ? vm : null)
                    .OfType<MediaEntryItem>()
                    .ToList();
                if (childItems.Count > 0)
                {
                    _visibleOrderedMedia.AddRange(childItems);
                    var childContainer = new Border
                    {
                        Margin = new Thickness(12, 0, 0, 6),
                        Padding = new Thickness(8, 2, 0, 2),
                        Background = new SolidColorBrush(Colors.Transparent),
                        BorderBrush = AppTheme.Border.PrimaryBrush,
                        BorderThickness = new Thickness(1, 0, 0, 0),
                        AllowDrop = true,
                        Child = _mediaViewState.Layout == Core.Ui.MediaLibraryLayout.Grid
                            ? BuildMediaGridPanel(childItems, 22)
                            : BuildMediaListRows(childItems, showContainingFolder: false),
                    };
                    // Both the item container and the empty placeholder accept drops into their
                    // folder; hovering switches them to the accent brushes, and leaving restores
                    // the original ones.
                    WireDropTarget(childContainer, folder.Id, folder.Name,
                        onEnter: () => { childContainer.Background = AppTheme.Accent.SelectedBrush; childContainer.BorderBrush = AppTheme.Accent.BrandBrush; },
                        onLeave: () => { childContainer.Background = new SolidColorBrush(Colors.Transparent); childContainer.BorderBrush = AppTheme.Border.PrimaryBrush; });
                    MediaWorkspaceStack.Children.Add(childContainer);
                }
                else
                {
                    var emptyDrop = new Border
                    {
                        Margin = new Thickness(12, 0, 0, 4),
                        Padding = AppTheme.Padding.SmMdXs,
                        Background = new SolidColorBrush(Colors.Transparent),
                        BorderBrush = AppTheme.Border.SubtleBrush,
                        BorderThickness = new Thickness(1),
                        CornerRadius = AppTheme.CornerRadius.XsSm,
                        AllowDrop = true,
                        Child = new TextBlock
                        {
                            Text = "Empty folder — drop media here",
                            FontSize = 11,
                            Foreground = AppTheme.Text.TertiaryBrush,
                        }
                    };
                    WireDropTarget(emptyDrop, folder.Id, folder.Name,
                        onEnter: () => { emptyDrop.Background = AppTheme.Accent.SelectedBrush; emptyDrop.BorderBrush = AppTheme.Accent.BrandBrush; },
                        onLeave: () => { emptyDrop.Background = new SolidColorBrush(Colors.Transparent); emptyDrop.BorderBrush = AppTheme.Border.SubtleBrush; });
                    MediaWorkspaceStack.Children.Add(emptyDrop);
                }
            }
        }

        if (visible.Count > 0)
        {
            // Grouping by type is skipped during deep search, so the tool's ranking is not
            // reordered. Each group's items are appended in group order beneath its header.
            if (_mediaViewState.GroupBy == Core.Ui.MediaLibraryGroupBy.Type && _mediaDeepSearchRefs is null)
            {
                foreach (MediaKindGroup group in MediaKindGroup.FromItems(visible))
                {
                    _visibleOrderedMedia.AddRange(group);
                    MediaWorkspaceStack.Children.Add(BuildTypeGroupHeader(group.Key, group.Count));
                    MediaWorkspaceStack.Children.Add(_mediaViewState.Layout == Core.Ui.MediaLibraryLayout.Grid
                        ? BuildMediaGridPanel(group, 0)
                        : BuildMediaListRows(group, false));
                }
            }
            else
            {
                _visibleOrderedMedia.AddRange(visible);
                MediaWorkspaceStack.Children.Add(_mediaViewState.Layout == Core.Ui.MediaLibraryLayout.Grid
                    ? BuildMediaGridPanel(visible, 0)
                    : BuildMediaListRows(visible, showContainingFolder: true));
            }
        }

        Core.Ui.MediaLibraryEmptyReason scopeEmptyReason = Core.Ui.MediaLibraryScope.EmptyReason(
            _allMediaItems.Count, visible.Count, _visibleSubfolders.Count, hasFilters);
        // A deep search that shows nothing gets search-miss copy naming the query. Otherwise the
        // scope decides, and a reason of None hides the empty state.
        if (_mediaDeepSearchRefs is not null && visible.Count == 0 && !string.IsNullOrEmpty(_mediaDeepSearchQuery))
        {
            SetMediaEmptySearchMissCopy(_mediaDeepSearchQuery);
            MediaEmpty.Visibility = Visibility.Visible;
        }
        else
        {
            SetMediaEmptyCopy(scopeEmptyReason);
            MediaEmpty.Visibility = scopeEmptyReason == Core.Ui.MediaLibraryEmptyReason.None
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        // With filters, the counts read as visible of total, for example "3 of 40 items" with a
        // matching badge. Without filters, the label counts folders and items.
        if (hasFilters)
        {
            MediaSearchStatus.Text = $"{visible.Count} of {_allMediaItems.Count} items";
            MediaScopeBadgeText.Text = $"{visible.Count} of {_allMediaItems.Count}";
            MediaScopeBadge.Visibility = Visibility.Visible;
        }
        else
        {
            MediaSearchStatus.Text = Core.Ui.MediaLibraryScope.CountLabel(_visibleSubfolders.Count, visible.Count);
            MediaScopeBadge.Visibility = Visibility.Collapsed;
        }
        RebuildMediaBreadcrumb();
        RebuildActiveFilterChips();
        UpdateSpokenSearchHint();

        // The selection is pruned to items now on screen, including children of expanded folders.
        // MediaSelectionChanged fires only when something was removed.
        var visibleIds = _visibleOrderedMedia.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        int before = _selectedMediaIds.Count;
        _selectedMediaIds.RemoveWhere(id => !visibleIds.Contains(id));
        if (_selectedMediaIds.Count != before) MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        SyncMediaSelectionBar();
        SyncMediaViewOptions();
    }

    /// <summary>Shows the Spoken Search hint under the search box only while a free-text
    /// query is active and no deep-search results are showing.</summary>
    private void UpdateSpokenSearchHint()
    {
        if (MediaSpokenSearchHintBtn is null) return;
        bool show = !string.IsNullOrWhiteSpace(_mediaLiveSearchText) && _mediaDeepSearchRefs is null;
        MediaSpokenSearchHintBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            MediaSpokenSearchHintText.Text = $"Search spoken words & visuals for “{_mediaLiveSearchText}”";
    }

    private void SyncMediaSelectionBar()
    {
        if (MediaSelectionBar is null) return;
        // The bar appears only for two or more selected items, and the 56-pixel bottom padding
        // keeps the last row clear of it.
        bool show = _selectedMediaIds.Count >= 2;
        MediaSelectionBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            MediaSelectionCountText.Text = $"{_selectedMediaIds.Count} selected";

        // Keep content above the floating pill bar so it doesn't overlay media cards.
        if (MediaWorkspaceStack is not null)
            MediaWorkspaceStack.Padding = show
                ? new Thickness(0, 0, 0, 56)
                : AppTheme.Padding.None;
    }

    private void RebuildMediaBreadcrumb()
    {
        MediaBreadcrumbBar.Children.Clear();
        // The root segment is always first and is marked current only when no folder is open.
        // Without a session, the breadcrumb shows just this segment.
        AddBreadcrumbSegment("Project media", null, _currentMediaFolderId is null);

        Core.Session.ProjectSession? session = AppSession.Current.Session;
        if (session is null) return;

        IReadOnlyList<MediaFolder> path = MediaLibraryCommands.FolderPath(session.Manifest, _currentMediaFolderId);
        // Each ancestor from the root down is preceded by a chevron, and the last segment is
        // marked as the current folder.
        for (int index = 0; index < path.Count; index++)
        {
            MediaBreadcrumbBar.Children.Add(FluentPath.At(Icons.ChevronRight, 12, AppTheme.Text.TertiaryBrush));
            AddBreadcrumbSegment(path[index].Name, path[index].Id, index == path.Count - 1);
        }
    }
}
