/*
 * Runs the preview monitor's transport and picture. Playback start and pause drive a shared clock,
 * an optional native video player and a mixed audio path. `_playbackStartId` and
 * `_transportGeneration` let a start that resumes after an await give up once a pause, a newer
 * start, a session swap or a tab switch has happened. When native video isn't used, frame requests
 * pass through `RequestFrame`, which holds the newest request in `_pendingFrame` while a decode
 * runs. `RefreshFrameAsync` decodes the timeline composite or the active source, and
 * `CompleteDecode` clears the busy flag and drains the pending frame. A status label combines the
 * last message with proxy state, and an optional trace file records timestamped events.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl
{
    /// <summary>
    /// Does nothing when the clock is already playing. The clock and any native player start at
    /// once, before audio is ready, and the icon and preparing ring show immediately. After the
    /// audio is prepared, the captured start id, generation, session and tab decide whether this
    /// call still owns the transport before audio output begins.
    /// </summary>
    private async Task StartPlaybackAsync()
    {
        PlaybackTrace("lifecycle-start-frame", PlayheadFrame);

        if (_clock?.IsPlaying == true)
            return;

        // A start that is still preparing audio is cancelled here. That start's `finally` block
        // won't clear the preparing UI, because the id increment below makes its `startId` stale.
        if (_preparingAudio)
        {
            _audioCts?.Cancel();
            _preparingAudio = false;
        }

        // Both values are captured before any await so that `PlaybackStartAborted` can detect a
        // newer start or a pause that happens in between.
        var startId = ++_playbackStartId;
        var playbackGeneration = _transportGeneration;
        EnsureClock();
        // Guarding here also skips evaluating `MonitorFps` and `MonitorDurationFrames` when
        // tracing is off.
        if (!string.IsNullOrEmpty(PlaybackTracePath))
        {
            PlaybackTrace("fps", MonitorFps);
            PlaybackTrace("dur", MonitorDurationFrames);
        }
        var frame = _clock?.CurrentFrame ?? 0;
        if (_tabs.IsTimeline)
            ConfigureTimelineNative(frame);
        var nativeVideo = UsesNativeVideo;
        // The timeline always prepares mixed audio. A source tab does so only when it isn't using
        // native video.
        var mixWasapi = _tabs.IsTimeline || !nativeVideo;

        _clock?.Play();
        if (nativeVideo)
        {
            RouteNativeAudio();
            SeekNativeToMonitorFrame(frame);
            // The flag is set before checking `_nativeSourceOpened`, so it stays true when the
            // source hasn't opened yet. `PauseTransport` clears it.
            _pendingNativePlay = true;
            if (_nativeSourceOpened)
            {
                _pendingNativePlay = false;
                _sourcePlayer.Play();
            }
        }
        StartTimer();
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);

        _preparingAudio = true;
        SetAudioPreparingUi(true);
        SetPlayIcon(true);

        try
        {
            // The session reference and the active monitor id are captured for the abort check
            // after the await.
            var playbackSession = _session;
            var playbackMonitorId = _tabs.ActiveId;
            var prepared = false;
            if (mixWasapi)
                prepared = await EnsurePlaybackAudioAsync().ConfigureAwait(true);

            // A pause bumps `_transportGeneration`, a restart bumps `_playbackStartId`, and a
            // session swap or tab switch changes the other two values. Any of these makes the call
            // return without starting audio.
            if (PlaybackStartAborted(startId, playbackGeneration, playbackSession, playbackMonitorId))
                return;

            if (mixWasapi && prepared)
                _audioPlayback.PlayFromFrame(_clock?.CurrentFrame ?? frame);

            SetPlayIcon(true);
        }
        finally
        {
            // Only the most recent start clears the preparing state, so a superseded call can't
            // hide the ring while a newer start is still preparing.
            if (startId == _playbackStartId)
            {
                _preparingAudio = false;
                SetAudioPreparingUi(false);
            }
        }
    }

    /// <summary>
    /// Any one of four mismatches counts as an abort. The monitor ids are compared ordinally.
    /// </summary>
    private bool PlaybackStartAborted(int startId, int generation, ProjectSession? session, string monitorId) =>
        startId != _playbackStartId
        || generation != _transportGeneration
        || !ReferenceEquals(session, _session)
        || !string.Equals(monitorId, _tabs.ActiveId, StringComparison.Ordinal);

    /// <summary>
    /// The generation is bumped first, so any start awaiting audio aborts when it resumes.
    /// Prerolls, audio preparation and a deferred native play are all cancelled before the clock is
    /// touched.
    /// </summary>
    private void PauseTransport()
    {
        PlaybackTrace("lifecycle-pause-frame", PlayheadFrame);
        _transportGeneration++;
        CancelPrerolls();
        _audioCts?.Cancel();
        _preparingAudio = false;
        _pendingNativePlay = false;
        SetAudioPreparingUi(false);
        // Without a clock there is nothing to stop, but the icon and listeners are still told that
        // playback is off.
        if (_clock is null)
        {
            SetPlayIcon(false);
            PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        var nativeVideo = UsesNativeVideo;
        // With native video, the pause frame is read from the native player, and the clock is then
        // seeked to it. This keeps the clock and the paused audio on the picture actually shown.
        var pauseFrame = nativeVideo ? NativeMonitorFrame() : _clock.CurrentFrame;
        if (nativeVideo)
        {
            _sourcePlayer.Pause();
            _clock.SeekToFrame(pauseFrame);
        }
        _clock.Pause();
        if (_audioPlayback.IsReady)
            _audioPlayback.PauseAtFrame(pauseFrame);
        StopTimer();
        SetPlayIcon(false);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetPlayIcon(bool isPlaying) =>
        PlayIcon.Icon = isPlaying ? Shared.Icons.Pause : Shared.Icons.Play;

    /// <summary>
    /// The status argument is ignored. The label is rebuilt from the full snapshot with priority
    /// Generating over Ready over Failed, and becomes null when no proxy has any of these states.
    /// The label is refreshed only when this text changes.
    /// </summary>
    private void OnProxyStateChanged(Dalrenor.Media.Cache.ProxyStatus status)
    {
        var snapshot = _proxies?.Statuses ?? Array.Empty<Dalrenor.Media.Cache.ProxyStatus>();
        var text = (string?)null;
        if (snapshot.Any(s => s.State == Dalrenor.Media.Cache.ProxyState.Generating))
            text = "Proxy building…";
        else if (snapshot.Any(s => s.State == Dalrenor.Media.Cache.ProxyState.Ready))
            text = "Proxy";
        else if (snapshot.Any(s => s.State == Dalrenor.Media.Cache.ProxyState.Failed))
            text = "Proxy unavailable";
        if (_proxyStatus == text)
            return;
        _proxyStatus = text;
        RefreshStatusLabel();
    }

    private void SetStatusText(string message)
    {
        // A null or whitespace message is stored as null, which `ComposeStatusText` treats as
        // having no message.
        _statusMessage = string.IsNullOrWhiteSpace(message) ? null : message;
        RefreshStatusLabel();
    }

    private void RefreshStatusLabel()
    {
        // Returns quietly when the named label element isn't available.
        if (StatusLabel is null)
            return;
        var text = ComposeStatusText();
        StatusLabel.Text = text;
        StatusLabel.Visibility = _showStatusLabel && !string.IsNullOrEmpty(text)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// With no message, proxy text shows only on the timeline tab after a frame has been presented.
    /// With a message, proxy text is appended only on a source tab with a presented size. For
    /// example, "Clip A" with a Ready proxy becomes "Clip A · Proxy".
    /// </summary>
    private string ComposeStatusText()
    {
        if (_statusMessage is null)
            return _lastPresentedSize.HasValue && _tabs.IsTimeline
                ? (_proxyStatus ?? string.Empty)
                : string.Empty;

        if (!_tabs.IsTimeline && _lastPresentedSize.HasValue && _proxyStatus is not null)
            return _statusMessage + " · " + _proxyStatus;
        return _statusMessage;
    }

    private void SetAudioStatus(string status)
    {
        // The `??` covers a null argument despite the non-nullable parameter.
        AudioStatusLabel.Text = status ?? string.Empty;
        AudioStatusLabel.Visibility = string.IsNullOrWhiteSpace(status)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// Returns true at the first video clip on a visible, unmuted video track whose manifest entry
    /// exists and reports no audio, and which has no linked clip on any audio track.
    /// </summary>
    private static bool TimelineHasRepairableVideo(ProjectSession session, Dalrenor.Core.Models.Timeline timeline)
    {
        foreach (var track in timeline.Tracks)
        {
            if (track.Muted || track.Hidden || track.Type != Dalrenor.Core.Models.ClipType.video)
                continue;
            foreach (var clip in track.Clips)
            {
                if (clip.MediaType != Dalrenor.Core.Models.ClipType.video)
                    continue;
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
                // A missing entry gives null, and null != false, so such clips are skipped along
                // with clips that have audio. Only an explicit `HasAudio` of false continues past
                // this check.
                if (entry?.HasAudio != false)
                    continue;
                // A clip with an empty link group is never treated as linked to audio.
                if (!string.IsNullOrEmpty(clip.LinkGroupId)
                    && timeline.Tracks.Any(t => t.Type == Dalrenor.Core.Models.ClipType.audio
                        && t.Clips.Any(c => c.LinkGroupId == clip.LinkGroupId)))
                    continue;
                return true;
            }
        }
        return false;
    }

    private void SetAudioPreparingUi(bool preparing)
    {
        if (AudioPrepareRing is null)
            return;
        AudioPrepareRing.IsActive = preparing;
        AudioPrepareRing.Visibility = preparing
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// Null or whitespace input becomes "unknown error". Longer text is cut to 52 characters plus
    /// an ellipsis, so a 60-character message keeps its first 52.
    /// </summary>
    private static string ShortStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "unknown error";
        return value.Length <= 52 ? value : value[..52] + "…";
    }

    /// <summary>
    /// `StopTimer` runs first so at most one timer exists. The interval is half a frame period with
    /// the rate floored at 30: 24 fps gives 1000 / 60 ≈ 16.7 ms, and 60 fps gives 1000 / 120 ≈ 8.3
    /// ms.
    /// </summary>
    private void StartTimer()
    {
        StopTimer();
        PlaybackTimerResolution.Acquire();
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(1000d / (2d * Math.Max(30, MonitorRate.FramesPerSecond)));
        _timer.Tick += (_, _) => TickTransport();
        _timer.Start();
    }

    /// <summary>
    /// Calls `Release` whether or not a timer exists, and nulls the field so that `StartTimer`
    /// creates a fresh timer.
    /// </summary>
    private void StopTimer()
    {
        if (_timer is null)
        {
            PlaybackTimerResolution.Release();
            return;
        }

        _timer.Stop();
        _timer = null;
        PlaybackTimerResolution.Release();
    }

    /// <summary>
    /// Set by `RequestFrame` and cleared when `RefreshFrameAsync` starts. `DrainPendingFrame` also
    /// reads it, so a forced request that was coalesced while busy still redraws the same frame.
    /// </summary>
    private bool _forceNextRefresh;

    /// <summary>
    /// With native video there is nothing to decode, so any pending frame is dropped. An unforced
    /// request for the displayed frame is ignored.
    /// </summary>
    private void RequestFrame(int frame, bool force = false)
    {
        if (_resourcesDisposed)
            return;
        if (UsesNativeVideo)
        {
            _pendingFrame = null;
            return;
        }
        if (!force && frame == _displayFrame)
            return;
        _forceNextRefresh |= force;
        if (_decodeBusy)
        {
            if (TracingPlayback)
                PlaybackTrace("coalesce", frame);
            // Only the newest request survives. If frames 10, 11 and 12 arrive during one decode,
            // only 12 is decoded afterwards.
            _pendingFrame = frame;
            return;
        }
        if (TracingPlayback)
            PlaybackTrace("request", frame);
        // The decode task isn't awaited. `ObserveDecode` logs it if it faults.
        ObserveDecode(RefreshFrameAsync(frame));
    }

    /// <summary>
    /// Does nothing unless a trace path is set. The static lock serialises writers from any thread.
    /// Each line holds a `Stopwatch` timestamp, the event name and a value, and I/O errors are
    /// swallowed so that tracing can't throw into playback.
    /// </summary>
    internal static void PlaybackTrace(string evt, int value)
    {
        if (string.IsNullOrEmpty(PlaybackTracePath)) return;
        lock (_traceLock)
        {
            try
            {
                // The header flag is static, so the frequency line is written once per process.
                if (!_playbackTraceHeader)
                {
                    // freq lets the analyzer convert Stopwatch ticks (tick.t,
                    // wall.t) to ms robustly instead of assuming 1e7 tick/s.
                    _playbackTraceHeader = true;
                    System.IO.File.AppendAllText(PlaybackTracePath,
                        $"freq {Stopwatch.Frequency}{Environment.NewLine}");
                }
                System.IO.File.AppendAllText(PlaybackTracePath,
                    $"{Stopwatch.GetTimestamp()} {evt} {value}{Environment.NewLine}");
            }
            catch { }
        }
    }

    private static void TraceGcPause()
    {
        // Cumulative stop-the-world time and gen2-collection count. Both are
        // process-wide running values, not deltas.
        var pauseMs = (int)GC.GetTotalPauseDuration().TotalMilliseconds;
        // Each value is written only when it differs from the last traced one. The pause total is
        // truncated to whole milliseconds.
        if (pauseMs != _tracedGcPauseMs)
        {
            _tracedGcPauseMs = pauseMs;
            PlaybackTrace("gcpause", pauseMs);
        }
        var gen2 = GC.CollectionCount(2);
        if (gen2 != _tracedGen2)
        {
            _tracedGen2 = gen2;
            PlaybackTrace("gen2", gen2);
        }
    }

    /// <summary>
    /// True only while a trace path is set, the clock is playing on the timeline tab, and frames
    /// come from the software path.
    /// </summary>
    internal bool TracingPlayback =>
        !string.IsNullOrEmpty(PlaybackTracePath)
        && _clock?.IsPlaying == true
        && _tabs.IsTimeline
        && !UsesNativeVideo;

    /// <summary>
    /// Same as `TracingPlayback`, but it also holds while native video is in use.
    /// </summary>
    internal bool TracingPlaybackTicks =>
        !string.IsNullOrEmpty(PlaybackTracePath)
        && _clock?.IsPlaying == true
        && _tabs.IsTimeline;

    /// <summary>
    /// The continuation runs only when the task faults, and writes the exception to the crash log.
    /// Because the faulted task's exception is read here, it doesn't go unobserved.
    /// </summary>
    private static void ObserveDecode(Task task)
    {
        _ = task.ContinueWith(
            t => CrashLog.Write("PreviewHostControl decode", t.Exception),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task RefreshFrameAsync(int frame)
    {
        // The force flag is consumed even on the early returns below.
        var forced = _forceNextRefresh;
        _forceNextRefresh = false;
        if (UsesNativeVideo)
        {
            _pendingFrame = null;
            return;
        }
        if (_session is null)
        {
            ShowPlaceholder();
            return;
        }
        // The frame is already displayed when an image, placeholder or generating overlay is
        // showing for it, unless the request was forced; the pending frame is still drained so a
        // coalesced request is not lost.
        if (!forced && frame == _displayFrame && (PreviewImage.Source is not null
            || Placeholder.Visibility == Microsoft.UI.Xaml.Visibility.Visible
            || PreviewGeneratingOverlay.Visibility == Microsoft.UI.Xaml.Visibility.Visible))
        {
            DrainPendingFrame();
            return;
        }

        // The busy flag is set before the first await. `decodeId` lets `CompleteDecode` ignore
        // completions from older decodes. During playback, without scrubbing, the previous decode
        // isn't cancelled; only its token source reference is replaced.
        _decodeBusy = true;
        var decodeId = ++_decodeGeneration;
        if (!IsPlaying || _scrubbing)
            _decodeCts?.Cancel();
        _decodeCts = new CancellationTokenSource();
        var ct = _decodeCts.Token;
        // "Decoding…" is set only when nothing is visible yet, so the status of an existing
        // picture is left alone.
        if (PreviewImage.Source is null
            && Placeholder.Visibility != Microsoft.UI.Xaml.Visibility.Visible
            && PreviewGeneratingOverlay.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
            SetStatusText("Decoding…");

        try
        {
            try
            {
            if (!_tabs.IsTimeline)
            {
                await RefreshSourceFrameAsync(frame, ct).ConfigureAwait(true);
                return;
            }
            if (_provider is null)
            {
                ShowPlaceholder();
                return;
            }

            var session = _session;
            var timeline = session.ActiveTimeline;
            // The composite and the pending-entry lookup use the picture frame. `_displayFrame`
            // records the requested monitor frame.
            var pictureFrame = Core.Editing.TimelineGeometry.MonitorPictureFrame(frame, timeline.TotalFrames);
            // After `ConfigureAwait(false)` the code may run off the UI thread, so UI changes go
            // through `EnqueueUiAsync`. The `using` disposes the frame once it has been presented.
            using var video = await _provider.GetCompositedFrameAsync(timeline, pictureFrame, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            if (video is null)
            {
                await EnqueueUiAsync(() =>
                {
                    // Cancellation and native mode are checked again on the UI thread, because
                    // either may have changed while the action was queued.
                    if (ct.IsCancellationRequested || UsesNativeVideo)
                        return;

                    _lastPresentedSize = null;
                    FindTimelinePendingEntryAtFrame(pictureFrame, out var generating, out var failed);
                    if (generating is not null)
                    {
                        ShowGeneratingPreview(generating);
                        SetStatusText(Core.Ui.MediaGenerationPresentation.PhaseLabel(generating.GenerationStatus)
                                      ?? "Generating…");
                    }
                    else if (failed is not null)
                    {
                        ShowPlaceholder(Core.Ui.MediaGenerationPresentation.FormatFailedLabel(
                            failed.GenerationStatus), isError: true);
                        SetStatusText(failed.Name);
                    }
                    else
                    {
                        ShowPlaceholder();
                        SetStatusText("No media under playhead");
                    }
                    UpdatePreviewResolutionLabel();
                    // Recording the frame stops a repeat request from redrawing the same
                    // placeholder or overlay.
                    _displayFrame = frame;
                }).ConfigureAwait(true);
            }
            else
            {
                await PresentSoftwareFrameAsync(video, frame, ct).ConfigureAwait(true);
            }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation from a newer request is swallowed silently. Other errors show their
                // message cut to 48 characters plus an ellipsis.
                var msg = ex.Message.Length > 48 ? ex.Message[..48] + "…" : ex.Message;
                await ShowDecodeErrorAsync(msg).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs after success, cancellation and errors alike, so the busy flag can't stay set.
            CompleteDecode(decodeId);
        }
    }

    /// <summary>
    /// If the UI enqueue is cancelled, the error simply isn't shown.
    /// </summary>
    private async Task ShowDecodeErrorAsync(string message)
    {
        try
        {
            await EnqueueUiAsync(() =>
            {
                if (UsesNativeVideo)
                    return;
                _lastPresentedSize = null;
                ShowPlaceholder();
                SetStatusText(message);
                UpdatePreviewResolutionLabel();
            }).ConfigureAwait(false);
        }
        catch (TaskCanceledException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Can be reached from a pool thread, so the work is marshalled back to the UI thread. If
    /// enqueuing fails, the busy flag is cleared directly for the current generation, without
    /// draining. A stale `decodeId` does nothing, so a newer decode keeps its busy flag.
    /// </summary>
    private void CompleteDecode(int decodeId)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            if (!DispatcherQueue.TryEnqueue(() => CompleteDecode(decodeId)))
            {
                if (decodeId == _decodeGeneration)
                    _decodeBusy = false;
            }
            return;
        }

        if (decodeId != _decodeGeneration)
            return;
        _decodeBusy = false;
        DrainPendingFrame();
    }

    /// <summary>
    /// Checks run in a fixed order: missing reference, generating, failed, the audio, text and
    /// sequence kinds, offline file, image, Lottie, native video, decoded video, then any other
    /// kind. Each branch that shows something records `_displayFrame`. A tab without a media type
    /// is treated as video.
    /// </summary>
    private async Task RefreshSourceFrameAsync(int frame, CancellationToken ct)
    {
        var tab = _tabs.Active;
        var mediaRef = tab.MediaRef;
        if (mediaRef is null)
        {
            ShowPlaceholder("No source");
            _displayFrame = frame;
            return;
        }

        var kind = tab.MediaType ?? Dalrenor.Core.Models.ClipType.video;
        var entry = _session?.Resolver.Entry(mediaRef);
        var state = Core.Ui.MediaGenerationPresentation.Classify(entry);
        if (state == Core.Ui.MediaGenerationState.Generating && entry is not null)
        {
            _lastPresentedSize = null;
            ShowGeneratingPreview(entry);
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }

        if (state == Core.Ui.MediaGenerationState.Failed && entry is not null)
        {
            _lastPresentedSize = null;
            ShowPlaceholder(Core.Ui.MediaGenerationPresentation.FormatFailedLabel(entry.GenerationStatus),
                isError: true);
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }

        // The path is resolved here but first used in the offline check. Audio, text and sequence
        // sources therefore show their placeholders even when the file is missing.
        var path = _session?.Resolver.ResolvePath(mediaRef);
        var rate = MonitorRate.FramesPerSecond;

        if (kind == Dalrenor.Core.Models.ClipType.audio)
        {
            _lastPresentedSize = null;
            ShowPlaceholder("Audio source");
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }
        if (kind == Dalrenor.Core.Models.ClipType.subtitle)
        {
            _lastPresentedSize = null;
            ShowPlaceholder("Text source");
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }
        if (kind == Dalrenor.Core.Models.ClipType.sequence)
        {
            _lastPresentedSize = null;
            ShowPlaceholder("Sequence — nested timelines play on the Timeline tab");
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }

        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            _lastPresentedSize = null;
            ShowPlaceholder("Source offline");
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }

        if (kind == Dalrenor.Core.Models.ClipType.image)
        {
            _lastPresentedSize = null;
            HideGeneratingPreview();
            ShowSoftwarePreview();
            // The still image is loaded from a file URI, and every frame of the source shows it.
            PreviewImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
            Placeholder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SetStatusText(tab.Title);
            UpdatePreviewResolutionLabel();
            _displayFrame = frame;
            return;
        }

        if (kind == Dalrenor.Core.Models.ClipType.lottie)
        {
            // Time comes from the picture frame for the source duration at the monitor rate. The
            // decode size is clamped to 64–4096, so a cap of 8000 becomes 4096 and a cap of 20
            // becomes 64.
            var sourceSeconds = Core.Captions.CaptionImporter.SecondsFromFrame(
                Core.Editing.TimelineGeometry.MonitorPictureFrame(frame, _sourceDurationFrames), rate);
            var decodeCap = Math.Clamp(EffectiveDecodeMaxDimension(), 64, 4096);
            // Rendering runs on the thread pool, with cancellation checked before inspecting the
            // file. The rendered frame is disposed after it is composited onto a solid colour.
            using var rendered = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                var meta = Dalrenor.Media.Lottie.ThorVgLottieEngine.Shared.Inspect(path);
                var (width, height) = Core.Lottie.LottieTiming.FitWithin(meta.Width, meta.Height, decodeCap);
                using var source = Dalrenor.Media.Lottie.ThorVgLottieEngine.Shared.RenderFrame(
                    path,
                    sourceSeconds,
                    width,
                    height);
                return Dalrenor.Media.Lottie.ThorVgLottieEngine.Shared.CompositeOverSolidPooled(source, 11, 11, 13);
            }, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;
            await PresentSoftwareFrameAsync(rendered, frame, ct, tab.Title).ConfigureAwait(true);
            return;
        }

        // Nothing is decoded here. The view switches to the native source player.
        if (kind == Dalrenor.Core.Models.ClipType.video && UsesNativeSourceVideo)
        {
            await EnqueueUiAsync(() =>
            {
                if (ct.IsCancellationRequested)
                    return;
                _lastPresentedSize = null;
                ShowNativeSource();
                SetStatusText("Source playback");
                UpdatePreviewResolutionLabel();
                _displayFrame = frame;
            }).ConfigureAwait(true);
            return;
        }

        if (kind == Dalrenor.Core.Models.ClipType.video)
        {
            var seconds = Core.Captions.CaptionImporter.SecondsFromFrame(
                Core.Editing.TimelineGeometry.MonitorPictureFrame(frame, _sourceDurationFrames), rate);
            // The decoded frame is disposed after `PresentSoftwareFrameAsync` finishes.
            using var rendered = await _playbackFrames.GetFrameAsync(path, seconds, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;
            await PresentSoftwareFrameAsync(rendered, frame, ct, tab.Title).ConfigureAwait(true);
            return;
        }

        {
            // Any other kind is decoded like video but presented without the tab title.
            var seconds = Core.Captions.CaptionImporter.SecondsFromFrame(
                Core.Editing.TimelineGeometry.MonitorPictureFrame(frame, _sourceDurationFrames), rate);
            using var video = await _playbackFrames.GetFrameAsync(path, seconds, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;
            await PresentSoftwareFrameAsync(video, frame, ct).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Called after a decode completes or a refresh is skipped. The pending slot is cleared before
    /// the refresh starts, so that requests arriving during the new decode are kept.
    /// </summary>
    private void DrainPendingFrame()
    {
        if (UsesNativeVideo)
        {
            _pendingFrame = null;
            return;
        }
        if (_pendingFrame is not { } frame)
            return;
        // A pending frame equal to the displayed one is dropped rather than decoded again, unless
        // a forced refresh is pending.
        if (frame == _displayFrame && !_forceNextRefresh)
        {
            _pendingFrame = null;
            return;
        }
        _pendingFrame = null;
        // This starts `RefreshFrameAsync` directly rather than through `RequestFrame`;
        // `CompleteDecode` has just cleared the busy flag.
        _ = RefreshFrameAsync(frame);
    }

    /// <summary>
    /// Hides any generating overlay and clears the image. Error text is drawn in the error brush at
    /// full opacity; other text uses the tertiary brush at 0.55.
    /// </summary>
    private void ShowPlaceholder(string? message = null, bool isError = false)
    {
        HideGeneratingPreview();
        ShowSoftwarePreview();
        PreviewImage.Source = null;
        Placeholder.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        PlaceholderText.Text = string.IsNullOrWhiteSpace(message) ? "No frame at playhead" : message;
        PlaceholderText.Foreground = isError
            ? Dalrenor.App.Theme.AppTheme.Status.ErrorBrush
            : Dalrenor.App.Theme.AppTheme.Text.TertiaryBrush;
        PlaceholderText.Opacity = isError ? 1 : 0.55;
    }

    /// <summary>
    /// Records the entry id and status, then shows the overlay with its phase label and start
    /// anchor. The backdrop reloads only when the reference path changes, compared
    /// case-insensitively. A cached blur applies at once; otherwise the backdrop is cleared and
    /// loaded asynchronously.
    /// </summary>
    private void ShowGeneratingPreview(Dalrenor.Core.Models.MediaManifestEntry entry)
    {
        ShowSoftwarePreview();
        PreviewImage.Source = null;
        Placeholder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        PlaceholderText.Foreground = Dalrenor.App.Theme.AppTheme.Text.TertiaryBrush;
        PlaceholderText.Opacity = 0.55;

        var phase = Core.Ui.MediaGenerationPresentation.PhaseLabel(entry.GenerationStatus) ?? "Generating…";
        var anchor = GeneratingOverlayControl.ResolveAnchor(
            entry.Id, Core.Ui.MediaGenerationPresentation.AnchorTimestamp(entry));
        PreviewGeneratingOverlay.Label = phase;
        PreviewGeneratingOverlay.StartedAt = anchor;
        PreviewGeneratingOverlay.IsActive = true;
        PreviewGeneratingOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        _previewGeneratingMediaRef = entry.Id;
        _previewGeneratingStatus = entry.GenerationStatus;

        var referencePath = ResolvePreviewReferenceImagePath(entry);
        // Returning here keeps the current backdrop and generation, so a load already running for
        // this path can still apply.
        if (string.Equals(_previewGeneratingBackdropPath, referencePath, StringComparison.OrdinalIgnoreCase))
            return;

        _previewGeneratingBackdropPath = referencePath;
        // Bumping the generation discards any load started for an earlier path.
        var generation = ++_previewBackdropGeneration;
        if (referencePath is null)
        {
            PreviewGeneratingOverlay.ReferenceBackdrop = null;
            return;
        }

        var cached = GeneratingOverlayControl.TryGetCachedBlurredBackdrop(referencePath);
        if (cached is not null)
        {
            PreviewGeneratingOverlay.ReferenceBackdrop = cached;
            return;
        }

        PreviewGeneratingOverlay.ReferenceBackdrop = null;
        _ = LoadPreviewBlurredBackdropAsync(referencePath, generation);
    }

    private void HideGeneratingPreview()
    {
        // The bump invalidates backdrop loads in flight. The fields are reset before the null
        // check, so state is cleared even when the overlay element is absent.
        _previewBackdropGeneration++;
        _previewGeneratingMediaRef = null;
        _previewGeneratingStatus = null;
        _previewGeneratingBackdropPath = null;
        if (PreviewGeneratingOverlay is null)
            return;
        PreviewGeneratingOverlay.IsActive = false;
        PreviewGeneratingOverlay.Stop();
        PreviewGeneratingOverlay.ReferenceBackdrop = null;
        PreviewGeneratingOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// `ConfigureAwait(true)` resumes on the UI thread. The image applies only while this load is
    /// still the latest and the overlay is visible and active.
    /// </summary>
    private async Task LoadPreviewBlurredBackdropAsync(string path, int generation)
    {
        var image = await GeneratingOverlayControl.LoadBlurredBackdropAsync(path).ConfigureAwait(true);
        if (image is null || generation != _previewBackdropGeneration)
            return;
        if (PreviewGeneratingOverlay.Visibility != Microsoft.UI.Xaml.Visibility.Visible
            || !PreviewGeneratingOverlay.IsActive)
            return;
        PreviewGeneratingOverlay.ReferenceBackdrop = image;
    }
}
