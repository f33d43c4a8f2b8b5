namespace Dalrenor.Core.Ui;

/// <summary>
/// Toolbar breakpoints consumed by both Windows and native shell hosts.
/// The contract names what must move or shrink before ItemsControl edges are
/// clipped, rather than leaving width thresholds hard-coded in a frontend.
/// </summary>
public readonly record struct TimelineToolbarMetrics(
    double MaxTabsScrollWidth,
    bool OverflowSecondaryTools,
    bool HideZoomReadout,
    bool CompactZoomSlider,
    bool ShowAllTimelinesButton,
    bool HideZoomControls = false);
