/*
 * Turns one media file into a TranscriptionResult of timed words. TranscribeAsync checks the path,
 * probes for an audio stream and its duration, and gets a model path. It then takes a process-wide
 * gate and reuses one cached WhisperFactory to decode each window. Each window's segments become
 * WhisperMappedSegment and WhisperMappedToken values, which WhisperTranscriptMapper.AppendWindow
 * splices into the result together with that window's silence ranges. The gate and the factory
 * cache are static, so every instance shares them.
 */
using Dalrenor.Core.Transcription;
using Dalrenor.Media.Audio;
using Whisper.net;

namespace Dalrenor.Media.Transcription;

/// <summary>
/// Local transcription through Whisper.NET. Audio is read with <c>ffmpeg</c>
/// as 16 kHz mono in bounded, overlapping windows; tokens carry DTW times
/// on the mixdown sample axis.
/// </summary>
public sealed class WhisperNetTranscriptionProvider : ITranscriptionProvider
{
    /// <summary>
    /// Every read asks the audio source for this rate with one channel, and the 800-sample floor
    /// below assumes it (800 samples is 0.05 s).
    /// </summary>
    public const int SampleRate = 16_000;
    public const double WindowSeconds = 480.0;
    /// <summary>
    /// Half of this overlap, 0.5 s, is trimmed from the decoded length of every window except the
    /// last and is used as the least split point of every window except the first.
    /// </summary>
    public const double OverlapSeconds = 1.0;

    /// <summary>
    /// Lets one transcription at a time through, across all instances, so the shared factory is
    /// never used by two runs at once.
    /// </summary>
    private static readonly SemaphoreSlim RunGate = new(1, 1);
    /// <summary>
    /// Guards _factory and _factoryPath; the cache holds one factory, keyed by model path.
    /// </summary>
    private static readonly object FactoryGate = new();
    private static WhisperFactory? _factory;
    private static string? _factoryPath;

    private readonly IAudioSource _audio;
    private readonly IMediaProbe _probe;
    private readonly Func<CancellationToken, Task<string>> _ensureModel;

    /// <summary>
    /// Each null dependency falls back to the ffmpeg-based reader and probe and the default model
    /// store.
    /// </summary>
    public WhisperNetTranscriptionProvider(
        IAudioSource? audio = null,
        IMediaProbe? probe = null,
        Func<CancellationToken, Task<string>>? ensureModel = null)
    {
        _audio = audio ?? new FfmpegAudioSource(null);
        _probe = probe ?? new FfmpegMediaProbe();
        _ensureModel = ensureModel ?? WhisperModelStore.EnsureDefaultAsync;
    }

    public TranscriptionProvider Provider => TranscriptionProvider.local;

