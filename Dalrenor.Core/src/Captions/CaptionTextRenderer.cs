using Dalrenor.Core.Models;
using ModelTextStyle = Dalrenor.Core.Models.TextStyle;

namespace Dalrenor.Core.Captions;

/// <summary>A contiguous caption run with its timing-independent style effects.</summary>
public readonly record struct TextWordRun(
    int Start,
    int Length,
    double Opacity,
    double Scale,
    double OffsetY,
    ModelTextStyle.RGBA Color,
    ModelTextStyle.RGBA Background);

/// <summary>Straight-alpha BGRA premultiplied into the Dalrenor pixel convention.</summary>
public sealed class TextRasterization
{
    /// <summary>
    /// Always positive, enforced by the constructor.
    /// </summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>Premultiplied B,G,R,A bytes, stride exactly Width * 4.</summary>
    public byte[] Bgra { get; }

    public TextRasterization(int width, int height, byte[] bgra)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "width must be positive");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "height must be positive");
        ArgumentNullException.ThrowIfNull(bgra);
        // checked makes an oversized width * height * 4 throw OverflowException instead of
        // wrapping around to a small length that could pass the check.
        if (bgra.Length != checked(width * height * 4))
            throw new ArgumentException("Buffer length must be width * height * 4.", nameof(bgra));

        Width = width;
        Height = height;
        // Holds the caller's array as given, so later writes to that array show through this
        // object.
        Bgra = bgra;
    }
}
