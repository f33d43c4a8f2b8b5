/*
 * Decodes Lottie animation files and rasterizes chosen frames into RGBA buffers through the ThorVG
 * native library, caching parsed metadata and decoded render sessions. Public entry points
 * validate the path and capture a file identity made of full path, length and last-write ticks.
 * They then either return metadata or take a ref-counted session from an LRU cache keyed by that
 * identity plus output size. Each render rents a pooled frame, has the session draw and copy its
 * pixels under a per-session lock, and then drops the reference it took. The native engine is
 * initialized once per process before any session is requested, and fonts the metadata resolves
 * are registered with ThorVG before a session is built.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Evergine.Bindings.ThorVG;
using Dalrenor.Core.Lottie;

namespace Dalrenor.Media.Lottie;

/// <summary>
/// ThorVG-backed Lottie/dotLottie decoder and rasterizer.
/// </summary>
public sealed partial class ThorVgLottieEngine
{
    /// <summary>
    /// LRU capacity used by Shared and as the constructor default.
    /// </summary>
    private const int DefaultMaxCachedSessions = 16;
    /// <summary>
    /// Passed to tvg_engine_init, which runs at most once per process, so only the first successful
    /// initialization uses it.
    /// </summary>
    private const uint WorkerThreads = 4;

    private static readonly object EngineInitGate = new();
    /// <summary>
    /// Written only under EngineInitGate; the fast path reads it with Volatile.Read.
    /// </summary>
    private static bool s_engineInitialized;

    /// <summary>
    /// Shared by every render and by the pooled composite; emptied by ClearCache.
    /// </summary>
    private readonly FrameBufferPool _framePool = new(64 * 1024 * 1024);
    private readonly SystemFontIndex _fontIndex;
    private readonly object _fontRegisterGate = new();
    /// <summary>
    /// Holds "name|path" strings compared case-insensitively, so each name and file pair is handed
    /// to ThorVG at most once per engine instance.
    /// </summary>
    private readonly HashSet<string> _registeredFontKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A file changed on disk yields a new key, so its old entry is never returned again but stays
    /// here until ClearCache.
    /// </summary>
    private readonly ConcurrentDictionary<FileIdentityKey, LottieMetadata> _metadataCache = new();

    private readonly object _sessionCacheGate = new();
    /// <summary>
    /// The map and the LRU list hold the same nodes and are only changed under _sessionCacheGate;
    /// the list head is the most recently used entry, and each cached entry owns one reference on
    /// its session.
    /// </summary>
    private readonly Dictionary<SessionKey, LinkedListNode<SessionEntry>> _sessionMap = new();
    private readonly LinkedList<SessionEntry> _sessionLru = new();

    private readonly int _maxCachedSessions;

    // Process-wide singleton so ThorVG's Lottie loader caches survive consumer restarts.
    // Keyed by FileIdentityKey (path + size + LastWriteTime) and resolved through a SessionKey
    // (identity + target dims) — stale session cache entries from a modified file never appear.
    public static ThorVgLottieEngine Shared { get; } = new(maxCachedSessions: DefaultMaxCachedSessions);

    public ThorVgLottieEngine(SystemFontIndex? fontIndex = null, int maxCachedSessions = DefaultMaxCachedSessions)
    {
        _fontIndex = fontIndex ?? SystemFontIndex.Default;
        // Capacity is at least one; for example 0 or -5 becomes 1.
        _maxCachedSessions = Math.Max(1, maxCachedSessions);
    }

    /// <summary>
    /// Parses straight from the file on the first call for a given identity and needs no ThorVG
    /// initialization. Under contention GetOrAdd may run the parser more than once, but only one
    /// result is kept.
    /// </summary>
    public LottieMetadata Inspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Lottie path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Lottie file not found.", path);

        var identity = CaptureIdentity(path);
        return _metadataCache.GetOrAdd(
            identity,
            key => LottieMetadataParser.ParseFile(key.FullPath, _fontIndex.Resolve));
    }

    public VideoFrame RenderFrame(string path, double sourceSeconds, int targetWidth, int targetHeight)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Lottie path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Lottie file not found.", path);

        ThorVgLottieEngine.EnsureEngineInitialized();
        // Sizes are clamped to 1..4096, so a request of 0 x 5000 renders at 1 x 4096, and the
        // session key uses the clamped values.
        var width = Math.Clamp(targetWidth, 1, 4096);
        var height = Math.Clamp(targetHeight, 1, 4096);
        var identity = CaptureIdentity(path);
        var key = new SessionKey(identity, width, height);
        // The session comes back with a reference added for this call; the finally block drops it,
        // so a session evicted meanwhile stays alive until this render ends.
        var session = GetOrCreateSession(key);
        try
        {
            // Seconds become a frame number using the session's fps and in and out points, cast to
            // float for ThorVG.
            var frame = (float)LottieTiming.SourceSecondsToFrame(
                sourceSeconds, session.Metadata.Fps, session.Metadata.InPoint, session.Metadata.OutPoint);
            var result = _framePool.Rent(width, height, "rgba");
            try
            {
                session.RenderFrameInto(frame, result.Data);
            }
            catch
            {
                result.Dispose(); // return the pooled buffer; nothing references it once we propagate
                throw;
            }

            // The pooled frame now belongs to the caller, who must dispose it.
            return result;
        }
        finally { session.ReleaseRef(); }
    }

    /// <summary>
    /// Renders <paramref name="count"/> preview frames distributed across the animation
    /// duration, sharing a single decoded session. Frames are returned as
    /// straight-alpha RGBA at the supplied max dimension (aspect preserved). The caller owns
    /// disposal of each frame buffer.
    /// </summary>
    public (LottieMetadata Metadata, IReadOnlyList<(int FrameNumber, double SourceSeconds, VideoFrame Frame)> Frames) SampleFrames(
        string path,
        int count,
        int maxDimension = 512,
        double? startSeconds = null,
        double? endSeconds = null)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Lottie path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Lottie file not found.", path);

        ThorVgLottieEngine.EnsureEngineInitialized();
        // Metadata comes first because the output size and frame schedule both depend on it.
        var metadata = Inspect(path);
        var (width, height) = LottieTiming.FitWithin(metadata.Width, metadata.Height, maxDimension);
        var schedule = LottieTiming.SampleFrameSchedule(
            metadata.Fps, metadata.InPoint, metadata.OutPoint, count, startSeconds, endSeconds);

        var identity = CaptureIdentity(path);
        // One session, and so one decode, serves every sampled frame.
        var session = GetOrCreateSession(new SessionKey(identity, width, height));
        var results = new List<(int FrameNumber, double SourceSeconds, VideoFrame Frame)>(schedule.Count);
        try
        {
            foreach (var (frameNumber, sourceSeconds) in schedule)
            {
                var pixels = _framePool.Rent(width, height, "rgba");
                try
                {
                    session.RenderFrameInto(frameNumber, pixels.Data);
                }
                catch
                {
                    pixels.Dispose();
                    throw;
                }

                results.Add((frameNumber, sourceSeconds, pixels));
            }

            return (metadata, results);
        }
        catch
        {
            // On any failure the frames already rendered go back to the pool, so the caller never
            // receives a partial list.
            foreach (var (_, _, frame) in results) frame.Dispose();

            throw;
        }
        finally { session.ReleaseRef(); }
    }

    /// <summary>
    /// Composites transparent straight-alpha RGBA over a solid background (returns opaque RGBA).
    /// </summary>
    public static VideoFrame CompositeOverSolid(VideoFrame straightRgba, byte bgR, byte bgG, byte bgB)
        => CompositeOverSolid(straightRgba, bgR, bgG, bgB, pool: null);

    /// <summary>Preview-tick variant: the result buffer is rented from this engine's pool.</summary>
    public VideoFrame CompositeOverSolidPooled(VideoFrame straightRgba, byte bgR, byte bgG, byte bgB)
        => CompositeOverSolid(straightRgba, bgR, bgG, bgB, _framePool);

    /// <summary>
    /// With no pool the result gets a fresh array; otherwise it is rented, and either way the
    /// caller owns it.
    /// </summary>
    private static VideoFrame CompositeOverSolid(
        VideoFrame straightRgba, byte bgR, byte bgG, byte bgB, FrameBufferPool? pool)
    {
        ArgumentNullException.ThrowIfNull(straightRgba);
        var src = straightRgba.Data;
        // checked makes an oversized frame throw OverflowException instead of wrapping to a wrong
        // length.
        var count = checked(straightRgba.Width * straightRgba.Height * 4);
        var result = pool is not null
            ? pool.Rent(straightRgba.Width, straightRgba.Height, "rgba")
            : new VideoFrame(straightRgba.Width, straightRgba.Height, new byte[count], "rgba");
        var dst = result.Data;
        for (var i = 0; i < count; i += 4)
        {
            var a = src[i + 3];
            // Fully opaque and fully transparent pixels skip the blend arithmetic.
            if (a == 255)
            {
                dst[i] = src[i];
                dst[i + 1] = src[i + 1];
                dst[i + 2] = src[i + 2];
                dst[i + 3] = 255;
            }
            else if (a == 0)
            {
                dst[i] = bgR;
                dst[i + 1] = bgG;
                dst[i + 2] = bgB;
                dst[i + 3] = 255;
            }
            else
            {
                // Blend rounds to nearest: with source 200, alpha 128 and background 0, (200*128 +
                // 0 + 127) / 255 = 25727 / 255 = 100. The largest possible sum is 65152, giving
                // 255, so the byte cast never truncates.
                var inv = 255 - a;
                dst[i] = (byte)((src[i] * a + bgR * inv + 127) / 255);
                dst[i + 1] = (byte)((src[i + 1] * a + bgG * inv + 127) / 255);
                dst[i + 2] = (byte)((src[i + 2] * a + bgB * inv + 127) / 255);
                dst[i + 3] = 255;
            }
        }

        return result;
    }

    /// <summary>
    /// Sessions are collected under the cache lock but released outside it, because releasing the
    /// last reference waits on that session's render lock. A session still in use by a render
    /// survives until that render drops its reference.
    /// </summary>
    public void ClearCache()
    {
        List<ThorVgSession> released;
        lock (_sessionCacheGate)
        {
            released = _sessionLru.Select(static e => e.Session).ToList();
            _sessionLru.Clear();
            _sessionMap.Clear();
        }

        foreach (var session in released) session.ReleaseRef();
        _metadataCache.Clear();
        _framePool.Clear(); // sizes change per aspect ratio; don't pin stale full-size buffers
    }

    /// <summary>
    /// Length and write time are part of the key, so an edited file misses every cache entry made
    /// before the edit.
    /// </summary>
    private readonly record struct FileIdentityKey(string FullPath, long Length, long LastWriteTicks);

    /// <summary>
    /// The same file at two output sizes gets two separate sessions.
    /// </summary>
    private readonly record struct SessionKey(FileIdentityKey File, int Width, int Height);

    private sealed record SessionEntry(SessionKey Key, ThorVgSession Session);

    /// <summary>
    /// Lookup is done twice: the slow load and native setup run outside the lock so other lookups
    /// aren't blocked. The returned session always carries one extra reference that the caller must
    /// release.
    /// </summary>
    private ThorVgSession GetOrCreateSession(SessionKey key)
    {
        lock (_sessionCacheGate)
        {
            if (_sessionMap.TryGetValue(key, out var cached))
            {
                // A hit moves the node to the list head, marking it most recently used.
                _sessionLru.Remove(cached);
                _sessionLru.AddFirst(cached);
                cached.Value.Session.AddRef();
                return cached.Value.Session;
            }
        }

        var loaded = LottieArchiveReader.Read(key.File.FullPath);
        // Reuses metadata Inspect may have cached; otherwise it is parsed from the bytes just read
        // instead of reading the file again.
        var metadata = _metadataCache.GetOrAdd(key.File, _ =>
            LottieMetadataParser.Parse(loaded.AnimationJsonBytes, loaded.IsDotLottie, _fontIndex.Resolve));
        RegisterResolvedFonts(metadata);
        // The session is built from these processed bytes, not from the raw animation bytes.
        var animationBytes = LottieFontSanitizer.SuppressMissingFontText(loaded.AnimationJsonBytes, metadata);

        // dotLottie archives pass null as the directory argument; plain files pass their
        // containing folder.
        var created = ThorVgSession.Create(
            animationBytes,
            loaded.EmbeddedAssets,
            loaded.IsDotLottie ? null : Path.GetDirectoryName(key.File.FullPath),
            metadata,
            key.Width,
            key.Height);

        ThorVgSession? discard = null;
        ThorVgSession result;
        lock (_sessionCacheGate)
        {
            // Another thread may have inserted the same key while this one was loading.
            if (_sessionMap.TryGetValue(key, out var existing))
            {
                // Another thread won the race; prefer their session (stale-mtime entries miss
                // naturally because the key captures file identity).
                _sessionLru.Remove(existing);
                _sessionLru.AddFirst(existing);
                existing.Value.Session.AddRef();
                // The session built here is never cached; its initial reference is dropped after
                // the lock.
                discard = created;
                result = existing.Value.Session;
            }
            else
            {
                var node = new LinkedListNode<SessionEntry>(new SessionEntry(key, created));
                _sessionLru.AddFirst(node);
                _sessionMap[key] = node;
                // A new session starts with one reference, which the cache entry keeps, and this
                // adds the caller's: 1 + 1 = 2. After the render it falls to 1, and eviction takes
                // it to 0 and frees the native handles.
                created.AddRef();
                result = created;

                // The new node sits at the head, so eviction removes from the tail; with capacity
                // 16, inserting a 17th entry drops the least recently used one.
                while (_sessionMap.Count > _maxCachedSessions)
                {
                    var last = _sessionLru.Last;
                    if (last is null) break;

                    _sessionLru.RemoveLast();
                    _sessionMap.Remove(last.Value.Key);
                    last.Value.Session.ReleaseRef();
                }
            }
        }

        // Released outside the lock for the same reason as in ClearCache.
        discard?.ReleaseRef();
        return result;
    }

    private void RegisterResolvedFonts(LottieMetadata metadata)
    {
        if (metadata.Fonts.Count == 0) return;

        lock (_fontRegisterGate)
        {
            foreach (var font in metadata.Fonts)
            {
                // Skips fonts with embedded glyphs, fonts marked missing, and fonts with no
                // resolved path or whose file no longer exists.
                if (font.HasEmbeddedGlyphs || font.IsMissing || string.IsNullOrWhiteSpace(font.ResolvedPath) || !File.Exists(font.ResolvedPath)) continue;

                byte[]? bytes = null;
                // Only a .otf extension gives "otf"; every other extension is loaded as "ttf".
                var ext = Path.GetExtension(font.ResolvedPath).Equals(".otf", StringComparison.OrdinalIgnoreCase) ? "otf" : "ttf";
                var names = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(font.Name)) names.Add(font.Name);
                // The family is added as an extra name only when it differs from the font name and
                // the style is Regular; a font named "Foo-Bold" with family "Foo" and style Bold
                // registers only "Foo-Bold".
                if (!string.IsNullOrWhiteSpace(font.Family)
                    && !string.Equals(font.Family, font.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(font.Style, "Regular", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(font.Family);
                }

                foreach (var registrationName in names)
                {
                    var registrationKey = registrationName + "|" + font.ResolvedPath;
                    if (!_registeredFontKeys.Add(registrationKey)) continue; // already loaded (names alias others)
                    // The file is read lazily, at most once per font, and only if some name still
                    // needs registering.
                    bytes ??= File.ReadAllBytes(font.ResolvedPath);
                    unsafe
                    {
                        fixed (byte* buffer = bytes)
                        {
                            _ = ThorVG.tvg_font_load_data(registrationName, buffer, (uint)bytes.Length, ext, true);
                        }
                    }
                }
            }
        }
    }

    private static void EnsureEngineInitialized()
    {
        // Fast path once initialization has succeeded; the flag is checked again under the lock.
        if (Volatile.Read(ref s_engineInitialized)) return;

        lock (EngineInitGate)
        {
            if (s_engineInitialized) return;

            var result = ThorVG.tvg_engine_init(WorkerThreads);
            // On failure the flag stays false, so the next call tries again.
            if (result != Tvg_Result.Success) throw new InvalidOperationException($"ThorVG engine initialization failed: {result}");

            s_engineInitialized = true;
        }
    }

    private static FileIdentityKey CaptureIdentity(string path)
    {
        // The full path keeps relative and absolute spellings of one file on a single key.
        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        return new FileIdentityKey(fullPath, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>Owns native ThorVG handles; released via ReleaseRef (LRU eviction or engine teardown).</summary>
    private sealed partial class ThorVgSession
    {
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Pinned by _bufferPin until DisposeNative; after each draw its whole length is copied
        /// into the caller's buffer.
        /// </summary>
        private readonly byte[] _scratchBuffer;
        private readonly GCHandle _bufferPin;
        /// <summary>
        /// The native asset callback expects this handle's target to be a string-to-bytes
        /// dictionary.
        /// </summary>
        private readonly GCHandle _assetsHandle;
        private readonly object _renderGate = new();
        private IntPtr _animation;
        private IntPtr _canvas;
        /// <summary>
        /// Starts at 1 for the reference held by whoever created the session.
        /// </summary>
        private int _refCount = 1;
        private bool _disposed;

        private ThorVgSession(
            IntPtr animation,
            IntPtr canvas,
            LottieMetadata metadata,
            int width,
            int height,
            byte[] scratchBuffer,
            GCHandle bufferPin,
            GCHandle assetsHandle)
        {
            _animation = animation;
            _canvas = canvas;
            Metadata = metadata;
            _width = width;
            _height = height;
            _scratchBuffer = scratchBuffer;
            _bufferPin = bufferPin;
            _assetsHandle = assetsHandle;
        }

        public LottieMetadata Metadata { get; }

        /// <summary>
        /// Called from native code, so no exception may escape; every failure returns 0 and a
        /// successful image load returns 1.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe byte ResolveEmbeddedAsset(IntPtr paint, byte* srcPtr, void* data)
        {
            try
            {
                if (srcPtr == null || data == null) return 0;
                var handle = GCHandle.FromIntPtr((IntPtr)data);
                if (handle.Target is not IReadOnlyDictionary<string, byte[]> assets) return 0;

                var src = Marshal.PtrToStringUTF8((IntPtr)srcPtr);
                if (string.IsNullOrWhiteSpace(src)) return 0;

                // A source such as "\images\img_0.png" becomes "images/img_0.png"; if that key is
                // missing, the bare name "img_0.png" is tried.
                var normalized = src.Replace('\\', '/').TrimStart('/');
                if (!assets.TryGetValue(normalized, out var bytes))
                {
                    var fileName = Path.GetFileName(normalized);
                    if (string.IsNullOrEmpty(fileName) || !assets.TryGetValue(fileName, out bytes)) return 0;
                }

                var ext = Path.GetExtension(normalized).TrimStart('.').ToLowerInvariant();
                // "jpeg" is rewritten to "jpg", so both extensions reach ThorVG as "jpg".
                if (ext == "jpeg") ext = "jpg";

                fixed (byte* dataPtr = bytes)
                {
                    return ThorVG.tvg_picture_load_data(paint, dataPtr, (uint)bytes.Length, ext, null, true) == Tvg_Result.Success ? (byte)1 : (byte)0;
                }
            }
            catch
            {
                return 0;
            }
        }

        public void AddRef() => Interlocked.Increment(ref _refCount);

        public void ReleaseRef()
        {
            // Only the call that brings the count to zero frees the native resources.
            if (Interlocked.Decrement(ref _refCount) == 0) DisposeNative();
        }

        /// <summary>
        /// The lock serializes use of the shared canvas and scratch buffer. The destination must
        /// hold at least the scratch buffer's length, otherwise BlockCopy throws.
        /// </summary>
        public void RenderFrameInto(float animationFrame, byte[] destination)
        {
            lock (_renderGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _ = ThorVG.tvg_animation_set_frame(_animation, animationFrame);
                _ = ThorVG.tvg_canvas_update(_canvas);
                _ = ThorVG.tvg_canvas_draw(_canvas, true);
                _ = ThorVG.tvg_canvas_sync(_canvas);
                Buffer.BlockCopy(_scratchBuffer, 0, destination, 0, _scratchBuffer.Length);
            }
        }

        private void DisposeNative()
        {
            // Uses the render lock, so disposal waits for a draw in progress; the _disposed flag
            // makes repeat calls do nothing and makes later renders throw ObjectDisposedException.
            lock (_renderGate)
            {
                if (_disposed) return;
                _disposed = true;

                if (_canvas != IntPtr.Zero)
                {
                    _ = ThorVG.tvg_canvas_destroy(_canvas);
                    _canvas = IntPtr.Zero;
                }

                if (_animation != IntPtr.Zero)
                {
                    ThorVG.tvg_animation_del(_animation);
                    _animation = IntPtr.Zero;
                }

                if (_bufferPin.IsAllocated) _bufferPin.Free();
                if (_assetsHandle.IsAllocated) _assetsHandle.Free();
            }
        }
    }
}
