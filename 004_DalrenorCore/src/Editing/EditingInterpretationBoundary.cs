namespace Dalrenor.Core.Editing;

/// <summary>
/// Shared command set that lets key handling route undo and redo.
/// </summary>
public enum EditorHistoryCommand
{
    None,
    Undo,
    Redo,
}

/// <summary>
/// Says which kind of focused surface gets a key press, so undo can go to text editing or to the
/// timeline.
/// </summary>
public enum EditorKeySurface
{
    None,
    NoTextUndo,
    CommittedField,
    PendingField,
    FreeText,
}

public enum FadeEdge
{
    In,
    Out,
}

public enum LayoutFit
{
    Fill,
    Fit,
}

/// <summary>
/// Pip variants name the corner where the inset picture sits.
/// </summary>
public enum LayoutKind
{
    Full,
    SideBySide,
    TopBottom,
    PipBottomRight,
    PipBottomLeft,
    PipTopRight,
    PipTopLeft,
    Grid2x2,
    MainSidebar,
    ThreeUp,
}

public enum TimelineWheelAction
{
    VerticalScroll,
    Zoom,
    HorizontalPan,
}

public enum TransitionBlockKind
{
    FadeIn,
    FadeOut,
    Cut,
}
