/*
 * Draws one channel of a clip's keyframes on a canvas and turns pointer gestures into keyframe
 * commands against the session. Bind and the channel box pick the clip and channel, and Refresh
 * rebuilds every visual from the session. SetPlayhead only moves the playhead line while the
 * cached _rendered* snapshot still matches the clip, channel, duration and canvas size. Pressing a
 * key dot starts a drag whose value range is fixed at press time; release either selects the key
 * and requests a seek, or commits one move. Double-tap and the add, delete and interpolation
 * controls each issue one command and raise Edited on success.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;
using static Dalrenor.Core.Session.KeyframeCommands;

namespace Dalrenor.App.Controls;

/// <summary>
/// KeyframeGraphPanel. Draws a clip's keyframe curve (Opacity, an audio Volume, or another
/// channel) over time and lets every key be added, selected, moved, shaped and removed. Every
/// gesture maps onto an existing <see cref="KeyframeCommands"/> op (chosen channel, undo, autosave).
/// Mapping a pointer into (frame offset, channel value) is done here; the edits themselves are
/// delegated to <see cref="KeyframeCommands.MoveScalarKey"/> / <see cref="KeyframeCommands.UpsertScalarKey"/>.
/// </summary>
public sealed partial class KeyframeGraphPanel : UserControl
{
    ProjectSession? _session;
    string? _clipId;
    string? _audioClipId;
    /// <summary>
    /// Absolute timeline frame; it becomes a key offset by subtracting the clip's StartFrame.
    /// </summary>
    int _playheadFrame;

    /// <summary>
    /// Compared ordinally against _renderedChannel, but case-insensitively against "volume" in
    /// ActiveClipId.
    /// </summary>
    string _channel = "opacity";     // KeyframeCommands channel: opacity | volume | scale.a | position.a | crop.* | ...
    int? _selectedOffset;            // frame offset (0..dur-1) of the selected key, else null

    // Drag state
    bool _dragging;
    /// <summary>
    /// Set once the pointer leaves a 3-pixel box around _dragStartPos; until then a release counts
    /// as a click.
    /// </summary>
    bool _dragMoved;
    Point _dragStartPos;
    /// <summary>
    /// Identifies the pressed key, because MoveScalarKey receives it as the source offset.
    /// </summary>
    int _dragFromOffset;
    /// <summary>
    /// Stored value of the pressed key, or 0 when no key matched; EndDrag compares it with
    /// _dragValue to detect a drag that changed nothing.
    /// </summary>
    double _dragStartValue;
    double _dragValue;
    int _dragToOffset;
    /// <summary>
    /// Range captured at press so the vertical scale stays put under the pointer while Refresh
    /// redraws mid-drag.
    /// </summary>
    double _dragVmin;
    double _dragVmax = 1.0;

    /// <summary>Fires after a successful edit so the inspector can refresh.</summary>
    public event EventHandler? Edited;
    /// <summary>Fires when selecting or moving a key requests a seek to a timeline frame.</summary>
    public event EventHandler<int>? SeekPlayheadRequested;

    /// <summary>Persistent playhead line so <see cref="SetPlayhead"/> can move it without a full redraw.</summary>
    Line? _playheadLine;
    /// <summary>
    /// Snapshot of what the last Refresh drew; SetPlayhead compares it with the current state to
    /// decide whether the existing line can be reused.
    /// </summary>
    string? _renderedClipId;
    string? _renderedChannel;
    int _renderedDurationFrames;
    double _renderedWidth;
    double _renderedHeight;

    public KeyframeGraphPanel()
    {
        InitializeComponent();
    }

    /// <summary>Bind to a clip and the live playhead; optionally supply an audio clip id so Volume
    /// keyframes are authored on the audio clip.</summary>
    public void Bind(ProjectSession? session, string? clipId, int playheadFrame, string? audioClipId = null)
    {
        // A playhead change alone is not a rebind; a new session reference, clip or audio clip is,
        // because a selected offset or drag from the old target would address the wrong keys.
        bool rebind = !ReferenceEquals(_session, session)
            || !string.Equals(_clipId, clipId, StringComparison.Ordinal)
            || !string.Equals(_audioClipId, audioClipId, StringComparison.Ordinal);

        _session = session;
        _clipId = clipId;
        _audioClipId = audioClipId;
        _playheadFrame = playheadFrame;
        // Clearing _dragging makes a later EndDrag return early, so a drag started on the previous
        // clip cannot commit to the new one.
        if (rebind)
        {
            _selectedOffset = null;
            _dragging = false;
            _dragMoved = false;
        }
        Refresh();
    }

    /// <summary>Cheap playhead-only move: reuse the existing graph and just
    /// translate the playhead line's X.</summary>
    public void SetPlayhead(int frame)
    {
        if (_playheadFrame == frame) return;
        _playheadFrame = frame;

        // During a drag the pointer handlers already redraw, and a canvas under 16 pixels draws
        // nothing, so only the stored frame is updated.
        if (_dragging || GraphCanvas is null) return;
        double w0 = GraphCanvas.ActualWidth;
        double h0 = GraphCanvas.ActualHeight;
        if (w0 < 16 || h0 < 16) return;

        var clip0 = FindClip();
        // The fast path needs the same clip, channel, duration and size within half a pixel;
        // otherwise the line's x mapping would be stale.
        if (clip0 != null && _playheadLine != null
            && string.Equals(_renderedClipId, clip0.Id, StringComparison.Ordinal)
            && string.Equals(_renderedChannel, _channel, StringComparison.Ordinal)
            && _renderedDurationFrames == clip0.DurationFrames
            && Math.Abs(_renderedWidth - w0) < 0.5
            && Math.Abs(_renderedHeight - h0) < 0.5)
        {
            UpdatePlayheadVisual(clip0, w0, h0);
            return;
        }

        // Anything else changed, so a full redraw runs, which also recreates the line.
        Refresh();
    }

    private void UpdatePlayheadVisual(Clip clip, double w, double h)
    {
        if (_playheadLine == null) return;
        bool inRange = clip.Contains(_playheadFrame);
        if (inRange)
        {
            // span is the last offset, so the last frame lands on the right padded edge: a
            // 100-frame clip gives span 99, and offset 99 maps to x = w - Pad. Max(1) keeps a
            // 1-frame clip from dividing by zero.
            int span = Math.Max(1, clip.DurationFrames - 1);
            int off = Math.Clamp(_playheadFrame - clip.StartFrame, 0, span);
            double x = Pad + (off / (double)span) * (w - 2 * Pad);
            _playheadLine.X1 = x;
            _playheadLine.X2 = x;
            _playheadLine.Y1 = Pad;
            _playheadLine.Y2 = h - Pad;
            _playheadLine.Visibility = Visibility.Visible;
        }
        else
        {
            _playheadLine.Visibility = Visibility.Collapsed;
        }
        // Outside the clip there is no offset to key, so Add at playhead is disabled along with
        // hiding the line.
        if (AddAtPlayheadBtn is not null) AddAtPlayheadBtn.IsEnabled = inRange;
    }

    /// <summary>Clip id the current channel is authored on: the audio clip for Volume when one is
    /// bound, else the edited clip.</summary>
    private string? ActiveClipId()
    {
        // Only Volume is redirected, and only when an audio clip id is bound; every other case
        // edits _clipId.
        if (string.Equals(_channel, "volume", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_audioClipId))
            return _audioClipId;
        return _clipId;
    }

    /// <summary>Resolve the targeted clip across all tracks of the active timeline.</summary>
    private Clip? FindClip()
    {
        var targetId = ActiveClipId();
        if (_session is null || string.IsNullOrEmpty(targetId)) return null;
        // Searches every track of the active timeline and returns the first clip with the id, or
        // null when none has it.
        foreach (var track in _session.ActiveTimeline.Tracks)
        {
            var c = track.Clips.FirstOrDefault(x => x.Id == targetId);
            if (c is not null) return c;
        }
        return null;
    }

    // ---------------------------------------------------------------- channel

    private void ChannelBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // An item without a string tag leaves the channel unchanged, but the selection is still
        // cleared because an offset on one channel does not identify a key on another.
        if (ChannelBox.SelectedItem is ComboBoxItem item && item.Tag is string tag) _channel = tag;
        _selectedOffset = null;
        Refresh();
    }

    /// <summary>
    /// A size change alters the mapping and refreshes the snapshot, which lets SetPlayhead's fast
    /// path work again.
    /// </summary>
    private void GraphCanvas_SizeChanged(object? sender, SizeChangedEventArgs e) => Refresh();

    // ---------------------------------------------------------------- coordinates

    private const double Pad = 8.0;

    /// <summary>
    /// Callers pass span of at least 1 and vmax different from vmin. Values outside the range sit
    /// on the border, but offsets are not clamped. Example: w = 216, span 99, offset 99 gives x = 8
    /// + 1 * 200 = 208; value vmax gives y = Pad.
    /// </summary>
    private static Point Map(int offset, double value, int span, double vmin, double vmax, double w, double h, double pad)
    {
        double xf = offset / (double)span;
        double yf = (value - vmin) / (vmax - vmin);
        yf = Math.Clamp(yf, 0.0, 1.0);
        double x = pad + xf * (w - 2 * pad);
        double y = (h - pad) - yf * (h - 2 * pad);   // higher value → higher on screen
        return new Point(x, y);
    }

    /// <summary>
    /// Inverse of Map. The point is clamped to the plot, and Max(1, ...) keeps a tiny canvas from
    /// dividing by zero. Example: w = 216, X = 108, span 99 gives xf 0.5, and Math.Round(49.5)
    /// rounds to even, giving offset 50. The value is not snapped.
    /// </summary>
    private static (int offset, double value) Unmap(Point p, int span, double vmin, double vmax, double w, double h, double pad)
    {
        double xf = Math.Clamp((p.X - pad) / Math.Max(1, (w - 2 * pad)), 0.0, 1.0);
        double yf = Math.Clamp(1.0 - (p.Y - pad) / Math.Max(1, (h - 2 * pad)), 0.0, 1.0);
        int off = (int)Math.Round(xf * span);
        double val = vmin + yf * (vmax - vmin);
        return (Math.Clamp(off, 0, span), val);
    }

    // ---------------------------------------------------------------- hit testing

    private void Graph_PointerPressed(object? sender, PointerRoutedEventArgs e)
    {
        var clip = FindClip();
        if (_session is null || clip is null) return;

        var pt = e.GetCurrentPoint(GraphCanvas).Position;

        // Climbs parents from the pressed element to an Ellipse with an int Tag, which Refresh
        // gives only to key dots; presses elsewhere stay unhandled and start no drag.
        var origSrc = e.OriginalSource as FrameworkElement;
        FrameworkElement? src = origSrc;
        while (src is not null && !(src is Ellipse && src.Tag is int)) src = src.Parent as FrameworkElement;

        if (src is Ellipse && src.Tag is int offset1)
        {
            _selectedOffset = offset1;
            _dragging = true;
            _dragMoved = false;
            _dragStartPos = pt;
            _dragFromOffset = offset1;
            _dragToOffset = offset1;

            // Looks up the pressed key's stored value and interpolation.
            var key = GetScalarKeys(clip, _channel).FirstOrDefault(k => k.Offset == offset1);
            _dragStartValue = key?.Value ?? 0;
            _dragValue = _dragStartValue;

            (_dragVmin, _dragVmax) = DisplayRange(clip, _channel);
            // clamp vmax > vmin
            if (Math.Abs(_dragVmax - _dragVmin) < 1e-9) _dragVmax = _dragVmin + 1.0;

            // Shows the key's own interpolation so a move commits with it. The resulting
            // InterpBox_SelectionChanged returns early because _dragging is already true.
            SelectInterp(key?.InterpolationOut ?? Interpolation.smooth);

            // Capture keeps moves and the release arriving when the pointer leaves the canvas.
            GraphCanvas.CapturePointer(e.Pointer);
            Refresh();
            e.Handled = true;
        }
    }

    private void Graph_PointerMoved(object? sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        var clip = FindClip();
        if (clip is null) return;

        var p = e.GetCurrentPoint(GraphCanvas).Position;

        // 3-pixel dead zone so a click with slight jitter is not treated as a move.
        if (!_dragMoved && Math.Abs(p.X - _dragStartPos.X) < 3 && Math.Abs(p.Y - _dragStartPos.Y) < 3)
            return;
        _dragMoved = true;

        int span = Math.Max(1, clip.DurationFrames - 1);
        // Uses the range frozen at press, not a fresh DisplayRange, so the value under the pointer
        // is stable.
        var (uo, uv) = Unmap(p, span, _dragVmin, _dragVmax, GraphCanvas.ActualWidth, GraphCanvas.ActualHeight, Pad);

        _dragToOffset = uo;
        _dragValue = uv;
        // Only the dragged dot moves; the curve still shows stored values until the move is
        // committed.
        Refresh();
        e.Handled = true;
    }

    private void Graph_PointerReleased(object? sender, PointerRoutedEventArgs e)
    {
        EndDrag(e.Pointer);
    }

    private void Graph_PointerCaptureLost(object? sender, PointerRoutedEventArgs e)
    {
        // Capture is already gone here, so no pointer is released.
        EndDrag(null);
    }

    private void EndDrag(Pointer? pointer)
    {
        if (!_dragging) return;
        // Flags are read and cleared before releasing capture; if the release raises
        // PointerCaptureLost, the re-entered EndDrag returns at once.
        bool wasDrag = _dragMoved;
        _dragging = false;
        _dragMoved = false;

        if (pointer is not null)
        {
            try { GraphCanvas.ReleasePointerCapture(pointer); } catch { /* capture may already be released */ }
        }

        var clipId = ActiveClipId();
        if (_session is null || string.IsNullOrEmpty(clipId)) return;

        // A click is a press that never left the dead zone, or a drag back to the same offset with
        // the value changed by at most 1e-6.
        if (!wasDrag || (_dragToOffset == _dragFromOffset && Math.Abs(_dragValue - _dragStartValue) <= 1e-6))
        {
            // click-select
            _selectedOffset = _dragFromOffset;
            var clip = FindClip();
            // Seek target is absolute: clip start plus key offset.
            if (clip is not null) SeekPlayheadRequested?.Invoke(this, clip.StartFrame + _dragFromOffset);
            Refresh();
        }
        else
        {
            var interp = ReadInterp();
            // If this fails, the selection stays on the old offset, and the redraw puts the dot
            // back because drag state is cleared.
            var res = MoveScalarKey(_session, clipId, _channel, _dragFromOffset, _dragToOffset, _dragValue, interp);
            if (res.Ok)
            {
                _selectedOffset = _dragToOffset;
                Edited?.Invoke(this, EventArgs.Empty);
                var clip = FindClip();
                if (clip is not null) SeekPlayheadRequested?.Invoke(this, clip.StartFrame + _dragToOffset);
            }
            Refresh();
        }
    }

    private void Graph_DoubleTapped(object? sender, DoubleTappedRoutedEventArgs e)
    {
        var clip = FindClip();
        var clipId = ActiveClipId();
        if (_session is null || clip is null || string.IsNullOrEmpty(clipId)) return;

        var (vmin, vmax) = DisplayRange(clip, _channel);
        // Same zero-height guard as at drag start, so Unmap gets a usable range.
        if (Math.Abs(vmax - vmin) < 1e-9) vmax = vmin + 1.0;

        int span = Math.Max(1, clip.DurationFrames - 1);
        var p = e.GetPosition(GraphCanvas);
        // There is no hit test here, so double-tapping anywhere, even on a dot, upserts a key at
        // the pointer's offset and value.
        var (off, val) = Unmap(p, span, vmin, vmax, GraphCanvas.ActualWidth, GraphCanvas.ActualHeight, Pad);

        var interp = ReadInterp();
        var res = UpsertScalarKey(_session, clipId, _channel, off, val, interp);
        if (res.Ok)
        {
            _selectedOffset = off;
            Edited?.Invoke(this, EventArgs.Empty);
        }
        Refresh();
    }

    private void AddAtPlayhead_Click(object sender, RoutedEventArgs e)
    {
        var clip = FindClip();
        var clipId = ActiveClipId();
        if (_session is null || clip is null || string.IsNullOrEmpty(clipId)) return;
        if (!clip.Contains(_playheadFrame)) return;

        int off = _playheadFrame - clip.StartFrame;
        // The new key takes the curve's current sampled value at that offset, so adding it should
        // not visibly change the curve there.
        double val = SampleScalarAtClip(clip, _channel, off);
        var res = UpsertScalarKey(_session, clipId, _channel, off, val, ReadInterp());
        if (res.Ok)
        {
            _selectedOffset = off;
            Edited?.Invoke(this, EventArgs.Empty);
        }
        Refresh();
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        var clip = FindClip();
        var clipId = ActiveClipId();
        if (_session is null || clip is null || string.IsNullOrEmpty(clipId) || _selectedOffset is null)
            return;

        // Sub-channels collapse to their parent name: "scale.b" becomes "scale", and any "crop."
        // channel becomes "crop"; RemoveAt then takes an absolute frame.
        var target = _channel switch
        {
            "scale.a" or "scale.b" => "scale",
            "position.a" or "position.b" => "position",
            _ => _channel.StartsWith("crop.", StringComparison.Ordinal) ? "crop" : _channel,
        };
        var res = RemoveAt(_session, clipId, target, clip.StartFrame + (int)_selectedOffset);
        if (res.Ok)
        {
            _selectedOffset = null;
            Edited?.Invoke(this, EventArgs.Empty);
        }
        Refresh();
    }

    private void InterpBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var clipId = ActiveClipId();
        if (_session is null || string.IsNullOrEmpty(clipId)) return;
        // Skipped during a drag because SelectInterp changes the box while a key is pressed.
        if (_selectedOffset is not int offset || _dragging) return;
        var interp = ReadInterp();
        var res = SetInterpolation(_session, clipId, _channel, offset, interp);
        if (res.Ok) Edited?.Invoke(this, EventArgs.Empty);
        Refresh();
    }

    private Interpolation ReadInterp()
    {
        // No selection or an unknown tag falls back to smooth.
        if (InterpBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return tag switch
            {
                "linear" => Interpolation.linear,
                "hold" => Interpolation.hold,
                _ => Interpolation.smooth,
            };
        return Interpolation.smooth;
    }

    private void SelectInterp(Interpolation interp)
    {
        for (int i = 0; i < InterpBox.Items.Count; i++)
        {
            // Matches the item's tag to the enum name case-insensitively; with no match, the
            // current selection stays.
            if (InterpBox.Items[i] is ComboBoxItem item && item.Tag is string tag
                && string.Equals(tag, interp.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                InterpBox.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>Redraws the bound clip's curve on the chosen channel: the sampled value across the
    /// clip, a dot per key (Tag = its offset, for hit testing), the dragged key where the pointer
    /// holds it, and the playhead line.</summary>
    public void Refresh()
    {
        if (GraphCanvas is null) return;
        // Drops the old line reference along with the children, so SetPlayhead cannot touch a
        // detached line before the new one exists.
        GraphCanvas.Children.Clear();
        _playheadLine = null;
        var clip = FindClip();
        double w = GraphCanvas.ActualWidth;
        double h = GraphCanvas.ActualHeight;
        // The snapshot is recorded before the early returns, so a redraw with no clip or a tiny
        // canvas is also what SetPlayhead compares against.
        _renderedClipId = clip?.Id;
        _renderedChannel = _channel;
        _renderedDurationFrames = clip?.DurationFrames ?? 0;
        _renderedWidth = w;
        _renderedHeight = h;
        DeleteKeyBtn.IsEnabled = clip is not null && _selectedOffset is not null;
        AddAtPlayheadBtn.IsEnabled = clip is not null && clip.Contains(_playheadFrame);
        if (clip is null)
        {
            StatusLabel.Text = "No clip";
            return;
        }

        var keys = GetScalarKeys(clip, _channel);
        StatusLabel.Text = keys.Count == 1 ? "1 key" : $"{keys.Count} keys";
        // The key count is shown even when the canvas is too small to draw.
        if (w < 16 || h < 16) return;

        int span = Math.Max(1, clip.DurationFrames - 1);
        // While dragging, the frozen range keeps the drawing consistent with Unmap in
        // Graph_PointerMoved.
        var (vmin, vmax) = _dragging ? (_dragVmin, _dragVmax) : DisplayRange(clip, _channel);
        if (Math.Abs(vmax - vmin) < 1e-9) vmax = vmin + 1.0;

        var curve = new Polyline { Stroke = AppTheme.Accent.ReadableBrush, StrokeThickness = 1.5, IsHitTestVisible = false };
        // One sample per frame or per pixel, whichever is fewer: span 299 on a 216-wide canvas
        // gives 200 steps at offsets round(i * 299 / 200).
        int steps = Math.Max(1, Math.Min(span, (int)(w - 2 * Pad)));
        for (int i = 0; i <= steps; i++)
        {
            int off = (int)Math.Round(i * (double)span / steps);
            curve.Points.Add(Map(off, SampleScalarAtClip(clip, _channel, off), span, vmin, vmax, w, h, Pad));
        }
        GraphCanvas.Children.Add(curve);

        foreach (var key in keys)
        {
            // Keys outside 0..span are not drawn, so they cannot be picked.
            if (key.Offset < 0 || key.Offset > span) continue;
            // Only the pressed key, and only after leaving the dead zone, is drawn at the
            // pointer's target.
            bool moving = _dragging && _dragMoved && key.Offset == _dragFromOffset;
            var p = moving
                ? Map(_dragToOffset, _dragValue, span, vmin, vmax, w, h, Pad)
                : Map(key.Offset, key.Value, span, vmin, vmax, w, h, Pad);
            bool selected = key.Offset == _selectedOffset;
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Tag = key.Offset,
                Fill = selected ? AppTheme.Text.PrimaryBrush : AppTheme.Accent.BrandBrush,
                Stroke = AppTheme.Accent.ReadableBrush,
                StrokeThickness = selected ? 2 : 1,
            };
            // Offsets by half the 9-pixel size so the dot is centred on the mapped point.
            Canvas.SetLeft(dot, p.X - 4.5);
            Canvas.SetTop(dot, p.Y - 4.5);
            GraphCanvas.Children.Add(dot);
        }

        // Added last so it draws above the curve and dots; it is not hit-testable, so presses
        // reach the dots beneath.
        _playheadLine = new Line { Stroke = AppTheme.Accent.SpotlightBrush, StrokeThickness = 1, IsHitTestVisible = false };
        GraphCanvas.Children.Add(_playheadLine);
        UpdatePlayheadVisual(clip, w, h);
    }
}
