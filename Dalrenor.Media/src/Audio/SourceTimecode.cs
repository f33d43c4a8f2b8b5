/*
 * Finds a file's start timecode by asking ffprobe for timecode tags and frame rates as JSON, then
 * turning the four-field timecode into seconds. A timecode tagged on a stream wins over one on the
 * container. The first video stream's frame rate sets how many frames make a second.
 */
using System.Globalization;
using System.Text.Json;

namespace Dalrenor.Media.Audio;

/// <summary>A source's embedded start timecode, as written (e.g. 01:00:10:12) and in seconds.</summary>
public readonly record struct SourceTimecode(string Text, double Seconds);

/// <summary>Reads a file's start timecode from ffprobe's format and stream tags.</summary>
public static class FfmpegSourceTimecodeReader
{
    /// <summary>The start timecode, or null when the file carries none or it cannot be read.</summary>
    public static async Task<SourceTimecode?> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var (exitCode, json, _) = await FfmpegMediaProbe.RunFfprobeAsync(
            ["-v", "error", "-print_format", "json", "-show_entries",
             "format_tags=timecode:stream_tags=timecode:stream=codec_type,avg_frame_rate,r_frame_rate", path],
            cancellationToken).ConfigureAwait(false);
        // A failed ffprobe run gives null rather than an exception.
        return exitCode == 0 ? Parse(json) : null;
    }

    internal static SourceTimecode? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? text = null;
        double fps = 0;
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                // Only the first stream that carries a timecode tag counts, whatever its codec
                // type.
                if (text is null && Tag(stream) is { } tagged) text = tagged;
                // avg_frame_rate is preferred; r_frame_rate is used when the average is missing,
                // malformed or zero.
                if (fps <= 0 && stream.TryGetProperty("codec_type", out var type) && type.GetString() == "video")
                    fps = Rate(stream, "avg_frame_rate") is > 0 and var avg ? avg : Rate(stream, "r_frame_rate");
            }
        }
        if (root.TryGetProperty("format", out var format) && Tag(format) is { } formatTag) text ??= formatTag;
        if (text is null) return null;

        // HH:MM:SS:FF, or HH:MM:SS;FF for drop-frame; frames count at the nominal (rounded) rate.
        var parts = text.Split(':', ';', '.');
        // NumberStyles.None admits digits only, so a sign, a space, a fifth field or a missing
        // field rejects the whole timecode.
        if (parts.Length != 4 || !parts.All(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _))) return null;
        int[] v = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        // With no usable video rate, 30 is assumed. Worked: 01:00:10:12 at 30000/1001 (29.97,
        // rounded to 30) gives 3600 + 0 + 10 + 12/30 = 3610.4 seconds.
        double nominal = fps > 0 ? Math.Round(fps) : 30;
        double seconds = v[0] * 3600 + v[1] * 60 + v[2] + v[3] / nominal;
        return new SourceTimecode(text, seconds);
    }

    private static string? Tag(JsonElement element) =>
        element.TryGetProperty("tags", out var tags) && tags.TryGetProperty("timecode", out var tc) ? tc.GetString() : null;

    /// <summary>
    /// Reads a "num/den" rational, so 30000/1001 gives 29.97; any other form or a zero denominator
    /// gives 0, which Parse treats as no rate.
    /// </summary>
    private static double Rate(JsonElement stream, string name)
    {
        var parts = stream.TryGetProperty(name, out var value) ? value.GetString()?.Split('/') : null;
        return parts is { Length: 2 }
               && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d != 0
            ? n / d
            : 0;
    }
}
