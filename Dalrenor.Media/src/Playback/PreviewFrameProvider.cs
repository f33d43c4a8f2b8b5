using System.Collections.Concurrent;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Effects;
using Dalrenor.Media.Hardware;

namespace Dalrenor.Media.Playback;

/// <summary>
/// Decodes <see cref="VideoFrame"/>s for the preview pane, keyed off a
/// <see cref="Timeline"/> and a frame index. One instance is expected to
/// outlive many requests: it holds the shared frame source whose per-file
/// decode state it reuses.
/// </summary>
/// <remarks>
/// Two operations exist deliberately. <see cref="GetTopMostFrameAsync"/> is
/// the cheap path: it decodes exactly one file and returns its raw frame,
/// with nothing drawn on top of it. <see cref="GetCompositedFrameAsync"/>
/// is the real scene: every visual layer, composited bottom-up.
/// </remarks>
public sealed class PreviewFrameProvider : IPreviewFrameProvider, IDisposable
{
    private readonly IFrameSource _frameSource;
    private readonly MediaResolver? _mediaResolver;
    private readonly TimelineFrameRenderer _timelineRenderer;

    /// <summary>
    /// Coalesces calls that resolve to an identical decode, keyed by kind,
    /// timeline, frame and render version. Read and written under the gate;
    /// invalidation raises the version so later calls never join a flight
    /// that started against an older model or size.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<(string Kind, string Timeline, int Frame, long Version), object> _inflight = new();

    // Scene scratch buffers, handed to the compositor and the effects pass. A
    // layer's frame is the same shape every frame, so a pool turns the
    // allocations per composited frame into re-use. The retention budget
    // follows the preview cap; with no cap the larger budget applies. Dispose
    // empties both pools.
    private readonly FrameBufferPool _canvasPool = new(CanvasPoolDefault2K);
    private readonly FrameBufferPool _effectsPool = new(CanvasPoolDefault2K);

    // The version token every new flight's render is given; cancelling it
    // abandons them all. Re-issued together with the version bump under the
    // gate.
    private CancellationTokenSource _versionCts = new();
    private int _maxDimension;
    private long _renderVersion; // incremented by model/settings invalidation.
    private bool _disposed;

    /// <param name="frameSource">The shared, composition-unaware decoder.</param>
    /// <param name="mediaResolver">Optional fallback resolver for media paths.</param>
    public PreviewFrameProvider(IFrameSource frameSource, MediaResolver? mediaResolver = null)
        : this(frameSource, mediaResolver, null, HardwareAccelerationMode.PreferHardware, 1280)
    {
    }

