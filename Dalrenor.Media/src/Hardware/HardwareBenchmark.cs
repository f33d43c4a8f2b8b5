/*
 * Times one short export of a synthetic, single-colour clip through TimelineExporter under a
 * chosen hardware acceleration mode, so runs in different modes can be compared.
 * MeasureEncodeAsync builds a one-track timeline, feeds it from SolidSource, exports to a temp
 * file, and reads the encoder name and encode time back from the exporter. Every outcome, failure
 * included, comes back as an EncodeSample, and the temp file is removed afterwards.
 */
using Dalrenor.Core.Models;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;

namespace Dalrenor.Media.Hardware;

/// <summary>
/// Tiny encode-speed probe: software vs NVENC on the same synthetic clip.
/// </summary>
public static class HardwareBenchmark
{
    /// <summary>
    /// Frame source that returns the same solid image whatever path and time are asked for.
    /// </summary>
    private sealed class SolidSource : IFrameSource
    {
        private readonly VideoFrame frame;

        public SolidSource(VideoFrame frame)
        {
            this.frame = frame;
        }

        public Task<VideoFrame> GetFrameAsync(
            string path,
            double sourceSeconds,
            CancellationToken cancellationToken = default)
        {
            // Each call hands out a fresh copy of the pixel buffer. A caller that writes into a
            // returned frame's Data therefore leaves the stored frame, and every later frame,
            // unchanged.
            byte[] copy = new byte[frame.Data.Length];
            Buffer.BlockCopy(frame.Data, 0, copy, 0, copy.Length);
            return Task.FromResult(new VideoFrame(frame.Width, frame.Height, copy, frame.PixelFormat));
        }
    }

    /// <summary>
    /// Result of one MeasureEncodeAsync run. Error is null on success and holds the exception
    /// message otherwise.
    /// </summary>
    public sealed class EncodeSample
    {
        public required string Encoder { get; init; }

        public required HardwareAccelerationMode Mode { get; init; }

        /// <summary>
        /// Read from the exporter after the run, even after a failure. On error it is whatever the
        /// exporter last recorded.
        /// </summary>
        public required double VideoEncodeMilliseconds { get; init; }

        public required int Frames { get; init; }

        public required int Width { get; init; }

        public required int Height { get; init; }

        public string? Error { get; init; }
    }

    /// <summary>Run one tiny MP4 export and report which encoder ran and its wall time.</summary>
    public static async Task<EncodeSample> MeasureEncodeAsync(
        HardwareAccelerationMode mode,
        VideoCodec codec = VideoCodec.H264,
        int frames = 30,
        int width = 320,
        int height = 240,
        CancellationToken cancellationToken = default)
    {
        // One video track with one clip of frames frames at 30 fps. With the default 30 frames
        // that is one second of video.
        Timeline timeline = new()
        {
            Fps = 30,
            Width = width,
            Height = height,
            Tracks = new List<Track>
            {
                new()
                {
                    Type = ClipType.video,
                    Clips = new List<Clip>
                    {
                        new()
                        {
                            // SolidSource ignores the path, so this reference only has to be
                            // present.
                            MediaRef = "bench",
                            MediaType = ClipType.video,
                            DurationFrames = frames,
                            Effects = new List<Effect>
                            {
                                new()
                                {
                                    Type = "color.exposure",
                                    Params = new Dictionary<string, EffectParam>
                                    {
                                        { "ev", new EffectParam { Value = 0.25 } },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // Four bytes per pixel in rgba order, with each pixel set to 40, 80, 160 and full alpha.
        // The default 320x240 gives 307,200 bytes.
        byte[] solid = new byte[width * height * 4];
        for (int i = 0; i < solid.Length; i += 4)
        {
            solid[i] = 40;
            solid[i + 1] = 80;
            solid[i + 2] = 160;
            solid[i + 3] = 255;
        }

        SolidSource source = new(new VideoFrame(width, height, solid, "rgba"));
        ExportPreset preset = new(
            "bench",
            codec,
            ExportResolution.R720p,
            null,
            false,
            false,
            null,
            ProResProfile.Hq);

        using TimelineExporter exporter = new(
            CompositorFactory.Create(),
            source,
            null,
            null,
            null,
            mode,
            false,
            null);
        // The N format writes the GUID as 32 hex digits without hyphens, which gives each run its
        // own file name.
        string outPath = Path.Combine(
            Path.GetTempPath(),
            $"dalrenor-bench-{Guid.NewGuid():N}.mp4");

        try
        {
            await exporter.ExportAsync(timeline, preset, outPath, cancellationToken).ConfigureAwait(false);
            return new EncodeSample
            {
                Encoder = exporter.LastEncoderName ?? "?",
                Mode = mode,
                VideoEncodeMilliseconds = exporter.LastVideoEncodeMilliseconds,
                Frames = frames,
                Width = width,
                Height = height,
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a sample rather than being rethrown.
            // Callers check Error instead of catching.
            return new EncodeSample
            {
                Encoder = exporter.LastEncoderName ?? "?",
                Mode = mode,
                VideoEncodeMilliseconds = exporter.LastVideoEncodeMilliseconds,
                Frames = frames,
                Width = width,
                Height = height,
                Error = ex.Message,
            };
        }
        finally
        {
            // Leave the temp file off the desk; benchmark output is not part of a project.
            try
            {
                // Delete failures are swallowed so that cleanup never replaces the sample being
                // returned.
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
            }
            catch
            {
            }
        }
    }
}
