/*
 * Builds read-only counts for the inspector's project section from a session: clip and track
 * counts from the active timeline, and a sort of every manifest entry into pending, unresolved,
 * network or missing. The label properties turn these counts into timeline text and the problem
 * and banner text. All of them are based on ReportableProblemCount, which includes unresolved
 * entries only for saved projects.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Read-only counts for the inspector "Project" section, taken from the manifest
/// and the active timeline.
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
    /// Returned for a null session. It reports no problems and an unsaved project, so every problem
    /// label is null.
    /// </summary>
    public static InspectorProjectSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0, false, null);

    /// <summary>Files still being generated/downloaded or whose generation failed.</summary>
    private static bool IsFileNotExpectedYet(string? generationStatus) =>
        Dalrenor.Core.Ui.MediaGenerationPresentation.IsFileNotExpectedYet(generationStatus);

    /// <summary>Problem rows; unresolved media only count once the project is saved.</summary>
    public int ReportableProblemCount =>
        MissingMediaCount + (ProjectIsSaved ? UnresolvedMediaCount : 0);

    public static InspectorProjectSummary FromSession(ProjectSession? session)
    {
        if (session is null)
        {
            return Empty;
        }

        // Clips are counted only on the active timeline's tracks, not on other timelines.
        var tracks = session.ActiveTimeline.Tracks;
        var clipCount = 0;
        foreach (var track in tracks)
        {
            clipCount += track.Clips.Count;
        }

        var entries = session.Manifest.Entries;
        var missingMedia = 0;
        var unresolvedMedia = 0;
        var pendingGeneration = 0;
        var networkUnchecked = 0;
        string? firstMissingName = null;

        foreach (var entry in entries)
        {
            // Entries that are still generating or have failed are counted as pending before any
            // path work, so they are never reported as missing or unresolved.
            if (IsFileNotExpectedYet(entry.GenerationStatus))
            {
                pendingGeneration++;
                continue;
            }

            string? resolved;
            try
            {
                // The listed exception types from the resolver count as unresolved. Any other
                // exception is not caught here.
                resolved = session.Resolver.ResolvePath(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException)
            {
                unresolvedMedia++;
                continue;
            }

            if (resolved is null)
            {
                unresolvedMedia++;
                continue;
            }

            // Network paths are counted separately and never checked on disk. This happens before
            // File.Exists so the summary never probes a share.
            if (IsNetworkPath(resolved))
            {
                // Summary panel would otherwise count network roots as missing files.
                networkUnchecked++;
                continue;
            }

            try
            {
                if (!File.Exists(resolved))
                {
                    missingMedia++;
                    // Only the first missing entry in manifest order is named. The entry name is
                    // used when it is not blank, otherwise the resolved path's file name.
                    firstMissingName ??= string.IsNullOrWhiteSpace(entry.Name)
                        ? Path.GetFileName(resolved)
                        : entry.Name;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An I/O or access error during the existence check counts as unresolved rather
                // than missing.
                unresolvedMedia++;
            }
        }

        // MediaCount is every manifest entry, including pending and network ones. The project
        // counts as saved when it has a non-empty PackagePath.
        return new InspectorProjectSummary(
            entries.Count,
            clipCount,
            tracks.Count,
            missingMedia,
            unresolvedMedia,
            pendingGeneration,
            networkUnchecked,
            !string.IsNullOrEmpty(session.PackagePath),
            firstMissingName);
    }

    /// <summary>
    /// Matches UNC prefixes written with either two backslashes or two forward slashes.
    /// </summary>
    private static bool IsNetworkPath(string path) =>
        path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    public string TimelineLabel
    {
        get
        {
            // With no clips, the label is "Empty" no matter how many tracks there are.
            if (ClipCount == 0)
            {
                return "Empty";
            }

            var clips = ClipCount == 1 ? "1 clip" : $"{ClipCount} clips";
            var tracks = TrackCount == 1 ? "1 track" : $"{TrackCount} tracks";
            return $"{clips} · {tracks}";
        }
    }

    public string? ProblemLabel
    {
        get
        {
            var problems = ReportableProblemCount;
            if (problems == 0)
            {
                return null;
            }

            // A non-blank FirstMissingName means at least one missing entry was found. So when
            // there is exactly one problem, that problem is the named file.
            if (problems == 1 && !string.IsNullOrWhiteSpace(FirstMissingName))
            {
                return $"“{FirstMissingName}” is missing from disk";
            }

            if (problems == 1)
            {
                return "1 media file is missing from disk";
            }

            // Example: 3 problems in a 10-entry manifest give "3 of 10 media files are missing
            // from disk".
            return $"{problems} of {MediaCount} media files are missing from disk";
        }
    }

    /// <summary>Headline for the inspector banner.</summary>
    public string? AttentionTitle
    {
        get
        {
            var problems = ReportableProblemCount;
            if (problems == 0)
            {
                return null;
            }

            // Uses the same count as ProblemLabel, so the banner title and the problem row always
            // agree on whether anything is wrong.
            return problems == 1 ? "1 media file is offline" : $"{problems} media files are offline";
        }
    }

    /// <summary>Body copy for the inspector banner.</summary>
    public string? AttentionBody
    {
        get
        {
            var problems = ReportableProblemCount;
            if (problems == 0)
            {
                return null;
            }

            if (problems == 1 && !string.IsNullOrWhiteSpace(FirstMissingName))
            {
                return $"“{FirstMissingName}” can’t be found on disk. " +
                       "Its clips stay on the timeline and play as offline.";
            }

            if (problems == 1)
            {
                return "1 media file can’t be found on disk. Its clips stay on the timeline and play as offline.";
            }

            // Example: 3 problems where the first missing file is "a.mov" give "“a.mov” and 2 more
            // can’t be found on disk.", followed by the plural clips sentence.
            if (!string.IsNullOrWhiteSpace(FirstMissingName))
            {
                return $"“{FirstMissingName}” and {problems - 1} more can’t be found on disk. " +
                       "Their clips stay on the timeline and play as offline.";
            }

            return $"{problems} media files can’t be found on disk. " +
                   "Their clips stay on the timeline and play as offline.";
        }
    }
}
