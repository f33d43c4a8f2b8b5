using System.Diagnostics.CodeAnalysis;

namespace Dalrenor.Core.Export;

/// <summary>
/// What an interchange export carried and what it had to leave behind — the same
/// disclosure a returning editor relies on, produced by the write itself rather than
/// by a parallel model walk.
/// </summary>
/// <remarks>
/// Every count in <see cref="Omissions"/> comes out of the written bytes: each
/// adapter records per element as it emits and produces these rows from the
/// same values it wrote from.
/// </remarks>
public sealed class InterchangeExportReport
{
    /// <summary>Format name shown to the user, e.g. "FCP7 XML".</summary>
    public required string Format { get; init; }

    /// <summary>What the file does not carry; empty when the export is lossless
    /// against the grid model. Joined into one sentence by
    /// <see cref="OmissionSummary"/>.</summary>
    public IReadOnlyList<InterchangeOmission> Omissions { get; init; } = Array.Empty<InterchangeOmission>();

    /// <summary>Items the export did not transport.</summary>
    public IReadOnlyList<string> NotTransported { get; init; } = Array.Empty<string>();

    /// <summary>
    /// One comma-joined summary of every omission, or <c>null</c> when the file
    /// is lossless — computed from <see cref="Omissions"/>, which is the only
    /// place those counts live.
    /// </summary>
    public string? OmissionSummary => Omissions.Count == 0
        ? null
        : string.Join(", ", Omissions.Select(o => $"{o.Count} {(o.Count == 1 ? o.Singular : o.Kind)}"));
}

/// <summary>
/// One thing an export left behind, counted as the file is written — structured,
/// so a matrix or test asserts on the kind and count rather than on the sentence.
/// </summary>
public sealed record InterchangeOmission(
    string Kind,
    int Count,
    string Detail)
{
    /// <summary>
    /// Drops one trailing 's' only: "markers" gives "marker" and "nested speed changes" gives
    /// "nested speed change". A kind not ending in 's' is used unchanged.
    /// </summary>
    internal string Singular => Kind.EndsWith('s') ? Kind[..^1] : Kind;
}

/// <summary>
/// The write-time omission collector. Every adapter that leaves material behind
/// records it as the file is built, and the export reports these counts — so
/// the report is what the bytes carry, never a parallel model walk that a
/// renamed helper or an early return would silently disagree with.
/// </summary>
internal sealed class InterchangeOmissionTally
{
    private readonly List<(string Timeline, int Count)> _markers = new();
    private readonly List<(string Timeline, int Count)> _transitions = new();
    private readonly List<(string Timeline, int Count)> _nestedSpeed = new();
    private readonly List<(string Timeline, string Reason)> _clips = new();

    /// <summary>A timeline was written; its markers and resolved transitions are
    /// recorded, since the file does not carry them.</summary>
    public void TimelineWritten(Models.Timeline timeline)
    {
        // A timeline without markers or transitions adds no row, so per-timeline lists never show
        // a 0.
        if (timeline.Markers.Count > 0) _markers.Add((timeline.Name, timeline.Markers.Count));
        var transitions = timeline.ResolvedTransitions.Count;
        if (transitions > 0) _transitions.Add((timeline.Name, transitions));
    }

    /// <summary>A source the relink model cannot name and locate (a generated seed
    /// caption) was left out of the file — the destination must be disclosed.</summary>
    public void ClipSkipped(Models.Timeline timeline, string reason) =>
        _clips.Add((timeline.Name, reason));

    /// <summary>
    /// A nested sequence written as one carrier clip. A carrier whose speed is not
    /// normal is recorded, since the file does not carry speed on nested sequences.
    /// </summary>
    public void CarrierWritten(Models.Timeline timeline, Models.Clip carrier)
    {
        // The 0.001 tolerance keeps a speed such as 1.0005 counted as normal, while 0.5 is
        // recorded. Each recorded carrier adds a row of 1, so the count is the number of such
        // carriers.
        if (Math.Abs(carrier.Speed - 1.0) > 0.001)
            _nestedSpeed.Add((timeline.Name, 1));
    }

    /// <summary>
    /// Rows always come in the order markers, transitions, nested speed, clips. A kind with nothing
    /// recorded adds no row, so an empty tally gives an empty list and a null summary.
    /// </summary>
    public IReadOnlyList<InterchangeOmission> ToOmissions(string formatName)
    {
        var omissions = new List<InterchangeOmission>();
        if (_markers.Count > 0)
            omissions.Add(new InterchangeOmission("markers", _markers.Sum(m => m.Count),
                $"{formatName} export does not carry timeline markers ({PerTimeline(_markers)})."));

        if (_transitions.Count > 0)
        {
            var transitions = _transitions.Sum(t => t.Count);
            omissions.Add(new InterchangeOmission("transitions", transitions,
                $"{formatName} export does not carry transitions; the clips meet as hard cuts ({PerTimeline(_transitions)})."));
        }

        // Nested sequences written as carrier clips whose speed change the file drops.
        if (_nestedSpeed.Count > 0)
            omissions.Add(new InterchangeOmission("nested speed changes", _nestedSpeed.Count,
                $"{formatName} export does not carry speed on nested sequences; each such carrier plays its nest at normal speed from its trim " +
                $"({PerTimeline(_nestedSpeed)})."));

        if (_clips.Count > 0)
        {
            // Skips sharing a reason collapse into one phrase, so three skips with the same reason
            // read "3 <reason>".
            var reasons = _clips.GroupBy(c => c.Reason)
                .Select(g => $"{g.Count()} {g.Key}")
                .ToList();
            // Clip rows carry a reason rather than a count, so each skip counts as 1 per timeline
            // here.
            var byTimeline = _clips.GroupBy(c => c.Timeline)
                .Select(g => (g.Key, g.Count()))
                .ToList();
            omissions.Add(new InterchangeOmission("clips", _clips.Count,
                $"{formatName} export left out clips: {string.Join(", ", reasons)} ({PerTimeline(byTimeline)})."));
        }
        return omissions;
    }

    /// <summary>
    /// Rows are merged by timeline name, so (A,2), (A,1), (B,3) reads "A: 3, B: 3", with names in
    /// first-seen order.
    /// </summary>
    private static string PerTimeline(IEnumerable<(string Timeline, int Count)> rows) =>
        string.Join(", ", rows.GroupBy(r => r.Timeline)
            .Select(g => $"{g.Key}: {g.Sum(r => r.Count)}"));
}
