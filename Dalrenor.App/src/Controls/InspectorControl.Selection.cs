/*
 * Decides which inspector view is visible for the current selection: the project panel, an
 * empty-state message, a single clip, a linked video and audio pair, several clips, or a manifest
 * media asset. ShowSelection classifies the selected clips and then either delegates to ShowClip
 * or fills the shared fields in multi mode. ShowMediaAsset takes over only when no clip fields are
 * showing. Each clip entry point first commits pending numeric fields and ends live editing, and
 * after the panels are updated it raises ClipEdited when that commit reported true. For a single
 * clip, tab buttons are rebuilt only when the tab set changes, and ApplyTabVisibility shows the
 * active pane and refreshes keyframe lanes.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using System.IO;
using System.Text.Json;
using Windows.UI;
using Windows.System;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Dalrenor.App.Controls.Shared;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl

{
    /// <summary>
    /// Show properties for the given clip ids (empty = nothing selected).
    /// </summary>
    public void ShowSelection(IReadOnlyCollection<string> clipIds, string? focusedClipId)
    {
        // A null collection throws, but an empty one is allowed and ends in ShowClip(null), which
        // shows the project panel.
        ArgumentNullException.ThrowIfNull(clipIds);
        // The commit runs before _clipId changes, so values typed into fields land on the clip
        // that was being edited rather than on the new selection.
        var pendingNumericCommitted = CommitPendingNumericFields(false);
        EndLiveEdit(commit: true);
        // The comparison target matches the id that will actually be shown, which is the focused
        // id and otherwise the first id. Reselecting the same clip keeps _recentAutoStamped, and
        // any other clip clears it.
        if (!string.Equals(
                _clipId,
                focusedClipId ?? clipIds.FirstOrDefault(),
                StringComparison.Ordinal))
        {
            _recentAutoStamped = null;
        }

        HideTransition();
        MediaAssetPanel.Visibility = Visibility.Collapsed;
        // Reset here so that only the linked-pair branch below leaves an audio partner set.
        _pairAudioId = null;

        // Ids that FindClip cannot resolve are dropped by OfType<Clip>() before classification, so
        // removed clips never reach SelectionSemantics.
        var semantics = SelectionSemantics.Classify(
            clipIds.Select(id => FindClip(id))
                .OfType<Clip>()
                .Select(c => (c.Id, c.MediaType, c.LinkGroupId))
                .ToList(),
            focusedClipId);

        // A linked pair is inspected as one clip, the primary, with the audio partner remembered,
        // even though the selection holds two ids.
        if (semantics.Kind == SelectionSemantics.Kind.LinkedPair)
        {
            _pairAudioId = semantics.AudioPartnerId;
            ShowClip(semantics.PrimaryId);
            if (pendingNumericCommitted)
            {
                ClipEdited?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        // This branch is for several clips that did not classify as a linked pair.
        if (clipIds.Count > 1)
        {
            _clipIds = clipIds.ToList();
            // Only the focused clip, or the first id, fills the fields. If that one clip is gone,
            // the empty message is shown even when the other ids still resolve.
            _clipId = focusedClipId ?? _clipIds[0];
            var clip = FindClip(_clipId);
            if (clip is null)
            {
                _lastInspectedWasText = false;
                EmptyLabel.Text = "Selected clips are no longer available.";
                EmptyLabel.Visibility = Visibility.Visible;
                ProjectPanel.Visibility = Visibility.Collapsed;
                FieldsPanel.Visibility = Visibility.Collapsed;
                HideAiEdit();
                if (pendingNumericCommitted)
                {
                    ClipEdited?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            EmptyLabel.Visibility = Visibility.Collapsed;
            ProjectPanel.Visibility = Visibility.Collapsed;
            FieldsPanel.Visibility = Visibility.Visible;
            MultiSelectBanner.Visibility = Visibility.Visible;
            // The count comes from the raw id list, so unresolved ids are included: three ids with
            // one deleted clip still read "3 clips selected".
            MultiSelectBanner.Text =
                $"{_clipIds.Count} clips selected · edits apply to all (timing start is per focused clip). Mixed values show —.";
            FillClipFields(clip, multi: true);
            HideAiEdit();
            if (pendingNumericCommitted)
            {
                ClipEdited?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        _clipIds = clipIds.Count == 1
            ? new List<string>(1) { clipIds.First() }
            : new List<string>();
        // With an empty collection and no focused id this passes null, which routes to the project
        // panel.
        ShowClip(focusedClipId ?? clipIds.FirstOrDefault());
        if (pendingNumericCommitted)
        {
            ClipEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Show manifest asset properties (Project panel). Pass null to return to clip/project views.</summary>
    public void ShowMediaAsset(MediaEntryItem? item)
    {
        // Any in-progress live edit is committed before the inspector switches to or away from the
        // asset view.
        EndLiveEdit(commit: true);

        // Null clears the asset state. The view falls back to the project panel only when neither
        // clip fields nor the transition panel are showing and a session exists.
        if (item is null)
        {
            _mediaAssetId = null;
            _mediaAssetUsages = Array.Empty<MediaClipUsage>();
            EndMediaAssetRename(false);
            EndMediaAssetAddTag(false);
            MediaAssetPanel.Visibility = Visibility.Collapsed;
            if (FieldsPanel.Visibility != Visibility.Visible)
            {
                HideAiEdit();
                if (TransitionPanel.Visibility != Visibility.Visible && _session is not null)
                {
                    EmptyLabel.Visibility = Visibility.Collapsed;
                    ProjectPanel.Visibility = Visibility.Visible;
                    RefreshProjectPanel();
                }
            }
            return;
        }

        // Visible clip fields take priority. The method returns before touching any state, so
        // _mediaAssetId keeps its previous value.
        if (!string.IsNullOrEmpty(_clipId) && FieldsPanel.Visibility == Visibility.Visible)
        {
            return;
        }

        HideTransition();
        _lastInspectedWasText = false;
        EmptyLabel.Visibility = Visibility.Collapsed;
        ProjectPanel.Visibility = Visibility.Collapsed;
        FieldsPanel.Visibility = Visibility.Collapsed;
        MediaAssetPanel.Visibility = Visibility.Visible;

        _mediaAssetId = item.Id;
        _mediaAssetUsages = item.Usages;
        EndMediaAssetRename(false);
        EndMediaAssetAddTag(false);
        MediaAssetName.Text = item.Name;
        ToolTipService.SetToolTip(MediaAssetName, item.Name + "\nId " + item.Id);
        MediaAssetOfflineBadge.Visibility = item.IsOffline
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The subtitle joins the kind name, the resolution and the duration with " · ". Resolution
        // is skipped when it is empty, and duration is skipped when it is zero or already "—".
        var sub = new List<string> { MediaKindGroup.DisplayName(item.Kind) };
        if (!string.IsNullOrEmpty(item.ResolutionLabel))
        {
            sub.Add(item.ResolutionLabel);
        }
        if (item.DurationSeconds > 0 && item.DurationLabel != "—")
        {
            sub.Add(item.DurationLabel);
        }

        MediaAssetSubtitle.Text = string.Join(" · ", sub);
        MediaAssetKind.Text = MediaKindGroup.DisplayName(item.Kind);

        // The dimensions row is hidden entirely when there is no resolution, so the "—" fallback
        // below never appears on screen.
        var hasDimensions = !string.IsNullOrEmpty(item.ResolutionLabel);
        MediaAssetDimLabel.Visibility = hasDimensions
            ? Visibility.Visible
            : Visibility.Collapsed;
        MediaAssetDimensions.Visibility = hasDimensions
            ? Visibility.Visible
            : Visibility.Collapsed;
        MediaAssetDimensions.Text = item.ResolutionLabel ?? "—";

        MediaAssetDuration.Text = item.DurationLabel;
        // The date is converted to local time and shown as abbreviated month, day and year. A
        // missing date shows "—".
        MediaAssetDateAdded.Text = item.DateAdded?.ToLocalTime().ToString("MMM d, yyyy") ?? "—";
        MediaAssetFolder.Text = string.IsNullOrEmpty(item.FolderPath) ? "Project root" : item.FolderPath;

        // Project-source assets get the success styling. Other assets show a neutral link pill,
        // whose text depends on IsBlocked.
        if (item.IsProjectSource)
        {
            MediaAssetSourcePill.Background = AppTheme.Status.SuccessFillBrush;
            MediaAssetSourcePill.BorderBrush = AppTheme.Status.SuccessBrush;
            MediaAssetSourceIcon.Icon = Icons.CheckmarkCircle;
            MediaAssetSourceIcon.Fill = AppTheme.Status.SuccessBrush;
            MediaAssetSourceText.Foreground = AppTheme.Status.SuccessBrush;
            MediaAssetSourceText.Text = "In project · portable";
        }
        else
        {
            MediaAssetSourcePill.Background = AppTheme.Background.RaisedBrush;
            MediaAssetSourcePill.BorderBrush = AppTheme.Border.PrimaryBrush;
            MediaAssetSourceIcon.Icon = Icons.Link;
            MediaAssetSourceIcon.Fill = AppTheme.Text.SecondaryBrush;
            MediaAssetSourceText.Foreground = AppTheme.Text.SecondaryBrush;
            MediaAssetSourceText.Text = item.IsBlocked ? "External · review required" : "Linked file";
        }

        // SourcePath is preferred over ReferencePath. An empty result is stored as null so that
        // later checks treat it as having no path.
        var path = !string.IsNullOrEmpty(item.SourcePath) ? item.SourcePath : item.ReferencePath;
        _mediaAssetPath = string.IsNullOrEmpty(path) ? null : path;
        var short_ = string.IsNullOrEmpty(_mediaAssetPath)
            ? "—"
            : MediaRelinkPlanner.FormatShortDisplayPath(_mediaAssetPath);
        // Offline assets that have a path get the "Missing " prefix and the warning colour. The
        // text shows the shortened path, while both tooltips carry the full one.
        MediaAssetPath.Text = item.IsOffline && !string.IsNullOrEmpty(_mediaAssetPath)
            ? "Missing " + short_
            : short_;
        MediaAssetPath.Foreground = item.IsOffline
            ? AppTheme.Status.WarningBrush
            : AppTheme.Text.TertiaryBrush;
        ToolTipService.SetToolTip(MediaAssetPathTooltipHost, _mediaAssetPath);
        ToolTipService.SetToolTip(MediaAssetPath, _mediaAssetPath);
        var hasPath = !string.IsNullOrEmpty(_mediaAssetPath);
        // The actions row also stays visible for an offline asset with no path, so that Relink is
        // still reachable.
        MediaAssetPathActions.Visibility = hasPath || item.IsOffline
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Relink and Reveal are mutually exclusive and switch on IsOffline.
        RelinkMediaAssetBtn.Visibility = item.IsOffline
            ? Visibility.Visible
            : Visibility.Collapsed;
        RevealMediaPathBtn.Visibility = item.IsOffline
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Reveal is enabled only if the file or folder exists on disk when the asset is shown.
        // Because hasPath is checked first, the Exists calls never see a null path.
        RevealMediaPathBtn.IsEnabled = hasPath &&
                                      !item.IsOffline &&
                                      (File.Exists(_mediaAssetPath!) ||
                                       Directory.Exists(_mediaAssetPath!));
        CopyMediaPathBtn.Visibility = hasPath
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The copy button label is reset every time an asset is shown.
        CopyMediaPathLabel.Text = "Copy";

        MediaAssetId.Text = item.Id;
        BuildMediaLabelSwatches(item.ColorLabel);
        BuildMediaTagChips(item.Tags);
        BuildMediaUsageList(item.Usages);
        // The AI edit section is bound to the asset id and kind. ShowClip binds it to the clip's
        // media ref instead.
        BindAiEdit(item.Id, item.Kind);
    }

    public void ShowClip(string? clipId)
    {
        // Scrub/drawer must not strand uncommitted numeric fields.
        var numericCommitted = CommitPendingNumericFields(false);
        EndLiveEdit(commit: true);
        // Switching to a different clip id clears _recentAutoStamped, and showing the same id
        // again keeps it.
        if (!string.Equals(_clipId, clipId, StringComparison.Ordinal))
        {
            _recentAutoStamped = null;
        }

        HideTransition();
        // _clipId is assigned before the branches, so it keeps the id even when the clip turns out
        // to be missing.
        _clipId = clipId;
        _clipIds = string.IsNullOrEmpty(clipId) ? new List<string>() : new List<string>(1) { clipId };
        MediaAssetPanel.Visibility = Visibility.Collapsed;
        // The multi-select banner belongs only to ShowSelection's multi branch, which fills fields
        // itself instead of calling this method.
        MultiSelectBanner.Visibility = Visibility.Collapsed;

        // With no session or no id, the inspector falls back to the project panel.
        if (_session is null || string.IsNullOrEmpty(clipId))
        {
            _lastInspectedWasText = false;
            EmptyLabel.Visibility = Visibility.Collapsed;
            ProjectPanel.Visibility = Visibility.Visible;
            FieldsPanel.Visibility = Visibility.Collapsed;
            HideAiEdit();
            RefreshProjectPanel();
            if (numericCommitted)
            {
                ClipEdited?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        var clip = FindClip(clipId);
        if (clip is null)
        {
            _lastInspectedWasText = false;
            EmptyLabel.Text = "The selected clip is no longer available.";
            EmptyLabel.Visibility = Visibility.Visible;
            ProjectPanel.Visibility = Visibility.Collapsed;
            FieldsPanel.Visibility = Visibility.Collapsed;
            HideAiEdit();
            if (numericCommitted)
            {
                ClipEdited?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        EmptyLabel.Visibility = Visibility.Collapsed;
        ProjectPanel.Visibility = Visibility.Collapsed;
        FieldsPanel.Visibility = Visibility.Visible;
        // multi: false makes the fields reflect this clip alone.
        FillClipFields(clip, multi: false);
        BindAiEdit(clip.MediaRef, clip.MediaType.ToString());
        // ClipEdited is raised only after the panels are refreshed, so listeners see the new view
        // state.
        if (numericCommitted)
        {
            ClipEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RebuildAvailableTabs(Clip clip)
    {
        _availableTabs.Clear();
        // The Multicam tab is offered only when the clip's group id still resolves to a group in
        // the session, not merely when the id is set.
        var linkedToStudioPlan =
            !string.IsNullOrEmpty(clip.MulticamGroupId) &&
            _session is not null &&
            MulticamCommands.FindGroup(_session, clip.MulticamGroupId) is not null;
        _availableTabs.AddRange(InspectorClipTabs.ForClip(
            clip.MediaType,
            !string.IsNullOrEmpty(clip.TextContent),
            linkedToStudioPlan));
        // The preferred tab is resolved after the new tab list is built, because the resolution
        // chooses from that list.
        ResolvePreferredTab(clip);

        // The existing button Tags are compared in order with the new tab list. The boxed enum
        // values compare by value, so the same tabs in the same order count as current.
        var isCurrent = TabBar.Children
            .OfType<ToggleButton>()
            .Select(button => button.Tag)
            .SequenceEqual(_availableTabs.Cast<object>());
        // The buttons are reused, and only their checked state and the bar's visibility are
        // updated.
        if (isCurrent)
        {
            foreach (var button in TabBar.Children.OfType<ToggleButton>())
            {
                button.IsChecked = button.Tag is InspectorClipTab t && t == _activeTab;
            }
            TabBarHost.Visibility = _availableTabs.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            return;
        }

        TabBar.Children.Clear();
        // With zero or one tab the bar stays empty and hidden.
        if (_availableTabs.Count <= 1)
        {
            TabBarHost.Visibility = Visibility.Collapsed;
            return;
        }

        TabBarHost.Visibility = Visibility.Visible;
        foreach (var tab in _availableTabs)
        {
            var button = new ToggleButton
            {
                Content = TabTitle(tab),
                Tag = tab,
                Padding = AppTheme.Padding.MdLgXs,
                MinWidth = 64,
                IsChecked = tab == _activeTab
            };
            AutomationProperties.SetName(button, TabTitle(tab));
            // Each button gets an automation id of the form "InspectorTab.Video", built from the
            // enum name.
            AutomationProperties.SetAutomationId(button, $"InspectorTab.{tab}");
            button.Click += TabButton_Click;
            TabBar.Children.Add(button);
        }
    }

    /// <summary>
    /// The Content tab is labelled "Style". Any value not listed falls back to its enum name.
    /// </summary>
    private static string TabTitle(InspectorClipTab tab) => tab switch
    {
        InspectorClipTab.Video => "Video",
        InspectorClipTab.Adjust => "Adjust",
        InspectorClipTab.Audio => "Audio",
        InspectorClipTab.Content => "Style",
        InspectorClipTab.Animation => "Animation",
        InspectorClipTab.Multicam => "Multicam",
        _ => tab.ToString()
    };

    private void ResolvePreferredTab(Clip clip)
    {
        var textContext = !string.IsNullOrEmpty(clip.TextContent);
        var resolved = InspectorClipTabs.ResolvePreferred(
            _availableTabs,
            _activeTab,
            clip.MediaType,
            textContext,
            _lastInspectedWasText);
        // A null result keeps the current _activeTab.
        if (resolved.HasValue)
        {
            _activeTab = resolved.Value;
        }
        // This is updated after resolution, so the next clip's resolution sees whether the
        // previous clip was text, by type or by content.
        _lastInspectedWasText = clip.MediaType == ClipType.text || textContext;
    }

    private void TabButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements without an InspectorClipTab tag are ignored.
        if (sender is not FrameworkElement { Tag: InspectorClipTab tab })
        {
            return;
        }

        // Keep current field values; do not refill from session on tab change.
        EndLiveEdit(commit: true);
        _activeTab = tab;
        // Every toggle is re-checked here so that exactly the active tab's button stays checked.
        foreach (var item in TabBar.Children)
        {
            if (item is ToggleButton toggle)
            {
                toggle.IsChecked = toggle.Tag is InspectorClipTab t && t == _activeTab;
            }
        }
        ApplyTabVisibility();
    }

    private void ApplyTabVisibility()
    {
        // A pane shows only if its tab is both available and active, so an active tab that is
        // absent from the list shows no pane.
        bool Show(InspectorClipTab tab) => _availableTabs.Contains(tab) && _activeTab == tab;
        VideoTabPane.Visibility = Show(InspectorClipTab.Video) ? Visibility.Visible : Visibility.Collapsed;
        AdjustTabPane.Visibility = Show(InspectorClipTab.Adjust) ? Visibility.Visible : Visibility.Collapsed;
        AudioTabPane.Visibility = Show(InspectorClipTab.Audio) ? Visibility.Visible : Visibility.Collapsed;
        TextTabPane.Visibility = Show(InspectorClipTab.Content) ? Visibility.Visible : Visibility.Collapsed;
        TextAnimationTabPane.Visibility = Show(InspectorClipTab.Animation) ? Visibility.Visible : Visibility.Collapsed;
        MulticamTabPane.Visibility = Show(InspectorClipTab.Multicam) ? Visibility.Visible : Visibility.Collapsed;
        RefreshAiEditVisibility();

        // Keyframe lanes only exist on the Video tab; refresh them while that section is shown.
        if (IsKeyframesSectionVisible && !string.IsNullOrEmpty(_clipId) && _clipIds.Count == 1)
        {
            var selected = FindClip(_clipId);
            if (selected is not null) RefreshKeyframeLane(selected);
            // KeyframeGraph may be null, in which case the playhead update is skipped.
            KeyframeGraph?.SetPlayhead(_playheadFrame);
        }
    }

    /// <summary>
    /// A missing KeyframesSection counts as not expanded.
    /// </summary>
    bool IsKeyframesSectionVisible => _availableTabs.Contains(InspectorClipTab.Video)
                                      && _activeTab == InspectorClipTab.Video
                                      && (KeyframesSection?.IsExpanded ?? false);

    private void MulticamAngle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _suppress skips this handler during programmatic changes to the angle box.
        if (_suppress)
        {
            return;
        }
        // The switch is enabled only when the selected angle carries a string Tag, which is passed
        // to ChangeCam as the active media ref.
        MulticamSwitchBtn.IsEnabled = MulticamAngleBox.SelectedItem is ComboBoxItem item &&
                                     item.Tag is string;
    }

    private void MulticamSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null ||
            string.IsNullOrEmpty(_clipId) ||
            MulticamAngleBox.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string activeMediaRef)
        {
            return;
        }

        var clip = FindClip(_clipId);
        var groupId = clip?.MulticamGroupId;
        // A clip that is missing, or that has a null or empty group id, does nothing.
        if (groupId is null || groupId.Length <= 0)
        {
            return;
        }

        // The durations are keyed by manifest id with ordinal comparison. ToDictionary throws if
        // two entries share an id.
        var durations = _session.Manifest.Entries.ToDictionary(
            m => m.Id,
            m => m.Duration,
            StringComparer.Ordinal);
        // The angle change covers the focused clip's start-to-end frame range, and the out value
        // is discarded.
        var result = MulticamCommands.ChangeCam(
            _session,
            groupId,
            clip!.StartFrame,
            clip.EndFrame,
            activeMediaRef,
            durations,
            out _);
        // On failure nothing is raised and the fields are not refilled.
        if (!result.Ok)
        {
            return;
        }

        ClipEdited?.Invoke(this, EventArgs.Empty);
        // The inspector refills from the session so the fields show the post-switch state.
        ShowClip(_clipId);
    }

    private Dalrenor.Core.Models.Transform FitFor(Clip clip)
    {
        if (_session is not null)
        {
            // The matching manifest entry is found by the clip's MediaRef. If no entry matches,
            // null is passed to FitTransform.
            return Dalrenor.Core.Editing.LayoutEngine.FitTransform(
                _session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef),
                _session.ActiveTimeline);
        }

        // With no session, a default Transform is returned.
        return new Dalrenor.Core.Models.Transform();
    }

    /// <summary>
    /// The scale is read at the current playhead frame, so it follows the clip's keyframed value at
    /// that frame.
    /// </summary>
    private double ScalePercent(Clip clip) => ScalePercentAt(clip, PlayheadFrame);
}
