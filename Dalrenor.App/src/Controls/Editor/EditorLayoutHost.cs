using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.ViewModels;

namespace Dalrenor.App.Controls.Editor;

/// <summary>
/// Parameter object describing the main window's layout elements (grids, rows, columns,
/// panels and splitters) together with the callbacks that the workspace layout code needs.
/// </summary>
public sealed record EditorLayoutHost(
    Microsoft.UI.Dispatching.DispatcherQueue DispatcherQueue,
    EditorShellViewModel Vm,
    Grid RootGrid,
    Grid WorkspaceGrid,
    Grid MainStack,
    Grid UpperGrid,
    ColumnDefinition MainStackCol,
    ColumnDefinition SidePreviewSplitterCol,
    ColumnDefinition SidePreviewCol,
    ColumnDefinition MediaCol,
    ColumnDefinition MediaSplitterCol,
    ColumnDefinition PreviewCol,
    ColumnDefinition InspectorSplitterCol,
    ColumnDefinition InspectorCol,
    RowDefinition UpperRow,
    RowDefinition TimelineSplitterRow,
    RowDefinition TimelineRow,
    Border AgentPanel,
    Border MediaPanel,
    Border PreviewPanel,
    Border InspectorPanel,
    Border TimelinePanel,
    GridResizeThumb AgentSplitter,
    GridResizeThumb MediaSplitter,
    GridResizeThumb InspectorSplitter,
    GridResizeThumb TimelineSplitter,
    GridResizeThumb SidePreviewSplitter,
    Func<double> GetPreviewActualWidth,
    Func<double> GetTimelineLanesHeight,
    Action RebuildTimeline,
    Action SyncZoom,
    Action<bool, bool, bool> SetTitleBarPanelVisibility,
    Action SyncAgentInspectorBanner,
    Action<string> ReportStatus);
