/*
 * Draws a vector icon sized to the control's own width and height: a Grid hosts a Canvas, which
 * holds a Path whose geometry comes from the icon definition. SyncScale runs on load, on size
 * changes, on Width or Height changes and on Icon changes. It sizes the canvas and clip to that
 * slot and rebuilds the geometry only when the icon or the smaller side has changed. Fill goes
 * directly to the Path.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;

namespace Dalrenor.App.Controls.Shared;

public sealed class FluentIcon : Grid
{
	public static readonly DependencyProperty IconProperty =
		DependencyProperty.Register(nameof(Icon), typeof(object), typeof(FluentIcon),
			new PropertyMetadata(null, (d, e) => { var i = (FluentIcon)d; i._renderedIcon = null; i.SyncScale(); }));

	public static readonly DependencyProperty FillProperty =
		DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(FluentIcon),
			new PropertyMetadata(null, (d, e) => ((FluentIcon)d)._glyph.Fill = e.NewValue as Brush));

	public IconDefinition? Icon
	{
		get => (IconDefinition?)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public Brush? Fill
	{
		get => (Brush?)GetValue(FillProperty);
		set => SetValue(FillProperty, value);
	}

	private readonly Canvas _canvas;
	private readonly Path _glyph;
	private IconDefinition? _renderedIcon;
	private double _renderedSize;

	public FluentIcon()
	{
		_canvas = new Canvas
		{
			Width = 0,
			Height = 0,
			IsHitTestVisible = false,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Stretch,
		};
		_glyph = new Path { Stretch = Stretch.None };
		IsHitTestVisible = false;
		UseLayoutRounding = true;
		Background = null;
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
		Children.Add(_canvas);
		_canvas.Children.Add(_glyph);
		Loaded += (_, _) => SyncScale();
		SizeChanged += (_, _) => SyncScale();
		RegisterPropertyChangedCallback(WidthProperty, (_, _) => SyncScale());
		RegisterPropertyChangedCallback(HeightProperty, (_, _) => SyncScale());
	}

	/// <summary>
	/// For example, Width 20 and Height 14 clip the control to a 20 by 14 area and build the
	/// geometry at size 14. Because the Path does not stretch, that geometry is drawn from the
	/// top-left corner. If either side resolves to 0, the method returns and keeps the previous
	/// geometry.
	/// </summary>
	private void SyncScale()
	{
		var w = Slot(Width, ActualWidth);
		var h = Slot(Height, ActualHeight);
		if (w <= 0 || h <= 0)
		{
			return;
		}
		MaxWidth = w;
		MaxHeight = h;
		_canvas.Width = w;
		_canvas.Height = h;
		// The clip cuts off any part of the geometry that falls outside the slot.
		Clip = new RectangleGeometry { Rect = new Rect(0, 0, w, h) };
		var size = Math.Min(w, h);
		if (Icon is { } icon)
		{
			if (_renderedIcon != icon || _renderedSize != size)
			{
				_glyph.Data = icon.CreateGeometry(size);
				_renderedIcon = icon;
				_renderedSize = size;
			}
		}
		else
		{
			_glyph.Data = null;
		}
	}

	/// <summary>
	/// An explicit positive size wins. An unset (NaN) or non-positive size falls back to the actual
	/// size, and a non-positive actual size gives 0.
	/// </summary>
	private static double Slot(double explicitSize, double actual)
	{
		if (!double.IsNaN(explicitSize) && explicitSize > 0)
		{
			return explicitSize;
		}
		return actual > 0 ? actual : 0;
	}
}