    /// <param name="frameSource">The shared decoder <b>and</b> preview size source.</param>
    /// <param name="mediaResolver">
    /// Installed on the internal <see cref="TimelineFrameRenderer"/> so a
    /// timeline clip whose <c>SourceId</c> points nowhere on disk falls back
    /// to a media item that matches by file name instead of going black.
    /// Optional: a provider built without one still resolves id-keyed media.
    /// </param>
    /// <param name="timelineLookup">
    /// Resolves a timeline clip that labels another timeline to that
    /// timeline's model. Optional: a clip that names no timeline never calls
    /// it, and a provider built without one serves the former single-level
    /// behaviour.
    /// </param>
    public PreviewFrameProvider(
        IFrameSource frameSource,
        MediaResolver? mediaResolver,
        Func<string, Timeline?>? timelineLookup,
        HardwareAccelerationMode acceleration = HardwareAccelerationMode.PreferHardware,
        int? maxDimension = 1280)
    {
        ArgumentNullException.ThrowIfNull(frameSource);
        // Null is allowed and means uncapped. Zero or a negative cap is rejected here, just as in
        // the setter.
        if (maxDimension is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDimension));
        }

        _frameSource = frameSource;
        _mediaResolver = mediaResolver;
        // Same zero-for-null encoding as the MaxDimension setter.
        _maxDimension = maxDimension ?? 0;
        _canvasPool.MaxRetainedBytes = CanvasPoolBudgetFor(maxDimension);
        _effectsPool.MaxRetainedBytes = CanvasPoolBudgetFor(maxDimension);
        var compositor = CompositorFactory.Create();

        // The GPU compositor builds its output into a buffer it can take from
        // the pool instead of allocating a fresh one per composited frame.
        if (compositor is GpuCompositor gpu)
        {
            // Only the GPU compositor takes a pool. Other compositors allocate their own output.
            gpu.OutputPool = _canvasPool;
        }
        var effects = EffectsRendererFactory.Create(acceleration);
        if (effects is GpuEffectsRenderer gpuEffects)
        {
            gpuEffects.OutputPool = _effectsPool;
        }
        else if (effects is CpuEffectsRenderer cpu)
        {
            // Both effects renderers share one pool, separate from the canvas pool, so effect
            // outputs and composite outputs do not compete for the same buffers.
            cpu.OutputPool = _effectsPool;
        }

        _timelineRenderer = new TimelineFrameRenderer(
            frameSource, mediaResolver, compositor, effects, timelineLookup: timelineLookup);
    }

    /// <summary>The preview raster cap, or <see langword="null"/> when full-frame.</summary>
    public int? MaxDimension
    {
        get
        {
            var value = Volatile.Read(ref _maxDimension);
            return value > 0 ? value : null;
        }

        // A resize invalidates every render in flight, since frames rendered
        // at the old raster size would no longer match.
        set
        {
            if (value is <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            // Zero stands for "no cap" in the backing field. The getter turns it back into null.
            var next = value ?? 0;
            // Setting the current value again returns early, so renders in flight are kept and the
            // pools stay untouched.
            if (Interlocked.Exchange(ref _maxDimension, next) == next)
            {
                return;
            }
            Invalidate();

            // A new size means a new buffer shape: drop the retained buffers
            // and let the next frame re-create them, with the budget that
            // belongs to the new cap.
            _canvasPool.MaxRetainedBytes = CanvasPoolBudgetFor(value);
            _canvasPool.Clear();
            _effectsPool.MaxRetainedBytes = CanvasPoolBudgetFor(value);
            _effectsPool.Clear();
        }
    }

    /// <summary>
    /// Abandons every render of the current model. Raises the coalescing
    /// version so later calls start fresh flights, then cancels the token the
    /// in-flight renders were given.
    /// </summary>
    public void Invalidate()
    {
        CancellationTokenSource? previous = null;
        lock (_gate)
        {
            // This increments under the gate even though it is atomic. CoalesceAsync reads the
            // version and the token under the same lock, so it never pairs a new version with an
            // old token.
            Interlocked.Increment(ref _renderVersion);
            // Cancel only; never dispose the old source. A flight may still
            // hold its token.
            if (!_disposed)
            {
                previous = _versionCts;
                _versionCts = new CancellationTokenSource();
            }
        }

        try
        {
            // Cancelled outside the lock because cancellation runs the registered callbacks
            // synchronously. Doing it inside the lock could re-enter the gate through a retiring
            // flight.
            previous?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Retention budget for a preview cap of at most 2560.
    /// </summary>
    private const long CanvasPoolDefault2K = 64L * 1024 * 1024;

    /// <summary>
    /// Retention budget for a cap above 2560, or for an uncapped preview.
    /// </summary>
    private const long CanvasPoolDefault4K = 100_663_296L;

    /// <summary>
    /// Retention budget for a cap: the larger budget when there is no cap or
    /// the cap exceeds 2560, the smaller one otherwise.
    /// </summary>
    private static long CanvasPoolBudgetFor(int? maxDimension) =>
        maxDimension is null or > 2560 ? CanvasPoolDefault4K : CanvasPoolDefault2K;

    /// <summary>
    /// The decode stack's own preview: the top-most image/video layer drawn
    /// <i>raw</i>, with no clip transform, opacity, composition, canvas, or
    /// effects applied. <see langword="null"/> when no image or video clip
    /// spans <paramref name="frame"/>. Concurrent identical requests share
    /// one decode.
    /// </summary>
    public Task<VideoFrame?> GetTopMostFrameAsync(
        Timeline timeline,
        int frame,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);

        return CoalesceAsync(
            kind: "top",
            timelineId: timeline.Id,
            frame: frame,
            factory: ct => DecodeTopMostAsync(timeline, frame, ct),
            share: ShareFrame,
            release: ReleaseFrame,
            cancellationToken);
    }

    /// <summary>
    /// The full scene for <paramref name="frame"/>, rendered by the internal
    /// <see cref="TimelineFrameRenderer"/> at the preview raster size
    /// (<see cref="PreviewSize"/>) rather than <see cref="Timeline.Width"/>
    /// and <see cref="Timeline.Height"/> exactly. Concurrent identical
    /// requests share one render.
    /// </summary>
    public Task<VideoFrame> GetCompositedFrameAsync(
        Timeline timeline,
        int frame,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);

        var (width, height) = PreviewSize(timeline);

        return CoalesceAsync(
            kind: $"composited:{width}x{height}",
            timelineId: timeline.Id,
            frame: frame,
            factory: ct => _timelineRenderer.RenderAsync(timeline, frame, width, height, ct),
            share: ShareFrame,
            release: ReleaseFrame,
            cancellationToken);
    }

    /// <summary>
    /// The resolved layers for <paramref name="frame"/>, each paired with its
    /// decoded source frame, for viewers that draw or hit-test each visual
    /// layer separately. Layers whose file is missing are omitted.
    /// Concurrent identical requests share one decode.
    /// </summary>
    public Task<IReadOnlyList<PreviewLayerFrame>> GetLayerFramesAsync(
        Timeline timeline,
        int frame,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);

        return CoalesceAsync(
            kind: "layers",
            timelineId: timeline.Id,
            frame: frame,
            factory: ct => DecodeLayersAsync(timeline, frame, ct),
            share: ShareLayers,
            release: ReleaseLayers,
            cancellationToken);
    }

    /// <summary>
    /// The decode walk behind <see cref="GetTopMostFrameAsync"/>: layers
    /// top→bottom, keeping the first that decodes. Layers without a file or
    /// with a missing file are skipped.
    /// </summary>
    private async Task<VideoFrame?> DecodeTopMostAsync(
        Timeline timeline, int frame, CancellationToken cancellationToken)
    {
        IReadOnlyList<ResolvedFrameClip> layers =
            TimelineFrameResolver.Resolve(timeline, frame, _mediaResolver);

        // Index, not a reverse LINQ walk: every layer below the first
        // decodable one is dead work.
        for (var i = layers.Count - 1; i >= 0; i--)
        {
            // Checked between layers, so an invalidation stops the walk before the next decode
            // starts.
            cancellationToken.ThrowIfCancellationRequested();
            ResolvedFrameClip layer = layers[i];
            if (!IsDecodable(layer))
            {
                continue;
            }

            try
            {
                // A decode that throws anything other than FileNotFoundException ends the walk and
                // fails the flight.
                return await _frameSource
                    .GetFrameAsync(layer.MediaPath!, layer.SourceSeconds, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                // The source file is gone; keep walking down the stack
                // rather than failing the whole preview request.
            }
        }

        return null;
    }

    /// <summary>
    /// The per-layer flatten behind <see cref="GetLayerFramesAsync"/>: the
    /// resolved layers for <paramref name="frame"/>, each paired with its
    /// decoded frame in decode order, skipping layers whose file has gone
    /// missing exactly as <see cref="DecodeTopMostAsync"/> does.
    /// </summary>
    private async Task<IReadOnlyList<PreviewLayerFrame>> DecodeLayersAsync(
        Timeline timeline, int frame, CancellationToken cancellationToken)
    {
        IReadOnlyList<ResolvedFrameClip> layers =
            TimelineFrameResolver.Resolve(timeline, frame, _mediaResolver);

        var result = new List<PreviewLayerFrame>(layers.Count);
        try
        {
            foreach (ResolvedFrameClip layer in layers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A layer skipped here or dropped for a missing file still leaves the list in
                // resolver order for the layers that remain.
                if (!IsDecodable(layer))
                {
                    continue;
                }

                try
                {
                    var decoded = await _frameSource
                        .GetFrameAsync(layer.MediaPath!, layer.SourceSeconds, cancellationToken)
                        .ConfigureAwait(false);
                    result.Add(new PreviewLayerFrame(layer, decoded));
                }
                catch (FileNotFoundException)
                {
                    // Same as DecodeTopMostAsync: drop the missing layer and
                    // keep going rather than failing the whole preview request.
                }
            }

            return result;
        }
        catch
        {
            // Frames decoded before a cancellation or a failure would otherwise leak, because
            // RunAsync never stores a result for them.
            ReleaseLayers(result); // hands back each decode retained so far
            throw;
        }
    }

    /// <summary>
    /// Whether a resolved layer has a file this provider can decode — the
    /// shared predicate behind <see cref="DecodeTopMostAsync"/> and
    /// <see cref="DecodeLayersAsync"/>.
    /// </summary>
    private static bool IsDecodable(in ResolvedFrameClip layer) =>
        layer.MediaPath is not null
        && layer.MediaType is ClipType.video or ClipType.image;

    /// <summary>
    /// The composite's output raster size for <paramref name="timeline"/>:
    /// its canvas size, proportionally downscaled (never up) to fit
    /// <see cref="MaxDimension"/> when one is set and the canvas exceeds it.
    /// </summary>
    internal (int Width, int Height) PreviewSize(Timeline timeline)
    {
        // Clamped to 1 so that a zero or negative canvas size still gives a valid raster.
        var width = Math.Max(1, timeline.Width);
        var height = Math.Max(1, timeline.Height);
        int? maxDimension = MaxDimension;
        // Never scales up: a canvas already within the cap is returned at its own size.
        if (maxDimension is null || (width <= maxDimension && height <= maxDimension))
        {
            return (width, height);
        }

        return PreviewRaster.Fit(width, height, maxDimension.Value);
    }

    /// <summary>
    /// Null-safe share: the top-most decode yields null when no layer can be
    /// decoded.
    /// </summary>
    private static VideoFrame? ShareFrame(VideoFrame? frame) => frame?.Share();

    private static void ReleaseFrame(VideoFrame? frame) => frame?.Dispose();

    /// <summary>
    /// List form of <see cref="ShareFrame"/> for the coalescing cache:
    /// when any layer frame is pooled, every frame is shared into a new
    /// list; otherwise the list passes through as is.
    /// </summary>
    private static IReadOnlyList<PreviewLayerFrame> ShareLayers(
        IReadOnlyList<PreviewLayerFrame> layers)
    {
        // An unpooled frame has no lease, so every caller can receive the same list instance. The
        // release step then disposes the original frames once.
        if (!layers.Any(l => l.Frame.IsPooled))
        {
            return layers; // no lease to count — nothing to copy
        }

        // The `with` copies each record, so callers never share a list that gets mutated later.
        return layers
            .Select(l => l with { Frame = l.Frame.Share() })
            .ToList();
    }

    /// <summary>
    /// List form of <see cref="ReleaseFrame"/>: disposes every layer frame.
    /// </summary>
    private static void ReleaseLayers(IReadOnlyList<PreviewLayerFrame> layers)
    {
        foreach (PreviewLayerFrame layer in layers)
        {
            layer.Frame.Dispose();
        }
    }

    /// <summary>
    /// One shared render for every call that coalesces onto it.
    /// </summary>
    /// <remarks>
    /// The render itself only sees the invalidation version token; each
    /// caller waits with its own token, so a caller that gives up returns
    /// early while the shared work runs on for the others.
    /// </remarks>
    private sealed class Flight<T>
    {
        public Task<T> Task = null!;
        public T? Result;

        /// <summary>
        /// The run itself plus the creating caller; every joining waiter adds one.
        /// </summary>
        public int Holders = 2;
    }

    private async Task<T> CoalesceAsync<T>(
        string kind,
        string timelineId,
        int frame,
        Func<CancellationToken, Task<T>> factory,
        Func<T, T> share,
        Action<T> release,
        CancellationToken cancellationToken)
    {
        Flight<T> flight;

        // The version is read under the same lock the invalidator takes, so
        // the key and the version token always belong together.
        lock (_gate)
        {
            // The version is part of the key, so a call made after Invalidate or a resize gets a
            // fresh flight instead of joining one that renders against the old model or size.
            var key = (kind, timelineId, frame, Volatile.Read(ref _renderVersion));
            if (_inflight.TryGetValue(key, out var existing))
            {
                // The cast holds because the key's kind string fixes T: "top" and "composited:…"
                // map to VideoFrame, and "layers" maps to the layer list.
                flight = (Flight<T>)existing!;
                Interlocked.Increment(ref flight.Holders);
            }
            else
            {
                // Captured under the gate together with the key's version, so this flight's render
                // is cancelled by exactly the invalidation that retires its key.
                CancellationToken versionToken = _versionCts.Token;
                flight = new Flight<T>();
                flight.Task = RunAsync(
                    flight, () => factory(versionToken), key, release);

                // Observes a failed render's exception so it is never left
                // unobserved.
                flight.Task.ContinueWith(
                    static t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                // A factory that completed synchronously has already retired
                // (the gate is re-entrant), so only a flight still running is
                // inserted.
                if (!flight.Task.IsCompleted)
                {
                    _inflight[key] = flight;
                }
            }
        }

        try
        {
            // WaitAsync uses only this caller's token. Cancelling it ends this wait, but the
            // shared render keeps running for the other holders.
            T value = await flight.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

            // Each caller gets its own share of the one result.
            return share(value);
        }
        finally
        {
            // Every exit past the join hands one hold back.
            Leave(flight, release);
        }
    }

    private async Task<T> RunAsync<T>(
        Flight<T> flight,
        Func<Task<T>> factory,
        (string Kind, string Timeline, int Frame, long Version) key,
        Action<T> release)
    {
        try
        {
            var value = await factory().ConfigureAwait(false);
            flight.Result = value;
            return value;
        }
        finally
        {
            // Retire the entry before handing back this hold, so no new
            // caller can join a flight whose result is about to be released.
            lock (_gate)
            {
                // Removing an entry whose flight was never inserted, because it completed
                // synchronously, is a harmless no-op.
                _inflight.Remove(key);
            }

            // This is the run's own hold. Each caller's share was already taken before that caller
            // left, so releasing here cannot free a frame a caller still has to share.
            Leave(flight, release);
        }
    }

    /// <summary>
    /// Returns one hold on a shared result; whoever makes the count reach
    /// zero releases the stored result.
    /// </summary>
    private static void Leave<T>(Flight<T> flight, Action<T> release)
    {
        // Result stays null when the factory threw or was cancelled, so a failed flight releases
        // nothing. A render that legitimately returned null, as the top-most decode can, is also
        // never released.
        if (Interlocked.Decrement(ref flight.Holders) == 0 && flight.Result is { } value)
        {
            release(value);
        }
    }

    /// <summary>
    /// Cooperative shutdown of whatever renders are still in flight. Never
    /// awaits and never blocks: the renders are only cancelled.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource token;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the gate so that an Invalidate running at the same moment stops replacing
            // the source.
            _disposed = true;

            // Bumping keeps any later call from joining a flight started
            // before this point.
            Interlocked.Increment(ref _renderVersion);
            token = _versionCts;
        }

        // The source is cancelled but not swapped: a call started after
        // Dispose is given the cancelled token.
        try
        {
            // Calls made after Dispose read this same cancelled token, so their renders are
            // cancelled at once.
            token.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Flights still running may keep touching the renderer after this point. Dispose only
        // cancels them and never waits for them.
        _timelineRenderer.Dispose();

        // Pools are emptied last, after cancellation, so buffers returned by the cancelled renders
        // find a pool that is still in place.
        _canvasPool.Clear();
        _effectsPool.Clear();
    }
}
