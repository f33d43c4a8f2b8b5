/*
 * Builds a scaled Geometry for an icon from its 16- or 24-unit path data, picking the set by
 * display size.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Windows.UI;
namespace Dalrenor.App.Controls.Shared;
public sealed record IconDefinition(string SourceName, string Style, string Data16, string Data24) {
    /// <summary>
    /// Sizes up to 20 use 16; 32 uses 24.
    /// </summary>
    public static int CanvasFor(double display) => display <= 20 ? 16 : 24;
    public Microsoft.UI.Xaml.Media.Geometry CreateGeometry(double display) { int canvas = CanvasFor(display); var g = FluentPath.Parse(canvas == 16 ? Data16 : Data24);
        // Display 32 on canvas 24 scales by about 1.33.
        g.Transform=new ScaleTransform(){ScaleX=display/canvas,ScaleY=display/canvas}; return g; }
}
