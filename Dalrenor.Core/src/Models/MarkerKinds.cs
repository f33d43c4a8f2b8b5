namespace Dalrenor.Core.Models;

/// <summary>The detector kinds a <see cref="Marker"/> can carry ('shot_cut', 'audio_moment', 'visual_match').</summary>
public static class MarkerKinds
{
    /// <summary>The marker color detected markers of a kind get; null (the default marker color) for any other kind.</summary>
    public static string? DefaultColorFor(string? kind) => kind switch
    {
        "shot_cut" => "blue",
        "audio_moment" => "orange",
        "visual_match" => "violet",
        _ => null,
    };
}
