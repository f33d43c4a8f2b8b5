namespace Dalrenor.Core.Generation;

/// <summary>
/// A hosted generation the app has asked for and not yet settled, as kept on disk so that a
/// restart can pick it up: where it came from, what it is for and how far it got.
/// </summary>
public sealed class HostedPendingJob
{
    public string Environment { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    /// <summary>The media entry that stands in for the result until it arrives.</summary>
    public string PlaceholderId { get; set; } = "";
    public string? JobId { get; set; }
    public string? QuoteId { get; set; }
    public string? SubmitKey { get; set; }
    public string Kind { get; set; } = "";
    public string OutputType { get; set; } = "";
    /// <summary>pending, rendering, recovering or failed.</summary>
    public string Phase { get; set; } = "pending";
    public string? Name { get; set; }
    public List<string>? ResultUrls { get; set; }
    public long? CostCredits { get; set; }
    public string? ServerReason { get; set; }
    public bool CancelRequested { get; set; }
    public bool CantCancel { get; set; }
    public bool SubmitInFlight { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>What one step of watching a hosted job saw.</summary>
public sealed record HostedJobObservation(HostedWatchKind Kind)
{
    public string? Phase { get; init; }
    public string? JobId { get; init; }
    public IReadOnlyList<string>? ResultUrls { get; init; }
    public long? CostCredits { get; init; }
    /// <summary>Why the job failed, as the server said it.</summary>
    public string? Reason { get; init; }
    /// <summary>How long the server asked to wait before the next look.</summary>
    public TimeSpan? RetryAfter { get; init; }
    public bool CantCancel { get; init; }
    public bool ClearCancel { get; init; }

    public static HostedJobObservation Working(string? phase = null, string? jobId = null, TimeSpan? retryAfter = null) =>
        new(HostedWatchKind.StillWorking) { Phase = phase, JobId = jobId, RetryAfter = retryAfter };

    public static HostedJobObservation Succeeded(IReadOnlyList<string>? urls, string? jobId, long? cost) =>
        new(HostedWatchKind.Succeeded) { ResultUrls = urls, JobId = jobId, CostCredits = cost };

    public static HostedJobObservation Failed(string reason, string? jobId = null) =>
        new(HostedWatchKind.Failed) { Reason = reason, JobId = jobId };

    public static HostedJobObservation Suspended() => new(HostedWatchKind.Suspended);
}
