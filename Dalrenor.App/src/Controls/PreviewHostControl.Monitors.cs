/*
 * Runs the preview monitor and its transport. It keeps one Timeline tab and any number of media
 * source tabs, each with its own saved playhead. Frames reach the screen in one of two ways: a
 * software path turns decoded frames into BGRA bitmaps on the UI thread, and a native media player
 * path plays plain single-clip video. ApplyActiveMonitor is the central reset: it bumps the
 * transport and decode generations, cancels decode, preroll and audio work, clears presentation
 * state, reconfigures the source or timeline and restores that tab's playhead. TickTransport
 * either advances the clock or, under native video, reads the player position back into the clock.
 * SourcePlayer_MediaOpened completes the seek and play that OpenNativePath leaves pending until
 * the media has loaded.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using Microsoft.UI.Xaml.Markup;
using Dalrenor.Core.Audio;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Playback;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl
{
    /// <summary>
    /// Walks the entry's reference image ids in order and returns the path of the first usable one.
    /// A usable reference is an image entry whose file should already exist, is not blocked, and
    /// resolves to a non-empty, non-network path that exists on disk. Returns null when there is no
    /// session or no reference qualifies.
    /// </summary>
    string? ResolvePreviewReferenceImagePath(MediaManifestEntry entry)
    {
        var session = _session;
        if (session is null)
            return null;

        foreach (var assetId in MediaGenerationPresentation.ReferenceImageAssetIds(entry))
        {
            var referenced = session.Resolver.Entry(assetId);
            if (referenced is null
                || referenced.Type != ClipType.image
                || MediaGenerationPresentation.IsFileNotExpectedYet(referenced.GenerationStatus)
                || session.Resolver.IsBlocked(referenced))
            {
                continue;
            }

            var path = session.Resolver.ResolvePath(referenced);
            // The short-circuit order means network paths are rejected before File.Exists runs, so
            // no existence check is made against a share.
            if (!string.IsNullOrEmpty(path)
                && !MediaLibraryQuery.IsNetworkPath(path)
                && File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// Scans visible non-audio tracks in track order, then clip order. It looks at enabled,
    /// non-text clips that have a media reference, cover the frame and have opacity above 0.01. It
    /// reports the first generating entry and the first failed entry it finds; both outputs stay
    /// null without a session.
    /// </summary>
    void FindTimelinePendingEntryAtFrame(
        int pictureFrame,
        out MediaManifestEntry? generatingEntry,
        out MediaManifestEntry? failedEntry)
    {
        generatingEntry = null;
        failedEntry = null;

        var session = _session;
        if (session is null)
            return;

        foreach (var track in session.ActiveTimeline.Tracks)
        {
            if (track.Type == ClipType.audio || track.Hidden)
                continue;

            foreach (var clip in track.Clips)
            {
                if (!clip.Enabled
                    || clip.MediaType == ClipType.text
                    || string.IsNullOrEmpty(clip.MediaRef)
                    || !clip.Contains(pictureFrame)
                    || clip.OpacityAt(pictureFrame) <= 0.01)
                {
                    continue;
                }

                var entry = session.Resolver.Entry(clip.MediaRef);
                var state = MediaGenerationPresentation.Classify(entry);
                if (state == MediaGenerationState.Generating)
                {
                    // ??= keeps the first match, so a generating clip on a later track does not
                    // replace it; the scan still runs to the end so failedEntry can be filled too.
                    generatingEntry ??= entry;
                }
                else if (state == MediaGenerationState.Failed)
                {
                    failedEntry ??= entry;
                }
            }
        }
    }

    /// <summary>
    /// Runs the action on the UI thread and mirrors its outcome in the returned task. On the
    /// dispatcher thread it runs inline; from any other thread it is queued. Either way, exceptions
    /// are carried in the task instead of being thrown to the caller.
    /// </summary>
    private Task EnqueueUiAsync(Action action)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        // RunContinuationsAsynchronously stops awaiting code from resuming inline on the
        // dispatcher inside TrySetResult or TrySetException.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }))
        {
            // TryEnqueue returns false when the queue no longer accepts work; the task is
            // cancelled so an awaiting caller still completes.
            tcs.TrySetCanceled();
        }

        return tcs.Task;
    }

    /// <summary>
    /// BGRA input goes straight to the UI; any other pixel format is first converted into a pooled
    /// BGRA buffer. The byte count is width times height times 4, e.g. 1920 x 1080 gives 8,294,400,
    /// and checked turns an int overflow into an exception instead of a wrapped length.
    /// </summary>
    private async Task PresentSoftwareFrameAsync(VideoFrame video, int frame, CancellationToken ct, string? status = null)
    {
        var width = video.Width;
        var height = video.Height;
        var length = checked(width * height * 4);
        if (string.Equals(video.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase))
        {
            // A BGRA buffer shorter than length is rejected here, because the bitmap is built from
            // exactly length bytes.
            if (video.Data.Length < length)
                throw new ArgumentException("A complete four-channel frame is required.");
            await PresentBgraBufferAsync(video.Data, length, width, height, frame, ct, status)
                .ConfigureAwait(true);
            return;
        }

        // The rented buffer is disposed when this method returns, and the await below keeps it
        // rented until the queued UI action has finished or the task has ended.
        using var converted = _displayPool.Rent(width, height, "bgra");
        // Only the first length bytes are filled, since the rented array may be larger than this
        // frame.
        PreviewPixels.CopyToBgra(video, converted.Data.AsSpan(0, length));
        await PresentBgraBufferAsync(converted.Data, length, width, height, frame, ct, status)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Queues the bitmap swap to the UI thread. The token and the native-video check are read when
    /// the action runs, not when it is queued, so a frame that was cancelled meanwhile, or that
    /// arrives after a switch to the native player, is dropped instead of shown.
    /// </summary>
    private Task PresentBgraBufferAsync(
        byte[] bgra,
        int length,
        int width,
        int height,
        int frame,
        CancellationToken ct,
        string? status)
    {
        return EnqueueUiAsync(() =>
        {
            if (ct.IsCancellationRequested || UsesNativeVideo)
                return;

            var trace = TracingPlayback;
            if (trace)
                PlaybackTrace("marshal", frame);

            HideGeneratingPreview();
            ShowSoftwarePreview();
            PreviewImage.Source = BgraToBitmap(bgra, length, width, height);
            Placeholder.Visibility = Visibility.Collapsed;
            // _lastPresentedSize and _displayFrame record what is now on screen;
            // ApplyActiveMonitor, relinking, ShowStill and the native path reset them to null and
            // -1.
            _lastPresentedSize = (width, height);
            SetStatusText(status ?? null);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;

            if (trace)
                PlaybackTrace("present", frame);
        });
    }

    /// <summary>
    /// Converts a frame into a newly allocated array of exactly width x height x 4 bytes, unlike
    /// PresentSoftwareFrameAsync, which borrows a pooled buffer.
    /// </summary>
    static byte[] EncodeDisplayBgra(VideoFrame frame)
    {
        var bgra = new byte[checked(frame.Width * frame.Height * 4)];
        PreviewPixels.CopyToBgra(frame, bgra);
        return bgra;
    }

    /// <summary>Open a source tab for a media item, optionally at a given source frame.</summary>
    public void OpenSourceTab(string mediaRef, string name, ClipType type, double durationSeconds = 0, int sourceFrame = 0)
    {
        if (_session is null)
            return;
        if (IsPlaying)
            PauseTransport();
        // The playhead is saved before the tab changes, because StorePlayhead writes into the slot
        // of whichever tab is active when it runs.
        RememberPlayhead();

        _tabs.OpenMedia(mediaRef, name, type);
        ConfigureSource(mediaRef, type, durationSeconds);
        // Clamps the start to the length ConfigureSource just set: with 120 frames, a request of
        // 500 becomes 119 and -3 becomes 0.
        _sourcePlayhead = Math.Clamp(sourceFrame, 0, Math.Max(0, _sourceDurationFrames - 1));
        ApplyActiveMonitor();
    }

    /// <summary>
    /// Refreshes source tab titles from the manifest, using the entry id when the name is blank.
    /// The tab strip is rebuilt only when SyncMediaNames reports that something changed.
    /// </summary>
    public void SyncMediaSourceTabs()
    {
        if (_session is null)
            return;

        // Keys are ordinal; a repeated id overwrites the earlier one, so the last entry wins.
        var names = new Dictionary<string, string>(
            _session.Manifest.Entries.Count,
            StringComparer.Ordinal);
        foreach (var entry in _session.Manifest.Entries)
            names[entry.Id] = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name!;

        if (_tabs.SyncMediaNames(names))
            RebuildTabStrip();
    }

    /// <summary>
    /// After relinking, drops cached provider and playback frames and forgets what is on screen. If
    /// the active source tab shows one of the relinked references, the whole monitor is rebuilt so
    /// the source is configured again; otherwise only the current frame is invalidated. An empty
    /// set does nothing.
    /// </summary>
    public void InvalidateRelinkedMedia(IReadOnlyCollection<string> mediaRefs)
    {
        if (mediaRefs.Count == 0)
            return;

        _provider?.Invalidate();
        _playbackFrames.Reset();
        _displayFrame = -1;
        _lastPresentedSize = null;

        if (!_tabs.IsTimeline &&
            _tabs.Active.MediaRef is { } activeRef &&
            mediaRefs.Contains(activeRef))
        {
            ApplyActiveMonitor();
            return;
        }

        InvalidateCurrentFrame();
    }

    /// <summary>Switch to the (single) Timeline tab, optionally placing the playhead.</summary>
    public void ActivateTimelineTab(int? playhead = null)
    {
        // A negative requested playhead is stored as 0.
        if (playhead is { } value)
            _timelinePlayhead = Math.Max(0, value);
        if (_tabs.IsTimeline)
        {
            // Already on the Timeline tab: only the playhead moves, and the monitor is not reset.
            if (playhead is { } v) PlayheadFrame = v;
            return;
        }
        if (IsPlaying)
            PauseTransport();
        RememberPlayhead();
        _tabs.Select("__timeline__");
        ApplyActiveMonitor();
    }

    /// <summary>
    /// _clock can be null before the first EnsureClock; a null clock counts as stopped.
    /// </summary>
    public void TogglePlay()
    {
        if (_clock?.IsPlaying == true)
            PauseTransport();
        else
            PlayIfStopped();
    }

    /// <summary>
    /// Starts playback only when stopped and when CanPlayActiveTab allows it; StartPlaybackAsync is
    /// started and not awaited.
    /// </summary>
    public void PlayIfStopped()
    {
        if (_clock?.IsPlaying == true)
            return;
        if (!CanPlayActiveTab())
            return;

        EnsureClock(false);
        _ = StartPlaybackAsync();
    }

    /// <summary>
    /// Pauses, then moves the playhead by delta frames, floored at zero, e.g. frame 2 with delta -5
    /// gives 0. EnsureClock runs first so the non-null assertion on _clock holds.
    /// </summary>
    public void Step(int delta)
    {
        EnsureClock(false);
        if (_clock!.IsPlaying)
            PauseTransport();
        PlayheadFrame = Math.Max(0, PlayheadFrame + delta);
    }

    public void GoToStart()
    {
        if (_clock?.IsPlaying == true)
            PauseTransport();
        PlayheadFrame = 0;
    }

    public void GoToEnd()
    {
        if (_clock?.IsPlaying == true)
            PauseTransport();
        // Lands on the last frame index, e.g. 299 for a 300-frame monitor, and never below 0.
        PlayheadFrame = Math.Max(0, MonitorDurationFrames - 1);
    }

    /// <summary>Show a media still image in the preview.</summary>
    public void ShowStill(BitmapImage image)
    {
        _lastPresentedSize = null;
        HideGeneratingPreview();
        ShowSoftwarePreview();
        PreviewImage.Source = image;
        Placeholder.Visibility = Visibility.Collapsed;
        SetStatusText("Media still");
        UpdatePreviewResolutionLabel();
        // A still has no monitor frame number, so _displayFrame is set to -1.
        _displayFrame = -1;
    }

    /// <summary>
    /// Enters scrub mode once; repeated calls while scrubbing do nothing. It bumps the transport
    /// generation and cancels audio so in-flight playback work is marked stale. It then records
    /// whether to resume, pauses, and starts scrub-audio preparation without awaiting it.
    /// </summary>
    public void BeginScrub()
    {
        if (_scrubbing)
            return;
        _transportGeneration++;
        _audioCts?.Cancel();
        _scrubbing = true;
        _resumeAfterScrub = IsPlaying;
        if (IsPlaying)
            PauseTransport();
        _ = PrepareAudioForScrubAsync();
    }

    /// <summary>
    /// Leaves scrub mode and stops scrub audio. It lands the final position on whichever path is
    /// active, either a native seek or a forced software frame, then restarts playback if it was
    /// running when the scrub began.
    /// </summary>
    public void EndScrub()
    {
        if (!_scrubbing)
            return;

        // The resume flag is read before both flags are cleared.
        var resume = _resumeAfterScrub;
        _scrubbing = false;
        _resumeAfterScrub = false;
        _audioPlayback.StopScrub();
        if (UsesNativeVideo)
            SeekNativeToMonitorFrame(PlayheadFrame);
        else
            RequestFrame(PlayheadFrame, force: true);

        if (resume)
            _ = StartPlaybackAsync();
    }

    /// <summary>
    /// Falls back to 30/1 when there is no session.
    /// </summary>
    FrameRate MonitorRate => _session?.ActiveTimeline.Rate ?? new FrameRate(30, 1);

    int MonitorFps => MonitorRate.Nominal;

    bool UsesNativeSourceVideo =>
        !_tabs.IsTimeline
        && _tabs.Active.MediaType == ClipType.video
        && _nativeSourcePath is not null;

    bool UsesNativeTimelineVideo =>
        _tabs.IsTimeline && _nativeTimelineClip is not null && _nativeSourcePath is not null;

    bool UsesNativeVideo => UsesNativeSourceVideo || UsesNativeTimelineVideo;

    /// <summary>
    /// A timeline is at least one second of frames long, so an empty timeline at 30 fps still
    /// reports 30; a source is at least one frame.
    /// </summary>
    int MonitorDurationFrames =>
        _tabs.IsTimeline
            ? Math.Max(_session?.ActiveTimeline.TotalFrames ?? 0, MonitorFps)
            : Math.Max(1, _sourceDurationFrames);

    /// <summary>
    /// Stores the clock's current frame, or 0 without a clock, into the slot of the tab that is
    /// active now; callers run it before switching tabs.
    /// </summary>
    void RememberPlayhead()
    {
        var frame = _clock?.CurrentFrame ?? 0;
        StorePlayhead(frame);
    }

    void StorePlayhead(int frame)
    {
        if (_tabs.IsTimeline)
            _timelinePlayhead = frame;
        else
            _sourcePlayhead = frame;
    }

    /// <summary>
    /// Only Timeline playhead moves are reported; moves on source tabs raise nothing.
    /// </summary>
    void RaisePlayheadChanged(int frame)
    {
        if (_tabs.IsTimeline)
            PlayheadChanged?.Invoke(this, frame);
    }

    void ApplyActiveMonitor()
    {
        // Bumping both generations marks every in-flight transport and decode result from the
        // previous tab as stale.
        _transportGeneration++;
        _decodeGeneration++;
        _decodeCts?.Cancel();
        CancelPrerolls();
        _audioCts?.Cancel();
        _audioPlayback.Clear();
        _audioProgram = null;
        _decodeBusy = false;
        _pendingFrame = null;
        _displayFrame = -1;
        _lastPresentedSize = null;
        SetAudioStatus(null);
        _playbackFrames.Reset();
        SyncPreviewResolutionPipeline();
        if (!_tabs.IsTimeline)
            SyncSourceFromActiveTab();
        else
        {
            _sourceAudioTimeline = null;
            ConfigureTimelineNative(_timelinePlayhead);
        }
        EnsureClock(false);
        // Restores the playhead saved for the newly active tab.
        PlayheadFrame = _tabs.IsTimeline ? _timelinePlayhead : _sourcePlayhead;
        RebuildTabStrip();
        UpdatePreviewResolutionLabel();
        // MonitorChanged fires last, after the tab strip and resolution label show the new tab.
        MonitorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Tabs that are not media assets, or have no reference, get no source audio and no native
    /// player. An entry missing from the resolver gives a duration of 0, which ConfigureSource
    /// turns into a one-frame source, and a tab without a media type is treated as video.
    /// </summary>
    void SyncSourceFromActiveTab()
    {
        var tab = _tabs.Active;
        if (tab.Kind != PreviewMonitorKind.MediaAsset || tab.MediaRef is null)
        {
            _sourceAudioTimeline = null;
            ClearNativeSource();
            return;
        }
        var entry = _session?.Resolver.Entry(tab.MediaRef);
        var durationSeconds = entry?.Duration ?? 0;
        var type = tab.MediaType ?? ClipType.video;
        ConfigureSource(tab.MediaRef, type, durationSeconds);
        ConfigureNativeSource(tab.MediaRef, type);
    }

    /// <summary>
    /// Sets the source length in monitor frames. Images and text are one frame. Any other type
    /// converts its duration at the monitor rate and is at least one frame, with negative durations
    /// read as 0, e.g. 4.5 s at 30 fps gives 135.
    /// </summary>
    void ConfigureSource(string mediaRef, ClipType type, double durationSeconds)
    {
        var fps = MonitorRate.FramesPerSecond;
        _sourceDurationFrames = type is ClipType.image or ClipType.text
            ? 1
            : Math.Max(1, CaptionImporter.FrameFromSeconds(Math.Max(0, durationSeconds), fps));
        // Types that build a source audio timeline get one sized to the same frame count; other
        // types get none, and nested sequences also get a status note.
        if (SourceMonitorPlayback.BuildsSourceAudioTimeline(type))
            _sourceAudioTimeline = BuildSourceAudioTimeline(mediaRef, type, MonitorRate, _sourceDurationFrames);
        else
        {
            _sourceAudioTimeline = null;
            if (SourceMonitorPlayback.IsSequence(type))
                SetAudioStatus("Nested sequences play on the Timeline tab.");
        }
    }

    /// <summary>
    /// Clears any native player source, so source tabs present through the software frame path;
    /// mediaRef and type are not read.
    /// </summary>
    void ConfigureNativeSource(string mediaRef, ClipType type)
    {
        ClearNativeSource();
    }

    /// <summary>
    /// The timeline starts on the software preview; a loaded native source is cleared first. The
    /// frame argument is not read.
    /// </summary>
    void ConfigureTimelineNative(int frame)
    {
        if (_nativeSourcePath is not null)
            ClearNativeSource();
        ShowSoftwarePreview();
    }

    /// <summary>
    /// In timeline native mode the player is muted with zero volume; in every other mode, sound is
    /// set back to unmuted at full volume.
    /// </summary>
    void RouteNativeAudio()
    {
        if (UsesNativeTimelineVideo)
        {
            _sourcePlayer.IsMuted = true;
            _sourcePlayer.Volume = 0;
        }
        else
        {
            _sourcePlayer.IsMuted = false;
            _sourcePlayer.Volume = 1;
        }
    }

    /// <summary>
    /// Decides whether this frame can play through the native player. That needs a session, no
    /// visible text, exactly one resolved layer that is a video with an existing file, and a live
    /// clip with positive length. The clip must also need no software compositing at this frame and
    /// have no overlapping visuals. On false, both outputs are null despite their non-nullable
    /// types.
    /// </summary>
    bool TryGetNativeTimelineClip(int frame, out Clip clip, out string path)
    {
        clip = null!;
        path = null!;
        var session = _session;
        if (session is null)
            return false;

        if (TimelineHasVisibleText(frame))
            return false;

        // Only a single resolved video clip at this frame can play through the hardware player.
        var active = TimelineFrameResolver.Resolve(session.ActiveTimeline, frame, session.Resolver);
        if (active.Count != 1)
            return false;
        var resolved = active[0];
        if (resolved.MediaType != ClipType.video ||
            string.IsNullOrWhiteSpace(resolved.MediaPath) ||
            !File.Exists(resolved.MediaPath))
        {
            return false;
        }

        // The resolved layer gives an id; the live Clip is looked up so its effects, keyframes and
        // duration can be checked.
        var liveClip = FindTimelineClip(resolved.ClipId);
        if (liveClip is null || liveClip.DurationFrames <= 0
            || ClipNeedsSoftwareComposite(liveClip, frame)
            || NativePreviewEligibility.HasOverlappingVisuals(session.ActiveTimeline, liveClip))
        {
            return false;
        }

        clip = liveClip;
        path = resolved.MediaPath;
        return true;
    }

    /// <summary>
    /// Linear search over all tracks that returns the first clip with a matching id in track order;
    /// returns null without a timeline or a match.
    /// </summary>
    Clip? FindTimelineClip(string clipId)
    {
        var timeline = _session?.ActiveTimeline;
        if (timeline is null)
            return null;
        foreach (var track in timeline.Tracks)
        {
            var clip = track.Clips.FirstOrDefault(c => c.Id == clipId);
            if (clip is not null)
                return clip;
        }
        return null;
    }

    /// <summary>
    /// True when any visible track has a clip at the frame with non-empty text content and opacity
    /// above zero. A text-typed clip with empty content does not count.
    /// </summary>
    bool TimelineHasVisibleText(int frame)
    {
        var timeline = _session?.ActiveTimeline;
        if (timeline is null)
            return false;
        foreach (var track in timeline.Tracks)
        {
            if (track.Hidden)
                continue;

            foreach (var clip in track.Clips)
            {
                if (!clip.Contains(frame))
                    continue;
                // Skips clips that are neither text-typed nor carry text content.
                if (clip.MediaType != ClipType.text && string.IsNullOrEmpty(clip.TextContent))
                    continue;
                if (!string.IsNullOrEmpty(clip.TextContent) && clip.OpacityAt(frame) > 0)
                    return true;
            }
        }
        return false;
    }

    static bool ClipNeedsSoftwareComposite(Clip clip, int frame)
    {
        // Effects other than audio denoise need the composite path.
        var effects = clip.Effects;
        // Effects with an empty type are ignored.
        if (effects is { Count: > 0 }
            && effects.Any(effect => !string.IsNullOrEmpty(effect.Type)
                                     && !string.Equals(effect.Type, "audio.denoise", StringComparison.Ordinal)))
            return true;

        // Non-normal blend modes are not applied on the native player.
        var blend = clip.BlendMode;
        if (!string.IsNullOrEmpty(blend)
            && !blend.Equals("normal", StringComparison.OrdinalIgnoreCase)
            && !blend.Equals("sourceOver", StringComparison.OrdinalIgnoreCase))
            return true;

        // Opacity under 0.999 at this frame or any fade length forces compositing, e.g. opacity
        // 0.998 or a single fade-in frame.
        if (clip.OpacityAt(frame) < 0.999)
            return true;
        if (clip.FadeInFrames > 0 || clip.FadeOutFrames > 0)
            return true;

        // Any animated, cropped or transformed geometry needs the composite path.
        if (clip.OpacityTrack?.IsActive == true)
            return true;
        if (clip.PositionTrack?.IsActive == true ||
            clip.ScaleTrack?.IsActive == true ||
            clip.RotationTrack?.IsActive == true ||
            clip.CropTrack?.IsActive == true)
            return true;
        if (!clip.CropAt(frame).IsIdentity)
            return true;
        // The static transform must be centred at (0.5, 0.5) at full width and height, with no
        // rotation and no flip, within 0.001; a centre X of 0.502 already needs compositing.
        var transform = clip.TransformAt(frame);
        return Math.Abs(transform.CenterX - 0.5) > 0.001
               || Math.Abs(transform.CenterY - 0.5) > 0.001
               || Math.Abs(transform.Width - 1.0) > 0.001
               || Math.Abs(transform.Height - 1.0) > 0.001
               || Math.Abs(transform.Rotation) > 0.001
               || transform.FlipHorizontal
               || transform.FlipVertical;
    }

    /// <summary>
    /// Loads a file into the native player and positions it, comparing paths after GetFullPath and
    /// ignoring case. For the same file only the rate and the seek are applied, and the seek is
    /// deferred to MediaOpened if the file has not opened yet. A different file replaces the old
    /// source, stores the seek as pending and shows the player.
    /// </summary>
    void OpenNativePath(string path, int seekFrame, double playbackRate)
    {
        var full = Path.GetFullPath(path);
        if (string.Equals(_nativeSourcePath, full, StringComparison.OrdinalIgnoreCase))
        {
            ApplyNativePlaybackRate(playbackRate);
            if (_nativeSourceOpened)
                SeekNativeToMonitorFrame(seekFrame);
            else
                _pendingNativeSeekFrame = seekFrame;  // picked up in MediaOpened once the source loads
            ShowNativeSource();
            return;
        }

        // ClearNativeSource resets the timeline clip mapping; keep it across the source swap.
        var keepTimelineClip = _nativeTimelineClip;
        ClearNativeSource();
        _nativeTimelineClip = keepTimelineClip;
        try
        {
            _sourceMedia = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(full));
            _nativeSourcePath = full;
            _pendingNativeSeekFrame = seekFrame;
            // The media is not opened yet at this point, so the rate is only recorded here;
            // MediaOpened sends it to the player.
            ApplyNativePlaybackRate(playbackRate);
            _sourcePlayer.Source = _sourceMedia;
            ShowNativeSource();
        }
        catch (Exception ex)
        {
            // A failure while creating or assigning the source clears native state, shows the
            // shortened exception message and falls back to a forced software frame at the
            // requested position.
            ClearNativeSource();
            SetStatusText(ShortStatus(ex.Message));
            RequestFrame(seekFrame, force: true);
        }
    }

    /// <summary>
    /// Returns every native field to its idle value, restores full volume and switches the view
    /// back to the software image.
    /// </summary>
    void ClearNativeSource()
    {
        _sourcePlayer.Pause();
        _sourcePlayer.Source = null;
        _sourceMedia?.Dispose();
        _sourceMedia = null;
        _nativeSourcePath = null;
        _nativeTimelineClip = null;
        _pendingNativeSeekFrame = null;
        _pendingNativePlay = false;
        _nativeSourceOpened = false;
        _nativePlaybackRate = 1;
        _awaitingNativeClipSettle = false;
        _sourcePlayer.IsMuted = false;
        _sourcePlayer.Volume = 1;
        ShowSoftwarePreview();
    }

    /// <summary>
    /// Switches the view to the native player: pending software decoding is cancelled, the still
    /// image is cleared and hidden, and the player is attached only if it is not already attached.
    /// </summary>
    void ShowNativeSource()
    {
        _decodeCts?.Cancel();
        _pendingFrame = null;
        if (!ReferenceEquals(SourceVideoPlayer.MediaPlayer, _sourcePlayer))
            SourceVideoPlayer.SetMediaPlayer(_sourcePlayer);
        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        SourceVideoPlayer.Visibility = Visibility.Visible;
        HideGeneratingPreview();
        Placeholder.Visibility = Visibility.Collapsed;
        _lastPresentedSize = null;
        SetStatusText(_tabs.IsTimeline ? "Timeline playback" : "Source playback");
        UpdatePreviewResolutionLabel();
    }

    /// <summary>
    /// Detaches the player only when this control's player is attached, then shows the image. When
    /// nothing is visible (no image, no placeholder, no generating overlay), _displayFrame is reset
    /// to -1.
    /// </summary>
    void ShowSoftwarePreview()
    {
        if (ReferenceEquals(SourceVideoPlayer.MediaPlayer, _sourcePlayer))
            SourceVideoPlayer.SetMediaPlayer(null);
        SourceVideoPlayer.Visibility = Visibility.Collapsed;
        PreviewImage.Visibility = Visibility.Visible;
        if (PreviewImage.Source is null &&
            Placeholder.Visibility != Visibility.Visible &&
            PreviewGeneratingOverlay.Visibility != Visibility.Visible)
        {
            _displayFrame = -1;
        }
    }

    /// <summary>
    /// Records the frame as pending, then seeks only when native video is active and the media is
    /// open; otherwise MediaOpened uses the pending frame later. When the duration is known, the
    /// target is clamped to [0, duration].
    /// </summary>
    void SeekNativeToMonitorFrame(int frame)
    {
        _pendingNativeSeekFrame = frame;
        if (!UsesNativeVideo || !_nativeSourceOpened)
            return;

        try
        {
            var session = _sourcePlayer.PlaybackSession;
            if (!session.CanSeek)
                return;

            var seconds = NativeSecondsForMonitorFrame(frame);
            var duration = session.NaturalDuration;
            if (duration > TimeSpan.Zero)
                seconds = Math.Min(seconds, duration.TotalSeconds);
            seconds = Math.Max(0, seconds);

            // While playing, skip a seek that is already within three quarters of a frame.
            if (_clock?.IsPlaying == true && !_scrubbing)
            {
                // At 30 fps the tolerance is 0.75 / 30 = 0.025 s, so a player at 2.010 s skips a
                // seek to 2.030 s.
                var tolerance = MonitorRate.SecondsForFrames(0.75);
                if (Math.Abs(session.Position.TotalSeconds - seconds) < tolerance)
                {
                    _pendingNativeSeekFrame = null;
                    return;
                }
            }

            session.Position = TimeSpan.FromSeconds(seconds);
        }
        catch (Exception ex) when (IsNativePlayerFault(ex))
        {
            // A player fault leaves the frame pending.
            return;
        }

        _pendingNativeSeekFrame = null;
        // When paused and no play is waiting, the player is nudged to present the frame at the new
        // position.
        if (_clock?.IsPlaying != true && !_pendingNativePlay)
            PresentPausedNativeFrame();
    }

    /// <summary>
    /// Stores the rate so MediaOpened can apply it; before the media opens, nothing is sent to the
    /// player. Player faults are ignored.
    /// </summary>
    void ApplyNativePlaybackRate(double rate)
    {
        _nativePlaybackRate = rate;
        if (!_nativeSourceOpened)
            return;
        try
        {
            _sourcePlayer.PlaybackSession.PlaybackRate = rate;
        }
        catch (Exception ex) when (IsNativePlayerFault(ex))
        {
        }
    }

    static bool IsNativePlayerFault(Exception ex) =>
        ex is COMException or ObjectDisposedException or InvalidOperationException;

    /// <summary>
    /// Plays and immediately pauses while muted to present the frame at the current position, then
    /// puts back the previous mute state. Any exception is swallowed.
    /// </summary>
    void PresentPausedNativeFrame()
    {
        try
        {
            var muted = _sourcePlayer.IsMuted;
            _sourcePlayer.IsMuted = true;
            _sourcePlayer.Play();
            _sourcePlayer.Pause();
            _sourcePlayer.IsMuted = muted;
        }
        catch
        {
        }
    }

    /// <summary>
    /// In timeline native mode the monitor frame is mapped into source time by
    /// TimelineFrameResolver.SourceSecondsAt and floored at 0; otherwise it is plain frame time,
    /// e.g. frame 90 at 30 fps is 3 s.
    /// </summary>
    double NativeSecondsForMonitorFrame(int frame)
    {
        if (UsesNativeTimelineVideo &&
            _nativeTimelineClip is { } clip)
        {
            return Math.Max(0, TimelineFrameResolver.SourceSecondsAt(clip, frame, MonitorRate));
        }
        return MonitorRate.SecondsForFrames(frame);
    }

    /// <summary>
    /// Works in reverse of NativeSecondsForMonitorFrame: reads the player position and turns it
    /// back into a monitor frame clamped to the monitor range. It falls back to the clock frame, or
    /// 0, when native video is inactive, not opened or faulting.
    /// </summary>
    int NativeMonitorFrame()
    {
        if (!UsesNativeVideo || !_nativeSourceOpened)
            return _clock?.CurrentFrame ?? 0;

        double seconds;
        try
        {
            seconds = Math.Max(0, _sourcePlayer.PlaybackSession.Position.TotalSeconds);
        }
        catch (Exception ex) when (IsNativePlayerFault(ex))
        {
            return _clock?.CurrentFrame ?? 0;
        }
        if (UsesNativeTimelineVideo &&
            _nativeTimelineClip is { } timelineClip)
        {
            return Math.Clamp(
                TimelineFrameResolver.TimelineFrameAt(timelineClip, seconds, MonitorRate),
                0,
                Math.Max(0, MonitorDurationFrames - 1));
        }
        return Math.Clamp(
            CaptionImporter.FrameFromSeconds(seconds, MonitorRate.FramesPerSecond),
            0,
            Math.Max(0, MonitorDurationFrames - 1));
    }

    bool TimelineNativeReachedClipEnd()
    {
        var clip = _nativeTimelineClip;
        if (clip is null || clip.DurationFrames <= 0)
            return false;
        if (!_nativeSourceOpened)
            return false;
        try
        {
            var playback = _sourcePlayer.PlaybackSession;
            if (playback.NaturalDuration <= TimeSpan.Zero)
                return false;

            // Clip end is in timeline frames; native Position is source time. Convert before comparing.
            var fps = MonitorRate.FramesPerSecond;
            var speed = clip.Speed == 0 ? 1 : clip.Speed;
            // A speed of 0 is read as 1. Example: trim 60 and 90 frames at speed 2 and 30 fps give
            // a source end of (60 + 180) / 30 = 8 s, and the clip counts as ended from 8 - 0.5 /
            // 30 ≈ 7.983 s, half a frame early.
            var sourceEnd = (clip.TrimStartFrame + clip.DurationFrames * speed) / fps;
            return playback.Position.TotalSeconds >= sourceEnd - 0.5 / fps;
        }
        catch (Exception ex) when (IsNativePlayerFault(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Without native video, the clock advances itself on each tick. With native video, the clock
    /// follows the player instead. Reaching the current clip's end hands off past that clip. While
    /// a handoff settles, the flag clears once the player's frame lies in the clip or it is no
    /// longer past the end. Finally the clock is moved to the player's frame if the two differ.
    /// </summary>
    void TickTransport()
    {
        if (TracingPlaybackTicks)
            PlaybackTrace("fire", _clock?.CurrentFrame ?? -1);
        if (!UsesNativeVideo)
        {
            _clock?.Tick();
            return;
        }

        if (UsesNativeTimelineVideo
            && !_awaitingNativeClipSettle
            && TimelineNativeReachedClipEnd())
        {
            AdvanceNativeTimelinePastCurrentClip();
            return;
        }

        if (_awaitingNativeClipSettle && _nativeTimelineClip is { } settling)
        {
            var nativeFrame = NativeMonitorFrame();
            if (settling.Contains(nativeFrame) || !TimelineNativeReachedClipEnd())
            {
                _awaitingNativeClipSettle = false;
            }
        }

        var targetFrame = NativeMonitorFrame();
        if (_clock is not null && targetFrame != _clock.CurrentFrame)
            _clock.SeekToFrame(targetFrame);
    }

    /// <summary>
    /// The media player raises this event, possibly off the UI thread, so the work is queued to the
    /// dispatcher. By the time it runs the monitor may have left native mode, and then it does
    /// nothing.
    /// </summary>
    void SourcePlayer_MediaOpened(Windows.Media.Playback.MediaPlayer sender, object args)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!UsesNativeVideo)
                return;
            // Marking the media as opened first lets ApplyNativePlaybackRate and
            // SeekNativeToMonitorFrame act on the player instead of only recording values.
            _nativeSourceOpened = true;
            ApplyNativePlaybackRate(_nativePlaybackRate);
            if (NativeCannotPresent(sender))
            {
                // The player opened the media but cannot present its frames in real time;
                // fall back to the frame-preview pipeline.
                var fallbackFrame = _clock?.CurrentFrame ?? 0;
                ClearNativeSource();
                SetStatusText("Frame preview (this media cannot play in real time)");
                RequestFrame(fallbackFrame, force: true);
                return;
            }
            RouteNativeAudio();
            // The pending seek takes priority; without one, the saved playhead of the active tab
            // is used.
            var seek = _pendingNativeSeekFrame
                       ?? (_tabs.IsTimeline ? _timelinePlayhead : _sourcePlayhead);
            SeekNativeToMonitorFrame(seek);
            // Start only once the position is established, so playback does not begin
            // from time zero before the pending seek lands.
            if (_pendingNativePlay && _clock?.IsPlaying == true)
            {
                _pendingNativePlay = false;
                _sourcePlayer.Play();
            }
        });
    }
}
