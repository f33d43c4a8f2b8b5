/*
 * Shows images returned by tools and prepares pasted or picked images as chat attachments.
 * LoadToolImageAsync turns a base64 block into a bitmap decoded at its display width, then puts it
 * in the given Image. If anything fails, the slot shows its error placeholder instead.
 * PrepareAttachmentAsync decodes the source once. It then loops over shrinking pixel sizes and
 * tries PNG and then JPEG at several qualities, stopping at the first encoding that fits 384 KiB.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Core.Agent;
using Windows.Graphics.Imaging;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    // -------------------------------------------------------------------------
    // Tool images
    // -------------------------------------------------------------------------

    /// <summary>
    /// Decodes a base64 image block returned by a tool into <paramref name="image"/>, capped at the
    /// tool image width. Any failure shows the error placeholder in the slot instead.
    /// </summary>
    private async Task LoadToolImageAsync(Grid slot, int number, bool error, string? base64, Image image)
    {
        // Any exception lands in the catch below and shows the placeholder. That includes
        // malformed base64 and a decode failure inside SetSourceAsync.
        try
        {
            // A null block is treated as empty, so the length check rejects it.
            byte[] bytes = Convert.FromBase64String(base64 ?? "");
            if (bytes.Length == 0)
                throw new FormatException("The image block carries no data.");

            // Uses the PNG's own width when it can be read, and otherwise the cap. The result is
            // capped at ToolImageMaxWidth and floored at 1. A PNG wider than the cap is shrunk to
            // the cap.
            double width = Math.Max(1d, Math.Min(ToolImageMaxWidth, PngWidth(bytes) ?? ToolImageMaxWidth));
            // A logical decode width makes the bitmap decode at display size rather than at full
            // resolution.
            var bitmap = new BitmapImage
            {
                DecodePixelType = DecodePixelType.Logical,
                DecodePixelWidth = (int)Math.Round(width),
            };

            using (var stream = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching stops the writer's disposal from closing the stream that the
                    // bitmap still reads.
                    writer.DetachStream();
                }
                // The writer left the position at the end, so the stream is rewound before the
                // bitmap reads it.
                stream.Seek(0);
                await bitmap.SetSourceAsync(stream);
            }

            // This covers failures the control reports after the source has been set, which the
            // catch cannot see.
            image.ImageFailed += (_, _) => ShowToolImageError(slot, number, error);
            image.MaxWidth = width;
            image.Source = bitmap;
            ScrollToolsToEnd();
        }
        catch (Exception)
        {
            ShowToolImageError(slot, number, error);
        }
    }

    // -------------------------------------------------------------------------
    // Image attachments
    // -------------------------------------------------------------------------

    /// <summary>
    /// Re-encodes a picked or pasted image until it fits the chat size limit: PNG first (for PNG
    /// sources, or on the first pass), then JPEG over white at falling quality, shrinking by a
    /// fifth between passes.
    /// </summary>
    private static async Task<AgentImageAttachment> PrepareAttachmentAsync(IRandomAccessStream source, string name)
    {
        // 384 × 1024 = 393,216 bytes.
        const int maxBytes = ChatImageLimits.MaxEncodedBytes;

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
        (int width, int height) = ChatImageLimits.Fit((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
        // PNG sources retry PNG on every pass. Other sources try it only once.
        bool isPng = decoder.DecoderInformation?.CodecId == BitmapDecoder.PngDecoderId;

        for (int attempt = 0; attempt < 6; attempt++)
        {
            using SoftwareBitmap decoded = await DecodePreviewAsync(decoder, width, height);

            // Lossless output is preferred whenever it already fits.
            if (isPng || attempt == 0)
            {
                byte[] png = await EncodeAsync(decoded, BitmapEncoder.PngEncoderId, null);
                if (png.Length <= maxBytes)
                    return Finish(png, "image/png", name);
            }

            using SoftwareBitmap flattened = OverWhite(decoded);
            // Quality drops within one size before the size itself shrinks.
            foreach (double quality in new[] { 0.9, 0.82, 0.72 })
            {
                byte[] jpeg = await EncodeAsync(flattened, BitmapEncoder.JpegEncoderId, quality);
                if (jpeg.Length <= maxBytes)
                    return Finish(jpeg, "image/jpeg", name);
            }

            // Truncating scale by 0.8, for example 1600×1200 → 1280×960 → 1024×768. Max keeps each
            // side at least 1.
            width = Math.Max(1, (int)(width * 0.8));
            height = Math.Max(1, (int)(height * 0.8));
        }

        // Reached only after six sizes, the last at about 0.33 of the fitted size, all failed.
        throw new InvalidDataException("The image could not be made small enough.");
    }
}
