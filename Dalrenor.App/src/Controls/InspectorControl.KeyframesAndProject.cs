/*
 * Runs the inspector's keyframe controls and its Project and media-asset panels. A drag on the
 * keyframe lane starts on a tagged marker, tracks a live frame offset while the pointer moves, and
 * on release or capture loss moves the keyframe through KeyframeCommands using absolute frames.
 * Per-property buttons pass a property string to RunKeyframe, which toggles a stamp at the
 * playhead, or to NavKeyframe, which seeks to a neighbouring keyframe. RefreshProjectPanel
 * rewrites the project fields while _projectSettingsSuppress is set, so CommitCustomProjectFps
 * ignores those writes. The inline rename and add-tag editors swap a TextBox in and out, and a
 * bool flag makes each commit run at most once.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Dalrenor.App.Services;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Project;
using Dalrenor.Core.Ui;
using Dalrenor.Media;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// Starts a drag only when the press lands on, or inside, a Border whose Tag is a (property,
    /// offset) tuple; the offset counts frames from the clip's start. Presses anywhere else on the
    /// lane are left unhandled. A clip with zero or negative duration has no usable lane, so it is
    /// rejected here.
    /// </summary>
    private void KeyframeLane_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session == null || string.IsNullOrEmpty(_clipId))
        {
            return;
        }

        var clip = FindClip(_clipId);
        if (clip == null || clip.DurationFrames <= 0)
        {
            return;
        }

        var origin = e.OriginalSource as FrameworkElement;
        // Climbs through Parent so that a hit on a child inside a marker still finds the tagged
        // Border; the climb stops at the first ancestor that is not a FrameworkElement.
        while (origin != null && (origin is not Border || origin.Tag is not ValueTuple<string, int>))
        {
            origin = origin.Parent as FrameworkElement;
        }

        // Checked again because the climb can end on null without finding a marker.
        if (origin is not Border || origin.Tag is not ValueTuple<string, int> hit)
        {
            return;
        }

        // From and live offsets start equal, so a release without movement gives fromAbs == toAbs
        // in EndKeyframeDrag, which then only seeks the playhead. Capturing the pointer keeps move
        // and release events coming to the canvas after the pointer leaves it.
        _kfDragging = true;
        _kfDragProperty = hit.Item1;
        _kfDragFromOffset = hit.Item2;
        _kfDragLiveOffset = hit.Item2;
        KeyframeLaneCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void KeyframeLane_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_kfDragging || _session == null || string.IsNullOrEmpty(_clipId))
        {
            return;
        }

        var clip = FindClip(_clipId);
        if (clip == null)
        {
            return;
        }

        var p = e.GetCurrentPoint(KeyframeLaneCanvas).Position;
        // Usable width is the canvas minus the label column and 4 px, floored at 8 so the division
        // never uses a zero or negative width. For example, with a canvas 304 px wide and a 100 px
        // label column, w = 200; a pointer at x = 200 gives frac 0.5, and a 61-frame clip gives
        // round(0.5 × 60) = offset 30.
        var w = Math.Max(8, KeyframeLaneCanvas.ActualWidth - KfLaneLabelW - 4);
        var frac = Math.Clamp((p.X - KfLaneLabelW) / w, 0, 1);
        _kfDragLiveOffset = (int)Math.Round(frac * Math.Max(0, clip.DurationFrames - 1));
        // Keeps the offset in 0..DurationFrames−1; for a clip of zero or negative length both
        // bounds are 0.
        _kfDragLiveOffset = Math.Clamp(_kfDragLiveOffset, 0, Math.Max(0, clip.DurationFrames - 1));
        // Only the lane is redrawn during the drag; the session is not changed until
        // EndKeyframeDrag.
        RefreshKeyframeLane(clip);
        e.Handled = true;
    }

    /// <summary>
    /// A release hands over its pointer so the capture can be released explicitly.
    /// </summary>
    private void KeyframeLane_PointerReleased(object sender, PointerRoutedEventArgs e) =>
        EndKeyframeDrag(e.Pointer);

    /// <summary>
    /// Capture is already gone here, so no pointer is passed and no release is tried.
    /// </summary>
    private void KeyframeLane_PointerCaptureLost(object sender, PointerRoutedEventArgs e) =>
        EndKeyframeDrag(null);

    private void EndKeyframeDrag(Pointer? pointer)
    {
        if (!_kfDragging)
        {
            return;
        }

        // Cleared before the capture is released: releasing capture can raise PointerCaptureLost,
        // which calls back in here, and the flag makes that second call return at once.
        _kfDragging = false;
        if (pointer != null)
        {
            // Any exception from releasing the capture is swallowed so the drag still finishes.
            try { KeyframeLaneCanvas.ReleasePointerCapture(pointer); }
            catch { /* ignore */ }
        }

        if (_session == null || string.IsNullOrEmpty(_clipId) || _kfDragProperty == null)
        {
            RefreshKeyframeLane(null);
            return;
        }

        var clip = FindClip(_clipId);
        if (clip == null)
        {
            _kfDragProperty = null;
            return;
        }

        // Offsets are turned into timeline frames by adding StartFrame. For example, StartFrame
        // 120 with from offset 10 and live offset 25 moves the keyframe from 130 to 145, and then
        // seeks to 145. A failed move raises no events.
        var fromAbs = clip.StartFrame + _kfDragFromOffset;
        var toAbs = clip.StartFrame + _kfDragLiveOffset;
        if (fromAbs != toAbs)
        {
            var r = KeyframeCommands.MoveKeyframe(
                _session, _clipId, _kfDragProperty, fromAbs, toAbs);
            if (r.Ok)
            {
                ClipEdited?.Invoke(this, EventArgs.Empty);
                SeekPlayheadRequested?.Invoke(this, toAbs);
            }
        }
        else
        {
            SeekPlayheadRequested?.Invoke(this, fromAbs);
        }

        // The clip is looked up again after the move so the status text and the lane show the
        // session's current state.
        _kfDragProperty = null;
        if (!string.IsNullOrEmpty(_clipId))
        {
            var refreshed = FindClip(_clipId);
            RefreshKeyframeStatus(refreshed);
            RefreshKeyframeLane(refreshed);
        }
    }

    /// <summary>
    /// Each animatable property has a stamp, previous and next handler; the lowercase string picks
    /// the keyframe track, and stamp handlers also pass the TextBlock that shows any error.
    /// </summary>
    private void OpacityKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("opacity", OpacityKfStatus);

    private void OpacityKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("opacity", previous: true);

    private void OpacityKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("opacity", previous: false);

    private void VolumeKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("volume", VolumeKfStatus);

    private void VolumeKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("volume", previous: true);

    private void VolumeKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("volume", previous: false);

    private void ScaleKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("scale", ScaleKfStatus);

    private void ScaleKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("scale", previous: true);

    private void ScaleKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("scale", previous: false);

    private void PositionKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("position", PositionKfStatus);

    private void PositionKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("position", previous: true);

    private void PositionKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("position", previous: false);

    private void RotationKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("rotation", RotationKfStatus);

    private void RotationKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("rotation", previous: true);

    private void RotationKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("rotation", previous: false);

    private void CropKfStamp_Click(object sender, RoutedEventArgs e) =>
        RunKeyframe("crop", CropKfStatus);

    private void CropKfPrev_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("crop", previous: true);

    private void CropKfNext_Click(object sender, RoutedEventArgs e) =>
        NavKeyframe("crop", previous: false);

    /// <summary>
    /// Toggles a keyframe for one property at the playhead. It needs exactly one selected clip and
    /// does nothing while _suppress is set. The keyframe clip comes from KeyframeTargetClipId,
    /// which can differ from _clipId, but the fields are refreshed from _clipId afterwards.
    /// </summary>
    private void RunKeyframe(string property, TextBlock statusTarget)
    {
        if (_suppress || _session == null || string.IsNullOrEmpty(_clipId) || _clipIds.Count != 1)
        {
            return;
        }

        var opacityTargetId = KeyframeTargetClipId(property);
        if (string.IsNullOrEmpty(opacityTargetId))
        {
            return;
        }

        // Auto-stamp only *adds* a sample at the playhead. If one already exists here, a
        // second toggle means the user is removing it — never let the auto-stamp kick in
        // and immediately undo that.
        var existingClip = FindClip(opacityTargetId);
        var hadStampBefore = existingClip != null
            && KeyframeCommands.HasKeyframeAt(existingClip, property, PlayheadFrame);

        // Flushing may commit text still being typed into a numeric field. The before/after
        // HasKeyframeAt check tells whether that commit itself created the keyframe at the
        // playhead.
        FlushPendingNumericFieldText();

        var afterFlushClip = FindClip(opacityTargetId);
        var stampedByAutoEdit = afterFlushClip != null
                                && KeyframeCommands.HasKeyframeAt(afterFlushClip, property, PlayheadFrame);
        var autoStampedThisUserAction = !hadStampBefore && stampedByAutoEdit;

        // A toggle right after an auto-stamp at the same frame belongs to the same gesture — don't undo it.
        var recentAutoMatch = _recentAutoStamped is { } note
                            && string.Equals(note.Property, property, StringComparison.OrdinalIgnoreCase)
                            && note.Frame == PlayheadFrame
                            && Environment.TickCount64 - note.TickMs < 750;
        // Example: a note made at tick 10,000 still matches a click at 10,600 (600 < 750 ms) but
        // not one at 10,800. The keyframe must also still exist for the click to count as a
        // duplicate.
        var duplicateWithAutoStamp = recentAutoMatch && stampedByAutoEdit;
        // The note is used up by any toggle, so it can excuse at most one click.
        _recentAutoStamped = null;

        if (autoStampedThisUserAction || duplicateWithAutoStamp)
        {
            // In either auto-stamp case the click only commits the live edit and refreshes; the
            // toggle is skipped so the keyframe just made is not removed again.
            EndLiveEdit(commit: true);
            var refreshedClip = FindClip(_clipId);
            if (refreshedClip != null)
            {
                RefreshKeyframeStatus(refreshedClip);
                if (IsKeyframesSectionVisible)
                {
                    KeyframeGraph?.Refresh();
                }
            }

            return;
        }

        EditResult r;
        // During a live edit the toggle runs on the clip in place inside _live.Mutate, so it
        // becomes part of that edit before it is committed. r starts as a failure so a clip
        // missing inside the lambda still gives an error.
        if (_live.IsActive)
        {
            r = EditResult.Fail($"Clip not found: {opacityTargetId}");
            _live.Mutate(() =>
            {
                var c = FindClip(opacityTargetId);
                if (c != null)
                {
                    r = KeyframeCommands.ToggleStampInPlace(c, property, PlayheadFrame);
                }
            });
            EndLiveEdit(commit: true);
            if (!r.Ok)
            {
                statusTarget.Text = r.Error ?? "Keyframe failed";
                return;
            }
        }
        else
        {
            // Without a live edit the toggle goes through the session, and ClipEdited is raised
            // here only on this path.
            r = KeyframeCommands.ToggleStamp(_session, opacityTargetId, property, PlayheadFrame);
            if (!r.Ok)
            {
                statusTarget.Text = r.Error ?? "Keyframe failed";
                return;
            }

            ClipEdited?.Invoke(this, EventArgs.Empty);
        }

        var clip = FindClip(_clipId);
        if (clip != null)
        {
            // Set while the animatable fields are written so that handlers which check _suppress,
            // RunKeyframe among them, don't react; the finally clears it even if the refresh
            // throws.
            _suppress = true;
            try { RefreshAnimatableFields(clip, [clip], multi: false); }
            finally { _suppress = false; }

            RefreshKeyframeStatus(clip);
            if (IsKeyframesSectionVisible)
            {
                KeyframeGraph?.Refresh();
            }
        }
    }

    /// <summary>
    /// Pending numeric input is committed first so the search starts from the current keyframe
    /// data. A null result means no keyframe lies in that direction, and the playhead is left as it
    /// is; the status is refreshed either way.
    /// </summary>
    private void NavKeyframe(string property, bool previous)
    {
        if (_session == null || string.IsNullOrEmpty(_clipId))
        {
            return;
        }

        CommitPendingNumericFields(true);
        var targetId = KeyframeTargetClipId(property);
        var clip = string.IsNullOrEmpty(targetId) ? null : FindClip(targetId);
        if (clip == null)
        {
            return;
        }

        var target = previous
            ? KeyframeCommands.PreviousTimelineFrame(clip, property, PlayheadFrame)
            : KeyframeCommands.NextTimelineFrame(clip, property, PlayheadFrame);
        if (target is int frame)
        {
            SeekPlayheadRequested?.Invoke(this, frame);
        }

        var refreshed = FindClip(_clipId);
        if (refreshed != null)
        {
            RefreshKeyframeStatus(refreshed);
        }
    }

    /// <summary>
    /// Items are appended to SettingsFpsBox, not replaced. The custom box accepts whole numbers
    /// from 1 to 120, and a scrub moves 0.25 fps per pixel, so 4 px per frame rate step.
    /// </summary>
    private void WireProjectSettingsFields()
    {
        // Populate the Project tab's frame-rate dropdown from the canonical preset list,
        // plus a "Custom…" entry that reveals the free-form field. Tag is the exact fps
        // string the session expects ("23.976", "29.97", …), never the human Label.
        foreach (var preset in FrameRate.ProjectPresets)
        {
            SettingsFpsBox.Items.Add(new ComboBoxItem { Content = $"{preset.Label} fps", Tag = preset.Label });
        }

        SettingsFpsBox.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "custom" });

        SettingsCustomFpsBox.Spec = new UnitFieldSpec
        {
            Unit = " fps",
            Minimum = 1,
            Maximum = 120,
            Step = 1,
            Decimals = 0,
            UnitsPerPixel = 0.25,
            Default = 30,
        };
        // Enter, focus loss and the end of a scrub all commit; CommitCustomProjectFps returns
        // early when the rate is unchanged, so repeated commits don't reapply the settings.
        SettingsCustomFpsBox.CommitRequested += (_, _) => CommitCustomProjectFps();
        SettingsCustomFpsBox.LostFocus += (_, _) => CommitCustomProjectFps();
        SettingsCustomFpsBox.ScrubCompleted += (_, _) => CommitCustomProjectFps();
    }

    /// <summary>
    /// Ignored while RefreshProjectPanel is writing the fields, and whenever a preset rather than
    /// Custom is selected (the box is hidden then). A value of 29.6 rounds to 30. The settings are
    /// applied only if some timeline's rate is not equal to fps/1, and a successful change reloads
    /// the panel and raises ProjectSettingsChanged.
    /// </summary>
    private void CommitCustomProjectFps()
    {
        if (_projectSettingsSuppress || _session == null)
        {
            return;
        }

        if (SettingsCustomFpsBox.Visibility != Visibility.Visible)
        {
            return;
        }

        var fps = Math.Clamp((int)Math.Round(SettingsCustomFpsBox.Value), 1, 120);
        if (_session.ProjectFile.Timelines.All(t => t.Rate == new FrameRate(fps, 1)))
        {
            return;
        }

        var result = EditCommands.SetProjectSettings(_session, fps);
        if (result.Ok)
        {
            RefreshProjectPanel();
            ProjectSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RefreshProjectPanel()
    {
        // The flag covers the whole refresh, including the early return for a missing session, and
        // finally clears it on every path.
        _projectSettingsSuppress = true;
        try
        {
            if (_session == null)
            {
                ProjectNameText.Text = "—";
                ProjectPathText.Text = "—";
                ToolTipService.SetToolTip(ProjectPathTooltipHost, null);
                ProjectPathActions.Visibility = Visibility.Collapsed;
                ProjectDurationText.Text = "0:00";
                SettingsResolutionText.Text = "—";
                SettingsCustomFpsLabel.Visibility = Visibility.Collapsed;
                SettingsCustomFpsBox.Visibility = Visibility.Collapsed;
                SettingsTimecodeLabel.Visibility = SettingsTimecodeBox.Visibility = Visibility.Collapsed;
                ApplyProjectSummary(InspectorProjectSummary.Empty);
                return;
            }

            var packagePath = _session.PackagePath ?? "";
            ProjectNameText.Text = string.IsNullOrEmpty(packagePath)
                ? "Untitled Project"
                : ProjectConstants.ProjectName(packagePath);
            ProjectPathText.Text = string.IsNullOrEmpty(packagePath) ? "—" : packagePath;
            ToolTipService.SetToolTip(ProjectPathTooltipHost, string.IsNullOrEmpty(packagePath) ? null : packagePath);
            ToolTipService.SetToolTip(ProjectPathText, string.IsNullOrEmpty(packagePath) ? null : packagePath);

            var hasPath = !string.IsNullOrEmpty(packagePath);
            ProjectPathActions.Visibility = hasPath ? Visibility.Visible : Visibility.Collapsed;
            // The Reveal button is enabled only if the path exists when the panel refreshes; the
            // click handler checks again because the file can change later.
            RevealProjectPathBtn.IsEnabled = hasPath
                                             && (Directory.Exists(packagePath) || File.Exists(packagePath));
            // Resets the label in case a copy's "Copied" feedback was still showing.
            CopyProjectPathLabel.Text = "Copy";

            var timeline = _session.ActiveTimeline;
            var rate = timeline.Rate;
            // Duration is the active timeline's frame count turned into seconds. For example,
            // 5,400 frames at 30 fps is 180 s, shown as "3:00"; 3,725 s reaches an hour and is
            // shown as "1:02:05".
            var duration = TimeSpan.FromSeconds(rate.SecondsForFrames(timeline.TotalFrames));
            ProjectDurationText.Text = duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"m\:ss");
            SettingsResolutionText.Text = $"{timeline.Width} × {timeline.Height} · {rate.Label} fps";

            // A rate that matches no preset comes back as "custom", which shows the free-form fps
            // field. Its Value is set while the suppress flag is on, so the write does not commit
            // a change.
            var fpsTag = CanvasSizePresets.MatchProjectFpsTag(rate);
            SelectComboByTag(SettingsFpsBox, fpsTag);
            var customFps = fpsTag == "custom";
            SettingsCustomFpsLabel.Visibility = customFps ? Visibility.Visible : Visibility.Collapsed;
            SettingsCustomFpsBox.Visibility = customFps ? Visibility.Visible : Visibility.Collapsed;
            SettingsCustomFpsBox.Value = Math.Clamp(rate.Nominal, 1, 120);

            // The drop-frame row is shown only for rates that support it, but its combo is still
            // set from UsesDropFrame.
            SettingsTimecodeLabel.Visibility = SettingsTimecodeBox.Visibility =
                rate.SupportsDropFrame ? Visibility.Visible : Visibility.Collapsed;
            SelectComboByTag(SettingsTimecodeBox, timeline.UsesDropFrame ? "DF" : "NDF");

            var aspectTag = CanvasSizePresets.MatchAspectTag(timeline.Width, timeline.Height);
            // When the size matches no aspect or quality preset, the hidden "custom" item is shown
            // and selected.
            SettingsAspectCustomItem.Visibility = aspectTag == null ? Visibility.Visible : Visibility.Collapsed;
            SelectComboByTag(SettingsAspectBox, aspectTag ?? "custom");

            var qualityTag = CanvasSizePresets.MatchQualityTag(timeline.Width, timeline.Height);
            SettingsQualityCustomItem.Visibility = qualityTag == null ? Visibility.Visible : Visibility.Collapsed;
            SelectComboByTag(SettingsQualityBox, qualityTag ?? "custom");

            ApplyProjectSummary(InspectorProjectSummary.FromSession(_session));
        }
        finally
        {
            _projectSettingsSuppress = false;
        }
    }

    private void CopyProjectPath_Click(object sender, RoutedEventArgs e)
    {
        var path = _session?.PackagePath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        CopyPathToClipboard(path, CopyProjectPathLabel);
    }

    private void RevealProjectPath_Click(object sender, RoutedEventArgs e)
    {
        var path = _session?.PackagePath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        if (Directory.Exists(path) || File.Exists(path))
        {
            AppSession.RevealInExplorer(path);
        }
    }

    private void CopyMediaPath_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_mediaAssetPath))
        {
            return;
        }

        CopyPathToClipboard(_mediaAssetPath, CopyMediaPathLabel);
    }

    private void RevealMediaPath_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_mediaAssetPath))
        {
            return;
        }

        if (File.Exists(_mediaAssetPath) || Directory.Exists(_mediaAssetPath))
        {
            AppSession.RevealInExplorer(_mediaAssetPath);
        }
    }

    /// <summary>
    /// Puts the path on the clipboard, then shows "Copied" on the given label for 1.5 s. A one-shot
    /// DispatcherQueue timer sets it back to "Copy", and the tick handler stops its own timer.
    /// </summary>
    private void CopyPathToClipboard(string path, TextBlock feedbackLabel)
    {
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(path);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

            feedbackLabel.Text = "Copied";
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1.5);
            timer.IsRepeating = false;
            timer.Tick += (s, _) =>
            {
                s.Stop();
                feedbackLabel.Text = "Copy";
            };
            timer.Start();
        }
        catch
        {
            // Clipboard can be unavailable (no interactive desktop, sandboxed host). The
            // path is already selectable and tooltip-visible, so a silent no-op is fine.
        }
    }

    private void ApplyProjectSummary(InspectorProjectSummary summary)
    {
        ProjectTimelineCountText.Text = summary.TimelineLabel;

        var attentionTitle = summary.AttentionTitle;
        // The body falls back to ProblemLabel, and the card is hidden only when both are null; a
        // card can show with an empty title. Relink and Show buttons appear only when
        // ReportableProblemCount is above zero.
        var attentionBody = summary.AttentionBody ?? summary.ProblemLabel;
        ProjectAttentionTitle.Text = attentionTitle ?? "";
        ProjectAttentionText.Text = attentionBody ?? "";
        ProjectAttentionCard.Visibility = attentionBody == null ? Visibility.Collapsed : Visibility.Visible;
        ProjectAttentionActions.Visibility = summary.ReportableProblemCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The project-wide card passes a null asset id, and the media panel passes the selected
    /// asset's id.
    /// </summary>
    private void ProjectAttentionRelink_Click(object sender, RoutedEventArgs e) =>
        RelinkRequested?.Invoke(this, null);

    private void ProjectAttentionShowMedia_Click(object sender, RoutedEventArgs e) =>
        ShowOfflineInMediaRequested?.Invoke(this, EventArgs.Empty);

    private void RelinkMediaAsset_Click(object sender, RoutedEventArgs e) =>
        RelinkRequested?.Invoke(this, _mediaAssetId);

    /// <summary>
    /// Swaps the name label and rename button for a focused TextBox that starts with the current
    /// name fully selected. _mediaAssetRenaming marks the edit as open until EndMediaAssetRename
    /// closes it.
    /// </summary>
    private void MediaAssetRename_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_mediaAssetId))
        {
            return;
        }

        _mediaAssetRenaming = true;
        MediaAssetName.Visibility = Visibility.Collapsed;
        MediaAssetRenameBtn.Visibility = Visibility.Collapsed;
        MediaAssetRenameBox.Text = MediaAssetName.Text;
        MediaAssetRenameBox.Visibility = Visibility.Visible;
        MediaAssetRenameBox.Focus(FocusState.Programmatic);
        MediaAssetRenameBox.SelectAll();
    }

    private void MediaAssetRenameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            EndMediaAssetRename(commit: true);
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            EndMediaAssetRename(commit: false);
        }
    }

    private void MediaAssetRenameBox_LostFocus(object sender, RoutedEventArgs e) =>
        EndMediaAssetRename(commit: true);

    /// <summary>
    /// The flag is cleared first. Collapsing the focused box can raise LostFocus, which calls in
    /// here with commit: true; after Enter or Escape that second call then returns at once, so
    /// Escape is not turned into a commit.
    /// </summary>
    private void EndMediaAssetRename(bool commit)
    {
        if (!_mediaAssetRenaming)
        {
            return;
        }

        _mediaAssetRenaming = false;
        var text = MediaAssetRenameBox.Text?.Trim();
        MediaAssetRenameBox.Visibility = Visibility.Collapsed;
        MediaAssetName.Visibility = Visibility.Visible;
        MediaAssetRenameBtn.Visibility = Visibility.Visible;

        if (!commit || _session == null || string.IsNullOrEmpty(_mediaAssetId)
            || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The trimmed text is compared ordinally with the shown name; an unchanged name sends no
        // rename.
        if (string.Equals(text, MediaAssetName.Text, StringComparison.Ordinal))
        {
            return;
        }

        var result = EditCommands.RenameMediaEntry(_session, _mediaAssetId, text);
        if (result.Ok)
        {
            // On success the label is updated here and MediaLibraryChanged lets other views
            // reload.
            MediaAssetName.Text = text;
            MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void MediaAssetAddTag_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_mediaAssetId))
        {
            return;
        }

        // Shows an empty tag box in place of the Add button; the flag keeps the close path single,
        // as in the rename editor.
        _mediaAssetAddingTag = true;
        MediaAssetAddTagBtn.Visibility = Visibility.Collapsed;
        MediaAssetAddTagBox.Text = "";
        MediaAssetAddTagBox.Visibility = Visibility.Visible;
        MediaAssetAddTagBox.Focus(FocusState.Programmatic);
    }

    private void MediaAssetAddTagBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            EndMediaAssetAddTag(commit: true);
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            EndMediaAssetAddTag(commit: false);
        }
    }

    private void MediaAssetAddTagBox_LostFocus(object sender, RoutedEventArgs e) =>
        EndMediaAssetAddTag(commit: true);

    private void EndMediaAssetAddTag(bool commit)
    {
        if (!_mediaAssetAddingTag)
        {
            return;
        }

        _mediaAssetAddingTag = false;
        var raw = MediaAssetAddTagBox.Text ?? "";
        MediaAssetAddTagBox.Visibility = Visibility.Collapsed;
        MediaAssetAddTagBtn.Visibility = Visibility.Visible;

        if (!commit || _session == null || string.IsNullOrEmpty(_mediaAssetId)
            || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        // Tags may be separated by commas or semicolons; entries are trimmed and empty ones
        // dropped, so "b-roll, ; outdoor ;" gives ["b-roll", "outdoor"]. Input made only of
        // separators gives nothing and is not sent.
        var parsed = raw.Split(
            new[] { ',', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parsed.Length == 0)
        {
            return;
        }

        // The tags are applied to a one-item asset list, and MediaLibraryChanged is raised only on
        // success.
        var result = MediaLibraryCommands.AddMediaTags(_session, [_mediaAssetId], parsed);
        if (result.Ok)
        {
            MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
