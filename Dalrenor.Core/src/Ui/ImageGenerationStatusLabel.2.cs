namespace Dalrenor.Core.Ui;

/// <summary>
/// One-line status a clip's image card shows for an image request: whether it is not allowed,
/// offline or linked to an account while nothing is running, otherwise the generation phase or
/// failure label for the operation the card is tracking.
/// <paramref name="linked"/> means the affected project already has a linked account.
/// </summary>
public static class ImageGenerationStatusLabel
{
    /// <summary>"Image · linked · not allowed" / "Context polish · offline" when nothing is generating yet, otherwise the
    /// shared generation-flow phase or failure label for the operation the card is tracking, falling back to the
    /// same base text when neither applies.</summary>
    public static string Format(
        string kind,
        bool linked,
        string operation,
        string status,
        bool blocked = false,
        bool offline = false,
        bool hasGenerationContext = false)
    {
        // Blocked takes precedence over offline; the blocked text always says "linked", whatever
        // the value of linked.
        var baseText = blocked ? $"{kind} · linked · not allowed" :
            offline ? (linked ? $"{kind} · linked · offline" : $"{kind} · offline") :
            linked ? $"{kind} · linked" : kind;
        // With no operation and no generation context, the status is never consulted.
        if (!hasGenerationContext && string.IsNullOrWhiteSpace(operation))
            return baseText;
        var phase = MediaGenerationPresentation.PhaseLabel(status);
        // A running phase takes precedence over a failure label; the base text is the fallback
        // only when the status maps to neither.
        if (phase is not null) return phase;
        var failed = MediaGenerationPresentation.FormatFailedLabel(status);
        return failed ?? baseText;
    }
}
