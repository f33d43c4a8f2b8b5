/*
 * Finishes live scrub edits, applies one changed numeric field straight to the selected clips
 * during a scrub, and handles the flip, blend-mode and denoise controls. A live edit lives in
 * _live, and EndLiveEdit closes it and raises ClipEdited only when it commits.
 * ApplyLiveFieldsToClip changes clips in place: it writes a keyframe at the playhead when that
 * property's track is active, and otherwise sets the plain property. Flip and denoise call
 * RecordBeforeEdit first, then MarkDirty if anything changed or RollbackLastRecord if nothing did,
 * and then refresh the fields. Every event handler here returns at once while _suppress is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Dalrenor.Core.Editing;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

/// <summary>
/// The inspector panel: shows and edits the properties of the selected clips.
/// </summary>
public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// A committed keyboard entry keeps an auto-stamp made at the current playhead frame and
    /// replaces only its tick with Environment.TickCount64. A stamp made at any other frame is left
    /// exactly as it was, not cleared.
    /// </summary>
    private void Numeric_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        EndLiveEdit(commit: true); // keyboard entry also finalizes a live scrub edit
        // Refresh only the tick of an auto-stamp made at the current playhead frame.
        if (_recentAutoStamped is { } rs && rs.Frame == PlayheadFrame)
            _recentAutoStamped = (rs.Property, rs.Frame, Environment.TickCount64);
    }
    /// <summary>Finalize a live edit the moment the scrub gesture ends instead of
    /// waiting for focus to leave the widget.</summary>
    private void Numeric_ScrubCompleted(object? sender, EventArgs e)
    {
        if (_suppress) return;
        // Unlike the lost-focus path, the end of a scrub drops the recent auto-stamp entirely
        // before it commits.
        _recentAutoStamped = null;
        EndLiveEdit(commit: true);
    }
    private void Grade_ScrubCompleted(object? sender, EventArgs e)
    {
        if (_suppress) return;
        // Grade scrubs commit the live edit and leave _recentAutoStamped alone.
        EndLiveEdit(commit: true);
    }

    /// <summary>Host call: commit any pending numeric field, live edit and
    /// transition edit.</summary>
    public void EndPendingEdit()
    {
        // Pending numeric field text is committed before the live edit and the transition edit are
        // closed.
        CommitPendingNumericFields(true);
        EndLiveEdit(commit: true);
        EndTransitionEdit(commit: true);
    }

    private void EndLiveEdit(bool commit = true)
    {
        // With no live edit active this does nothing and raises no ClipEdited, so it can be called
        // more than once. Passing commit false ends the edit without raising ClipEdited.
        if (!_live.IsActive) return;
        _live.End(commit);
        if (commit) ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Scrub/drag preview: apply the changed numeric field straight to
    /// the edited clips in place. Returns whether a keyframe was written.</summary>
    private bool ApplyLiveFieldsToClip(UnitNumberField source)
    {
        // With no session or an empty selection, nothing is written and the result is false.
        if (_session == null || _clipIds.Count == 0) return false;
        double fps = _session.ActiveTimeline.Rate.FramesPerSecond;
        int frame = PlayheadFrame;
        bool wroteKeyframe = false;

        // Start is only editable with exactly one clip selected. The value is truncated and
        // floored at 0. The paired audio clip moves by the same delta, also floored at 0. For
        // example, a clip at 100 set to 90 gives a delta of -10, so a pair at 5 lands at 0. A
        // start change never writes a keyframe.
        if (source == StartBox && _clipIds.Count == 1 && !string.IsNullOrEmpty(_clipId))
        {
            var clip = FindClip(_clipId);
            if (clip != null)
            {
                int start = (int)Math.Max(0, StartBox.Value);
                if (start != clip.StartFrame)
                {
                    int delta = start - clip.StartFrame;
                    clip.StartFrame = start;
                    // the paired audio clip moves along
                    if (_pairAudioId is { } pairId && FindClip(pairId) is { } pair)
                        pair.StartFrame = Math.Max(0, pair.StartFrame + delta);
                }
            }
            return false;
        }

        if (source == ScaleBox || source == PosXBox || source == PosYBox || source == RotBox)
        {
            // Width and height are floored at 1 so the pixel-to-normalized position division below
            // cannot divide by zero.
            int width = Math.Max(1, _session.ActiveTimeline.Width);
            int height = Math.Max(1, _session.ActiveTimeline.Height);
            foreach (var id in _clipIds)
            {
                var clip = FindClip(id);
                if (clip == null) continue;
                if (source == ScaleBox)
                {
                    // The percent field becomes a factor: 150 gives 1.5, and 500 is clamped to
                    // 4.0.
                    double scale = Math.Clamp(ScaleBox.Value / 100, 0.05, 4.0);
                    if (clip.MediaType == ClipType.text)
                    {
                        var style = ReadTextStyle(clip) ?? new Core.Models.TextStyle();
                        // With an active scale track, the new scale is taken relative to the
                        // current font scale. For example, fontScale 2 and scale 3 give a ratio of
                        // 1.5, so a 200x100 base is keyed at 300x150. The base is the transform
                        // size when both sides are positive, otherwise the base fit times
                        // fontScale. In this branch the stored FontScale stays unchanged.
                        if (clip.ScaleTrack is { IsActive: true })
                        {
                            double fontScale = style.FontScale > 0 ? style.FontScale : 1;
                            double ratio = scale / fontScale;
                            var (baseW, baseH) = clip.Transform.Width > 1e-6 && clip.Transform.Height > 1e-6
                                ? (clip.Transform.Width, clip.Transform.Height)
                                : (TextBaseFit(clip, style).Width * fontScale, TextBaseFit(clip, style).Height * fontScale);
                            if (KeyframeCommands.WriteScaleSizeInPlace(clip, frame, baseW * ratio, baseH * ratio))
                                wroteKeyframe = true;
                        }
                        else
                        {
                            // Without a scale track, the new font scale is saved back into the
                            // clip's TextStyle JSON, and the size is written as the base fit times
                            // that scale.
                            var fit = TextBaseFit(clip, style);
                            style.FontScale = scale;
                            clip.TextStyle = JsonSerializer.SerializeToElement(style, JsonOptions.ForProject);
                            if (KeyframeCommands.WriteScaleSizeInPlace(clip, frame, scale * fit.Width, scale * fit.Height))
                                wroteKeyframe = true;
                        }
                    }
                    else
                    {
                        // For non-text clips the keyed size is the media fit size times the scale.
                        var fit = FitFor(clip);
                        if (KeyframeCommands.WriteScaleSizeInPlace(clip, frame, scale * fit.Width, scale * fit.Height))
                            wroteKeyframe = true;
                    }
                }
                else if (source == PosXBox || source == PosYBox)
                {
                    // Pixel positions become normalized centers: 960 on a 1920-wide timeline gives
                    // 0.5. Only the edited axis is non-null, so the other axis is left as it is.
                    double? centerX = source == PosXBox ? PosXBox.Value / width : null;
                    double? centerY = source == PosYBox ? PosYBox.Value / height : null;
                    if (clip.PositionTrack is { IsActive: true })
                    {
                        if (KeyframeCommands.WritePositionCenterInPlace(clip, frame, centerX, centerY))
                            wroteKeyframe = true;
                    }
                    else
                    {
                        // The transform is cloned so that size, rotation and flips keep their
                        // current values while only the center changes.
                        var transform = clip.Transform.Clone();
                        if (centerX is double newX) transform.CenterX = newX;
                        if (centerY is double newY) transform.CenterY = newY;
                        EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null, null, null,
                            transform, null, null, null, null, null, null, null);
                    }
                }
                else
                {
                    if (clip.RotationTrack is { IsActive: true })
                    {
                        // The box value is passed through as-is in both the keyframe and static
                        // paths.
                        if (KeyframeCommands.WriteRotationInPlace(clip, frame, RotBox.Value))
                            wroteKeyframe = true;
                    }
                    else
                    {
                        var transform = clip.Transform.Clone();
                        transform.Rotation = RotBox.Value;
                        EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null, null, null,
                            transform, null, null, null, null, null, null, null);
                    }
                }
            }
            return wroteKeyframe;
        }

        if (source == CropLBox || source == CropTBox || source == CropRBox || source == CropBBox)
        {
            // Crop percentages map to 0..1 and are clamped, so 120 becomes 1.0. Only the side
            // being edited is non-null, and the other sides keep their values.
            double? left = source == CropLBox ? Math.Clamp(CropLBox.Value / 100, 0.0, 1.0) : null;
            double? top = source == CropTBox ? Math.Clamp(CropTBox.Value / 100, 0.0, 1.0) : null;
            double? right = source == CropRBox ? Math.Clamp(CropRBox.Value / 100, 0.0, 1.0) : null;
            double? bottom = source == CropBBox ? Math.Clamp(CropBBox.Value / 100, 0.0, 1.0) : null;
            foreach (var id in _clipIds)
            {
                var clip = FindClip(id);
                if (clip == null) continue;
                if (clip.CropTrack is { IsActive: true })
                {
                    if (KeyframeCommands.WriteCropInPlace(clip, frame, left, top, right, bottom))
                        wroteKeyframe = true;
                }
                else
                {
                    var crop = clip.Crop.Clone();
                    if (left is double l) crop.Left = l;
                    if (top is double t) crop.Top = t;
                    if (right is double r) crop.Right = r;
                    if (bottom is double b) crop.Bottom = b;
                    EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null, null, null,
                        null, null, crop, null, null, null, null, null);
                }
            }
            return wroteKeyframe;
        }

        if (source == OpacityBox)
        {
            // The opacity percent maps to 0..1 and is clamped.
            double opacity = Math.Clamp(OpacityBox.Value / 100, 0.0, 1.0);
            foreach (var id in _clipIds)
            {
                var clip = FindClip(id);
                if (clip == null) continue;
                if (clip.OpacityTrack is { IsActive: true })
                {
                    if (KeyframeCommands.WriteOpacityInPlace(clip, frame, opacity))
                        wroteKeyframe = true;
                }
                else
                {
                    EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null, null, opacity,
                        null, null, null, null, null, null, null, null);
                }
            }
            return wroteKeyframe;
        }

        if (source == VolumeDbBox)
        {
            // When the selection has a paired audio clip, volume goes to that audio clip instead
            // of the selected clips.
            var targets = _pairAudioId is { } audioId ? new List<string> { audioId } : _clipIds;
            foreach (var id in targets)
            {
                var clip = FindClip(id);
                if (clip == null) continue;
                // A volume keyframe is written only if LiveVolumeKfDb finds a keyframed volume at
                // this frame. Otherwise the dB value is turned into a linear gain and stored as
                // the static volume.
                if (KeyframeCommands.LiveVolumeKfDb(clip, frame).HasValue)
                {
                    if (KeyframeCommands.WriteVolumeDbInPlace(clip, frame, VolumeDbBox.Value))
                        wroteKeyframe = true;
                }
                else
                {
                    EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null,
                        VolumeScale.LinearFromDb(VolumeDbBox.Value), null,
                        null, null, null, null, null, null, null, null);
                }
            }
            return wroteKeyframe;
        }

        if (source == VideoFadeInBox || source == VideoFadeOutBox)
        {
            // Fade seconds become frames, rounding halves away from zero: 0.5 s at 25 fps is 12.5,
            // which becomes 13. One TransitionIndex is built per call and shared by all clips.
            // Only clips with a video tab get the fade.
            int fadeFrames = (int)Math.Round(Math.Max(0, source.Value) * fps, MidpointRounding.AwayFromZero);
            var edge = source == VideoFadeInBox ? FadeEdge.In : FadeEdge.Out;
            var transitions = new TransitionIndex(_session.ActiveTimeline);
            foreach (var id in _clipIds)
            {
                var clip = FindClip(id);
                if (clip != null && InspectorClipTabs.HasVideoTab(clip.MediaType))
                    FadeCommands.ApplyEdge(transitions, clip, edge, fadeFrames);
            }
            return false;
        }

        // Only the field that matches source becomes non-null. Duration needs a single selection
        // and is floored at 1 frame. Speed is clamped to 0.25..4. Audio fades use Math.Round's
        // default midpoint handling, so 0.5 s at 25 fps gives 12.
        int? duration = source == DurationBox && _clipIds.Count == 1 ? (int)Math.Max(1, DurationBox.Value) : null;
        double? speed = source == SpeedBox ? Math.Clamp(SpeedBox.Value, 0.25, 4.0) : null;
        int? fadeIn = source == FadeInBox ? (int)Math.Round(Math.Max(0, FadeInBox.Value) * fps) : null;
        int? fadeOut = source == FadeOutBox ? (int)Math.Round(Math.Max(0, FadeOutBox.Value) * fps) : null;
        bool isFade = source == FadeInBox || source == FadeOutBox;
        var pairAudio = _pairAudioId;
        // With a paired audio clip, audio fades go only to the pair. A duration change goes to the
        // primary clip and the pair together; a duration only exists with one clip selected, so
        // _clipId is set. Everything else goes to the selection.
        List<string> ids = pairAudio == null ? _clipIds
            : isFade ? new List<string> { pairAudio }
            : duration.HasValue ? new List<string> { _clipId!, pairAudio }
            : _clipIds;
        EditCommands.ApplyClipPropertiesInPlace(_session, ids, duration, null, null, speed, null, null,
            null, null, null, fadeIn, fadeOut, null, null, null);
        return false;
    }

    private void RefreshFieldsPreservingSelection()
    {
        // With several clips selected, the fields are refilled from the primary clip through
        // FillClipFields instead of ShowClip. With one clip, ShowClip reloads it. With no primary
        // id, nothing is refreshed.
        if (_clipIds.Count > 1 && _clipId != null && FindClip(_clipId) is { } clip)
        {
            FillClipFields(clip, true);
            return;
        }
        if (!string.IsNullOrEmpty(_clipId)) ShowClip(_clipId);
    }

    private void Flip_Click(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session == null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);
        // One record covers the whole loop, so flipping several clips is a single undo step, and
        // it is rolled back if no clip changed.
        _session.RecordBeforeEdit();
        bool flipH = FlipHBtn.IsChecked == true;
        bool flipV = FlipVBtn.IsChecked == true;
        bool changed = false;
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip == null) continue;
            // Both flip flags come from the two toggle buttons, so every selected clip gets both
            // button states, not just the flag that was toggled. Only size, center, rotation and
            // the two flips are set on the new transform.
            var transform = new Core.Models.Transform
            {
                Width = clip.Transform.Width,
                Height = clip.Transform.Height,
                CenterX = clip.Transform.CenterX,
                CenterY = clip.Transform.CenterY,
                Rotation = clip.Transform.Rotation,
                FlipHorizontal = flipH,
                FlipVertical = flipV,
            };
            var result = EditCommands.ApplyClipPropertiesInPlace(_session, [id], null, null, null, null, null, null,
                transform, null, null, null, null, null, null, null);
            // The change counts if at least one clip's apply reports Ok.
            if (result.Ok) changed = true;
        }
        if (changed)
        {
            _session.MarkDirty();
            ClipEdited?.Invoke(this, EventArgs.Empty);
        }
        else _session.RollbackLastRecord();
        RefreshFieldsPreservingSelection();
    }

    private void BlendMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || _session == null || _clipIds.Count == 0) return;
        // A cleared selection (index -1) and items without a string Tag are ignored.
        if (BlendModeBox.SelectedIndex < 0) return;
        if (BlendModeBox.SelectedItem is not ComboBoxItem { Tag: string mode }) return;
        EndLiveEdit(commit: true);
        // The blend mode is set on the whole selection in one SetClipProperties call, and
        // ClipEdited is raised only if it succeeds.
        var result = EditCommands.SetClipProperties(_session, _clipIds, null, null, null, null, null, null,
            null, mode, null, null, null, null, null, null);
        if (result.Ok) ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private void Denoise_Toggled(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session == null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);
        _session.RecordBeforeEdit();
        bool changed = false;
        // As with volume, a paired audio clip takes the denoise change instead of the selection.
        var targets = _pairAudioId is { } audioId ? new[] { audioId } : _clipIds.ToArray();
        foreach (var id in targets)
        {
            var clip = FindClip(id);
            if (clip == null) continue;
            // If the clip has no effects list, a new one is assigned to the clip only when a
            // denoise effect is actually added.
            var effects = clip.Effects ?? new List<Effect>();
            var denoise = effects.FirstOrDefault(x => x.Type == "audio.denoise");
            // Turning the switch on adds one enabled denoise effect with amount 0.6, or re-enables
            // an existing one, so no duplicate is created. Turning it off only disables the effect
            // and never removes it.
            if (DenoiseSwitch.IsOn)
            {
                if (denoise == null)
                {
                    effects.Add(new Effect
                    {
                        Id = Timeline.NewId(),
                        Type = "audio.denoise",
                        Enabled = true,
                        Params = new Dictionary<string, EffectParam>
                        {
                            ["amount"] = new EffectParam { Value = 0.6 },
                        },
                    });
                    clip.Effects = effects;
                    changed = true;
                }
                else if (!denoise.Enabled)
                {
                    denoise.Enabled = true;
                    changed = true;
                }
            }
            else if (denoise is { Enabled: true })
            {
                denoise.Enabled = false;
                changed = true;
            }
        }
        // Clips whose denoise state already matched the switch count as unchanged. If every clip
        // matched, the recorded undo step is rolled back.
        if (changed)
        {
            _session.MarkDirty();
            ClipEdited?.Invoke(this, EventArgs.Empty);
        }
        else _session.RollbackLastRecord();
        RefreshFieldsPreservingSelection();
    }
}
