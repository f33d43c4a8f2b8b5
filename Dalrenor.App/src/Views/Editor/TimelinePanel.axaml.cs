/*
 * Actions a user can pick on a timeline tab, from adding tabs to deleting one.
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
    Delete
}
