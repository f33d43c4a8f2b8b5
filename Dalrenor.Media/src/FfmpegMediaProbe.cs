/*
 * Turns ffprobe's JSON for a media file into a MediaProbeResult: whether it has video and audio,
 * its duration, display size, frame rate, the stored size when it differs from the display size,
 * and when audio starts relative to the container. RunFfprobeAsync is shared with the smart-render
 * stream probe. Parse picks the first real video stream and the first audio stream, then derives
 * each value with fallbacks.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Dalrenor.Media;

/// <summary>Probes a media file with ffprobe's JSON output.</summary>
public sealed class FfmpegMediaProbe : IMediaProbe
{
    public async Task<MediaProbeResult> ProbeAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The file's existence is checked before any process is started.
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found.", path);
        var (exitCode, json, errors) = await RunFfprobeAsync(
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"ffprobe exited with code {exitCode}: {errors.Trim()}");
        return Parse(json);
    }

    /// <summary>Runs ffprobe with these arguments: its exit code, its output (JSON) and its error text.</summary>
    internal static async Task<(int ExitCode, string Json, string Errors)> RunFfprobeAsync(
        IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        // Using ArgumentList passes each argument separately, so a path containing spaces needs no
        // quoting.
        var psi = new ProcessStartInfo(FFmpegResolver.GetFFprobePath())
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in arguments)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffprobe.");
        using var kill = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        // Both outputs are read concurrently before waiting for exit, so a full pipe cannot stall
        // ffprobe.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return (process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }

    internal static MediaProbeResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        double formatStart = 0, duration = 0;
        if (root.TryGetProperty("format", out var format))
        {
            formatStart = Number(format, "start_time") ?? 0;
            duration = Number(format, "duration") ?? 0;
        }
        JsonElement? video = null, audio = null;
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                string? type = stream.TryGetProperty("codec_type", out var t) ? t.GetString() : null;
                // Cover art is an attached picture, not a video stream.
                bool attachedPic = stream.TryGetProperty("disposition", out var d)
                    && d.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                // Only the first stream of each type is kept, and cover art never becomes the
                // video stream.
                if (type == "video" && video is null && !attachedPic) video = stream;
                else if (type == "audio" && audio is null) audio = stream;
            }
        }
        // When the container reports no positive duration, the longer of the two chosen streams'
        // durations is used, or 0 when neither has one.
        if (duration <= 0)
            duration = Math.Max(video is { } v ? Number(v, "duration") ?? 0 : 0, audio is { } a ? Number(a, "duration") ?? 0 : 0);

        int? width = null, height = null;
        double? fps = null;
        (int, int)? decoded = null;
        if (video is { } vs && Number(vs, "width") is > 0 and var w && Number(vs, "height") is > 0 and var h)
        {
            int codedW = (int)w, codedH = (int)h;
            // A rotation of ±90 or ±270 degrees swaps width and height, so a 1920×1080 stream
            // rotated by 90 reports 1080×1920.
            if (Math.Abs(Rotation(vs)) % 180 == 90) (codedW, codedH) = (codedH, codedW);
            width = codedW;
            height = codedH;
            // Example: a 1440×1080 stream with sample aspect 4:3 gets a width of round(1440 ×
            // 1.333…) = 1920, and decoded keeps (1440, 1080).
            if (Ratio(vs, "sample_aspect_ratio") is > 0 and var sar && Math.Abs(sar - 1) > 1e-6)
            {
                // ffmpeg outputs the stored pixels; the displayed width carries the sample aspect.
                width = Math.Max(1, (int)Math.Round(codedW * sar));
                decoded = (codedW, codedH);
            }
            // avg_frame_rate is preferred and r_frame_rate is the fallback; a rate given as 0/0 or
            // missing on both leaves fps null.
            fps = Ratio(vs, "avg_frame_rate") is > 0 and var avg ? avg : Ratio(vs, "r_frame_rate") is > 0 and var r ? r : null;
        }
        // Audio start is measured from the container start and never goes below 0; a format start
        // of 1.4 and an audio start of 1.5 give 0.1.
        double audioStart = audio is { } au && Number(au, "start_time") is { } s ? Math.Max(0, s - formatStart) : 0;
        return new MediaProbeResult(video is not null, audio is not null, duration, width, height, fps, decoded, audioStart);
    }

    private static double? Number(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return null;
        // ffprobe gives some numbers as JSON numbers and others as strings, so both forms are
        // accepted.
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        return value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
    }

    private static double? Ratio(JsonElement element, string name)
    {
        string? text = element.TryGetProperty(name, out var value) ? value.GetString() : null;
        // Accepts both "16:9" and "30000/1001" forms; a zero denominator gives null.
        var parts = text?.Split(':', '/');
        if (parts is not { Length: 2 }
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den)
            || den == 0) return null;
        return num / den;
    }

    private static double Rotation(JsonElement stream)
    {
        // A rotate tag wins; otherwise the first side-data entry that has a rotation is used.
        if (stream.TryGetProperty("tags", out var tags) && Number(tags, "rotate") is { } tagged) return tagged;
        if (stream.TryGetProperty("side_data_list", out var sideData))
            foreach (var item in sideData.EnumerateArray())
                if (Number(item, "rotation") is { } rotation) return rotation;
        return 0;
    }
}
