/*
 * Kinds of automatic detection a moments panel can start on media.
 */

namespace Dalrenor.App.Controls.MediaPanel;

internal enum MomentActionKind
{
    ShotCuts,
    AudioMoments,
    VisualMatch
}
