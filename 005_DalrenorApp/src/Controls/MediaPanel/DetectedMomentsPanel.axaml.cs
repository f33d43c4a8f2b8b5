/*
 * Kinds of automatic detection a moments panel can start on media.
 */
using Dalrenor.Core.Domain;
using Dalrenor.Media.Markers;

namespace Dalrenor.App.Controls.MediaPanel;

internal enum MomentActionKind
{
    ShotCuts,
    AudioMoments,
    VisualMatch
}