    public async Task<TranscriptionResult> TranscribeAsync(
        string mediaPath, string? language = null, CancellationToken cancellationToken = default)
    {
        // Path checks run before any probe or model download, so bad input fails fast.
        if (string.IsNullOrWhiteSpace(mediaPath))
            throw new ArgumentException("Path cannot be empty.", nameof(mediaPath));
        if (!File.Exists(mediaPath))
            throw new FileNotFoundException("Media file not found.", mediaPath);

        MediaProbeResult probe;
        // Cancellation passes through unchanged; any other probe failure is rethrown with setup
        // guidance.
        try
        {
            probe = await _probe.ProbeAsync(mediaPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                "Whisper transcription needs the pinned ffprobe beside the app (or DALRENOR_FFPROBE_PATH / DALRENOR_FFMPEG_DIR). " + ex.Message, ex);
        }

        if (!probe.HasAudio)
            throw new InvalidOperationException("The media file does not contain an audio stream.");

        // A zero or negative probed duration becomes 0.01 s; the 0.08 s floor in the loop then
        // reads nothing, so such a file yields an empty result.
        var duration = Math.Max(0.01, probe.DurationSeconds);
        var resolvedLanguage = ResolveLanguage(language);

        string modelPath;
        try
        {
            modelPath = await _ensureModel(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                "Whisper English model is not available. " + ex.Message, ex);
        }

        // The model is fetched before this wait, so downloads do not hold the gate.
        await RunGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WhisperFactory factory;
            try
            {
                factory = GetFactory(modelPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not load Whisper model at {modelPath}. {ex.Message}", ex);
            }

            // A non-null hint is stored as given, so "auto" or "en-US" stays in Language while
            // decoding uses the resolved code.
            var result = new TranscriptionResult { Language = language ?? resolvedLanguage };

            // Each window is at most 480 s with 1 s overlap, so the start
            // advances by 479 s; only that bounded span is read (no whole-file PCM).
            var windowStart = 0.0;
            while (windowStart < duration)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The last window gets only the remaining time; a tail under 0.08 s is not read.
                var budget = Math.Min(WindowSeconds, duration - windowStart);
                if (budget < 0.08) break;

                AudioBuffer window;
                try
                {
                    window = await _audio
                        .ReadAudioAsync(mediaPath, SampleRate, 1, windowStart, budget, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException) when (windowStart > 0)
                {
                    // A read failure after the first window ends the loop and keeps the words
                    // already appended.
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException && windowStart == 0)
                {
                    // Only a failure on the very first read is wrapped; other exceptions on later
                    // windows propagate unchanged.
                    throw new InvalidOperationException(
                        "Whisper transcription needs the pinned ffmpeg beside the app (or DALRENOR_FFMPEG_PATH). " + ex.Message, ex);
                }
                // A window under 0.05 s of audio is skipped but still advances the start, so a
                // short final read ends the loop.
                if (window.Samples.Length < 800)
                {
                    windowStart += WindowSeconds - OverlapSeconds;
                    continue;
                }

                // A fresh processor is built per window while the factory is reused.
                using var processor = factory.CreateBuilder()
                    .WithLanguage(resolvedLanguage)
                    .WithTokenTimestamps()
                    .Build();

                var mappedSegments = new List<WhisperMappedSegment>();
                await foreach (var segment in processor.ProcessAsync(window.Samples, cancellationToken)
                    .ConfigureAwait(false))
                {
                    var tokens = new List<WhisperMappedToken>();
                    foreach (var t in segment.Tokens)
                    {
                        // Token times are relative to this window's mixdown read.
                        var tStart = WhisperTranscriptMapper.CentisecondsToSeconds(t.Start);
                        var tEnd = WhisperTranscriptMapper.CentisecondsToSeconds(t.End);
                        // A negative DtwTimestamp marks a token without a DTW time and maps to
                        // null.
                        double? dtw = t.DtwTimestamp >= 0
                            ? WhisperTranscriptMapper.CentisecondsToSeconds(t.DtwTimestamp)
                            : null;
                        tokens.Add(new WhisperMappedToken(t.Text ?? "", tStart, tEnd) { DtwTime = dtw });
                    }

                    mappedSegments.Add(new WhisperMappedSegment
                    {
                        Text = segment.Text ?? "",
                        Start = segment.Start.TotalSeconds,
                        End = segment.End.TotalSeconds,
                        Tokens = tokens,
                    });
                }

                // Silence ranges inside the window guide where its words are
                // spliced; only the final window counts up to its full length.
                var ranges = SilenceDetector.AnalyzeSamples(
                    window.Samples,
                    window.SampleRate,
                    new SilenceDetectionOptions { SpeechPaddingSeconds = 0 });
                // For a 1000 s file, windows start at 0, 479 and 958; only the last has 42 s left,
                // at most 480, so it is final. Earlier windows count at most 479.5 s, and their
                // minimum split is 0 for the first and 0.5 s after that.
                var isFinalWindow = duration - windowStart <= WindowSeconds;
                var decodedSeconds = Math.Min(
                    (double)window.SampleFrameCount / window.SampleRate,
                    isFinalWindow ? budget : budget - OverlapSeconds * 0.5);
                var minSplitSeconds = windowStart == 0 ? 0 : OverlapSeconds * 0.5;
                WhisperTranscriptMapper.AppendWindow(
                    result, mappedSegments, ranges, windowStart, minSplitSeconds, decodedSeconds);

                // Ends here rather than advancing past the duration.
                if (isFinalWindow) break;
                windowStart += WindowSeconds - OverlapSeconds;
            }

            // The flat text is rebuilt from every appended word, joined by single spaces.
            result.Text = string.Join(" ", result.Words.Select(w => w.Text));
            return result;
        }
        finally
        {
            RunGate.Release();
        }
    }

    /// <summary>Decode language policy: empty, whitespace, or "auto"
    /// → <c>en</c>; primary tag of BCP-47-ish hints (<c>en-US</c>, <c>EN</c>)
    /// → lowercased first two letters.</summary>
    public static string ResolveLanguage(string? hint)
    {
        // Examples: " EN " gives "en", "pt_BR" gives "pt", "English" gives "en", and "x" falls
        // back to "en".
        if (string.IsNullOrWhiteSpace(hint) || hint.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return "en";
        var tag = hint.Trim();
        var split = tag.IndexOfAny(new[] { '-', '_' });
        if (split > 0) tag = tag[..split];
        if (tag.Length < 2) return "en";
        return tag[..2].ToLowerInvariant();
    }

    /// <summary>
    /// Returns the cached factory when the path matches, ignoring case; otherwise it replaces the
    /// cache.
    /// </summary>
    private static WhisperFactory GetFactory(string modelPath)
    {
        lock (FactoryGate)
        {
            if (_factory is not null && string.Equals(_factoryPath, modelPath, StringComparison.OrdinalIgnoreCase))
                return _factory;

            // The cache is cleared before verification, so a failed check or load leaves no stale
            // factory behind.
            _factory?.Dispose();
            _factory = null;
            _factoryPath = null;
            // Verify the model file before it is loaded.
            WhisperModelStore.VerifyPinned(modelPath);

            // DTW timestamps with the BaseEn alignment-heads preset are what fill each token's
            // DtwTimestamp.
            _factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions
            {
                UseDtwTimeStamps = true,
                HeadsPreset = WhisperAlignmentHeadsPreset.BaseEn,
            });
            _factoryPath = modelPath;
            return _factory;
        }
    }
}

/// <summary>Seconds-resolution token for chunk splicing (immutable).</summary>
/// <param name="Text">Token text.</param>
/// <param name="Start">Start seconds on the mixdown sample axis.</param>
/// <param name="End">End seconds on the mixdown sample axis.</param>
public record struct WhisperMappedToken(string Text, double Start, double End)
{
    /// <summary>
    /// Null when the model gave no DTW time for this token.
    /// </summary>
    public double? DtwTime { get; set; }
}

/// <summary>Segment text and its timed tokens (seconds), mono mixdown axis.</summary>
public sealed class WhisperMappedSegment
{
    /// <summary>
    /// Defaults to empty so a segment built without tokens is never null.
    /// </summary>
    public IReadOnlyList<WhisperMappedToken> Tokens { get; init; } = [];
    public string Text { get; init; } = "";
    public double Start { get; init; }
    public double End { get; init; }
}
