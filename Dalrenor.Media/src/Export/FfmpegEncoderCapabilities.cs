using System.Diagnostics;
using System.Text.RegularExpressions;
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>
/// Probes the loaded FFmpeg executable for encoders/filters before an export runs.
///
/// <para>
/// The available set can change underneath a long-running instance (the user moves an override
/// into or out of the resolved FFmpeg directory), so the cache is keyed by the resolved executable
/// path and recomputed when it changes.
/// </para>
/// </summary>
public static class FfmpegEncoderCapabilities
{
    /// <summary>
    /// The largest output side the hardware encoders are asked to handle. Software encoders still
    /// take the size they are given.
    /// </summary>
    public const int HardwareEncoderMaxSide = 4096;

    static readonly object Gate = new();
    static HashSet<string>? _encoders;
    static HashSet<string>? _filters;
    static string? _ffmpegPath;

    /// <summary>Forget cached results (for tests).</summary>
    public static void ResetCache()
    {
        lock (Gate)
        {
            _encoders = null;
            _filters = null;
            _ffmpegPath = null;
        }
    }

    /// <summary>True when the loaded FFmpeg executable reports the encoder.</summary>
    public static bool IsEncoderAvailable(string encoderName) =>
        GetEncoders().Contains(encoderName);

    /// <summary>True when the loaded FFmpeg executable reports the video filter (for example <c>zscale</c>).</summary>
    public static bool IsFilterAvailable(string filterName) =>
        GetFilters().Contains(filterName);

    /// <summary>Refuses early when HDR needs a filter this FFmpeg build lacks.</summary>
    public static void RequireHdrColorSupport()
    {
        // The conforming path uses zscale for Rec.709 -> BT.2020/PQ. A plain
        // setparams tag is metadata only and would produce a falsely labeled HDR file.
        if (IsFilterAvailable("zscale")) return;
        throw new InvalidOperationException(
            "HEVC 10-bit HDR export needs the 'zscale' filter (FFmpeg built with libzimg), which this "
            + $"build does not provide (ffmpeg={SafeFfmpegPath()}). Install a full FFmpeg build, or export H.264 / H.265 instead.");
    }

    /// <summary>
    /// Picks the FFmpeg encoder name for the desired codec: the first candidate this build
    /// provides, software first unless <paramref name="preferHardware"/> is set.
    /// </summary>
    public static string RequireEncoder(VideoCodec codec, bool preferHardware = false)
    {
        var candidates = preferHardware
            ? EncoderCandidatesHardwareFirst(codec)
            : EncoderCandidates(codec);
        foreach (var candidate in candidates)
        {
            if (IsEncoderAvailable(candidate)) return candidate;
        }

        var ffmpeg = SafeFfmpegPath();
        var listed = string.Join(", ", candidates);
        throw new InvalidOperationException(
            $"Codec '{DisplayName(codec)}' is not available in this FFmpeg build "
            + $"(looked for: {listed}; ffmpeg={ffmpeg}). "
            + "Install a build that includes the encoder, or choose H.264 / H.265.");
    }

