using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>Keyframe facts behind the blend and motion properties of a clip.</summary>
public static class BlendMotionCommands
{
    /// <summary>The single-value properties of the clip that are keyframed.</summary>
    public static IReadOnlyList<string> ScalarKeyframePropertiesOf(Clip clip)
    {
        var properties = new List<string>();
        if (clip.OpacityTrack is { IsActive: true }) properties.Add("opacity");
        if (clip.VolumeTrack is { IsActive: true }) properties.Add("volume");
        if (clip.RotationTrack is { IsActive: true }) properties.Add("rotation");
        return properties;
    }
}
