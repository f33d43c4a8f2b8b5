/*
 * Turns manifest generation status strings into states, phase and failure labels, a timed progress
 * bar, and reference-image asset ids. Status words are matched exactly and ordinally. A status
 * counts only when the entry has a generation or import input, which Classify checks before
 * ClassifyStatus. The two progress functions share a 45-second ease-out curve that stops at 0.9.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Human-first presentation for in-flight media service jobs, read from manifest
/// entries only.
/// </summary>
public static class MediaGenerationPresentation
{
    /// <summary>Target UI duration for the asymptotic "nearly ready" progress bar.</summary>
    public const double ProgressDurationSeconds = 45;

    /// <summary>Asymptotic cap while the job may still be running (never implies done).</summary>
    public const double ProgressTarget = 0.9;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Rendering" or "pending " are not active.
    /// </summary>
    public static bool IsActiveStatus(string? generationStatus)
    {
        if (string.IsNullOrWhiteSpace(generationStatus))
        {
            return false;
        }

        return generationStatus switch
        {
            "preparing" or "rendering" or "generating" or "recovering" or "pending" or "downloading"
                or "Rendering — can't cancel" => true,
            _ => false,
        };
    }

    public static bool IsFailedStatus(string? generationStatus)
    {
        if (string.IsNullOrWhiteSpace(generationStatus))
        {
            return false;
        }

        // A status is a failure if it has the "failed:" storage prefix or is exactly the
        // account-suspended sentence.
        return generationStatus.StartsWith("failed:", StringComparison.Ordinal)
               || string.Equals(
                   generationStatus,
                   "This account is suspended. Hosted generation is off.",
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// True while a job is active or has failed: a missing file is expected then,
    /// not offline.
    /// </summary>
    public static bool IsFileNotExpectedYet(string? generationStatus) =>
        IsActiveStatus(generationStatus) || IsFailedStatus(generationStatus);

    /// <summary>
    /// Whether this manifest row carries a generation or import request at all.
    /// Plain media stays <see cref="MediaGenerationState.None"/> whatever its status word.
    /// </summary>
    public static bool HasGenerationOrImportContext(MediaManifestEntry? entry) =>
        entry is { GenerationInput: not null } or { ImportInput: not null };

    /// <summary>
    /// Any status that is neither active nor failed, including completed or unknown words, maps to
    /// None.
    /// </summary>
    public static MediaGenerationState ClassifyStatus(
        string? generationStatus,
        bool hasGenerationContext = true)
    {
        if (!hasGenerationContext)
        {
            return MediaGenerationState.None;
        }

        if (IsActiveStatus(generationStatus))
        {
            return MediaGenerationState.Generating;
        }

        if (IsFailedStatus(generationStatus))
        {
            return MediaGenerationState.Failed;
        }

        return MediaGenerationState.None;
    }

    /// <summary>
    /// Null entries and plain media with no generation or import input are None, whatever status
    /// word they carry.
    /// </summary>
    public static MediaGenerationState Classify(MediaManifestEntry? entry) =>
        entry is null
            ? MediaGenerationState.None
            : ClassifyStatus(entry.GenerationStatus, HasGenerationOrImportContext(entry));

    public static bool IsGenerating(MediaManifestEntry? entry) =>
        Classify(entry) == MediaGenerationState.Generating;

    public static bool IsFailed(MediaManifestEntry? entry) =>
        Classify(entry) == MediaGenerationState.Failed;

    /// <summary>Short plain label for the rolling phase line (never job internals).</summary>
    public static string? PhaseLabel(string? generationStatus) => generationStatus switch
    {
        "preparing" => "Preparing…",
        "generating" or "pending" => "Generating…",
        "rendering" or "Rendering — can't cancel" => "Rendering…",
        "recovering" or "downloading" => "Downloading…",
        _ => null,
    };

    /// <summary>Authored failure reason without the storage "failed: " prefix.</summary>
    public static string? FailureReason(string? generationStatus)
    {
        if (string.IsNullOrWhiteSpace(generationStatus))
        {
            return null;
        }

        if (generationStatus.StartsWith("failed:", StringComparison.Ordinal))
        {
            // Index 7 skips "failed:", and Trim removes the following space. A bare "failed:"
            // gives "Generation failed".
            var after = generationStatus[7..].Trim();
            return after.Length > 0 ? after : "Generation failed";
        }

        if (string.Equals(
                generationStatus,
                "This account is suspended. Hosted generation is off.",
                StringComparison.Ordinal))
        {
            return "This account is suspended. Hosted generation is off.";
        }

        return null;
    }

    /// <summary>
    /// Kind-line suffix when the manifest status is a terminal failure. Strips the
    /// "failed: " storage prefix so the UI shows a human reason.
    /// </summary>
    public static string? FormatFailedLabel(string? generationStatus)
    {
        if (!IsFailedStatus(generationStatus))
        {
            return null;
        }

        // IsFailedStatus has already returned false for null, so generationStatus is non-null
        // here.
        if (generationStatus!.StartsWith("failed:", StringComparison.Ordinal))
        {
            var after = generationStatus[7..].Trim();
            // Example: "failed: quota reached" gives "Failed: quota reached", and "failed:" alone
            // gives "Failed".
            return after.Length > 0 ? $"Failed: {after}" : "Failed";
        }

        // The only failure without the prefix is the suspended sentence, which is shown after
        // "Failed: ".
        return $"Failed: {generationStatus.Trim()}";
    }

    /// <summary>
    /// Asymptotic progress toward <see cref="ProgressTarget"/> from request start time.
    /// <paramref name="reduceMotion"/> pins the bar to a static nearly-ready state.
    /// </summary>
    public static double ComputeAsymptoticProgress(
        DateTimeOffset? startedAt,
        DateTimeOffset now,
        bool reduceMotion = false)
    {
        if (reduceMotion)
        {
            return ProgressTarget;
        }

        if (startedAt is null)
        {
            return 0;
        }

        // A start time in the future, or equal to now, gives an elapsed time of zero or less, so
        // the bar stays empty.
        var elapsed = (now - startedAt.Value).TotalSeconds;
        if (double.IsNaN(elapsed) || elapsed <= 0)
        {
            return 0;
        }

        if (elapsed >= ProgressDurationSeconds)
        {
            return ProgressTarget;
        }

        var t = elapsed / ProgressDurationSeconds;
        var remaining = 1 - t;
        // Cubic ease-out that reaches ProgressTarget exactly at 45 s. Example: at 22.5 s, t is
        // 0.5, remaining cubed is 0.125, and progress is 0.9 × 0.875 = 0.7875.
        return ProgressTarget * (1 - (remaining * remaining * remaining));
    }

    /// <summary>
    /// Remaining wall time until the progress cap is reached, for animating the bar
    /// from its current asymptotic position.
    /// </summary>
    public static TimeSpan ComputeRemainingProgressDuration(
        DateTimeOffset? startedAt,
        DateTimeOffset now,
        bool reduceMotion = false)
    {
        if (reduceMotion)
        {
            return TimeSpan.Zero;
        }

        if (startedAt is null)
        {
            return TimeSpan.FromSeconds(ProgressDurationSeconds);
        }

        var elapsed = (now - startedAt.Value).TotalSeconds;
        if (double.IsNaN(elapsed) || elapsed <= 0)
        {
            // With no usable start, the whole 45 s is left, matching the zero progress reported
            // above.
            return TimeSpan.FromSeconds(ProgressDurationSeconds);
        }

        if (elapsed >= ProgressDurationSeconds)
        {
            return TimeSpan.Zero;
        }

        // Keep going until the local 45 s cap elapses.
        return TimeSpan.FromSeconds(ProgressDurationSeconds - elapsed);
    }

    /// <summary>
    /// Start time for elapsed/progress: GenerationInput.CreatedAt, else
    /// ImportInput.CreatedAt, else null.
    /// </summary>
    public static DateTimeOffset? AnchorTimestamp(MediaManifestEntry? entry) =>
        entry?.GenerationInput?.CreatedAt ?? entry?.ImportInput?.CreatedAt;

    /// <summary>
    /// Distinct reference-image asset ids from the generation input (image URL,
    /// reference image and source asset ids), in order.
    /// </summary>
    public static IReadOnlyList<string> ReferenceImageAssetIds(MediaManifestEntry? entry)
    {
        // Entries with no generation input have no reference ids.
        var input = entry?.GenerationInput;
        if (input is null)
        {
            return Array.Empty<string>();
        }

        List<string>? ids = null;
        HashSet<string>? seen = null;

        void Add(List<string>? source)
        {
            if (source is null || source.Count <= 0)
            {
                return;
            }

            foreach (var raw in source)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Both collections are created only on first use. One seen set covers all three
                // source lists, so an id found in several lists appears once, at its first
                // position.
                seen ??= new HashSet<string>(StringComparer.Ordinal);
                if (!seen.Add(raw))
                {
                    continue;
                }

                ids ??= [];
                ids.Add(raw);
            }
        }

        // The call order sets the output order: image URL ids, then reference image ids, then
        // source ids.
        Add(input.ImageUrlAssetIds);
        Add(input.ReferenceImageAssetIds);
        Add(input.SourceAssetIds);

        // When nothing was added, a new empty list is returned rather than null.
        return ids ?? new List<string>();
    }
}
