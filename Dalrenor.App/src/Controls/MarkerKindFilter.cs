/*
 * Marker kinds that a marker list can be filtered to, with All to show every kind.
 */

namespace Dalrenor.App.Controls;

internal enum MarkerKindFilter
{
    All,
    Manual,
    ShotCut,
    AudioMoment,
    VisualMatch
}
