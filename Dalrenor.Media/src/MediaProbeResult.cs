namespace Dalrenor.Media;

/// <summary>
/// What ffprobe reports about a media file. Width and Height are the displayed picture size (rotation and
/// sample aspect applied); DecodedSize is set only when ffmpeg's unscaled output differs from it.
/// AudioStartSeconds is where the first audio stream starts relative to the file's start.
/// </summary>
public sealed record MediaProbeResult(
    bool HasVideo,
    bool HasAudio,
    double DurationSeconds,
    int? Width = null,
    int? Height = null,
    double? Fps = null,
    (int Width, int Height)? DecodedSize = null,
    double AudioStartSeconds = 0);
