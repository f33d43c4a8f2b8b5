/*
 * Lists every command the editor can run: file and app actions, undo, selection, markers and
 * detection, in/out marks, trimming and deleting, linking, adding tracks, text and transitions,
 * tools and edit modes, panel visibility and layouts, zoom, and help. A single value names each
 * action, so menus, shortcuts and buttons can send the same request.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.System;

namespace Dalrenor.App.Views.Editor;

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
    DetectShotCuts,
    DetectAudioMoments,
    FindSimilarFrames,
    ClearDetectedMarkers,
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
    /// <summary>
    /// The three tool commands match EditorToolMode's Select, Trim and Blade. The Set*Mode commands
    /// that follow choose the ripple, overwrite or snap editing mode.
    /// </summary>
    ToolSelect,
    ToolTrim,
    ToolBlade,
    SetRippleMode,
    SetOverwriteMode,
    SetSnapMode,
    /// <summary>
    /// Panel toggles and layout presets act on the docked panels named by EditorShellPanel.
    /// </summary>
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
    Feedback
}
