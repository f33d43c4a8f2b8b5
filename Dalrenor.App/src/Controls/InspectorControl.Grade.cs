/*
 * The grade tab of the inspector reads color-grading effect parameters from the primary clip into
 * numeric boxes, wheel fields, curve canvases and LUT fields, and writes edits back to every
 * selected clip. Numeric box changes run through the `_live` edit, which mutates effects in place
 * with no undo record until a LostFocus handler ends it with commit. Curve, hue-curve and LUT
 * commits wrap their per-clip writes in one `RecordBeforeEdit`. If no clip changed, they roll that
 * record back; otherwise they raise `ClipEdited` and repopulate the effects view. Reads take the
 * first enabled effect of a type, while writes look up the first effect of that type whether
 * enabled or not. `_rgbCurve`, `_rgbCurveChannel` and `_hueCurvesEdit` hold the curve state shared
 * by loading, drawing and committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls;

// ============================================================
// GRADE TAB — Color Grading controls
// ============================================================
// Supports: Exposure, Contrast, Saturation, Temperature/Tint,
// Highlights/Shadows, Blacks/Whites, Vibrance,
// Color Wheels (Lift/Gamma/Gain), RGB Curves, Hue Curves,
// 3D LUT Import
//
// Pattern: UnitNumberField live-edit + commit for effects.
// ============================================================

public sealed partial class InspectorControl
{
    // ------------------------------------------------------------------
    // Loading: populate controls from clip's existing grade effects
    // ------------------------------------------------------------------
    private void LoadGradeFields(Clip clip, IReadOnlyList<Clip> clips)
    {
        // Basic sliders
        BindNumeric(GradeExposureBox, ReadEffectParam(clip, "color.exposure", "ev", 0), clips,
            c => ReadEffectParam(c, "color.exposure", "ev", 0));
        // Each `BindNumeric` gets the primary clip's value plus a reader it can run over every
        // selected clip. The fallback applies when a clip has no enabled effect of the type or the
        // key has no numeric value. Contrast and saturation fall back to 1.0; most other sliders
        // fall back to 0.
        BindNumeric(GradeContrastBox, ReadEffectParam(clip, "color.contrast", "amount", 1.0), clips,
            c => ReadEffectParam(c, "color.contrast", "amount", 1.0));
        BindNumeric(GradeSaturationBox, ReadEffectParam(clip, "color.saturation", "amount", 1.0), clips,
            c => ReadEffectParam(c, "color.saturation", "amount", 1.0));
        // Temperature falls back to `ColorTemperature.NeutralKelvin` rather than 0.
        BindNumeric(GradeTemperatureBox, ReadEffectParam(clip, "color.temperature", "temperature", ColorTemperature.NeutralKelvin), clips,
            c => ReadEffectParam(c, "color.temperature", "temperature", ColorTemperature.NeutralKelvin));
        // Tint lives in the same `color.temperature` effect as temperature, under its own key, so
        // the two boxes edit one effect.
        BindNumeric(GradeTintBox, ReadEffectParam(clip, "color.temperature", "tint", 0), clips,
            c => ReadEffectParam(c, "color.temperature", "tint", 0));
        // Highlights and shadows share one `color.highlightsShadows` effect, split by key.
        BindNumeric(GradeHighlightsBox, ReadEffectParam(clip, "color.highlightsShadows", "highlights", 0), clips,
            c => ReadEffectParam(c, "color.highlightsShadows", "highlights", 0));
        BindNumeric(GradeShadowsBox, ReadEffectParam(clip, "color.highlightsShadows", "shadows", 0), clips,
            c => ReadEffectParam(c, "color.highlightsShadows", "shadows", 0));
        // Blacks and whites likewise share one `color.blacksWhites` effect.
        BindNumeric(GradeBlacksBox, ReadEffectParam(clip, "color.blacksWhites", "blacks", 0), clips,
            c => ReadEffectParam(c, "color.blacksWhites", "blacks", 0));
        BindNumeric(GradeWhitesBox, ReadEffectParam(clip, "color.blacksWhites", "whites", 0), clips,
            c => ReadEffectParam(c, "color.blacksWhites", "whites", 0));
        BindNumeric(GradeVibranceBox, ReadEffectParam(clip, "color.vibrance", "amount", 0), clips,
            c => ReadEffectParam(c, "color.vibrance", "amount", 0));

        // Wheels: store raw XY for the pads, and M slider as the bound box
        _gradeLiftX  = ReadEffectParam(clip, "color.wheels", "lift_x", 0);
        // Wheel X/Y values go into fields rather than bound boxes and come from the primary clip
        // only. The pads draw them through `RefreshWheelPads` once all six are set.
        _gradeLiftY  = ReadEffectParam(clip, "color.wheels", "lift_y", 0);
        BindNumeric(GradeLiftMBox,  ReadEffectParam(clip, "color.wheels", "lift_m",  0), clips,
            c => ReadEffectParam(c, "color.wheels", "lift_m",  0));
        _gradeGammaX = ReadEffectParam(clip, "color.wheels", "gamma_x", 0);
        _gradeGammaY = ReadEffectParam(clip, "color.wheels", "gamma_y", 0);
        // `gamma_m` and `gain_m` fall back to 1.0, while `lift_m` above falls back to 0.
        BindNumeric(GradeGammaMBox, ReadEffectParam(clip, "color.wheels", "gamma_m", 1.0), clips,
            c => ReadEffectParam(c, "color.wheels", "gamma_m", 1.0));
        _gradeGainX  = ReadEffectParam(clip, "color.wheels", "gain_x",  0);
        _gradeGainY  = ReadEffectParam(clip, "color.wheels", "gain_y",  0);
        BindNumeric(GradeGainMBox,  ReadEffectParam(clip, "color.wheels", "gain_m",  1.0), clips,
            c => ReadEffectParam(c, "color.wheels", "gain_m",  1.0));
        RefreshWheelPads();

        // RGB curves — master + red/green/blue channels
        LoadMasterCurveBoxes(clip);  // loads curves from stored effect (or identity default)
        RefreshMasterCurveCanvas();

        // Hue curves — load from stored effect
        LoadHueCurveBoxes(clip);

        // 3D LUT
        GradeLutPathBox.Text = ReadEffectStringParam(clip, "color.lut", "path") ?? "";
        // The LUT path shows as an empty string when the clip has no enabled `color.lut` effect or
        // its path param has no string.
        BindNumeric(GradeLutIntensityBox, ReadEffectParam(clip, "color.lut", "intensity", 1.0), clips,
            c => ReadEffectParam(c, "color.lut", "intensity", 1.0));
    }

    // ------------------------------------------------------------------
    // Load Master Curve boxes from stored effect params
    // ------------------------------------------------------------------
    private void LoadMasterCurveBoxes(Clip clip)
    {
        // The curve is reset before decoding, so a clip with no enabled curves effect, an empty
        // string or an undecodable one shows an identity master and empty R/G/B lists.
        // `ActiveRgbPoints` draws those empty lists as identity.
        _rgbCurve = new GradeCurve
        {
            Master = PointCurveEditor.Identity,
            Red    = new List<CurvePoint>(),
            Green  = new List<CurvePoint>(),
            Blue   = new List<CurvePoint>(),
        };

        // Only an enabled `color.curves` effect is loaded; a disabled one leaves the defaults.
        var effect = clip.Effects?.FirstOrDefault(e => e.Type == "color.curves" && e.Enabled);
        if (effect is not null &&
            effect.Params.TryGetValue("curve", out var encodedParam))
        {
            var encoded = encodedParam.String;
            if (!string.IsNullOrEmpty(encoded))
            {
                // A null result from `Decode` keeps the identity defaults set above.
                var decoded = GradeCurve.Decode(encoded);
                if (decoded is not null)
                    _rgbCurve = decoded;
            }
        }

        RefreshMasterCurveCanvas();
    }

    // ------------------------------------------------------------------
    // Load Hue Curve boxes from stored effect params
    // ------------------------------------------------------------------
    private void LoadHueCurveBoxes(Clip clip)
    {
        // Starts from neutral hue tables so a clip without a usable enabled `color.hueCurves`
        // effect displays neutral curves.
        _hueCurvesEdit = new HueCurves
        {
            HueVsHue = PointCurveEditor.NeutralHue,
            HueVsSat = PointCurveEditor.NeutralHue,
            HueVsLum = PointCurveEditor.NeutralHue,
        };

        var effect = clip.Effects?.FirstOrDefault(e => e.Type == "color.hueCurves" && e.Enabled);
        if (effect is not null &&
            effect.Params.TryGetValue("curves", out var curvesStr))
        {
            var encoded = curvesStr.String;
            if (!string.IsNullOrEmpty(encoded))
            {
                var decoded = HueCurves.Decode(encoded);
                if (decoded is not null)
                    _hueCurvesEdit = decoded;
            }
        }

        RefreshHueCurveCanvas();
    }

    // ------------------------------------------------------------------
    // Read numeric param from first enabled effect of given type
    // ------------------------------------------------------------------
    private static double ReadEffectParam(Clip clip, string type, string key, double fallback)
    {
        // Looks up the first enabled effect of the type. Example: with only a disabled
        // `color.exposure` effect, or with `Effects` null, reading "ev" returns the fallback 0.
        var effect = clip.Effects?.FirstOrDefault(e => e.Type == type && e.Enabled);
        if (effect is not null && effect.Params.TryGetValue(key, out var p))
        {
            // A param whose `Value` is null also yields the fallback, not 0.
            if (p.Value is { } val)
                return val;
        }
        return fallback;
    }

    // ------------------------------------------------------------------
    // Read string param from first enabled effect of given type
    // ------------------------------------------------------------------
    private static string? ReadEffectStringParam(Clip clip, string type, string key)
    {
        var effect = clip.Effects?.FirstOrDefault(e => e.Type == type && e.Enabled);
        if (effect is not null && effect.Params.TryGetValue(key, out var p))
        {
            // Returns the param's `String`, which can itself be null; callers handle that.
            return p.String;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Live-edit: update effect params in place without undo spam
    // ------------------------------------------------------------------
    private void Grade_ValueChanged(object sender, double newValue)
    {
        // Nothing happens while `_suppress` is set, with no session, or with no selected clips.
        if (_suppress || _session is null || _clipIds.Count == 0)
            return;

        // Non-finite values such as NaN or infinity are dropped before they reach any effect.
        if (sender is not UnitNumberField nf || !double.IsFinite(nf.Value))
            return;

        // LUT intensity has its own path because a LUT needs a file path. With an empty path box,
        // intensity changes are ignored.
        if (sender == GradeLutIntensityBox)
        {
            if (string.IsNullOrWhiteSpace(GradeLutPathBox.Text))
                return;
            // The live edit starts lazily on the first change; later changes mutate the same live
            // edit until `EndLiveEdit` runs.
            if (!_live.IsActive)
                _live.Begin(_session);

            _live.Mutate(ApplyLiveLutValues);
        }
        else if (TryGradeValuesForControl(nf, out var type, out var numericValues))
        {
            if (!_live.IsActive)
                _live.Begin(_session);

            // `type` and `numericValues` are captured by the lambda, so the mutation applies
            // exactly the values read at this change.
            _live.Mutate(() => ApplyLiveGradeValues(type, numericValues));
        }

        // The canvas redraw and preview event run even when the sender maps to no grade effect.
        RefreshMasterCurveCanvas();
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
    }

    private void Grade_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        // Focus leaving a grade box ends the live edit with commit.
        EndLiveEdit(commit: true);
    }

    private void ApplyLiveGradeValues(string type, IReadOnlyDictionary<string, double> changedValues)
    {
        if (_session is null) return;

        // An effect type with no registry descriptor is not applied.
        if (EffectRegistry.GetDescriptor(type) is not { } d) return;

        // Each selected clip is updated; clips not found, or not video or image, are skipped.
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null || clip.MediaType is not (ClipType.video or ClipType.image))
                continue;

            // Finds the first effect of the type regardless of `Enabled`, unlike the readers used
            // for loading.
            var existing = clip.Effects?.FirstOrDefault(fx => fx.Type == type);
            // Builds the full parameter set from the descriptor. Each key takes the existing
            // numeric value when present, else the spec default, and the changed keys then
            // override. Example: changing tint to 5 on a clip whose temperature effect holds
            // temperature T gives {temperature: T, tint: 5}, with any other descriptor keys kept
            // or defaulted.
            var vals = d.Params.ToDictionary(
                spec => spec.Key,
                spec => existing?.Params.TryGetValue(spec.Key, out var param) == true && param.Value is { } value
                    ? value
                    : spec.DefaultValue);
            foreach (var (key, value) in changedValues)
                vals[key] = value;

            // The result of the in-place apply is discarded; a clip that fails here is not
            // reported.
            EffectStackCommands.ApplyNumericEffectInPlace(_session, id, type, vals, out _);
        }
    }

    private void ApplyLiveLutValues()
    {
        if (_session is null) return;

        // The path box text is trimmed; a null box text counts as empty.
        var path = GradeLutPathBox.Text?.Trim() ?? "";
        var intensity = GradeLutIntensityBox.Value;

        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null || clip.MediaType is not (ClipType.video or ClipType.image))
                continue;

            var existing = clip.Effects?.FirstOrDefault(fx => fx.Type == "color.lut");
            // A clip's existing LUT path takes precedence over the box text. Example: a clip whose
            // LUT path is "a" while the box reads "b" keeps "a" during live edit, and a clip with
            // no LUT is skipped when the box is empty.
            var effectivePath = existing?.Params.GetValueOrDefault("path")?.String?.Trim() ?? path;
            if (string.IsNullOrEmpty(effectivePath))
                continue;

            // Gets or adds the clip's `color.lut` effect in place; the clip is skipped if none is
            // returned.
            var effect = EnsureEffectInPlace(id, "color.lut");
            if (effect is null) continue;

            EffectStackCommands.SetEffectStringParamInPlace(_session, id, effect.Id, "path", effectivePath);
            EffectStackCommands.SetEffectNumericParamsInPlace(_session, id, effect.Id,
                new Dictionary<string, double> { ["intensity"] = intensity });
        }
    }

    private void GradeLutPath_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session is null || _clipIds.Count == 0) return;
        // The live edit is closed first so its in-place changes are finalized before the path
        // commit opens its own undo record.
        EndLiveEdit(commit: true);
        CommitGradeLutSelection();
    }

    private void GradeLutClear_Click(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session is null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);
        // The boxes are reset before removal so the UI shows no LUT at full intensity.
        GradeLutPathBox.Text = "";
        GradeLutIntensityBox.Value = 1.0;

        // One undo record covers removal from every selected clip.
        _session.RecordBeforeEdit();
        bool any = false;
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null) continue;
            var lut = clip.Effects?.FirstOrDefault(fx => fx.Type == "color.lut");
            // Removes the first `color.lut` effect whether enabled or not, and for any media type.
            if (lut is not null && EffectStackCommands.RemoveEffectInPlace(_session, id, lut.Id).Ok) any = true;
        }

        // If no clip had a removable LUT, the empty undo record is discarded.
        if (!any)
        {
            _session.RollbackLastRecord();
            return;
        }

        ClipEdited?.Invoke(this, EventArgs.Empty);
        // The effects list is rebuilt from the primary clip; the second argument is true when
        // several clips are selected.
        if (_clipId is not null)
        {
            var c = FindClip(_clipId);
            if (c is not null) PopulateEffects(c, _clipIds.Count > 1);
        }
    }

    // ------------------------------------------------------------------
    // Map a grade numeric box to effect type + param overrides
    // ------------------------------------------------------------------
    private bool TryGradeValuesForControl(FrameworkElement el, out string type, out IReadOnlyDictionary<string, double> values)
    {
        // Controls are matched by reference, and each box maps to one effect type and a single
        // key. Returning true lets `Grade_ValueChanged` start a live mutation.
        if (el == GradeExposureBox)
        {
            type = "color.exposure";
            values = new Dictionary<string, double> { ["ev"] = GradeExposureBox.Value };
            return true;
        }

        if (el == GradeContrastBox)
        {
            type = "color.contrast";
            values = new Dictionary<string, double> { ["amount"] = GradeContrastBox.Value };
            return true;
        }

        if (el == GradeSaturationBox)
        {
            type = "color.saturation";
            values = new Dictionary<string, double> { ["amount"] = GradeSaturationBox.Value };
            return true;
        }

        if (el == GradeTemperatureBox)
        {
            type = "color.temperature";
            values = new Dictionary<string, double> { ["temperature"] = GradeTemperatureBox.Value };
            return true;
        }

        if (el == GradeTintBox)
        {
            type = "color.temperature";
            values = new Dictionary<string, double> { ["tint"] = GradeTintBox.Value };
            return true;
        }

        if (el == GradeHighlightsBox)
        {
            type = "color.highlightsShadows";
            values = new Dictionary<string, double> { ["highlights"] = GradeHighlightsBox.Value };
            return true;
        }

        if (el == GradeShadowsBox)
        {
            type = "color.highlightsShadows";
            values = new Dictionary<string, double> { ["shadows"] = GradeShadowsBox.Value };
            return true;
        }

        if (el == GradeBlacksBox)
        {
            type = "color.blacksWhites";
            values = new Dictionary<string, double> { ["blacks"] = GradeBlacksBox.Value };
            return true;
        }

        if (el == GradeWhitesBox)
        {
            type = "color.blacksWhites";
            values = new Dictionary<string, double> { ["whites"] = GradeWhitesBox.Value };
            return true;
        }

        if (el == GradeVibranceBox)
        {
            type = "color.vibrance";
            values = new Dictionary<string, double> { ["amount"] = GradeVibranceBox.Value };
            return true;
        }

        // Wheels: live-edit changes M only.
        if (el == GradeLiftMBox)
        {
            type = "color.wheels";
            values = new Dictionary<string, double> { ["lift_m"] = GradeLiftMBox.Value };
            return true;
        }

        if (el == GradeGammaMBox)
        {
            type = "color.wheels";
            values = new Dictionary<string, double> { ["gamma_m"] = GradeGammaMBox.Value };
            return true;
        }

        if (el == GradeGainMBox)
        {
            type = "color.wheels";
            values = new Dictionary<string, double> { ["gain_m"] = GradeGainMBox.Value };
            return true;
        }

        // An unmapped control yields false with an empty type and an empty dictionary.
        type = "";
        values = new Dictionary<string, double>();
        return false;
    }

    // ------------------------------------------------------------------
    // Commit: apply final values through session undo stack
    // ------------------------------------------------------------------
    private void CommitGradeCurvesSelection()
    {
        // Commits the RGB curves to every selected video or image clip under one undo record.
        if (_session is null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);

        // The record is taken before any clip changes so the whole selection undoes as one step.
        _session.RecordBeforeEdit();
        bool any = false;
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null || clip.MediaType is not (ClipType.video or ClipType.image))
                continue;
            // `any` becomes true only when `CommitMasterCurve` reports a change for at least one
            // clip.
            if (CommitMasterCurve(id))
                any = true;
        }

        // With no changes the record is rolled back, so an unchanged curve leaves no undo step.
        if (!any)
        {
            _session.RollbackLastRecord();
            return;
        }

        NotifyGradeEdited();
    }

    /// <summary>
    /// Same record, commit and rollback sequence as the RGB curves, applied to the hue curves.
    /// </summary>
    private void CommitGradeHueSelection()
    {
        if (_session is null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);

        _session.RecordBeforeEdit();
        bool any = false;
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null || clip.MediaType is not (ClipType.video or ClipType.image))
                continue;
            if (CommitHueCurves(id))
                any = true;
        }

        if (!any)
        {
            _session.RollbackLastRecord();
            return;
        }

        NotifyGradeEdited();
    }

    /// <summary>
    /// Same sequence for the LUT path and intensity, with `CommitLut` doing the per-clip work.
    /// </summary>
    private void CommitGradeLutSelection()
    {
        if (_session is null || _clipIds.Count == 0) return;
        EndLiveEdit(commit: true);

        _session.RecordBeforeEdit();
        bool any = false;
        foreach (var id in _clipIds)
        {
            var clip = FindClip(id);
            if (clip is null || clip.MediaType is not (ClipType.video or ClipType.image))
                continue;
            if (CommitLut(id))
                any = true;
        }

        if (!any)
        {
            _session.RollbackLastRecord();
            return;
        }

        NotifyGradeEdited();
    }

    /// <summary>
    /// Raises `ClipEdited`, then rebuilds the effects list, curve canvas and wheel pads from the
    /// primary clip if it is still found.
    /// </summary>
    private void NotifyGradeEdited()
    {
        ClipEdited?.Invoke(this, EventArgs.Empty);
        if (_clipId is not null)
        {
            var clip = FindClip(_clipId);
            if (clip is not null)
            {
                PopulateEffects(clip, _clipIds.Count > 1);
                RefreshMasterCurveCanvas();
                RefreshWheelPads();
            }
        }
    }

    // ------------------------------------------------------------------
    // CommitHueCurves: build HueCurves from the edited curves
    // ------------------------------------------------------------------
    private bool CommitHueCurves(string clipId)
    {
        if (_session is null) return false;

        // Non-empty tables are reused by reference from `_hueCurvesEdit`; empty ones become fresh
        // empty lists.
        var edit = new HueCurves
        {
            HueVsHue = _hueCurvesEdit.HueVsHue.Count > 0 ? _hueCurvesEdit.HueVsHue : new List<CurvePoint>(),
            HueVsSat = _hueCurvesEdit.HueVsSat.Count > 0 ? _hueCurvesEdit.HueVsSat : new List<CurvePoint>(),
            HueVsLum = _hueCurvesEdit.HueVsLum.Count > 0 ? _hueCurvesEdit.HueVsLum : new List<CurvePoint>(),
        };

        var clip = FindClip(clipId);
        if (clip is null) return false;

        var existing = clip.Effects?.FirstOrDefault(e => e.Type == "color.hueCurves");

        // When all three tables are identity, the effect is removed. If there is none to remove,
        // false means nothing changed.
        if (edit.IsIdentity)
        {
            // All three tables identity — remove the effect
            if (existing is not null)
                return EffectStackCommands.RemoveEffectInPlace(_session, clipId, existing.Id).Ok;
            return false;
        }

        var encoded = edit.Encoded();
        // A null encoding counts as no change.
        if (encoded is null) return false;

        // If the stored string already equals the new encoding, false is returned so an unchanged
        // clip does not keep the undo record alive.
        if (existing is not null &&
            string.Equals(existing.Params.GetValueOrDefault("curves")?.String, encoded, StringComparison.Ordinal))
        {
            return false;
        }

        // Gets or adds the `color.hueCurves` effect before writing its encoded `curves` string.
        existing = EnsureEffectInPlace(clipId, "color.hueCurves");
        if (existing is null) return false;

        var r = EffectStackCommands.SetEffectStringParamInPlace(
            _session, clipId,  existing.Id, "curves", encoded);
        return r.Ok;
    }

    // ------------------------------------------------------------------
    // RGB curve channel selector — Master / Red / Green / Blue
    // ------------------------------------------------------------------

    // Returns the points list for the currently selected channel.
    private List<CurvePoint> ActiveRgbPoints() =>
        _rgbCurveChannel switch
        {
            "red"   => _rgbCurve.Red.Count   > 0 ? _rgbCurve.Red   : PointCurveEditor.Identity,
            "green" => _rgbCurve.Green.Count > 0 ? _rgbCurve.Green : PointCurveEditor.Identity,
            "blue"  => _rgbCurve.Blue.Count  > 0 ? _rgbCurve.Blue  : PointCurveEditor.Identity,
            _       => _rgbCurve.Master.Count > 0 ? _rgbCurve.Master : PointCurveEditor.Identity,
        };

    // Stores edited points back into the correct channel.
    private void SetActiveRgbPoints(List<CurvePoint> pts)
    {
        // Any tag other than red, green or blue selects Master, matching `ActiveRgbPoints`, which
        // shows an empty channel as identity. The given list is stored as is.
        switch (_rgbCurveChannel)
        {
            case "red":   _rgbCurve.Red   = pts; break;
            case "green": _rgbCurve.Green = pts; break;
            case "blue":  _rgbCurve.Blue  = pts; break;
            default:      _rgbCurve.Master = pts; break;
        }
    }

    private void RgbCurveChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The channel changes only when the selected item carries a string Tag; otherwise the
        // previous channel stays.
        if (RgbCurveChannelBox?.SelectedItem is ComboBoxItem { Tag: string tag })
            _rgbCurveChannel = tag;
        // The live edit is committed before the canvas switches to the new channel's points.
        EndLiveEdit(commit: true);
        RefreshMasterCurveCanvas();
    }

    /// <summary>
    /// The RGB canvas is redrawn for its new size, with the active channel drawn against an
    /// identity diagonal and no neutral line.
    /// </summary>
    private void MasterCurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        => RefreshMasterCurveCanvas();

    // ------------------------------------------------------------------
    // RGB Curves canvas — per-channel (Master / Red / Green / Blue)
    // ------------------------------------------------------------------
    private void RefreshMasterCurveCanvas()
        => DrawPointCurveCanvas(MasterCurveCanvas, ActiveRgbPoints(),
            identityDiagonal: true, neutralLine: false);
}
