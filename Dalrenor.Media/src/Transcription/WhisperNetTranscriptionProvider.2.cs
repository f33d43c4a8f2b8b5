/*
 * Transcribes a media file's audio by probing it for an audio stream and a duration, obtaining a
 * model path, then feeding 16 kHz mono PCM to a Whisper processor in windows that overlap by one
 * second. Each window's segment and token times are shifted by the window start, and the collected
 * segments go to WhisperTranscriptMapper.FromSegments. Words and segments that start at or past
 * the probed duration are then removed. A static semaphore admits one transcription at a time, and
 * a lock-guarded static factory is reused while the model path stays the same.
 */
using Dalrenor.Core.Transcription;
using Dalrenor.Media.Audio;
using Whisper.net;

namespace Dalrenor.Media.Transcription;

/// <summary>
/// English-first Whisper.net <see cref="ITranscriptionProvider"/>.
/// Decodes 16 kHz mono PCM locally in overlapping windows, runs the local Whisper model,
/// and maps segment/token timings to <see cref="TranscriptionResult"/>.
/// </summary>
public sealed class WhisperNetTranscriptionProvider : ITranscriptionProvider
{
    /// <summary>Sample rate fed to Whisper; the mapping back to source time relies on it.</summary>
    public const int SampleRate = 16_000;

    /// <summary>Analysis window in seconds read from the media per pass.</summary>
    public const double WindowSeconds = 480.0;

    /// <summary>Overlap between consecutive windows, in seconds.</summary>
    public const double OverlapSeconds = 1.0;

    /// <summary>Whisper.net's native backend is not reentrant; serialise native work per process.</summary>
    private static readonly SemaphoreSlim RunGate = new(1, 1);
    /// <summary>
    /// Guards _factoryPath and _factory, which every instance shares; GetFactory reads and replaces
    /// them only under this lock.
    /// </summary>
    private static readonly object FactoryGate = new();

    /// <summary>
    /// Path the cached factory was loaded from, compared case-insensitively to decide whether it
    /// can be reused.
    /// </summary>
    private static string? _factoryPath;
    private static WhisperFactory? _factory;

    private readonly IAudioSource _audio;
    private readonly IMediaProbe _probe;
    private readonly Func<CancellationToken, Task<string>> _ensureModel;

    /// <summary>Optional seams keep tests on synthetic PCM; production resolves bundled ffmpeg/ffprobe + pinned model.</summary>
    public WhisperNetTranscriptionProvider(
        IAudioSource? audio = null,
        IMediaProbe? probe = null,
        Func<CancellationToken, Task<string>>? ensureModel = null)
    {
        _audio = audio ?? new FfmpegAudioSource();
        _probe = probe ?? new FfmpegMediaProbe();
        _ensureModel = ensureModel ?? WhisperModelStore.EnsureDefaultAsync;
    }

    /// <inheritdoc />
    public TranscriptionProvider Provider => TranscriptionProvider.WhisperNet;

