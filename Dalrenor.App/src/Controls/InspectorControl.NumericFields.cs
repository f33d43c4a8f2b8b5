/*
 * Connects the inspector's numeric, grade and text fields to their handlers and turns changes in
 * clip-property boxes into live edits on the selected clips. A value change opens a live edit on
 * the session if none is active. It applies the fields inside that edit, checks whether a keyframe
 * newly appeared at the playhead, updates the volume label and keyframe views, and raises
 * ClipPreviewing. Commit requests, resets and CommitPendingNumericFields close the edit again. The
 * handlers share _suppress, _session, _clipIds, _live and _recentAutoStamped, and each one does
 * nothing while _suppress is set.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

/// <summary>
/// <c>Inspector</c> — sibling of <c>ExpressionRuleEditor</c> and <c>PublishDefaultsPanel</c>:
/// form state in arg → intents out. Layout lives in <c>InspectorControl.xaml</c>;
/// this file wires fields to transforms.
///
/// Manual numeric edits are kept isolated from <see cref="CommandHistory"/> while a drag/scrub or
/// keyboard edit is in flight via <see cref="InspectorLiveEdit"/>; committed clip property transforms
/// issue <see cref="ClipEdited"/> exactly once per gesture (e.g. on pointer release or Enter).
/// </summary>
public sealed partial class InspectorControl
{
    /// <summary>
    /// Every subscription here uses +=, so running this method a second time would attach each
    /// handler twice and invoke it twice per event.
    /// </summary>
    private void WireFieldEvents()
    {
        // Cross-unit live edits (e.g. scrubbing dB also writes Volume linear) extend the same
        // isolated edit window as in-unit UnitNumber ValueChanged — keyframe stamping deferred.
        StartBox.ValueChanged += Numeric_ValueChanged;
        DurationBox.ValueChanged += Numeric_ValueChanged;
        OpacityBox.ValueChanged += Numeric_ValueChanged;
        ScaleBox.ValueChanged += Numeric_ValueChanged;
        PosXBox.ValueChanged += Numeric_ValueChanged;
        PosYBox.ValueChanged += Numeric_ValueChanged;
        RotBox.ValueChanged += Numeric_ValueChanged;
        SpeedBox.ValueChanged += Numeric_ValueChanged;
        CropLBox.ValueChanged += Numeric_ValueChanged;
        CropTBox.ValueChanged += Numeric_ValueChanged;
        CropRBox.ValueChanged += Numeric_ValueChanged;
        CropBBox.ValueChanged += Numeric_ValueChanged;
        VolumeDbBox.ValueChanged += Numeric_ValueChanged;
        FadeInBox.ValueChanged += Numeric_ValueChanged;
        FadeOutBox.ValueChanged += Numeric_ValueChanged;
        VideoFadeInBox.ValueChanged += Numeric_ValueChanged;
        VideoFadeOutBox.ValueChanged += Numeric_ValueChanged;
        // Grade boxes go to their own Grade_* handlers rather than Numeric_ValueChanged, so they
        // never enter the keyframe and volume logic below.
        GradeExposureBox.ValueChanged += Grade_ValueChanged;
        GradeContrastBox.ValueChanged += Grade_ValueChanged;
        GradeSaturationBox.ValueChanged += Grade_ValueChanged;
        GradeTemperatureBox.ValueChanged += Grade_ValueChanged;
        GradeTintBox.ValueChanged += Grade_ValueChanged;
        GradeHighlightsBox.ValueChanged += Grade_ValueChanged;
        GradeShadowsBox.ValueChanged += Grade_ValueChanged;
        GradeBlacksBox.ValueChanged += Grade_ValueChanged;
        GradeWhitesBox.ValueChanged += Grade_ValueChanged;
        GradeVibranceBox.ValueChanged += Grade_ValueChanged;
        GradeLiftMBox.ValueChanged += Grade_ValueChanged;
        GradeGammaMBox.ValueChanged += Grade_ValueChanged;
        GradeGainMBox.ValueChanged += Grade_ValueChanged;
        GradeLutIntensityBox.ValueChanged += Grade_ValueChanged;
        // ScrubCompleted marks the end of a drag gesture; clip-property boxes and grade boxes
        // again use separate handlers.
        StartBox.ScrubCompleted += Numeric_ScrubCompleted;
        DurationBox.ScrubCompleted += Numeric_ScrubCompleted;
        OpacityBox.ScrubCompleted += Numeric_ScrubCompleted;
        ScaleBox.ScrubCompleted += Numeric_ScrubCompleted;
        PosXBox.ScrubCompleted += Numeric_ScrubCompleted;
        PosYBox.ScrubCompleted += Numeric_ScrubCompleted;
        RotBox.ScrubCompleted += Numeric_ScrubCompleted;
        SpeedBox.ScrubCompleted += Numeric_ScrubCompleted;
        CropLBox.ScrubCompleted += Numeric_ScrubCompleted;
        CropTBox.ScrubCompleted += Numeric_ScrubCompleted;
        CropRBox.ScrubCompleted += Numeric_ScrubCompleted;
        CropBBox.ScrubCompleted += Numeric_ScrubCompleted;
        VolumeDbBox.ScrubCompleted += Numeric_ScrubCompleted;
        FadeInBox.ScrubCompleted += Numeric_ScrubCompleted;
        FadeOutBox.ScrubCompleted += Numeric_ScrubCompleted;
        VideoFadeInBox.ScrubCompleted += Numeric_ScrubCompleted;
        VideoFadeOutBox.ScrubCompleted += Numeric_ScrubCompleted;
        GradeExposureBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeContrastBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeSaturationBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeTemperatureBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeTintBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeHighlightsBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeShadowsBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeBlacksBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeWhitesBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeVibranceBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeLiftMBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeGammaMBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeGainMBox.ScrubCompleted += Grade_ScrubCompleted;
        GradeLutIntensityBox.ScrubCompleted += Grade_ScrubCompleted;
        // The per-word text animation box ends scrubs through the numeric handler, but its value
        // changes go to the text patch path instead of the clip live edit.
        TextAnimPerWordBox.ScrubCompleted += Numeric_ScrubCompleted;
        TextAnimPerWordBox.ValueChanged += TextFields_ValueChanged;
        // Clip-property boxes have two distinct end-of-edit handlers: Numeric_LostFocus for focus
        // loss and Numeric_CommitRequested for an explicit commit.
        StartBox.LostFocus += Numeric_LostFocus;
        StartBox.CommitRequested += Numeric_CommitRequested;
        DurationBox.LostFocus += Numeric_LostFocus;
        DurationBox.CommitRequested += Numeric_CommitRequested;
        OpacityBox.LostFocus += Numeric_LostFocus;
        OpacityBox.CommitRequested += Numeric_CommitRequested;
        ScaleBox.LostFocus += Numeric_LostFocus;
        ScaleBox.CommitRequested += Numeric_CommitRequested;
        PosXBox.LostFocus += Numeric_LostFocus;
        PosXBox.CommitRequested += Numeric_CommitRequested;
        PosYBox.LostFocus += Numeric_LostFocus;
        PosYBox.CommitRequested += Numeric_CommitRequested;
        RotBox.LostFocus += Numeric_LostFocus;
        RotBox.CommitRequested += Numeric_CommitRequested;
        SpeedBox.LostFocus += Numeric_LostFocus;
        SpeedBox.CommitRequested += Numeric_CommitRequested;
        CropLBox.LostFocus += Numeric_LostFocus;
        CropLBox.CommitRequested += Numeric_CommitRequested;
        CropTBox.LostFocus += Numeric_LostFocus;
        CropTBox.CommitRequested += Numeric_CommitRequested;
        CropRBox.LostFocus += Numeric_LostFocus;
        CropRBox.CommitRequested += Numeric_CommitRequested;
        CropBBox.LostFocus += Numeric_LostFocus;
        CropBBox.CommitRequested += Numeric_CommitRequested;
        VolumeDbBox.LostFocus += Numeric_LostFocus;
        VolumeDbBox.CommitRequested += Numeric_CommitRequested;
        FadeInBox.LostFocus += Numeric_LostFocus;
        FadeInBox.CommitRequested += Numeric_CommitRequested;
        FadeOutBox.LostFocus += Numeric_LostFocus;
        FadeOutBox.CommitRequested += Numeric_CommitRequested;
        VideoFadeInBox.LostFocus += Numeric_LostFocus;
        VideoFadeInBox.CommitRequested += Numeric_CommitRequested;
        VideoFadeOutBox.LostFocus += Numeric_LostFocus;
        VideoFadeOutBox.CommitRequested += Numeric_CommitRequested;
        // Grade boxes route both focus loss and explicit commit to Grade_LostFocus, so the two
        // events are handled the same way.
        GradeExposureBox.LostFocus += Grade_LostFocus;
        GradeExposureBox.CommitRequested += Grade_LostFocus;
        GradeContrastBox.LostFocus += Grade_LostFocus;
        GradeContrastBox.CommitRequested += Grade_LostFocus;
        GradeSaturationBox.LostFocus += Grade_LostFocus;
        GradeSaturationBox.CommitRequested += Grade_LostFocus;
        GradeTemperatureBox.LostFocus += Grade_LostFocus;
        GradeTemperatureBox.CommitRequested += Grade_LostFocus;
        GradeTintBox.LostFocus += Grade_LostFocus;
        GradeTintBox.CommitRequested += Grade_LostFocus;
        GradeHighlightsBox.LostFocus += Grade_LostFocus;
        GradeHighlightsBox.CommitRequested += Grade_LostFocus;
        GradeShadowsBox.LostFocus += Grade_LostFocus;
        GradeShadowsBox.CommitRequested += Grade_LostFocus;
        GradeBlacksBox.LostFocus += Grade_LostFocus;
        GradeBlacksBox.CommitRequested += Grade_LostFocus;
        GradeWhitesBox.LostFocus += Grade_LostFocus;
        GradeWhitesBox.CommitRequested += Grade_LostFocus;
        GradeVibranceBox.LostFocus += Grade_LostFocus;
        GradeVibranceBox.CommitRequested += Grade_LostFocus;
        GradeLiftMBox.LostFocus += Grade_LostFocus;
        GradeLiftMBox.CommitRequested += Grade_LostFocus;
        GradeGammaMBox.LostFocus += Grade_LostFocus;
        GradeGammaMBox.CommitRequested += Grade_LostFocus;
        GradeGainMBox.LostFocus += Grade_LostFocus;
        GradeGainMBox.CommitRequested += Grade_LostFocus;
        GradeLutIntensityBox.LostFocus += Grade_LostFocus;
        GradeLutIntensityBox.CommitRequested += Grade_LostFocus;
        // The per-word box uses TextFields_LostFocus for both focus loss and explicit commit, in
        // the same way as the grade boxes.
        TextAnimPerWordBox.LostFocus += TextFields_LostFocus;
        TextAnimPerWordBox.CommitRequested += TextFields_LostFocus;

        // Each reset puts the box back to its default and then calls EndLiveEdit(true), so a reset
        // closes the edit window immediately instead of waiting for focus loss or Enter.
        StartRow.ResetRequested += (_, _) => { StartBox.ResetToDefault(); EndLiveEdit(true); };
        OpacityRow.ResetRequested += (_, _) => { OpacityBox.ResetToDefault(); EndLiveEdit(true); };
        ScaleRow.ResetRequested += (_, _) => { ScaleBox.ResetToDefault(); EndLiveEdit(true); };
        PosXRow.ResetRequested += (_, _) => { PosXBox.ResetToDefault(); EndLiveEdit(true); };
        PosYRow.ResetRequested += (_, _) => { PosYBox.ResetToDefault(); EndLiveEdit(true); };
        RotationRow.ResetRequested += (_, _) => { RotBox.ResetToDefault(); EndLiveEdit(true); };
        SpeedRow.ResetRequested += (_, _) => { SpeedBox.ResetToDefault(); EndLiveEdit(true); };
        CropLRow.ResetRequested += (_, _) => { CropLBox.ResetToDefault(); EndLiveEdit(true); };
        CropTRow.ResetRequested += (_, _) => { CropTBox.ResetToDefault(); EndLiveEdit(true); };
        CropRRow.ResetRequested += (_, _) => { CropRBox.ResetToDefault(); EndLiveEdit(true); };
        CropBRow.ResetRequested += (_, _) => { CropBBox.ResetToDefault(); EndLiveEdit(true); };
        VolumeDbRow.ResetRequested += (_, _) => { VolumeDbBox.ResetToDefault(); EndLiveEdit(true); };
        FadeInRow.ResetRequested += (_, _) => { FadeInBox.ResetToDefault(); EndLiveEdit(true); };
        FadeOutRow.ResetRequested += (_, _) => { FadeOutBox.ResetToDefault(); EndLiveEdit(true); };
        VideoFadeInRow.ResetRequested += (_, _) => { VideoFadeInBox.ResetToDefault(); EndLiveEdit(true); };
        VideoFadeOutRow.ResetRequested += (_, _) => { VideoFadeOutBox.ResetToDefault(); EndLiveEdit(true); };
        // No EndLiveEdit call follows this reset, because the per-word box is handled by the text
        // patch handlers and not by the clip live edit.
        TextAnimPerWordRow.ResetRequested += (_, _) => TextAnimPerWordBox.ResetToDefault();
        GradeExposureRow.ResetRequested += (_, _) => { GradeExposureBox.ResetToDefault(); EndLiveEdit(true); };
        GradeContrastRow.ResetRequested += (_, _) => { GradeContrastBox.ResetToDefault(); EndLiveEdit(true); };
        GradeSaturationRow.ResetRequested += (_, _) => { GradeSaturationBox.ResetToDefault(); EndLiveEdit(true); };
        GradeTemperatureRow.ResetRequested += (_, _) => { GradeTemperatureBox.ResetToDefault(); EndLiveEdit(true); };
        GradeTintRow.ResetRequested += (_, _) => { GradeTintBox.ResetToDefault(); EndLiveEdit(true); };
        GradeHighlightsRow.ResetRequested += (_, _) => { GradeHighlightsBox.ResetToDefault(); EndLiveEdit(true); };
        GradeShadowsRow.ResetRequested += (_, _) => { GradeShadowsBox.ResetToDefault(); EndLiveEdit(true); };
        GradeBlacksRow.ResetRequested += (_, _) => { GradeBlacksBox.ResetToDefault(); EndLiveEdit(true); };
        GradeWhitesRow.ResetRequested += (_, _) => { GradeWhitesBox.ResetToDefault(); EndLiveEdit(true); };
        GradeVibranceRow.ResetRequested += (_, _) => { GradeVibranceBox.ResetToDefault(); EndLiveEdit(true); };
        GradeLiftMRow.ResetRequested += (_, _) => { GradeLiftMBox.ResetToDefault(); EndLiveEdit(true); };
        GradeGammaMRow.ResetRequested += (_, _) => { GradeGammaMBox.ResetToDefault(); EndLiveEdit(true); };
        GradeGainMRow.ResetRequested += (_, _) => { GradeGainMBox.ResetToDefault(); EndLiveEdit(true); };
        GradeLutIntensityRow.ResetRequested += (_, _) => { GradeLutIntensityBox.ResetToDefault(); EndLiveEdit(true); };
        TextContentRow.ResetRequested += (_, _) =>
        {
            // Mirrors cap-bar stepper: clearing the field is the default, committed as one intent.
            TextContentBox.Text = "";
            // Unlike the style handlers below, this call passes true as the first argument.
            CommitTextPatch(true, false);
        };
        TextStyleRows.StyleChanged += (_, e) =>
        {
            // Style changes flagged as live numeric, such as those made mid-scrub, are skipped
            // here; they reach CommitTextPatch only through StyleCommitRequested or a later
            // non-live change.
            if (_suppress || e.IsLiveNumeric)
                return;
            CommitTextPatch(false, false);
        };
        TextStyleRows.StyleCommitRequested += (_, _) =>
        {
            // Only _suppress is checked here, so an explicit commit request patches the text even
            // after a run of live numeric changes was skipped.
            if (_suppress)
                return;
            CommitTextPatch(false, false);
        };

        // BindFieldRow pairs each box with its row; Duration is the only box listed above that has
        // no such pairing.
        BindFieldRow(StartBox, StartRow);
        // Duration has no DefaultValue (Set-only) — keep its reset affordance hidden.
        DurationRow.CanReset = false;
        BindFieldRow(OpacityBox, OpacityRow);
        BindFieldRow(ScaleBox, ScaleRow);
        BindFieldRow(PosXBox, PosXRow);
        BindFieldRow(PosYBox, PosYRow);
        BindFieldRow(RotBox, RotationRow);
        BindFieldRow(SpeedBox, SpeedRow);
        BindFieldRow(CropLBox, CropLRow);
        BindFieldRow(CropTBox, CropTRow);
        BindFieldRow(CropRBox, CropRRow);
        BindFieldRow(CropBBox, CropBRow);
        BindFieldRow(VolumeDbBox, VolumeDbRow);
        BindFieldRow(FadeInBox, FadeInRow);
        BindFieldRow(FadeOutBox, FadeOutRow);
        BindFieldRow(VideoFadeInBox, VideoFadeInRow);
        BindFieldRow(VideoFadeOutBox, VideoFadeOutRow);
        BindFieldRow(TextAnimPerWordBox, TextAnimPerWordRow);
        BindFieldRow(GradeExposureBox, GradeExposureRow);
        BindFieldRow(GradeContrastBox, GradeContrastRow);
        BindFieldRow(GradeSaturationBox, GradeSaturationRow);
        BindFieldRow(GradeTemperatureBox, GradeTemperatureRow);
        BindFieldRow(GradeTintBox, GradeTintRow);
        BindFieldRow(GradeHighlightsBox, GradeHighlightsRow);
        BindFieldRow(GradeShadowsBox, GradeShadowsRow);
        BindFieldRow(GradeBlacksBox, GradeBlacksRow);
        BindFieldRow(GradeWhitesBox, GradeWhitesRow);
        BindFieldRow(GradeVibranceBox, GradeVibranceRow);
        BindFieldRow(GradeLiftMBox, GradeLiftMRow);
        BindFieldRow(GradeGammaMBox, GradeGammaMRow);
        BindFieldRow(GradeGainMBox, GradeGainMRow);
        BindFieldRow(GradeLutIntensityBox, GradeLutIntensityRow);
    }

    /// <summary>
    /// Text-related value changes are committed as text patches right away rather than through the
    /// clip live edit window.
    /// </summary>
    private void TextFields_ValueChanged(object sender, double _)
    {
        if (_suppress)
            return;

        // The second argument is true only when the change came from the per-word animation box.
        CommitTextPatch(false, sender == TextAnimPerWordBox);
    }

    /// <summary>
    /// Selects the blend combo entry whose Tag string matches the blend name.
    /// </summary>
    private void SelectBlend(string blend)
    {
        // A null or empty blend name is treated as "normal".
        var key = string.IsNullOrEmpty(blend) ? "normal" : blend;
        for (int i = 0; i < BlendModeBox.Items.Count; i++)
        {
            // Matching uses string ==, which is an ordinal, case-sensitive comparison, and it only
            // considers ComboBoxItem entries whose Tag is a string.
            if (BlendModeBox.Items[i] is ComboBoxItem item
                && item.Tag is string tag
                && tag == key)
            {
                BlendModeBox.SelectedIndex = i;
                return;
            }
        }

        // If no Tag matches, for example an unknown blend name, the first entry is selected as a
        // fallback.
        BlendModeBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Shows the focused clip's value in the field and flags it as mixed when the selection
    /// disagrees on this property.
    /// </summary>
    private static void BindNumeric(
        UnitNumberField field,
        double focused,
        IReadOnlyList<Clip> clips,
        Func<Clip, double> extract)
    {
        // extract is called once per clip, so the array has one entry for each selected clip, in
        // selection order.
        var values = new double[clips.Count];
        for (int i = 0; i < clips.Count; i++)
            values[i] = extract(clips[i]);

        // A single clip is never treated as mixed. With two or more clips, the field is mixed only
        // when TrySharedRounded fails at the field's decimal count.
        field.IsMixed = clips.Count > 1
            && !MixedValue.TrySharedRounded(values, field.Spec.Decimals, out _);
        // Even when the field is mixed, it shows the focused clip's value, not a value shared by
        // the selection.
        field.Value = focused;
        // Passing null clears any tooltip left over from an earlier mixed binding.
        ToolTipService.SetToolTip(field, field.IsMixed ? "Values differ across the selection. Type a value to apply it to all." : null);
    }

    /// <summary>Keyframe animation lane for this inspector field, if it has one.</summary>
    private string? KeyframePropertyForField(UnitNumberField field)
    {
        // Checks are by reference to specific boxes. Start, Duration, Speed and the fade boxes
        // fall through to null and are not animated.
        if (field == OpacityBox) return "opacity";
        if (field == ScaleBox) return "scale";
        // PosX and PosY share a single "position" lane, and the four crop edges below share a
        // single "crop" lane.
        if (field == PosXBox || field == PosYBox) return "position";
        if (field == RotBox) return "rotation";
        if (field == CropLBox || field == CropTBox || field == CropRBox || field == CropBBox)
            return "crop";
        if (field == VolumeDbBox) return "volume";
        return null;
    }

    /// <summary>
    /// Numeric spin boxes keep the in-progress text in the child TextBox until some commit fires.
    /// Selection ribbon actions (cut, split, delete) read committed clip state — flush pending edits
    /// first, otherwise e.g. split at the playhead can operate on a stale crossfade duration.
    /// </summary>
    private void FlushPendingNumericFieldText()
    {
        // With nothing selected, no session, or UI updates suppressed, there is no clip state to
        // flush into.
        if (_suppress || _session is null || _clipIds.Count == 0)
            return;

        // Only clip-property boxes are flushed; the grade and per-word boxes are not in this list.
        foreach (var field in new[]
        {
            StartBox,
            DurationBox,
            OpacityBox,
            ScaleBox,
            PosXBox,
            PosYBox,
            RotBox,
            SpeedBox,
            CropLBox,
            CropTBox,
            CropRBox,
            CropBBox,
            VolumeDbBox,
            FadeInBox,
            FadeOutBox,
            VideoFadeInBox,
            VideoFadeOutBox,
        })
            field?.CommitPendingEdit();
    }

    /// <summary>
    /// Returns true only when a live edit was still open after the flush; in that case it ends the
    /// edit.
    /// </summary>
    private bool CommitPendingNumericFields(bool raiseClipEdited)
    {
        if (_suppress || _session is null || _clipIds.Count == 0)
            return false;

        // The flush runs before the IsActive check, so that check sees the state after pending
        // text has been committed.
        FlushPendingNumericFieldText();
        if (!_live.IsActive)
            return false;

        // With raiseClipEdited set, the edit ends through EndLiveEdit(true); otherwise
        // _live.End(true) is called directly and EndLiveEdit is bypassed.
        if (raiseClipEdited)
        {
            EndLiveEdit(true);
            return true;
        }

        _live.End(true);
        return true;
    }

    /// <summary>
    /// Applies one change from a clip-property box to the selected clips inside the shared live
    /// edit, then updates labels, keyframe views and the preview.
    /// </summary>
    private void Numeric_ValueChanged(object sender, double newValue)
    {
        if (_suppress || _session is null || _clipIds.Count == 0)
            return;
        // The handler reads field.Value and ignores newValue, and it drops non-finite values such
        // as NaN or infinity, so they never reach the clips.
        if (sender is not UnitNumberField field || !double.IsFinite(field.Value))
            return;

        // A keyframe target is looked up only when exactly one clip is selected; with a
        // multi-selection keyClipId stays null and no stamp detection happens.
        var keyProp = KeyframePropertyForField(field);
        var keyClipId = keyProp is not null && _clipIds.Count == 1
            ? KeyframeTargetClipId(keyProp)
            : null;
        // This check runs before the mutation, so it can be compared with the check after the
        // mutation to tell whether this change created a new keyframe at the playhead.
        bool hadKeyframeAtStart = keyProp is not null
            && !string.IsNullOrEmpty(keyClipId)
            && FindClip(keyClipId) is { } keyClip
            && KeyframeCommands.HasKeyframeAt(keyClip, keyProp, PlayheadFrame);

        // The first change of a gesture begins the live edit on _session; later changes in the
        // same gesture reuse it.
        if (!_live.IsActive)
            _live.Begin(_session);

        bool wroteKeyframe = false;
        // The lambda stores the result of ApplyLiveFieldsToClip in wroteKeyframe so it can be used
        // after Mutate returns.
        _live.Mutate(() => wroteKeyframe = ApplyLiveFieldsToClip(field));

        // The lane, playhead frame and tick count are recorded only when the change is a
        // lost-focus commit and a keyframe exists now that was absent before the mutation.
        if (field.IsCommittingFromLostFocus
            && keyProp is not null
            && !hadKeyframeAtStart
            && !string.IsNullOrEmpty(keyClipId)
            && FindClip(keyClipId) is { } keyClip2
            && KeyframeCommands.HasKeyframeAt(keyClip2, keyProp, PlayheadFrame))
        {
            // FinishPendingLiveEditBlocking ends the live edit synchronously; the DispatcherQueue
            // commit only latches _pendingClipEdited. Without this guard KeyframeApplied and the
            // deferred ApplyCommittedFieldsToClips both reseed the pill for the same stamp.
            _recentAutoStamped = (keyProp, PlayheadFrame, Environment.TickCount64);
        }

        // Changes to the dB box also update the linear readout beside it.
        if (sender == VolumeDbBox)
        {
            // The paired audio clip is preferred and the current clip is the fallback; when
            // neither is found, the label is computed from the dB value alone.
            var pairAudioId = _pairAudioId ?? _clipId;
            if (!string.IsNullOrEmpty(pairAudioId) && FindClip(pairAudioId) is { } pairAudio)
                UpdateVolumeLinearLabel(pairAudio, false, PlayheadFrame);
            else
            {
                // Muted values show a fixed text; other values are formatted with up to three
                // decimals, so 0.50119 becomes "Linear: 0.501" and 1 becomes "Linear: 1".
                var linear = VolumeScale.LinearFromDb(VolumeDbBox.Value);
                VolumeLinearLabel.Text = VolumeScale.IsMuted(linear)
                    ? "Linear: 0 (−∞ dB)"
                    : $"Linear: {linear:0.###}";
            }
        }

        // Keyframe status and the graph are refreshed only when this change wrote a keyframe on a
        // single selected clip; the graph reference may be null.
        if (wroteKeyframe && _clipIds.Count == 1 && !string.IsNullOrEmpty(_clipId)
            && FindClip(_clipId) is { } clip)
        {
            RefreshKeyframeStatus(clip);
            KeyframeGraph?.Refresh();
        }

        // Raised on every accepted change, so the preview follows the live values before anything
        // is committed.
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles an explicit commit from a clip-property box by ending the live edit.
    /// </summary>
    private void Numeric_CommitRequested(object _, RoutedEventArgs __)
    {
        if (_suppress)
            return;

        // The auto-stamp marker is cleared before ending the edit, so an explicit commit does not
        // keep the duplicate-stamp guard that a lost-focus commit sets.
        _recentAutoStamped = null;
        EndLiveEdit(true);
    }
}
