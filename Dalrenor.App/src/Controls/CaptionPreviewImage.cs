/*
 * Renders a sample caption in a given style, transform and optional animation, rasterizing on the
 * thread pool and copying each finished frame into one WriteableBitmap that is kept while the
 * frame size stays the same. Configure, size properties, XamlRoot changes and animation ticks all
 * funnel into Invalidate, which renders only while the control is loaded and visible. Requests
 * that arrive during a render collapse into one follow-up render through the _rendering and _dirty
 * flags. Animated previews join a shared static ticker that subscribes to
 * CompositionTarget.Rendering once and advances every joined preview at most 30 times a second.
 */
namespace Dalrenor.App.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Media;
using Dalrenor.Core.Models;
using Dalrenor.Media.Text;
using Transform = Dalrenor.Core.Models.Transform;

/// <summary>
/// A caption preview backed by a WriteableBitmap. Rasterization runs on the thread pool and the
/// result is written into one reusable bitmap, so the UI thread only swaps pixels.
/// </summary>
public sealed class CaptionPreviewImage : UserControl
{
    /// <summary>
    /// Passed to the renderer and used for the ticker interval of 1/30 s, about 33 ms.
    /// </summary>
    const int Fps = 30;

    /// <summary>
    /// Uniform stretch keeps the bitmap's aspect ratio when the control's layout size differs from
    /// the render pixel size.
    /// </summary>
    readonly Image _image = new()
    {
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    TextStyle _style = new();
    Transform _transform = CaptionPreview.GalleryTransform();
    TextAnimation? _animation;
    string _content = "Aa Bb Cc";
    WriteableBitmap? _bitmap;
    /// <summary>
    /// Pixel buffer reused by ToBitmap for as long as the frame's byte size is unchanged.
    /// </summary>
    byte[]? _scratch;
    /// <summary>
    /// Current loop frame, from 0 to LoopFrames - 1; a preview that is not animating renders the
    /// last frame instead.
    /// </summary>
    int _frame;
    /// <summary>
    /// True while a render is in flight; a request arriving in that time sets _dirty instead of
    /// starting a second render.
    /// </summary>
    bool _rendering;
    bool _dirty;
    /// <summary>
    /// Set by SetRenderPixelSize so that the two size property callbacks do not each trigger a
    /// render.
    /// </summary>
    bool _suppressInvalidate;
    /// <summary>
    /// The XamlRoot whose Changed event is subscribed, kept so it can be unsubscribed and is never
    /// subscribed twice.
    /// </summary>
    XamlRoot? _hookedRoot;

    public static readonly DependencyProperty AnimateProperty = DependencyProperty.Register(
        nameof(Animate), typeof(bool), typeof(CaptionPreviewImage),
        new PropertyMetadata(false, (d, _) => ((CaptionPreviewImage)d).Sync()));

    public static readonly DependencyProperty RenderPixelWidthProperty = DependencyProperty.Register(
        nameof(RenderPixelWidth), typeof(int), typeof(CaptionPreviewImage),
        new PropertyMetadata(168, (d, _) => ((CaptionPreviewImage)d).OnRenderPixelSizePropertyChanged()));

    public static readonly DependencyProperty RenderPixelHeightProperty = DependencyProperty.Register(
        nameof(RenderPixelHeight), typeof(int), typeof(CaptionPreviewImage),
        new PropertyMetadata(96, (d, _) => ((CaptionPreviewImage)d).OnRenderPixelSizePropertyChanged()));

    public CaptionPreviewImage()
    {
        var grid = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        grid.Children.Add(_image);
        Content = grid;
        IsHitTestVisible = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => Sync());
    }

    /// <summary>The pixel width of the backing bitmap.</summary>
    public int RenderPixelWidth
    {
        get => (int)GetValue(RenderPixelWidthProperty);
        set => SetValue(RenderPixelWidthProperty, value);
    }

    /// <summary>The pixel height of the backing bitmap.</summary>
    public int RenderPixelHeight
    {
        get => (int)GetValue(RenderPixelHeightProperty);
        set => SetValue(RenderPixelHeightProperty, value);
    }

    /// <summary>The pixel width after applying the current XamlRoot's rasterization scale.</summary>
    public int EffectiveRenderWidth => ComputeEffectiveRenderSize().Width;

    /// <summary>The pixel height after applying the current XamlRoot's rasterization scale.</summary>
    public int EffectiveRenderHeight => ComputeEffectiveRenderSize().Height;

    /// <summary>The rasterization scale currently used for effective render sizing.</summary>
    public double CurrentRasterizationScale => XamlRoot?.RasterizationScale ?? 1.0;

    /// <summary>Raised after the hosting XamlRoot reports a change.</summary>
    public event EventHandler? RasterizationScaleChanged;

