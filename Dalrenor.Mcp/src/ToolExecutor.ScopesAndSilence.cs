/*
 * Measures color scopes and handles the silence-removal tool. MeasureScopesResolve picks a
 * timeline clip or a raw media entry and yields a file path, a source time in seconds, any clip
 * effects and a clip-relative frame. MeasureScopes decodes that frame, grades it when effects are
 * present and measures it. ScopeReadout turns the report into a rounded dictionary.
 * RemoveSilenceTool converts millisecond arguments into validated detection options before
 * delegating to RemoveSilence.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Audio;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Resolves what the scopes tools should read: a video/image clip on the active
    /// timeline (its grade applies), or a raw media file.
    /// </summary>
    private static string MeasureScopesResolve(
        ProjectSession session,
        string? clipId,
        string? mediaRef,
        int? atFrame,
        out string path,
        out double sourceSeconds,
        out IReadOnlyList<Effect>? effects,
        out int clipRelativeFrame)
    {
        string label;
        // The active timeline's frame rate converts frames to seconds in both branches, including
        // the raw-media branch where no clip is involved.
        Timeline timeline = session.ActiveTimeline;

        Clip? clip = null;
        int frame = 0;
        MediaManifestEntry media;
        if (clipId is not null)
        {
            // Searches every track and takes the first clip whose Id matches; a missing id throws
            // rather than falling back to media lookup.
            clip = timeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == clipId)
                ?? throw new InvalidOperationException("Clip not found: " + clipId);
            // Image clips carry a graded frame too.
            if (clip.MediaType != ClipType.video && clip.MediaType != ClipType.image)
            {
                throw new InvalidOperationException(
                    $"inspect_color needs a video/image clip; {clipId} is {clip.MediaType}.");
            }

            media = session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef)
                ?? throw new InvalidOperationException("Media not found for clip " + clipId + ".");
            // Default to the clip's middle: a clip's first frame is often a
            // transition or an empty lead-in, which measured nothing useful.
            frame = Math.Clamp(
                atFrame ?? (clip.StartFrame + (clip.DurationFrames / 2)),
                clip.StartFrame,
                Math.Max(clip.StartFrame, clip.EndFrame - 1));
            // Speed is floored at 0.0001 so a zero or negative speed cannot collapse or reverse
            // the source offset.
            double speed = Math.Max(clip.Speed, 0.0001);
            // For example, with TrimStartFrame 10, StartFrame 100, frame 150, speed 2 and 25 fps,
            // this gives (10 + 50 × 2) / 25 = 4.4 seconds into the source.
            sourceSeconds = (clip.TrimStartFrame + ((frame - clip.StartFrame) * speed))
                / timeline.Rate.FramesPerSecond;
            label = $"clip {clipId} (graded) at frame {frame}";
        }
        else
        {
            media = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
                ?? throw new InvalidOperationException("Media not found: " + mediaRef);
            // Image media always reads at time 0; other media use atFrame as a timeline frame,
            // with a missing value meaning 0 and negative results clamped to 0.
            sourceSeconds = media.Type == ClipType.image
                ? 0
                : Math.Max(0, (atFrame ?? 0) / timeline.Rate.FramesPerSecond);
            label = $"media {mediaRef} (ungraded) at {sourceSeconds:F2}s";
        }

        // Both branches converge here, so a clip whose media cannot be found on disk fails the
        // same way as a raw media reference.
        string? resolved = ResolveAssetPath(session, media);
        if (resolved is null || !File.Exists(resolved))
        {
            throw new InvalidOperationException("Media is offline; cannot measure color.");
        }

        path = resolved;
        // A clip without effects yields null rather than an empty list, which lets MeasureScopes
        // skip the renderer; ToList hands back a separate list from the clip's own.
        effects = clip?.Effects is { Count: > 0 } ? clip.Effects.ToList() : null;
        // Effects receive the clip-relative frame. It is taken from the same clamped frame that
        // was measured, including the middle-frame default when no atFrame is given.
        clipRelativeFrame = clip is null ? 0 : frame - clip.StartFrame;
        return label;
    }

    /// <summary>
    /// Blocks on the asynchronous frame decode, so callers get a synchronous result.
    /// </summary>
    private static Dalrenor.Media.ColorScopeReport MeasureScopes(ScopeSubject subject)
    {
        // Preview-scale analysis frame: the measures are proportions and means,
        // so decoding at full timeline resolution is wasted work.
        using Dalrenor.Media.VideoFrame raw =
            new Dalrenor.Media.FfmpegFrameSource().GetFrameAsync(subject.Path, subject.SourceSeconds).GetAwaiter().GetResult();
        // Graded measurement: when the clip carries effects, run them through the
        // CPU effects renderer first so the read-back describes the graded picture.
        Dalrenor.Media.VideoFrame frameView = subject.Effects is { Count: > 0 }
            ? new Dalrenor.Media.Effects.CpuEffectsRenderer().Apply(raw, subject.Effects, subject.ClipRelativeFrame)
            : raw;
        try
        {
            // The second argument is passed through unchanged to the measurement routine.
            return Dalrenor.Media.ColorScopes.Measure(frameView, 256);
        }
        finally
        {
            // The raw frame is disposed by its using declaration; only a separate graded frame
            // from the renderer needs disposing here, and skipping this check would dispose raw
            // twice when no effects ran.
            if (!ReferenceEquals(frameView, raw))
            {
                frameView.Dispose();
            }
        }
    }

    /// <summary>
    /// Clip and colorful fractions are scaled to percentages before rounding, so a ClipLow of
    /// 0.012345 reports clipLowPct as 1.235; histogram bins keep five decimals.
    /// </summary>
    private static Dictionary<string, object?> ScopeReadout(Dalrenor.Media.ColorScopeReport r)
    {
        static double[] Rgb(Dalrenor.Media.RgbTriple t) => [Math.Round(t.R, 4), Math.Round(t.G, 4), Math.Round(t.B, 4)];

        return new Dictionary<string, object?>
        {
            ["status"] = "success",
            ["luma"] = new Dictionary<string, object?>
            {
                ["black"] = Round4(r.LumaBlack),
                ["white"] = Round4(r.LumaWhite),
                ["mean"] = Round4(r.LumaMean),
                ["clipLowPct"] = Round3(r.ClipLow * 100),
                ["clipHighPct"] = Round3(r.ClipHigh * 100),
                ["histogram16"] = r.LumaHistogram.Select(v => Math.Round(v, 5)).ToArray(),
            },
            ["rgb"] = new Dictionary<string, object?>
            {
                ["mean"] = Rgb(r.MeanRgb),
                ["black"] = Rgb(r.BlackRgb),
                ["white"] = Rgb(r.WhiteRgb),
            },
            ["zones"] = new Dictionary<string, object?>
            {
                ["shadows"] = Rgb(r.ShadowRgb),
                ["mids"] = Rgb(r.MidRgb),
                ["highs"] = Rgb(r.HighRgb),
            },
            ["balance"] = new Dictionary<string, object?>
            {
                ["warmCool"] = Round4(r.WarmCoolBias),
                ["greenMagenta"] = Round4(r.GreenMagentaBias),
            },
            ["saturation"] = Round4(r.SaturationMean),
            ["colorfulPct"] = Round3(r.ColorfulPct * 100),
            ["hueHistogram12"] = r.HueHistogram.Select(v => Math.Round(v, 5)).ToArray(),
        };
    }

    private static double Round3(double v) => Math.Round(v, 3);

    private static double Round4(double v) => Math.Round(v, 4);

    /// <summary>
    /// Millisecond arguments become seconds, so a minPauseMs of 250 gives MinimumPauseSeconds 0.25;
    /// omitted values fall back to the detector's defaults.
    /// </summary>
    private static object? RemoveSilenceTool(JsonObject args)
    {
        double? minPauseMs = OptionalDouble(args, "minPauseMs", "minPauseMs");
        double? paddingMs = OptionalDouble(args, "paddingMs", "paddingMs");
        double? thresholdDb = OptionalDouble(args, "thresholdDb", "thresholdDb");
        int? trackIndex = ReadOptionalInt(args["trackIndex"], "trackIndex");
        bool dryRun = OptionalBool(args, "dryRun", "dryRun") ?? false;

        var options = new Dalrenor.Media.Audio.SilenceDetectionOptions
        {
            MinimumPauseSeconds = minPauseMs is { } p ? p / 1000 : SilenceDetectionOptions.DefaultMinimumPauseSeconds,
            SpeechPaddingSeconds = paddingMs is { } d ? d / 1000 : SilenceDetectionOptions.DefaultSpeechPaddingSeconds,
            ThresholdDb = thresholdDb ?? SilenceDetector.DefaultThresholdDb,
        };
        // Range errors from Validate are rethrown as InvalidOperationException prefixed with the
        // tool name, matching the exception type the scope helpers use for bad input.
        try
        {
            options.Validate();
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new InvalidOperationException("remove_silence: " + ex.Message);
        }

        // dryRun defaults to false, so omitting it performs the removal.
        return RemoveSilence(options, trackIndex, dryRun);
    }
}
