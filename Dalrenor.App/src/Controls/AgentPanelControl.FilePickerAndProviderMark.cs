/*
 * Lets a user pick images from disk to attach to the next message, and builds provider marks for
 * the model list. AttachFromDisk opens a multi-select picker, parents it to the main window, and
 * hands the chosen files to AddFilesAsync. AddFilesAsync checks the cap before each file, skips
 * non-images by extension, and feeds each image's stream to AddAsync one at a time.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.Core.Agent;
using Windows.System;

namespace Dalrenor.App.Controls
{
    public sealed partial class AgentPanelControl : UserControl
    {
        /// <summary>
        /// Picks images from disk and attaches them. The extensions are only the picker's
        /// filter list.
        /// </summary>
        private async Task AttachFromDisk()
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            };

            // AddFilesAsync checks the same list again, so a file of another type that comes back
            // from the picker is still skipped.
            foreach (var extension in ImageExtensions) picker.FileTypeFilter.Add(extension);

            // A FileOpenPicker is a window-bound surface: unparented it either fails to show or
            // opens with no owning window.
            if (App.MainAppWindow is { } shell)
                WinRT.Interop.InitializeWithWindow.Initialize(
                    picker, WinRT.Interop.WindowNative.GetWindowHandle(shell));

            var files = await picker.PickMultipleFilesAsync();
            // Cancelling the picker ends here, with nothing attached and no note shown.
            if (files is null || files.Count == 0) return;

            await AddFilesAsync(files);
        }

        /// <summary>
        /// One provider's mark in the model list: its logo, or the sparkle where it has none,
        /// beside its name.
        /// </summary>
        private static Grid BuildProviderMark(ProviderMarkOption option)
        {
            var mark = new Grid
            {
                ColumnDefinitions =
                {
                    new() { Width = GridLength.Auto },
                    new() { Width = new GridLength(1, GridUnitType.Star) },
                },
            };

            mark.Children.Add(new Microsoft.UI.Xaml.Controls.Image
            {
                Source = option.IconSource,
                Visibility = option.ImageVisibility,
            });

            // The image and the sparkle share column 0 and overlap, and the option's two
            // visibilities decide which one shows.
            mark.Children.Add(new FluentIcon
            {
                Icon = Icons.Sparkle,
                Visibility = option.FallbackVisibility,
            });

            // Column 1 is star-sized, so the name takes the width left after the auto-sized mark.
            var label = new TextBlock { Text = option.Label };
            Grid.SetColumn(label, 1);
            mark.Children.Add(label);

            return mark;
        }
    }
}
