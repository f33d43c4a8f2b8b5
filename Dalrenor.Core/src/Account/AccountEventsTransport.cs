namespace Dalrenor.Core.Account;

/// <summary>
/// What <see cref="AccountEventsClient"/> reports about its line. Suspended is sticky; the default
/// value is the state before the first connection and is never set again.
/// </summary>
public enum AccountEventsState
{
    NotStarted,
    Offline,
    Live,
    Suspended,
    Stopped,
}

/// <summary>Opens the events socket; the app hands in its own.</summary>
public interface IAccountEventsTransport
{
    Task<IAccountEventsSocket> ConnectAsync(Uri url, IReadOnlyList<string> subprotocols, CancellationToken cancellationToken);
}

/// <summary>A transport that can also ask for the events over plain HTTP while the socket is refused.</summary>
public interface IAccountEventsPollTransport
{
    /// <summary>Null when there is no route to ask yet.</summary>
    Task<AccountEventsPollResponse?> FetchAsync(string pathAndQuery, string authorization, CancellationToken cancellationToken);
}

/// <summary>One open events socket. ReceiveAsync gives null once the server has closed it.</summary>
public interface IAccountEventsSocket : IAsyncDisposable
{
    int? CloseCode { get; }
    Task<string?> ReceiveAsync(CancellationToken cancellationToken);
    Task SendAsync(string text, CancellationToken cancellationToken);
}

/// <summary>A poll answer: its status, body and any Retry-After.</summary>
public sealed record AccountEventsPollResponse(int Status, string Body, TimeSpan? RetryAfter);
