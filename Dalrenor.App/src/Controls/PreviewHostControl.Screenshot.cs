/*
 * Saves the preview canvas as a PNG file by rendering the element from GetRenderElement to a
 * bitmap at its current layout size, encoding the pixels in memory, then copying the encoded bytes
 * to the output path.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Controls.TimelineChrome;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.Media.Audio;
using Windows.Foundation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl : UserControl
{
    public async Task SavePreviewScreenshotAsync(string outputPath)
    {
        // Throws when there is no element or it has no size yet, for example before its first
        // layout.
        if (GetRenderElement() is not { } renderTarget || renderTarget.ActualWidth <= 0 || renderTarget.ActualHeight <= 0)
            throw new InvalidOperationException("Preview canvas is not ready for screenshot.");

        var dirPath = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so nothing is created for it.
        if (!string.IsNullOrWhiteSpace(dirPath)) Directory.CreateDirectory(dirPath);

        // The cast truncates, so a width of 640.7 becomes 640.
        int w = (int)renderTarget.ActualWidth;
        int h = (int)renderTarget.ActualHeight;
        var rtb = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await rtb.RenderAsync(renderTarget, w, h);
        var bytes = (await rtb.GetPixelsAsync()).ToArray();
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        // Size comes from the bitmap so it matches the pixel buffer. Alpha is ignored, so the PNG
        // is opaque.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
            (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, bytes);
        await encoder.FlushAsync();
        // Rewinds so the copy reads the whole encoded image.
        stream.Seek(0);
        using var pngStream = stream.AsStreamForRead();
        // Overwrites any existing file.
        using var fs = System.IO.File.Create(outputPath);
        await pngStream.CopyToAsync(fs);
    }

    /// <summary>The element a screenshot renders: the preview canvas with its overlays.</summary>
    private FrameworkElement? GetRenderElement() => PreviewCanvasGrid;
}
