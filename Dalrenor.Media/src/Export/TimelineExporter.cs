using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Compositing;

namespace Dalrenor.Media.Export;

/// <summary>
/// Export/render pipeline that uses the unified compositor to render timeline frames
/// and FFmpeg to encode them into a final video file.
/// </summary>
public sealed class TimelineExporter : IDisposable
{
    /// <summary>
    /// Encoding proceeds concurrently with rendering, so rendering ahead of the encoder overlaps
    /// the two phases. A small bounded depth caps memory at roughly <c>FrameAheadDepth</c> frames
    /// beyond the one being encoded.
    /// </summary>
    private const int FrameAheadDepth = 2;

    private readonly ICompositor _compositor;
    private readonly IFrameSource _frameSource;
    private readonly Dalrenor.Core.IO.MediaResolver? _mediaResolver;
    private readonly Dalrenor.Media.Playback.TimelineFrameRenderer _timelineRenderer;
    private readonly TimelineAudioDecoder _audioDecoder;
    private readonly Func<string,Dalrenor.Core.Models.Timeline?>? _timelineLookup;
    private readonly Dalrenor.Media.Hardware.HardwareAccelerationMode _accelMode;
    private readonly bool _ownsFrameSource;
    private readonly IVideoStreamProbe? _streamProbe;
    private bool _disposed;

    public IReadOnlyList<TimelineAudioDiagnostic> LastAudioDiagnostics { get; private set; } = Array.Empty<TimelineAudioDiagnostic>();
    public IReadOnlyList<TimelineAudioEffectStatus> LastAudioEffects { get; private set; } = Array.Empty<TimelineAudioEffectStatus>();
    public IReadOnlyList<Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer> LastVideoDiagnostics { get; private set; } = Array.Empty<Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer>();

    public TimelineExporter(ICompositor compositor, IFrameSource frameSource, Dalrenor.Core.IO.MediaResolver? mediaResolver = null, IAudioSource? audioSource = null, Func<string,Dalrenor.Core.Models.Timeline?>? timelineLookup=null, Dalrenor.Media.Hardware.HardwareAccelerationMode acceleration=Dalrenor.Media.Hardware.HardwareAccelerationMode.PreferHardware, bool ownsFrameSource=false, IVideoStreamProbe? streamProbe=null)
    {
        ArgumentNullException.ThrowIfNull(compositor);
        ArgumentNullException.ThrowIfNull(frameSource);
        _compositor = compositor;
        _frameSource = frameSource;
        _mediaResolver = mediaResolver;
        _timelineLookup = timelineLookup;
        _accelMode = acceleration;
        _streamProbe=streamProbe;
        _timelineRenderer = new Dalrenor.Media.Playback.TimelineFrameRenderer(frameSource, mediaResolver, compositor, Dalrenor.Media.Effects.EffectsRendererFactory.Create(acceleration), timelineLookup: timelineLookup);
        _audioDecoder = new TimelineAudioDecoder(audioSource);
        _ownsFrameSource = ownsFrameSource;
    }

    public void Dispose()
    {
        // Dispose is idempotent. The frame source is disposed only when the exporter was told it
        // owns it.
        if (_disposed)return;
        _disposed=true;
        _timelineRenderer.Dispose();
        if(_ownsFrameSource)(_frameSource as IDisposable)?.Dispose();
    }
    /// <summary>Which encoder the last export actually used (for example "hevc_nvenc" or "libx265").</summary>
    public string? LastEncoderName { get; private set; }
    /// <summary>Why a hardware encode was rejected for this frame size and the software encoder used instead, or <c>null</c> when no such switch happened on the last export.</summary>
    public string? LastSoftwareEncodeReason { get; private set; }
    /// <summary>Wall-clock milliseconds spent rendering frames and encoding video on the last export, excluding the audio decode and mux phases. Zero before the first export.</summary>
    public double LastVideoEncodeMilliseconds { get; private set; }
    /// <summary>The smart-render plan produced by the most recent export, or <c>null</c> when no plan was built. Exposed for tests and diagnostics.</summary>
    public SmartRenderPlan? LastSmartRenderPlan { get; private set; }
    /// <summary>Why the most recent export fell back to a full re-encode instead of using smart render. <c>null</c> means smart render ran (or was eligible and succeeded). Useful for tests and diagnostics.</summary>
    public string? LastSmartRenderFallbackReason { get; private set; }
    /// <summary>
    /// When <c>true</c>, skips smart render analysis and always does a full encode.
    /// </summary>
    public bool DisableSmartRender { get; set; }
    /// <summary>Progress in frames: completed, total. Raised per rendered frame.</summary>
    public event Action<int,int>? Progress;
    /// <summary>The prepared source plan for the muxed output audio.</summary>
    public ExportAudioMeasurement? LastAudioMeasurement { get; private set; }
    /// <summary>
    /// When <c>true</c>, an export whose timeline has some, but not all,
    /// unrenderable visual layers still produces output. The default is
    /// strict: any skipped visual layer fails the export. An export that
    /// produced no picture at all always fails.
    /// </summary>
    public bool AllowPartialPicture { get; set; }

    public Task ExportAsync(Dalrenor.Core.Models.Timeline timeline, ExportPreset preset, string outputPath, CancellationToken cancellationToken = default)
        => ExportAsync(timeline, preset, outputPath, true, null, cancellationToken);

