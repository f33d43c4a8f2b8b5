namespace Dalrenor.Core.Account;

/// <summary>
/// A failure of a hosted service call, or a refusal made before one: the text is already fit for
/// the user (see <see cref="HostedApiErrors"/>), with the HTTP status and the service's error code
/// when there were any.
/// </summary>
public sealed class HostedApiException : Exception
{
    public HostedApiException(string message, int? statusCode = null, string? code = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int? StatusCode { get; }
    public string? Code { get; }

    /// <summary>Set only for a hold_confirmation_required answer that names a hold.</summary>
    public long? SuggestedHoldCredits { get; init; }

    /// <summary>The words of a message that was taken back unsent, handed back for the composer.</summary>
    public string? WithdrawnText { get; init; }

    /// <summary>The pictures of a message that was taken back unsent.</summary>
    public IReadOnlyList<Agent.AgentImageAttachment>? WithdrawnImages { get; init; }
}
