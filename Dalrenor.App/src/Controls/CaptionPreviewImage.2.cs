using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Core.Models;
using Dalrenor.Media.Text;

namespace Dalrenor.App.Controls;

/// <summary>
/// A caption preview: the rasterized caption frame wrapped as a BGRA
/// WriteableBitmap and shown in an Image.
///
/// Animation ticks through one process-wide CompositionTarget.Rendering
/// subscription, never one per instance.
/// </summary>
public sealed class CaptionPreviewImage : UserControl
{
	public static readonly DependencyProperty AnimateProperty =
		DependencyProperty.Register(
			nameof(Animate),
			typeof(bool),
			typeof(CaptionPreviewImage),
			new PropertyMetadata(false, static (d, _) => ((CaptionPreviewImage)d).Sync()));

	public static readonly DependencyProperty RenderPixelWidthProperty =
		DependencyProperty.Register(
			nameof(RenderPixelWidth),
			typeof(int),
			typeof(CaptionPreviewImage),
			new PropertyMetadata(168, static (d, _) => ((CaptionPreviewImage)d).Invalidate()));

	public static readonly DependencyProperty RenderPixelHeightProperty =
		DependencyProperty.Register(
			nameof(RenderPixelHeight),
			typeof(int),
			typeof(CaptionPreviewImage),
			new PropertyMetadata(96, static (d, _) => ((CaptionPreviewImage)d).Invalidate()));

	private const int Fps = 30;

	private readonly Image _image = new()
	{
		Stretch = Stretch.Uniform,
		HorizontalAlignment = HorizontalAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center,
	};

	private TextStyle _style = new();
	private Transform _transform = CaptionPreview.GalleryTransform();
	private TextAnimation? _animation;
	private string _content = "Aa Bb Cc";
	private WriteableBitmap? _bitmap;
	private byte[]? _scratch;
	private int _frame;
	private bool _rendering;
	private bool _pending;
	private bool _joined;
	private XamlRoot? _hookedRoot;

