using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalrenor.App;

public sealed partial class MainPage : Page
{
    public MainPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs after the page's visual tree is loaded; Frame is the frame hosting this page and is
    /// null if the page isn't hosted.
    /// </summary>
    private void Forward_Loaded(object sender, RoutedEventArgs e)
    {
        // Forward the Home UI into the page's frame, which the window hosts.
        if (Frame is not null)
        {
            Frame.Navigate(typeof(Views.HomePage));
        }
    }
}
