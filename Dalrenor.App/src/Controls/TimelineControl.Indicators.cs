using System.Runtime.InteropServices;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Session;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Dalrenor.App.Controls;

/// <summary>
/// The timeline's transient marks on the overlay: the snap line while a drag snaps, and the blade
/// line over the clip the blade tool would cut; and the blade's cut itself.
/// </summary>
public sealed partial class TimelineControl
{
    private Line? _snapLine;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>Shows the snap line at a content x (frames times pixels per frame).</summary>
    private void ShowSnapIndicator(double contentX)
    {
        _snapLine ??= new Line { Stroke = AppTheme.Accent.SpotlightBrush, StrokeThickness = 1, IsHitTestVisible = false };
        if (_snapLine.Parent is null) OverlayCanvas.Children.Add(_snapLine);
        var x = contentX - _viewLeft;
        _snapLine.X1 = _snapLine.X2 = x;
        _snapLine.Y1 = 0;
        _snapLine.Y2 = Math.Max(OverlayCanvas.Height, 40);
    }

    private void HideSnapIndicator()
    {
        if (_snapLine is not null) OverlayCanvas.Children.Remove(_snapLine);
        _snapState.CurrentlySnappedTo = null;
    }

    /// <summary>The frame a blade at this lane point cuts, snapped to the playhead and clip edges when snapping is on.</summary>
    private BladeResolveResult ResolveBlade(Point lanePoint)
    {
        var frame = Math.Max(0, FrameAt(lanePoint.X));
        if (_session is not null && EditorEditContext.Current.SnapEnabled)
        {
            var targets = SnapEngine.CollectTargets(_session.ActiveTimeline.Tracks, _playheadFrame, includePlayhead: true);
            if (SnapEngine.FindSnap(frame, targets, _bladeSnapState, SnapEngine.ThresholdPixels, _pixelsPerFrame) is { } snap)
                return new(snap.Frame, snap.Frame == _playheadFrame, snap.X);
        }
        return new(frame, false, frame * _pixelsPerFrame);
    }

    /// <summary>
    /// Remembers the pointer for later redraws and, in blade mode, draws the cut line across the
    /// clip under it.
    /// </summary>
    private void UpdateBladeIndication(Point lanePoint)
    {
        _bladeHoverPoint = lanePoint;
        _bladeHoverVerticalOffset = BodyScroll.VerticalOffset;
        RemoveBladeLines();
        if (EditorEditContext.Current.ToolMode != EditorToolMode.Blade) return;
        if (!TryClipAt(lanePoint, out var clip, out var trackIndex) || clip is null) return;
        var blade = ResolveBlade(lanePoint);
        if (blade.Frame <= clip.StartFrame || blade.Frame >= clip.EndFrame) return;
        var (_, y, _, h) = _geo.ClipRect(clip, trackIndex);
        var x = blade.ContentX - _viewLeft;
        var line = new Line
        {
            X1 = x, X2 = x, Y1 = y, Y2 = y + h,
            Stroke = blade.SnappedToPlayhead ? AppTheme.Accent.SpotlightBrush : AppTheme.Text.PrimaryBrush,
            StrokeThickness = 1,
            IsHitTestVisible = false,
        };
        OverlayCanvas.Children.Add(line);
        _bladeLines.Add(line);
    }

    private void ClearBladeIndication()
    {
        RemoveBladeLines();
        _bladeSnapState.CurrentlySnappedTo = null;
    }

    private void RemoveBladeLines()
    {
        foreach (var line in _bladeLines) OverlayCanvas.Children.Remove(line);
        _bladeLines.Clear();
    }

    /// <summary>Blade click: splits the clip (and its linked partners) at the resolved frame.</summary>
    private bool TryBladeSplit(string clipId, Point lanePoint)
    {
        if (_session is null) return false;
        var frame = ResolveBlade(lanePoint).Frame;
        var result = EditCommands.SplitClipsAtFrame(_session, [clipId], frame, ShouldExpandLinksForClip(clipId));
        ClearBladeIndication();
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }
}
