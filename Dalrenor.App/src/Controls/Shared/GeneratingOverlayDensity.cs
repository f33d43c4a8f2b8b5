/*
 * Sizes of places where a generating overlay can appear, from grid tiles to the preview.
 */
namespace Dalrenor.App.Controls.Shared;

public enum GeneratingOverlayDensity
{
    GridTile,
    CompactListThumb,
    TimelineClip,
    Preview
}
