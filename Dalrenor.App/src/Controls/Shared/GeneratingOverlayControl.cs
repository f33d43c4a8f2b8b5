using System.Collections.Concurrent;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Theme;
using Windows.Storage;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Covers a media tile, a timeline clip or the preview while its media is being generated: a
/// label and the time since the job started, over a blurred copy of the reference image when
/// there is one.
/// </summary>
public sealed class GeneratingOverlayControl : Grid
{
    /// <summary>Width a backdrop is decoded at; stretched back up, it reads as a blur.</summary>
    private const int BackdropDecodeWidth = 24;

    private static readonly ConcurrentDictionary<string, DateTimeOffset> Anchors = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, ImageSource> Backdrops = new(StringComparer.OrdinalIgnoreCase);

    private readonly Image _backdrop = new() { Stretch = Stretch.UniformToFill };
    private readonly Border _scrim = new() { Background = AppTheme.Background.OverlayScrimBrush };
    private readonly TextBlock _label = new() { HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _elapsed = new() { HorizontalAlignment = HorizontalAlignment.Center, Foreground = AppTheme.Text.SecondaryBrush };
    private DispatcherQueueTimer? _timer;
    private GeneratingOverlayDensity _density = GeneratingOverlayDensity.GridTile;
    private bool _isActive;

    public GeneratingOverlayControl()
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(_label);
        text.Children.Add(_elapsed);
        _scrim.Child = text;
        Children.Add(_backdrop);
        Children.Add(_scrim);
        ApplyDensity();
        Unloaded += (_, _) => Stop();
    }

    public GeneratingOverlayDensity Density
    {
        get => _density;
        set { _density = value; ApplyDensity(); }
    }

    public string Label
    {
        get => _label.Text;
        set => _label.Text = value ?? "";
    }

    /// <summary>When the job started; the elapsed time counts from here. Null shows no time.</summary>
    public DateTimeOffset? StartedAt { get; set; }

    public CornerRadius OverlayCornerRadius
    {
        get => _scrim.CornerRadius;
        set { _scrim.CornerRadius = value; CornerRadius = value; }
    }

    public ImageSource? ReferenceBackdrop
    {
        get => _backdrop.Source;
        set => _backdrop.Source = value;
    }

    /// <summary>While active, the elapsed time ticks once a second.</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            if (value) Start(); else Stop();
        }
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    /// <summary>
    /// The moment a job's clock counts from: the recorded start when there is one, else the first
    /// time this job was seen, so the clock doesn't restart when its row is rebuilt.
    /// </summary>
    public static DateTimeOffset ResolveAnchor(string id, DateTimeOffset? recorded)
    {
        if (recorded is { } start)
        {
            Anchors[id] = start;
            return start;
        }
        return Anchors.GetOrAdd(id, _ => DateTimeOffset.UtcNow);
    }

    /// <summary>Forgets the start of every job not in <paramref name="liveIds"/>.</summary>
    public static void PruneAnchors(IReadOnlySet<string> liveIds)
    {
        foreach (var id in Anchors.Keys)
            if (!liveIds.Contains(id)) Anchors.TryRemove(id, out _);
    }

    public static ImageSource? TryGetCachedBlurredBackdrop(string path)
        => Backdrops.TryGetValue(path, out var image) ? image : null;

    /// <summary>Decodes the image at a few pixels wide; null when the file can't be read.</summary>
    public static async Task<ImageSource?> LoadBlurredBackdropAsync(string path, CancellationToken cancellationToken = default)
    {
        if (TryGetCachedBlurredBackdrop(path) is { } cached) return cached;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenReadAsync();
            cancellationToken.ThrowIfCancellationRequested();
            var image = new BitmapImage { DecodePixelWidth = BackdropDecodeWidth };
            await image.SetSourceAsync(stream);
            Backdrops[path] = image;
            return image;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private void Start()
    {
        UpdateElapsed();
        if (_timer is null)
        {
            _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (_, _) => UpdateElapsed();
        }
        _timer.Start();
    }

    private void UpdateElapsed()
    {
        if (StartedAt is not { } start)
        {
            _elapsed.Text = "";
            return;
        }
        var elapsed = DateTimeOffset.UtcNow - start;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        _elapsed.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss");
    }

    private void ApplyDensity()
    {
        // Small surfaces show only the label; the preview gets the largest type.
        var compact = _density is GeneratingOverlayDensity.CompactListThumb or GeneratingOverlayDensity.TimelineClip;
        _label.FontSize = _density == GeneratingOverlayDensity.Preview ? 15 : compact ? 10 : 12;
        _elapsed.FontSize = _density == GeneratingOverlayDensity.Preview ? 13 : 11;
        _elapsed.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }
}