    public Task ExportAsync(Dalrenor.Core.Models.Timeline timeline, ExportPreset preset, string outputPath, bool overwrite, CancellationToken cancellationToken = default)
        => ExportAsync(timeline, preset, outputPath, overwrite, null, cancellationToken);

    public async Task ExportAsync(Dalrenor.Core.Models.Timeline timeline, ExportPreset preset, string outputPath, bool overwrite, ExportRange? range, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(preset);
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("Output path is required.", nameof(outputPath));
        // This early check avoids rendering a doomed export. The race is settled again at publish
        // time.
        if (!overwrite && ExportDestination.Inspect(outputPath) != ExportDestinationKind.Absent) throw DestinationTaken(outputPath, rendered: false);

        var ffmpeg = FFmpegResolver.GetFFmpegPath();
        var fitted = ExportOutputSize.ResolveFrame(timeline, preset);
        double? outputFps = ExportFrameRate.ResolveOverride(preset.CustomFps, timeline.Rate.FramesPerSecond);
        int codedW = fitted.Width, codedH = fitted.Height, renderW = fitted.ContentWidth, renderH = fitted.ContentHeight;
        var exportRange = ExportRange.ResolveOrFull(timeline, range);
        int rangeStart = exportRange.StartFrame;
        int rangeFrames = exportRange.FrameCount;
        LastSmartRenderPlan = null;
        LastSmartRenderFallbackReason = null;
        LastSoftwareEncodeReason = null;
        var effectiveCodec = preset.Codec;
        LastAudioMeasurement = null;

        preset.Audio.Validate(outputPath);
        ExportPreset.ValidateBitrateMbps(preset.BitrateMbps);
        ExportContainer.EnsureCodecMatchesContainer(effectiveCodec, outputPath);
        if (effectiveCodec == VideoCodec.HevcHdr) FfmpegEncoderCapabilities.RequireHdrColorSupport();
        var preferHw = _accelMode is Dalrenor.Media.Hardware.HardwareAccelerationMode.PreferHardware or Dalrenor.Media.Hardware.HardwareAccelerationMode.ForceHardwareWhereAvailable;
        // Hardware encoders cap frame dimensions per encoder, so a frame above the cap cannot run
        // on hardware at all. Decide before picking the encoder so LastEncoderName names the
        // encoder that actually runs.
        if (preferHw && FfmpegEncoderCapabilities.ExceedsHardwareEncoderLimit(effectiveCodec, codedW, codedH))
        {
            preferHw = false;
            LastSoftwareEncodeReason = FfmpegEncoderCapabilities.SoftwareEncodeReason(codedW, codedH);
        }
        var codec = FfmpegEncoderCapabilities.RequireEncoder(effectiveCodec, preferHw);
        LastEncoderName = codec;

        var decodedAudio = await DecodeExportAudioAsync(timeline,exportRange, cancellationToken).ConfigureAwait(false);
        bool hasAudio = decodedAudio != null;

        // ProRes ignores a requested bitrate, so it never counts as an explicit bitrate, including
        // when choosing whether smart render runs.
        var explicitBitrate = effectiveCodec != VideoCodec.ProRes && preset.BitrateMbps is not null;
        var bitrate = explicitBitrate
            ? preset.BitrateMbps!.Value
            : ExportEncodeArguments.DefaultBitrateMbps(codedW, codedH, effectiveCodec);
        var quality = preset.Quality;
        var proresProfile = preset.ProResProfile;

        bool isProRes = effectiveCodec is VideoCodec.ProRes or VideoCodec.HevcHdr;
        string tempVideoPath = Path.Combine(Path.GetTempPath(), $"dalrenor_export_{Guid.NewGuid():N}_video{(isProRes?".mov":".mp4")}");
        // With no audio the video temp file is itself the final file, so only one temp path
        // exists.
        string tempFinalPath = hasAudio ? Path.Combine(Path.GetTempPath(), $"dalrenor_export_{Guid.NewGuid():N}_final{Path.GetExtension(outputPath)}") : tempVideoPath;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int totalFramesWithContent = 0;
            var skipped = new Dictionary<string, Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer>(StringComparer.Ordinal);
            bool smartRenderAttempted = false;
            bool smartRenderSucceeded = false;

            // Why smart render is skipped, recorded before deciding whether to try it.
            bool resolveQuality = effectiveCodec != VideoCodec.ProRes && quality != ExportQuality.High;
            if (fitted.IsPadded) LastSmartRenderFallbackReason = "padded to a different shape";
            else if (outputFps is not null) LastSmartRenderFallbackReason = $"resampled to {ExportFrameRate.FormatLabel(outputFps.Value)}";
            else if (explicitBitrate) LastSmartRenderFallbackReason = $"target bitrate {bitrate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} Mbps requested";
            else if (resolveQuality) LastSmartRenderFallbackReason = $"{ExportQualityParsing.DisplayLabel(quality)} quality requested";

            // Smart render copies source segments unchanged. Anything that alters frame shape,
            // rate or encoder settings rules it out, and the conditions here mirror the reasons
            // recorded above.
            if (!DisableSmartRender
                && !fitted.IsPadded
                && outputFps is null
                && !explicitBitrate
                && !resolveQuality)
            {
                SmartRenderPlan? plan = null;
                try
                {
                    var analyzer = new SmartRenderAnalyzer(_streamProbe ?? new FfmpegStreamProbe(), _mediaResolver);
                    plan = await analyzer.AnalyzeAsync(timeline, effectiveCodec, codedW, codedH, rangeStart, rangeFrames, cancellationToken).ConfigureAwait(false);
                    LastSmartRenderPlan = plan;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Analysis failure is non-fatal; fall back to full re-encode quietly — the
                    // user still gets a successful export, just without the fast path.
                    LastSmartRenderFallbackReason = "smart-render analysis failed: " + ex.Message;
                }

                // A plan with no copy segments would gain nothing over a full encode, so the
                // standard path runs instead.
                if (plan is not null && plan.HasCopySegments)
                {
                    smartRenderAttempted = true;
                    try
                    {
                        var executor = new SmartRenderExecutor();
                        totalFramesWithContent = await executor.ExecuteAsync(
                            plan, ffmpeg, FFmpegResolver.GetFFprobePath(), effectiveCodec,
                            tempVideoPath,
                            (startFrame, frameCount, framesDoneBefore, segPath, ct) =>
                                RenderVideoPassAsync(
                                    ffmpeg, timeline, renderW, renderH, codedW, codedH, startFrame, frameCount,
                                    rangeFrames, framesDoneBefore, codec, bitrate, quality, explicitBitrate, effectiveCodec, proresProfile,
                                    writeFaststart: false,
                                    outputPath: segPath,
                                    onLayerSkipped: d => { lock (skipped) skipped.TryAdd(d.ClipId, d); },
                                    ct: ct),
                            (done, total) => Progress?.Invoke(done, total),
                            cancellationToken).ConfigureAwait(false);
                        smartRenderSucceeded = true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Smart-render execution failed mid-flight; clean up the partial
                        // temp file and fall through to the standard encode path, which
                        // gives the same output — the cost is just time.
                        DeleteIfExists(tempVideoPath);
                        smartRenderSucceeded = false;
                        LastSmartRenderFallbackReason = ex.Message;
                    }
                }
            }

            if (!smartRenderSucceeded)
            {
                // If smart render ran but blew up mid-flight, drop any per-clip
                // skip entries it added before falling through.
                if (smartRenderAttempted)
                {
                    // Skips from the smart-render segments could cover a different set of frames
                    // than the full pass, so the set is rebuilt from the full pass.
                    lock (skipped) skipped.Clear();
                }
                // Hardware encoders can fail at initialization when the driver does not offer a
                // requested feature. That is a per-machine fact, so the export is redone once on
                // the software encoder — only for an initialization failure, since a runtime
                // failure is not something changing the encoder can fix.
                try
                {
                    totalFramesWithContent = await RenderVideoPassAsync(
                        ffmpeg, timeline, renderW, renderH, codedW, codedH, rangeStart, rangeFrames, rangeFrames, 0,
                        codec, bitrate, quality, explicitBitrate, effectiveCodec, proresProfile,
                        writeFaststart: !hasAudio,
                        outputPath: tempVideoPath,
                        // Under `lock(skipped)` because the producer renders on a background task.
                        onLayerSkipped: d => { lock (skipped) skipped.TryAdd(d.ClipId, d); },
                        ct: cancellationToken,
                        outputFps: outputFps).ConfigureAwait(false);
                }
                catch (FfmpegEncodeException hwFailure)
                    when (preferHw && IsHardwareEncoder(codec) && hwFailure.IsInitializationFailure && !IsCancellation(hwFailure, cancellationToken))
                {
                    var softwareEncoder = FfmpegEncoderCapabilities.RequireEncoder(effectiveCodec, false);
                    // When the software choice resolves to the same encoder, a retry would fail
                    // the same way, so the original failure propagates.
                    if (softwareEncoder == codec)
                        throw;
                    codec = softwareEncoder;
                    LastEncoderName = codec;
                    // The failed pass may already have reported skips, and the retry reports them
                    // again.
                    lock (skipped) skipped.Clear();
                    totalFramesWithContent = await RenderVideoPassAsync(
                        ffmpeg, timeline, renderW, renderH, codedW, codedH, rangeStart, rangeFrames, rangeFrames, 0,
                        codec, bitrate, quality, explicitBitrate, effectiveCodec, proresProfile,
                        writeFaststart: !hasAudio,
                        outputPath: tempVideoPath,
                        onLayerSkipped: d => { lock (skipped) skipped.TryAdd(d.ClipId, d); },
                        ct: cancellationToken,
                        outputFps: outputFps).ConfigureAwait(false);
                }
            }
            // Copy under the same lock the render loop writes under.
            lock (skipped) LastVideoDiagnostics = skipped.Values.ToList();

            // Missing media is treated as an error only when a resolver exists to name it. With no
            // content at all the export always fails; with some content it fails unless
            // AllowPartialPicture is set.
            if (_mediaResolver is not null
                && LastVideoDiagnostics.Count > 0
                && (totalFramesWithContent == 0 || !AllowPartialPicture))
            {
                // Lists at most five clips and summarises the rest as "and N more", for example
                // "and 3 more" for eight skipped clips.
                var missing = string.Join(", ", LastVideoDiagnostics.Take(5).Select(d =>
                {
                    var name = _mediaResolver.Entry(d.MediaRef)?.Name;
                    return (string.IsNullOrWhiteSpace(name) ? d.MediaRef : name) + " (" + d.Reason + ")";
                }));
                var overflow = LastVideoDiagnostics.Count > 5 ? $" and {LastVideoDiagnostics.Count - 5} more" : "";
                // Say how the picture is wrong, not merely that something failed.
                var what = totalFramesWithContent == 0
                    ? "Export produced no picture: every visual layer was skipped"
                    : $"Export would be missing picture: {LastVideoDiagnostics.Count} {(LastVideoDiagnostics.Count == 1 ? "clip" : "clips")} could not be drawn";
                throw new InvalidOperationException($"{what} — {missing}{overflow}. Relink the media and export again.");
            }

            sw.Stop();
            LastVideoEncodeMilliseconds = sw.Elapsed.TotalMilliseconds;

            if (hasAudio)
            {
                var measurement = await MuxAudioPassAsync(
                    ffmpeg, timeline, decodedAudio!.Segments,
                    tempVideoPath, tempFinalPath, exportRange, preset.Audio,
                    hdr:effectiveCodec== VideoCodec.HevcHdr,
                    cancellationToken).ConfigureAwait(false);
                LastAudioMeasurement = measurement;
            }
            // Checked before publishing so a cancellation that arrives after muxing never replaces
            // the destination.
            cancellationToken.ThrowIfCancellationRequested();
            PublishResult(tempFinalPath, outputPath, overwrite);
        }
        finally
        {
            // Cleanup always, including on failure or cancellation — never leave temp assets
            // behind. Only the two exporter-owned working paths are removed.
            DeleteIfExists(tempVideoPath);
            // Skipped when the two paths are the same, so the same file is not deleted twice.
            if (!string.Equals(tempFinalPath, tempVideoPath, StringComparison.OrdinalIgnoreCase))
                DeleteIfExists(tempFinalPath);
        }
    }

    public sealed record ExportedStillFrame(
        string OutputPath,
        int Frame,
        int Width,
        int Height,
        StillImageFormat Format,
        long ByteSize);

    /// <summary>
    /// Renders one composed timeline frame and writes it as a still image.
    /// </summary>
    /// <remarks>
    /// The still is staged and published through the same path <see cref="ExportAsync(Dalrenor.Core.Models.Timeline,ExportPreset,string,bool,CancellationToken)"/>
    /// uses, so a cancelled or failed render never leaves a truncated image under
    /// the destination name.
    /// </remarks>
    public async Task<ExportedStillFrame> ExportFrameAsync(
        Dalrenor.Core.Models.Timeline timeline,
        int frame,
        string outputPath,
        StillImageFormat format = StillImageFormat.Png,
        int? customWidth = null,
        int? customHeight = null,
        bool overwrite = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (frame < 0) throw new ArgumentOutOfRangeException(nameof(frame), "Frame index cannot be negative.");
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("Output path is required.", nameof(outputPath));
        if (!overwrite && ExportDestination.Inspect(outputPath) != ExportDestinationKind.Absent) throw DestinationTaken(outputPath, rendered: false);

        var fitted = StillFrameExport.ResolveSize(timeline, customWidth, customHeight);
        var skipped = new Dictionary<string, Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer>(StringComparer.Ordinal);
        // Reset before rendering so a successful export cannot leave a previous
        // export's clips in place.
        LastVideoDiagnostics = Array.Empty<Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer>();
        void collect(Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer d) { lock (skipped) skipped.TryAdd(d.ClipId, d); }
        _timelineRenderer.LayerSkipped += collect;
        VideoFrame? composition;
        try
        {
            composition = await _timelineRenderer
                .RenderAsync(timeline, frame, fitted.ContentWidth, fitted.ContentHeight, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Unhooked in finally so a failed render does not leave the handler collecting skips
            // from later renders.
            _timelineRenderer.LayerSkipped -= collect;
        }

        // Same rule as ExportAsync above; AllowPartialPicture opts out of it when
        // some picture was still rendered.
        lock (skipped) LastVideoDiagnostics = skipped.Values.ToList();
        if (_mediaResolver is not null && LastVideoDiagnostics.Count > 0)
        {
            // For a still, no composition means every layer at this frame was skipped.
            if (composition is null || !AllowPartialPicture)
            {
                // The partial composition is discarded before throwing because nothing else will
                // dispose it.
                composition?.Dispose();
                var missing = string.Join(", ", LastVideoDiagnostics.Take(5).Select(d =>
                {
                    var name = _mediaResolver.Entry(d.MediaRef)?.Name;
                    return (string.IsNullOrWhiteSpace(name) ? d.MediaRef : name) + " (" + d.Reason + ")";
                }));
                var overflow = LastVideoDiagnostics.Count > 5 ? $" and {LastVideoDiagnostics.Count - 5} more" : "";
                var what = composition is null
                    ? "Export produced no picture: every visual layer at this frame was skipped"
                    : $"Export would be missing picture: {LastVideoDiagnostics.Count} {(LastVideoDiagnostics.Count == 1 ? "clip" : "clips")} could not be drawn";
                throw new InvalidOperationException($"{what} — {missing}{overflow}. Relink the media and export again.");
            }
        }

        string tempImagePath = Path.Combine(
            Path.GetTempPath(),
            $"dalrenor_frame_{Guid.NewGuid():N}{StillFrameExport.ExtensionFor(format)}");

        try
        {
            byte[] encoded;
            // If compositing produced no visual frame, still export the
            // neutral background at the requested size.
            using (var rendered = composition ?? _compositor.Render(Array.Empty<Dalrenor.Media.Compositing.CompositorLayer>(), fitted.ContentWidth, fitted.ContentHeight))
                encoded = await FfmpegPngEncoder.EncodeStillAsync(rendered, format, fitted.Width, fitted.Height, cancellationToken).ConfigureAwait(false);

            // Checked after encoding so a cancelled export never reaches the temp write or the
            // publish.
            cancellationToken.ThrowIfCancellationRequested();
            await File.WriteAllBytesAsync(tempImagePath, encoded, cancellationToken).ConfigureAwait(false);
            PublishResult(tempImagePath, outputPath, overwrite);
            return new ExportedStillFrame(outputPath, frame, fitted.Width, fitted.Height, format, encoded.LongLength);
        }
        finally
        {
            // The staging file is exporter-owned and removed on every path.
            DeleteIfExists(tempImagePath);
        }
    }

    /// <summary>
    /// Moves a finished staging file onto the destination inside its own folder, so the swap
    /// is a same-volume rename rather than a second copy of the whole file where possible.
    /// </summary>
    internal static void PublishResult(string tempPath, string outputPath, bool overwrite)
    {
        PublishResult(tempPath, outputPath, overwrite, move: File.Move, copy: File.Copy);
    }

    internal static void PublishResult(string tempPath, string outputPath, bool overwrite, Action<string, string, bool> move, Action<string, string, bool> copy)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        // Creates a missing destination folder. A bare file name resolves to the current folder
        // through GetFullPath.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        if (overwrite)
        {
            MoveOrCopy(tempPath, outputPath, replace: true, move, copy);
            return;
        }

        // Exclusive create: stage the result on the destination volume, then rename it in with
        // replace: false. The rename itself is the claim, so two exports racing for one name
        // cannot both win, and the loser is told plainly.
        var staged = StagingPath(outputPath);
        try
        {
            // A staging name that has just been created cannot clash, so replace is false here
            // too.
            MoveOrCopy(tempPath, staged, replace: false, move, copy);
            // This rename with replace set to false is the atomic claim on the name.
            try { move(staged, outputPath, false); }
            // A refused rename is reported as a collision only when something really is at the
            // destination; any other failure propagates as it is.
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && ExportDestination.Inspect(outputPath) != ExportDestinationKind.Absent) { throw DestinationTaken(outputPath, rendered: true); }
        }
        finally { DeleteIfExists(staged); }
    }

    /// <summary>
    /// Moves into place when the volumes allow it, copies when they do not. A cross-volume
    /// `File.Move` throws `IOException`, so the cheap operation is tried first.
    /// </summary>
    private static void MoveOrCopy(string source, string destination, bool replace, Action<string, string, bool> move, Action<string, string, bool> copy)
    {
        try { move(source, destination, replace); return; }
        catch (IOException) { }
        copy(source, destination, replace);
        // After a copy the source is removed, so the outcome matches a move.
        DeleteIfExists(source);
    }

    /// <summary>
    /// Beside the destination, so it is recognisable as this exporter's own working file and
    /// the final rename stays on the destination's volume. Going through `Path.GetFullPath`
    /// keeps that true for a relative destination too.
    /// </summary>
    private static string StagingPath(string outputPath)
    {
        var full = Path.GetFullPath(outputPath);
        return Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileNameWithoutExtension(full)}.{Guid.NewGuid():N}.partial{Path.GetExtension(full)}");
    }

    private static IOException DestinationTaken(string outputPath, bool rendered) => new(
        $"outputPath already exists and overwrite=false: {outputPath}. "
        + (rendered
            ? "It appeared while the export rendered; the render was discarded and what is there was left as it was."
            : "It appeared after the export was queued; nothing was rendered and what is there was left as it was."));

    /// <summary>
    /// Best-effort removal of an exporter-owned working file. The user's destination is never
    /// passed here.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private async Task<int> RenderVideoPassAsync(
        string ffmpegPath, Dalrenor.Core.Models.Timeline timeline,
        int renderW, int renderH, int codedW, int codedH,
        int startFrame, int frameCount, int totalFrames, int framesDoneBefore,
        string codec, double bitrateMbps, ExportQuality quality,
        bool explicitBitrate, VideoCodec presetCodec, ProResProfile proresProfile, bool writeFaststart, string outputPath,
        Action<Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer>? onLayerSkipped,
        CancellationToken ct,
        double? outputFps = null)
    {
        // Producer: decodes+renders frames into the bounded channel, ahead of encoding. The small
        // depth lets decode/composite overlap the encode and bounds memory at roughly
        // FrameAheadDepth frames beyond the one currently being encoded. The producer owns each
        // rendered frame's disposal until it hands it to the channel; the reader disposes each
        // frame once written.
        var channel = Channel.CreateBounded<VideoFrame>(new BoundedChannelOptions(FrameAheadDepth)
        {
            FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false,
        });
        void forwardSkipped(Dalrenor.Media.Playback.TimelineFrameRenderer.SkippedLayer s) => onLayerSkipped?.Invoke(s);
        _timelineRenderer.LayerSkipped += forwardSkipped;
        // Cancelled when the reader stops (failure, cancellation or completion), so the producer's
        // RenderAsync/WriteAsync observe it and stop. Disposed in the finally below on every path.
        var producerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var producerToken = producerCts.Token;
        int framesWithContent = 0;
        ExceptionDispatchInfo? renderException = null;
        var producer = Task.Run(async () =>
        {
            try
            {
                int endFrame = startFrame + frameCount;
                for (int frame = startFrame; frame < endFrame; frame++)
                {
                    producerToken.ThrowIfCancellationRequested();
                    VideoFrame? composition = await _timelineRenderer.RenderAsync(timeline, frame, renderW, renderH, producerToken).ConfigureAwait(false);
                    // Counts only frames where something was composed. Fallback background frames
                    // do not count, so a count of 0 means no picture at all.
                    if (composition is not null) framesWithContent++;
                    // An empty composition still sends a background frame, so the encoder always
                    // receives exactly frameCount frames.
                    var rendered = composition ?? _compositor.Render(Array.Empty<Dalrenor.Media.Compositing.CompositorLayer>(), renderW, renderH);
                    try { await channel.Writer.WriteAsync(rendered, producerToken).ConfigureAwait(false); }
                    catch { rendered.Dispose(); throw; }
                }
            }
            catch (OperationCanceledException) when (producerToken.IsCancellationRequested) { }
            catch (Exception ex) { renderException = ExceptionDispatchInfo.Capture(ex); }
            finally { channel.Writer.TryComplete(); }
        });

        Process? process = null;
        CancellationTokenRegistration reg = default;
        Stream? stdin = null;
        Task<string>? stderrTask = null;
        Task? stdoutDrain = null;
        int framesWritten = 0;
        long bytesWritten = 0;
        try
        {
            var args = ExportEncodeArguments.BuildVideoPassArguments(
                codec, renderW, renderH, timeline.Rate, presetCodec, bitrateMbps, quality, explicitBitrate, writeFaststart, outputPath,
                codedWidth: codedW, codedHeight: codedH, outputFps: outputFps, proresProfile: proresProfile);
            process = StartFfmpegProcess(ffmpegPath, args);
            var proc = process;
            // Wire cancellation to killing ffmpeg: without this, a cancelled export would run
            // to completion before the OperationCanceledException surfaced.
            reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
            // Both stdout and stderr are drained: a pipe nothing reads fills its buffer, and
            // ffmpeg then blocks in write() and can never exit.
            stderrTask = proc.StandardError.ReadToEndAsync();
            stdoutDrain = proc.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            stdin = proc.StandardInput.BaseStream;

            try
            {
                // The outer loop waits for data. The inner loop drains whatever is buffered, so
                // one wake can write several frames. The loops end only when the producer
                // completes the writer.
                while (await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                while (channel.Reader.TryRead(out var frame))
                {
                    try
                    {
                        var frameBytes = frame.ReadPixels();
                        await stdin.WriteAsync(frameBytes, ct).ConfigureAwait(false);
                        framesWritten++;
                        bytesWritten += frameBytes.Length;
                    }
                    finally { frame.Dispose(); }
                    Progress?.Invoke(framesDoneBefore + framesWritten, totalFrames);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // ffmpeg rejected the stream before reading enough of it. The user-actionable
                // reason is in stderr, so raise that instead of the opaque pipe-closed IOException.
                throw await EncodeFailureAsync("writing frame bytes to ffmpeg stdin", codec, args, proc, stderrTask, framesWritten, bytesWritten, ct).ConfigureAwait(false);
            }
            // Rethrown only after the channel has drained. A render failure therefore surfaces
            // with its original stack trace instead of the encoder seeing a short stream and
            // failing first.
            renderException?.Throw();

            // Closing stdin is ffmpeg's end-of-input signal. Without it WaitForExitAsync would
            // never return, because ffmpeg keeps waiting for more frames.
            await stdin.DisposeAsync().ConfigureAwait(false);
            stdin = null;
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            if (proc.ExitCode != 0)
                throw await EncodeFailureAsync("waiting for the encoder to finalize", codec, args, proc, stderrTask, framesWritten, bytesWritten, ct).ConfigureAwait(false);
            // Awaited last so the stdout drain finishes only after the process has exited.
            await stdoutDrain.ConfigureAwait(false);
            return framesWithContent;
        }
        finally
        {
            // On every path — completed export or mid-flight failure — stop the producer
            // before the reader's own resources go away.
            producerCts.Cancel();
            reg.Dispose();
            if (process is not null)
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }
            try { stdin?.Dispose(); } catch (IOException) { }
            // The producer must finish before leftovers are drained. Otherwise it could write a
            // frame after the drain and that frame would never be disposed.
            await producer.ConfigureAwait(false);
            // Unhooked only after the producer has stopped, so late skip reports from the last
            // render are still forwarded.
            _timelineRenderer.LayerSkipped -= forwardSkipped;
            while (channel.Reader.TryRead(out var leftover)) leftover.Dispose();
            process?.Dispose();
            producerCts.Dispose();
        }
    }

    private static async Task<Exception> EncodeFailureAsync(string stage, string encoder, string args, Process process, Task<string> stderrTask, int framesWritten, long bytesWritten, CancellationToken ct)
    {
        // Give ffmpeg a bounded moment to exit so its exit code and stderr are available.
        try
        {
            // Waits at most ten seconds. A hung ffmpeg must not turn an encode failure into a
            // hang.
            using var reap = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await process.WaitForExitAsync(reap.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }

        string stderr = "";
        // Stderr gets five more seconds. An empty message is better than blocking the error
        // report.
        try { stderr = await stderrTask.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false); }
        catch { }

        int exitCode = 0;
        // Exit code 0 here means unknown, because the process may not have exited.
        try { exitCode = process.HasExited ? process.ExitCode : 0; }
        catch { }
        return FfmpegEncodeException.Create(stage, encoder, args, exitCode, stderr, framesWritten, bytesWritten);
    }

    /// <summary>
    /// Hardware is detected by name fragment only. Any encoder name without these fragments counts
    /// as software.
    /// </summary>
    private static bool IsHardwareEncoder(string codec)
        => codec.Contains("nvenc", StringComparison.OrdinalIgnoreCase)
           || codec.Contains("_qsv", StringComparison.OrdinalIgnoreCase)
           || codec.Contains("_amf", StringComparison.OrdinalIgnoreCase);

    private static bool IsCancellation(Exception ex, CancellationToken ct)
        => ct.IsCancellationRequested || ex is OperationCanceledException;

    /// <summary>
    /// Muxes the mixed timeline audio with the encoded video, re-measuring the result and
    /// adjusting gain and output trim until loudness and true peak meet the requested settings.
    /// </summary>
    private static async Task<ExportAudioMeasurement> MuxAudioPassAsync(string ffmpeg, Dalrenor.Core.Models.Timeline timeline, IReadOnlyList<AudioClipSegment> segments, string videoPath, string outputPath, ExportRange range, ExportAudioSettings audio, bool hdr, CancellationToken ct)
    {
        const double peakCeiling = -1.0;

        async Task WriteMix(Stream stream, CancellationToken token)
        {
            // The mix is streamed one second of frames at a time (timeline.Fps frames per chunk).
            // The last chunk is shorter when the range is not a whole number of seconds. For
            // example, a 100-frame range at 30 fps gives chunks of 30, 30, 30 and 10 frames.
            for (int start = range.StartFrame; start < range.EndFrame; start += timeline.Fps)
            {
                token.ThrowIfCancellationRequested();
                int count = Math.Min(timeline.Fps, range.EndFrame - start);
                // The mix is 48 kHz stereo float. These numbers must match the rate and channel
                // count passed to the mux and decode calls, or the raw PCM stream will be misread.
                float[] samples = MixAudioChunk(segments, start, count, timeline.Rate, ExportAudioMaster.MixSampleRate, ExportAudioMaster.MixChannels);
                // The float samples are copied to bytes in the machine's native byte order for the
                // raw pipe.
                var bytes = new byte[samples.Length * sizeof(float)];
                Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
            }
        }

        var input = await ExportAudioMaster.MeasureAsync(ffmpeg, audio, null, WriteMix, ct).ConfigureAwait(false);
        // Gain is the distance from the measured input loudness to the target. For example, a
        // target of -14 LUFS over an input of -20 LUFS gives +6 dB. When the input has no
        // integrated loudness, for example silence, the difference is null and the gain starts at
        // 0.
        double gain = (audio.TargetLufs - input.IntegratedLufs) ?? 0;
        // With no measurable input loudness there is no loudness target, so later passes only
        // correct the true peak.
        double? target = input.IntegratedLufs is null ? null : audio.TargetLufs;
        double outputTrim = 0;
        // Loops for up to four mux passes (pass 0 to 3). Each pass re-encodes the full mix and
        // re-measures the encoded file, because the filter chain and the encoder can shift
        // loudness and true peak away from what the input measurement predicted.
        for (int pass = 0; ; pass++)
        {
            // The limiter is switched on only when the predicted peak would pass the ceiling. For
            // example, an input peak of -3 dBTP with +6 dB of gain predicts +3 dBTP, which is
            // above -1.
            bool limit = audio.Limiter && input.TruePeakDbtp + gain > peakCeiling;
            var filter = ExportAudioMaster.MasterFilter(audio, gain, limit, outputTrim);
            var muxArgs = ExportEncodeArguments.BuildAudioMuxArguments(videoPath, outputPath, ExportAudioMaster.MixSampleRate, ExportAudioMaster.MixChannels, hdr, audio, filter);
            await ExportAudioMaster.RunAsync(ffmpeg, muxArgs, WriteMix, ct, null).ConfigureAwait(false);
            var measured = await ExportAudioMaster.MeasureAsync(ffmpeg, audio, outputPath, null, ct).ConfigureAwait(false);

            // Overshoot above the -1 dBTP ceiling. It only counts when the limiter is requested,
            // and a missing peak reading counts as no overshoot.
            double overPeak = audio.Limiter ? (measured.TruePeakDbtp - peakCeiling) ?? 0 : 0;
            double? loudnessError = target is null ? 0 : target - measured.IntegratedLufs;
            // Success needs the peak at or under the ceiling and loudness within ±0.5 LU of the
            // target. A null loudness error, meaning a target existed but the output measured no
            // loudness, never matches this pattern, so it goes on to the adjustment below.
            if (overPeak <= 0 && loudnessError is >= -0.5 and <= 0.5)
                return measured;
            // After the fourth failed measurement the export fails instead of looping forever. The
            // measured values are reported so the user can see how far off the result was.
            if (pass == 3)
                throw new InvalidOperationException($"Could not meet the requested audio settings. Encoded file measured {measured.IntegratedLufs:F1} LUFS and {measured.TruePeakDbtp:F2} dBTP.");
            if (overPeak > 0)
                outputTrim -= overPeak + 0.1;
            if (loudnessError is null)
                gain += 0.25;
            else if (Math.Abs(loudnessError.Value) > 0.5)
                gain += Math.Clamp(loudnessError.Value, -12, 12);
        }
    }

    private async Task<TimelineAudioDecodeResult?> DecodeExportAudioAsync(Dalrenor.Core.Models.Timeline timeline, ExportRange range, CancellationToken cancellationToken)
    {
        LastAudioDiagnostics = Array.Empty<TimelineAudioDiagnostic>();
        LastAudioEffects = Array.Empty<TimelineAudioEffectStatus>();
        // Only visible, unmuted audio tracks with enabled, non-empty clips inside the range count
        // as direct audio.
        bool hasDirectAudioClip = timeline.Tracks.Any(track =>
            track.Type == ClipType.audio && !track.Muted && !track.Hidden
            && track.Clips.Any(clip => clip.Enabled && clip.DurationFrames > 0 && range.Overlaps(clip.StartFrame, clip.EndFrame) && !IsNestedSequence(clip)));
        // Nested sequences can carry audio on any track type, so track type is not checked.
        bool hasNestedSequence = timeline.Tracks.Any(track =>
            !track.Muted && !track.Hidden
            && track.Clips.Any(clip => clip.Enabled && clip.DurationFrames > 0 && range.Overlaps(clip.StartFrame, clip.EndFrame) && IsNestedSequence(clip)));
        if (!hasDirectAudioClip && !hasNestedSequence)
            return null;

        var decoded = await _audioDecoder.DecodeAsync(timeline, ResolveAudioPath, ExportAudioMaster.MixSampleRate, ExportAudioMaster.MixChannels, cancellationToken, _timelineLookup, 0, range.StartFrame, range.EndFrame, null).ConfigureAwait(false);
        LastAudioDiagnostics = decoded.Diagnostics;
        LastAudioEffects = decoded.Effects;
        if (decoded.Segments.Count > 0)
            return decoded;

        // Nested-sequence omissions and zero-duration skips are expected and do not count as
        // failures that break the export.
        bool hasRealFailure = decoded.Diagnostics.Any(d =>
            !d.Reason.StartsWith("Nested-sequence audio omitted:", StringComparison.Ordinal)
            && !string.Equals(d.Reason, "Skipped zero-duration clip.", StringComparison.Ordinal));
        // A timeline whose only candidates were nested sequences that yielded nothing exports
        // silently. A direct audio clip that yielded nothing fails the export.
        if (!hasDirectAudioClip && !hasRealFailure)
            return null;

        var reason = decoded.Diagnostics.FirstOrDefault()?.Reason ?? "no enabled audio clips were eligible.";
        throw new InvalidOperationException("Audio export has no usable source audio: " + reason);
    }

    private string? ResolveAudioPath(string mediaRef)
    {
        var resolved = _mediaResolver?.ResolvePath(mediaRef);
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;
        // A known resolver entry that did not resolve, or a loose file the resolver forbids, is
        // never replaced by a raw path on disk.
        if (_mediaResolver is not null && (_mediaResolver.Entry(mediaRef) is not null || _mediaResolver.IsBlocked(new MediaManifestEntry { Source = MediaSource.External(mediaRef) })))
            return null;
        // With no resolver, the media reference is tried as a file path as it stands.
        return File.Exists(mediaRef) ? mediaRef : null;
    }

    public static float[] MixAudioChunk(IReadOnlyList<AudioClipSegment> segments, int startFrame, int frameCount, FrameRate fps, int sampleRate = 48000, int channelCount = 2)
    {
        ArgumentNullException.ThrowIfNull(segments);
        return AudioMixer.Mix(segments, startFrame, frameCount, fps, sampleRate, channelCount, false);
    }

    /// <summary>
    /// Starts ffmpeg with all three standard streams redirected and no window.
    /// </summary>
    private static System.Diagnostics.Process StartFfmpegProcess(string ffmpegPath, string args)
    {
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = ffmpegPath, Arguments = args, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
        if (process is null) throw new InvalidOperationException("Failed to start FFmpeg process.");
        return process;
    }

    /// <summary>
    /// Whether the clip is a nested sequence, by its source or media type.
    /// </summary>
    internal static bool IsNestedSequence(Clip clip) => clip.SourceClipType == ClipType.sequence || clip.MediaType == ClipType.sequence;
}
