using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Dalrenor.App.Services;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Windows.Foundation;
using Windows.System;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl
{
	private void ShowTrackHeaderContextMenu(FrameworkElement anchor, Point at, string? trackId)
	{
		if (_session is null)
		{
			return;
		}

		var timeline = _session.ActiveTimeline;
		var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
		// With a null id, or an id not found, the index is -1 and only the generic add-track menu
		// is shown.
		var trackIndex = trackId is null
			? -1
			: timeline.Tracks.FindIndex(t => string.Equals(t.Id, trackId, StringComparison.Ordinal));

		if (trackIndex >= 0)
		{
			var track = timeline.Tracks[trackIndex];
			var trackLabel = TrackDisplayLabel(timeline, trackIndex);
			var clipLockedOnTrack = track.Clips.Any(c => !string.IsNullOrEmpty(c.MulticamGroupId));
			// Deleting is disabled for the last remaining track, for a locked track, and for a
			// track holding any clip with a multicam group.
			var canDeleteTrack = timeline.Tracks.Count > 1 && !clipLockedOnTrack && !track.Locked;

			if (track.Type == ClipType.audio)
			{
				AddMenuAction(flyout, "Add Audio Track Above", () => TryAddTrack(ClipType.audio, trackIndex));
				AddMenuAction(flyout, "Add Audio Track Below", () => TryAddTrack(ClipType.audio, trackIndex + 1));
				AddMenuAction(flyout, "Add Video Track", () => TryAddTrack(ClipType.video));
			}
			else
			{
				AddMenuAction(flyout, "Add Video Track Above", () => TryAddTrack(ClipType.video, trackIndex));
				AddMenuAction(flyout, "Add Video Track Below", () => TryAddTrack(ClipType.video, trackIndex + 1));
				AddMenuAction(flyout, "Add Audio Track", () => TryAddTrack(ClipType.audio));
			}

			flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
			AddMenuAction(flyout, track.Locked ? "Unlock Track " + trackLabel : "Lock Track " + trackLabel, () => TryToggleTrackLocked(trackId!));
			AddMenuAction(flyout, "Delete Track " + trackLabel, () => TryRemoveTrack(trackId!), enabled: canDeleteTrack);
		}
		else
		{
			AddMenuAction(flyout, "Add Video Track", () => TryAddTrack(ClipType.video));
			AddMenuAction(flyout, "Add Audio Track", () => TryAddTrack(ClipType.audio));
		}

		Dalrenor.App.Controls.Shared.WindowPopout.ShowContextMenuAt(flyout, anchor, at);
	}
	private string ClipLabel(Clip clip)
	{
		if (!string.IsNullOrWhiteSpace(clip.TextContent))
		{
			return clip.TextContent;
		}

		if (_session is not null)
		{
			var entry = _session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
			if (entry is not null && !string.IsNullOrWhiteSpace(entry.Name))
			{
				return entry.Name;
			}
		}

		// The label falls back from text content, to the manifest entry name, to the raw media
		// ref, and finally to the media type name.
		return !string.IsNullOrEmpty(clip.MediaRef) ? clip.MediaRef : clip.MediaType.ToString();
	}

	private static global::Windows.UI.Color TrackColor(ClipType type) => type switch
	{
		ClipType.video => Dalrenor.App.Theme.AppTheme.TrackColor.Video,
		ClipType.audio => Dalrenor.App.Theme.AppTheme.TrackColor.Audio,
		ClipType.image => Dalrenor.App.Theme.AppTheme.TrackColor.Image,
		ClipType.text => Dalrenor.App.Theme.AppTheme.TrackColor.Text,
		ClipType.lottie => Dalrenor.App.Theme.AppTheme.TrackColor.Lottie,
		ClipType.sequence => Dalrenor.App.Theme.AppTheme.TrackColor.Sequence,
		_ => Dalrenor.App.Theme.AppTheme.Background.Prominent,
	};

	// ---- playhead interaction ---------------------------------------------

	private void SyncPlayheadTransforms(double? overrideLiveLeft = null)
	{
		// The source of the left edge is chosen in priority order: an explicit live offset, then a
		// programmatic scroll still in flight, then the viewer's committed offset.
		var left = overrideLiveLeft ?? _pendingScrollX ?? BodyScroll.HorizontalOffset;
		var timelineX = _playheadFrame * _pixelsPerFrame;
		var scrollX = timelineX - left;

		RulerTransform.X = _viewLeft - left;
		PlayheadTransform.X = LocalX(timelineX);
		RulerPlayheadTransform.X = scrollX;
		PlayheadHeadTransform.X = scrollX - 3;
	}

	private void UpdatePlayheadVisual(double? overrideLiveLeft = null)
	{
		SyncPlayheadTransforms(overrideLiveLeft);
		PlayheadLine.Height = Math.Max(BodyContent.Height, 40);

		if (EditorEditContext.Current.ToolMode == EditorToolMode.Blade && _bladeHoverPoint is { } hover)
		{
			UpdateBladeIndication(hover);
		}
	}

	private void UpdateLabels()
	{
		var timeline = _session?.ActiveTimeline;
		var rate = timeline?.Rate ?? new FrameRate(30, 1);
		PlayheadLabel.Text = TimelineGeometry.FormatTimecode(
			_playheadFrame,
			rate.Nominal,
			timeline?.UsesDropFrame ?? false);
		// Live zoom readout: “Zoom · visible span” for the current viewport; plain "Zoom"
		// when no span text is available.
		var zoomText = TimelineZoom.FormatViewSpan(_viewWidth, _pixelsPerFrame, rate);
		// An empty span string gives the bare "Zoom" label.
		ZoomLabel.Text = zoomText.Length == 0 ? "Zoom" : ("Zoom · " + zoomText);
	}

	private void PersistPlayhead()
	{
		PersistViewState();
	}

	private void PersistViewState(string? timelineId = null)
	{
		if (_session is null)
		{
			return;
		}

		// The caller's id wins, then the project's active id, then the active timeline's own id.
		var tid = timelineId ?? _session.ProjectFile.ActiveTimelineId ?? _session.ActiveTimeline.Id;
		// Projects may load without a view-state map, so it is created on first write.
		_session.ProjectFile.ViewStates ??= new Dictionary<string, TimelineViewState>();
		if (!_session.ProjectFile.ViewStates.TryGetValue(tid, out var view))
		{
			view = new TimelineViewState();
			_session.ProjectFile.ViewStates[tid] = view;
		}

		view.PlayheadFrame = _playheadFrame;
		view.ZoomScale = _pixelsPerFrame;
		// The offset is stored as a pending offset if one exists, and never stored negative.
		view.ScrollOffsetX = Math.Max(0, _pendingScrollX ?? BodyScroll.HorizontalOffset);
	}

	// ---- toolbar ----------------------------------------------------------

	private void Mode_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not Microsoft.UI.Xaml.Controls.Primitives.ToggleButton tb || tb.Tag is not string tag)
		{
			return;
		}

		EditorEditContext.Current.ToolMode = Enum.Parse<EditorToolMode>(tag);
		SyncModeUi();
		Rebuild();
	}

	private void Option_Click(object sender, RoutedEventArgs e)
	{
		EditorEditContext.Current.RippleDelete = ToggleRipple.IsChecked == true;
		EditorEditContext.Current.OverwriteOnMove = ToggleOverwrite.IsChecked == true;
		EditorEditContext.Current.SnapEnabled = ToggleSnap.IsChecked == true;
	}

	private void SyncModeUi()
	{
		var mode = EditorEditContext.Current.ToolMode;
		ModeSelect.IsChecked = mode == EditorToolMode.Select;
		ModeTrim.IsChecked = mode == EditorToolMode.Trim;
		ModeBlade.IsChecked = mode == EditorToolMode.Blade;
		ToggleRipple.IsChecked = EditorEditContext.Current.RippleDelete;
		ToggleOverwrite.IsChecked = EditorEditContext.Current.OverwriteOnMove;
		ToggleSnap.IsChecked = EditorEditContext.Current.SnapEnabled;

		if (mode != EditorToolMode.Blade)
		{
			ClearBladeIndication();
		}
		else if (_bladeHoverPoint is { } hover)
		{
			UpdateBladeIndication(hover);
		}
	}

	private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomIn();

	private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomOut();

	/// <summary>Zooms in around the playhead (keyboard shortcut; same math as the buttons).</summary>
	public void ZoomIn() => ApplyZoom(_pixelsPerFrame * 1.25, null, persistImmediately: true);

	/// <summary>Zooms out around the playhead (keyboard shortcut; same math as the buttons).</summary>
	public void ZoomOut() => ApplyZoom(_pixelsPerFrame / 1.25, null, persistImmediately: true);

	/// <summary>Refreshes the Select/Trim/Blade + ripple/overwrite/snap toggles from <see cref="EditorEditContext"/> (e.g. after a keyboard shortcut).</summary>
	public void SyncEditModeUi() => SyncModeUi();

	/// <summary>
	/// Refits the timeline so its whole range is on screen—the "Fit" whole-timeline view.
	/// Clears any pending initial/restored view so a late layout pass can't undo it.
	/// </summary>
	public void FitToWindow()
	{
		if (_session is null)
		{
			return;
		}

		// Clearing the pending initial fit and restored scroll keeps a late layout pass from
		// overriding this fit.
		_pendingInitialFit = false;
		_pendingRestoreScrollX = null;
		var fitPpf = TimelineZoom.FitPixelsPerFrame(_session.ActiveTimeline.TotalFrames, LiveViewportWidth());
		ApplyZoomToOffset(fitPpf, 0, null, persistImmediately: true, forceRedrawIfSameZoom: true);
	}

	private void MaybeFitLongTimeline(int durationFrames, bool wasEmpty)
	{
		// Auto-fit applies only when content arrives on a timeline that was empty.
		if (!wasEmpty)
		{
			return;
		}

		// The floor avoids dividing by zero. For example, a 1000 px viewport at 2 px/frame shows
		// 500 frames, so a fit happens only when the duration is over 750 frames.
		var visibleFrames = LiveViewportWidth() / Math.Max(_pixelsPerFrame, 0.0001);
		if (durationFrames > visibleFrames * 1.5)
		{
			FitToWindow();
		}
	}

	private void Fit_Click(object sender, RoutedEventArgs e) => FitToWindow();

	private bool ApplyZoom(double requestedPpf, double? anchorViewportX, double? pinnedY = null, bool persistImmediately = false)
	{
		if (_session is null)
		{
			return false;
		}

		// User interaction supersedes the first-frame fit.
		_pendingInitialFit = false;
		_pendingRestoreScrollX = null;

		var timeline = _session.ActiveTimeline;
		var viewport = LiveViewportWidth();
		var minPpf = TimelineZoom.MinPixelsPerFrame(timeline.TotalFrames, viewport);
		var oldPpf = _pixelsPerFrame;
		// A NaN or infinite request keeps the old zoom, which then counts as equivalent and
		// returns false.
		var newPpf = double.IsFinite(requestedPpf)
			? Math.Clamp(requestedPpf, minPpf, 40)
			: oldPpf;
		if (TimelineZoom.AreEquivalent(newPpf, oldPpf))
		{
			return false;
		}

		var currentOffset = _pendingScrollX ?? BodyScroll.HorizontalOffset;
		var oldContentWidth = TimelineZoom.ContentWidth(timeline.TotalFrames, newPpf, viewport);
		var maxOffset = Math.Max(0, oldContentWidth - viewport);
		var targetOffset = anchorViewportX is { } cursorX
			? TimelineZoom.CursorAnchoredOffset(cursorX, oldPpf, newPpf, currentOffset, viewport, maxOffset)
			: TimelineZoom.PlayheadAnchoredOffset(_playheadFrame, oldPpf, newPpf, currentOffset, viewport, maxOffset);

		ApplyZoomToOffset(newPpf, targetOffset, pinnedY, persistImmediately, forceRedrawIfSameZoom: false);
		return true;
	}

	/// <summary>
	/// Rebuilds zoom geometry with an explicit scroll restoration instead of deriving
	/// it from playhead position. Fit needs this because the playhead may sit anywhere
	/// while the viewport must land on an explicit offset.
	/// </summary>
	private void ApplyZoomToOffset(double newPpf, double targetOffset, double? pinnedY, bool persistImmediately, bool forceRedrawIfSameZoom)
	{
		var timeline = _session?.ActiveTimeline;
		if (timeline is null)
		{
			return;
		}

		var zoomChanged = !TimelineZoom.AreEquivalent(newPpf, _pixelsPerFrame);
		var oldScroll = _pendingScrollX ?? BodyScroll.HorizontalOffset;
		var viewport = LiveViewportWidth();
		var contentWidth = TimelineZoom.ContentWidth(timeline.TotalFrames, newPpf, viewport);
		var maxOffset = Math.Max(0, contentWidth - viewport);
		var newOffset = Math.Clamp(double.IsFinite(targetOffset) ? targetOffset : 0, 0, maxOffset);

		// At the same zoom, nothing happens unless a redraw is forced and the offset actually
		// moves by more than half a pixel.
		if (!zoomChanged && (!forceRedrawIfSameZoom || Math.Abs(oldScroll - newOffset) <= 0.5))
		{
			return;
		}

		var currentY = pinnedY ?? BodyScroll.VerticalOffset;
		_pixelsPerFrame = newPpf;
		_pendingScrollX = newOffset;
		BeginZoomGesture();

		// Geometry cannot be rebuilt while a rebuild is on the stack. One full Rebuild is queued
		// instead, and the flag keeps repeated zooms from queuing more than one.
		if (_rebuilding)
		{
			if (!_rebuildDeferred)
			{
				_rebuildDeferred = true;
				DispatcherQueue.TryEnqueue(() =>
				{
					_rebuildDeferred = false;
					Rebuild();
				});
			}
		}
		else
		{
			_geo = TimelineGeometry.FromTimeline(timeline, _pixelsPerFrame, 0, 0);
			var width = contentWidth;
			var height = Math.Max(120, _geo.ContentHeight);

			_rebuilding = true;
			_viewportTimer?.Stop();
			var deferStripSettle = false;
			try
			{
				BodyContent.Width = width;
				BodyContent.Height = height;
				// Forces layout so the live viewport width reflects the new content size, for
				// example a scroll bar appearing or disappearing. The offset is then clamped again
				// against it.
				BodyScroll.UpdateLayout();
				viewport = LiveViewportWidth();
				maxOffset = Math.Max(0, width - viewport);
				newOffset = Math.Clamp(newOffset, 0, maxOffset);
				_pendingScrollX = newOffset;

				if (SyncViewportSurfaces(height, newOffset))
				{
					deferStripSettle = true;
				}

				DrawLanes(timeline);
				BodyScroll.ChangeView(newOffset, currentY, null, disableAnimation: true);
				if (pinnedY is not null)
				{
					ApplyHeaderVerticalOffset(currentY);
				}

				// ChangeView commits asynchronously, so the playhead is placed using the target
				// offset, not the viewer's still-old HorizontalOffset.
				UpdatePlayheadVisual(newOffset);
				UpdateLabels();
			}
			finally
			{
				_rebuilding = false;
			}

			if (deferStripSettle)
			{
				ScheduleHeaderVerticalSync();
			}

			ScheduleScrollCommitVerification(newOffset, currentY, pinnedY is not null);
			NotifyViewportWidthIfChanged();
		}

		if (persistImmediately)
		{
			PersistViewState();
		}

		if (zoomChanged)
		{
			ZoomChanged?.Invoke(this, _pixelsPerFrame);
		}
	}

	/// <summary>
	/// Marks a zoom gesture as in progress and (re)starts a short settle timer, so the lanes are
	/// redrawn once at the final zoom after input pauses instead of once per intermediate step.
	/// </summary>
	private void BeginZoomGesture()
	{
		_isZooming = true;

		if (_zoomSettleTimer is null)
		{
			_zoomSettleTimer = DispatcherQueue.CreateTimer();
			_zoomSettleTimer.Interval = TimeSpan.FromMilliseconds(150);
			_zoomSettleTimer.IsRepeating = false;
			_zoomSettleTimer.Tick += ZoomSettleTimer_Tick;
		}

		_zoomSettleTimer.Stop();
		_zoomSettleTimer.Start();
	}

	private void ZoomSettleTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
	{
		// The timer is one-shot, but it is stopped anyway so a tick that is already queued does
		// not run again.
		sender.Stop();
		if (!_isZooming)
		{
			return;
		}

		_isZooming = false;
		_preferCachedStrip = true;
		// Remember the final zoom (ViewState) as soon as the gesture settles, so a quit right
		// after zooming restores it instead of reverting.
		PersistViewState();

		// A rebuild that is in progress draws the lanes itself, so settling stops here.
		if (_session?.ActiveTimeline is not { } timeline || _rebuilding)
		{
			return;
		}

		var headerChanged = SyncViewportSurfaces(Math.Max(120, BodyContent.Height));
		DrawLanes(timeline);
		UpdatePlayheadVisual();
		if (headerChanged)
		{
			ScheduleHeaderVerticalSync();
		}
	}

	/// <summary>
	/// The scroll viewer commits offsets asynchronously. Re-assert the expected viewport once
	/// layout/commit has settled so a later repaint does not use the wrong offset.
	/// </summary>
	private void ScheduleScrollCommitVerification(double targetX, double targetY, bool enforceY)
	{
		// Each call bumps the version, so only the most recently scheduled check acts; older
		// queued checks see a newer version and return without touching the view.
		var version = ++_scrollCommitVersion;
		if (!DispatcherQueue.TryEnqueue(() =>
		{
			if (_scrollCommitVersion != version)
			{
				return;
			}

			var x = BodyScroll.HorizontalOffset;
			var y = BodyScroll.VerticalOffset;
			var xOff = Math.Abs(x - targetX) > 0.5;
			var yOff = enforceY && Math.Abs(y - targetY) > 0.5;
			if (xOff || yOff)
			{
				BodyScroll.ChangeView(
					xOff ? targetX : x,
					enforceY ? targetY : y,
					null,
					disableAnimation: true);
				if (enforceY)
				{
					ApplyHeaderVerticalOffset(targetY);
				}
			}

			// The pending offset is dropped only when X really landed on this target. Otherwise it
			// stays in force so the redraw logic keeps using the intended offset.
			if (!xOff && _pendingScrollX is { } pendingX && Math.Abs(pendingX - targetX) <= 0.5)
			{
				_pendingScrollX = null;
			}

			_pinningVerticalScroll = false;
		}))
		{
			_pinningVerticalScroll = false;
		}
	}

	private void BodyScroll_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
	{
		if (!_pinningVerticalScroll)
		{
			_lastBodyScrollY = BodyScroll.VerticalOffset;
		}

		// Once the view actually lands on our target offset, stop forcing it; otherwise release
		// it on a final event outside a rebuild or zoom gesture.
		if (_pendingScrollX is { } target)
		{
			var settled = Math.Abs(BodyScroll.HorizontalOffset - target) <= 0.5;
			// The target is released once the view reaches it, or on a final, non-intermediate
			// event outside a rebuild or zoom. That keeps a target that can't be reached from
			// pinning the view forever.
			if (settled || (!e.IsIntermediate && !_rebuilding && !_isZooming))
			{
				_pendingScrollX = null;
			}
		}

		SyncPlayheadTransforms();

		if (EditorEditContext.Current.ToolMode == EditorToolMode.Blade && _bladeHoverPoint is { } hover)
		{
			var adjusted = new Point(hover.X, hover.Y + BodyScroll.VerticalOffset - _bladeHoverVerticalOffset);
			UpdateBladeIndication(adjusted);
		}

		if (_syncingScroll || _rebuilding)
		{
			return;
		}

		SyncHeaderScrollToBody();

		// While a programmatic horizontal pan is still pending at the drawn offset, do not repaint.
		if (_pendingScrollX is { } pendingX && Math.Abs(pendingX - _viewLeft) <= 0.5)
		{
			return;
		}

		// Redraw the lanes whenever the drawn offset or width falls out of step with the
		// actual scroll/viewport; otherwise persist the view once scrolling settles.
		if (Math.Abs(BodyScroll.HorizontalOffset - _viewLeft) > 0.5
			|| Math.Abs(LiveViewportWidth() - _viewWidth) > 0.5)
		{
			RequestViewportRedraw();
		}
		else if (!e.IsIntermediate)
		{
			PersistViewState();
		}
	}

	private void HeaderScroll_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
	{
		if (_syncingScroll)
		{
			return;
		}

		// Ignore our own settle repopulation echo so it cannot drift the header strip.
		if (_expectedHeaderSyncY is { } expectedY)
		{
			_expectedHeaderSyncY = null;
			if (Math.Abs(HeaderScroll.VerticalOffset - expectedY) <= 0.5)
			{
				return;
			}
		}

		if (Math.Abs(BodyScroll.VerticalOffset - HeaderScroll.VerticalOffset) <= 0.5)
		{
			return;
		}

		// The flag stops the body's ViewChanged from syncing the header back while the body is
		// moved to match it.
		_syncingScroll = true;
		BodyScroll.ChangeView(BodyScroll.HorizontalOffset, HeaderScroll.VerticalOffset, null, disableAnimation: true);
		_syncingScroll = false;
	}

	private void Timeline_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
	{
		var point = e.GetCurrentPoint(this);
		var props = point.Properties;
		var delta = props.MouseWheelDelta;

		var hasControl = ModifierHeld(VirtualKey.Control) || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control);
		var hasShift = ModifierHeld(VirtualKey.Shift) || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift);
		// Alt is reserved; Windows can expose Alt+wheel as horizontal wheel movement.
		var hasAlt = ModifierHeld(VirtualKey.Menu) || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Menu);
		var action = TimelineWheel.Resolve(hasControl, hasShift, hasAlt, props.IsHorizontalMouseWheel);
		if (action == TimelineWheelAction.None)
		{
			return;
		}

		e.Handled = true;
		// Handled is set before this check so the event stops bubbling. The same wheel notice can
		// still reach more than one handler, and the timestamp makes sure it is applied once.
		if (point.Timestamp == _lastWheelTimestamp)
		{
			return;
		}

		_lastWheelTimestamp = point.Timestamp;
		if (delta == 0)
		{
			return;
		}

		var fromViewport = sender == BodyScroll || sender == HeaderScroll;
		// The viewer may already have moved vertically in response to this wheel notice. Using the
		// last recorded Y puts that move back, and the pin stops BodyScroll_ViewChanged from
		// overwriting the recorded value in the meantime.
		var verticalOffset = fromViewport ? _lastBodyScrollY : BodyScroll.VerticalOffset;
		if (fromViewport)
		{
			_pinningVerticalScroll = true;
		}

		switch (action)
		{
			case TimelineWheelAction.Zoom:
				var factor = TimelineWheel.ZoomFactorForDelta(delta);
				var cursorX = WheelViewportX(e);
				if (!ApplyZoom(_pixelsPerFrame * factor, cursorX, fromViewport ? verticalOffset : null))
				{
					// A zoom that changed nothing (clamped or equivalent) would otherwise leave
					// the viewer's own vertical wheel scroll in place, so the recorded Y is
					// restored.
					if (fromViewport)
					{
						var keepX = _pendingScrollX ?? BodyScroll.HorizontalOffset;
						BodyScroll.ChangeView(keepX, verticalOffset, null, disableAnimation: true);
						ApplyHeaderVerticalOffset(verticalOffset);
						ScheduleScrollCommitVerification(keepX, verticalOffset, enforceY: true);
					}
				}

				break;
			default:
				// A vertical wheel gives a positive delta for "up", which is negated so up pans
				// left. Horizontal wheels already point the right way.
				var direction = props.IsHorizontalMouseWheel ? delta : -delta;
				var viewport = LiveViewportWidth();
				// Width is NaN before a rebuild has sized the content. Treating content as one
				// viewport wide makes maxOffset 0.
				var contentWidth = double.IsNaN(BodyContent.Width) ? viewport : BodyContent.Width;
				var maxOffset = Math.Max(0, contentWidth - viewport);
				var currentX = _pendingScrollX ?? BodyScroll.HorizontalOffset;
				var x = Math.Clamp(currentX + direction, 0, maxOffset);
				_pendingScrollX = x;
				BodyScroll.ChangeView(x, verticalOffset, null, disableAnimation: true);
				if (fromViewport)
				{
					ApplyHeaderVerticalOffset(verticalOffset);
				}

				ScheduleScrollCommitVerification(x, verticalOffset, enforceY: fromViewport);
				break;
		}
	}

	private double WheelViewportX(PointerRoutedEventArgs e)
	{
		var viewport = Math.Max(1, LiveViewportWidth());
		var x = e.GetCurrentPoint(BodyScroll).Position.X;
		// A pointer left of the viewer, or with no position, anchors the zoom at the viewport
		// centre.
		if (double.IsNaN(x) || x < 0)
		{
			return viewport / 2;
		}

		return Math.Clamp(x, 0, viewport);
	}

	private static bool ModifierHeld(VirtualKey key)
	{
		var vk = key switch
		{
			VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift => VkShift,
			VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl => VkControl,
			VirtualKey.Menu => VkMenu,
			_ => (int)key,
		};

		// The high bit of GetAsyncKeyState means the key is down right now. The per-thread key
		// state is a second source when that bit is not set.
		if ((GetAsyncKeyState(vk) & 0x8000) != 0)
		{
			return true;
		}

		return Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
			.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
	}

	public event EventHandler? ScrubStarted;

	public event EventHandler? ScrubEnded;

	private void Playhead_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// Only one pointer interaction can run at a time: clip drag, marquee, playhead drag, ruler
		// seek or mark drag.
		if (_dragKind != DragKind.None || _marqueeSelecting || _draggingPlayhead || _seeking || _markDragKind != MarkDragKind.None)
		{
			return;
		}

		if (!e.GetCurrentPoint(RulerHost).Properties.IsLeftButtonPressed)
		{
			return;
		}

		ClearBladeIndication();
		_draggingPlayhead = true;
		ScrubStarted?.Invoke(this, EventArgs.Empty);
		// If capture fails, the scrub ends at once so every ScrubStarted is still paired with a
		// ScrubEnded and the position is saved.
		if ((sender as UIElement)?.CapturePointer(e.Pointer) != true)
		{
			_draggingPlayhead = false;
			PersistPlayhead();
			ScrubEnded?.Invoke(this, EventArgs.Empty);
		}

		e.Handled = true;
	}

	private void Playhead_PointerMoved(object sender, PointerRoutedEventArgs e)
	{
		if (!_draggingPlayhead)
		{
			return;
		}

		double x = e.GetCurrentPoint(RulerHost).Position.X;
		SeekFromViewportX(x);
		MaybeAutoScrollViewportX(x);
		e.Handled = true;
	}

	private void Playhead_PointerReleased(object sender, PointerRoutedEventArgs e)
	{
		if (!_draggingPlayhead)
		{
			return;
		}

		_draggingPlayhead = false;
		PersistPlayhead();
		ScrubEnded?.Invoke(this, EventArgs.Empty);
		if (sender is UIElement element)
		{
			element.ReleasePointerCapture(e.Pointer);
		}

		e.Handled = true;
	}

	private void Playhead_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
	{
		if (!_draggingPlayhead)
		{
			return;
		}

		// Losing capture ends the scrub just like a release, so ScrubEnded is never skipped.
		_draggingPlayhead = false;
		PersistPlayhead();
		ScrubEnded?.Invoke(this, EventArgs.Empty);
	}

	private void RulerCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		if (_dragKind != DragKind.None || _marqueeSelecting || _draggingPlayhead || _seeking || _markDragKind != MarkDragKind.None)
		{
			return;
		}

		Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(RulerHost);
		if (point.Properties.IsRightButtonPressed)
		{
			ShowRulerContextMenu(RulerHost, point.Position);
			e.Handled = true;
			return;
		}

		if (!point.Properties.IsLeftButtonPressed)
		{
			return;
		}

		ClearBladeIndication();
		_seeking = true;
		ScrubStarted?.Invoke(this, EventArgs.Empty);
		SeekFromViewportX(point.Position.X);
		// Seeking has already moved the playhead. A failed capture still saves it and closes the
		// scrub pair.
		if (!RulerHost.CapturePointer(e.Pointer))
		{
			_seeking = false;
			PersistPlayhead();
			ScrubEnded?.Invoke(this, EventArgs.Empty);
		}

		e.Handled = true;
	}

	private void RulerCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
	{
		// A mark drag takes priority over seeking and consumes the move.
		if (_markDragKind != MarkDragKind.None)
		{
			HandleMarkDragMoved(e);
			return;
		}

		if (!_seeking)
		{
			return;
		}

		Point point = e.GetCurrentPoint(RulerHost).Position;
		SeekFromViewportX(point.X);
		MaybeAutoScrollViewportX(point.X);
		e.Handled = true;
	}

}
