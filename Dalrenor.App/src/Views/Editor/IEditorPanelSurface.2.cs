namespace Dalrenor.App.Views.Editor;

public interface IEditorPanelSurface
{
    void BindSession(Dalrenor.Core.Session.ProjectSession session);
    /// <summary>
    /// SetPlayheadFrame handles playhead moves that change nothing, so rebuilding from the session
    /// belongs here.
    /// </summary>
    void RefreshFromSession();

    /// <summary>Playhead moved without a project mutation (scrubbing). Panels may adjust time cursors or viewports without rebuilding state.</summary>
    void SetPlayheadFrame(int frame);

    /// <summary>True while a trim/slide that feeds the Inspector is in flight: the session is deliberately not dirtying from it yet (one
    /// undo step / MCP mutation for the whole gesture — see <c>EditorController.BeginTrimGesture</c>), so the Inspector "Applied:" preview
    /// must <i>overlay</i> the gesture's live values rather than read <c>Session.Current.Trim</c>, which still holds the last committed value.</summary>
    bool IsLiveGestureActive { get; }

    void FlushPendingEdits();
}
