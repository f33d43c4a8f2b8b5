/*
 * Panels receive a session through BindSession and reload through RefreshFromSession. They follow
 * the playhead frame, report when a gesture is in progress and commit pending edits on
 * FlushPendingEdits.
 */
namespace Dalrenor.App.Views.Editor;

/// <summary>
/// Common lifecycle for editor panels that need a typed <c>ProjectSession</c> reference.
/// </summary>
public interface IEditorPanelSurface
{
    void BindSession(Core.Session.ProjectSession session);
    void RefreshFromSession();
    void SetPlayheadFrame(int frame);
    bool IsLiveGestureActive { get; }

    void FlushPendingEdits();
}
