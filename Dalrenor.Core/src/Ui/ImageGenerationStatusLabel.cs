/*
 * Builds the inspector kind line for a media item. It starts from a base label built from the
 * kind, linked, offline and blocked flags. An item with generation context, or with a non-empty
 * operation, then shows its generation phase label, or a failure label if there is no phase,
 * before it falls back to the base label.
 */
namespace Dalrenor.Core.Ui;

/// <summary>
/// Inspector "Generation" panel kind line: a phase label while generation is in
/// flight or a human failure label (read-only display).
/// </summary>
public static class ImageGenerationStatusLabel
{
    public static string Format(
        string kind,
        bool linked,
        string operation,
        string status,
        bool blocked = false,
        bool offline = false,
        bool hasGenerationContext = false)
    {
        // Blocked takes priority over offline, and the blocked label always includes "linked" even
        // when linked is false. For example, kind "Image" with linked true and offline true gives
        // "Image · linked · offline".
        var baseLabel = blocked
            ? $"{kind} · linked · not allowed"
            : offline
                ? linked ? $"{kind} · linked · offline" : $"{kind} · offline"
                : linked ? $"{kind} · linked" : kind;

        // Plain/imported assets with no generation context keep the bare kind.
        if (!hasGenerationContext && string.IsNullOrWhiteSpace(operation))
        {
            return baseLabel;
        }

        // The phase is checked before failure. The two status sets share no values, so at most one
        // of these two returns can apply.
        var phase = MediaGenerationPresentation.PhaseLabel(status);
        if (phase is not null)
        {
            return phase;
        }

        var failed = MediaGenerationPresentation.FormatFailedLabel(status);
        if (failed is not null)
        {
            return failed;
        }

        return baseLabel;
    }
}
