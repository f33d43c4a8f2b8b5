using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Settings record describing every aspect of the render.
/// </summary>
public record ExportSettings
{
    /// <summary>Output codec.</summary>
    [JsonConverter(typeof(VideoCodecConverter))]
    public VideoCodec Codec { get; init; } = VideoCodec.H264;

    /// <summary>Output resolution.</summary>
    [JsonConverter(typeof(ExportResolutionConverter))]
    public ExportResolution Resolution { get; init; } = ExportResolution.R1080p;

    /// <summary>Output frame rate as a typed exact timebase.</summary>
    public FrameRate FrameRate { get; init; } = 24;

    /// <summary>Audio mode selection.</summary>
    public AudioMode AudioMode { get; init; } = AudioMode.PassThrough;

    /// <summary>Absolute path for the output file.</summary>
    public string OutputPath { get; init; } = string.Empty;

    /// <summary>Video bitrate in Kbps.</summary>
    public int BitrateKbps { get; init; } = 20_000;

    /// <summary>Whether CRF mode is used instead of CBR.</summary>
    public bool UseCrf { get; init; }

    /// <summary>CRF quality value (0-51). Lower = higher quality. Used when UseCrf is true.</summary>
    public int CrfValue { get; init; } = 18;

    /// <summary>Audio codec for encoding.</summary>
    public AudioCodecType AudioCodec { get; init; } = AudioCodecType.Aac;

    /// <summary>Audio bitrate in Kbps.</summary>
    public int AudioBitrateKbps { get; init; } = 320;

}

/// <summary>
/// JSON converter for VideoCodec that serializes to "H.264" and "H.265" for disk compatibility.
/// </summary>
public class VideoCodecConverter : JsonConverter<VideoCodec>
{
    /// <inheritdoc />
    public override VideoCodec Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        // Three legacy spellings map to HevcHdr on read. Write always emits "HEVC 10-bit HDR", so
        // files saved again are normalised.
        return value switch
        {
            "H.264" => VideoCodec.H264,
            "H.265" => VideoCodec.H265,
            "ProRes" => VideoCodec.ProRes,
            "HEVC 10-bit HDR" or "HEVC HDR" or "HDR" => VideoCodec.HevcHdr,
            _ => throw new JsonException($"Unknown codec: {value}"),
        };
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, VideoCodec value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            VideoCodec.H264 => "H.264",
            VideoCodec.H265 => "H.265",
            VideoCodec.ProRes => "ProRes",
            VideoCodec.HevcHdr => "HEVC 10-bit HDR",
            _ => throw new ArgumentOutOfRangeException(nameof(value)),
        });
    }
}

/// <summary>
/// JSON converter for ExportResolution that serializes to "720p", "1080p", "2K", and "4K" for disk compatibility.
/// </summary>
public class ExportResolutionConverter : JsonConverter<ExportResolution>
{
    /// <inheritdoc />
    public override ExportResolution Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        // The on-disk text "2K" maps to R1440p; keep this pairing in step with Write so saved
        // files round-trip.
        return value switch
        {
            "720p" => ExportResolution.R720p,
            "1080p" => ExportResolution.R1080p,
            "2K" => ExportResolution.R1440p,
            "4K" => ExportResolution.R4k,
            "Match Timeline" => ExportResolution.MatchTimeline,
            _ => throw new JsonException($"Unknown resolution: {value}"),
        };
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, ExportResolution value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            ExportResolution.R720p => "720p",
            ExportResolution.R1080p => "1080p",
            ExportResolution.R1440p => "2K",
            ExportResolution.R4k => "4K",
            ExportResolution.MatchTimeline => "Match Timeline",
            _ => throw new ArgumentOutOfRangeException(nameof(value)),
        });
    }
}
