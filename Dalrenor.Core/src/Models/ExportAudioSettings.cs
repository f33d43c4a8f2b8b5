/*
 * Holds the audio part of an export configuration as an immutable record, with JSON names fixed by
 * attributes and defaults of AAC, 256 kbps, 48000 Hz stereo and the limiter on. Validate checks
 * the fields in a fixed order and throws ArgumentException at the first rule broken. The MOV rule
 * for 24-bit PCM applies only when a destination path is passed.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed record ExportAudioSettings
{
    /// <summary>
    /// Inclusive LUFS bounds that Validate applies to TargetLufs; a null target skips that check.
    /// </summary>
    public const double MinTarget = -70.0;
    public const double MaxTarget = -5.0;

    [JsonPropertyName("codec")]
    public string Codec { get; init; } = "aac";

    [JsonPropertyName("bitrateKbps")]
    public int BitrateKbps { get; init; } = 256;

    [JsonPropertyName("sampleRate")]
    public int SampleRate { get; init; } = 48000;

    [JsonPropertyName("channels")]
    public int Channels { get; init; } = 2;

    [JsonPropertyName("limiter")]
    public bool Limiter { get; init; } = true;

    [JsonPropertyName("targetLufs")]
    public double? TargetLufs { get; init; }

    public void Validate(string? outputPath = null)
    {
        if (Codec is not ("aac" or "pcm_s24le"))
            throw new ArgumentException("Audio codec must be aac or pcm_s24le.");
        if (Codec == "pcm_s24le"
            && outputPath is not null
            && !outputPath.EndsWith(".mov", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("24-bit PCM audio requires a MOV destination.");
        if (BitrateKbps is not (128 or 192 or 256 or 320))
            throw new ArgumentException("AAC bitrate must be 128, 192, 256 or 320 kbps.");
        if (Codec == "aac" && Channels == 1 && BitrateKbps == 320)
            throw new ArgumentException(
                "320 kbps AAC requires stereo at these sample rates. Choose up to 256 kbps for mono.");
        if (SampleRate is not (44100 or 48000) || Channels is < 1 or > 2)
            throw new ArgumentException("Choose 44100 or 48000 Hz and one or two channels.");
        // IsFinite is needed because NaN fails both comparisons and would pass. For example, -14
        // passes and -4 fails for being above -5.
        if (TargetLufs is { } target
            && (!double.IsFinite(target) || target is < MinTarget or > MaxTarget))
            throw new ArgumentException(
                $"Loudness target must be between {MinTarget} and {MaxTarget} LUFS.");
    }
}
