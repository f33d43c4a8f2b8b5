/*
 * Plans and carries out smart rendering of an export. FfmpegStreamProbe runs ffprobe on a source
 * and returns its first video stream's format together with every packet's time and flags.
 * SmartRenderAnalyzer asks it, once per source path, whether each timeline frame could be copied,
 * then groups copyable frames into keyframe-bounded Copy segments and everything else into Encode
 * segments. SmartRenderExecutor walks that plan in order: Encode segments go through a
 * caller-supplied render delegate, Copy segments are cut from their sources with ffmpeg, and the
 * temporary parts are joined with the concat demuxer into the output file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media.Playback;

namespace Dalrenor.Media.Export;

/// <summary>Reads a file's first video stream, its keyframes and its packets with ffprobe.</summary>
public sealed class FfmpegStreamProbe : IVideoStreamProbe
{
    public async Task<VideoStreamInfo> ProbeAsync(string path, CancellationToken cancellationToken = default)
    {
        // Asks only for the first video stream, the container format, and each packet's pts_time
        // and flags, so the JSON holds one stream entry plus the packet list that the keyframe
        // search depends on.
        var (exitCode, json, errors) = await FfmpegMediaProbe.RunFfprobeAsync(
            ["-v", "error", "-select_streams", "v:0", "-print_format", "json", "-show_format",
             "-show_streams", "-show_entries", "packet=pts_time,flags", path],
            cancellationToken).ConfigureAwait(false);
        // A nonzero exit throws with ffprobe's error text; the analyzer catches
        // InvalidOperationException and treats that source as not copyable.
        if (exitCode != 0)
            throw new InvalidOperationException($"ffprobe exited with code {exitCode}: {errors.Trim()}");

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or empty streams array means the file has no video stream for v:0 to select.
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0)
            throw new InvalidOperationException("No video stream.");
        var s = streams[0];
        // Missing or wrongly typed fields read as an empty string or zero instead of throwing, so
        // VideoStreamInfo is still built from whatever ffprobe did report.
        string Text(string name) => s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        int Int(string name) => s.TryGetProperty(name, out var v) && v.TryGetInt32(out int i) ? i : 0;
        // r_frame_rate arrives as "num/den", for example "30000/1001"; anything that is not two
        // positive integers leaves the rate null and passes 0 frames per second.
        var rate = Text("r_frame_rate").Split('/');
        FrameRate? probedRate = rate.Length == 2 && int.TryParse(rate[0], out int num) && int.TryParse(rate[1], out int den) && num > 0 && den > 0
            ? new FrameRate(num, den)
            : null;
        var packets = new List<VideoPacket>();
        if (root.TryGetProperty("packets", out var list))
            foreach (var p in list.EnumerateArray())
                if (p.TryGetProperty("pts_time", out var pts)
                    && double.TryParse(pts.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    string flags = p.TryGetProperty("flags", out var f) ? f.GetString() ?? "" : "";
                    // ffprobe marks keyframe packets with K and discardable packets with D in the
                    // flags text; a packet without flags counts as neither.
                    packets.Add(new VideoPacket(seconds, flags.Contains('K'), flags.Contains('D')));
                }
        // Packets come in the order ffprobe reads them, which need not be presentation order, so
        // they are sorted by pts to give the ascending keyframe times the analyzer's first and
        // last search relies on.
        packets.Sort((a, b) => a.PtsSeconds.CompareTo(b.PtsSeconds));
        // The container name is null when the format section or its format_name is missing.
        string? container = root.TryGetProperty("format", out var format) && format.TryGetProperty("format_name", out var fn) ? fn.GetString() : null;
        // Discardable keyframes are left out of KeyframeSeconds, so they are never used as cut
        // points, but they stay in the full packet list.
        return new VideoStreamInfo(Text("codec_name"), Text("profile"), Int("width"), Int("height"), Text("pix_fmt"),
            probedRate?.FramesPerSecond ?? 0, Text("color_primaries"), Text("color_transfer"), Text("color_space"), Text("color_range"),
            packets.Where(p => p.IsKeyframe && !p.IsDiscard).Select(p => p.PtsSeconds).ToList(), packets, container)
        {
            ProbedRate = probedRate,
        };
    }
}

/// <summary>
/// Finds the spans of an export that can be stream-copied from their source: one plain video clip fills the frame
/// (full size, opaque, untransformed, uncropped, normal blend, no effects, speed 1, no transition, no text over it), and
/// its source stream already is what the export would encode (codec, coded size, frame rate, 8-bit 4:2:0). A copy span
/// runs from a source keyframe to just before a later one, so every cut lands on a keyframe; the rest is encoded.
/// </summary>
public sealed class SmartRenderAnalyzer(IVideoStreamProbe probe, MediaResolver? mediaResolver)
{
    /// <summary>
    /// Probe results per media path, including null for a source that failed to probe, so each path
    /// is probed at most once per analyzer; paths are compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, VideoStreamInfo?> _streams = new(StringComparer.Ordinal);

    public async Task<SmartRenderPlan> AnalyzeAsync(Timeline timeline, VideoCodec codec, int codedWidth, int codedHeight,
        int rangeStartFrame, int rangeFrames, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        // Only H.264 and HEVC exports can take copied spans; any other codec gets a plan with one
        // Encode segment over the whole range.
        string? codecName = codec switch { VideoCodec.H264 => "h264", VideoCodec.H265 => "hevc", _ => null };
        if (codecName is null)
            return SmartRenderPlan.Create([new SmartRenderSegment(SmartRenderSegmentKind.Encode, rangeStartFrame, rangeFrames)],
                rangeFrames, $"{codec} is always encoded", timeline.Rate, rangeStartFrame);

        // Each frame's copy source: (clip id, path, source seconds), or null when it must be encoded.
        var sources = new (string ClipId, string Path, double Seconds)?[rangeFrames];
        // Every frame is resolved first, one after another, because each check may await a probe
        // and add to _streams.
        for (int i = 0; i < rangeFrames; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            sources[i] = await CopySourceAsync(timeline, rangeStartFrame + i, codecName, codedWidth, codedHeight, cancellationToken).ConfigureAwait(false);
        }

        var segments = new List<SmartRenderSegment>();
        // Neighbouring Encode segments merge into one so the executor renders fewer parts, while
        // Copy segments are never merged because each starts at its own keyframe. Counts of zero
        // or less are dropped, which is what happens when a run has no lead or no tail.
        void Add(SmartRenderSegmentKind kind, int start, int count, string? path = null, double seconds = 0)
        {
            if (count <= 0) return;
            if (kind == SmartRenderSegmentKind.Encode && segments.Count > 0 && segments[^1].Kind == kind)
                segments[^1] = segments[^1] with { FrameCount = segments[^1].FrameCount + count };
            else segments.Add(new SmartRenderSegment(kind, start, count, path, seconds));
        }
        // Example: at 25 fps one timeline frame lasts 0.04 source seconds, since copyable clips
        // play at speed 1.
        double frameSeconds = 1.0 / timeline.Rate.FramesPerSecond;
        int index = 0;
        while (index < rangeFrames)
        {
            // Frames with no copy source are added one at a time, and Add folds them into the
            // current Encode segment.
            if (sources[index] is not { } first)
            {
                Add(SmartRenderSegmentKind.Encode, rangeStartFrame + index, 1);
                index++;
                continue;
            }
            // The run of frames reading one clip straight through.
            int end = index + 1;
            while (end < rangeFrames && sources[end] is { } next && next.ClipId == first.ClipId) end++;
            // The entry exists and is not null, because CopySourceAsync returns a source only
            // after storing a probe that matched.
            var keyframes = _streams[first.Path]!.KeyframeSeconds;
            // runEnd is the source time just past the run's last frame; for a 50-frame run
            // starting at 10.0 s at 25 fps it is 12.0 s.
            double runStart = first.Seconds, runEnd = first.Seconds + (end - index) * frameSeconds;
            // The first keyframe inside the run starts the copy; the last keyframe at or before the run's end ends it.
            double? copyStart = keyframes.Where(k => k >= runStart - frameSeconds / 2 && k < runEnd).Select(k => (double?)k).FirstOrDefault();
            // copyEnd has to be a later keyframe; the half-frame tolerance on both bounds absorbs
            // rounding between timeline frame times and pts values. Frames from copyEnd on are
            // encoded.
            double? copyEnd = keyframes.Where(k => copyStart is not null && k > copyStart && k <= runEnd + frameSeconds / 2).Select(k => (double?)k).LastOrDefault();
            if (copyStart is { } cs && copyEnd is { } ce)
            {
                // Example: with keyframes at 10.4 and 11.6 in that run, lead = round(0.4 / 0.04) =
                // 10 encoded frames, copied = round(1.2 / 0.04) = 30 frames copied from 10.4 s,
                // and the remaining 50 − 10 − 30 = 10 frames are encoded.
                int lead = (int)Math.Round((cs - runStart) / frameSeconds);
                int copied = (int)Math.Round((ce - cs) / frameSeconds);
                Add(SmartRenderSegmentKind.Encode, rangeStartFrame + index, lead);
                Add(SmartRenderSegmentKind.Copy, rangeStartFrame + index + lead, copied, first.Path, cs);
                Add(SmartRenderSegmentKind.Encode, rangeStartFrame + index + lead + copied, end - index - lead - copied);
            }
            else
            {
                // With fewer than two usable keyframes in the run, the whole run is encoded.
                Add(SmartRenderSegmentKind.Encode, rangeStartFrame + index, end - index);
            }
            index = end;
        }
        // Only the reason text depends on this; the segments are returned either way.
        bool any = segments.Any(s => s.Kind == SmartRenderSegmentKind.Copy);
        return SmartRenderPlan.Create(segments, rangeFrames, any ? "source spans match the export" : "no source span matches the export",
            timeline.Rate, rangeStartFrame);
    }

    /// <summary>
    /// Returns the frame's clip, path and source time, or null when anything on the frame would
    /// change the picture or when the source stream differs from the export.
    /// </summary>
    private async Task<(string, string, double)?> CopySourceAsync(Timeline timeline, int frame, string codecName, int width, int height,
        CancellationToken cancellationToken)
    {
        var layers = TimelineFrameResolver.Resolve(timeline, frame, mediaResolver);
        // A frame with no layer or with several stacked layers is encoded.
        if (layers.Count != 1) return null;
        var layer = layers[0];
        var t = layer.Transform;
        // The layer's transform has to be the identity: centred at 0.5, width and height 1, no
        // rotation or flip.
        if (layer.MediaType != ClipType.video || layer.MediaPath is null || layer.Opacity < 1 || layer.Effects is { Count: > 0 }
            || !string.IsNullOrEmpty(layer.BlendMode) && !string.Equals(layer.BlendMode, "normal", StringComparison.OrdinalIgnoreCase)
            || layer.Crop is { IsIdentity: false }
            || t.Rotation != 0 || t.FlipHorizontal || t.FlipVertical || t.CenterX != 0.5 || t.CenterY != 0.5 || t.Width != 1 || t.Height != 1)
            return null;
        // Any transition that is active on this frame forces encoding.
        if (timeline.ResolveTransitions(false).Any(tr => tr.IsActiveAt(frame))) return null;
        // Every clip is checked: the layer's own clip must play at speed 1, since copied packets
        // keep their source timing, and any other enabled clip on this frame that has text would
        // draw over the picture.
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
            {
                if (clip.Id == layer.ClipId)
                {
                    if (clip.Speed != 1) return null;
                }
                else if (clip.Enabled && clip.Contains(frame) && !string.IsNullOrEmpty(clip.TextContent)) return null;
            }

        if (!_streams.TryGetValue(layer.MediaPath, out var stream))
        {
            // Probe failures of these two kinds are stored as null, so the source is treated as
            // not copyable without running ffprobe again; other exceptions, cancellation among
            // them, propagate.
            try { stream = await probe.ProbeAsync(layer.MediaPath, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException) { stream = null; }
            _streams[layer.MediaPath] = stream;
        }
        // The source must already have the export's codec name, coded width and height, yuv420p
        // pixels, and a rate that matches the timeline rate.
        if (stream is null || stream.CodecName != codecName || stream.Width != width || stream.Height != height
            || stream.PixelFormat != "yuv420p" || !stream.Matches(timeline.Rate))
            return null;
        return (layer.ClipId, layer.MediaPath, layer.SourceSeconds);
    }
}

/// <summary>
/// Carries out a smart-render plan: encodes the Encode segments through the exporter's own video pass, stream-copies the
/// Copy segments from their sources, and joins the pieces with ffmpeg's concat demuxer without re-encoding.
/// </summary>
public sealed class SmartRenderExecutor
{
    /// <summary>Writes <paramref name="outputPath"/>; returns the frames that had picture content.</summary>
    public async Task<int> ExecuteAsync(SmartRenderPlan plan, string ffmpegPath, string ffprobePath, VideoCodec codec, string outputPath,
        RenderSegmentDelegate renderSegment, Action<int, int>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(renderSegment);
        // A fresh temporary folder holds the parts, and the finally block deletes it whether the
        // run succeeds, fails or is cancelled.
        string folder = Directory.CreateTempSubdirectory("dalrenor_smart_").FullName;
        try
        {
            var c = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            int framesWithContent = 0, done = 0;
            // Each part takes the output's extension, so every part is written in the same
            // container format as the final file.
            string extension = Path.GetExtension(outputPath);
            foreach (var segment in plan.Segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Zero-padded names such as part0000 and part0001 number the parts in plan order.
                string part = Path.Combine(folder, $"part{parts.Count:D4}{extension}");
                if (segment.Kind == SmartRenderSegmentKind.Encode)
                {
                    // The delegate writes this part itself and returns how many of its frames had
                    // picture content; done tells it how many frames came before this segment.
                    framesWithContent += await renderSegment(segment.StartFrame, segment.FrameCount, done, part, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // -ss before -i seeks the input to the keyframe time the analyzer chose,
                    // -frames:v stops after the segment's frame count, and -an leaves audio out of
                    // the part.
                    await RunAsync(ffmpegPath,
                        $"-hide_banner -nostdin -loglevel error -y -ss {segment.SourceStartSeconds.ToString("0.######", c)} -i \"{segment.SourcePath}\" " +
                        $"-map 0:v:0 -frames:v {segment.FrameCount.ToString(c)} -c:v copy -an \"{part}\"", cancellationToken).ConfigureAwait(false);
                    // Copied frames all count as frames with content.
                    framesWithContent += segment.FrameCount;
                }
                parts.Add(part);
                done += segment.FrameCount;
                // Progress moves one whole segment at a time, against the plan's total frame
                // count.
                progress?.Invoke(done, plan.TotalFrames);
            }
            string list = Path.Combine(folder, "parts.txt");
            // Each path is wrapped in single quotes, and any quote inside a path is written as
            // '\'' so the path stays one token in the concat list.
            await File.WriteAllLinesAsync(list, parts.Select(p => $"file '{p.Replace("'", "'\\''")}'"), cancellationToken).ConfigureAwait(false);
            // -safe 0 lets the list hold absolute paths, and -c copy joins the parts without
            // re-encoding them.
            await RunAsync(ffmpegPath,
                $"-hide_banner -nostdin -loglevel error -y -f concat -safe 0 -i \"{list}\" -c copy \"{outputPath}\"", cancellationToken).ConfigureAwait(false);
            return framesWithContent;
        }
        finally
        {
            // A failed delete is ignored, so it cannot replace the result or the exception that
            // ended the run.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task RunAsync(string ffmpegPath, string arguments, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(ffmpegPath, arguments)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start FFmpeg.");
        // Ties the process to the cancellation token for as long as this step runs.
        using var kill = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        // Stdout is drained in the background while stderr is read, so neither pipe fills up and
        // stalls ffmpeg.
        var drain = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, cancellationToken);
        string errors = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await drain.ConfigureAwait(false);
        // A nonzero exit throws with ffmpeg's error text, which ends the whole smart render.
        if (process.ExitCode != 0) throw new InvalidOperationException($"Smart render step failed ({process.ExitCode}): {errors.Trim()}");
    }
}