    /// <summary>
    /// Loop preview while shown. An animated preview rasterizes at 30 fps, so leave it false for
    /// small cards on a dense page.
    /// </summary>
    public bool Animate
    {
        get => (bool)GetValue(AnimateProperty);
        set => SetValue(AnimateProperty, value);
    }

    /// <summary>
    /// Sets both dimensions at once so a size change repaints one frame rather than one per
    /// dimension.
    /// </summary>
    public void SetRenderPixelSize(int width, int height, bool invalidate = true)
    {
        // Sizes below 1 are raised to 1, so (0, -5) becomes (1, 1); an unchanged size returns
        // without rendering.
        int clampedWidth = Math.Max(1, width);
        int clampedHeight = Math.Max(1, height);
        if (RenderPixelWidth == clampedWidth && RenderPixelHeight == clampedHeight)
        {
            return;
        }
        // The finally resets the flag even if a setter throws; with invalidate false the old image
        // stays until the next render.
        _suppressInvalidate = true;
        try
        {
            RenderPixelWidth = clampedWidth;
            RenderPixelHeight = clampedHeight;
        }
        finally
        {
            _suppressInvalidate = false;
        }
        if (invalidate)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Takes plain values; callers map their own record to these four inputs at the call site.
    /// </summary>
    public void Configure(string content, TextStyle style, Transform transform, TextAnimation animation)
    {
        // Null inputs fall back to defaults, and the frame resets to 0 so the loop restarts from
        // its first frame.
        _content = content ?? "";
        _style = style ?? new TextStyle();
        _transform = transform ?? CaptionPreview.GalleryTransform();
        _animation = animation;
        _frame = 0;
        Invalidate();
    }

    /// <summary>Re-render the current style without resetting the loop - for a setting outside Configure().</summary>
    public void Refresh() => Invalidate();

    /// <summary>
    /// Held at 1 or more so that the modulo in Tick and the LoopFrames - 1 fallback stay valid.
    /// </summary>
    int LoopFrames => Math.Max(1, CaptionPreview.LoopFrames(_animation?.Preset));

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookXamlRoot();
        Sync();
    }
    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UnhookXamlRoot();
        Leave();
    }

    void HookXamlRoot()
    {
        // XamlRoot is null until the control is in a tree; a new root replaces the previous
        // subscription.
        if (XamlRoot == null || ReferenceEquals(XamlRoot, _hookedRoot))
        {
            return;
        }
        UnhookXamlRoot();
        _hookedRoot = XamlRoot;
        _hookedRoot.Changed += OnXamlRootChanged;
    }

    void UnhookXamlRoot()
    {
        if (_hookedRoot == null)
        {
            return;
        }
        _hookedRoot.Changed -= OnXamlRootChanged;
        _hookedRoot = null;
    }

    void OnRenderPixelSizePropertyChanged()
    {
        if (_suppressInvalidate)
        {
            return;
        }
        Invalidate();
    }

    void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        // Every Changed notification, whatever changed, raises this event and re-renders at the
        // current effective size.
        RasterizationScaleChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    (int Width, int Height) ComputeEffectiveRenderSize() =>
        CaptionPreview.ComputeRenderPixels(RenderPixelWidth, RenderPixelHeight, CurrentRasterizationScale, 4096);

    void Sync()
    {
        // Joins the ticker only when animating, loaded and visible; the render always runs so a
        // static preview shows its last frame.
        if (Animate && IsLoaded && Visibility == Visibility.Visible) Join();
        else Leave();
        Invalidate();
    }

    /// <summary>
    /// Whether this preview is in the ticker's list, which makes Join and Leave safe to call
    /// repeatedly.
    /// </summary>
    bool _joined;

    // Held by PreviewTicker while animating: one rendering hook for all of them, not one per preview.
    void Join()
    {
        if (_joined) return;
        _joined = true;
        PreviewTicker.Add(this);
    }

    void Leave()
    {
        if (!_joined) return;
        _joined = false;
        PreviewTicker.Remove(this);
        // The preview settles on the final loop frame, e.g. frame 59 of a 60-frame loop, matching
        // what Invalidate renders when Animate is false.
        _frame = LoopFrames - 1;
        Invalidate();
    }

    internal void Tick()
    {
        // Wraps around: with 60 loop frames, frame 59 advances to 0.
        _frame = (_frame + 1) % LoopFrames;
        Invalidate();
    }

    // Lazy-rendered: the image stays empty until this preview is loaded and visible.
    async void Invalidate()
    {
        // The request is dropped, not queued, while unloaded or hidden; Loaded's Sync renders
        // later.
        if (!IsLoaded || Visibility != Visibility.Visible)
        {
            return;
        }
        // Any number of ticks or Configure calls during one render lead to a single follow-up
        // render from the finally block.
        if (_rendering)
        {
            _dirty = true;
            return;
        }
        // Hooks again in case XamlRoot was not yet available when Loaded ran.
        HookXamlRoot();
        var (width, height) = ComputeEffectiveRenderSize();
        int frame = Animate ? _frame : LoopFrames - 1;
        // Snapshot at kick-off: Configure can land mid-await.
        var content = _content;
        var style = _style;
        var animation = _animation;
        // Copied into a new Transform so the background render reads its own instance.
        var transform = new Transform
        {
            CenterX = _transform.CenterX,
            CenterY = _transform.CenterY,
            Width = _transform.Width,
            Height = _transform.Height,
            Rotation = _transform.Rotation,
            FlipHorizontal = _transform.FlipHorizontal,
            FlipVertical = _transform.FlipVertical,
        };
        _rendering = true;
        try
        {
            var clip = CaptionPreview.BuildClip(content, style, transform, animation, null);
            // Only RenderAsync runs on the thread pool, while BuildClip runs on the calling
            // thread; the frame handle is disposed once its pixels have been copied.
            using var frameHandle = await Task.Run(() => CaptionPreview.RenderAsync(clip, frame, width, height, Fps));
            // The control may have been unloaded or hidden during the await, and in that case the
            // result is discarded.
            if (!IsLoaded || Visibility != Visibility.Visible)
            {
                return;
            }
            _image.Source = frameHandle == null ? null : ToBitmap(frameHandle);
        }
        catch (Exception)
        {
            // A failed render clears the image rather than leaving the previous frame showing.
            if (IsLoaded) _image.Source = null;
        }
        finally
        {
            // The flag clears before the follow-up so that the nested Invalidate can start a new
            // render.
            _rendering = false;
            if (_dirty && IsLoaded && Visibility == Visibility.Visible)
            {
                _dirty = false;
                Invalidate();
            }
        }
    }

    WriteableBitmap ToBitmap(VideoFrame frame)
    {
        // The scratch buffer is reused across renders so the animated preview is not allocating
        // a full frame every tick.
        int needed = checked(frame.Width * frame.Height * 4);
        if (needed > frame.Data.Length)
        {
            needed = frame.Data.Length;
        }
        var scratch = _scratch;
        // Reallocated only when the byte count changes, so consecutive frames of the same size
        // share one buffer.
        if (scratch == null || scratch.Length != needed)
        {
            scratch = new byte[needed];
            _scratch = scratch;
        }
        // Only the bytes reported as written are copied, limited to the bitmap buffer's capacity.
        int written = CaptionPreview.ToPremultipliedBgra(frame, scratch);
        // One bitmap per frame size, rewritten in place and invalidated.
        var bitmap = _bitmap;
        // A new bitmap is created only when the dimensions change; otherwise its pixels are
        // overwritten, and Invalidate makes the Image redraw.
        if (bitmap == null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
        {
            bitmap = new WriteableBitmap(frame.Width, frame.Height);
            _bitmap = bitmap;
        }
        using (var strm = bitmap.PixelBuffer.AsStream())
        {
            strm.Write(scratch, 0, Math.Min(written, (int)bitmap.PixelBuffer.Capacity));
        }
        bitmap.Invalidate();
        return bitmap;
    }

    static class PreviewTicker
    {
        /// <summary>
        /// Holds every joined preview; the Rendering handler stays subscribed only while this list
        /// is non-empty.
        /// </summary>
        static readonly List<CaptionPreviewImage> Active = new();
        static readonly TimeSpan Interval = TimeSpan.FromSeconds(1.0 / Fps);
        /// <summary>
        /// Starting at MinValue makes the first Rendering event after hooking tick at once.
        /// </summary>
        static DateTime _last = DateTime.MinValue;
        static bool _hooked;

        /// <summary>
        /// Duplicates are ignored, and the first preview added subscribes the handler.
        /// </summary>
        public static void Add(CaptionPreviewImage image)
        {
            if (Active.Contains(image))
            {
                return;
            }
            Active.Add(image);
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            CompositionTarget.Rendering += OnRendering;
        }

        /// <summary>
        /// The last removal unsubscribes, so no per-frame work runs while nothing is animating.
        /// </summary>
        public static void Remove(CaptionPreviewImage image)
        {
            Active.Remove(image);
            if (Active.Count > 0 || !_hooked)
            {
                return;
            }
            _hooked = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        static void OnRendering(object? sender, object e)
        {
            var now = DateTime.UtcNow;
            // Rendering fires on every composition frame, and this throttle allows one tick per 33
            // ms, so at 60 Hz roughly every second or third frame ticks.
            if (now - _last < Interval)
            {
                return;
            }
            _last = now;
            // Walking from the end still visits the remaining entries if the entry at the current
            // position is removed during the loop.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Active[i].Tick();
            }
        }
    }
}
