using System.Globalization;
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>
/// Builds the two ffmpeg command lines behind an export: the video pass (raw RGBA frames
/// in, encoded video out) and the audio mux. Pure string construction, so the colour
/// tagging — HLG on the HDR HEVC codec, BT.709 everywhere else — is unit-testable without
/// running ffmpeg.
/// </summary>
public static class ExportEncodeArguments
{
    /// <summary>
    /// Nominal peak luminance (cd/m²) the HDR filter chain linearises against (zscale
    /// <c>npl</c>) before converting the picture to BT.2020 + HLG.
    /// </summary>
    public const int HdrNominalPeakLuminance = 1000;

    /// <summary>An even, at-least-2×2 picture size (yuv420p subsampling); see <see cref="ExportOutputSize.EvenSize"/>.</summary>
    public static (int Width, int Height) EvenSize(int width, int height) => ExportOutputSize.EvenSize(width, height);

    /// <summary>The output size an export of this timeline + preset produces; see <see cref="ExportOutputSize.Resolve"/>.</summary>
    public static (int Width, int Height) ResolveOutputSize(Timeline timeline, ExportPreset preset) =>
        ExportOutputSize.Resolve(timeline, preset);

    /// <summary>
    /// The sensible default video bitrate for an output size + codec: a per-megapixel
    /// rule of thumb, so 1080p ≈ 12 Mbps for H.264; SDR HEVC takes two thirds of that,
    /// ProRes is intraframe and takes about seven times H.264.
    /// </summary>
    public static double DefaultBitrateMbps(int width, int height, VideoCodec codec)
    {
        double megapixels = (double)width * height / 1_000_000;
        return codec switch
        {
            VideoCodec.H265 => megapixels * 4,
            VideoCodec.ProRes => megapixels * 40,
            _ => megapixels * 6, // H.264 and HDR HEVC
        };
    }

    /// <summary>
    /// The factor a <i>derived</i> bitrate is multiplied by to give the <c>maxrate</c>
    /// ceiling of the video pass (the <c>bufsize</c> window is twice that ceiling).
    /// An explicitly-named bitrate is honoured as-is.
    /// </summary>
    public static double QualityCeilingMultiplier(ExportQuality quality) => quality switch
    {
        ExportQuality.Standard => 1.5,
        ExportQuality.High => 2,
        ExportQuality.Maximum => 3,
        _ => 1.5,
    };

