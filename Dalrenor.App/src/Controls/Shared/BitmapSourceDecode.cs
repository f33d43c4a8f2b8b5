using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Dalrenor.App.Controls.Shared;

/// <summary>Decoded sizes of the bitmaps shown in Image elements.</summary>
public static class BitmapSourceDecode
{
    /// <summary>The pixel size of the image's bitmap, or (0, 0) when it shows none or its size isn't known yet.</summary>
    public static (int w, int h) GetPixelSize(Image image) =>
        image.Source is BitmapSource bitmap ? (bitmap.PixelWidth, bitmap.PixelHeight) : (0, 0);
}
