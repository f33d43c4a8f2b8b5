/*
 * Draws a two-channel level meter by resizing and recoloring the MeterLeft and MeterRight
 * elements. Sample pulls levels through a TimelineAudioLevelSampler into UpdateLevels, while
 * unloading or binding a null session resets both bars to zero.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Theme;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls.TimelineChrome;

/// <summary>
/// Stereo passive playhead meter contained in the timeline strip.
/// Peak levels are supplied externally; no device capture/analysis here.
/// </summary>
public sealed partial class AudioLevelMeterControl : UserControl, IEditorPanelSurface
{
    /// <inheritdoc />
    public bool IsLiveGestureActive => false;

    public AudioLevelMeterControl()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => UpdateLevels(0f, 0f);

    public void BindSession(ProjectSession? session)
    {
        if (session is null)
            UpdateLevels(0f, 0f);
    }

    public void RefreshFromSession()
    {
    }

    public void SetPlayheadFrame(int frame)
    {
    }

    /// <inheritdoc />
    public void FlushPendingEdits()
    {
    }

    /// <summary>Read live peak bridge levels for the playhead and update the meters.</summary>
    public void Sample(TimelineAudioLevelSampler sampler, int playheadFrame, bool isPlaying, bool force = false)
    {
        // The sampler returns (0, 0) unless a session is open and the transport is playing or
        // force is set.
        var (left, right) = sampler.ReadLevels(playheadFrame, isPlaying, force);
        UpdateLevels(left, right);
    }

    public void UpdateLevels(float left, float right)
    {
        // Usable height is the parent's ActualHeight (80 if there is no FrameworkElement parent),
        // floored at 24, minus 4; e.g. 100 gives 96 and 10 gives 20.
        var meterHeight = Math.Max(24.0, (MeterLeft.Parent as FrameworkElement)?.ActualHeight ?? 80) - 4;

        // Clamping keeps out-of-range input inside the bar, so 1.4 fills it fully and -0.2 gives
        // zero height.
        MeterLeft.Height = Math.Clamp(left, 0f, 1f) * meterHeight;
        MeterRight.Height = Math.Clamp(right, 0f, 1f) * meterHeight;

        // Color uses the unclamped level, so exactly 0.9 still shows the warning color.
        MeterLeft.Fill = left > 0.9 ? AppTheme.Status.ErrorBrush :
                         left > 0.7 ? AppTheme.Status.WarningBrush :
                         AppTheme.Status.SuccessBrush;

        MeterRight.Fill = right > 0.9 ? AppTheme.Status.ErrorBrush :
                          right > 0.7 ? AppTheme.Status.WarningBrush :
                          AppTheme.Status.SuccessBrush;
    }
}
