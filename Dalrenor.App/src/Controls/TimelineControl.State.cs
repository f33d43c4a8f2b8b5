using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Core.Audio;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;

namespace Dalrenor.App.Controls;

/// <summary>
/// The timeline's state: the bound session, the view window, the drag in progress and the
/// caches the lanes draw from.
/// </summary>
public sealed partial class TimelineControl
{
    /// <summary>Side of the square fade tab drawn at a clip's corner.</summary>
    private const double TabSize = 10;

    /// <summary>Data-package property that carries a media entry's ref onto the lanes.</summary>
    internal const string MediaRefDragKey = MediaPanel.MediaLibraryControl.MediaRefDragKey;

    /// <summary>
    /// Cap on the still tiles one pass lays over a clip; the waveform loads and the glide's spin
    /// wait use the same count (peaks per second, spin iterations).
    /// </summary>
    private const int MaxStillTiles = 200;

    /// <summary>Cap on the waveform's drawn columns (one per ~3 px).</summary>
    private const int WaveformColumnsMax = 1024;

    /// <summary>Narrowest clip, in pixels, that gets a waveform state label.</summary>
    private const double WaveformStateMinWidth = 48;

    // Virtual-key codes for GetAsyncKeyState.
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;

    private ProjectSession? _session;
    private string? _boundTimelineId;
    private BeatStore? _beatStore;

    // Playhead, view window and scroll.
    private int _playheadFrame;
    private double _viewLeft;
    private bool _isPlaying;
    private bool _seeking;
    private bool _draggingPlayhead;
    private bool _isZooming;
    private bool _rebuilding;
    private bool _rebuildDeferred;
    private bool _syncingScroll;
    private bool _pinningVerticalScroll;
    private bool _headerSyncQueued;
    private bool _pendingInitialFit;
    private double? _pendingScrollX;
    private double? _pendingRestoreScrollX;
    private double? _expectedHeaderSyncY;
    private double _lastBodyScrollY;
    private double _lastNotifiedViewportWidth;
    private ulong _lastWheelTimestamp;
    private int _scrollCommitVersion;
    private DispatcherQueueTimer? _viewportTimer;
    private DispatcherQueueTimer? _zoomSettleTimer;
    private DispatcherQueueTimer? _redrawTimer;
    private List<UIElement>? _laneBucket;

    // Selection.
    private string? _selectedClipId;
    private TransitionBlockRef? _selectedTransition;
    private bool _transitionSelectionPending;
    private string? _hoverTabClipId;

    // Clip drag and trim.
    private DragKind _dragKind;
    private string? _dragClipId;
    private int _dragFrameDelta;
    private int _dragTrackOffset;
    private int _dragPointerStartFrame;
    private int? _dragNewTrackInsertIndex;
    private ClipType _dragNewTrackType;
    private bool _trimApplying;
    private bool _trimTargetPending;
    private bool _trimVisualApplied;
    private bool _trimRenderHooked;
    private int _trimRequestedDelta;
    private bool _resizeCursor;
    private DispatcherQueueTimer? _probePoll;
    private bool _probeRunning;

    // Blade and marquee.
    private Point? _bladeHoverPoint;
    private double _bladeHoverVerticalOffset;
    private Border? _marquee;
    private bool _marqueeSelecting;
    private Point _marqueeStart;

    // In and out marks on the ruler.
    private MarkDragKind _markDragKind;
    private int? _markDragPreviewFrame;
    private double _markDragGrabOffsetPx;

    // Transitions.
    private TransitionIndex? _transitionIndex;
    private TransitionDrag? _transitionDrag;
    private int _transitionGrabOffset;
    private Border? _transitionReadout;
    private KeyEventHandler? _transitionKeyHandler;

    // Tracks and drop targets.
    private TrackReorderState? _trackReorder;
    private TrackResizeState? _trackResize;
    private Border? _trackReorderIndicator;
    private Border? _newTrackIndicator;
    private Border? _dropNewTrackIndicator;
    private Border? _dropGhost;

    // Filmstrips and waveforms.
    private int _stripGeneration;
    private int _stripInflight;
    private bool _stripPassUsedFallback;
    private bool _preferCachedStrip;
    private int _waveformGeneration;
}
