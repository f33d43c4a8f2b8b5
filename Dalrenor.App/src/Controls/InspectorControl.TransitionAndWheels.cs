/*
 * Wires up the inspector, keeps keyframed fields in step with the playhead, edits the selected
 * transition or fade, and drives the lift, gamma and gain colour-wheel pads. A change to the
 * transition length opens a TransitionDrag resize on its first value and previews each new frame
 * count. EndTransitionEdit then commits or cancels that resize and raises ClipEdited only after a
 * successful commit. Type, curve and remove actions first commit any open length edit, then run a
 * TransitionCommands call. Wheel pads turn pointer positions into points in a unit disc and push
 * them through the shared ClipLiveEdit, which pointer release or capture loss commits. The shared
 * _suppress flag keeps change handlers quiet while the code writes field values itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;
using Windows.Foundation;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl
{
    /// <summary>
    /// Keyed with ordinal comparison, so clip-id lookups are case-sensitive and ignore culture.
    /// </summary>
    private readonly Dictionary<string, KfStatusKey> _kfStatusCache = new(StringComparer.Ordinal);
    /// <summary>
    /// The current selection: keyframe refreshes need exactly one id, while numeric commits and
    /// wheel edits need at least one.
    /// </summary>
    private List<string> _clipIds = new();
    private IReadOnlyList<MediaClipUsage> _mediaAssetUsages = Array.Empty<MediaClipUsage>();
    /// <summary>
    /// One live edit shared by the whole control; wheel drags start it on first movement, and
    /// EndLiveEdit closes it.
    /// </summary>
    private readonly ClipLiveEdit _live = new();
    private readonly List<InspectorClipTab> _availableTabs = new();
    private GradeCurve _rgbCurve = new();
    private string _rgbCurveChannel = "master";
    private int _curveDragIndex = -1;
    private HueCurves _hueCurvesEdit = new();
    private string _hueCurveChannel = "hue";
    private int _hueDragIndex = -1;
    /// <summary>
    /// Passed to the resize, curve and remove calls below, but not to SetType.
    /// </summary>
    private bool _transitionExpandLinks = true;

    public event EventHandler? ClipEdited;
    public event EventHandler? MediaLibraryChanged;
    public event EventHandler? ClipPreviewing;
    public event EventHandler? ProjectSettingsChanged;
    public event EventHandler<int>? SeekPlayheadRequested;
    public event EventHandler<string>? RelinkRequested;
    public event EventHandler? ShowOfflineInMediaRequested;
    public event EventHandler<MediaClipUsage>? RevealClipInTimelineRequested;

    public InspectorControl()
    {
        // Must run before the wiring calls, which attach handlers to the named elements it
        // creates.
        InitializeComponent();
        // Relays the AI panel's library change with this control as sender.
        AiEdit.MediaLibraryChanged += (_, _) => MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
        InitializeFieldSpecs();
        WireFieldEvents();
        WireTransitionFields();
        WireProjectSettingsFields();
        // Expanding or collapsing the keyframes section rebuilds the lane and graph, but only when
        // the section is visible and exactly one clip is selected.
        KeyframesSection.RegisterPropertyChangedCallback(SectionHeader.IsExpandedProperty,
            new DependencyPropertyChangedCallback((_, _) =>
            {
                if (!IsKeyframesSectionVisible || string.IsNullOrEmpty(_clipId) || _clipIds.Count != 1) return;
                var clip = FindClip(_clipId);
                if (clip is not null) RefreshKeyframeLane(clip);
                KeyframeGraph?.SetPlayhead(_playheadFrame);
                KeyframeGraph?.Refresh();
            }));
        // Lists effects in canonical order, leaving out any id that has no descriptor.
        EffectCatalog.ItemsSource = EffectRegistry.CanonicalOrder
            .Where(id => EffectRegistry.GetDescriptor(id) is not null)
            .Select(id => new EffectCatalogItem(id, EffectRegistry.GetCategory(id), EffectRegistry.GetDisplayName(id)))
            .ToList();
    }

    public void Bind(ProjectSession? session)
    {
        // Pending numeric input is committed and any live edit is ended with commit before
        // _session is replaced, so those edits apply to the session being left.
        CommitPendingNumericFields(false);
        EndLiveEdit(true);
        _recentAutoStamped = null;
        HideTransition();
        _lastInspectedWasText = false;
        _session = session;
        RefreshProjectPanel();
        // Only a non-null session has pending generations resumed.
        if (session is not null)
            ToolExecutor.ResumePendingGenerations(session);
    }

    public bool IsLiveEditActive => _live.IsActive;

    public int PlayheadFrame
    {
        get => _playheadFrame;
        set
        {
            // Setting the same frame does nothing: no commit, no refresh, no event.
            if (_playheadFrame == value) return;

            var committed = false;
            // Runs while _playheadFrame still holds the old frame, before the new value is stored.
            if (!_suppress && _session is not null && !string.IsNullOrEmpty(_clipId) && _clipIds.Count > 0)
                committed = CommitPendingNumericFields(false);

            _playheadFrame = value;
            _recentAutoStamped = null;

            if (!_suppress && !string.IsNullOrEmpty(_clipId) && _clipIds.Count == 1)
            {
                var clip = FindClip(_clipId);
                if (clip is not null)
                {
                    // Skipped while a live edit is running, so the playhead move does not rewrite
                    // fields the live edit is changing.
                    if (!_live.IsActive)
                    {
                        // Uses the linked audio clip when _pairAudioId resolves to one, otherwise
                        // the clip itself, so a keyframe track on either clip triggers the
                        // refresh.
                        var pair = _pairAudioId is { } pairId && FindClip(pairId) is { } pairClip ? pairClip : clip;
                        if (KeyframeCommands.HasAnyActiveTrack(clip) ||
                            (!ReferenceEquals(pair, clip) && KeyframeCommands.HasAnyActiveTrack(pair)))
                        {
                            // Field writes during the refresh would otherwise reach the edit
                            // handlers; the finally block clears the flag even if the refresh
                            // throws.
                            _suppress = true;
                            try
                            {
                                RefreshAnimatableFields(clip, [clip], false);
                            }
                            finally
                            {
                                _suppress = false;
                            }
                        }
                    }
                    RefreshKeyframeStatus(clip);
                }
                if (IsKeyframesSectionVisible)
                    KeyframeGraph?.SetPlayhead(value);
            }

            // Raised last, after the playhead and keyframe state have been updated.
            if (committed) ClipEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    // ---------------------------------------------------------------
    // Transitions.
    // ---------------------------------------------------------------

    /// <summary>
    /// Present a transition block.
    /// </summary>
    private void FillTransition(TransitionBlock block)
    {
        if (_session is null) return;
        _suppress = true;

        // Every duration below is converted between frames and seconds with this rate.
        var fps = _session.ActiveTimeline.Rate.FramesPerSecond;
        var index = new TransitionIndex(_session.ActiveTimeline);
        var manifest = _session.Manifest;

        TransitionTitle.Text = TransitionBlocks.Name(block);
        // A block with a second clip reads as a seam between two titles; otherwise the fade edge
        // picks "Start" or "End" of the single clip.
        TransitionPlace.Text = block.ClipB is { } next
            ? $"Between {ClipPresentation.Title(block.Clip, manifest)} and {ClipPresentation.Title(next, manifest)}"
            : $"{(block.Ref.Edge == FadeEdge.In ? "Start" : "End")} of {ClipPresentation.Title(block.Clip, manifest)}";
        TransitionRemoveText.Text = block.IsCut ? "Remove transition" : "Remove fade";
        AutomationProperties.SetName(TransitionRemoveButton, TransitionRemoveText.Text);

        // A cut has the type; a fade has the curve.
        TransitionTypeRow.Visibility = block.IsCut ? Visibility.Visible : Visibility.Collapsed;
        TransitionCurveRow.Visibility = block.IsCut ? Visibility.Collapsed : Visibility.Visible;

        if (block.Transition is { } seam)
        {
            // The box's Tag holds the medium's default TransitionType (an enum), while each item's
            // Tag holds a type name string.
            var mediaDefault = TransitionBlocks.DefaultTypeFor(block.Clip.MediaType);
            // The item list is rebuilt only when the default type changes, which avoids clearing
            // the box on every refill for the same medium.
            if (!Equals(TransitionTypeBox.Tag, mediaDefault))
            {
                TransitionTypeBox.Tag = mediaDefault;
                TransitionTypeBox.Items.Clear();
                // Every kind the engine supports for this medium, not every
                // kind the enum can name.
                foreach (var type in Enum.GetValues<TransitionType>().Where(type => TransitionBlocks.SupportsType(block.Clip.MediaType, type)))
                {
                    TransitionTypeBox.Items.Add(new ComboBoxItem
                    {
                        Content = TransitionBlocks.DisplayName(type),
                        Tag = type.ToString(),
                    });
                }
            }
            SelectComboByTag(TransitionTypeBox, seam.Type.ToString());
            // Reset is offered only when the seam's type differs from the medium's default.
            TransitionTypeRow.CanReset = seam.Type != mediaDefault;
        }
        else
        {
            SelectComboByTag(TransitionCurveBox, block.Curve == Interpolation.smooth ? "smooth" : "linear");
            // Linear counts as the curve default, so only smooth can be reset.
            TransitionCurveRow.CanReset = block.Curve == Interpolation.smooth;
        }

        // A cut needs at least two frames and a fade one; at 25 fps that is 0.08 s and 0.04 s.
        var minSeconds = (block.IsCut ? 2 : 1) / (double)fps;
        int maxFrames = block.ClipB is { } clipB
            ? TransitionBlocks.MaxCut(index, block.Clip, clipB)
            : TransitionBlocks.MaxFade(index, block.Clip, block.Ref.Edge);
        // Never let the permitted range refuse the seam it describes.
        maxFrames = Math.Max(maxFrames, block.Frames);
        // Worked case at 25 fps with maxFrames 40: range 0.04–1.6 s for a fade, step one frame
        // (0.04 s), default min(40, 25) / 25 = 1 s.
        TransitionDurationBox.Spec = new UnitFieldSpec
        {
            Unit = " s",
            Minimum = minSeconds,
            Maximum = maxFrames / (double)fps,
            Step = 1.0 / fps,
            Decimals = 2,
            UnitsPerPixel = 1.0 / fps,
            Default = Math.Min(maxFrames, fps) / (double)fps,
        };
        TransitionDurationBox.Value = block.Frames / (double)fps;
        TransitionRoomText.Text = block.IsCut
            ? $"Up to {TransitionBlocks.FormatSeconds(maxFrames, fps)} fits, centred on the cut."
            : $"Up to {TransitionBlocks.FormatSeconds(maxFrames, fps)} fits on this edge.";

        _suppress = false;
    }

    /// <summary>
    /// Focus leaving the length field commits the open edit, and so does the
    /// field's <c>CommitRequested</c>.
    /// </summary>
    private void WireTransitionFields()
    {
        // Value changes only preview; the handlers below decide when the open edit is committed.
        TransitionDurationBox.ValueChanged += TransitionDuration_ValueChanged;
        TransitionDurationBox.LostFocus += (_, _) => EndTransitionEdit(commit: true);
        TransitionDurationBox.CommitRequested += (_, _) => EndTransitionEdit(commit: true);
        // Dragging or scrubbing keeps focus in the field, so the pointer
        // release is the matching commit gesture.
        TransitionDurationBox.AddHandler(
            UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => EndTransitionScrub()),
            handledEventsToo: true);
        // Losing capture ends a scrub the same way a release does.
        TransitionDurationBox.AddHandler(
            UIElement.PointerCaptureLostEvent,
            new PointerEventHandler((_, _) => EndTransitionScrub()),
            handledEventsToo: true);
        // Reset writes the spec default into the field (which previews through ValueChanged), then
        // commits it at once.
        TransitionDurationRow.ResetRequested += (_, _) =>
        {
            TransitionDurationBox.ResetToDefault();
            EndTransitionEdit(commit: true);
        };

        // Recomputes the reset affordance whenever either the value or the allowed range changes.
        TransitionDurationBox.RegisterPropertyChangedCallback(UnitNumberField.ValueProperty,
            new DependencyPropertyChangedCallback((_, _) => UpdateTransitionDurationReset()));
        TransitionDurationBox.RegisterPropertyChangedCallback(UnitNumberField.SpecProperty,
            new DependencyPropertyChangedCallback((_, _) => UpdateTransitionDurationReset()));

        // Restores the medium default cached in the box's Tag; if the Tag holds no TransitionType,
        // the enum's default value is used.
        TransitionTypeRow.ResetRequested += (_, _) => SelectComboByTag(
            TransitionTypeBox, (TransitionTypeBox.Tag is TransitionType kind ? kind : default(TransitionType)).ToString());
        TransitionCurveRow.ResetRequested += (_, _) => SelectComboByTag(TransitionCurveBox, "linear");
    }

    /// <summary>
    /// A pointer release or capture loss on the length box commits the open
    /// edit once the box no longer has focus.
    /// </summary>
    private void EndTransitionScrub()
    {
        // While the field still has focus, LostFocus or CommitRequested does the commit later
        // instead.
        if (TransitionDurationBox.FocusState == FocusState.Unfocused)
            EndTransitionEdit(commit: true);
    }

    private void TransitionDuration_ValueChanged(object? sender, double seconds)
    {
        // Ignores programmatic writes, a missing session or transition, and NaN or infinite input.
        if (_suppress || _session is null || _transitionRef is not { } reference ||
            !double.IsFinite(seconds)) return;

        // The first change opens a right-edge resize, and later changes reuse it until
        // EndTransitionEdit clears it; if no resize can be opened, nothing happens.
        _transitionEdit ??= TransitionDrag.BeginResize(
            _session, reference, rightEdge: true, expandLinks: _transitionExpandLinks);
        if (_transitionEdit is null) return;

        var fps = _session.ActiveTimeline.Rate.FramesPerSecond;
        // Seconds are rounded to whole frames: 0.5 s at 30 fps applies 15 frames, and 0.52 s at 25
        // fps applies 13.
        _transitionEdit.Apply((int)Math.Round(seconds * fps));
        // Only a preview event here; ClipEdited waits for the commit.
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Close the session's length edit, if one is open.
    ///
    /// <c>true</c> commits it; <c>false</c> cancels the whole run.
    /// </summary>
    private void EndTransitionEdit(bool commit)
    {
        if (_transitionEdit is not { } edit) return;
        // Cleared before Commit or Cancel runs, so a nested call, such as a LostFocus raised
        // during the commit, finds no edit and returns.
        _transitionEdit = null;
        if (!commit)
        {
            edit.Cancel();
            return;
        }

        // A commit that reports failure raises no event.
        if (edit.Commit()) ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private void TransitionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        if (_session is null || _transitionRef is not { } reference) return;
        if (TransitionTypeBox.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string name ||
            !Enum.TryParse<TransitionType>(name, out var type)) return;

        // Any pending length change is committed as its own step before the type command runs.
        EndTransitionEdit(commit: true);
        // Compares the parsed type with the medium default cached in the box's Tag.
        TransitionTypeRow.CanReset = !Equals(type, TransitionTypeBox.Tag);

        if (TransitionCommands.SetType(_session, reference, type).Ok)
            ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private void TransitionCurve_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        if (_session is null || _transitionRef is not { } reference) return;
        if (TransitionCurveBox.SelectedItem is not ComboBoxItem { Tag: string curve }) return;

        EndTransitionEdit(commit: true);

        // Any tag other than "smooth" maps to linear.
        var interpolation = curve == "smooth" ? Interpolation.smooth : Interpolation.linear;
        TransitionCurveRow.CanReset = interpolation == Interpolation.smooth;
        if (TransitionCommands.SetCurve(_session, reference, interpolation, _transitionExpandLinks).Ok)
            ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private void TransitionRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _transitionRef is not { } reference) return;
        EndTransitionEdit(commit: true);
        if (TransitionCommands.Remove(_session, reference, _transitionExpandLinks).Ok)
            ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private static void SelectComboByTag(ComboBox box, string tag)
    {
        // Selects the first item whose string Tag matches; with no match the selection is left as
        // it was.
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is ComboBoxItem { Tag: string itemTag } && itemTag == tag)
            {
                box.SelectedIndex = i;
                return;
            }
        }
    }

    // ---------------------------------------------------------------
    // Colour wheels.
    // ---------------------------------------------------------------

    private void RefreshWheelPads()
    {
        // Each pad draws its own stored X/Y pair.
        DrawWheelPad(LiftWheelPad, _gradeLiftX, _gradeLiftY);
        DrawWheelPad(GammaWheelPad, _gradeGammaX, _gradeGammaY);
        DrawWheelPad(GainWheelPad, _gradeGainX, _gradeGainY);
    }

    private static void DrawWheelPad(Canvas pad, double x, double y)
    {
        if (pad is null) return;
        // The pad is redrawn from scratch each time: two crosshair lines and one dot.
        pad.Children.Clear();

        var padSize = Math.Min(pad.ActualWidth, pad.ActualHeight);
        // Before layout the size can be zero, so anything under 10 px falls back to 88.
        if (padSize < 10) padSize = 88;
        var center = padSize / 2;
        var cy = padSize / 2;
        // The 4 px inset keeps the dot range and crosshair inside the pad edge.
        var maxRadius = padSize / 2 - 4;

        pad.Children.Add(new Line
        {
            X1 = 4, Y1 = cy, X2 = padSize - 4, Y2 = cy,
            Stroke = AppTheme.Border.SubtleBrush,
            StrokeThickness = 1,
            IsHitTestVisible = false,
        });
        pad.Children.Add(new Line
        {
            X1 = center, Y1 = 4, X2 = center, Y2 = padSize - 4,
            Stroke = AppTheme.Border.SubtleBrush,
            StrokeThickness = 1,
            IsHitTestVisible = false,
        });

        // Y grows upward, unlike canvas Y. On an 88 px pad (centre 44, radius 40), x = 0.5 and y =
        // 0.5 place the dot at (64, 24).
        var dotX = center + Math.Clamp(x, -1.0, 1.0) * maxRadius;
        var dotY = cy - Math.Clamp(y, -1.0, 1.0) * maxRadius;
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = AppTheme.Accent.TimecodeBrush,
            IsHitTestVisible = false,
        };
        // Offsets by half the 10 px size so the dot is centred on the point.
        Canvas.SetLeft(dot, dotX - 5);
        Canvas.SetTop(dot, dotY - 5);
        pad.Children.Add(dot);
    }

    private void WheelPad_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Without a session or a selected clip, the press is not handled and no drag starts.
        if (sender is not Canvas pad || _session is null || _clipIds.Count == 0) return;

        Focus(FocusState.Programmatic);
        _wheelPadActive = pad;
        // Capture keeps move events arriving even when the pointer leaves the pad.
        pad.CapturePointer(e.Pointer);
        UpdateWheelFromPoint(pad, e.GetCurrentPoint(pad).Position);
        e.Handled = true;
    }

    private void WheelPad_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Only the pad that started the drag responds to moves.
        if (_wheelPadActive is null || sender is not Canvas pad || pad != _wheelPadActive) return;
        UpdateWheelFromPoint(pad, e.GetCurrentPoint(pad).Position);
        e.Handled = true;
    }

    private void WheelPad_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_wheelPadActive is not null)
        {
            // Any exception from releasing capture is swallowed, so the commit below still runs.
            try { _wheelPadActive.ReleasePointerCapture(e.Pointer); }
            catch { }
            EndLiveEdit(commit: true);
        }
        _wheelPadActive = null;
    }

    private void WheelPad_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Capture loss ends the drag with a commit, like a release.
        if (_wheelPadActive is not null) EndLiveEdit(commit: true);
        _wheelPadActive = null;
    }

    private void UpdateWheelFromPoint(Canvas pad, Point pos)
    {
        // Uses the same geometry as DrawWheelPad, so a point maps back to the value that draws the
        // dot there.
        var padSize = Math.Min(pad.ActualWidth, pad.ActualHeight);
        if (padSize < 10) padSize = 88;
        var center = padSize / 2;
        var cy = padSize / 2;
        var maxRadius = padSize / 2 - 4;

        // Clamping to the square and then scaling back to length 1 keeps the value inside the unit
        // disc. The corner point (84, 4) on an 88 px pad gives dx = dy = 1 and a length of about
        // 1.414, which becomes about 0.707 each.
        var dx = Math.Clamp((pos.X - center) / maxRadius, -1.0, 1.0);
        var dy = Math.Clamp((cy - pos.Y) / maxRadius, -1.0, 1.0);
        var dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist > 1.0) { dx /= dist; dy /= dist; }

        // Suppressed so that writing the stored grade values does not fire field handlers.
        _suppress = true;
        if (pad == LiftWheelPad) { _gradeLiftX = dx; _gradeLiftY = dy; }
        else if (pad == GammaWheelPad) { _gradeGammaX = dx; _gradeGammaY = dy; }
        else if (pad == GainWheelPad) { _gradeGainX = dx; _gradeGainY = dy; }
        _suppress = false;

        DrawWheelPad(pad, dx, dy);

        if (_session is not null && _clipIds.Count > 0)
        {
            // The live edit starts lazily on the first update of a drag, and the release or
            // capture-loss handlers commit it.
            if (!_live.IsActive) _live.Begin(_session);

            // Sends only the two keys of the pad being dragged; any pad other than lift or gamma
            // is treated as gain.
            IReadOnlyDictionary<string, double> changed = pad == LiftWheelPad
                ? new Dictionary<string, double> { ["lift_x"] = _gradeLiftX, ["lift_y"] = _gradeLiftY }
                : pad == GammaWheelPad
                    ? new Dictionary<string, double> { ["gamma_x"] = _gradeGammaX, ["gamma_y"] = _gradeGammaY }
                    : new Dictionary<string, double> { ["gain_x"] = _gradeGainX, ["gain_y"] = _gradeGainY };

            // The values go through the live edit under "color.wheels" instead of being committed
            // on each move.
            _live.Mutate(() => ApplyLiveGradeValues("color.wheels", changed));
        }
        // Raised on every update, even when no live edit could be applied.
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
    }

    private void WheelBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border) return;
        // Pad geometry comes from actual size, so any border resize redraws all three pads.
        RefreshWheelPads();
    }
}
