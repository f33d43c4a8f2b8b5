/*
 * Records the result of a batch delete. Each failure keeps its reason, and the batch totals come
 * from the deletes that succeeded.
 */
namespace Dalrenor.Core.Project;

/// <summary>
/// A project whose delete failed, with the reason. The delete of the other projects in
/// a batch still goes ahead. <paramref name="PackagePath"/> is the full path of the
/// project package.
/// </summary>
public sealed record DeleteProjectFailure(string PackagePath, string Name, string Reason);

/// <summary>
/// The totals are recomputed on every read and are 0 when Succeeded is empty. Failures never add to
/// them.
/// </summary>
public sealed record BatchDeleteResult(
    IReadOnlyList<DeleteProjectResult> Succeeded,
    IReadOnlyList<DeleteProjectFailure> Failures)
{
    // Counts are taken from the deletes that succeeded.
    public int DeletedFromDiskCount => Succeeded.Count(r => r.DeletedFromDisk);
    /// <summary>
    /// This count is taken apart from DeletedFromDiskCount, so one result could add to both.
    /// </summary>
    public int RemovedMissingCount => Succeeded.Count(r => r.AlreadyMissing);
    /// <summary>
    /// The sum is a long, so large freed sizes stay exact.
    /// </summary>
    public long TotalFreedBytes => Succeeded.Sum(r => r.FreedBytes);
}
