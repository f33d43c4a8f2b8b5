/*
 * Builds a labelled contact sheet of video frames for a time range. Each frame is decoded by its
 * own FFmpeg process, and one more FFmpeg process encodes the sheet as PNG. RenderAsync probes the
 * file and clamps the range, and Candidates spreads target times over it. GrabAsync then decodes
 * each target at one shared content size, with a semaphore bounding the work. SelectDistinct drops
 * near-duplicate frames by comparing 8x8 luma grids, and EvenlyDownsample caps the count. Compose
 * lays the tiles out with timestamp labels, and the sheet is re-encoded at smaller tile sizes
 * until the PNG fits MaxPngBytes.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalrenor.Media.Inspection;

/// <summary>Sprite-sheet storyboard thumbnails.</summary>
public static partial class StoryboardRenderer
{
    public const int DefaultTileWidth = 160;
    public const int DefaultTileHeight = 90;
    /// <summary>
    /// With MaxTiles at 36, this caps a sheet at 6 rows as well as 6 columns.
    /// </summary>
    public const int MaxColumns = 6;
    public const int MaxTiles = 36;

    /// <summary>Sprite-sheet candidate count; tiles are selected for diversity afterwards.</summary>
    public const int CandidateTarget = 120;

    /// <summary>Mean absolute luma difference (0–255) that promotes a grab to a tile; frames at or
    /// below this from the last promoted tile are dropped as near-duplicates.</summary>
    public const float PromoteDiff = 12f;

    /// <summary>
    /// PNG payload ceiling. A composed sheet over this is recomposed at the next smaller tile size;
    /// the smallest size ships regardless.
    /// </summary>
    public const int MaxPngBytes = 1 << 20;

    /// <summary>Largest accepted sheet side.</summary>
    public const int MaxSide = 4096;

    /// <summary>
    /// Side of the luma grid, so each grid has 64 cells.
    /// </summary>
    private const int LumaCells = 8;

    /// <summary>Tile dimensions in shipping order, large to small.</summary>
    private static readonly (int Width, int Height)[] TileSizes =
    [
        (DefaultTileWidth, DefaultTileHeight), (128, 72), (112, 63), (96, 54), (80, 45), (64, 36)
    ];

    /// <summary>
    /// Returns the PNG, the kept tile times, the grid shape, the tile size used and the candidate
    /// count. It throws on a missing path or file, a file with no video stream, or when no frame
    /// could be decoded.
    /// </summary>
    public static async Task<Storyboard> RenderAsync(
        string mediaPath, double startSeconds, double? endSeconds, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(mediaPath)) throw new ArgumentException("Path is required.", nameof(mediaPath));
        if (!File.Exists(mediaPath)) throw new FileNotFoundException("Media file not found.", mediaPath);

        var probe = await new FfmpegMediaProbe().ProbeAsync(mediaPath, cancellationToken).ConfigureAwait(false);
        if (!probe.HasVideo) throw new InvalidOperationException("No video stream available.");

        // A probed duration of zero or less counts as unknown, so no clamping to it happens, and a
        // missing end falls back to start.
        double? duration = probe.DurationSeconds > 0 ? probe.DurationSeconds : null;
        var start = Math.Max(0, startSeconds);
        // Example: start 10 with no end on a 60 s clip gives end 60; with no end and no duration,
        // the range collapses to the single point start.
        var end = endSeconds ?? duration ?? start;
        if (duration is { } clipDuration)
        {
            start = Math.Min(start, clipDuration);
            end = Math.Min(end, clipDuration);
        }
        // Guarantees end >= start, so Candidates never sees a negative span.
        end = Math.Max(start, end);

        var (candidates, tolerance) = Candidates(start, end);
        // All grabs are decoded once at the size that fits the default tile box. Example:
        // 1920x1080 gives 160x90, and 640x480 gives 120x90. Compose downsizes from this when a
        // smaller tile size is tried.
        var (contentWidth, contentHeight) = Fit(probe.Width, probe.Height, DefaultTileWidth, DefaultTileHeight);

        // Each result is stored at its candidate's slot, so time order survives out-of-order
        // completion; failed slots stay null and SelectDistinct skips them.
        var grabs = new Grab[candidates.Count];
        string? firstError = null;

        // Half the processors, kept between 2 and 8: 4 cores give 2 concurrent FFmpeg processes,
        // 32 cores give 8.
        var concurrency = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
        using var gate = new SemaphoreSlim(concurrency);
        var tasks = candidates.Select(async (target, index) =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The seek window is the candidate ± tolerance, cut back to the requested range.
                var earliest = Math.Max(start, target - tolerance);
                var latest = Math.Min(end, target + tolerance);
                var grab = await GrabAsync(
                    mediaPath, target, earliest, latest, contentWidth, contentHeight, cancellationToken).ConfigureAwait(false);
                if (grab.Pixels is null)
                {
                    // Only the first failure message is kept for the final error; later failures
                    // do not overwrite it.
                    Interlocked.CompareExchange(ref firstError, grab.Error, null);
                    return;
                }
                grabs[index] = grab;
            }
            finally
            {
                gate.Release();
            }
        }).ToList();
        await Task.WhenAll(tasks).ConfigureAwait(false);

        var tiles = SelectDistinct(grabs, start, end, contentWidth, contentHeight);
        if (tiles.Count == 0)
            throw new InvalidOperationException("Could not decode frames for overview." +
                (firstError is null ? "" : " " + firstError));
        tiles = EvenlyDownsample(tiles, MaxTiles);

        // Sizes are tried from largest to smallest; the smallest returns even when its PNG is over
        // the ceiling.
        foreach (var (tileWidth, tileHeight) in TileSizes)
        {
            var sheet = Compose(tiles, contentWidth, contentHeight, tileWidth, tileHeight);
            var png = await EncodePngAsync(sheet.Rgb, sheet.Width, sheet.Height, cancellationToken).ConfigureAwait(false);
            // Only widths are compared, which works because every width in TileSizes is distinct.
            if (png.Length > MaxPngBytes && tileWidth != TileSizes[^1].Width)
                continue;
            return new Storyboard(
                png,
                tiles.Select(static t => t.Seconds).ToList(),
                sheet.Columns,
                sheet.Rows,
                tileWidth,
                tileHeight,
                candidates.Count);
        }
        // Reached only if TileSizes were empty, since the last size always returns.
        throw new InvalidOperationException("Overview could not be composed.");
    }

    /// <summary>
    /// Target timestamps spread evenly across the range, plus half a target interval of seek
    /// tolerance on either side.
    /// </summary>
    internal static (List<double> Targets, double Tolerance) Candidates(double start, double end)
    {
        // The span is kept at least 1 ms and the target spacing at least 1 s. Example: 0–600 gives
        // spacing 5 and 120 targets at 2.5, 7.5 … 597.5, with tolerance 2.5. A 0–30 range gives
        // spacing 1 and 30 targets.
        var span = Math.Max(end - start, 1d / 1000);
        var target = Math.Max(1d, span / CandidateTarget);
        var candidates = new List<double>();
        // Each target is start + (i + 0.5) × spacing, the midpoint of its slot.
        for (var i = 0; start + target / 2 + i * target < end; i++)
            candidates.Add(start + target / 2 + i * target);
        // Ranges shorter than half a spacing get one target at their midpoint. Example: 0–0.4
        // gives 0.2, and start = end = 5 gives 5.
        if (candidates.Count == 0) candidates.Add(start + Math.Max(0, end - start) / 2);
        return (candidates, target / 2);
    }

    /// <summary>Largest size of the source aspect that fits the bounding box.</summary>
    internal static (int Width, int Height) Fit(int? sourceWidth, int? sourceHeight, int tileWidth, int tileHeight)
    {
        // A missing or non-positive source dimension falls back to the full box.
        if (sourceWidth is not > 0 || sourceHeight is not > 0) return (tileWidth, tileHeight);
        var aspect = (double)sourceWidth.Value / sourceHeight.Value;
        // Wider sources fill the width and narrower ones fill the height; the other side is
        // rounded and clamped to 1..box.
        return aspect >= (double)tileWidth / tileHeight
            ? (tileWidth, Math.Clamp((int)Math.Round(tileWidth / aspect), 1, tileHeight))
            : (Math.Clamp((int)Math.Round(tileHeight * aspect), 1, tileWidth), tileHeight);
    }

    internal sealed record Grab(double Seconds, byte[]? Pixels, string? Error);

    /// <summary>
    /// The distinct grabs in time order: each is compared with the last one kept, so a held still
    /// frame appears once.
    /// </summary>
    internal static List<Tile> SelectDistinct(IReadOnlyList<Grab> grabs, double start, double end, int width, int height)
    {
        var tiles = new List<Tile>();
        float[]? previous = null;
        foreach (var grab in grabs)
        {
            var rgb = grab?.Pixels;
            // Skips failed slots and grabs more than 1 ms outside the range, since decoded times
            // come from FFmpeg and not from the target.
            if (rgb is null || grab!.Seconds < start - 0.001 || grab.Seconds > end + 0.001) continue;
            // Drops grabs that are not strictly later than the last tile, such as two candidates
            // that snapped to the same keyframe.
            if (tiles.Count > 0 && grab.Seconds <= tiles[^1].Seconds) continue; // not after the last tile
            var luma = LumaGrid(rgb, width, height);
            // Compared with the last kept tile, not the previous grab, so slow gradual change adds
            // up and is promoted once it passes PromoteDiff.
            if (previous is not null && MeanDiff(luma, previous) <= PromoteDiff) continue;
            previous = luma;
            // The 1 ms slack allowed above is clamped away, so tile times lie within the range.
            tiles.Add(new Tile(Math.Clamp(grab.Seconds, start, end), rgb));
        }
        return tiles;
    }

    /// <summary>
    /// Returns the same list when it is within max. Otherwise it picks floor(i × count / max): for
    /// 50 items and max 36, the indices run 0, 1, 2, 4 … 48, so the first item is kept and the last
    /// may not be.
    /// </summary>
    internal static List<T> EvenlyDownsample<T>(List<T> items, int max)
    {
        if (items.Count <= max) return items;
        var step = (double)items.Count / max;
        return Enumerable.Range(0, max).Select(i => items[(int)(i * step)]).ToList();
    }

    /// <summary>A tile's 8x8 luma means — 64 numbers, enough to tell two extractions apart.</summary>
    internal static float[] LumaGrid(byte[] rgb, int width, int height)
    {
        var grid = new float[LumaCells * LumaCells];
        for (var cy = 0; cy < LumaCells; cy++)
        {
            // Integer-divided cell bounds, widened to at least one row or column for images
            // smaller than the grid. Example: height 90 gives rows 0–10 for cell 0 and rows 11–21
            // for cell 1.
            var y0 = cy * height / LumaCells;
            var y1 = Math.Max(y0 + 1, (cy + 1) * height / LumaCells);
            for (var cx = 0; cx < LumaCells; cx++)
            {
                var x0 = cx * width / LumaCells;
                var x1 = Math.Max(x0 + 1, (cx + 1) * width / LumaCells);
                double sum = 0;
                var count = 0;
                for (var y = y0; y < Math.Min(y1, height); y++)
                    for (var x = x0; x < Math.Min(x1, width); x++)
                    {
                        var offset = (y * width + x) * 3;
                        // Rec. 601 luma weights over packed RGB with 3 bytes per pixel.
                        sum += rgb[offset] * 0.299 + rgb[offset + 1] * 0.587 + rgb[offset + 2] * 0.114;
                        count++;
                    }
                grid[cy * LumaCells + cx] = count == 0 ? 0 : (float)(sum / count);
            }
        }
        return grid;
    }

    /// <summary>
    /// Mean absolute difference per cell, in 0–255; both arrays are LumaGrid outputs of equal
    /// length.
    /// </summary>
    internal static float MeanDiff(float[] a, float[] b)
    {
        float total = 0;
        for (var i = 0; i < a.Length; i++) total += Math.Abs(a[i] - b[i]);
        return total / a.Length;
    }

    internal sealed record Tile(double Seconds, byte[] Rgb);

    internal sealed record Sheet(byte[] Rgb, int Width, int Height, int Columns, int Rows);

    internal static Sheet Compose(
        IReadOnlyList<Tile> tiles, int contentWidth, int contentHeight, int tileWidth, int tileHeight)
    {
        // Up to 6 columns, with rows rounded up. Example: 14 tiles give 6×3, and the unused cells
        // stay black because the new array is zeroed.
        var columns = Math.Min(MaxColumns, tiles.Count);
        var rows = (tiles.Count + columns - 1) / columns;
        var sheetWidth = columns * tileWidth;
        var sheetHeight = rows * tileHeight;
        // checked makes an oversized sheet throw OverflowException instead of wrapping to a wrong
        // length.
        var rgb = new byte[checked(sheetWidth * sheetHeight * 3)];

        // At the default tile size the content already fits. Otherwise it is refit: 120x90 content
        // in a 64x36 tile becomes 48x36.
        var (innerWidth, innerHeight) = tileWidth == DefaultTileWidth && tileHeight == DefaultTileHeight
            ? (contentWidth, contentHeight)
            : Fit(contentWidth, contentHeight, tileWidth, tileHeight);

        for (var index = 0; index < tiles.Count; index++)
        {
            var left = index % columns * tileWidth;
            var top = index / columns * tileHeight;
            var raw = innerWidth == contentWidth && innerHeight == contentHeight
                ? tiles[index].Rgb
                : Downscale(tiles[index].Rgb, contentWidth, contentHeight, innerWidth, innerHeight);
            // Content is centred in its tile; the letterbox margins keep the zeroed black.
            var contentLeft = left + (tileWidth - innerWidth) / 2;
            var contentTop = top + (tileHeight - innerHeight) / 2;
            for (var y = 0; y < innerHeight; y++)
                Buffer.BlockCopy(
                    raw, y * innerWidth * 3,
                    rgb, ((contentTop + y) * sheetWidth + contentLeft) * 3,
                    innerWidth * 3);
            // The label is drawn after the pixels are copied, so it lies on top of them.
            TimestampLabel.Draw(
                rgb, sheetWidth, sheetHeight, left, top, tileWidth, TimestampLabel.Format(tiles[index].Seconds));
        }
        return new Sheet(rgb, sheetWidth, sheetHeight, columns, rows);
    }

    /// <summary>Same-ratio box downscale, so composition never stretches.</summary>
    internal static byte[] Downscale(byte[] rgb, int width, int height, int toWidth, int toHeight)
    {
        // Each output pixel averages its source box with rounding (+count/2), and the aspect
        // matches because Fit chose the target size.
        var output = new byte[toWidth * toHeight * 3];
        for (var y = 0; y < toHeight; y++)
        {
            var y0 = y * height / toHeight;
            var y1 = Math.Max(y0 + 1, (y + 1) * height / toHeight);
            for (var x = 0; x < toWidth; x++)
            {
                var x0 = x * width / toWidth;
                var x1 = Math.Max(x0 + 1, (x + 1) * width / toWidth);
                int r = 0, g = 0, b = 0, count = 0;
                for (var sy = y0; sy < Math.Min(y1, height); sy++)
                    for (var sx = x0; sx < Math.Min(x1, width); sx++)
                    {
                        var offset = (sy * width + sx) * 3;
                        r += rgb[offset];
                        g += rgb[offset + 1];
                        b += rgb[offset + 2];
                        count++;
                    }
                var target = (y * toWidth + x) * 3;
                if (count > 0)
                {
                    output[target] = (byte)((r + count / 2) / count);
                    output[target + 1] = (byte)((g + count / 2) / count);
                    output[target + 2] = (byte)((b + count / 2) / count);
                }
            }
        }
        return output;
    }

    /// <summary>One tile: a keyframe grab if it lands within tolerance, otherwise an accurate grab.</summary>
    private static async Task<Grab> GrabAsync(
        string path, double target, double earliest, double latest, int width, int height,
        CancellationToken cancellationToken)
    {
        // Coarse pass decodes keyframes only.
        var coarse = await DecodeOneAsync(
            path, target, keyframeOnly: true, width, height, cancellationToken).ConfigureAwait(false);
        // A keyframe grab is accepted when its decoded time lies in the window, with 1 µs slack
        // for rounding. Otherwise, or on failure, a second, accurate decode runs at the target.
        if (coarse.Pixels is not null
            && coarse.Seconds >= earliest - 0.000001
            && coarse.Seconds <= latest + 0.000001)
            return coarse;

        // Accurate pass decodes the frame at the target.
        return await DecodeOneAsync(
            path, target, keyframeOnly: false, width, height, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<Grab> DecodeOneAsync(
        string path, double target, bool keyframeOnly, int width, int height, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = FFmpegResolver.GetFFmpegPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var arguments = psi.ArgumentList;
        // Log level info is needed so the showinfo filter's lines, which carry pts_time, reach
        // stderr.
        foreach (var value in new[] { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "info" })
            arguments.Add(value);
        // Keyframe mode decodes only keyframes and lets the input seek land on the keyframe before
        // the target.
        if (keyframeOnly)
            foreach (var value in new[] { "-threads", "1", "-skip_frame", "nokey", "-noaccurate_seek" })
                arguments.Add(value);

        // When an input seek is emitted, its text goes before -i and is parsed again below to
        // rebuild the absolute time.
        var emitInputSeek = FfmpegPlaybackDecoder.ShouldEmitInputSeek(target, out var seekText);
        if (emitInputSeek)
        {
            arguments.Add("-ss");
            arguments.Add(seekText);
        }
        arguments.Add("-i");
        arguments.Add(path);
        // One frame from the first video stream is scaled to the content size with area filtering
        // and output as raw RGBA on stdout.
        foreach (var value in new[]
        {
            "-map", "0:v:0", "-frames:v", "1",
            "-vf", $"showinfo,scale={width}:{height}:flags=area,setsar=1,format=rgba",
            "-fps_mode", "passthrough", "-f", "rawvideo", "pipe:1"
        })
            arguments.Add(value);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start FFmpeg for the overview.");
        using var cancelRegistration = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        using var rawOutput = new MemoryStream();
        // Stdout and stderr are drained together while waiting for exit, so neither pipe fills and
        // stalls the process.
        var copyFrameTask = process.StandardOutput.BaseStream.CopyToAsync(rawOutput, cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await copyFrameTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        var byteCount = width * height * 4;
        // Output shorter than one RGBA frame means nothing was decoded, for example a seek past
        // the last frame.
        if (process.ExitCode != 0 || rawOutput.Length < byteCount)
        {
            var reason = process.ExitCode != 0
                ? $"FFmpeg exited {process.ExitCode}: {LastLine(stderr)}" : "no frame at that time";
            return new Grab(target, null, reason);
        }

        // With an input seek, pts_time is measured from the seek point, hence inputSeconds is
        // added. With no match the offset is 0 and the grab time equals the seek time.
        var position = ShowInfoTime().Match(stderr);
        var seconds = position.Success
            && double.TryParse(position.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var inner)
            && double.IsFinite(inner)
                ? inner
                : 0;
        var inputSeconds = emitInputSeek
            ? double.Parse(seekText!, CultureInfo.InvariantCulture)
            : 0;
        // GetBuffer may be longer than the data, but OverBlack reads only pixelCount × 4 bytes,
        // the first frame.
        return new Grab(inputSeconds + seconds, OverBlack(rawOutput.GetBuffer(), width * height), null);
    }

    /// <summary>RGBA8 → RGB8 composited over black.</summary>
    private static byte[] OverBlack(byte[] rgba, int pixelCount)
    {
        var rgb = new byte[pixelCount * 3];
        for (int source = 0, dest = 0; source < pixelCount * 4; source += 4, dest += 3)
        {
            var alpha = rgba[source + 3];
            // Opaque pixels are copied as is. Others are scaled by alpha with rounding: red 200 at
            // alpha 128 gives (25600 + 127) / 255 = 100.
            if (alpha == 255)
            {
                rgb[dest] = rgba[source];
                rgb[dest + 1] = rgba[source + 1];
                rgb[dest + 2] = rgba[source + 2];
            }
            else
            {
                rgb[dest] = (byte)((rgba[source] * alpha + 127) / 255);
                rgb[dest + 1] = (byte)((rgba[source + 1] * alpha + 127) / 255);
                rgb[dest + 2] = (byte)((rgba[source + 2] * alpha + 127) / 255);
            }
        }
        return rgb;
    }

    private static string LastLine(string stderr)
    {
        // Takes the last non-empty trimmed stderr line, cut to 200 characters for error messages;
        // empty stderr gives "".
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var last = lines.Length == 0 ? "" : lines[^1];
        return last.Length > 200 ? last[..200] : last;
    }

    private static async Task<byte[]> EncodePngAsync(byte[] rgb, int width, int height, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = FFmpegResolver.GetFFmpegPath(),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Reads one raw rgb24 frame of the given size from stdin and writes a single PNG to
        // stdout.
        foreach (var argument in new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-f", "rawvideo", "-pix_fmt", "rgb24", "-s", $"{width}x{height}", "-i", "pipe:0",
            "-frames:v", "1", "-c:v", "png", "-pred", "mixed", "-f", "image2pipe", "pipe:1"
        })
            psi.ArgumentList.Add(argument);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start FFmpeg for PNG encoding.");
        using var cancelRegistration = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        using var pngOutput = new MemoryStream();
        // Output reading starts before the input is written, so FFmpeg's stdout cannot fill and
        // block while the frame is still being sent.
        var stdoutTask = process.StandardOutput.BaseStream.CopyToAsync(pngOutput, cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardInput.BaseStream.WriteAsync(rgb, cancellationToken).ConfigureAwait(false);
        // Closing stdin signals the end of input; without it FFmpeg would keep waiting for more
        // frames.
        process.StandardInput.Close();
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        if (process.ExitCode != 0 || pngOutput.Length == 0)
            throw new InvalidOperationException($"FFmpeg PNG encode failed (exit {process.ExitCode}): {LastLine(stderr)}");
        return pngOutput.ToArray();
    }

    /// <summary>
    /// Captures the number after pts_time:, allowing a sign and an exponent; Match returns the
    /// first occurrence in stderr.
    /// </summary>
    [GeneratedRegex(@"pts_time:\s*(-?[0-9.]+(?:[eE][-+]?[0-9]+)?)")]
    private static partial Regex ShowInfoTime();
}
