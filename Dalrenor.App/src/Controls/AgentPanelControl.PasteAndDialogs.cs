/*
 * Turns pasted clipboard content into attachments and runs the panel's modal dialogs. A paste
 * prefers files over a bitmap. Agent actions and extra credit holds both go through dialogs whose
 * default button refuses. Consent yields an approval tied to the request id only when the user
 * picked the primary button and the token was not cancelled; cancelling tries to dismiss the open
 * dialog. Image helpers decode a picture to a given size, upright and in sRGB, encode a bitmap to
 * bytes with an optional quality, and show base64 bytes as a preview while ignoring bad data.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Services;
using Dalrenor.Core.Agent;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    private async Task AddPastedAsync(DataPackageView data, bool hasFiles, bool hasBitmap)
    {
        if (!CanAttach()) return;

        if (hasFiles)
        {
            var items = await data.GetStorageItemsAsync();
            // Folders and other non-file storage items are dropped. If only folders were pasted,
            // control falls through to the bitmap check.
            var chosen = items.OfType<StorageFile>().ToList();
            if (chosen.Count > 0)
            {
                await AddFilesAsync(chosen);
                // Returning here means a paste offering both files and a bitmap adds only the
                // files, so the picture is never attached twice.
                return;
            }
        }

        if (hasBitmap)
        {
            var reference = await data.GetBitmapAsync();
            // The stream is disposed once AddAsync completes, so AddAsync has to finish reading it
            // before it returns.
            using var stream = await reference.OpenReadAsync();
            await AddAsync(stream, "Pasted image");
        }
    }

    /// <summary>
    /// Offers the action to the human and waits. Returns an approval only when the
    /// human allowed it and the request was not cancelled meanwhile; otherwise null.
    /// </summary>
    private async System.Threading.Tasks.Task<AgentToolApproval?> AskConsentAsync(
        AgentToolConsentRequest request,
        CancellationToken cancellationToken)
    {
        // A closed panel throws instead of returning null, so the caller gets an error rather than
        // an apparent refusal.
        if (!_loaded || XamlRoot is null) throw new InvalidOperationException("the agent panel is closed");
        cancellationToken.ThrowIfCancellationRequested();

        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = request.Title;
        dialog.Content = Services.AgentConsentContent.Build(
            request,
            Services.AgentConsentContent.InAppIntro);
        dialog.PrimaryButtonText = request.Action;
        dialog.CloseButtonText = "Don't allow";
        // With Close as the default, pressing Enter refuses the action.
        dialog.DefaultButton = ContentDialogButton.Close;

        // Disposing the registration when the method returns stops a later cancellation from
        // touching a dialog that is already gone.
        using var registration = cancellationToken.Register(() =>
        {
            DispatcherQueue.TryEnqueue(dialog.Hide);
        });

        var result = await dialog.ShowAsync();
        // Cancellation is checked again because it can arrive while the user is pressing the
        // primary button; in that case the result is still null.
        return result == ContentDialogResult.Primary && !cancellationToken.IsCancellationRequested
            ? new AgentToolApproval(request.Id)
            : null;
    }

    private async System.Threading.Tasks.Task<bool> ConfirmAsync(string message)
    {
        // Without a XamlRoot this answers false, so nothing is sent, whereas the consent dialog
        // throws in the same situation.
        if (XamlRoot is null) return false;

        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = "Hold more credits?";
        dialog.Content = message;
        dialog.PrimaryButtonText = "Continue";
        dialog.CloseButtonText = "Don't send";
        dialog.DefaultButton = ContentDialogButton.Close;

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Decodes the image to <paramref name="width"/> by <paramref name="height"/> pixels,
    /// upright and in sRGB.
    /// </summary>
    private static async Task<SoftwareBitmap> DecodePreviewAsync(BitmapDecoder decoder, int width, int height)
    {
        // The widths differ only for a quarter turn. Example: a picture stored as 4000x3000 that
        // shows as 3000x4000, requested at 300x400, is scaled to 400x300 and then turned to
        // 300x400.
        var swapped = decoder.OrientedPixelWidth != decoder.PixelWidth;
        var transform = new BitmapTransform
        {
            // The transform scales before the orientation turns the picture,
            // so a turned picture takes the edges the other way round.
            ScaledWidth = (uint)(swapped ? height : width),
            ScaledHeight = (uint)(swapped ? width : height),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };

        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
    }

    private static async Task<byte[]> EncodeAsync(SoftwareBitmap bitmap, Guid encoderId, double? quality)
    {
        using var stream = new InMemoryRandomAccessStream();
        // Quality is passed as a Single property; null leaves the encoder's own defaults in place.
        var encoder = quality is { } q
            ? await BitmapEncoder.CreateAsync(encoderId, stream, new Windows.Graphics.Imaging.BitmapPropertySet
            {
                { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(q, Windows.Foundation.PropertyType.Single) },
            })
            : await BitmapEncoder.CreateAsync(encoderId, stream);

        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();

        // After the flush, Size is the full encoded length. The seek is needed because writing
        // leaves the position at the end.
        var bytes = new byte[stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }

    private static async Task SetPreviewAsync(Image target, string base64, int decodeWidth = 192)
    {
        try
        {
            // Width is in logical pixels, so the preview follows display scaling; height keeps the
            // aspect ratio.
            var image = new BitmapImage
            {
                DecodePixelType = DecodePixelType.Logical,
                DecodePixelWidth = decodeWidth,
            };

            using var stream = new InMemoryRandomAccessStream();
            // Invalid base64 throws FormatException here, which is caught below and leaves
            // target.Source unchanged.
            await stream.WriteAsync(Convert.FromBase64String(base64).AsBuffer());
            stream.Seek(0);

            await image.SetSourceAsync(stream);
            target.Source = image;
        }
        catch (Exception exception) when (exception is FormatException or COMException
            or ArgumentException)
        {
            // Bytes the service should not have sent, or a file that is not an
            // image: the preview is absent and the rest of the turn stands.
        }
    }
}
