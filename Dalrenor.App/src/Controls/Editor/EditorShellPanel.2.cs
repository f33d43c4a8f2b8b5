namespace Dalrenor.App.Controls.Editor;

/// <summary>Which panel is being referenced in a panel command.</summary>
public enum EditorShellPanel
{
    /// <summary>
    /// Preview and Timeline have no toggle member in EditorCommand.
    /// </summary>
    Agent,
    Media,
    Preview,
    Inspector,
    Timeline,
}
