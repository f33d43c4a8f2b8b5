using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Theme;
using Dalrenor.Media;
using Dalrenor.Core.Audio;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Cache;
using Dalrenor.Media.Audio;

namespace Dalrenor.App.Controls;

/// <summary>
/// Editor v2 timeline: fully custom-rendered in one Canvas
/// (DaVinci/Resolve-style — no per-clip WinUI controls).
/// Layout: a fixed ruler row on top; below it, ONE scroller hosting a
/// fixed 86px track-header gutter on the left and a Canvas whose single
/// shared horizontal scroller pans. Ruler, headers and lanes, plus the
/// playhead, all live inside that Canvas so they share one coordinate
/// space. Time is uniform-width per frame; scroll is native.
///
/// Geometry, coordinates and time<->pixel math live in
/// Editing/TimelineGeometry.cs (pure, unit-tested).
/// Input lives in <see cref="TimelineHitTester"/>: the body is the
/// shared PointerPressed/Moved/Released and wheel surface and hands
/// verified hits to playhead, marquee, clip, and trim handlers.
/// </summary>
public sealed partial class TimelineControl : UserControl
{
    private void AddWaveformStateLabel(double vx, double cy, double vw, double ch,
        WaveformEntry? entry)
    {
        var (text, brush) = entry?.Status switch
        {
            WaveformStatus.NoAudio => ("No audio", AppTheme.Text.MutedBrush),
            WaveformStatus.Error => ("Waveform unavailable", AppTheme.Text.TertiaryBrush),
            WaveformStatus.Offline => ("Media offline", AppTheme.Text.MutedBrush),
            _ => ("Loading waveform…", AppTheme.Text.TertiaryBrush)
        };
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = brush,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(2, vw - TabSize)
        };
        var detail = entry?.Status is WaveformStatus.Error or WaveformStatus.Offline
            && !string.IsNullOrEmpty(entry.Detail)
            ? entry.Detail
            : text;
        ToolTipService.SetToolTip(label, detail);
        Canvas.SetLeft(label, LocalX(vx) + 6);
        Canvas.SetTop(label, cy + ch / 2 - 8);
        AddLaneChild(label);
    }

    // ---- source-visual caching ----

    /// <summary>
    /// Event-driven visual load. Called from drawing:
    /// a decode is STARTED only for a key with no ready entry and no
    /// in-flight request - never per frame. Offline entries are
    /// re-checked after a short interval; other failures only when
    /// the source file changed.
    /// </summary>
    private void EnsureClipVisual(Clip clip)
    {
        if (_session == null || string.IsNullOrEmpty(clip.MediaRef)) return;
        // Only audio clips have peaks; stills keep the
        // cover-art placeholder.
        if (clip.MediaType != ClipType.audio) return;
        // A ready entry is final; offline entries are retried after WaveformRevalidateInterval;
        // other failures are retried only when the source file identity changed.
        if (_waveformCache.TryGetValue(clip.MediaRef, out var cached))
        {
            if (cached.Status == WaveformStatus.Ready) return;
            if (cached.Status == WaveformStatus.Offline)
            {
                // Re-check missing media occasionally (link/tracker may
                // restore it) without hammering disk on every redraw.
                if (DateTime.UtcNow - cached.LastCheckedUtc < WaveformRevalidateInterval)
                    return;
                _waveformCache.Remove(clip.MediaRef);
            }
            else if (!WaveformSourceChanged(clip.MediaRef))
            {
                return;
            }
            else
            {
                _waveformCache.Remove(clip.MediaRef);
            }
        }
        // At most one decode per media ref is in flight; redraws while it runs start nothing new.
        if (_waveformInflight.ContainsKey(clip.MediaRef)) return;
        var path = ResolveWaveformPath(clip.MediaRef);
        // A ref that does not resolve to a path is cached as Offline, which starts the revalidate
        // interval instead of retrying on the next frame.
        if (path == null)
        {
            _waveformCache[clip.MediaRef] = WaveformEntry.FailedOf(
                WaveformStatus.Offline,
                WaveformFileIdentity.Missing,
                "Source media is offline.");
            return;
        }
        // The current waveform generation is passed so a completion after a rebind or unload can
        // be told apart from current work.
        LoadWaveformAsync(clip.MediaRef, path, _waveformGeneration);
    }

    private readonly Dictionary<string, WaveformEntry> _waveformCache =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _waveformInflight =
        new(StringComparer.Ordinal);

    /// <summary>True when the on-disk file changed since the cached peaks.</summary>
    private bool WaveformSourceChanged(string mediaRef)
    {
        // With no cached entry there is nothing to compare against, so the source counts as
        // changed.
        if (!_waveformCache.TryGetValue(mediaRef, out var entry)) return true;
        var path = ResolveWaveformPath(mediaRef);
        if (path == null) return true;
        return !entry.Source.Matches(path);
    }
    /// <summary>
    /// Drop cached waveform peaks, strip bitmaps, and in-flight work for
    /// specific media refs without resetting viewport or playhead.
    /// </summary>
    public void InvalidateMediaCaches(IEnumerable<string> mediaRefs)
    {
        // Empty and duplicate ids are dropped; an empty set returns early and touches nothing.
        var ids = new HashSet<string>(
            mediaRefs.Where(id => !string.IsNullOrEmpty(id)),
            StringComparer.Ordinal);
        if (ids.Count == 0) return;

        foreach (var id in ids)
        {
            _waveformCache.Remove(id);
            // Removing before cancelling keeps the in-flight map free of disposed token sources.
            if (_waveformInflight.Remove(id, out var cts))
            {
                try { cts.Cancel(); } catch { /* disposed */ }
                cts.Dispose();
            }
        }

        // Keys are copied with ToList because the dictionary cannot be modified while it is
        // enumerated.
        foreach (var key in _stripCache.Keys.Where(k => ids.Contains(k.MediaRef)).ToList())
            _stripCache.Remove(key);
        foreach (var key in _stripRequested.Where(k => ids.Contains(k.MediaRef)).ToList())
            _stripRequested.Remove(key);
    }

    private void CancelWaveformRequests()
    {
        foreach (var cts in _waveformInflight.Values)
        {
            try { cts.Cancel(); } catch { /* disposed */ }
            cts.Dispose();
        }
        _waveformInflight.Clear();
    }

    /// <summary>Invariant matcher from IndexAdapters (private to that file).</summary>
    private static bool IsNoAudioFailure(InvalidOperationException ex) =>
        ex.Message.Contains("does not contain an audio stream",
            StringComparison.Ordinal);

    private CancellationTokenSource _stripCts = new();
    private readonly SemaphoreSlim _stripGate = new(2, 2);
    private readonly Dictionary<(string MediaRef, double Seconds), ImageSource> _stripCache = new();
    private readonly HashSet<(string MediaRef, double Seconds)> _stripRequested = new();

    /// <summary>
    /// Cancel queued/leftover strip cell decodes when the timeline is
    /// rebound to another source file (Files → Editor), so the old CCTV
    /// clip's strip work stops competing with the new file's waveform and
    /// video cells.
    /// </summary>
    private void CancelStripRequests()
    {
        // Bumping the generation first makes every pending cell treat its result as stale even if
        // it finishes before it sees the cancellation.
        _stripGeneration++;
        var prev = _stripCts;
        _stripCts = new CancellationTokenSource();
        // The old source is cancelled but not disposed here, because running cells may still be
        // reading its token.
        try { prev.Cancel(); }
        catch (ObjectDisposedException) { /* already disposed */ }
    }

    /// <summary>
    /// Strip cell: fetch the cached thumbnail file via the shared
    /// ThumbnailCache and decode it on a worker thread, then make the
    /// WriteableBitmap on the UI thread. Bounded concurrency so a wide
    /// viewport can't flood the shared ffmpeg tool. Failed cells keep their
    /// CCTV-noise placeholder; cancelled timeline generations are silent
    /// no-ops. Completion requests a coalesced redraw so the cell replaces
    /// the placeholder in place.
    /// </summary>
    private async void GenerateStripCellAsync(string mediaRef, string path, double seconds)
    {
        // The generation and token are captured before any await so a rebind during the decode is
        // detected afterwards; CancelStripRequests bumps the generation and swaps the token
        // source.
        var generation = _stripGeneration;
        var token = _stripCts.Token;
        var key = (mediaRef, seconds);
        PreviewHostControl.PlaybackTrace("strip", (int)seconds);
        // The in-flight counter is decremented in finally, so every exit path (success, cancel,
        // failure) balances this increment.
        Interlocked.Increment(ref _stripInflight);
        var canceled = false;
        try
        {
            var pixels = await Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                // Waiting on the gate with the token lets queued cells leave without ever taking a
                // slot once the timeline is rebound.
                await _stripGate.WaitAsync(token).ConfigureAwait(false);
                string thumbPath;
                try
                {
                    token.ThrowIfCancellationRequested();
                    var gsw = System.Diagnostics.Stopwatch.GetTimestamp();
                    var getTask = _thumbnailCache.GetOrCreateAsync(path, seconds, 80, token);
                    TimelineTrace.Mark("sp", System.Diagnostics.Stopwatch.GetTimestamp() - gsw,
                        Environment.CurrentManagedThreadId);
                    thumbPath = await getTask.ConfigureAwait(false);
                }
                finally
                {
                    // The gate is released as soon as the thumbnail file is ready, so at most two
                    // cache fetches run at once while decoding proceeds outside the gate.
                    _stripGate.Release();
                }
                token.ThrowIfCancellationRequested();
                return await DecodeStripPixelsAsync(thumbPath).ConfigureAwait(false);
            }, token).ConfigureAwait(true);
            // Back on the UI thread (ConfigureAwait(true)), a result from an older generation or a
            // cancelled token is dropped rather than written into the current strip cache.
            if (generation != _stripGeneration || token.IsCancellationRequested)
            { canceled = true; return; }
            TimelineTrace.Mark("sd", (long)Math.Round(seconds * 1000), 0);
            if (pixels != null)
                _stripCache[key] = ToStripBitmap(pixels);
        }
        catch (OperationCanceledException)
        {
            canceled = true; // new file/timeline rebound: silent
        }
        catch
        {
            // ignore single-cell failures; tile keeps CCTV noise.
        }
        finally
        {
            Interlocked.Decrement(ref _stripInflight);
            // Redraw only for the current generation; cancelled cells and stale generations stay
            // silent so a rebind does not trigger repaints for old media.
            if (!canceled && generation == _stripGeneration)
                RequestVisualRedraw();
        }
    }

    /// <summary>
    /// Create the WriteableBitmap on the UI thread from decoded pixels.
    /// </summary>
    private static WriteableBitmap ToStripBitmap(StripPixels pixels)
    {
        var bmp = new WriteableBitmap(pixels.Width, pixels.Height);
        using (var target = bmp.PixelBuffer.AsStream())
        {
            // The copy is capped at the buffer capacity so a pixel array larger than
            // Width×Height×4 cannot overrun the bitmap.
            var count = (int)Math.Min(pixels.Bgra.Length, bmp.PixelBuffer.Capacity);
            target.Write(pixels.Bgra, 0, count);
        }
        // Invalidate is needed after writing PixelBuffer or the bitmap keeps showing its previous
        // contents.
        bmp.Invalidate();
        return bmp;
    }

    // ---- viewport redraw (rapid scroll / zoom move sub-surfaces) --------

    /// <summary>
    /// Coalesce a viewport-only redraw to its own timer, NOT the strip
    /// timer (3.5): scrolling/zooming move surfaces and lanes, and the
    /// strip/vis repaint generations must not be invalidated per move.
    /// </summary>
    private void RequestViewportRedraw()
    {
        if (_rebuilding || _session == null) return;
        // The timer is created lazily and is one-shot; many scroll or zoom events within 16 ms
        // collapse into a single tick.
        if (_viewportTimer == null)
        {
            _viewportTimer = DispatcherQueue.CreateTimer();
            _viewportTimer.Interval = TimeSpan.FromMilliseconds(16);
            _viewportTimer.IsRepeating = false;
            _viewportTimer.Tick += ViewportTimer_Tick;
        }
        // A running timer is not restarted, so continuous scrolling still redraws about every 16
        // ms instead of being deferred indefinitely.
        if (!_viewportTimer.IsRunning) _viewportTimer.Start();
    }

    private void ViewportTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        sender.Stop();
        var timeline = _session?.ActiveTimeline;
        if (timeline == null) return;
        var _repanned = SyncViewportSurfaces(
            Math.Max(120, BodyContent.Height));
        TimelineTrace.Mark("vp");
        DrawLanes(timeline);
        UpdatePlayheadVisual();
        // View state is not persisted mid-zoom; it is persisted once the zoom settles.
        if (!_isZooming) PersistViewState();
        if (_repanned) ScheduleHeaderVerticalSync();
    }

    // ---- visual coalescing (waveform/strip completions) ----

    /// <summary>
    /// Coalesce waveform/strip completions into one low-frequency repaint.
    /// Timeline-mode switches are separate and immediate.
    /// </summary>
    private void RequestVisualRedraw()
    {
        // Unlike the viewport timer, Start is called on every request, so completions arriving in
        // bursts push the repaint back until 120 ms of quiet.
        _redrawTimer ??= DispatcherQueue.CreateTimer();
        _redrawTimer.Interval = TimeSpan.FromMilliseconds(120);
        _redrawTimer.IsRepeating = false;
        // Removing before adding keeps exactly one Tick subscription however often this is called.
        _redrawTimer.Tick -= RedrawTimer_Tick;
        _redrawTimer.Tick += RedrawTimer_Tick;
        _redrawTimer.Start();
    }

    private void RedrawTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        sender.Stop();
        TimelineTrace.Mark("rt");
        // During a live trim only the two trimmed tracks are redrawn; a full Rebuild would disturb
        // the drag.
        if (IsLiveTrim)
        {
            RedrawTrimTracks();
            return;
        }
        Rebuild();
    }

    /// <summary>True during a live trim drag: tier 3.5 redraws only the two trimmed tracks.</summary>
    private bool IsLiveTrim => _dragKind is DragKind.TrimLeft or DragKind.TrimRight;

    /// <summary>Fires to let the host persist/restore the playhead.</summary>
    public event EventHandler<int>? PlayheadChanged;

    // ---- selection --------

    /// <summary>
    /// Single primary selection for command/keyboard context. When multiple
    /// clips are selected, this is the marquee-focused or last-clicked clip.
    /// </summary>
    public string? SelectedClipId => _selectedClipId;

    /// <summary>Current clip selection set for rendering and future batch tools.</summary>
    public IReadOnlySet<string> SelectedClipIds => _selectedClipIds;

    public void SetSelectedClip(string? id)
        => SetSelectedClips(id == null ? [] : [id], id);

    public void SetSelectedClips(IEnumerable<string> ids, string? focusedClipId = null)
        => ApplySelection(ids, focusedClipId, notify: true, rebuild: true);

    /// <summary>Drops the whole selection, the clips and a selected transition alike.</summary>
    public void ClearSelection()
    {
        TryClearTransitionSelection();
        SetSelectedClips([]);
    }

    /// <summary>Fires when the selection changes (native docking panes).</summary>
    public event EventHandler<string?>? SelectionChanged;

    /// <summary>Fires after undoable transition edits (add/remove) for editor refresh.</summary>
    public event EventHandler? TimelineEdited;
    /// <summary>Fires after an external timeline zoom/fit changes horizontal scale.</summary>
    public event EventHandler<double>? ZoomChanged;

    /// <summary>Fires when the live viewport width changes (e.g. native dragger).</summary>
    public event EventHandler<double>? ViewportWidthChanged;
    /// <summary>Fires when a native empty-state action needs modal asset import UI.</summary>
    public event EventHandler? EmptyImportRequested;
    /// <summary>Fires when a native timeline clip action needs a modal/host workflow.</summary>
    public event EventHandler<string>? ContextActionRequested;

    /// <summary>Playback state; leaving playback requests a coalesced repaint.</summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (value == _isPlaying) return;
            _isPlaying = value;
            // Only stopping playback asks for a repaint; starting it does not.
            if (!value) RequestVisualRedraw();
        }
    }

    private double _viewWidth = 400;

    private IReadOnlyList<TransitionBlock> _transitionBlocks = [];
    private readonly List<BlockHit> _blockHits = [];
    private readonly Dictionary<int, List<UIElement>> _blockElements = new();
    private readonly Dictionary<string, ClipLabelSlot> _clipLabels = new(StringComparer.Ordinal);
    private bool _selectedTransitionExpandLinks = true;
    private readonly List<UIElement> _tabVisuals = new();
    private bool _transitionDragExpandLinks = true;
    private List<SnapEngine.SnapTarget> _transitionSnapTargets = [];
    private readonly SnapEngine.SnapState _transitionSnapState = new();
    private TimelineGeometry _geo = new(4, [50.0], 0, 0);
    private double _pixelsPerFrame = 4;
    private readonly HashSet<string> _selectedClipIds = new(StringComparer.Ordinal);
    private HashSet<string> _marqueeBaseSelection = new(StringComparer.Ordinal);
    private List<DragClipSnapshot> _dragSnapshots = [];
    private readonly Dictionary<int, List<UIElement>> _laneByTrack = new();
    private readonly List<Border> _dragGhosts = new();
    private readonly SnapEngine.SnapState _snapState = new();
    private readonly SnapEngine.SnapState _bladeSnapState = new();
    private readonly List<Line> _bladeLines = new();
    private readonly ThumbnailCache _thumbnailCache =
        new(MediaCachePaths.Default, 2L * 1024 * 1024 * 1024, null);
    public TimelineControl()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // The first fit waits for a measured viewport and a non-empty timeline; until then a
            // fit would use a default width.
            if (_pendingInitialFit)
            {
                var pendingTimeline = _session;
                if (pendingTimeline is not null
                    && pendingTimeline.ActiveTimeline.TotalFrames > 0
                    && HasMeasuredViewportWidth())
                {
                    FitToWindow();
                    NotifyViewportWidthIfChanged();
                    return;
                }
            }

            // Changes of half a pixel or less are treated as layout jitter and only move the
            // playhead instead of rebuilding.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5
                || Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 0.5)
            {
                Rebuild();
            }
            else
            {
                UpdatePlayheadVisual();
            }
        };
        SyncModeUi();
        StartTrimProbePoll();
        // One scroll gesture (one body wheel handler, both axes). Handling
        // body wheel ourselves stops ScrollViewer's built-in forwarding of
        // unhandled vertical wheel to its parent ScrollViewer (nested scroll
        // chaining). Header wheel is an explicit fast path so scrolling over
        // the fixed sidebar cannot leak to the host page.
        BodyScroll.AddHandler(UIElement.PointerWheelChangedEvent,
            new PointerEventHandler(Timeline_PointerWheelChanged), true);
        HeaderScroll.AddHandler(UIElement.PointerWheelChangedEvent,
            new PointerEventHandler(Timeline_PointerWheelChanged), true);
        // Geometry and scrollbar misses are reconciled in one low-frequency
        // corrective path; viewport height commits only when the real
        // footer-aware extent changes.
        BodyScroll.SizeChanged += (_, _) =>
        {
            OnScrollViewportHeightChanged();
            OnScrollViewportWidthChanged();
        };
        HeaderScroll.SizeChanged += (_, _) => OnScrollViewportHeightChanged();
        BodyScroll.RegisterPropertyChangedCallback(
            ScrollViewer.ViewportHeightProperty,
            (_, _) => OnScrollViewportHeightChanged());
        BodyScroll.RegisterPropertyChangedCallback(
            ScrollViewer.ComputedHorizontalScrollBarVisibilityProperty,
            (_, _) => OnScrollViewportHeightChanged());
        BodyScroll.RegisterPropertyChangedCallback(
            ScrollViewer.ScrollableHeightProperty,
            (_, _) => OnScrollViewportHeightChanged());
        BodyScroll.RegisterPropertyChangedCallback(
            ScrollViewer.ViewportWidthProperty,
            (_, _) => OnScrollViewportWidthChanged());
        HeaderScroll.RegisterPropertyChangedCallback(
            ScrollViewer.ViewportHeightProperty,
            (_, _) => OnScrollViewportHeightChanged());
        // A failure to create the beat store leaves it null, so beat metadata is simply not drawn.
        try
        {
            // Same analysis cache the native side writes —
            // waveform/beat metadata already cached
            // there renders without detection here. NO detector: a
            // missing file is a graceful, session-cached miss, never
            // a detection attempt from the scrubber.
            var beatRoot = System.IO.Path.Combine(
                MediaCachePaths.Default.Root, "BeatAnalysis");
            _beatStore = new BeatStore(beatRoot, null);
        }
        catch { _beatStore = null; }
        Unloaded += (_, _) =>
        {
            // Unloading stops all timers and cancels strip and waveform work; bumping the waveform
            // generation makes late completions stale.
            _viewportTimer?.Stop();
            _redrawTimer?.Stop();
            _zoomSettleTimer?.Stop();
            _isZooming = false;
            StopTrimRendering();
            CancelStripRequests();
            CancelWaveformRequests();
            _waveformGeneration++;
        };
    }

    // ---- cache-only beat-analysis timeline metadata ------------
    // Reuses software/Dalrenor/src/Dalrenor.Core/Audio/BeatStore.cs (no
    // parallel store/model). The store is constructed with NO
    // detector, so it never runs detection — it only reports
    // whether the native host (or a prior run) cached the
    // artifact; cached ones draw as pure metadata, uncached ones
    // never attempt decode/detection from here.
    /// <summary>Cache-only beat-analysis timeline source.</summary>
    public BeatStore? BeatStore
    {
        get => _beatStore;
        set => _beatStore = value;
    }

    // ---- external control API (parity with WPF TimelineControl) ---

    /// <summary>Current playhead position in editor frames.</summary>
    public int PlayheadFrame
    {
        get => _playheadFrame;
        set
        {
            // Always clamp to the project range, even when empty.
            var total = Math.Max(0, _session?.ActiveTimeline.TotalFrames ?? 0);
            // The total is floored at 0, so the playhead clamps to 0 on an empty or unbound
            // timeline.
            var clamped = Math.Clamp(value, 0, Math.Max(total, 0));
            if (clamped == _playheadFrame) return;
            _playheadFrame = clamped;
            UpdatePlayheadVisual();
            UpdateLabels();
            // Persisting is skipped during playhead drags and seeks to avoid writing state on
            // every frame.
            if (!_draggingPlayhead && !_seeking) PersistPlayhead();
            PlayheadChanged?.Invoke(this, _playheadFrame);
        }
    }

    /// <summary>Total height of all lanes (for sizing the vertical dragger).</summary>
    public double LanesHeight
    {
        get
        {
            double h = 36;
            for (int i = 0; i < _geo.TrackHeights.Count; i++)
                h += _geo.TrackHeightAt(i);
            return h;
        }
    }

    /// <summary>Visible horizontal viewport width in device pixels.</summary>
    public double ViewportWidth => LiveViewportWidth();

    /// <summary>Minimum zoom that fits the whole timeline in the viewport.</summary>
    public double MinPixelsPerFrame =>
        TimelineZoom.MinPixelsPerFrame(_session?.ActiveTimeline.TotalFrames ?? 0,
            LiveViewportWidth());

    /// <summary>Current horizontal zoom (device px per frame); assigning applies it.</summary>
    public double PixelsPerFrame
    {
        get => _pixelsPerFrame;
        set => ApplyZoom(value, anchorViewportX: null);
    }

    public void Bind(ProjectSession session)
    {
        // Preserve applies only when rebinding the same session, e.g. after the active timeline
        // changed.
        var preserve =
            session != null
            && _session is not null
            && session is not null
            && _session == session;
        if (preserve
            && _boundTimelineId is not null
            && session is not null
            && !string.Equals(_boundTimelineId, session.ActiveTimeline.Id, StringComparison.Ordinal))
        {
            // The outgoing timeline's view state is saved under its own id before _boundTimelineId
            // is overwritten.
            PersistViewState(_boundTimelineId);
        }

        _session = session;
        _boundTimelineId = session?.ActiveTimeline.Id;
        _pendingScrollX = null;
        _pendingRestoreScrollX = null;
        _pendingInitialFit = false;
        _isZooming = false;
        _zoomSettleTimer?.Stop();
        CancelStripRequests();
        CancelWaveformRequests();
        _waveformGeneration++;
        if (preserve)
        {
            // Cross-rebind pixel cache: completed cells survive the
            // handoff for the same media/time; in-flight entries are dropped.
            _stripRequested.Clear();
            // Completed cells are marked as requested so they are not fetched again; in-flight
            // cells were cancelled above and can be requested again.
            foreach (var key in _stripCache.Keys)
                _stripRequested.Add(key);
        }
        else
        {
            _stripCache.Clear();
            _stripRequested.Clear();
            _waveformCache.Clear();
        }
        var restoredOffset = 0.0;
        var viewStates = session?.ProjectFile.ViewStates;
        if (viewStates is not null
            && session?.ProjectFile.ActiveTimelineId is { } activeId
            && viewStates.TryGetValue(activeId, out var view))
        {
            _playheadFrame = Math.Max(0, view.PlayheadFrame);
            var minZoom = TimelineZoom.MinPixelsPerFrame(
                session!.ActiveTimeline.TotalFrames, LiveViewportWidth());
            // A saved zoom must be positive and finite; it is clamped between the fit-all minimum
            // and 40 px per frame, otherwise 4 is used.
            _pixelsPerFrame = view.ZoomScale is > 0 and var zoom && double.IsFinite(zoom)
                ? Math.Clamp(zoom, minZoom, 40)
                : 4;
            restoredOffset = double.IsFinite(view.ScrollOffsetX)
                ? Math.Max(0, view.ScrollOffsetX)
                : 0;
            // Cold app launch can reach Bind before the body scroller has a
            // stable measured viewport. Keep the persisted offset pending
            // until measured geometry exists; never substitute a default
            // still viewport width for a saved nonzero scroll position.
            if (restoredOffset > 0.5 && !HasMeasuredViewportWidth())
                _pendingRestoreScrollX = restoredOffset;
        }
        else
        {
            _playheadFrame = 0;
            var total = session?.ActiveTimeline.TotalFrames ?? 0;
            if (total > 0)
            {
                if (HasMeasuredViewportWidth())
                    _pixelsPerFrame = TimelineZoom.FitPixelsPerFrame(total, LiveViewportWidth());
                else
                {
                    _pixelsPerFrame = 4;
                    _pendingInitialFit = true;
                }
            }
            else
            {
                _pixelsPerFrame = 4;
            }
            restoredOffset = 0;
        }
        // Only clips on unlocked tracks keep their selection across a rebind.
        var unlockedClipIds = new HashSet<string>(
            session?.ActiveTimeline.Tracks
                .Where(track => !track.Locked)
                .SelectMany(track => track.Clips.Select(clip => clip.Id))
                ?? [],
            StringComparer.Ordinal);
        var editContext = Dalrenor.App.Services.EditorEditContext.Current;
        var keptClipIds = editContext.SelectedClipIds.Where(unlockedClipIds.Contains);
        ApplySelection(
            keptClipIds,
            editContext.SelectedClipId,
            notify: false,
            rebuild: false);
        // Rebuild runs before PlayheadChanged so the host sees the playhead after the view has
        // been restored.
        Rebuild(restoredOffset);
        PlayheadChanged?.Invoke(this, _playheadFrame);
    }
}