	public CaptionPreviewImage()
	{
		Content = _image;
		// The preview only displays and never takes input.
		IsHitTestVisible = false;

		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => Sync());
	}

	/// <summary>XAML pixels multiplied by the current monitor scale factor.</summary>
	public int EffectiveRenderWidth => ScalePixels(RenderPixelWidth);

	/// <summary>XAML pixels multiplied by the current monitor scale factor.</summary>
	public int EffectiveRenderHeight => ScalePixels(RenderPixelHeight);

	public double CurrentRasterizationScale => XamlRoot?.RasterizationScale ?? 1d;

	public bool Animate
	{
		get => (bool)GetValue(AnimateProperty);
		set => SetValue(AnimateProperty, value);
	}

	/// <summary>
	/// Width of the rasterized frame in XAML pixels; scaled by the monitor's
	/// rasterization scale before rendering.
	/// </summary>
	public int RenderPixelWidth
	{
		get => (int)GetValue(RenderPixelWidthProperty);
		set => SetValue(RenderPixelWidthProperty, value);
	}

	/// <summary>Height of the rasterized frame in XAML pixels. See <see cref="RenderPixelWidth"/>.</summary>
	public int RenderPixelHeight
	{
		get => (int)GetValue(RenderPixelHeightProperty);
		set => SetValue(RenderPixelHeightProperty, value);
	}

	/// <summary>
	/// Apply the view's content, style and animation. Rebuilds the clip and
	/// restarts at frame 0.
	/// </summary>
	public void Configure(string content, TextStyle style, Transform transform, TextAnimation? animation)
	{
		// Null inputs fall back to empty text, a default style and the gallery transform; a null
		// animation is kept as none.
		_content = content ?? "";
		_style = style ?? new TextStyle();
		_transform = transform ?? CaptionPreview.GalleryTransform();
		_animation = animation;

		_frame = 0;
		Invalidate();
	}

	/// <summary>Recompose and redraw at the current frame, without restarting an animation.</summary>
	public void Refresh() => Invalidate();

	/// <summary>
	/// Floors at 1 so the modulo in Tick never divides by zero and LoopFrames - 1 is never
	/// negative.
	/// </summary>
	private int LoopFrames => Math.Max(1, CaptionPreview.LoopFrames(_animation?.Preset));

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		HookXamlRoot();
		Sync();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		UnhookXamlRoot();
		Leave();
	}

	/// <summary>
	/// RasterizationScale depends on the XamlRoot, which can appear after Loaded.
	/// Hook the live root so a monitor-scale change re-renders this control even
	/// when its configured pixel dimensions are unchanged.
	/// </summary>
	private void HookXamlRoot()
	{
		// Already hooked to this root, or no root yet: nothing to do. A new root replaces the old
		// subscription so only one is held.
		if (XamlRoot == null || ReferenceEquals(XamlRoot, _hookedRoot))
		{
			return;
		}

		UnhookXamlRoot();
		_hookedRoot = XamlRoot;
		_hookedRoot.Changed += OnXamlRootChanged;
	}

	private void UnhookXamlRoot()
	{
		if (_hookedRoot == null)
		{
			return;
		}

		_hookedRoot.Changed -= OnXamlRootChanged;
		_hookedRoot = null;
	}

	private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
	{
		Invalidate();
	}

	private int ScalePixels(int cssPixels)
	{
		var scale = XamlRoot?.RasterizationScale ?? 1d;
		// The raw size is floored at 1 before scaling, then clamped to 1..4096; e.g. 168 at scale
		// 1.5 gives 252.
		return Math.Clamp((int)Math.Round(Math.Max(1, cssPixels) * scale), 1, 4096);
	}

	private void Sync()
	{
		// Only loaded, visible, animated controls join the ticker; anything else leaves it and
		// shows the final frame.
		if (Animate && IsLoaded && Visibility == Visibility.Visible)
		{
			Join();
		}
		else
		{
			Leave();
		}

		// Redraws even when the ticker membership is unchanged, since Animate changes which frame
		// Invalidate picks.
		Invalidate();
	}

	private void Join()
	{
		if (_joined)
		{
			return;
		}

		_joined = true;
		PreviewTicker.Add(this);
	}

	private void Leave()
	{
		if (!_joined)
		{
			return;
		}

		_joined = false;
		PreviewTicker.Remove(this);

		// Show the settled final frame, not a mid-animation one.
		_frame = LoopFrames - 1;
		Invalidate();
	}

	internal void Tick()
	{
		// Wraps to 0 after the last frame, e.g. with 30 loop frames the index runs 0..29 then back
		// to 0.
		_frame = (_frame + 1) % LoopFrames;
		Invalidate();
	}

	private async void Invalidate()
	{
		// A render already in flight marks this request pending rather than starting another, so at
		// most one RenderAsync runs per control; requests arriving mid-render coalesce into one redraw.
		if (_rendering || !IsLoaded)
		{
			_pending = _rendering;
			return;
		}

		HookXamlRoot();

		var w = EffectiveRenderWidth;
		var h = EffectiveRenderHeight;

		// Static captions show the settled ending; animated ones show the ticker's frame.
		var frameIndex = Animate ? _frame : LoopFrames - 1;

		_rendering = true;
		try
		{
			var clip = CaptionPreview.BuildClip(_content, _style, _transform, _animation);
			using var frame = await CaptionPreview.RenderAsync(clip, frameIndex, w, h, Fps);

			if (frame == null)
			{
				_image.Source = null;
				return;
			}

			_image.Source = ToBitmap(frame);
		}
		catch (Exception)
		{
			// A failed render shows nothing.
			_image.Source = null;
		}
		finally
		{
			_rendering = false;
			if (_pending)
			{
				_pending = false;
				Invalidate();
			}
		}
	}

	/// <summary>
	/// Wrap a BGRA frame as a WriteableBitmap, reusing one per size and one byte
	/// scratch buffer per size so the animation does not allocate per frame.
	/// </summary>
	private WriteableBitmap ToBitmap(VideoFrame frame)
	{
		// checked makes an overflowing width * height * 4 throw, which Invalidate's catch turns
		// into an empty preview.
		var byteCount = checked(frame.Width * frame.Height * 4);
		// A short frame buffer caps the copy at its length, so the scratch buffer may be smaller
		// than width * height * 4.
		if (byteCount > frame.Data.Length)
		{
			byteCount = frame.Data.Length;
		}

		var scratch = _scratch;
		if (scratch is null || scratch.Length != byteCount)
		{
			scratch = new byte[byteCount];
			_scratch = scratch;
		}

		if (string.Equals(frame.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase))
		{
			Buffer.BlockCopy(frame.Data, 0, scratch, 0, byteCount);
		}
		else
		{
			// Any format other than bgra is treated as RGBA and has red and blue swapped; i + 3 <
			// byteCount keeps a trailing partial pixel from being read.
			for (var i = 0; i + 3 < byteCount; i += 4)
			{
				scratch[i] = frame.Data[i + 2];
				scratch[i + 1] = frame.Data[i + 1];
				scratch[i + 2] = frame.Data[i];
				scratch[i + 3] = frame.Data[i + 3];
			}
		}

		var bitmap = _bitmap;
		if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
		{
			bitmap = new WriteableBitmap(frame.Width, frame.Height);
			_bitmap = bitmap;
		}

		using (var stream = bitmap.PixelBuffer.AsStream())
		{
			// Writes no more than the bitmap's capacity; a scratch buffer shorter than the bitmap
			// leaves the rest of the pixel buffer as it was.
			stream.Write(scratch, 0, Math.Min(scratch.Length, (int)bitmap.PixelBuffer.Capacity));
		}

		// Without Invalidate the Image keeps showing the bitmap's previous contents.
		bitmap.Invalidate();
		return bitmap;
	}

	private static class PreviewTicker
	{
		private static readonly List<CaptionPreviewImage> Active = [];
		private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1.0 / Fps);
		private static bool _hooked;
		private static DateTime _last = DateTime.MinValue;

		public static void Add(CaptionPreviewImage image)
		{
			// Add is idempotent, so a control is ticked at most once per interval.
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

		public static void Remove(CaptionPreviewImage image)
		{
			Active.Remove(image);

			// The shared Rendering handler is detached only once the last control leaves, so an
			// idle app pays nothing per frame.
			if (Active.Count > 0 || !_hooked)
			{
				return;
			}

			_hooked = false;
			CompositionTarget.Rendering -= OnRendering;
		}

		private static void OnRendering(object? sender, object e)
		{
			var now = DateTime.UtcNow;
			// Rendering fires at the display rate; this throttles ticks to about 30 per second,
			// e.g. on a 60 Hz display roughly every other callback.
			if (now - _last < Interval)
			{
				return;
			}

			_last = now;

			// Iterates backwards so a Tick that ends up calling Remove during the loop does not
			// skip or overrun the remaining entries.
			for (var i = Active.Count - 1; i >= 0; i--)
			{
				Active[i].Tick();
			}
		}
	}
}