    /// <summary>
    /// The video pass: stdin is exactly <c>width × height × 4</c> bytes of <c>rgba</c>
    /// per frame at <see cref="FrameRate.Expression"/> fps. The pixel format, preset,
    /// rate control, profile, GOP, colour tags and container tag follow the codec and the
    /// encoder family (NVENC, AMF, Quick Sync, x264/x265, OpenH264). An output rate that
    /// differs from the timeline's retimes through an <c>fps</c> filter; a coded frame
    /// larger than the picture pads it, centred, in black.
    /// </summary>
    public static string BuildVideoPassArguments(
        string encoder,
        int width,
        int height,
        FrameRate fps,
        VideoCodec codec,
        double bitrateMbps,
        ExportQuality quality,
        bool explicitBitrate,
        bool writeFaststart,
        string outputPath,
        int codedWidth = 0,
        int codedHeight = 0,
        double? outputFps = null,
        ProResProfile proresProfile = ProResProfile.Hq)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encoder);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (width < 2 || height < 2)
            throw new ArgumentOutOfRangeException(nameof(width), "Export size must be at least 2×2.");
        if (fps.Numerator <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps));
        // Only a requested output rate is validated here; a null outputFps means the timeline rate
        // and skips the check.
        if (outputFps is { } requestedOutputFps && !ExportFrameRate.TryValidate(requestedOutputFps, out string rateError))
            throw new ArgumentOutOfRangeException(nameof(outputFps), rateError);
        // 0 = the coded frame is the picture: no pad. A larger coded frame is a plain
        // centred pad (no scale — every pixel stays 1:1).
        if (codedWidth <= 0) codedWidth = width;
        if (codedHeight <= 0) codedHeight = height;
        // Checked after the zero defaults are applied, so leaving both coded sizes at 0 always
        // passes.
        if (codedWidth < width || codedHeight < height)
            throw new ArgumentOutOfRangeException(nameof(codedWidth), "The coded frame cannot be smaller than the rendered picture.");

        var c = CultureInfo.InvariantCulture;
        // An output rate within ExportFrameRate.MatchesTimeline tolerance of the timeline rate
        // counts as unchanged, so no fps filter is added and the GOP stays based on the timeline
        // rate.
        double? changedOutputFps = outputFps is { } outputRate && !ExportFrameRate.MatchesTimeline(outputRate, fps.FramesPerSecond)
            ? outputRate
            : null;
        double encodedFps = changedOutputFps ?? fps.FramesPerSecond;
        bool hdr = codec == VideoCodec.HevcHdr;
        bool isHevc = codec == VideoCodec.H265 || codec == VideoCodec.HevcHdr;

        // The three hardware families + the software paths each want their own
        // rate-control grammar; substring-matching the encoder name keeps this unit
        // testable without the real binary on the box.
        bool isNvenc = encoder.Contains("nvenc", StringComparison.OrdinalIgnoreCase);
        // "_amf" and "_qsv" keep their underscore, while NVENC matches on "nvenc" anywhere in the
        // encoder name.
        bool isAmf = encoder.Contains("_amf", StringComparison.OrdinalIgnoreCase);
        bool isQsv = encoder.Contains("_qsv", StringComparison.OrdinalIgnoreCase);
        bool isOpenh264 = encoder.Equals("libopenh264", StringComparison.OrdinalIgnoreCase);
        bool isX264 = encoder.Equals("libx264", StringComparison.OrdinalIgnoreCase);
        bool isX265 = encoder.Equals("libx265", StringComparison.OrdinalIgnoreCase);
        // Any encoder that matches none of these flags takes the software pixel formats and falls
        // through to the generic -b:v/-maxrate/-bufsize rate control.
        bool isHardware = isNvenc || isAmf || isQsv;

        string pixFmt;
        if (codec == VideoCodec.ProRes)
            pixFmt = proresProfile == ProResProfile.Profile4444 ? "yuva444p10le" : "yuv422p10le";
        else if (hdr)
            pixFmt = isHardware ? "p010le" : "yuv420p10le";
        else if (isHardware)
            pixFmt = "nv12"; // hardware encoders take 8-bit 4:2:0 as NV12
        else
            pixFmt = "yuv420p";            // the portable answer every player understands

        // An explicit bitrate always gets the Fast preset, whatever quality was asked for; quality
        // then only picks the rate-control knobs on the derived path.
        string presetFlag = PresetFlag(explicitBitrate ? ExportQuality.Standard : quality, isX264, isX265, isNvenc, isAmf, isQsv);
        string rateFlags = RateControl(codec, isHevc, bitrateMbps, quality, explicitBitrate, isNvenc, isAmf, isQsv, isOpenh264, isX264, isX265);
        string ratePart = string.IsNullOrEmpty(rateFlags) ? "" : " " + rateFlags;
        string profilePart = codec switch
        {
            VideoCodec.H264 => isOpenh264 ? "" : " -profile:v high",
            VideoCodec.ProRes => " -profile:v " + ((int)proresProfile).ToString(c),
            _ => "",
        };
        // Two-second GOP. ProRes is all-intra: a GOP flag there is meaningless.
        string gopPart = codec == VideoCodec.ProRes ? "" : " -g " + Math.Max(1, (int)Math.Round(encodedFps * 2)).ToString(c);

        // HLG (BT.2020 + ARIB STD-B67) on the HDR codec, BT.709 on everything else. x265
        // also carries the colour metadata through its own -x265-params.
        List<string> leadFilters = new(capacity: 2);
        if (changedOutputFps is { } changedOutputRate)
            // Requesting the timeline's own rate adds no filter and stays identical to the default path.
            leadFilters.Add("fps=" + ExportFrameRate.ToFfmpegExpression(changedOutputRate));
        if (codedWidth != width || codedHeight != height)
        {
            // Integer halving puts any odd leftover pixel on the right or bottom edge: coding
            // 1920x1088 around 1920x1080 gives padX 0 and padY 4, leaving 4 rows below.
            int padX = (codedWidth - width) / 2, padY = (codedHeight - height) / 2;
            leadFilters.Add($"pad={codedWidth.ToString(c)}:{codedHeight.ToString(c)}:{padX.ToString(c)}:{padY.ToString(c)}:color=black");
        }
        // The fps filter comes before pad, so retiming runs on the unpadded picture; null means
        // the colour chain is built with no extra stage.
        string? lead = leadFilters.Count > 0 ? string.Join(',', leadFilters) : null;
        // The lead filters are spliced in just after the source setparams, so they see full-range
        // sRGB and run before any colour conversion or format change.
        string filter = BuildColorFilter(codec, pixFmt, lead);
        string colorPart = !hdr
            ? " -color_primaries bt709 -color_trc bt709 -colorspace bt709 -color_range tv"
            : isX265
                ? " -color_primaries bt2020 -color_trc arib-std-b67 -colorspace bt2020nc -color_range tv -x265-params \"colorprim=bt2020:transfer=arib-std-b67:colormatrix=bt2020nc\""
                : " -color_primaries bt2020 -color_trc arib-std-b67 -colorspace bt2020nc -color_range tv";
        string tagPart = codec switch
        {
            VideoCodec.H264 => " -tag:v avc1",
            VideoCodec.H265 or VideoCodec.HevcHdr => " -tag:v hvc1",
            _ => "", // ProRes: the muxer's own default tag
        };
        string faststartPart = writeFaststart ? " -movflags +faststart" : "";
        string sizeArg = width.ToString(c) + "x" + height.ToString(c);
        string rateArg = fps.Expression;

        return
            $"-hide_banner -nostats -loglevel error -y " +
            $"-f rawvideo -pix_fmt rgba -s {sizeArg} -r {rateArg} -i pipe:0 " +
            $"-vf \"{filter}\" " +
            $"-c:v {encoder} -pix_fmt {pixFmt}{presetFlag}{ratePart}{profilePart}{gopPart}{colorPart}{tagPart}{faststartPart} " +
            $"-an \"{outputPath}\"";
    }

    /// <summary>
    /// The filter chain from the rendered full-range sRGB picture to the encoded colour
    /// space: for the HDR codec the picture is linearised, expanded to BT.2020 and encoded
    /// with the HLG transfer (limited range); everything else is converted to limited-range
    /// BT.709. <paramref name="afterSource"/> filters run right after the source tags.
    /// </summary>
    public static string BuildColorFilter(VideoCodec codec, string pixelFormat, string? afterSource = null)
    {
        // The leading comma is added here, so callers pass a bare comma-separated list without
        // one.
        string source = string.IsNullOrEmpty(afterSource) ? "" : "," + afterSource;
        if (codec == VideoCodec.HevcHdr)
            return "setparams=color_primaries=bt709:color_trc=iec61966-2-1:colorspace=gbr:range=full"
                + source
                + ",zscale=t=linear:npl=" + HdrNominalPeakLuminance.ToString(CultureInfo.InvariantCulture)
                + ",zscale=p=bt2020"
                + ",zscale=t=arib-std-b67:m=bt2020nc:r=tv"
                + ",format=" + pixelFormat
                + ",setparams=color_primaries=bt2020:color_trc=arib-std-b67:colorspace=bt2020nc:range=tv";
        return "setparams=color_primaries=bt709:color_trc=iec61966-2-1:colorspace=gbr:range=full"
            + source
            + ",scale=out_color_matrix=bt709:out_range=tv"
            + ",format=" + pixelFormat
            + ",setparams=color_primaries=bt709:color_trc=bt709:colorspace=bt709:range=tv";
    }

    /// <summary>
    /// Audio mux: raw f32le audio on stdin, copied video from the intermediate. The colour
    /// flags are re-stamped after <c>-c:v copy</c> so the HDR stream keeps its BT.2020/HLG
    /// tags and the SDR stream its BT.709 ones.
    /// </summary>
    public static string BuildAudioMuxArguments(string videoPath, string outputPath, int sampleRate = 48_000, int channels = 2, bool hdr = false, ExportAudioSettings? audio = null, string? audioFilter = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var c = CultureInfo.InvariantCulture;
        // The resample options are emitted only for caller-given settings; the default settings
        // created below never resample.
        string resampleSegment = audio is null ? "" : $"-ar {audio.SampleRate} -ac {audio.Channels} ";
        audio ??= new ExportAudioSettings();
        // Runs on the defaults too, so an audio setup that does not fit the output container fails
        // before ffmpeg starts.
        audio.Validate(outputPath);
        // Any codec name other than "aac" becomes 24-bit PCM.
        string codecArgs = audio.Codec == "aac"
            ? $"aac -b:a {audio.BitrateKbps}k"
            : "pcm_s24le";
        string filter = audioFilter is null ? "" : "-af " + audioFilter + " ";
        // The mp4 muxer is forced only for a .mp4 extension; every other container is chosen by
        // ffmpeg from the extension.
        string formatArgs = outputPath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? " -f mp4" : "";
        return
            $"-hide_banner -nostats -loglevel error -y -i \"{videoPath}\" " +
            $"-f f32le -ar {sampleRate.ToString(c)} -ac {channels.ToString(c)} -i pipe:0 " +
            $"-c:v copy -c:a {codecArgs} {filter}{resampleSegment}-map 0:v:0 -map 1:a:0 {CopyColorFlags(hdr)}-movflags +faststart{formatArgs} " +
            $"\"{outputPath}\"";
    }

    /// <summary>
    /// The colour tags the video pass stamped, re-stamped on the stream-copied video —
    /// the same bt2020/HLG vs bt709 split as the pass's colorPart.
    /// </summary>
    private static string CopyColorFlags(bool hdr) => hdr
        ? "-color_primaries bt2020 -color_trc arib-std-b67 -colorspace bt2020nc -color_range tv "
        : "-color_primaries bt709 -color_trc bt709 -colorspace bt709 -color_range tv ";

    /// <summary>
    /// The per-family speed/quality preset: x264/x265 <c>medium</c>, NVENC <c>p5</c>
    /// (<c>p7</c> for Best) with <c>-tune hq</c>, AMF <c>quality</c> (<c>high_quality</c>
    /// for Best), Quick Sync <c>slow</c>/<c>slower</c>/<c>veryslow</c>.
    /// </summary>
    private static string PresetFlag(ExportQuality quality, bool isX264, bool isX265, bool isNvenc, bool isAmf, bool isQsv)
    {
        if (isX264 || isX265) return " -preset medium";
        if (isNvenc) return quality == ExportQuality.Maximum ? " -preset p7 -tune hq" : " -preset p5 -tune hq";
        if (isAmf) return quality == ExportQuality.Maximum ? " -quality high_quality" : " -quality quality";
        if (isQsv) return quality switch
        {
            ExportQuality.Standard => " -preset slow",
            ExportQuality.High => " -preset slower",
            ExportQuality.Maximum => " -preset veryslow",
            _ => " -preset slow",
        };
        return ""; // libopenh264 has no preset
    }

    /// <summary>
    /// The per-encoder rate-control grammars. An explicit bitrate is the average, with a
    /// 1.5× <c>maxrate</c> and a 2× <c>bufsize</c>. A derived bitrate is capped through the
    /// quality ceiling while each family's own quality knob sets the level: x264/x265
    /// <c>-crf</c>, NVENC <c>-cq</c>, AMF <c>-qvbr_quality_level</c> (HEVC) or
    /// <c>-qp_i/-qp_p</c> (H.264), Quick Sync <c>-global_quality</c>; libopenh264 only takes
    /// <c>-b:v</c>.
    /// </summary>
    private static string RateControl(VideoCodec codec, bool isHevc, double bitrateMbps, ExportQuality quality, bool explicitBitrate, bool isNvenc, bool isAmf, bool isQsv, bool isOpenh264, bool isX264, bool isX265)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (codec == VideoCodec.ProRes) return ""; // intraframe family: no CQ/CRF axis at all
        if (explicitBitrate)
        {
            // For an explicit bitrate the peak is always 1.5x and the buffer 2x, whatever the
            // quality: 10 Mbps gives maxrate 15M and bufsize 20M.
            double peak = bitrateMbps * 1.5;
            string avg = Mbps(bitrateMbps);
            string peakStr = Mbps(peak);
            string cap = Mbps(bitrateMbps * 2);

            if (isOpenh264) return $"-b:v {avg}M";
            if (isNvenc) return $"-rc vbr -b:v {avg}M -maxrate {peakStr}M -bufsize {cap}M";
            if (isAmf) return $"-rc vbr_peak -b:v {avg}M -maxrate {peakStr}M -bufsize {cap}M";
            if (isQsv) return $"-b:v {avg}M -maxrate {peakStr}M -bufsize {cap}M";
            return $"-b:v {avg}M -maxrate {peakStr}M -bufsize {cap}M";
        }

        // Ceiling example: 12 Mbps at Best gives maxrate 36M and bufsize 72M.
        double ceiling = bitrateMbps * QualityCeilingMultiplier(quality);
        string maxrate = Mbps(ceiling);
        string bufsize = Mbps(ceiling * 2);

        if (isX264 || isX265)
        {
            int crf = quality switch
            {
                ExportQuality.High => 20,
                ExportQuality.Maximum => 18,
                _ => 23,
            };
            return $"-crf {crf.ToString(invariant)} -maxrate {maxrate}M -bufsize {bufsize}M";
        }
        if (isNvenc)
        {
            int cq = isHevc
                ? quality switch
                {
                    ExportQuality.Standard => 28,
                    ExportQuality.High => 25,
                    ExportQuality.Maximum => 23,
                    _ => 28,
                }
                : quality switch
                {
                    ExportQuality.Standard => 28,
                    ExportQuality.High => 26,
                    ExportQuality.Maximum => 24,
                    _ => 28,
                };
            // -b:v 0 leaves no target average, so -cq sets the level and maxrate only caps the
            // peaks.
            return $"-rc vbr -cq {cq.ToString(invariant)} -b:v 0 -maxrate {maxrate}M -bufsize {bufsize}M";
        }
        if (isAmf)
        {
            if (isHevc)
            {
                int level = quality switch
                {
                    ExportQuality.High => 42,
                    ExportQuality.Maximum => 46,
                    _ => 38,
                };
                // A higher level means better quality on this scale, the opposite of the QP and
                // CRF values used elsewhere.
                return $"-rc qvbr -qvbr_quality_level {level.ToString(invariant)} -maxrate {maxrate}M -bufsize {bufsize}M";
            }
            int qp = quality switch
            {
                ExportQuality.High => 26,
                ExportQuality.Maximum => 24,
                _ => 28,
            };
            string qpText = qp.ToString(invariant);
            // Constant QP has no bitrate cap, so maxrate and bufsize are computed but not used on
            // this path.
            return "-rc cqp -qp_i " + qpText + " -qp_p " + qpText;
        }
        if (isQsv)
        {
            int globalQuality = isHevc
                ? quality switch
                {
                    ExportQuality.Standard => 27,
                    ExportQuality.High => 23,
                    ExportQuality.Maximum => 20,
                    _ => 26,
                }
                : quality switch
                {
                    ExportQuality.Standard => 26,
                    ExportQuality.High => 22,
                    ExportQuality.Maximum => 19,
                    _ => 26,
                };
            // Quick Sync gets only a quality value here, with no maxrate or bufsize.
            return "-global_quality " + globalQuality.ToString(invariant);
        }
        if (isOpenh264)
        {
            double factor = quality switch
            {
                ExportQuality.High => 1.5,
                ExportQuality.Maximum => 2,
                _ => 1,
            };
            // libopenh264 has no quality knob, so quality scales the target bitrate itself: 8 Mbps
            // at Best gives -b:v 16M.
            return "-b:v " + Mbps(bitrateMbps * factor) + "M";
        }
        return $"-b:v {Mbps(bitrateMbps)}M -maxrate {maxrate}M -bufsize {bufsize}M";
    }

    /// <summary>
    /// Up to two decimals with an invariant dot and no trailing zeros: 1.5 gives "1.5", 12 gives
    /// "12", 2.345 gives "2.35".
    /// </summary>
    private static string Mbps(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
