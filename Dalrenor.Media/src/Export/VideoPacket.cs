/*
 * Records one video packet's presentation time, keyframe flag and optional discard flag.
 */
namespace Dalrenor.Media.Export;

public readonly record struct VideoPacket(double PtsSeconds, bool IsKeyframe, bool IsDiscard = false);
