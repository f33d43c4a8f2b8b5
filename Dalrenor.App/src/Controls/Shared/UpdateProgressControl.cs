/*
 * Builds a compact status panel for an update install: a status label with an optional percent
 * readout, a thin progress bar inside a themed track, and an optional detail line. The constructor
 * assembles this fixed layout once. Apply then rewrites the text, visibility and automation names
 * from each UpdateInstallProgress snapshot. It switches the bar between determinate and
 * indeterminate modes depending on whether a percent is present.
 */
using System.Globalization;
using Dalrenor.App.Theme;
using Dalrenor.Core.Updates;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Dalrenor.App.Controls.Shared;

public sealed class UpdateProgressControl : UserControl
{
    private readonly TextBlock _statusText;
    private readonly TextBlock _percentText;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _detailText;

    public UpdateProgressControl()
    {
        _statusText = new TextBlock
        {
            FontSize = 12,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_statusText, "UpdateInstallStatusLabel");
        // Marks the label as a polite live region, so assistive tools can announce status changes
        // without interrupting the user.
        AutomationProperties.SetLiveSetting(_statusText, AutomationLiveSetting.Polite);

        _percentText = new TextBlock
        {
            FontSize = 12,
            Foreground = AppTheme.Text.SecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_percentText, "UpdateInstallPercentLabel");

        var header = new Grid { ColumnSpacing = 8 };
        // The star column takes the remaining width, so a long status wraps while the percent
        // column sizes to its text.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_statusText, 0);
        Grid.SetColumn(_percentText, 1);
        header.Children.Add(_statusText);
        header.Children.Add(_percentText);

        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            IsIndeterminate = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 6,
            MinHeight = 6,
            CornerRadius = AppTheme.CornerRadius.Xs,
            BorderThickness = new Thickness(0),
            Foreground = AppTheme.Accent.BrandBrush,
            Background = new SolidColorBrush(Colors.Transparent),
        };
        // These local resource entries override the template's theme values, keeping the fill at 6
        // pixels to match the Border track and using the brand brush.
        _progressBar.Resources["ProgressBarTrackHeight"] = 6.0;
        _progressBar.Resources["ProgressBarForeground"] = AppTheme.Accent.BrandBrush;
        AutomationProperties.SetAutomationId(_progressBar, "UpdateInstallProgressBar");
        AutomationProperties.SetName(_progressBar, "Update installation progress");

        // The bar's own background is transparent, so this Border supplies the visible track
        // colour and rounded corners behind it.
        var track = new Border
        {
            Background = AppTheme.Background.ProminentBrush,
            CornerRadius = AppTheme.CornerRadius.Xs,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = _progressBar,
        };

        _detailText = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_detailText, "UpdateInstallDetailLabel");

        var root = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        root.Children.Add(header);
        root.Children.Add(track);
        root.Children.Add(_detailText);

        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Content = root;
    }

    /// <summary>
    /// Each call overwrites every displayed value, so no state carries over from earlier snapshots
    /// except the detail's automation name. A null snapshot throws.
    /// </summary>
    public void Apply(UpdateInstallProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        _statusText.Text = progress.Label;
        AutomationProperties.SetName(_statusText, progress.Label);

        if (progress.Percent is { } percent)
        {
            _progressBar.IsIndeterminate = false;
            // Relies on Fraction having a value whenever Percent does. Fraction 0.425 gives a
            // value of 42.5, and an out-of-range 1.2 is clamped to 100.
            _progressBar.Value = Math.Clamp(progress.Fraction!.Value * 100, 0, 100);
            // The invariant culture keeps the number's formatting the same whatever the user's
            // culture is.
            var percentText = string.Create(
                CultureInfo.InvariantCulture,
                $"{percent}%");
            _percentText.Text = percentText;
            _percentText.Visibility = Visibility.Visible;
            // For example, this gives the accessible name "Downloading 42%", so screen readers
            // hear the amount and not only the label.
            AutomationProperties.SetName(_progressBar, progress.Label + " " + percentText);
        }
        else
        {
            _progressBar.IsIndeterminate = true;
            // Resetting the value and hiding the percent stops a number from an earlier snapshot
            // from lingering while progress is unknown.
            _progressBar.Value = 0;
            _percentText.Text = "";
            _percentText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(_progressBar, progress.Label);
        }

        // Whitespace-only detail counts as absent, and the line is collapsed so it takes no space.
        if (string.IsNullOrWhiteSpace(progress.Detail))
        {
            _detailText.Text = "";
            _detailText.Visibility = Visibility.Collapsed;
        }
        else
        {
            _detailText.Text = progress.Detail;
            _detailText.Visibility = Visibility.Visible;
            AutomationProperties.SetName(_detailText, progress.Detail);
        }
    }
}
