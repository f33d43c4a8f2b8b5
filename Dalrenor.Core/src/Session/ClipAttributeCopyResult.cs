namespace Dalrenor.Core.Session;

/// <summary>
/// Result of an attribute-copy operation: the edit outcome, the ids of the
/// clips that were touched, and any notes collected along the way.
/// </summary>
public sealed record ClipAttributeCopyResult(
    EditResult Outcome,
    IReadOnlyList<string> TouchedClipIds,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Failure carries no touched clips and no notes, so callers can read both lists without a null
    /// check.
    /// </summary>
    public static ClipAttributeCopyResult Fail(string error) => new(
        EditResult.Fail(error),
        Array.Empty<string>(),
        Array.Empty<string>());
}
