namespace Dalrenor.Media.Cache;

/// <summary>
/// Chooses the file the preview decodes for a source: its proxy when one is ready at the current preview size,
/// otherwise the source itself. A video larger than the preview size gets its proxy encoded in the background, one
/// encode at a time; every change of a source's state is reported through <see cref="StateChanged"/>, which may
/// be raised off the caller's thread.
/// </summary>
public sealed class ProxySourceSelector : IDisposable
{
    private readonly ProxyCache _cache;
    private readonly IMediaProbe _probe;
    private readonly object _gate = new();
    private readonly Dictionary<(string Path, int Dimension), ProxyStatus> _statuses = new();
    private readonly SemaphoreSlim _encodeSlot = new(1, 1);
    private CancellationTokenSource _pending = new();
    private int _previewMaxDimension;
    private bool _disposed;

    public ProxySourceSelector(ProxyCache cache, int previewMaxDimension, IMediaProbe? probe = null)
    {
        ArgumentNullException.ThrowIfNull(cache);
        _cache = cache;
        _probe = probe ?? new FfmpegMediaProbe();
        PreviewMaxDimension = previewMaxDimension;
    }

    public event Action<ProxyStatus>? StateChanged;

    /// <summary>The longer side, in pixels, that proxies are made for; a source within it needs none.</summary>
    public int PreviewMaxDimension
    {
        get => Volatile.Read(ref _previewMaxDimension);
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 2);
            Volatile.Write(ref _previewMaxDimension, value);
        }
    }

    /// <summary>The states of the sources asked for at the current preview size.</summary>
    public IReadOnlyList<ProxyStatus> Statuses
    {
        get
        {
            var dimension = PreviewMaxDimension;
            lock (_gate) return _statuses.Where(s => s.Key.Dimension == dimension).Select(s => s.Value).ToList();
        }
    }

    /// <summary>The path to decode for <paramref name="sourcePath"/>: the ready proxy, else the source.</summary>
    public async Task<string> SelectAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        (string Path, int Dimension) key = (sourcePath, PreviewMaxDimension);
        ProxyStatus? status;
        lock (_gate) _statuses.TryGetValue(key, out status);
        if (status is null)
        {
            var probe = await _probe.ProbeAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            // Stills (no duration) decode once and gain nothing from a proxy.
            bool warranted = probe.HasVideo && probe.DurationSeconds > 0
                && Math.Max(probe.Width ?? 0, probe.Height ?? 0) > key.Dimension;
            status = !warranted ? new ProxyStatus(sourcePath, ProxyState.NotWarranted)
                : _cache.TryGet(sourcePath, key.Dimension, out var ready) ? new ProxyStatus(sourcePath, ProxyState.Ready, ready)
                : new ProxyStatus(sourcePath, ProxyState.Generating);
            bool added;
            CancellationToken pending;
            lock (_gate)
            {
                added = _statuses.TryAdd(key, status);
                if (!added) status = _statuses[key];
                pending = _pending.Token;
            }
            if (added)
            {
                StateChanged?.Invoke(status);
                if (status.State == ProxyState.Generating) _ = BuildAsync(key, pending);
            }
        }
        return status is { State: ProxyState.Ready, ProxyPath: { } proxy } && File.Exists(proxy) ? proxy : sourcePath;
    }

    /// <summary>Stops the encodes not finished yet; their sources are tried again when next asked for.</summary>
    public void CancelPendingTranscodes()
    {
        CancellationTokenSource previous;
        lock (_gate)
        {
            previous = _pending;
            _pending = new CancellationTokenSource();
        }
        previous.Cancel();
    }

    private async Task BuildAsync((string Path, int Dimension) key, CancellationToken cancellationToken)
    {
        ProxyStatus result;
        try
        {
            await _encodeSlot.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                result = new ProxyStatus(key.Path, ProxyState.Ready,
                    await _cache.GetOrCreateAsync(key.Path, key.Dimension, cancellationToken).ConfigureAwait(false));
            }
            finally
            {
                _encodeSlot.Release();
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate) _statuses.Remove(key);
            return;
        }
        catch (Exception ex)
        {
            result = new ProxyStatus(key.Path, ProxyState.Failed, null, ex.Message);
        }
        lock (_gate)
        {
            if (_disposed) return;
            _statuses[key] = result;
        }
        StateChanged?.Invoke(result);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        CancelPendingTranscodes();
    }
}
