/*
 * Reacts to the native media player finishing or failing and keeps the shared playback clock,
 * audio playback and pending-play flags consistent when that happens. On a timeline tab it moves
 * playback to the next clip; otherwise it parks playback on the last frame. It also captures the
 * displayed frame to a PNG in the local captures folder and redraws the guide overlay (grid, safe
 * zones, centre cross, format reference) inside the letterboxed project box. The rest rebuilds the
 * tab strip, the transport layout, timecode labels and the scrub fill. Player events are re-queued
 * onto the control's DispatcherQueue before any clock, audio or UI state is touched.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Icons = Dalrenor.App.Controls.Shared.Icons;
using Dalrenor.Core.Session;
using Dalrenor.Core.Editing;
using Dalrenor.Media;
using Windows.System;
using Windows.UI;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Dalrenor.App.Controls;

/// <summary>
/// Program monitor: placeholder while no media is selected, native MediaPlayerElement
/// for playable video (seek + sequential play), determinate software frames for
/// image/lottie, and WinUI audio waveform for audio.
/// </summary>
public sealed partial class PreviewHostControl : UserControl
{
    /// <summary>
    /// Runs when the native player reaches the end of its source; all work is queued onto the UI
    /// dispatcher because the event may be raised off the UI thread.
    /// </summary>
    private void SourcePlayer_MediaEnded(MediaPlayer sender, object args)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Rechecked inside the queued callback because the monitor may have left native video,
            // or the clock may have been paused, by the time it runs.
            if (!UsesNativeVideo) return;
            if (_clock?.IsPlaying != true) return;

            // On a timeline tab the end of one clip's file is not the end of the preview, so
            // playback moves on to whatever follows that clip.
            if (UsesNativeTimelineVideo)
            {
                AdvanceNativeTimelinePastCurrentClip();
                return;
            }

            _pendingNativePlay = false;
            // Parks on the last valid frame, for example duration 300 seeks to 299, and an empty
            // duration of 0 clamps to frame 0.
            var lastFrame = MonitorDurationFrames;
            _clock?.SeekToFrame(Math.Max(0, lastFrame - 1));
            _clock?.Pause();
            // Audio is paused at the same frame the clock settled on, so sound and picture stay
            // aligned for the next play.
            if (_audioPlayback.IsReady)
                _audioPlayback.PauseAtFrame(_clock?.CurrentFrame ?? 0);
        });
    }

    /// <summary>
    /// The error message is read from the event args before queuing, so the queued callback only
    /// uses the captured string.
    /// </summary>
    private void SourcePlayer_MediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        var message = args.ErrorMessage;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!UsesNativeVideo) return;
            // Drops the failed native source, stops the clock, and falls back to a forced software
            // frame so the monitor still shows the current position.
            ClearNativeSource();
            _clock?.Pause();
            _pendingNativePlay = false;
            SetStatusText(ShortStatus(message));
            if (_audioPlayback.IsReady)
                _audioPlayback.PauseAtFrame(_clock?.CurrentFrame ?? 0);
            RequestFrame(_clock?.CurrentFrame ?? 0, force: true);
            UpdateLabels(_clock?.CurrentFrame ?? 0);
        });
    }

    /// <summary>
    /// Treats the native player as unable to present when it reports zero natural width and height,
    /// or, on a timeline tab, when the session cannot seek. Exceptions matched by
    /// IsNativePlayerFault also count as unable to present; any other exception propagates.
    /// </summary>
    private bool NativeCannotPresent(MediaPlayer player)
    {
        try
        {
            var s = player.PlaybackSession;
            if (s.NaturalVideoWidth == 0 && s.NaturalVideoHeight == 0) return true;
            return _tabs.IsTimeline && !s.CanSeek;
        }
        catch (Exception ex) when (IsNativePlayerFault(ex))
        {
            return true;
        }
    }

    /// <summary>
    /// Jumps the clock to the end frame of the current native clip and hands off to native or
    /// software preview for that frame. For example, a clip ending at 240 in a 600-frame preview
    /// continues at 240, while a clip ending at 700 is capped to 600, so playback stops at 599.
    /// </summary>
    private void AdvanceNativeTimelinePastCurrentClip()
    {
        if (_clock == null || _nativeTimelineClip == null) return;

        // Captured before seeking so the resume decision reflects whether playback was running
        // when the clip ended.
        var wasPlaying = _clock.IsPlaying;
        // Align to the current clip's timeline end — but never past the preview end.
        var nextFrame = Math.Min(_nativeTimelineClip.EndFrame, MonitorDurationFrames);

        // Reaching the preview end stops everything: the player, clock and audio are paused at the
        // last frame, and both transition flags are cleared.
        if (nextFrame >= MonitorDurationFrames)
        {
            _pendingNativePlay = false;
            _awaitingNativeClipSettle = false;
            _sourcePlayer.Pause();
            var last = Math.Max(0, MonitorDurationFrames - 1);
            _clock.SeekToFrame(last);
            _clock.Pause();
            if (_audioPlayback.IsReady) _audioPlayback.PauseAtFrame(last);
            return;
        }

        // Set before the seek and reconfiguration, so a clip transition is flagged while the next
        // clip's native source is prepared.
        _awaitingNativeClipSettle = true;
        _clock.SeekToFrame(nextFrame);
        // ConfigureTimelineNative picks the source for the new frame, which is why
        // UsesNativeTimelineVideo is checked only afterwards.
        ConfigureTimelineNative(nextFrame);
        if (UsesNativeTimelineVideo)
        {
            SeekNativeToMonitorFrame(nextFrame);
            ShowNativeSource();
            if (wasPlaying)
            {
                // When the next source has not opened yet, _pendingNativePlay stays true so play
                // can start once it opens; an already opened source plays immediately.
                _pendingNativePlay = true;
                if (_nativeSourceOpened)
                {
                    _pendingNativePlay = false;
                    _sourcePlayer.Play();
                }
            }
            return;
        }

        // The next frame cannot be shown natively, so the player is paused and software frames
        // take over; a frame is forced only when playback was running.
        ShowSoftwarePreview();
        _pendingNativePlay = false;
        _sourcePlayer.Pause();
        if (wasPlaying) RequestFrame(nextFrame, force: true);
    }

    /// <summary>A single-clip audio timeline, so <see cref="TimelineAudioPlayback"/> can be
    /// reused unchanged for a media-only tab.</summary>
    private static Timeline BuildSourceAudioTimeline(string mediaRef, ClipType type, FrameRate fps, int duration)
    {
        // Builds one audio track holding one clip that starts at frame 0 and spans the full
        // duration. MediaType is audio, while SourceClipType keeps the media's real type.
        return new Timeline
        {
            Id = "__source_monitor__",
            Name = "Source",
            Rate = fps,
            Width = 16,
            Height = 9,
            Tracks =
            [
                new Track
                {
                    Type = ClipType.audio,
                    Clips =
                    [
                        new Clip
                        {
                            Id = "source",
                            MediaRef = mediaRef,
                            MediaType = ClipType.audio,
                            SourceClipType = type,
                            StartFrame = 0,
                            DurationFrames = duration,
                        },
                    ],
                },
            ],
        };
    }

    /// <summary>
    /// Returns the saved playhead of the active timeline, clamped so a stored -5 becomes 0. Returns
    /// 0 when there are no view states, no active timeline id, or no entry for it.
    /// </summary>
    private static int ViewStatePlayhead(ProjectSession session)
    {
        var views = session.ProjectFile.ViewStates;
        if (views != null && session.ProjectFile.ActiveTimelineId is { } id
            && views.TryGetValue(id, out var vs))
        {
            return Math.Max(0, vs.PlayheadFrame);
        }
        return 0;
    }

    /// <summary>
    /// Reflows the transport for the bar width. Below 480 the buttons drop to a second row spanning
    /// three columns. The resolution button shows from 370 (compact) or 540 (wide), and the status
    /// label shows only at 780 or more in the wide layout.
    /// </summary>
    private void TransportBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = e.NewSize.Width;
        var compactTransport = w < 480;
        CompactTransportRow.Height = new GridLength(compactTransport ? 28 : 0);
        Grid.SetRow(TransportButtons, compactTransport ? 1 : 0);
        Grid.SetColumn(TransportButtons, compactTransport ? 0 : 1);
        Grid.SetColumnSpan(TransportButtons, compactTransport ? 3 : 1);
        TransportButtons.HorizontalAlignment = HorizontalAlignment.Center;

        var showPreviewResolution = compactTransport ? w >= 370 : w >= 540;
        _compactPreviewResolutionLabel = compactTransport ? w < 460 : w < 660;
        _showStatusLabel = !compactTransport && w >= 780;
        BtnPreviewResolution.Visibility = showPreviewResolution ? Visibility.Visible : Visibility.Collapsed;
        UpdatePreviewResolutionLabel();
        RefreshStatusLabel();

        // Cap playback labels so they ellipsize instead of overlapping the centered transport cluster.
        var side = compactTransport ? Math.Max(72, w - 20 - 176) : Math.Max(72, (w - 170) / 2);
        var rightSlot = showPreviewResolution ? (_compactPreviewResolutionLabel ? 88 : 164) : 0;
        var maxLabelW = Math.Max(0, side - 80 - rightSlot);
        StatusLabel.MaxWidth = Math.Clamp(maxLabelW, 0, 180);
        AudioStatusLabel.MaxWidth = Math.Clamp(maxLabelW, 0, 190);
    }

    /// <summary>
    /// Everything is caught here because nothing awaits this async void handler. FrameCaptured is
    /// raised only when a PNG path was actually produced.
    /// </summary>
    private async void CaptureFrame_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = await CaptureDisplayedFrameAsync().ConfigureAwait(true);
            if (path == null)
            {
                SetStatusText("No frame to capture");
                return;
            }
            FrameCaptured?.Invoke(this, path);
            SetStatusText("Frame captured");
        }
        catch (Exception)
        {
            SetStatusText("Capture failed");
        }
    }

    /// <summary>Render the same composited frame the monitor currently displays.</summary>
    private async Task<string?> CaptureDisplayedFrameAsync()
    {
        // A timeline tab captures the composited frame at the playhead. A media tab decodes the
        // source video at the playhead time. If neither yields a frame, the visible preview image
        // is rendered instead.
        if (_tabs.IsTimeline && _session != null && _provider != null)
        {
            using var frame = await _provider.GetCompositedFrameAsync(_session.ActiveTimeline, PlayheadFrame)
                .ConfigureAwait(true);
            if (frame != null) return await WriteCapturedPngAsync(frame).ConfigureAwait(true);
        }
        else if (!_tabs.IsTimeline && _session != null
            && _tabs.Active.MediaRef is { } capturedRef)
        {
            var capturedPath = _session.Resolver.ResolvePath(capturedRef);
            // A tab without a media type is treated as video; the file must resolve to an existing
            // path before any decode is attempted.
            if ((_tabs.Active.MediaType ?? ClipType.video) == ClipType.video
                && !string.IsNullOrEmpty(capturedPath) && File.Exists(capturedPath))
            {
                var seconds = MonitorRate.SecondsForFrames(PlayheadFrame);
                using var frame = await _playbackFrames.GetFrameAsync(capturedPath, seconds)
                    .ConfigureAwait(true);
                if (frame != null) return await WriteCapturedPngAsync(frame).ConfigureAwait(true);
            }
        }

        // Fallback for image, lottie or undecodable sources: rasterizes whatever the preview image
        // currently shows, but only when it is visible.
        if (PreviewImage?.Source != null && PreviewImage.Visibility == Visibility.Visible)
            return await RenderPreviewImagePngAsync().ConfigureAwait(true);
        return null;
    }

    /// <summary>Save the current preview frame as the project thumbnail.</summary>
    public async Task EnsureProjectThumbnailAsync()
    {
        // Reads _session once, so a null session skips the work; any failure is only logged,
        // leaving project open unaffected.
        var session = _session;
        if (session == null) return;
        try
        {
            // RenderProjectThumbnailAsync decides whether a capture happens at all.
            await RenderProjectThumbnailAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Thumbnail is best-effort — never block project open.
            System.Diagnostics.Debug.WriteLine($"[Thumbnail] EnsureProjectThumbnail failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Encodes the frame to PNG bytes and writes them to the captures folder, creating it if
    /// needed. The file is named from the local time down to milliseconds.
    /// </summary>
    private static async Task<string> WriteCapturedPngAsync(VideoFrame frame)
    {
        var png = await FfmpegPngEncoder.EncodeAsync(frame).ConfigureAwait(true);
        var dir = System.IO.Path.Combine(UserDataRoots.LocalAppDataRoot, "captures");
        Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(
            dir,
            $"frame-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        await File.WriteAllBytesAsync(path, png).ConfigureAwait(true);
        return path;
    }

    /// <summary>
    /// Renders the preview image at its bitmap pixel size when that is known. Otherwise it uses the
    /// on-screen size times the rasterization scale, for example 640 layout pixels at scale 1.5
    /// give 960, with a floor of 1.
    /// </summary>
    private async Task<string?> RenderPreviewImagePngAsync()
    {
        if (PreviewImage.Source == null) return null;
        var scale = DalrenorUiScale.Rasterization(XamlRoot);
        var size = BitmapSourceDecode.GetPixelSize(PreviewImage);
        var w = size.w > 0
            ? size.w
            : Math.Max(1, (int)Math.Round(PreviewImage.RenderSize.Width * scale));
        var h = size.h > 0
            ? size.h
            : Math.Max(1, (int)Math.Round(PreviewImage.RenderSize.Height * scale));
        var rtb = new RenderTargetBitmap();
        await rtb.RenderAsync(PreviewImage, w, h);
        var pixelBuffer = await rtb.GetPixelsAsync();
        var dir = System.IO.Path.Combine(UserDataRoots.LocalAppDataRoot, "captures");
        Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(
            dir,
            $"frame-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        await using var stream = File.Create(path);
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
        // Bgra8 premultiplied matches the pixel layout RenderTargetBitmap returns. The output uses
        // the bitmap's actual pixel size, and DPI scales 96 by the rasterization factor.
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)rtb.PixelWidth,
            (uint)rtb.PixelHeight,
            scale * 96,
            scale * 96,
            pixelBuffer.ToArray());
        await encoder.FlushAsync();
        return path;
    }

    /// <summary>
    /// Every guide is white; only the alpha varies, and a new brush is created for each shape.
    /// </summary>
    private static SolidColorBrush GuideBrush(byte alpha)
        => new(Windows.UI.Color.FromArgb(alpha, 255, 255, 255));

    private void AddGuideLine(double x1, double y1, double x2, double y2, byte alpha, double thickness = 1)
    {
        GuideOverlay.Children.Add(new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = GuideBrush(alpha),
            StrokeThickness = thickness
        });
    }

    /// <summary>
    /// Negative sizes are clamped to 0, and the optional dash pattern is appended to the
    /// rectangle's stroke dash array.
    /// </summary>
    private void AddGuideRect(double x, double y, double w, double h, byte alpha, double[]? dash = null)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(0, w),
            Height = Math.Max(0, h),
            Stroke = GuideBrush(alpha),
            StrokeThickness = 1,
            Fill = null
        };
        if (dash != null)
        {
            foreach (var d in dash)
                rect.StrokeDashArray.Add(d);
        }
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        GuideOverlay.Children.Add(rect);
    }

    /// <summary>
    /// Clears and rebuilds every guide shape from the current guide settings and the preview area's
    /// size. Opacity rises from grid (70) through safe zones (110) and centre cross (150) to the
    /// format reference (190).
    /// </summary>
    private void RedrawGuides()
    {
        if (GuideOverlay == null) return;
        GuideOverlay.Children.Clear();
        if (!_guides.AnyVisible)
        {
            AutomationProperties.SetHelpText(GuideOverlay, "Guides hidden. Not included in export or capture.");
            return;
        }

        var (canvasW, canvasH) = GuideCanvasSize();
        var (cw, ch, ox, oy) = LetterboxRect(
            PreviewCanvasGrid.ActualWidth,
            PreviewCanvasGrid.ActualHeight,
            (double)canvasW / canvasH);
        // Before layout the letterbox has no area, so the cleared overlay is left empty.
        if (cw <= 0 || ch <= 0) return;

        if (_guides.Grid != PreviewGridMode.None)
        {
            // The grid mode's numeric value is used as the division count, and n divisions draw
            // n-1 interior lines per axis; for 3 that is lines at one third and two thirds.
            var n = (int)_guides.Grid;
            for (var i = 1; i < n; i++)
            {
                var gx = ox + cw * i / n;
                var gy = oy + ch * i / n;
                AddGuideLine(gx, oy, gx, oy + ch, 70);
                AddGuideLine(ox, gy, ox + cw, gy, 70);
            }
        }

        if (_guides.SafeZones.HasFlag(PreviewSafeZones.Action))
        {
            // The inset is a fraction taken off each side: with m = 0.05 and a 1000-wide box, the
            // rectangle starts at 50 and is 900 wide.
            var m = PreviewFormatReferences.Inset(PreviewSafeZones.Action);
            AddGuideRect(ox + cw * m, oy + ch * m, cw * (1 - 2 * m), ch * (1 - 2 * m), 110);
        }

        if (_guides.SafeZones.HasFlag(PreviewSafeZones.Title))
        {
            var m = PreviewFormatReferences.Inset(PreviewSafeZones.Title);
            AddGuideRect(ox + cw * m, oy + ch * m, cw * (1 - 2 * m), ch * (1 - 2 * m), 110, [4, 4]);
        }

        if (_guides.SafeZones.HasFlag(PreviewSafeZones.Center))
        {
            var cx = ox + cw / 2;
            var cy = oy + ch / 2;
            // Each arm of the centre cross is 4% of the box's shorter side.
            var r = Math.Min(cw, ch) * 0.04;
            AddGuideLine(cx - r, cy, cx + r, cy, 150);
            AddGuideLine(cx, cy - r, cx, cy + r, 150);
        }

        var refAspect = PreviewFormatReferences.AspectRatio(_guides.Format);
        if (refAspect.HasValue)
        {
            // Fit the reference inside the project-box rect, not the whole pillarbox —
            // e.g. a 9:16 ref over a centered 16:9 box should sit in that box.
            var (fw, fh, fox, foy) = LetterboxRect(cw, ch, refAspect.Value);
            AddGuideRect(ox + fox, oy + foy, fw, fh, 190, [6, 4]);
        }

        // The help text reports how many shapes were drawn, for example "1 overlay shape" or "5
        // overlay shapes".
        var childCount = GuideOverlay.Children.Count;
        AutomationProperties.SetHelpText(
            GuideOverlay,
            $"{childCount} overlay shape{(childCount == 1 ? "" : "s")}. Not included in export or capture.");
    }

    /// <summary>
    /// Uses the active timeline's size when both sides are positive. Otherwise it uses the caption
    /// canvas size clamped to at least 1, so the aspect division in RedrawGuides never divides by
    /// zero.
    /// </summary>
    private (int Width, int Height) GuideCanvasSize()
    {
        // Guides mirror the project box, so they anchor to the timeline size — or,
        // before a timeline exists, the reported caption canvas.
        var active = _session?.ActiveTimeline;
        if (active is { Width: > 0, Height: > 0 })
            return (active.Width, active.Height);
        return (Math.Max(1, _captionCanvasWidth), Math.Max(1, _captionCanvasHeight));
    }

    /// <summary>Letterboxed rect: a (Width, Height, X, Y) content box centered in (viewW x viewH) at the given aspect.
    /// Delegates to host-agnostic <see cref="PreviewHitTester.LetterboxRect"/>.</summary>
    internal static (double Width, double Height, double X, double Y) LetterboxRect(
        double viewW, double viewH, double canvasAspect)
    {
        var r = PreviewHitTester.LetterboxRect(viewW, viewH, canvasAspect);
        return (r.Width, r.Height, r.X, r.Y);
    }

    /// <summary>
    /// Returns the caption canvas's letterboxed box within the overlay, or all zeros when no
    /// caption overlay exists.
    /// </summary>
    private (double Width, double Height, double X, double Y) CaptionOverlayContentRect()
    {
        var overlay = _captionOverlay;
        if (overlay == null) return (0, 0, 0, 0);
        return LetterboxRect(
            overlay.ActualWidth,
            overlay.ActualHeight,
            (double)_captionCanvasWidth / _captionCanvasHeight);
    }

    /// <summary>
    /// Does nothing unless a drag is active. When committing, it reports the transform centre with
    /// the final flag set to true; a cancel only clears the drag state and releases pointer
    /// capture.
    /// </summary>
    private void EndCaptionOverlayDrag(bool commit)
    {
        if (!_captionOverlayDragging) return;
        if (commit && _captionOverlayTransform != null)
        {
            CaptionOverlayPositionChanged?.Invoke(
                this,
                new CaptionOverlayPositionEventArgs(
                    _captionOverlayTransform.CenterX,
                    _captionOverlayTransform.CenterY,
                    true));
        }
        _captionOverlayDragging = false;
        _captionOverlay?.ReleasePointerCaptures();
    }

    private void UpdateCaptionOverlayAutomation()
    {
        var overlay = _captionOverlay;
        if (overlay == null) return;
        AutomationProperties.SetName(overlay, "Caption sample overlay");
        AutomationProperties.SetHelpText(
            overlay,
            $"render={overlay.EffectiveRenderWidth}x{overlay.EffectiveRenderHeight} scale={overlay.CurrentRasterizationScale:0.###}");
    }

    /// <summary>
    /// Reuses _displayBitmap while the width and height match, so callers receive the same instance
    /// frame after frame. It copies at most the buffer's capacity and invalidates the bitmap so the
    /// new pixels are drawn.
    /// </summary>
    private WriteableBitmap BgraToBitmap(byte[] bgra, int byteLength, int width, int height)
    {
        var bmp = _displayBitmap;
        if (bmp == null || bmp.PixelWidth != width || bmp.PixelHeight != height)
        {
            bmp = new WriteableBitmap(width, height);
            _displayBitmap = bmp;
        }

        using (var stream = bmp.PixelBuffer.AsStream())
        {
            var copyLen = Math.Min(byteLength, (int)bmp.PixelBuffer.Capacity);
            stream.Write(bgra, 0, copyLen);
        }

        bmp.Invalidate();
        return bmp;
    }

    /// <summary>
    /// Drop-frame formatting is taken only from the active timeline. The playhead and duration both
    /// use the monitor's frame rate.
    /// </summary>
    private void UpdateLabels(int frame)
    {
        var fps = MonitorFps;
        var drop = _session?.ActiveTimeline.UsesDropFrame == true;
        var total = MonitorDurationFrames;
        PlayheadText.Text = TimelineGeometry.FormatTimecodeFull(frame, fps, drop);
        DurationText.Text = TimelineGeometry.FormatTimecodeFull(total, fps, drop);
        UpdateScrubFill(frame, total);
        BtnPlay.IsEnabled = CanPlayActiveTab();
        // Leave the transform overlay alone while a transform drag is in progress.
        if (!_transformDragging) SyncTransformOverlay();
    }

    /// <summary>
    /// The fill is the fraction of the bar's inner width played so far: frame 150 of 600 on a
    /// 400-wide bar gives 100. A total of zero or less gives an empty fill.
    /// </summary>
    private void UpdateScrubFill(int frame, int total)
    {
        var barW = Math.Max(0, ScrubBar.ActualWidth - ScrubBar.Padding.Left - ScrubBar.Padding.Right);
        var t = total <= 0 ? 0 : Math.Clamp(frame / (double)Math.Max(1, total), 0, 1);
        ScrubFill.Width = barW * t;
    }

    /// <summary>
    /// Discards and recreates every tab button, wiring fresh handlers each time. Each button's Tag
    /// holds the tab id, which the click handlers use to identify the tab.
    /// </summary>
    private void RebuildTabStrip()
    {
        PreviewTabStrip.Children.Clear();
        foreach (var tab in _tabs.Tabs)
        {
            var isActive = tab.Id == _tabs.ActiveId;
            var underline = TabUnderline(tab);

            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Stretch };

            var select = new Button
            {
                Content = tab.Title,
                Tag = tab.Id,
                AllowFocusOnInteraction = false,
                IsTabStop = false,
                Padding = new Thickness(8, 0, tab.IsCloseable ? 2 : 8, 0),
                MinHeight = TransformAnglePillOffsetY,
                Background = isActive
                    ? AppTheme.Background.ProminentBrush
                    : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0, 0, 0, isActive ? 2 : 0),
                BorderBrush = underline,
                Foreground = isActive ? AppTheme.Text.PrimaryBrush : AppTheme.Text.SecondaryBrush,
                FontSize = 11
            };
            AutomationProperties.SetName(select, tab.Title);
            select.Click += PreviewTab_Click;
            select.AddHandler(PreviewKeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(Chrome_PreviewKeyDown), false);
            cell.Children.Add(select);

            if (tab.IsCloseable)
            {
                var close = new Button
                {
                    Content = Shared.FluentPath.At(
                        Shared.Icons.Dismiss,
                        TransformPivotTickSpan,
                        AppTheme.Text.TertiaryBrush),
                    Tag = tab.Id,
                    AllowFocusOnInteraction = false,
                    IsTabStop = false,
                    Width = 20,
                    MinHeight = TransformAnglePillOffsetY,
                    Padding = AppTheme.Padding.None,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0, 0, 0, isActive ? 2 : 0),
                    BorderBrush = underline,
                    Foreground = AppTheme.Text.TertiaryBrush,
                    FontSize = 12
                };
                ToolTipService.SetToolTip(close, "Close tab");
                AutomationProperties.SetName(close, $"Close {tab.Title}");
                close.Click += PreviewTabClose_Click;
                close.AddHandler(PreviewKeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(Chrome_PreviewKeyDown), false);
                cell.Children.Add(close);
            }

            PreviewTabStrip.Children.Add(cell);
        }

        BtnTabBack.IsEnabled = _tabs.CanGoBack;
        BtnTabForward.IsEnabled = _tabs.CanGoForward;
        BtnPlay.IsEnabled = CanPlayActiveTab();
        BtnCloseAllTabs.IsEnabled = true;
        ToolTipService.SetToolTip(BtnCloseAllTabs, "Preview options");
    }

    /// <summary>
    /// Timeline tabs use the accent colour. Media tabs use their track colour, with a missing or
    /// unlisted type falling back to video.
    /// </summary>
    private static Brush TabUnderline(PreviewMonitorTab tab)
    {
        if (tab.Kind == PreviewMonitorKind.Timeline)
            return AppTheme.Accent.PrimaryBrush;

        return (tab.MediaType ?? ClipType.video) switch
        {
            ClipType.audio => AppTheme.TrackColor.AudioBrush,
            ClipType.image => AppTheme.TrackColor.ImageBrush,
            ClipType.lottie => AppTheme.TrackColor.LottieBrush,
            ClipType.sequence => AppTheme.TrackColor.SequenceBrush,
            ClipType.text => AppTheme.TrackColor.TextBrush,
            _ => AppTheme.TrackColor.VideoBrush,
        };
    }

    /// <summary>
    /// Space toggles play once per physical press; auto-repeat presses are marked handled without
    /// toggling, so holding Space does not flicker playback.
    /// </summary>
    private void Chrome_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Handled || e.Key != VirtualKey.Space) return;
        if (e.KeyStatus.WasKeyDown)
        {
            e.Handled = true;
            return;
        }

        TogglePlay();
        e.Handled = true;
    }
}
