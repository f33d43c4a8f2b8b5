/*
 * Manages the images queued for the next chat message, plus the panel's close and inspector events
 * and the inspector context banner. The picker, paste and drop each run inside IntakeAsync, which
 * turns any failure into a message on the error bar. Paste and drop go through AddFromDataAsync,
 * files are read one at a time, and every image ends up in AddAsync. AddAsync holds a place in
 * _pendingIntakes while the image is read, so the four-image ceiling counts reads still in flight
 * as well as the _attachments list. Each change to the list is followed by RenderAttachments,
 * which rebuilds the strip and the attach button's state.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent;
using Dalrenor.Generation;
using Windows.Graphics.Imaging;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    // Images still being read. The ceiling check counts these as well as the
    // strip, so two intakes racing each other cannot together overrun it.
    private int _pendingIntakes;

    // Side of the square thumbnail shown for each queued image.
    private const double AttachmentChipSize = 56;

    private int _sendGeneration;
    private bool _chatBusy;
    private int _toolSendId;
    private int _lastToolSendId;
    private bool _syncingHosted;
    private bool _hostedRenderDeferred;
    private DispatcherQueueTimer? _busyDelay;
    private DispatcherQueueTimer? _chatRefresh;
    private int _chatRefreshQueued;
    private bool _loaded;
    private const int BusyOverlayDelayMs = 200;
    private Flyout? _historyFlyout;
    private Guid? _armedDelete;
    private const double BubbleMaxWidth = 320;

    /// <summary>
    /// Raised with empty arguments from the close button; what closing means is left to the
    /// subscriber.
    /// </summary>
    public event EventHandler? CloseRequested;

    public event EventHandler? OpenInspectorRequested;

    // Hands the queued images to a send and empties the strip.
    private List<AgentImageAttachment> TakeAttachments()
    {
        // The copy is taken before Clear, so the returned list still holds the images once the
        // strip is empty.
        var taken = _attachments.ToList();
        _attachments.Clear();
        RenderAttachments();
        return taken;
    }

    // Puts the images of a failed or stopped send back in front of anything
    // queued since, keeping within the per-message ceiling.
    private void RestoreAttachments(IReadOnlyList<AgentImageAttachment>? images)
    {
        // An absent or empty list leaves the strip untouched and skips the rebuild.
        if (images is null || images.Count <= 0)
        {
            return;
        }

        // The restored images go first, and queued images that are also in the restored list are
        // not repeated. For example, restoring A, B and C while D and E are queued gives A, B, C,
        // D, and E is dropped by the four-image ceiling.
        var restored = images
            .Concat(_attachments.Where(a => !images.Contains(a)))
            .Take(ChatImageLimits.MaxPerMessage)
            .ToList();
        _attachments.Clear();
        _attachments.AddRange(restored);
        RenderAttachments();
    }

    private void RenderAttachments()
    {
        // The strip is rebuilt from scratch each time, so a chip's number always matches its
        // current 1-based position.
        AttachmentStrip.Children.Clear();
        for (var i = 0; i < _attachments.Count; i++)
        {
            AttachmentStrip.Children.Add(AttachmentChip(_attachments[i], i + 1));
        }

        // The strip shows only on the chat tab, with chat configured and at least one image
        // queued.
        AttachmentStrip.Visibility = _chatTab && _chat.IsConfigured && _attachments.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        AttachButton.Visibility = _chatTab ? Visibility.Visible : Visibility.Collapsed;
        // Reads in flight count toward the ceiling. With 3 queued and 1 being read, 3 + 1 = 4,
        // which is not below 4, so the button is disabled.
        SetActionEnabled(AttachButton, _chatTab && !Busy && _chat.IsConfigured && _attachments.Count + _pendingIntakes < ChatImageLimits.MaxPerMessage);
        UpdateHostedEstimate();
    }

    private FrameworkElement AttachmentChip(AgentImageAttachment image, int number)
    {
        // An unnamed image is labelled by its position, so the second chip reads "Image 2".
        var label = string.IsNullOrWhiteSpace(image.Name) ? $"Image {number}" : image.Name;

        var thumbnail = new Image
        {
            Stretch = Stretch.UniformToFill,
            Width = AttachmentChipSize,
            Height = AttachmentChipSize,
        };
        AutomationProperties.SetName(thumbnail, $"{label}, {image.Width} by {image.Height}");
        // The load is not awaited, so the chip appears at once and its picture fills in later.
        _ = SetPreviewAsync(thumbnail, image.Base64, 56);

        var remove = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = AppTheme.Padding.Xxs,
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = AppTheme.CornerRadius.Capsule,
            Background = AppTheme.Background.OverlayScrimBrush,
            BorderThickness = new Thickness(0),
            Content = new FluentIcon
            {
                Icon = Icons.Dismiss,
                Width = 14,
                Height = 14,
                Fill = AppTheme.Text.PrimaryBrush,
            },
        };
        AutomationProperties.SetName(remove, "Remove " + label);
        ToolTipService.SetToolTip(remove, "Remove this image");
        // The handler holds the image itself rather than its index, so it still removes the right
        // image after the strip has been rebuilt.
        remove.Click += (_, _) =>
        {
            _attachments.Remove(image);
            RenderAttachments();
            // The clicked button is discarded by the rebuild, so focus goes back to the input box
            // instead of being lost.
            InputBox.Focus(FocusState.Programmatic);
        };

        var chip = new Grid
        {
            Width = AttachmentChipSize,
            Height = AttachmentChipSize,
        };
        chip.Children.Add(new Border
        {
            CornerRadius = AppTheme.CornerRadius.Sm,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            Background = AppTheme.Background.RaisedBrush,
            Child = thumbnail,
        });
        chip.Children.Add(remove);
        ToolTipService.SetToolTip(chip, $"{label} · {image.Width}×{image.Height}");
        return chip;
    }

    // Every intake ends in a visible message rather than a fault on the
    // dispatcher, whatever it ran into.
    private async Task IntakeAsync(Func<Task> intake)
    {
        // The callers are async void handlers. An exception escaping from here would reach the
        // dispatcher, so any failure except running out of memory becomes the generic message.
        try
        {
            await intake();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowAttachmentError("That image could not be read, so it was not attached.");
        }
    }

    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        // CanAttach shows its own error when the ceiling is reached, so the early return needs no
        // message.
        if (!CanAttach())
        {
            return;
        }

        await IntakeAsync(AttachFromDisk);
    }

    private async void InputBox_Paste(object sender, TextControlPasteEventArgs e)
    {
        if (!_chatTab)
        {
            return;
        }

        // Reading the clipboard is a live system call that can race a
        // clipboard being torn away; such a paste is simply ignored.
        Windows.ApplicationModel.DataTransfer.DataPackageView content;
        bool hasBitmap;
        bool hasFiles;
        try
        {
            // The clipboard is read here, before any await.
            content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            hasFiles = content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems);
            // A bitmap that also carries text counts as text and pastes normally into the box.
            hasBitmap = content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)
                && !content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text);
        }
        catch (Exception ex) when (ex is COMException
                                      or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            return;
        }

        // Text pastes normally. Only copied files or a bitmap that comes
        // without a text rendering are taken as attachments.
        if (!hasBitmap && !hasFiles)
        {
            return;
        }

        // From here the paste is ours: nothing lands in the text box.
        e.Handled = true;
        // The ceiling is not checked here. AddFromDataAsync and AddAsync enforce it further down.
        await IntakeAsync(() => AddFromDataAsync(content, hasBitmap, hasFiles));
    }

    // Whether a drag is this control's to accept right now: the chat lane is
    // visible, configured and not busy with a turn.
    private bool TakesDrop(DragEventArgs e) =>
        _chatTab && !Busy && _chat.IsConfigured
        // Text already handled below this one flows into the composer through
        // the box's own handling.
        && !(e.Handled && e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
        // Either files or a bitmap may be attached.
        && (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
            || e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap));

    private void Panel_DragOver(object sender, DragEventArgs e)
    {
        if (!TakesDrop(e))
        {
            return;
        }

        // Accepting Copy leaves the source's data untouched and shows the caption on the drag
        // visual.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Attach to your message";
        e.DragUIOverride.IsGlyphVisible = true;
        // Marked handled so containers further up do not replace this answer.
        e.Handled = true;
    }

    private async void Panel_Drop(object sender, DragEventArgs e)
    {
        if (!TakesDrop(e))
        {
            return;
        }

        e.Handled = true;
        // The deferral keeps the drop's data view usable across the awaits below.
        var deferral = e.GetDeferral();
        try
        {
            // The bitmap and file flags are read from the drop's own data view rather than taken
            // from TakesDrop.
            await IntakeAsync(() => AddFromDataAsync(e.DataView,
                e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap),
                e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)));
        }
        finally
        {
            // Always the last act of the drop — an await that never completes
            // would otherwise leave the source app waiting.
            deferral.Complete();
        }
    }

    // Whether the surface may take another image right now.
    private bool CanAttach()
    {
        // Leaving the chat tab, a running turn or unconfigured chat all refuse without a message.
        if (!_chatTab || Busy || !_chat.IsConfigured)
        {
            return false;
        }

        // Both counts: images still being read hold their place too.
        if (_attachments.Count + _pendingIntakes >= ChatImageLimits.MaxPerMessage)
        {
            ShowAttachmentError("A message can carry up to 4 images. Remove one to add another.");
            return false;
        }

        return true;
    }

    // Paste and drop both funnel through this: copied files win over the
    // image carried beside them, otherwise a plain bitmap becomes one
    // attachment.
    private async Task AddFromDataAsync(Windows.ApplicationModel.DataTransfer.DataPackageView data, bool hasBitmap, bool hasFiles)
    {
        // If only folders were dropped, no StorageFile remains, and a bitmap in the same package
        // is used instead.
        if (hasFiles
            && await data.GetStorageItemsAsync() is { Count: > 0 } files
            && files.OfType<Windows.Storage.StorageFile>().ToArray() is { Length: > 0 } stored)
        {
            await AddFilesAsync(stored);
            return;
        }

        if (hasBitmap)
        {
            var bitmap = await data.GetBitmapAsync();
            // A bitmap has no file name, so it is labelled "Pasted image".
            await AddAsync(await bitmap.OpenReadAsync(), "Pasted image");
        }
    }

    // One file at a time, so each image lands as soon as it is read.
    private async Task AddFilesAsync(IReadOnlyList<Windows.Storage.StorageFile> files)
    {
        foreach (var file in files)
        {
            // The ceiling is checked before every file, and files past it are skipped quietly.
            // With 2 queued and 5 files dropped, the first 2 are read and the other 3 are left.
            if (_attachments.Count + _pendingIntakes >= ChatImageLimits.MaxPerMessage)
            {
                break;
            }

            // Each file is caught on its own, so one unreadable file does not stop the files after
            // it.
            try
            {
                await AddAsync(await file.OpenReadAsync(), file.Name);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                                          or IOException)
            {
                ShowAttachmentError(file.Name + " could not be read, so it was not attached.");
            }
        }
    }

    private async Task AddAsync(Windows.Storage.Streams.IRandomAccessStream stream, string name)
    {
        // The stream is released when the method returns, whichever way it leaves.
        using var owned = stream;
        // The ceiling is checked again because other intakes may have filled the slots during
        // earlier awaits.
        if (_attachments.Count + _pendingIntakes >= ChatImageLimits.MaxPerMessage)
        {
            return;
        }

        // The slot is reserved before the await, so any intake that starts while this read runs
        // already sees it taken.
        _pendingIntakes++;
        AgentImageAttachment? prepared = null;
        try
        {
            prepared = await PrepareAttachmentAsync(stream, name);
        }
        catch (Exception ex) when (ex is COMException
                                      or InvalidOperationException
                                      or ArgumentException
                                      or InvalidDataException)
        {
            // These failures name the file. Any other exception goes up to IntakeAsync's generic
            // message.
            ShowAttachmentError(name + " could not be read as an image, so it was not attached.");
        }
        finally
        {
            // Released the instant the read finishes.
            _pendingIntakes--;
        }

        if (prepared is not null)
        {
            _attachments.Add(prepared);
            // A previous rejection still standing where this image went
            // reads as an unexplained gap.
            ChatErrorBar.IsOpen = false;
        }

        // The strip is rendered even after a failure, so the attach button is re-enabled once the
        // reserved slot is freed.
        RenderAttachments();
    }

    private void ShowAttachmentError(string text)
    {
        // The title and message are overwritten every time, so only the latest rejection is shown.
        ChatErrorBar.Title = "Image not attached";
        ChatErrorBar.Message = text;
        ChatErrorBar.IsOpen = true;
    }

    // Flattens a premultiplied BGRA bitmap onto white so transparency does not
    // turn black in formats without alpha.
    private static SoftwareBitmap OverWhite(SoftwareBitmap bitmap)
    {
        // The buffer holds 4 bytes per pixel, in blue, green, red, alpha order.
        var pixels = new byte[4 * bitmap.PixelWidth * bitmap.PixelHeight];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // With premultiplied colour, compositing over white adds 255 − alpha to each channel.
            // A pixel with alpha 128 and blue 50 gives missing = 127, so its blue becomes 177.
            // Fully opaque pixels skip the work.
            var missing = 255 - pixels[i + 3];
            if (missing != 0)
            {
                // Math.Min keeps the sum within a byte if a channel is larger than its alpha.
                pixels[i] = (byte)Math.Min(255, pixels[i] + missing);
                pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] + missing);
                pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] + missing);
                pixels[i + 3] = 255;
            }
        }

        // Every pixel now has alpha 255, so premultiplied and straight alpha describe the same
        // colours.
        return SoftwareBitmap.CreateCopyFromBuffer(
            pixels.AsBuffer(),
            BitmapPixelFormat.Bgra8,
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            BitmapAlphaMode.Premultiplied);
    }

    private static AgentImageAttachment Finish(byte[] bytes, string mediaType, string name)
    {
        var base64 = Convert.ToBase64String(bytes);
        // Validate returns no value for an image that fails the check, and otherwise returns the
        // width and height as Item1 and Item2.
        if (ChatImageLimits.Validate(mediaType, base64) is not { } size)
        {
            // InvalidDataException is one of the types AddAsync catches, so a failed check
            // produces the message that names the image.
            throw new InvalidDataException("The encoded image did not pass the chat image check.");
        }

        return new AgentImageAttachment
        {
            MediaType = mediaType,
            Base64 = base64,
            Width = size.Item1,
            Height = size.Item2,
            Name = name,
        };
    }

    private void ClosePanel_Click(object sender, RoutedEventArgs e)
    {
        // Raised with empty arguments, just like CloseRequested.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenInspector_Click(object sender, RoutedEventArgs e)
    {
        OpenInspectorRequested?.Invoke(this, EventArgs.Empty);
    }

    public void SetInspectorContext(string title, string subtitle, bool isWarning = false)
    {
        // The named banner element can still be null, and the call is then ignored without effect.
        if (InspectorContextBanner is null)
        {
            return;
        }

        // A blank title hides the banner, and the other fields keep their previous values.
        if (string.IsNullOrWhiteSpace(title))
        {
            InspectorContextBanner.Visibility = Visibility.Collapsed;
            return;
        }

        InspectorContextTitle.Text = title;
        // A null subtitle falls back to a default line.
        InspectorContextSubtitle.Text = subtitle ?? "Properties in Inspector";
        // The warning flag picks the warning icon and brush. Otherwise the info icon and the
        // readable accent brush are used.
        InspectorContextIcon.Icon = isWarning ? Icons.Warning : Icons.Info;
        InspectorContextIcon.Fill = isWarning ? AppTheme.Status.WarningBrush : AppTheme.Accent.ReadableBrush;
        InspectorContextBanner.Visibility = Visibility.Visible;
    }
}
