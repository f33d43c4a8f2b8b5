/*
 * Identifies the editor's five docked panels by their role.
 */
namespace Dalrenor.App.Controls.Editor;

public enum EditorShellPanel
{
    Agent,
    Media,
    Preview,
    Inspector,
    Timeline
}
