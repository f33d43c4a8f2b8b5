namespace Dalrenor.App.Services;

/// <summary>Active mouse tool for timeline/preview gestures (toolbar, keyboard, menu).</summary>
public enum EditorToolMode
{
    /// <summary>
    /// Select is 0, so an unset tool mode reads as Select.
    /// </summary>
    Select,
    /// <summary>Roll-edit clip edges on the timeline; Select mode in preview viewport.</summary>
    Trim,
    /// <summary>Split clips at the clicked timeline position.</summary>
    Blade,
}
