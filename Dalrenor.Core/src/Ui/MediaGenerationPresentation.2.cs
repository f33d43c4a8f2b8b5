using System;
using System.Collections.Generic;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Inspector copy and progress for media that is still being generated but is already on the
/// timeline (or whose placeholder was imported from recovery).
/// </summary>
/// <remarks>
/// The manifest holds two different statuses: in-flight text while a placeholder is being
/// filled, and a terminal failure status after recovery ends. Generation context alone
/// (<see cref="MediaManifestEntry.GenerationInput"/> or <see cref="MediaManifestEntry.ImportInput"/>)
/// is not enough to call something "Generating…" or failed, so each state requires its own
/// status text.
/// </remarks>
public static class MediaGenerationPresentation
{
    /// <summary>Wall-clock nominal length: ~45 seconds to 90 %, then nothing until completion.</summary>
    public const double ProgressDurationSeconds = 45.0;

    /// <summary>Asymptotic cap until the file exists — never fake completion.</summary>
    public const double ProgressTarget = 0.90;

    /// <summary>
    /// Active placeholder statuses (verbatim strings).
    /// </summary>
    public static bool IsActiveStatus(string? generationStatus)
    {
        // Matching is exact and case-sensitive, so "Rendering" or " pending" is not active.
        if (string.IsNullOrWhiteSpace(generationStatus))
            return false;

        return generationStatus switch
        {
            "preparing" or "rendering" or "generating" or "recovering" or "pending" or "downloading"
                or "Rendering — can't cancel" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Terminal statuses: a <c>failed:</c> envelope or the account-suspended message.
    /// Kept distinct from <see cref="IsActiveStatus"/>.
    /// </summary>
    public static bool IsFailedStatus(string? generationStatus)
    {
        if (string.IsNullOrWhiteSpace(generationStatus))
            return false;

        // Ordinal prefix match, so "Failed:" with a capital F does not count as a failure.
        return generationStatus.StartsWith("failed:", StringComparison.Ordinal)
            || string.Equals(
                generationStatus,
                "This account is suspended. Hosted generation is off.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// True while no file is expected on disk: the status is either in flight or a terminal failure.
    /// </summary>
    public static bool IsFileNotExpectedYet(string? generationStatus)
        => IsActiveStatus(generationStatus) || IsFailedStatus(generationStatus);

    /// <summary>True when the manifest row was authored from a provider-generation or native-import request.</summary>
    public static bool HasGenerationOrImportContext(MediaManifestEntry? entry)
        => entry is not null && (entry.GenerationInput is not null || entry.ImportInput is not null);

    /// <summary>Classify recovery state from the manifest row (UI-side — no core calls).</summary>
    /// <remarks>
    /// Failure is only the terminal statuses in <see cref="IsFailedStatus"/>.
    ///
    /// <para>When <paramref name="hasGenerationContext"/> is false the row has neither generation
    /// nor import input, and it always classifies as None.</para>
    /// </remarks>
    public static MediaGenerationState ClassifyStatus(
        string? generationStatus, bool hasGenerationContext = true)
    {
        // Without generation or import input a row is never Generating or Failed, whatever its
        // status text says.
        if (!hasGenerationContext)
            return MediaGenerationState.None;

        // Active is checked before failed; the two sets do not overlap, so the order only matters
        // if they are ever extended.
        if (IsActiveStatus(generationStatus))
            return MediaGenerationState.Generating;

        if (IsFailedStatus(generationStatus))
            return MediaGenerationState.Failed;

        return MediaGenerationState.None;
    }

    /// <inheritdoc cref="ClassifyStatus(string?, bool)"/>
    public static MediaGenerationState Classify(MediaManifestEntry? entry)
        => entry is null
            ? MediaGenerationState.None
            : ClassifyStatus(entry.GenerationStatus, HasGenerationOrImportContext(entry));

    public static bool IsGenerating(MediaManifestEntry? entry)
        => Classify(entry) == MediaGenerationState.Generating;

    public static bool IsFailed(MediaManifestEntry? entry)
        => Classify(entry) == MediaGenerationState.Failed;

    /// <summary>Human label for the current recovery status text.</summary>
    public static string? PhaseLabel(string? generationStatus) => generationStatus switch
    {
        "preparing" => "Preparing…",
        "generating" or "pending" => "Generating…",
        "rendering" or "Rendering — can't cancel" => "Rendering…",
        "recovering" or "downloading" => "Downloading…",
        _ => null,
    };

    /// <summary>
    /// Failure detail from a terminal manifest status only — never from import context alone.
    /// </summary>
    public static string? FailureReason(string? generationStatus)
    {
        if (string.IsNullOrWhiteSpace(generationStatus))
            return null;

        if (generationStatus.StartsWith("failed:", StringComparison.Ordinal))
        {
            // Example: "failed:  cap exceeded " gives "cap exceeded", and a bare "failed:" gives
            // "Generation failed".
            var reason = generationStatus["failed:".Length..].Trim();
            return reason.Length > 0 ? reason : "Generation failed";
        }

        if (string.Equals(
                generationStatus,
                "This account is suspended. Hosted generation is off.",
                StringComparison.Ordinal))
            return "This account is suspended. Hosted generation is off.";

        return null;
    }

    /// <summary>
    /// Single-line label for compact rows (Media Browser), e.g. <c>"Failed: cap exceeded"</c>.
    /// Returns null when <paramref name="generationStatus"/> is not a terminal failure.
    /// </summary>
    public static string? FormatFailedLabel(string? generationStatus)
    {
        if (!IsFailedStatus(generationStatus))
            return null;

        // IsFailedStatus above has rejected null, so the null-forgiving operator holds.
        if (generationStatus!.StartsWith("failed:", StringComparison.Ordinal))
        {
            var reason = generationStatus["failed:".Length..].Trim();
            return reason.Length > 0 ? $"Failed: {reason}" : "Failed";
        }

        // The only other failed status is the suspended-account message, shown as "Failed: This
        // account…".
        return $"Failed: {generationStatus!.Trim()}";
    }

    /// <summary>
    /// Zero at the start, fast-then-slow toward 90 % at ~45 s, held at
    /// <see cref="ProgressTarget"/> beyond that. No realtime percentage exists — this is the UI
    /// convention for a render with no progress feed. Reduced motion snaps to the 90 % target.
    /// </summary>
    public static double ComputeAsymptoticProgress(DateTimeOffset? startedAt, DateTimeOffset now, bool reduceMotion = false)
    {
        if (reduceMotion)
            return ProgressTarget;

        if (startedAt is null)
            return 0;

        var elapsed = (now - startedAt.Value).TotalSeconds;
        // A start time in the future or an unusable difference yields zero progress rather than a
        // negative value.
        if (double.IsNaN(elapsed) || elapsed <= 0)
            return 0;

        if (elapsed >= ProgressDurationSeconds)
            return ProgressTarget;

        var linear = elapsed / ProgressDurationSeconds;
        var remaining = 1.0 - linear;
        // Example: after 15 s, linear is 1/3 and eased is 1 - (2/3)^3 ≈ 0.704, giving about 0.63
        // progress.
        var eased = 1.0 - remaining * remaining * remaining; // easeOutCubic: fast start, slow tail

        return ProgressTarget * eased;
    }

    /// <summary>
    /// How much of the bounded run is left, measured from <paramref name="startedAt"/> rather than
    /// from whenever the UI last observed a change.
    /// </summary>
    public static TimeSpan ComputeRemainingProgressDuration(DateTimeOffset? startedAt, DateTimeOffset now, bool reduceMotion = false)
    {
        // Matches ComputeAsymptoticProgress: with reduced motion the bar is already at its target,
        // so no time remains.
        if (reduceMotion)
            return TimeSpan.Zero;

        // With no anchor or a future anchor the full 45 s is returned, matching the zero progress
        // reported for the same inputs.
        if (startedAt is null)
            return TimeSpan.FromSeconds(ProgressDurationSeconds);

        var elapsed = (now - startedAt.Value).TotalSeconds;
        if (double.IsNaN(elapsed) || elapsed <= 0)
            return TimeSpan.FromSeconds(ProgressDurationSeconds);

        if (elapsed >= ProgressDurationSeconds)
            return TimeSpan.Zero;

        return TimeSpan.FromSeconds(ProgressDurationSeconds - elapsed);
    }

    /// <summary>Best-effort start: request creation → import input → fallback handled by caller.</summary>
    public static DateTimeOffset? AnchorTimestamp(MediaManifestEntry? entry)
    {
        // The generation request time wins over the import time; if neither exists the result is
        // null.
        if (entry?.GenerationInput?.CreatedAt is { } created)
            return created;

        return entry?.ImportInput?.CreatedAt;
    }

    /// <summary>
    /// Reference image asset ids for thumbnail fallback strips, in first-seen order across
    /// image/reference/source lists. Empty when generation context is missing.
    /// </summary>
    public static IReadOnlyList<string> ReferenceImageAssetIds(MediaManifestEntry? entry)
    {
        if (entry?.GenerationInput is not { } input)
            return Array.Empty<string>();

        // The scratch set and list are created lazily, so a row whose lists are all empty
        // allocates neither.
        var scratch = new MediaGenerationPresentationScratch();

        // The static local function takes its state by ref, so the struct is updated in place
        // instead of being copied.
        static void Add(List<string>? source, ref MediaGenerationPresentationScratch state)
        {
            if (source is null || source.Count == 0)
                return;

            foreach (var raw in source)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                state.Seen ??= new HashSet<string>(StringComparer.Ordinal);
                // Duplicates across all three lists are dropped ordinally, so the first occurrence
                // decides the order.
                if (!state.Seen.Add(raw))
                    continue;

                state.Ids ??= new List<string>();
                state.Ids.Add(raw);
            }
        }

        Add(input.ImageUrlAssetIds, ref scratch);
        Add(input.ReferenceImageAssetIds, ref scratch);
        Add(input.SourceAssetIds, ref scratch);

        if (scratch.Ids is not null)
            return scratch.Ids;

        // A fresh list is returned here; only the no-input case returns the shared empty array.
        return new List<string>();
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct MediaGenerationPresentationScratch
    {
        public HashSet<string>? Seen;
        public List<string>? Ids;
    }
}
