using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>
/// FFmpeg picks the muxer from the output path. MP4 cannot hold <c>prores_ks</c> tracks; ProRes → <c>.mov</c>;
/// AV1 prefers <c>.mov</c>; H.265 and H.264 default to <c>.mp4</c>.
/// </summary>
public static class ExportContainer
{
    /// <summary>Preferred extension when following the inspector codec dropdown.</summary>
    public static string RequiredExtension(VideoCodec codec) =>
        codec switch
        {
            VideoCodec.ProRes => ".mov",
            _ => ".mp4",
        };

    /// <summary>Output paths accepted for a codec without file-sanity complaints.</summary>
    public static IReadOnlyList<string> AllowedExtensions(VideoCodec codec) =>
        codec switch
        {
            VideoCodec.ProRes => new[] { ".mov" },
            VideoCodec.H265 => new[] { ".mp4", ".mov", ".mkv" },
            _ => new[] { ".mp4", ".mov", ".mkv" },
        };

    /// <summary>
    /// The match ignores case, so ".MOV" passes; a path with no extension always fails.
    /// </summary>
    public static bool IsSupported(VideoCodec codec, string outputPath)
    {
        string ext = Path.GetExtension(outputPath);
        if (string.IsNullOrEmpty(ext))
        {
            return false;
        }

        foreach (string allowed in AllowedExtensions(codec))
        {
            if (string.Equals(ext, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Replace or append the container extension so it matches <paramref name="codec"/>.</summary>
    public static string CoerceExtension(VideoCodec codec, string? outputPath)
    {
        // Null, empty or whitespace paths are returned unchanged, so callers still get null back
        // for null.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return outputPath!;
        }

        // Paths already in an allowed container keep their extension, so an H.264 ".mkv" is not
        // forced to ".mp4".
        if (!IsSupported(codec, outputPath))
        {
            // ChangeExtension also appends when there is none: "clip" with ProRes becomes
            // "clip.mov".
            return Path.ChangeExtension(outputPath, RequiredExtension(codec));
        }

        return outputPath;
    }

    /// <summary>Fail fast with a human message instead of a generic FFmpeg invalid-data error.</summary>
    public static void EnsureCodecMatchesContainer(VideoCodec codec, string outputPath)
    {
        if (IsSupported(codec, outputPath))
        {
            return;
        }

        // This point is reached only when the extension is missing or not allowed for the codec.
        string ext = Path.GetExtension(outputPath);
        string extPretty = string.IsNullOrEmpty(ext) ? "(no extension)" : ext;
        string allowed = string.Join(" / ", AllowedExtensions(codec));
        throw new InvalidOperationException(
            $"{FfmpegEncoderCapabilities.DisplayName(codec)} cannot be written into a {extPretty} file. " +
            $"Use {allowed} for this codec (suggested: {Path.GetFileName(CoerceExtension(codec, outputPath))}).");
    }
}
