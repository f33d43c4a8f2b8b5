/*
 * Contract that rasterizes styled text against a given canvas width and height.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Captions;

public interface ITextRasterizer
{
    TextRasterization Rasterize(string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight);
}
