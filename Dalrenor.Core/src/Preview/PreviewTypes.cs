/*
 * Lists two preview monitor kinds, timeline or media asset, and seven transform cursor shapes.
 */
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