    /// <summary>User-facing codec name for validation messages.</summary>
    public static string DisplayName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "H.264",
        VideoCodec.H265 => "H.265",
        VideoCodec.ProRes => "ProRes",
        VideoCodec.HevcHdr => "HEVC 10-bit HDR",
        _ => codec.ToString(),
    };

    /// <summary>Software-first encoder preference, used by automatic selection.</summary>
    public static IReadOnlyList<string> EncoderCandidates(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => new[] { "libx264", "libopenh264", "h264_nvenc", "h264_qsv", "h264_amf" },
        VideoCodec.H265 => new[] { "libx265", "hevc_nvenc", "hevc_qsv", "hevc_amf" },
        VideoCodec.ProRes => new[] { "prores_ks", "prores" },
        VideoCodec.HevcHdr => new[] { "libx265", "hevc_nvenc", "hevc_qsv", "hevc_amf" },
        _ => new[] { "libx264" },
    };

    /// <summary>
    /// True when this output is larger than <see cref="HardwareEncoderMaxSide"/> on either side.
    /// ProRes is exempt.
    /// </summary>
    public static bool ExceedsHardwareEncoderLimit(VideoCodec codec, int width, int height)
    {
        if (codec == VideoCodec.ProRes) return false;
        return width > HardwareEncoderMaxSide || height > HardwareEncoderMaxSide;
    }

    /// <summary>Why a software encode was chosen, for <see cref="ExportJob.EncoderNote"/>.</summary>
    public static string SoftwareEncodeReason(int width, int height) =>
        $"software, hardware stops at {HardwareEncoderMaxSide} px ({width}×{height})";

    /// <summary>Explicit hardware preference ("keep working while exporting"): GPU first, software fallback.</summary>
    public static IReadOnlyList<string> EncoderCandidatesHardwareFirst(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => new[] { "h264_nvenc", "h264_qsv", "h264_amf", "libx264", "libopenh264" },
        VideoCodec.H265 => new[] { "hevc_nvenc", "hevc_qsv", "hevc_amf", "libx265" },
        VideoCodec.ProRes => new[] { "prores_ks", "prores" },
        VideoCodec.HevcHdr => new[] { "hevc_nvenc", "hevc_qsv", "hevc_amf", "libx265" },
        _ => new[] { "h264_nvenc", "libx264" },
    };

    static string SafeFfmpegPath()
    {
        try
        {
            return FFmpegResolver.GetFFmpegPath();
        }
        catch
        {
            return "(unresolved)";
        }
    }

    static HashSet<string> GetEncoders()
    {
        lock (Gate)
        {
            // The path is resolved on every call, so a moved or replaced FFmpeg executable is
            // noticed and probed again.
            var path = SafeFfmpegPath();
            if (_encoders is not null && _ffmpegPath == path)
            {
                return _encoders;
            }

            _ffmpegPath = path;
            var encoders = ProbeEncoders(path);
            // Filters were probed against the previous path, so they are dropped to keep both
            // caches tied to the same executable.
            _filters = null;
            // An empty result is not kept, so a missing executable or failed probe is retried.
            _encoders = encoders.Count > 0 ? encoders : null;
            return encoders;
        }
    }

    static HashSet<string> GetFilters()
    {
        lock (Gate)
        {
            var path = SafeFfmpegPath();
            if (_filters is not null && _ffmpegPath == path)
            {
                return _filters;
            }

            // This mirrors GetEncoders. When the path changes, the encoder set from the old
            // executable is cleared rather than kept under the new path.
            if (_ffmpegPath != path) _encoders = null;
            _ffmpegPath = path;
            // Matches filter rows of two or three flag characters followed by the name and an
            // input->output pad spec. The name is captured.
            var filters = ProbeNames(path, "-hide_banner -filters", @"^\s*[TSC\.]{2,3}\s+(\S+)\s+\S*->\S*");
            _filters = filters.Count > 0 ? filters : null;
            return filters;
        }
    }

    static HashSet<string> ProbeEncoders(string ffmpegPath)
        => ProbeNames(ffmpegPath, "-hide_banner -encoders", @"^\s*[A-Z\.]{6}\s+(\S+)");

    static HashSet<string> ProbeNames(string ffmpegPath, string arguments, string pattern)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // An unresolved or missing executable gives an empty set, so every availability check
        // returns false and RequireEncoder throws its readable message.
        if (string.IsNullOrEmpty(ffmpegPath) || PathIsMissing(ffmpegPath))
        {
            return set;
        }

        try
        {
            using var proc = new Process();
            proc.StartInfo.FileName = ffmpegPath;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;

            if (!proc.Start()) return set;

            // Stdout is read fully before WaitForExit, and stderr is drained too. This way a full
            // pipe cannot block the process before it exits.
            var stdout = proc.StandardOutput.ReadToEnd();
            proc.StandardError.ReadToEnd();
            // The wait gives up after 15 seconds, but whatever was already read is still parsed.
            proc.WaitForExit(15_000);

            // Multiline lets ^ anchor at every line of the listing, not just the start of the
            // text.
            foreach (Match m in Regex.Matches(stdout, pattern, RegexOptions.Multiline))
            {
                if (m.Groups.Count > 1)
                    set.Add(m.Groups[1].Value);
            }
        }
        catch
        {
            // Leave the set empty; callers decide how to fail.
        }

        return set;
    }

    /// <summary>
    /// The "(unresolved)" text is the marker SafeFfmpegPath returns when resolution throws.
    /// </summary>
    static bool PathIsMissing(string p) =>
        p == "(unresolved)" || !File.Exists(p);
}
