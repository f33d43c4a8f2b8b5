/*
 * Effect states with explicit values; Applied is zero, so it is the enum's default.
 */
namespace Dalrenor.Media.Audio;

public enum TimelineAudioEffectState
{
    Applied = 0,
    Bypassed = 1,
    Unavailable = 2
}
