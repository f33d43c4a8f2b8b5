/*
 * Builds a read-only index over a timeline transcript. The constructor groups the transcript's
 * words into display rows. Search narrows those rows and steps through the matches, and the
 * selection helpers turn a word range into a cut plan confined to one track. The static loaders
 * get the transcript through TimelineTranscriptBuilder; the cached variant passes a provider that
 * throws whenever real transcription would be needed. Classify and ClearCachedForTimeline walk the
 * same speech media paths without transcribing. The query, the visible rows and the cursor are the
 * only state that changes after construction.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Transcription;

/// <summary>Read-only Premiere-style transcript indexing over the active timeline.</summary>
public sealed class TranscriptIndexViewModel
{
    /// <summary>
    /// A run that already holds this many words is flushed before the next word is added, so long
    /// unpunctuated speech still breaks into rows.
    /// </summary>
    private const int MaxRowWords = 48;

    private readonly TimelineTranscript _transcript;
    private readonly IReadOnlyList<TranscriptIndexRow> _rows;
    /// <summary>
    /// Either the same list as _rows when the query is empty, or a filtered copy that
    /// SetSearchQuery replaces.
    /// </summary>
    private IReadOnlyList<TranscriptIndexRow> _visibleRows;
    private string _searchQuery = "";
    /// <summary>
    /// The value -1 means no match has been shown yet, so the first MoveToNextSearchResult lands on
    /// index 0.
    /// </summary>
    private int _searchCursor = -1;

    public TranscriptIndexViewModel(
        TimelineTranscript transcript,
        FrameRate fps,
        bool dropFrame = false)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        if (fps.Numerator <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "Frame rate must be positive.");

        _transcript = transcript;
        Rate = fps;
        DropFrame = dropFrame;
        // Row building takes the exact FramesPerSecond as its one-second gap threshold, not the
        // integer Fps exposed below.
        _rows = BuildRows(transcript, fps.FramesPerSecond);
        _visibleRows = _rows;
    }

    public int Fps => Rate.Nominal;
    public FrameRate Rate { get; }
    public bool DropFrame { get; }
    public IReadOnlyList<TimelineWord> Words => _transcript.Words;
    public IReadOnlyList<TranscriptIndexRow> Rows => _rows;
    public IReadOnlyList<TranscriptIndexRow> VisibleRows => _visibleRows;
    public string SearchQuery => _searchQuery;
    public bool IsEmpty => Words.Count == 0;

    /// <summary>
    /// Builds the index from the active timeline's transcript via
    /// <see cref="TimelineTranscriptBuilder"/>.
    /// </summary>
    public static async Task<TranscriptIndexViewModel> LoadAsync(
        ProjectSession session,
        ITranscriptionProvider provider,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The timeline is read before the await, so rate and drop-frame come from the timeline
        // that was active when loading began.
        var timeline = session.ActiveTimeline;
        var transcript = await TimelineTranscriptBuilder
            .BuildAsync(session, provider, language, cancellationToken)
            .ConfigureAwait(false);
        return new TranscriptIndexViewModel(transcript, timeline.Rate, timeline.UsesDropFrame);
    }

    /// <summary>
    /// Index reads the same cache Captions generation writes; it never runs
    /// transcription itself.
    /// </summary>
    public static Task<TranscriptIndexViewModel> LoadCachedAsync(
        ProjectSession session,
        CancellationToken cancellationToken = default) =>
        LoadAsync(session, CacheOnlyProvider.Instance, language: null, cancellationToken);

    /// <summary>
    /// Classification without transcribing: speech media counts as uncached
    /// until a cached transcript exists for one of its resolved paths.
    /// </summary>
    public static TranscriptIndexAvailability Classify(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var speech = false;
        var cached = false;
        // Every speech path is visited; a single cached path among them is enough for Cached.
        foreach (var path in SpeechMediaPaths(session))
        {
            speech = true;
            if (TranscriptDiskCache.HasCached(path))
                cached = true;
        }

        if (!speech)
            return TranscriptIndexAvailability.NoSpeechMedia;
        if (!cached)
            return TranscriptIndexAvailability.UncachedSpeech;
        return TranscriptIndexAvailability.Cached;
    }

    /// <summary>
    /// Deletes the cached transcripts of the timeline's speech media, leaving the clips as they are.
    /// </summary>
    public static void ClearCachedForTimeline(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        foreach (var path in SpeechMediaPaths(session))
            File.Delete(TranscriptDiskCache.PathForKey(TranscriptDiskCache.KeyForPath(path)));
    }

    /// <summary>
    /// The run of consecutive words on one track around the anchor word (from the first word when
    /// there is no anchor), as word indexes, so that a whole selection stays cuttable by
    /// <see cref="CreateCutPlan"/>; null for an unknown anchor or an empty transcript.
    /// </summary>
    public (int First, int Last)? SelectableRangeForTrack(int? anchorWordIndex)
    {
        // The anchor is a word's Index value, not a list position, so it is mapped to a position
        // first. FindIndex gives -1 for an unknown anchor, and with no anchor an empty transcript
        // gives 0 >= Count; the check below turns both into null.
        var position = anchorWordIndex is { } index ? Words.ToList().FindIndex(w => w.Index == index) : 0;
        if (position < 0 || position >= Words.Count)
            return null;
        var track = Words[position].TrackIndex;
        int first = position, last = position;
        // Grows the run outward while neighbours in list order share the track. For example, with
        // tracks [0,0,1,1,1,0] and the anchor at position 3, the run covers positions 2 to 4.
        while (first > 0 && Words[first - 1].TrackIndex == track)
            first--;
        while (last < Words.Count - 1 && Words[last + 1].TrackIndex == track)
            last++;
        return (Words[first].Index, Words[last].Index);
    }

    public int? SeekFrameForWord(int wordIndex) =>
        Words.FirstOrDefault(w => w.Index == wordIndex)?.StartFrame;

    /// <summary>
    /// The interval is half-open: a word ending at frame 120 does not match playhead 120. Where
    /// words overlap, the first in list order wins.
    /// </summary>
    public TimelineWord? ActiveWordAtFrame(int playheadFrame) =>
        Words.FirstOrDefault(w => playheadFrame >= w.StartFrame && playheadFrame < w.EndFrame);

    public void SetSearchQuery(string? query)
    {
        var normalized = query?.Trim() ?? "";
        // Repeating the same trimmed text keeps the cursor, so navigation is not reset.
        if (string.Equals(normalized, _searchQuery, StringComparison.Ordinal))
            return;

        _searchQuery = normalized;
        _searchCursor = -1;
        // The whole query is one case-insensitive substring of the row text, not separate terms as
        // in TranscriptSearch.
        _visibleRows = normalized.Length == 0
            ? _rows
            : _rows.Where(r => r.Text.Contains(normalized, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public TranscriptIndexRow? MoveToNextSearchResult()
    {
        if (_searchQuery.Length == 0 || _visibleRows.Count == 0)
            return null;
        // The cursor wraps around; with 3 visible rows it goes 0, 1, 2, 0.
        _searchCursor = (_searchCursor + 1) % _visibleRows.Count;
        return _visibleRows[_searchCursor];
    }

    public WordCutPlan CreateCutPlan(
        int anchorWordIndex,
        int extentWordIndex,
        CutAggressiveness aggressiveness = CutAggressiveness.balanced)
    {
        // The selection may run in either direction, and it takes every word whose Index lies
        // between the two ends, whatever its list order.
        var first = Math.Min(anchorWordIndex, extentWordIndex);
        var last = Math.Max(anchorWordIndex, extentWordIndex);
        var selected = Words
            .Where(w => w.Index >= first && w.Index <= last)
            .Select(w => w.Index)
            .ToHashSet();
        if (selected.Count == 0)
            throw new ArgumentOutOfRangeException(nameof(anchorWordIndex), "The selection contains no transcript words.");

        // Unselected words in these groups still go to the planner, marked as kept, so it knows
        // what surrounds each cut.
        var groups = _transcript.Groups(null)
            .Where(g => g.Words.Any(w => selected.Contains(w.Index)))
            .ToList();
        var trackIndexes = groups.Select(g => g.TrackIndex).Distinct().ToList();
        // Also fails when no group matched, since the count is then 0.
        if (trackIndexes.Count != 1)
            throw new InvalidOperationException(
                "A transcript Index cut must stay on one track; use remove_words for linked multi-track validation.");

        var keepGapFrames = WordCutPlanner.KeepGapFrames(aggressiveness, Rate.FramesPerSecond);
        var ranges = new List<FrameRange>();
        foreach (var group in groups)
        {
            var words = group.Words
                .Select(w => new WordCutPlanner.Word(w.StartFrame, w.EndFrame, selected.Contains(w.Index)))
                .ToList();
            // Each group is cut only within its own clip start and end frames.
            ranges.AddRange(WordCutPlanner.CutRanges(words, group.ClipStartFrame, group.ClipEndFrame, keepGapFrames));
        }

        // Ranges from neighbouring groups are merged before the split points are worked out.
        var merged = RippleEngine.MergeRanges(ranges);
        var splitFrames = new SortedSet<int>();
        foreach (var range in merged)
        {
            foreach (var group in groups)
            {
                // A split is recorded only strictly inside a clip. For a clip spanning 100 to 200
                // and a merged range 150 to 200, only 150 is added, because 200 is already a clip
                // edge.
                if (range.Start > group.ClipStartFrame && range.Start < group.ClipEndFrame)
                    splitFrames.Add(range.Start);
                if (range.End > group.ClipStartFrame && range.End < group.ClipEndFrame)
                    splitFrames.Add(range.End);
            }
        }

        return new WordCutPlan(trackIndexes[0], merged, splitFrames.ToList());
    }

    /// <summary>
    /// Rows never span groups. A row closes on a speaker change, a gap longer than one second, the
    /// word cap, or a word ending in sentence punctuation.
    /// </summary>
    private static IReadOnlyList<TranscriptIndexRow> BuildRows(TimelineTranscript transcript, double fps)
    {
        var rows = new List<TranscriptIndexRow>();
        foreach (var group in transcript.Groups(null))
        {
            var run = new List<TimelineWord>();

            void Flush()
            {
                if (run.Count == 0)
                    return;
                var words = run.ToArray();
                rows.Add(new TranscriptIndexRow(
                    words[0].Index,
                    words[^1].Index,
                    string.Join(" ", words.Select(w => w.Text)),
                    words[0].StartFrame,
                    words[^1].EndFrame,
                    words[0].Speaker,
                    words));
                run.Clear();
            }

            foreach (var word in group.Words)
            {
                if (run.Count > 0)
                {
                    var previous = run[^1];
                    // At 30 fps, if the previous word ends at 100, a word starting at 131 (gap 31)
                    // opens a new row, while one starting at 130 stays.
                    if (previous.Speaker != word.Speaker
                        || word.StartFrame - previous.EndFrame > fps
                        || run.Count >= MaxRowWords)
                        Flush();
                }

                run.Add(word);
                // The punctuated word joins the row it closes.
                if (word.Text.EndsWith(".", StringComparison.Ordinal)
                    || word.Text.EndsWith("!", StringComparison.Ordinal)
                    || word.Text.EndsWith("?", StringComparison.Ordinal))
                    Flush();
            }

            // The trailing run is flushed at the end of each group so the next group starts a
            // fresh row.
            Flush();
        }

        return rows;
    }

    private static IEnumerable<string> SpeechMediaPaths(ProjectSession session)
    {
        var timeline = session.ActiveTimeline;
        // Duplicate manifest ids collapse to their first entry.
        var entriesById = session.Manifest.Entries
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        foreach (var track in timeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                if (clip.MediaType is not (ClipType.video or ClipType.audio))
                    continue;
                // Clips whose manifest entry is missing or reports no audio are skipped.
                if (!entriesById.TryGetValue(clip.MediaRef, out var entry) || entry.HasAudio == false)
                    continue;

                var path = session.Resolver.ResolvePath(entry);
                if (path != null && File.Exists(path))
                    yield return Path.GetFullPath(path);
            }
        }
    }

    private sealed class CacheOnlyProvider : ITranscriptionProvider
    {
        public static readonly CacheOnlyProvider Instance = new();

        public TranscriptionProvider Provider => TranscriptionProvider.local;

        public Task<TranscriptionResult> TranscribeAsync(
            string mediaPath,
            string? language = null,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("Index reads the transcript cache only. Generate from the Captions tab.");
    }
}
