/*
 * Builds a read-only dashboard snapshot from a project session: it totals clips across the active
 * timeline's tracks, then sorts each manifest entry into pending, unresolved, network or missing,
 * or none of them when the file is found. Each entry lands in at most one bucket because every
 * branch ends that entry's turn. The label properties all work from ReportableProblemCount, which
 * counts unresolved entries only when the session has a package path. Empty stands in when there
 * is no session.
 */
using System;
using System.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Ui;

/// <summary>
/// A cheap read-only snapshot of what the project holds, for the no-selection project dashboard.
/// </summary>
public sealed record InspectorProjectSummary(
    int MediaCount,
    int ClipCount,
    int TrackCount,
    int MissingMediaCount,
    int UnresolvedMediaCount,
    int PendingGenerationCount,
    int NetworkUncheckedCount,
    bool ProjectIsSaved,
    string? FirstMissingName)
{
    /// <summary>
    /// Placeholders (in flight or failed) are not expected on disk yet, so they count as pending
    /// rather than missing.
    /// </summary>
    private static bool IsFileNotExpectedYet(string? generationStatus)
        => MediaGenerationPresentation.IsFileNotExpectedYet(generationStatus);

    /// <summary>
    /// Missing, plus unresolved only once saved.
    /// </summary>
    public int ReportableProblemCount => MissingMediaCount + (ProjectIsSaved ? UnresolvedMediaCount : 0);

    public static InspectorProjectSummary FromSession(ProjectSession? session)
    {
        // No session yields the all-zero, unsaved summary, so every label falls to its empty case.
        if (session is null)
            return Empty;

        var tracks = session.ActiveTimeline.Tracks;
        var clipCount = 0;
        foreach (var track in tracks)
            clipCount += track.Clips.Count;

        var entries = session.Manifest.Entries;
        var missing = 0;
        var unresolved = 0;
        var pending = 0;
        var network = 0;
        string? firstMissingName = null;

        foreach (var entry in entries)
        {
            // Runs before path resolution, so placeholders never reach the resolver or the disk
            // probe.
            if (IsFileNotExpectedYet(entry.GenerationStatus))
            {
                pending++;
                continue;
            }

            string? path;
            try
            {
                // Only the four filtered exception types are caught; any other exception from the
                // resolver leaves this method.
                path = session.Resolver.ResolvePath(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Resolver failures count as unresolved, not missing.
                unresolved++;
                continue;
            }

            // A resolver that returns null is counted the same as one that throws.
            if (path is null)
            {
                unresolved++;
                continue;
            }

            // Network paths are counted but not probed on disk.
            if (IsNetworkPath(path))
            {
                // These entries never reach File.Exists, so a network file is never counted as
                // missing, whether or not it is there.
                network++;
                continue;
            }

            try
            {
                if (!File.Exists(path))
                {
                    missing++;
                    // Keeps the first missing entry in manifest order, and uses the path's file
                    // name when the entry has a blank Name.
                    firstMissingName ??= string.IsNullOrWhiteSpace(entry.Name)
                        ? Path.GetFileName(path)
                        : entry.Name;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unresolved++;
            }
        }

        // MediaCount is every manifest entry, including pending and network ones. It is the "of N"
        // figure in ProblemLabel.
        return new InspectorProjectSummary(
            entries.Count,
            clipCount,
            tracks.Count,
            missing,
            unresolved,
            pending,
            network,
            !string.IsNullOrEmpty(session.PackagePath),
            firstMissingName);
    }

    /// <summary>
    /// Matches only by prefix: a leading pair of backslashes or a leading pair of forward slashes.
    /// </summary>
    private static bool IsNetworkPath(string path)
        => path.StartsWith("\\\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal);

    public string TimelineLabel
    {
        get
        {
            if (ClipCount == 0)
                return "Empty";

            // For example, 3 clips on 1 track reads "3 clips · 1 track".
            var clips = ClipCount == 1 ? "1 clip" : $"{ClipCount} clips";
            var tracks = TrackCount == 1 ? "1 track" : $"{TrackCount} tracks";
            return $"{clips} · {tracks}";
        }
    }

    public string? ProblemLabel
    {
        get
        {
            var total = ReportableProblemCount;
            if (total == 0)
                return null;

            // A total of 1 with a name set means that one problem is the missing entry, since
            // FirstMissingName is only set when something is missing.
            if (total == 1 && !string.IsNullOrWhiteSpace(FirstMissingName))
                return $"“{FirstMissingName}” is missing from disk";

            // The total can include unresolved entries once the project is saved. They are still
            // worded as missing from disk.
            return total == 1
                ? "1 media file is missing from disk"
                : $"{total} of {MediaCount} media files are missing from disk";
        }
    }

    /// <summary>
    /// Title for the timeline attention bar. Uses the same counting as <see cref="ProblemLabel"/>
    /// so the bar cannot read as a contradiction.
    /// </summary>
    public string? AttentionTitle
    {
        get
        {
            var total = ReportableProblemCount;
            if (total == 0)
                return null;

            return total == 1
                ? "1 media file is offline"
                : $"{total} media files are offline";
        }
    }

    public string? AttentionBody
    {
        get
        {
            var total = ReportableProblemCount;
            if (total == 0)
                return null;

            if (total == 1 && !string.IsNullOrWhiteSpace(FirstMissingName))
                return $"“{FirstMissingName}” can’t be found on disk. Its clips stay on the timeline and play as offline.";

            if (total == 1)
                return "1 media file can’t be found on disk. Its clips stay on the timeline and play as offline.";

            // For example, a total of 3 with a name gives "“name” and 2 more". The other two may
            // be missing or unresolved.
            if (!string.IsNullOrWhiteSpace(FirstMissingName))
                return $"“{FirstMissingName}” and {total - 1} more can’t be found on disk. Their clips stay on the timeline and play as offline.";

            return $"{total} media files can’t be found on disk. Their clips stay on the timeline and play as offline.";
        }
    }

    /// <summary>
    /// Project saved is false here, so ReportableProblemCount is zero and every problem label is
    /// null.
    /// </summary>
    public static InspectorProjectSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0, false, null);
}
