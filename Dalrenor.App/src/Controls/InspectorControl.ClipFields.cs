/*
 * Fills the clip section of the inspector from the current selection and keeps parts of it current
 * as the playhead moves or the keyframe graph changes. FillClipFields does the full refill: it
 * resolves the selected clips, then binds each box to the focused clip's value plus the list of
 * clips used to spot differing values. It hands animatable fields to RefreshAnimatableFields and
 * other sections to their own loaders. RefreshLiveTransformReadout and KeyframeGraph_Edited rebind
 * smaller subsets. They share _clipId, _clipIds, _pairAudioId, _session and the _suppress flag,
 * which is raised around bindings.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.UI;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Session;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// The focused clip supplies the shown values, while multi decides whether the whole selection
    /// is gathered for mixed-value checks and whether single-clip controls are disabled or hidden.
    /// </summary>
    private void FillClipFields(Clip clip, bool multi)
    {
        // Raised before any control is written, so RefreshLiveTransformReadout returns early until
        // the flag is cleared at the end.
        _suppress = true;
        // In multi mode, ids that FindClip cannot resolve are dropped, because OfType<Clip>
        // filters out the nulls.
        var clips = multi
            ? _clipIds.Select(FindClip).OfType<Clip>().ToList()
            : [clip];
        // If no id resolves, the focused clip is used, so the later All/Any checks and bindings
        // always have at least one clip.
        if (clips.Count == 0) clips = [clip];
        // Enabled state is judged on EnabledTargetClipIds rather than the selection, falling back
        // to the selection when that yields no clips.
        var targeted = EnabledTargetClipIds().Select(FindClip).OfType<Clip>().ToList();
        if (targeted.Count == 0) targeted = clips;
        bool allEnabled = targeted.All(c => c.Enabled);
        bool anyEnabled = targeted.Any(c => c.Enabled);
        bool mixedEnabled = anyEnabled && !allEnabled;
        ClipTitle.Text = multi ? $"{_clipIds.Count} clips" : ClipPresentation.Title(clip, _session?.Manifest);
        // Example: with two of three targets enabled, anyEnabled is true and allEnabled is false,
        // giving " · partially disabled". With none enabled the suffix is " · disabled".
        string disabledSuffix = !anyEnabled ? " · disabled" : mixedEnabled ? " · partially disabled" : "";
        ClipTypeLabel.Text = (multi
            ? $"batch · focused {clip.MediaType}"
            : _pairAudioId is null
                ? $"{clip.MediaType}"
                : $"{clip.MediaType} · A/V linked") + disabledSuffix;
        ToolTipService.SetToolTip(ClipTypeLabel, $"Clip id {clip.Id}");
        ClipEnabledSwitch.IsOn = clip.Enabled;
        // Reset is offered whenever at least one targeted clip is disabled.
        ClipEnabledRow.CanReset = !allEnabled;
        ToolTipService.SetToolTip(
            ClipEnabledSwitch,
            mixedEnabled
                ? "Enabled state differs across the selection. Toggle to apply to all (Shift+E)."
                : "Enable or disable clip (Shift+E)");
        // Start and duration are only editable for a single clip.
        StartBox.IsEnabled = !multi;
        DurationBox.IsEnabled = !multi;
        // Keyframe controls are hidden while several clips are selected.
        foreach (var kfBtn in new[] { OpacityKfStampBtn, ScaleKfStampBtn, PositionKfStampBtn,
            RotationKfStampBtn, CropKfStampBtn })
            kfBtn.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        OpacityKfRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        ScaleKfRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        PositionKfRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        RotationKfRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        CropKfRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        KeyframeLaneHost.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        // Without a session the canvas is taken as 1920×1080, and Math.Max keeps each side at
        // least 1.
        var canvasW = Math.Max(1, _session?.ActiveTimeline.Width ?? 1920);
        var canvasH = Math.Max(1, _session?.ActiveTimeline.Height ?? 1080);
        // The reset default for position is the canvas centre, e.g. 1920 wide gives 960. This is a
        // copy of CenterSpec with only Default replaced.
        PosXBox.Spec = CenterSpec with { Default = Math.Round(canvasW / 2.0) };
        PosYBox.Spec = CenterSpec with { Default = Math.Round(canvasH / 2.0) };
        // --- timing (frames) ---
        BindNumeric(StartBox, clip.StartFrame, clips, c => c.StartFrame);
        BindNumeric(DurationBox, clip.DurationFrames, clips, c => c.DurationFrames);
        // --- animatable fields ---
        RefreshAnimatableFields(clip, clips, multi);
        // --- speed, flip, blend ---
        BindNumeric(SpeedBox, clip.Speed, clips, c => c.Speed);
        FlipHBtn.IsChecked = clip.Transform.FlipHorizontal;
        FlipVBtn.IsChecked = clip.Transform.FlipVertical;
        var blendValues = clips
            .Select(c => BlendModes.ResolveNullable(c.BlendMode))
            .ToList();
        // With several clips whose resolved blend modes differ (ignoring case), index -1 leaves
        // the box with no selection. Otherwise the focused clip's raw BlendMode is selected.
        if (clips.Count > 1 &&
            !MixedValue.TryShared(
                blendValues,
                StringComparer.OrdinalIgnoreCase,
                out _))
        {
            BlendModeBox.SelectedIndex = -1;
        }
        else
        {
            SelectBlend(clip.BlendMode);
        }
        // --- timeline-scoped fields: frame-first ---
        var activeTimeline = _session?.ActiveTimeline;
        // Falls back to 30/1 and non-drop-frame when there is no active timeline.
        var rate = activeTimeline?.Rate ?? new FrameRate(30, 1);
        bool dropFrame = activeTimeline?.UsesDropFrame ?? false;
        TimingTimecodeText.Text = multi
            ? ""
            : TimelineGeometry.FormatTimecodeFull(clip.StartFrame, rate.Nominal, dropFrame)
                + " → "
                + TimelineGeometry.FormatTimecodeFull(clip.EndFrame, rate.Nominal, dropFrame);
        // Audio card follows pair companion so fades edit linked audio/video together.
        var audioTarget = _pairAudioId is null ? clip : (FindClip(_pairAudioId) ?? clip);
        // In single mode the audio fade boxes read only the linked audio companion, or the clip
        // itself when none resolves.
        var fadeTargets = multi ? clips : [audioTarget];
        // Fades are stored as frame counts and shown as seconds at the timeline rate.
        BindNumeric(FadeInBox, rate.SecondsForFrames(audioTarget.FadeInFrames), fadeTargets, c => rate.SecondsForFrames(c.FadeInFrames));
        BindNumeric(FadeOutBox, rate.SecondsForFrames(audioTarget.FadeOutFrames), fadeTargets, c => rate.SecondsForFrames(c.FadeOutFrames));
        // Video fades target the non-audio clips of the selection.
        var videoClips = clips.Where(c => c.MediaType != ClipType.audio).ToList();
        // A selection made only of audio clips still binds the video fade boxes to the focused
        // clip.
        if (videoClips.Count == 0) videoClips = [clip];
        BindNumeric(VideoFadeInBox, rate.SecondsForFrames(clip.FadeInFrames), videoClips, c => rate.SecondsForFrames(c.FadeInFrames));
        BindNumeric(VideoFadeOutBox, rate.SecondsForFrames(clip.FadeOutFrames), videoClips, c => rate.SecondsForFrames(c.FadeOutFrames));
        // Off when Effects is null, because the comparison with true turns a null result into
        // false.
        DenoiseSwitch.IsOn = audioTarget.Effects?.Any(e => e.Type == "audio.denoise" && e.Enabled) == true;
        // --- text ---
        LoadTextFields(clip, clips);
        // --- Lottie ---
        LoadLottieFields(clip, multi);
        // --- grade ---
        LoadGradeFields(clip, clips);
        // --- effects ---
        PopulateEffects(clip, multi);
        LoadMulticamFields(clip);
        // Tabs are rebuilt for the focused clip before their visibility is applied.
        RebuildAvailableTabs(clip);
        ApplyTabVisibility();
        RefreshKeyframeStatus(clip);
        // The keyframe graph binds only a single clip.
        if (!multi)
            KeyframeGraph?.Bind(_session, clip.Id, PlayheadFrame, _pairAudioId);
        else
            KeyframeGraph?.Bind(null, null, PlayheadFrame, null);
        _suppress = false;
    }

    /// <summary>
    /// Every value is sampled at PlayheadFrame. Opacity and crop are shown as percentages (×100),
    /// and position as a normalized centre times canvas pixels, e.g. CenterX 0.25 on a 1920-wide
    /// canvas shows 480.
    /// </summary>
    private void RefreshAnimatableFields(
        Clip clip,
        IReadOnlyList<Clip> clips,
        bool multi)
    {
        var frame = PlayheadFrame;
        var canvasW = Math.Max(1, _session?.ActiveTimeline.Width ?? 1920);
        var canvasH = Math.Max(1, _session?.ActiveTimeline.Height ?? 1080);
        BindNumeric(OpacityBox, clip.RawOpacityAt(frame) * 100, clips, c => c.RawOpacityAt(frame) * 100);
        BindNumeric(ScaleBox, ScalePercentAt(clip, frame), clips, c => ScalePercentAt(c, frame));
        var t = clip.TransformAt(frame);
        BindNumeric(PosXBox, t.CenterX * canvasW, clips, c => c.TransformAt(frame).CenterX * canvasW);
        BindNumeric(PosYBox, t.CenterY * canvasH, clips, c => c.TransformAt(frame).CenterY * canvasH);
        BindNumeric(RotBox, clip.RotationAt(frame), clips, c => c.RotationAt(frame));
        Crop cr = clip.CropAt(frame);
        BindNumeric(CropLBox, cr.Left * 100, clips, c => c.CropAt(frame).Left * 100);
        BindNumeric(CropTBox, cr.Top * 100, clips, c => c.CropAt(frame).Top * 100);
        BindNumeric(CropRBox, cr.Right * 100, clips, c => c.CropAt(frame).Right * 100);
        BindNumeric(CropBBox, cr.Bottom * 100, clips, c => c.CropAt(frame).Bottom * 100);
        // Volume edits the linked audio companion when present; multi edits
        // the whole selection.
        var volumeTarget = _pairAudioId is null ? clip : (FindClip(_pairAudioId) ?? clip);
        // The linked audio companion is used only in single mode. In multi mode every selected
        // clip is a volume target.
        var volumeTargets = multi ? clips : [volumeTarget];
        // A live volume keyframe value in dB takes precedence; otherwise the clip's base Volume is
        // shown converted to dB.
        BindNumeric(VolumeDbBox, KeyframeCommands.LiveVolumeKfDb(volumeTarget, frame) ?? VolumeScale.DbFromLinear(volumeTarget.Volume), volumeTargets, c => KeyframeCommands.LiveVolumeKfDb(c, frame) ?? VolumeScale.DbFromLinear(c.Volume));
        // Runs after VolumeDbBox is bound, since it reads the box's IsMixed state from that
        // binding.
        UpdateVolumeLinearLabel(volumeTarget, VolumeDbBox.IsMixed, frame);
    }

    /// <summary>
    /// Refreshes the scale, position and rotation readout for the given clip
    /// without a full refill of the inspector.
    /// </summary>
    public void RefreshLiveTransformReadout(string clipId)
    {
        // Nothing is done during another binding, without a session, or without a focused
        // selection.
        if (_suppress || _session is null || string.IsNullOrEmpty(_clipId) || _clipIds.Count == 0) return;
        // Only updates for the focused clip or a clip in the selection.
        if (!string.Equals(_clipId, clipId, StringComparison.Ordinal) && !_clipIds.Contains(clipId)) return;
        var clip = FindClip(_clipId);
        if (clip is null) return;
        var multi = _clipIds.Count > 1;
        var clips = multi
            ? _clipIds.Select(FindClip).OfType<Clip>().ToList()
            : [clip];
        if (clips.Count == 0) clips = [clip];
        var frame = PlayheadFrame;
        // No size fallback is needed here because the session was checked above.
        var canvasW = Math.Max(1, _session.ActiveTimeline.Width);
        var canvasH = Math.Max(1, _session.ActiveTimeline.Height);
        var t = clip.TransformAt(frame);
        // The try/finally clears the flag even if a binding throws.
        _suppress = true;
        try
        {
            BindNumeric(ScaleBox, ScalePercentAt(clip, frame), clips, c => ScalePercentAt(c, frame));
            BindNumeric(PosXBox, t.CenterX * canvasW, clips, c => c.TransformAt(frame).CenterX * canvasW);
            BindNumeric(PosYBox, t.CenterY * canvasH, clips, c => c.TransformAt(frame).CenterY * canvasH);
            BindNumeric(RotBox, clip.RotationAt(frame), clips, c => c.RotationAt(frame));
        }
        finally { _suppress = false; }
        // Keyframe status and the graph are only tied to a single clip, so multi mode stops here.
        if (multi) return;
        // Keyframe status and the graph are refreshed only when a position, scale or rotation
        // track is active.
        if (clip.PositionTrack is { IsActive: true } ||
            clip.ScaleTrack is { IsActive: true } ||
            clip.RotationTrack is { IsActive: true })
        {
            RefreshKeyframeStatus(clip);
            KeyframeGraph?.Refresh();
        }
    }

    /// <summary>Routes to the transform readout.</summary>
    public void RefreshLivePositionReadout(string clipId) => RefreshLiveTransformReadout(clipId);

    /// <summary>
    /// A shared value is needed for the label, so a mixed selection shows a dash.
    /// </summary>
    private void UpdateVolumeLinearLabel(Clip levels, bool isMixed, int frame)
    {
        if (isMixed)
        {
            VolumeLinearLabel.Text = "Linear: —";
            return;
        }
        if (KeyframeCommands.LiveVolumeKfDb(levels, frame) is { } db)
        {
            // The keyframed dB acts as a factor on the base Volume. For example, a base of 0.8 and
            // a factor of 0.5 gives 0.4, printed with up to three decimals.
            var linked = levels.Volume * VolumeScale.LinearFromDb(db);
            VolumeLinearLabel.Text = VolumeScale.IsMuted(linked)
                ? "Linear: 0 (\u2212\u221E dB \u00B7 keyframed)"
                : $"Linear: {linked:0.###} (keyframed)";
            return;
        }
        // Without a live volume keyframe the base Volume is shown directly, or 0 with −∞ dB when
        // it counts as muted.
        VolumeLinearLabel.Text = VolumeScale.IsMuted(levels.Volume)
            ? "Linear: 0 (\u2212\u221E dB)"
            : $"Linear: {levels.Volume:0.###}";
    }

    private void KeyframeGraph_Edited(object? sender, EventArgs e)
    {
        // Listeners hear of the edit before the inspector rebinds the focused clip's animatable
        // fields as a single clip.
        ClipEdited?.Invoke(this, EventArgs.Empty);
        if (!string.IsNullOrEmpty(_clipId) && FindClip(_clipId) is { } clip) { _suppress = true; try { RefreshAnimatableFields(clip, [clip], multi: false); } finally { _suppress = false; } RefreshKeyframeStatus(clip); }
    }

    /// <summary>
    /// The graph's seek frame is passed on unchanged as a playhead request.
    /// </summary>
    private void KeyframeGraph_Seek(object? sender, int frame)
        => SeekPlayheadRequested?.Invoke(this, frame);
}
