/*
 * Builds a window that shows every public property of Icons as a 16 px icon next to its property
 * name, laid out in a wrapping grid inside a scroll viewer; Requested decides whether this window
 * is opened.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.IO;

namespace Dalrenor.App;

/// <summary>A development window that shows the shared controls on their own, opened instead of the app when
/// DALRENOR_CONTROL_GALLERY=1.</summary>
public sealed class DevControlGallery : Window
{
    /// <summary>
    /// True only when the variable's value is exactly "1".
    /// </summary>
    public static bool Requested => EnvCompat.Get("DALRENOR_CONTROL_GALLERY") == "1";

    public DevControlGallery()
    {
        Title = "Dalrenor control gallery";
        // Every cell is a fixed 160 by 40, so the icons line up in columns that wrap with the
        // window's width.
        var icons = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 160, ItemHeight = 40 };
        foreach (var property in typeof(Icons).GetProperties())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // GetValue(null) reads each property as a static one, and the cast expects each value
            // to be an IconDefinition.
            row.Children.Add(FluentPath.At((IconDefinition)property.GetValue(null)!, 16, AppTheme.Text.PrimaryBrush));
            row.Children.Add(new TextBlock { Text = property.Name, Foreground = AppTheme.Text.SecondaryBrush });
            icons.Children.Add(row);
        }
        Content = new ScrollViewer
        {
            Background = AppTheme.Background.BaseBrush,
            Content = new StackPanel { Padding = new Thickness(24), Spacing = 16, Children = { new TextBlock { Text = "Icons" }, icons } },
        };
    }
}
