using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrenor.Core.Account;

// what the backend sends the client to look at: one account's events,
// or a reason to start over
public sealed record AccountEventsTickle(
    IReadOnlySet<string> Kinds, bool Reset)
{
    // the kinds this build has a pull for; anything else is a newer
    // backend's, and the server's failure mode is to say each one extra
    private static readonly HashSet<string> Known =
        new(StringComparer.Ordinal) { "credits", "subscription", "job", "chat" };

    /// <summary>
    /// An unknown kind counts toward both refreshes, so an event this build cannot name still
    /// triggers a pull.
    /// </summary>
    public bool Credits => Reset || Kinds.Any(kind => kind == "credits" || kind == "subscription" || kind == "chat" || !Known.Contains(kind));
    /// <summary>
    /// Reset forces both refreshes regardless of Kinds.
    /// </summary>
    public bool Jobs    => Reset || Kinds.Any(kind => kind == "job" || !Known.Contains(kind));
}

// a refusal the backend answered with, kept apart from a dropped line:
// the wait clock and the suspension notice act on the answer
public sealed class AccountEventsRefusedException : Exception
{
    public int? Status { get; }
    public string Error { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Needs both the 403 status and the exact error string; any other 403 is an ordinary refusal.
    /// </summary>
    public bool Suspended => Status == 403 && Error == "account_suspended";
}
