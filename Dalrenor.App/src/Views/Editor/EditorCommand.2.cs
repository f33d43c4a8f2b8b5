/*
 * Enumerates the editor's commands, set apart by blank lines into file and app, editing, marker
 * and trim, linking, insertion, tool, edit-mode, panel and layout, zoom, and help groups.
 */
namespace Dalrenor.App.Views.Editor;

/// <summary>
/// No member has an explicit value, so each one's integer equals its position, and inserting a
/// member renumbers every member after it.
/// </summary>
public enum EditorCommand
{
    Home,
    NewProject,
    NewFolder,
    OpenProject,
    Save,
    SaveAs,
    ImportMedia,
    Export,
    ExportFrame,
    Share,
    RevealProject,
    CloseProject,
    Settings,
    Quit,
    Account,
    InstallUpdate,

    Undo,
    Redo,
    SelectForwardTrack,
    SelectForwardAll,
    SplitAtPlayhead,

    AddMarker,
    MarkIn,
    MarkOut,
    MarkClip,
    ClearInMark,
    ClearOutMark,
    ClearMarks,
    GoToInMark,
    GoToOutMark,
    TrimStartToPlayhead,
    TrimEndToPlayhead,
    DeleteSelection,
    RippleDeleteSelection,
    ToggleClipEnabled,

    LinkSelection,
    UnlinkSelection,
    RestoreLinkedAudio,

    AddVideoTrack,
    AddAudioTrack,
    AddTextAtPlayhead,
    AddDefaultTransition,

    ToolSelect,
    ToolTrim,
    ToolBlade,

    SetRippleMode,
    SetOverwriteMode,
    SetSnapMode,

    ToggleMediaPanel,
    ToggleInspectorPanel,
    ToggleAgentPanel,
    ShowHiddenPanels,
    MaximizeFocusedPanel,
    RestoreLayout,
    LayoutDefault,
    LayoutMedia,
    LayoutVertical,
    LayoutPreview,

    ZoomIn,
    ZoomOut,
    FitTimeline,
    ToggleFullScreen,

    Tutorial,
    Shortcuts,
    McpInstructions,
    CheckUpdates,
    About,
    Feedback,
}
