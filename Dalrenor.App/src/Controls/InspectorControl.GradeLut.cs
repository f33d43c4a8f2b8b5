using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace Dalrenor.App.Controls;

/// <summary>
/// Inspector: the Effects panel for the selected clip.
/// </summary>
public sealed partial class InspectorControl : UserControl
{
    /// <summary>Browse for a .cube / .3dl LUT and commit it as the grade LUT of the selected clips.</summary>
    async void BrowseGradeLut_Click(object sender, RoutedEventArgs e)
    {
        // Ignore clicks while the inspector is repopulating itself, with no session, or with
        // nothing selected.
        if (_suppress || _session is null || _clipIds.Count == 0) return;
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            };
            picker.FileTypeFilter.Add(".cube");
            picker.FileTypeFilter.Add(".3dl");
            // The wildcard lets files with other extensions still be picked; the commit step
            // receives whatever path is chosen.
            picker.FileTypeFilter.Add("*");
            var window = App.MainAppWindow;
            if (window is null) return;
            // A desktop WinUI 3 app must tie the picker to a window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;
            GradeLutPathBox.Text = file.Path;
            // Writing the path box first means the commit step reads the picked path from the box.
            CommitGradeLutSelection();
        }
        catch
        {
        }
    }
}
