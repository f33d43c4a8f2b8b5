/*
 * Names the actions a command on a timeline tab can request.
 */
namespace Dalrenor.App.Views.Editor;

public enum TimelineTabAction
{
    Add,
    Activate,
    Rename,
    Duplicate,
    CloseTab,
    CloseOtherTabs,
    Delete,
}
