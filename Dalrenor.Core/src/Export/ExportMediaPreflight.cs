namespace Dalrenor.Core.Export;

/// <summary>One referenced file and what is true of it.</summary>
/// <param name="Reference">The file, as the timeline names it.</param>
/// <param name="Name">What to show a person.</param>
/// <param name="State">Whether it exists.</param>
public sealed record ExportMediaItem(string Reference, string Name, ExportMediaState State)
{
    /// <summary>What to show a person who was exporting to send someone else.</summary>
    public string Explanation => State switch
    {
        ExportMediaState.Missing => "missing from disk",
        ExportMediaState.Unresolved => "could not be resolved to a file",
        ExportMediaState.GenerationPending => "still generating",
        ExportMediaState.GenerationFailed => "generation failed",
        ExportMediaState.NestedSequenceMissing => "nested sequence not found",
        ExportMediaState.NetworkUnchecked => "on a network path, not checked",
        ExportMediaState.NotAllowed => "outside the project, not allowed",
        _ => "available",
    };
}

/// <summary>
/// One file the exporting timeline names, with what the package writer knows
/// about it. The package writer knows both: which files it admits, and how it
/// names the ones it skips and why.
/// </summary>
/// <param name="Reference">The file, as the timeline names it.</param>
/// <param name="Name">What to show a person.</param>
/// <param name="ReachedByVideo">
/// THE DISTINCTION. True when this file lies under a range the video uses.
/// </param>
/// <param name="Entry">The package's copy of the file, when there is one.</param>
/// <param name="Predetermined">
/// A standing the package's own admission already gave the file, when that
/// admission refused it somewhere a verdict is not what the preflight would
/// say here. NotAllowed is the case, and the only one: an admitted root
/// refuses genuine media outright, where this preflight reports it as a
/// problem the user is able to fix.
/// </param>
public sealed record ExportMediaCandidate(
    string Reference,
    string Name,
    bool ReachedByVideo,
    Models.MediaManifestEntry? Entry,
    ExportMediaState? Predetermined = null);

/// <summary>
/// What the package writer would have to decide about, in the order it meets
/// each thing.
/// </summary>
/// <param name="Candidates">
/// Every referenced file, in the order the timeline first names it. A
/// duplicate is dropped, so each path states once.
/// </param>
/// <param name="PackageRoot">
/// Where the packaging decision was made, which is the one thing the check
/// and that decision must not disagree about: stating DOWN a file the
/// package would have brought down is the warning appearing for a file the
/// export perfectly well shipped; stating UP one it skipped is the missing
/// catalogue this warning exists to avoid. Null when there was no package to
/// head for.
/// </param>
public sealed record ExportMediaPlan(
    IReadOnlyList<ExportMediaCandidate> Candidates,
    string? PackageRoot);

/// <summary>What the export of this timeline leaves out.</summary>
public sealed record ExportMediaPreflightReport
{
    /// <summary>
    /// Null is rejected here so Problems, HasProblems and Sentence can enumerate Items without a
    /// check.
    /// </summary>
    public ExportMediaPreflightReport(IReadOnlyList<ExportMediaItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Items = items;
    }

    /// <summary>
    /// Because the property has an init accessor, a with-expression could set it to null after
    /// construction, bypassing the constructor check.
    /// </summary>
    public IReadOnlyList<ExportMediaItem> Items { get; init; }

    /// <summary>The files the export will leave out.</summary>
    public IReadOnlyList<ExportMediaItem> Problems =>
    [
        .. Items.Where(i => i.State is not ExportMediaState.Available and not ExportMediaState.NetworkUnchecked),
    ];

    /// <summary>
    /// Problems builds a new list on every read, so HasProblems and Sentence each re-filter Items.
    /// </summary>
    public bool HasProblems => Problems.Count > 0;

    /// <summary>
    /// Paths the check would not open, which it must not treat as missing.
    /// </summary>
    public int NetworkUncheckedCount => Items.Count(i => i.State == ExportMediaState.NetworkUnchecked);

    /// <summary>
    /// What the warning should say, in terms of the artefact a person can name:
    /// the file, and why it will not appear in the export.
    /// </summary>
    public string? Sentence
    {
        get
        {
            // Problems is read once because each read allocates a fresh list; the count and the
            // names must come from the same snapshot.
            var problems = Problems;
            if (problems.Count == 0)
            {
                return null;
            }

            // At most five files are named so the warning stays short; the rest are only counted.
            // Items are named in the order Items holds them.
            var named = string.Join(", ", problems
                .Take(5)
                .Select(p => $"“{p.Name}” ({p.Explanation})"));
            // Example: 8 problems name five files and end with ", and 3 more". With exactly five
            // the suffix is empty.
            var overflow = problems.Count > 5 ? $", and {problems.Count - 5} more" : string.Empty;
            // The singular form is chosen only for exactly one problem; zero never reaches here
            // because null was returned above.
            var head = problems.Count == 1
                ? "1 media file this timeline uses will not appear in the export"
                : $"{problems.Count} media files this timeline uses will not appear in the export";

            return $"{head}: {named}{overflow}.";
        }
    }
}
