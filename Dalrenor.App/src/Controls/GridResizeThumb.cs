/*
 * Splitter control that resizes a Grid column or row by dragging. A pointer press captures the
 * pointer and records the pointer's window-relative coordinate along the drag axis, together with
 * the target's starting size. Each move adds the pointer offset, negated when `Invert` is set, to
 * that size and clamps the sum to `MinSize`..`MaxSize`. The result is written as an absolute pixel
 * length. Release or loss of capture ends the drag and raises `ResizeCompleted`. `Orientation`
 * selects the axis, the target and the cursor: Vertical resizes `TargetColumn` along X, and
 * Horizontal resizes `TargetRow` along Y.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Dalrenor.App.Controls;
/// <summary>
/// Draggable splitter between Grid columns or rows. Resizes TargetColumn's width or TargetRow's height within MinSize/MaxSize.
/// </summary>
public sealed class GridResizeThumb : Control
{
    public static readonly DependencyProperty TargetColumnProperty =
        DependencyProperty.Register(nameof(TargetColumn), typeof(ColumnDefinition),
            typeof(GridResizeThumb), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetRowProperty =
        DependencyProperty.Register(nameof(TargetRow), typeof(RowDefinition),
            typeof(GridResizeThumb), new PropertyMetadata(null));

    /// <summary>
    /// Defaults to Vertical; every change reapplies size, alignment and cursor through
    /// `ApplyOrientationChrome`.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation),
            typeof(GridResizeThumb), new PropertyMetadata(Orientation.Vertical, OnOrientationChanged));

    /// <summary>
    /// Defaults to 80 pixels; it also serves as the starting size when the target cannot be
    /// measured.
    /// </summary>
    public static readonly DependencyProperty MinSizeProperty =
        DependencyProperty.Register(nameof(MinSize), typeof(double),
            typeof(GridResizeThumb), new PropertyMetadata(80.0));

    /// <summary>
    /// Unbounded by default, so only `MinSize` limits a drag.
    /// </summary>
    public static readonly DependencyProperty MaxSizeProperty =
        DependencyProperty.Register(nameof(MaxSize), typeof(double),
            typeof(GridResizeThumb), new PropertyMetadata(double.PositiveInfinity));

    /// <summary>When true, pointer toward the target column shrinks it.</summary>
    public static readonly DependencyProperty InvertProperty =
        DependencyProperty.Register(nameof(Invert), typeof(bool),
            typeof(GridResizeThumb), new PropertyMetadata(false));

    /// <summary>
    /// Raised once per drag, on pointer release or on loss of capture while dragging.
    /// </summary>
    public event EventHandler? ResizeCompleted;

    public GridResizeThumb()
    {
        // Full-hit-area transparent surface so the thumb captures pointer moves.
        Background = new SolidColorBrush(Colors.Transparent);
        // Kept out of the tab order; resizing is only possible with a pointer.
        IsTabStop = false;
        ApplyOrientationChrome();

        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        // The `_dragging` check stops a second `ResizeCompleted` when capture loss follows a
        // normal release, because release clears the flag first.
        PointerCaptureLost += (_, _) => { if (_dragging) { _dragging = false; ResizeCompleted?.Invoke(this, EventArgs.Empty); } };
    }

    public ColumnDefinition? TargetColumn
    {
        get => (ColumnDefinition?)GetValue(TargetColumnProperty);
        set => SetValue(TargetColumnProperty, value);
    }

    public RowDefinition? TargetRow
    {
        get => (RowDefinition?)GetValue(TargetRowProperty);
        set => SetValue(TargetRowProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double MinSize
    {
        get => (double)GetValue(MinSizeProperty);
        set => SetValue(MinSizeProperty, value);
    }

    public double MaxSize
    {
        get => (double)GetValue(MaxSizeProperty);
        set => SetValue(MaxSizeProperty, value);
    }

    public bool Invert
    {
        get => (bool)GetValue(InvertProperty);
        set => SetValue(InvertProperty, value);
    }

    private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GridResizeThumb t) t.ApplyOrientationChrome();
    }

    private void ApplyOrientationChrome()
    {
        // A 5-pixel strip whose NaN length lets it stretch along the full length of its cell.
        if (Orientation == Orientation.Vertical)
        {
            Width = 5;
            Height = double.NaN;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        }
        else
        {
            Height = 5;
            Width = double.NaN;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeNorthSouth);
        }
    }

    private bool _dragging;
    private double _startPointer;
    private double _startSize;

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _dragging = true;
        CapturePointer(e.Pointer);
        // A null relative element gives window coordinates, so press and move positions share one
        // frame even as the thumb itself moves with the resized column or row.
        var pos = e.GetCurrentPoint(null).Position;
        _startPointer = Orientation == Orientation.Vertical ? pos.X : pos.Y;
        if (Orientation == Orientation.Vertical)
        {
            // Prefers the rendered size; before layout, when the rendered size is 0, it uses an
            // absolute pixel width, and it uses `MinSize` for star or auto widths.
            if (TargetColumn is { } col)
                _startSize = col.ActualWidth > 0 ? col.ActualWidth
                             : col.Width.IsAbsolute ? col.Width.Value : MinSize;
            else
                _startSize = MinSize;
        }
        else
        {
            if (TargetRow is { } row)
                _startSize = row.ActualHeight > 0 ? row.ActualHeight
                             : row.Height.IsAbsolute ? row.Height.Value : MinSize;
            else
                _startSize = MinSize;
        }
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        var pos = e.GetCurrentPoint(null).Position;
        // For example, a start size of 300 with the pointer moved 40 pixels right gives 340, or
        // 260 with `Invert`, before clamping.
        double delta = (Orientation == Orientation.Vertical ? pos.X : pos.Y) - _startPointer;
        if (Invert)
            delta = -delta;
        double next = Math.Clamp(_startSize + delta, MinSize, MaxSize);
        // If the target for the current orientation is unset, moves change nothing. Star or auto
        // sizes become fixed pixel lengths on the first move.
        if (Orientation == Orientation.Vertical && TargetColumn is { } col)
            col.Width = new GridLength(next);
        else if (Orientation == Orientation.Horizontal && TargetRow is { } row)
            row.Height = new GridLength(next);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        // The flag is cleared before the capture is released, so the capture-lost handler sees the
        // drag as already finished.
        _dragging = false;
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
        ResizeCompleted?.Invoke(this, EventArgs.Empty);
    }
}
