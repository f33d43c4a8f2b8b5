/*
 * A test double that records the path and language of each TranscribeAsync call and counts the
 * calls. Each call returns either the fixed result given at construction or a generated nine-word
 * transcript. MakeTranscript lays the words out evenly: each lasts wordDurationSeconds and the
 * next starts gapSeconds later. A single segment covers the whole text.
 */
namespace Dalrenor.Core.Transcription;

/// <summary>Deterministic provider for tests.</summary>
public sealed class FakeTranscriptionProvider : ITranscriptionProvider
{
    /// <summary>
    /// When null, every call builds a fresh default transcript.
    /// </summary>
    private readonly TranscriptionResult? _result;

    public FakeTranscriptionProvider(TranscriptionResult? result = null, TranscriptionProvider provider = TranscriptionProvider.local)
    {
        _result = result;
        Provider = provider;
    }

    public TranscriptionProvider Provider { get; }
    public string? LastMediaPath { get; private set; }
    public string? LastLanguage { get; private set; }
    public int TranscribeCallCount { get; private set; }

    public Task<TranscriptionResult> TranscribeAsync(string mediaPath, string? language = null,
        CancellationToken cancellationToken = default)
    {
        // Throws before recording anything, so the counters stay unchanged. Whitespace-only paths
        // are accepted here.
        if (string.IsNullOrEmpty(mediaPath)) throw new ArgumentException("Path cannot be null or empty.", nameof(mediaPath));
        LastMediaPath = mediaPath;
        LastLanguage = language;
        TranscribeCallCount++;
        // The caller's language flows into the generated transcript; null becomes "en-US".
        return Task.FromResult(_result ?? MakeTranscript(new[] { "the", "quick", "brown", "fox", "jumps", "over", "the", "lazy", "dog" },
            0, 0.4, 0.1, language ?? "en-US"));
    }

    /// <summary>Build a transcript from words at predictable timings.</summary>
    public static TranscriptionResult MakeTranscript(IReadOnlyList<string> words,
        double start = 0, double wordDurationSeconds = 0.4, double gapSeconds = 0.1, string language = "en-US")
    {
        var timed = new List<TranscriptionWord>(words.Count);
        for (int i = 0; i < words.Count; i++)
        {
            // With the defaults, word i = 2 starts at 0 + 2 × 0.5 = 1.0 and ends at 1.4.
            double t = start + i * (wordDurationSeconds + gapSeconds);
            timed.Add(new TranscriptionWord { Text = words[i], Start = t, End = t + wordDurationSeconds });
        }
        string text = string.Join(" ", words);
        var segments = new List<TranscriptionSegment>();
        // An empty word list gives empty text and no segments.
        if (timed.Count > 0)
            segments.Add(new TranscriptionSegment { Text = text, Start = timed[0].Start!.Value, End = timed[^1].End!.Value });
        return new TranscriptionResult { Text = text, Language = language, Words = timed, Segments = segments };
    }
}
