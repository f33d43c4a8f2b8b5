namespace Dalrenor.Core.Preview;

public enum PreviewMonitorKind
{
    Timeline,
    MediaAsset,
}

public enum PreviewTransformCursor
{
    Arrow,
    Move,
    ResizeWestEast,
    ResizeNorthSouth,
    ResizeNorthWestSouthEast,
    ResizeNorthEastSouthWest,
    Rotate,
}

/// <summary>
/// The eight handles run clockwise from the top left corner.
/// </summary>
public enum PreviewTransformHandle
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}

/// <summary>
/// The hit kind picks the drag behaviour and maps to a cursor.
/// </summary>
public enum PreviewTransformHitKind
{
    None,
    Move,
    Resize,
    Rotate,
}
