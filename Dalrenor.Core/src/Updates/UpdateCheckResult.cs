namespace Dalrenor.Core.Updates;

/// <summary>
/// What a check of the update feed found.
/// </summary>
public sealed class UpdateCheckResult
{
    public required UpdateCheckKind Kind { get; init; }

    public string? FeedVersion { get; init; }

    public string? AppInstallerUrl { get; init; }

    /// <summary>
    /// Tells a feed on this PC apart from one fetched online.
    /// </summary>
    public bool FeedIsLocal { get; init; }

    public string Message { get; init; } = "";
}