    /// <inheritdoc />
    public async Task<TranscriptionResult> TranscribeAsync(
        string mediaPath,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
        {
            throw new ArgumentException("Path cannot be empty.", nameof(mediaPath));
        }

        if (!File.Exists(mediaPath))
        {
            throw new FileNotFoundException("Media file not found.", mediaPath);
        }

        MediaProbeResult probe;
        try
        {
            // Probe failures other than cancellation are rewrapped with setup hints; cancellation
            // propagates unchanged.
            probe = await _probe.ProbeAsync(mediaPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                "Whisper transcription needs the pinned ffprobe beside the app (or DALRENOR_FFPROBE_PATH / DALRENOR_FFMPEG_DIR). " + ex.Message,
                ex);
        }

        if (!probe.HasAudio)
        {
            throw new InvalidOperationException("The media file does not contain an audio stream.");
        }

        // A zero or negative probed duration becomes 0.01 s, which is below the 0.08 s window
        // minimum, so no window is read and the result is empty rather than an error.
        var duration = Math.Max(0.01, probe.DurationSeconds);
        var whisperLang = ResolveLanguage(language);

        string modelPath;
        try
        {
            modelPath = await _ensureModel(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                $"Whisper English model is not available. {ex.Message}",
                ex);
        }

        // Native Whisper is not reentrant across concurrent inference calls in one process;
        // only one transcription runs at a time.
        await RunGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WhisperFactory factory;
            try
            {
                // Loaded inside RunGate, so replacing and disposing a factory never overlaps
                // another transcription's processors.
                factory = GetFactory(modelPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not load Whisper model at {modelPath}. {ex.Message}",
                    ex);
            }

            var mapped = new List<WhisperMappedSegment>();
            // Each window advances by WindowSeconds minus OverlapSeconds; for a 1000 s file the
            // windows start at 0, 479 and 958, and the last one is 42 s long.
            var start = 0.0;
            while (start < duration)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var windowSeconds = Math.Min(WindowSeconds, duration - start);
                // A tail shorter than 0.08 s is not read at all.
                if (windowSeconds < 0.08)
                {
                    break;
                }

                AudioBuffer buffer;
                try
                {
                    // On a later window an InvalidOperationException ends paging and keeps the
                    // segments already mapped, while other failures propagate; on the first window
                    // any non-cancellation failure is rewrapped with setup hints.
                    buffer = await _audio.ReadAudioAsync(
                        mediaPath,
                        sampleRate: SampleRate,
                        channels: 1,
                        startSeconds: start,
                        durationSeconds: windowSeconds,
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException) when (start > 0d)
                {
                    // ffmpeg refuses seeks/durations past EOF - stop paging, keep what's mapped.
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException && start == 0d)
                {
                    throw new InvalidOperationException(
                        "Whisper transcription needs the pinned ffmpeg beside the app (or DALRENOR_FFMPEG_PATH). " + ex.Message,
                        ex);
                }

                // SampleRate / 20 is 800 samples (50 ms); a shorter buffer skips inference, but
                // start still advances below.
                if (buffer.Samples.Length >= SampleRate / 20)
                {
                    // A fresh processor is built per window and disposed when that window's
                    // segments are consumed.
                    using var processor = factory
                        .CreateBuilder()
                        .WithLanguage(whisperLang)
                        .WithTokenTimestamps()
                        .Build();

                    // Drop segments and tokens lying entirely inside the overlap already
                    // covered by the previous window.
                    var keepAfter = start <= 0 ? -1.0 : OverlapSeconds - 0.5;
                    // keepAfter is -1 on the first window, so nothing is dropped there; on later
                    // windows it is 0.5 s window-relative, so a segment ending at 0.4 s into the
                    // window lies in audio already covered and is skipped.
                    await foreach (var segment in processor
                        .ProcessAsync(buffer.Samples, cancellationToken: cancellationToken)
                        .ConfigureAwait(false))
                    {
                        var segmentStart = segment.Start.TotalSeconds;
                        var segmentEnd = segment.End.TotalSeconds;
                        if (segmentEnd <= keepAfter)
                        {
                            continue;
                        }

                        var tokens = new List<WhisperMappedToken>();
                        foreach (var token in segment.Tokens)
                        {
                            // Token times are converted from centiseconds, while segment times
                            // arrive as TimeSpan values.
                            var tokenStart = WhisperTranscriptMapper.CentisecondsToSeconds(token.Start);
                            var tokenEnd = WhisperTranscriptMapper.CentisecondsToSeconds(token.End);
                            // A token is dropped only when both ends fall at or before keepAfter,
                            // so a token straddling the cutoff is kept.
                            if (tokenEnd <= keepAfter && tokenStart <= keepAfter)
                            {
                                continue;
                            }

                            tokens.Add(new WhisperMappedToken(token.Text ?? "", tokenStart, tokenEnd));
                        }

                        // Segment times are shifted by start here and tokens through OffsetTokens,
                        // so everything in mapped is source-relative.
                        mapped.Add(new WhisperMappedSegment
                        {
                            Text = segment.Text ?? "",
                            Start = segmentStart + start,
                            End = segmentEnd + start,
                            Tokens = OffsetTokens(tokens, start),
                        });
                    }
                }

                start += WindowSeconds - OverlapSeconds;
            }

            // The caller's hint is passed as the language when given, otherwise the resolved code;
            // TrimToMedia edits the mapper's lists in place.
            return TrimToMedia(WhisperTranscriptMapper.FromSegments(mapped, language ?? whisperLang), duration);
        }
        finally
        {
            // Released in finally so that a failure or cancellation does not block later
            // transcriptions.
            RunGate.Release();
        }
    }

    private static List<WhisperMappedToken> OffsetTokens(List<WhisperMappedToken> tokens, double offset)
    {
        // The first window needs no shift, so the same list is returned without copying.
        if (offset == 0)
        {
            return tokens;
        }

        return tokens
            .Select(t => new WhisperMappedToken(t.Text, t.Start + offset, t.End + offset))
            .ToList();
    }

    private static TranscriptionResult TrimToMedia(TranscriptionResult result, double duration)
    {
        // Only items starting at or after the duration are removed; one that starts before it but
        // ends after it keeps its end time.
        result.Words.RemoveAll(w => w.Start >= duration);
        result.Segments.RemoveAll(s => s.Start >= duration);
        return result;
    }

    /// <summary>Resolve user hints for Whisper: default English when unset or "auto".</summary>
    public static string ResolveLanguage(string? hint)
    {
        // Examples: "en-US" gives "en", "PT_br" gives "pt", "fra" gives "fr", and a single letter
        // such as "x" falls back to "en".
        if (string.IsNullOrWhiteSpace(hint) || hint.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return "en";
        }

        var normalized = hint.Trim();
        var dash = normalized.IndexOfAny(['-', '_']);
        if (dash > 0)
        {
            normalized = normalized[..dash];
        }

        return normalized.Length >= 2 ? normalized[..2].ToLowerInvariant() : "en";
    }

    private static WhisperFactory GetFactory(string modelPath)
    {
        lock (FactoryGate)
        {
            if (_factory is not null &&
                string.Equals(_factoryPath, modelPath, StringComparison.OrdinalIgnoreCase))
            {
                return _factory;
            }

            // The old factory is disposed before another path is loaded, and the cache fields are
            // cleared first so that a failed verify or load leaves nothing pointing at the
            // disposed factory.
            _factory?.Dispose();
            _factory = null;
            _factoryPath = null;

            // The model file is checked before it is loaded; if it throws, the cache stays empty
            // and the caller rewraps the error.
            WhisperModelStore.VerifyPinned(modelPath);
            _factory = WhisperFactory.FromPath(modelPath);
            _factoryPath = modelPath;
            return _factory;
        }
    }
}
