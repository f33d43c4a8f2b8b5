using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

/// <summary>
/// Per-clip Inspector: [Video | Adjust | Audio | Text] top tab bar, dispatching
/// pane visibility on the active <see cref="InspectorClipTab"/>.
/// </summary>
public sealed partial class InspectorControl : UserControl
{
    private bool _aiEditAvailable;
    private ProjectSession _session;
    private string _clipId;
    private string _pairAudioId;
    private string _mediaAssetId;
    private string _mediaAssetPath;
    private bool _mediaAssetRenaming;
    private bool _mediaAssetAddingTag;
    /// <summary>
    /// Set while the panel writes values into its own controls, so change handlers can skip them.
    /// </summary>
    private bool _suppress;
    private bool _projectSettingsSuppress;
    private InspectorClipTab _activeTab;
    private bool _lastInspectedWasText;
    private int _playheadFrame;
    /// <summary>
    /// The property, frame and tick of the last auto-stamped keyframe, null when unset.
    /// </summary>
    private (string Property, int Frame, long TickMs)? _recentAutoStamped;
    private bool _kfDragging;
    private string _kfDragProperty;
    /// <summary>
    /// Start and live offsets stay apart during a drag, so the move is applied once on release.
    /// </summary>
    private int _kfDragFromOffset;
    private int _kfDragLiveOffset;
    /// <summary>
    /// Fixed width reserved for the keyframe lane label; pointer x positions are measured past this
    /// offset.
    /// </summary>
    private const double KfLaneLabelW = 28d;
    private Canvas _wheelPadActive;
    private double _gradeLiftX;
    private double _gradeLiftY;
    private double _gradeGammaX;
    private double _gradeGammaY;
    private double _gradeGainX;
    private double _gradeGainY;
    private TransitionBlockRef? _transitionRef;
    private TransitionDrag _transitionEdit;
}
