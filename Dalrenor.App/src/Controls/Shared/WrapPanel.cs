using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Lays its children out in lines along <see cref="Orientation"/> (left to right, or top to
/// bottom) and starts a new line when the next child would pass the available length.
/// </summary>
public sealed partial class WrapPanel : Panel
{
    public Orientation Orientation { get; set; } = Orientation.Horizontal;

    /// <summary>Gap between two children side by side.</summary>
    public double HorizontalSpacing { get; set; }

    /// <summary>Gap between two children one above the other.</summary>
    public double VerticalSpacing { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in Children)
            child.Measure(availableSize);
        return Layout(availableSize, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize) => Layout(finalSize, arrange: true);

    /// <summary>
    /// Works along U (the line direction) and V (across the lines), so one pass serves both
    /// orientations; an unbounded length never wraps.
    /// </summary>
    private Size Layout(Size size, bool arrange)
    {
        bool horizontal = Orientation == Orientation.Horizontal;
        double limit = horizontal ? size.Width : size.Height;
        double uGap = horizontal ? HorizontalSpacing : VerticalSpacing;
        double vGap = horizontal ? VerticalSpacing : HorizontalSpacing;
        double u = 0, v = 0, lineV = 0, maxU = 0;
        foreach (UIElement child in Children)
        {
            Size desired = child.DesiredSize;
            double du = horizontal ? desired.Width : desired.Height;
            double dv = horizontal ? desired.Height : desired.Width;
            if (u > 0 && u + du > limit)
            {
                v += lineV + vGap;
                u = 0;
                lineV = 0;
            }
            if (arrange)
                child.Arrange(horizontal ? new Rect(u, v, du, dv) : new Rect(v, u, dv, du));
            u += du + uGap;
            lineV = Math.Max(lineV, dv);
            maxU = Math.Max(maxU, u - uGap);
        }
        return horizontal ? new Size(maxU, v + lineV) : new Size(v + lineV, maxU);
    }
}
