/*
 * Handles the media panel's file actions: picking files to import, relinking a manifest entry to
 * another file, and editing tags on one or more entries. Each action reads the active session from
 * AppSession and returns early when none is open. Relinking and tagging run an edit command on the
 * session; on failure they show its error text, and on success they raise SessionMutated and post
 * a status line. A static helper measures an image's average brightness by decoding it at 16×16.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>Library rows, filters, query sheets, and shared UI for import / relink / preview.</summary>
public sealed partial class MediaLibraryControl : UserControl, IEditorPanelSurface
{
    private async void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        if (AppSession.Current.Session is null)
        {
            return;
        }

        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.VideosLibrary
            };
            foreach (var extension in MediaImportService.SupportedExtensions)
            {
                picker.FileTypeFilter.Add(extension);
            }

            // Desktop WinUI pickers must be bound to the owning window's handle before they are
            // shown.
            InitializeWithWindow.Initialize(picker, MainWindowHandle());
            var files = await picker.PickMultipleFilesAsync();
            // A cancelled picker yields no files, so nothing is imported and no status is posted.
            if (files is null || files.Count == 0)
            {
                return;
            }

            await ImportPathsAsync(files.Select(f => f.Path).ToList(), true);
        }
        catch (Exception ex)
        {
            // Any exception from the picker or the import lands here and is shown both as a status
            // line and as an error dialog.
            ReportStatus("Link failed: " + ex.Message);
            ShowMediaError("Link failed", ex.Message + " Check the file path and try again.");
        }
    }

    /// <summary>
    /// Averages the Rec. 601 luma of the image downscaled to 16×16 (256 pixels), so the cost stays
    /// small for large images; the result ranges from 0 to 255.
    /// </summary>
    static async Task<double> ComputeAverageLuminanceAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = new BitmapTransform
        {
            ScaledWidth = 16,
            ScaledHeight = 16,
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Rgba8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = pixelData.DetachPixelData();

        double sum = 0;
        var count = pixels.Length / 4;
        // Rgba8 gives four bytes per pixel, and alpha is ignored. A white pixel (255, 255, 255)
        // weighs 0.299 + 0.587 + 0.114 = 1.0 × 255 = 255.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            sum += 0.299 * pixels[i] + 0.587 * pixels[i + 1] + 0.114 * pixels[i + 2];
        }

        // Guards against division by zero when the decoder returns no bytes.
        return count == 0 ? 0 : sum / count;
    }

    async Task<bool> TryRelinkMediaReferenceAsync(string mediaRef, string displayName)
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return false;

        var entry = session.Manifest.Entries.FirstOrDefault(e => e.MediaRef == mediaRef);
        // Offline entries go to the dedicated relink dialog, and its result is returned instead of
        // opening the picker.
        if (entry is not null && Dalrenor.Core.Ui.MediaLibraryQuery.IsEntryOffline(session, entry, out _, out _))
        {
            return await OpenRelinkOfflineMediaDialogAsync(mediaRef);
        }

        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.VideosLibrary
        };
        foreach (var extension in MediaImportService.SupportedExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }

        InitializeWithWindow.Initialize(picker, MainWindowHandle());
        var file = await picker.PickSingleFileAsync();
        if (file is null)
            return false;

        // Probing needs the entry's clip type, so a reference missing from the manifest is
        // relinked without fresh metadata.
        MediaManifestEntry? probed = null;
        if (entry is not null)
        {
            var clipType = entry.Type;
            var targetPath = file.Path;
            // The probe runs on a worker thread. ConfigureAwait(true) resumes on the UI thread,
            // which the later status and event calls rely on.
            probed = await Task.Run(() => MediaImportService.ProbeFile(clipType, targetPath)).ConfigureAwait(true);
        }

        // With no probe result, a null callback is passed and the entry's stored metadata stays as
        // it was. Otherwise the callback copies the probed size, duration and metadata and sets
        // the path supplied by the command.
        var edit = EditCommands.RelinkMediaEntry(session, mediaRef, file.Path, false, probed is null ? null : (manifestEntry, absolutePath) =>
        {
            manifestEntry.MetadataJson = probed.MetadataJson;
            manifestEntry.Width = probed.Width;
            manifestEntry.Height = probed.Height;
            manifestEntry.DurationMs = probed.DurationMs;
            manifestEntry.FileSize = probed.FileSize;
            manifestEntry.EffectivePath = absolutePath;
        });

        if (!edit.Ok)
        {
            ReportStatus(edit.Error ?? "Relink failed");
            return false;
        }

        // Runs only after the edit succeeds, so a failed relink leaves caches and listeners
        // untouched.
        InvalidateRelinkedCaches([mediaRef]);
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Relinked · {displayName} → {file.Name}");
        return true;
    }

    async Task EditTagsDialogAsync(IReadOnlyList<string> mediaIds)
    {
        var session = AppSession.Current.Session;
        if (session is null || mediaIds.Count == 0)
            return;

        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = mediaIds.Count == 1 ? "Edit tags" : $"Add tags to {mediaIds.Count} items";
        dialog.PrimaryButtonText = "Save";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;

        // A single item is prefilled with its current tags. For several items the box starts
        // empty, because the text is treated as tags to add.
        List<string> current = mediaIds.Count == 1
            ? session.Manifest.Entries.FirstOrDefault(e => e.MediaRef == mediaIds[0])?.Tags ?? new List<string>()
            : new List<string>();
        var box = new TextBox
        {
            Header = mediaIds.Count == 1 ? "Tags (comma-separated)" : "Tags to add (comma-separated)",
            Text = string.Join(", ", current),
            PlaceholderText = "e.g. b-roll, interview, selects",
            Width = 340
        };
        dialog.Content = box;

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Splits on commas or semicolons, trims, and drops empty parts: "a, ;b ," gives ["a",
        // "b"]. Duplicates are not removed here.
        var tags = (box.Text ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // One item goes to SetMediaTags with the full edited list; several go to AddMediaTags with
        // the same tags for each.
        var edit = mediaIds.Count == 1
            ? MediaLibraryCommands.SetMediaTags(session, mediaIds[0], tags)
            : MediaLibraryCommands.AddMediaTags(session, mediaIds, tags);

        if (!edit.Ok)
        {
            ReportStatus(edit.Error ?? "Could not update tags");
            return;
        }

        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus("Updated tags");
    }
}
