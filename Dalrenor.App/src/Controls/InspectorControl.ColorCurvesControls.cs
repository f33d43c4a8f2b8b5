/*
 * Lets the user edit grading curves by pointer and redraws the inspector's curve and keyframe
 * canvases. Two editors follow the same pattern: the master RGB curve and a hue curve whose
 * channel is picked from a combo box. A press on a point starts a drag, tracked in
 * `_curveDragIndex` or `_hueDragIndex` where -1 means idle. Each move rewrites the points,
 * redraws, and pushes the curve to every selected video or image clip inside one `_live` session.
 * Release or lost capture then ends that session with a commit, while Alt-click and double-tap
 * commit at once. The keyframe lane draws one rule per property, with diamonds at keyframe offsets
 * and a dashed playhead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl
{
    /// <summary>
    /// Hits within 0.05 in normalised curve space. Alt-click on a point deletes it and commits at
    /// once with no live session. A press on a point captures the pointer and starts a drag. A
    /// press on empty space leaves the event unhandled, so a double-tap can still add a point
    /// there.
    /// </summary>
    private void MasterCurve_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        Focus(FocusState.Pointer);
        var rgb = ActiveRgbPoints();
        var (nx, ny) = CanvasToNorm(MasterCurveCanvas, e.GetCurrentPoint(MasterCurveCanvas).Position);
        var hit = PointCurveEditor.HitTest(rgb, nx, ny, 0.05);
        var altDown = e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Menu);
        if (altDown && hit >= 0)
        {
            SetActiveRgbPoints(PointCurveEditor.RemoveAt(rgb, hit));
            RefreshMasterCurveCanvas();
            CommitGradeCurvesSelection();
            e.Handled = true;
            return;
        }
        if (hit < 0) return;
        _curveDragIndex = hit;
        MasterCurveCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void MasterCurve_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_curveDragIndex < 0) return;
        var rgb = ActiveRgbPoints();
        var (nx, ny) = CanvasToNorm(MasterCurveCanvas, e.GetCurrentPoint(MasterCurveCanvas).Position);
        // The edited list is written back before the lookup below, which reads the stored points
        // and not `rgb`.
        SetActiveRgbPoints(PointCurveEditor.Move(rgb, _curveDragIndex, nx, ny));
        var afterMove = ActiveRgbPoints();
        // The drag index is looked up again at the pointer after the move, so the drag keeps
        // following the moved point even if its place in the list changed. If no point lies within
        // 0.08, the previous index is kept so the drag still ends normally on release.
        var found = PointCurveEditor.HitTest(afterMove, nx, ny, 0.08);
        if (found >= 0) _curveDragIndex = found;
        RefreshMasterCurveCanvas();
        ApplyLiveMasterCurve();
        // The preview is only told to refresh after the live mutation has been applied.
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>Stream the in-flight master curve onto the preview while dragging; on release we
    /// still commit with a name for the undo history.</summary>
    private void ApplyLiveMasterCurve()
    {
        if (_session is null || _clipIds.Count == 0) return;
        if (!_live.IsActive) _live.Begin(_session);
        // All clips are updated inside one `Mutate` call. Clips other than video or image, and
        // clips that can no longer be found, are skipped.
        _live.Mutate(() =>
        {
            foreach (var cid in _clipIds)
            {
                var clip = FindClip(cid);
                if (clip is null || (clip.MediaType != ClipType.video && clip.MediaType != ClipType.image)) continue;
                CommitMasterCurve(cid);
            }
        });
    }

    private void MasterCurve_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_curveDragIndex < 0) return;
        // The index is reset before capture is released, because releasing capture raises
        // `PointerCaptureLost`. That handler then sees -1 and returns, so `EndLiveEdit` runs only
        // once per drag.
        _curveDragIndex = -1;
        try { MasterCurveCanvas.ReleasePointerCapture(e.Pointer); }
        catch { /* capture may already be lost */ }
        EndLiveEdit(commit: true);
    }

    private void MasterCurve_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Covers a drag that loses capture without a release, for example to another control. The
        // live edit is still committed so the preview and the history agree.
        if (_curveDragIndex < 0) return;
        _curveDragIndex = -1;
        EndLiveEdit(commit: true);
    }

    private void RgbCurve_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        var rgb = ActiveRgbPoints();
        var (nx, ny) = CanvasToNorm(MasterCurveCanvas, e.GetPosition(MasterCurveCanvas));
        // A double-tap within 0.04 of an existing point adds nothing. This keeps a double-click on
        // a point from stacking a duplicate next to it.
        if (PointCurveEditor.HitTest(rgb, nx, ny, 0.04) >= 0) return;
        SetActiveRgbPoints(PointCurveEditor.Upsert(rgb, nx, ny, 0.02));
        RefreshMasterCurveCanvas();
        CommitGradeCurvesSelection();
    }

    /// <summary>Writes the master (intensity+colour) curve onto the clip's <c>color.curves</c> effect
    /// as the <c>curve</c> string param, or removes that effect when it's back at identity. Returns
    /// whether anything was committed. Caller is responsible for the surrounding undoable edit.</summary>
    private bool CommitMasterCurve(string clipId)
    {
        if (_session is null) return false;
        // An empty master list is replaced by the identity curve before the identity check, so a
        // cleared curve counts as neutral rather than as a curve to encode.
        if (_rgbCurve.Master.Count == 0) _rgbCurve.Master = PointCurveEditor.Identity;
        var clip = FindClip(clipId);
        if (clip is null) return false;
        var existing = clip.Effects?.FirstOrDefault(e => e.Type == "color.curves");
        if (_rgbCurve.IsIdentity)
        {
            // At identity the effect is removed. This returns false when there was no effect to
            // remove or the removal failed.
            return existing is not null && Core.Session.EffectStackCommands.RemoveEffectInPlace(_session, clipId, existing.Id).Ok;
        }
        var encoded = _rgbCurve.Encoded();
        if (encoded is null) return false;
        // If the stored `curve` string already matches exactly, nothing is written. This prevents
        // repeated drag moves from producing edits that change nothing.
        if (existing is not null && string.Equals(existing.Params.GetValueOrDefault("curve")?.String, encoded, StringComparison.Ordinal))
            return false;
        // The effect is created only now, once a non-identity, changed curve is known.
        existing = EnsureEffectInPlace(clipId, "color.curves");
        if (existing is null) return false;
        var r = Core.Session.EffectStackCommands.SetEffectStringParamInPlace(_session, clipId, existing.Id, "curve", encoded);
        return r.Ok;
    }

    /// <summary>
    /// Any tag other than "sat" or "lum" selects hue-vs-hue. An empty channel list is shown and
    /// edited as `PointCurveEditor.NeutralHue`.
    /// </summary>
    private List<CurvePoint> ActiveHuePoints() => _hueCurveChannel switch
    {
        "sat" => _hueCurvesEdit.HueVsSat.Count > 0 ? _hueCurvesEdit.HueVsSat : PointCurveEditor.NeutralHue,
        "lum" => _hueCurvesEdit.HueVsLum.Count > 0 ? _hueCurvesEdit.HueVsLum : PointCurveEditor.NeutralHue,
        _ => _hueCurvesEdit.HueVsHue.Count > 0 ? _hueCurvesEdit.HueVsHue : PointCurveEditor.NeutralHue,
    };

    /// <summary>
    /// Uses the same tag mapping as `ActiveHuePoints`, so an edit is stored on the channel that was
    /// read.
    /// </summary>
    private void SetActiveHuePoints(List<CurvePoint> pts)
    {
        switch (_hueCurveChannel)
        {
            case "sat": _hueCurvesEdit.HueVsSat = pts; break;
            case "lum": _hueCurvesEdit.HueVsLum = pts; break;
            default: _hueCurvesEdit.HueVsHue = pts; break;
        }
    }

    private void HueCurveChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HueCurveChannelBox?.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            _hueCurveChannel = tag;
        // Any drag or live edit still open is committed before the canvas redraws for the new
        // channel.
        EndLiveEdit(commit: true);
        RefreshHueCurveCanvas();
    }

    private void HueCurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RefreshHueCurveCanvas();

    private void RefreshHueCurveCanvas() =>
        DrawPointCurveCanvas(HueCurveCanvas, ActiveHuePoints(), identityDiagonal: false, neutralLine: true);

    /// <summary>
    /// Uses the same hit radius and Alt-delete rule as the master curve, but commits through
    /// `CommitGradeHueSelection`.
    /// </summary>
    private void HueCurve_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (HueCurveCanvas is null) return;
        Focus(FocusState.Pointer);
        var pts = ActiveHuePoints();
        var (nx, ny) = CanvasToNorm(HueCurveCanvas, e.GetCurrentPoint(HueCurveCanvas).Position);
        var hit = PointCurveEditor.HitTest(pts, nx, ny, 0.05);
        if (e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Menu) && hit >= 0)
        {
            SetActiveHuePoints(PointCurveEditor.RemoveAt(pts, hit));
            RefreshHueCurveCanvas();
            CommitGradeHueSelection();
            e.Handled = true;
            return;
        }
        if (hit < 0) return;
        _hueDragIndex = hit;
        HueCurveCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void HueCurve_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_hueDragIndex < 0 || HueCurveCanvas is null) return;
        var pts = ActiveHuePoints();
        var (nx, ny) = CanvasToNorm(HueCurveCanvas, e.GetCurrentPoint(HueCurveCanvas).Position);
        SetActiveHuePoints(PointCurveEditor.Move(pts, _hueDragIndex, nx, ny));
        // The drag index is looked up again after the move with a wider 0.08 radius. If nothing is
        // found, the old index is kept.
        var found = PointCurveEditor.HitTest(ActiveHuePoints(), nx, ny, 0.08);
        if (found >= 0) _hueDragIndex = found;
        RefreshHueCurveCanvas();
        ApplyLiveHueCurves();
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>Stream the in-flight hue-vs-hue/sat/lum graphs onto the preview while dragging;
    /// on release we still commit with a name for the undo history.</summary>
    private void ApplyLiveHueCurves()
    {
        if (_session is null || _clipIds.Count == 0) return;
        if (!_live.IsActive) _live.Begin(_session);
        _live.Mutate(() =>
        {
            foreach (var cid in _clipIds)
            {
                var clip = FindClip(cid);
                if (clip is null || (clip.MediaType != ClipType.video && clip.MediaType != ClipType.image)) continue;
                CommitHueCurves(cid);
            }
        });
    }

    private void HueCurve_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_hueDragIndex < 0) return;
        _hueDragIndex = -1;
        // The index is cleared first so the capture-lost event raised here returns early. Any
        // failure to release capture is ignored.
        try { HueCurveCanvas?.ReleasePointerCapture(e.Pointer); }
        catch { }
        EndLiveEdit(commit: true);
    }

    private void HueCurve_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_hueDragIndex < 0) return;
        _hueDragIndex = -1;
        EndLiveEdit(commit: true);
    }

    private void HueCurve_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (HueCurveCanvas is null) return;
        var pts = ActiveHuePoints();
        var (nx, ny) = CanvasToNorm(HueCurveCanvas, e.GetPosition(HueCurveCanvas));
        if (PointCurveEditor.HitTest(pts, nx, ny, 0.04) >= 0) return;
        SetActiveHuePoints(PointCurveEditor.Upsert(pts, nx, ny, 0.02));
        RefreshHueCurveCanvas();
        CommitGradeHueSelection();
    }

    /// <summary>
    /// Maps a pixel to 0..1 on both axes, with a 4 px inset on every side, and flips Y so 1 is at
    /// the top. For example, width 208 and x 104 give (104-4)/200 = 0.5, and height 108 with y 4
    /// gives 1. `Math.Max(1, …)` keeps very small canvases from dividing by zero or a negative
    /// span, and the clamp pins points outside the inset to the edges.
    /// </summary>
    private static (double X, double Y) CanvasToNorm(Canvas canvas, Point pt)
    {
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        var x = Math.Clamp((pt.X - 4) / Math.Max(1, w - 8), 0, 1);
        var y = Math.Clamp(1 - (pt.Y - 4) / Math.Max(1, h - 8), 0, 1);
        return (x, y);
    }

    private static void DrawPointCurveCanvas(Canvas? canvas, IReadOnlyList<CurvePoint> points, bool identityDiagonal, bool neutralLine)
    {
        if (canvas is null) return;
        // Children are cleared before the size check, so a canvas narrower or shorter than 8 px
        // ends up empty.
        canvas.Children.Clear();
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        if (w < 8 || h < 8) return;

        if (identityDiagonal)
        {
            canvas.Children.Add(new Line { X1 = 4, Y1 = h - 4, X2 = w - 4, Y2 = 4, Stroke = AppTheme.Border.SubtleBrush, StrokeThickness = 1, IsHitTestVisible = false });
        }
        if (neutralLine)
        {
            // The neutral line sits at normalised 0.5, the rest value for hue curves.
            var y = h - 4 - 0.5 * (h - 8);
            canvas.Children.Add(new Line { X1 = 4, Y1 = y, X2 = w - 4, Y2 = y, Stroke = AppTheme.Border.SubtleBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 }, IsHitTestVisible = false });
        }

        var poly = new Polyline { Stroke = AppTheme.Accent.SpotlightBrush, StrokeThickness = 1.5, IsHitTestVisible = false };
        // The curve is drawn as 65 samples at steps of 1/64, each taken from `GradeCurve.Sample`.
        // Control points therefore show the evaluated curve, not straight segments between them.
        for (var i = 0; i <= 64; i++)
        {
            var nx = i / 64.0;
            var ny = Core.Editing.GradeCurve.Sample(points, nx);
            poly.Points.Add(new Point(4 + nx * (w - 8), h - 4 - ny * (h - 8)));
        }
        canvas.Children.Add(poly);

        for (var idx = 0; idx < points.Count; idx++)
        {
            var p = points[idx];
            // Each dot is 10×10 and shifted by 5 so its centre sits on the point. Unlike the
            // lines, dots stay hit-testable, and `Tag` holds the point's index.
            var dot = new Ellipse { Width = 10, Height = 10, Fill = AppTheme.Accent.TimecodeBrush, Tag = idx };
            Canvas.SetLeft(dot, 4 + p.X * (w - 8) - 5);
            Canvas.SetTop(dot, h - 4 - p.Y * (h - 8) - 5);
            canvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Volume keyframes go to the paired audio clip when one is set. Every other property, and
    /// volume without a pair, targets `_clipId`.
    /// </summary>
    private string KeyframeTargetClipId(string property) =>
        string.Equals(property, "volume", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrEmpty(_pairAudioId)
            ? _pairAudioId!
            : _clipId!;

    private void RefreshKeyframeStatus(Clip? clip)
    {
        // With no clip, the status cache is cleared and all six rows are reset to empty along with
        // the lane.
        if (clip is null)
        {
            _kfStatusCache.Clear();
            SetKfStatus(OpacityKfStatus, OpacityKfStampBtn, OpacityKfPrevBtn, OpacityKfNextBtn, null, "opacity");
            SetKfStatus(VolumeKfStatus, VolumeKfStampBtn, VolumeKfPrevBtn, VolumeKfNextBtn, null, "volume");
            SetKfStatus(ScaleKfStatus, ScaleKfStampBtn, ScaleKfPrevBtn, ScaleKfNextBtn, null, "scale");
            SetKfStatus(PositionKfStatus, PositionKfStampBtn, PositionKfPrevBtn, PositionKfNextBtn, null, "position");
            SetKfStatus(RotationKfStatus, RotationKfStampBtn, RotationKfPrevBtn, RotationKfNextBtn, null, "rotation");
            SetKfStatus(CropKfStatus, CropKfStampBtn, CropKfPrevBtn, CropKfNextBtn, null, "crop");
            RefreshKeyframeLane(null);
            return;
        }
        // The volume row reads the paired audio clip. If that id cannot be found, it falls back to
        // the clip itself.
        var audio = (_pairAudioId is not null ? FindClip(_pairAudioId) : null) ?? clip;
        SetKfStatus(OpacityKfStatus, OpacityKfStampBtn, OpacityKfPrevBtn, OpacityKfNextBtn, clip, "opacity");
        SetKfStatus(VolumeKfStatus, VolumeKfStampBtn, VolumeKfPrevBtn, VolumeKfNextBtn, audio, "volume");
        SetKfStatus(ScaleKfStatus, ScaleKfStampBtn, ScaleKfPrevBtn, ScaleKfNextBtn, clip, "scale");
        SetKfStatus(PositionKfStatus, PositionKfStampBtn, PositionKfPrevBtn, PositionKfNextBtn, clip, "position");
        SetKfStatus(RotationKfStatus, RotationKfStampBtn, RotationKfPrevBtn, RotationKfNextBtn, clip, "rotation");
        SetKfStatus(CropKfStatus, CropKfStampBtn, CropKfPrevBtn, CropKfNextBtn, clip, "crop");
        RefreshKeyframeLane(clip);
    }

    /// <summary>
    /// Unknown property keys are returned unchanged as their own label.
    /// </summary>
    private static string PropertyLabel(string property) => property switch
    {
        "opacity" => "Opacity",
        "volume" => "Volume",
        "scale" => "Scale",
        "position" => "Position",
        "rotation" => "Rotation",
        "crop" => "Crop",
        _ => property,
    };

    private static void SetStampIcon(Button button, bool stamped, bool trackActive)
    {
        if (button.Content is FluentIcon fi)
            fi.Icon = stamped ? Icons.DiamondFilled : Icons.Diamond;
        // A stamped key uses the timecode accent. Otherwise the colour tells an active keyframe
        // track apart from a property with none.
        button.Foreground = stamped
            ? AppTheme.Accent.TimecodeBrush
            : (trackActive ? AppTheme.Accent.ReadableBrush : AppTheme.Text.TertiaryBrush);
    }

    private void KeyframeLaneCanvas_SizeChanged(object sender, SizeChangedEventArgs e) =>
        RefreshKeyframeLane(string.IsNullOrEmpty(_clipId) ? null : FindClip(_clipId));

    /// <summary>
    /// A hidden section skips drawing only when a clip is given. A null clip still clears the
    /// canvas, so stale diamonds are not left behind.
    /// </summary>
    private void RefreshKeyframeLane(Clip? clip)
    {
        if (clip is not null && !IsKeyframesSectionVisible) return;

        KeyframeLaneCanvas.Children.Clear();
        var width = KeyframeLaneCanvas.ActualWidth;
        var height = KeyframeLaneCanvas.ActualHeight;
        if (width < 8 || height < 8 || clip is null || clip.DurationFrames <= 0) return;

        var ruleLeft = KfLaneLabelW;
        var ruleWidth = Math.Max(8, width - ruleLeft - 4);
        // Each property in `LaneProperties` gets an equal horizontal band, and its rule is drawn
        // through the band's centre.
        var laneHeight = height / LaneProperties.Length;
        // The playhead is given as a fraction of the clip and clamped, so it stays at an edge when
        // outside the clip. For example, start 100, duration 201 and playhead 150 give 0.25.
        var playhead = Math.Clamp((double)(PlayheadFrame - clip.StartFrame) / Math.Max(1, clip.DurationFrames - 1), 0, 1);

        for (var i = 0; i < LaneProperties.Length; i++)
        {
            var (prop, label) = LaneProperties[i];
            var y = laneHeight * i + laneHeight / 2;

            var text = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(text, 0);
            Canvas.SetTop(text, y - 7);
            KeyframeLaneCanvas.Children.Add(text);

            var rule = new Line { X1 = ruleLeft, Y1 = y, X2 = ruleLeft + ruleWidth, Y2 = y, Stroke = AppTheme.Border.SubtleBrush, StrokeThickness = 1, IsHitTestVisible = false };
            KeyframeLaneCanvas.Children.Add(rule);

            foreach (var offset in Core.Session.KeyframeCommands.GetOffsets(clip, prop))
            {
                // Offsets outside the clip, that is below 0 or at or past `DurationFrames`, are
                // not drawn.
                if (offset < 0 || offset >= clip.DurationFrames) continue;
                // While a diamond is being dragged, it is drawn at the live offset. Its `Tag`
                // still carries the original offset, which identifies the stored keyframe.
                var drawOffset = _kfDragging && _kfDragProperty == prop && offset == _kfDragFromOffset
                    ? _kfDragLiveOffset
                    : offset;
                // Offsets map onto the rule the same way as the playhead. For example, duration
                // 101 and offset 50 give 0.5, which is half of `ruleWidth` past the label column.
                var fraction = drawOffset / (double)Math.Max(1, clip.DurationFrames - 1);
                fraction = Math.Clamp(fraction, 0, 1);
                var x = ruleLeft + fraction * ruleWidth;
                // ◆ — 14×14 hit target; IsHitTestVisible false on the TextBlock lets pointer events
                // reach the transparent Border.
                var diamond = new Border
                {
                    Width = 14,
                    Height = 14,
                    Background = new SolidColorBrush(Colors.Transparent),
                    Tag = (prop, offset),
                    Child = new TextBlock
                    {
                        Text = "◆",
                        FontSize = 10,
                        Foreground = AppTheme.Accent.TimecodeBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                    },
                };
                Canvas.SetLeft(diamond, x - 7);
                Canvas.SetTop(diamond, y - 7);
                KeyframeLaneCanvas.Children.Add(diamond);
            }
        }

        // The playhead is added last so it draws over the diamonds. It is not hit-testable, so it
        // does not block them.
        var playX = ruleLeft + playhead * ruleWidth;
        var playLine = new Line { X1 = playX, Y1 = 2, X2 = playX, Y2 = height - 2, Stroke = AppTheme.Accent.SpotlightBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 }, IsHitTestVisible = false };
        KeyframeLaneCanvas.Children.Add(playLine);
    }
}
