using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalrenor.Core.Agent;

/// <summary>
/// A chat row's identity and label, minus its board.
/// </summary>
public sealed record ChatHistoryEntry(Guid Id, string Title, DateTimeOffset UpdatedAt, bool IsCurrent, bool CanDelete);

/// <summary>
/// The outcome of an accepted switch.
/// </summary>
/// <param name="Left">The chat being left.</param>
/// <param name="DiscardLeft">
/// True when <paramref name="Left"/> was empty and is forgotten rather than kept.
/// </param>
public readonly record struct ChatSwitch(ChatSession Left, bool DiscardLeft);

/// <summary>
/// The pure rules behind the chat list: which chat is open, what a new one starts from,
/// what may be deleted, and what an empty one is named.
/// </summary>
/// <remarks>
/// Owns no I/O and no rendering. The caller holds the lock over it, persists what the
/// transitions say to persist, and discards the rest.
/// </remarks>
public sealed class ChatSessionLibrary
{
    public const string NewChatTitle = "New chat";

    private readonly List<ChatSession> _others;

    private ChatSessionLibrary(ChatSession current, List<ChatSession> others)
    {
        Current = current;
        _others = others;
    }

    public ChatSession Current { get; private set; }

    public bool CanLeaveCurrent => !HasUnresolvedTurn(Current);

    public bool CanStartNew => CanLeaveCurrent && !IsEmpty(Current);

    public static ChatSessionLibrary Open(IEnumerable<ChatSession> saved, out IReadOnlyList<ChatSession> discarded)
    {
        ArgumentNullException.ThrowIfNull(saved);

        // Duplicate ids keep only their most recent copy; the survivors are then ordered newest
        // first, so the fallback below picks the latest chat.
        List<ChatSession> distinct = saved
            .GroupBy(static s => s.Id)
            .Select(static g => g.OrderByDescending(UpdatedAt).First())
            .OrderByDescending(UpdatedAt)
            .ToList();
        // A chat with an unresolved turn must stay open because it cannot be left, so it wins over
        // the newest one; with no saved chats a fresh session is made.
        ChatSession current = distinct.FirstOrDefault(HasUnresolvedTurn)
            ?? distinct.FirstOrDefault()
            ?? new ChatSession();
        // Empty idle chats other than the open one are handed back for the caller to forget, so
        // reopening never piles up blank rows.
        List<ChatSession> drop = distinct.Where(s => s != current && IsEmpty(s) && !HasUnresolvedTurn(s)).ToList();
        discarded = drop;
        return new ChatSessionLibrary(current, distinct.Where(s => s != current && !drop.Contains(s)).ToList());
    }

    /// <summary>Swap the open chat for another instance carrying the same id.</summary>
    public void ReplaceCurrent(ChatSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Matching by id keeps the others list free of a second copy of the open chat.
        if (session.Id != Current.Id)
        {
            throw new ArgumentException("Only the current chat can be replaced.", nameof(session));
        }

        Current = session;
    }

    /// <returns>
    /// Null when a switch cannot be accepted - an unresolved turn that cannot be left,
    /// or an empty chat that already is the place to type.
    /// </returns>
    public ChatSwitch? StartNew()
    {
        // Refuses both a pending turn and an already empty current chat, so repeated clicks never
        // stack blank chats in the list.
        if (!CanStartNew)
        {
            return null;
        }

        ChatSession left = Current;
        // The left chat is kept even though it may later be deleted; only a non-empty chat gets
        // here, so DiscardLeft is always false.
        _others.Add(left);
        Current = NewFrom(left);
        return new ChatSwitch(left, false);
    }

    /// <returns>Null when the switch is refused or there is nothing to switch to.</returns>
    public ChatSwitch? Select(Guid id)
    {
        // Selecting the open chat is a no-op, and a pending turn pins the current chat in place.
        if (id == Current.Id || !CanLeaveCurrent)
        {
            return null;
        }

        ChatSession? target = _others.FirstOrDefault(s => s.Id == id);
        if (target is null)
        {
            return null;
        }

        // The target leaves the others list before the left chat joins it, so the open chat never
        // also appears among the others.
        _others.Remove(target);
        ChatSession left = Current;
        // An empty chat left behind is not kept; the caller is told to discard it rather than
        // persist it.
        bool discardLeft = IsEmpty(left);
        if (!discardLeft)
        {
            _others.Add(left);
        }
        Current = target;
        return new ChatSwitch(left, discardLeft);
    }

    public bool CanDelete(Guid id)
    {
        // The open chat is never deletable, and an unknown id also yields false.
        if (id != Current.Id)
        {
            ChatSession? target = _others.FirstOrDefault(s => s.Id == id);
            if (target is not null)
            {
                return !HasUnresolvedTurn(target);
            }
        }

        return false;
    }

    /// <summary>Remove a non-current chat. The caller shows its confirmation and deletes the file.</summary>
    /// <returns>The removed chat, or null when it may not go.</returns>
    public ChatSession? Delete(Guid id)
    {
        if (!CanDelete(id))
        {
            return null;
        }

        // CanDelete has just confirmed the id is among the others, so First cannot throw here.
        ChatSession target = _others.First(s => s.Id == id);
        _others.Remove(target);
        return target;
    }

    /// <remarks>Snapshot of identity and label only, newest first.</remarks>
    public IReadOnlyList<ChatHistoryEntry> Entries()
    {
        return _others.Append(Current)
            .Select(session => ToEntry(session))
            .OrderByDescending(e => e.UpdatedAt)
            .ToList();
    }

    public static bool IsEmpty(ChatSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Messages is read under the session's own lock because the caller may mutate it
        // concurrently.
        lock (session.SyncRoot)
        {
            return session.Messages.Count == 0;
        }
    }

    /// <remarks>
    /// Reads the session's own conversation, so the marker and the predicate cannot drift apart.
    /// </remarks>
    public static bool HasUnresolvedTurn(ChatSession session)
    {
        return new HostedAgentConversation(session).HasPendingTurn;
    }

    /// <summary>The session a new chat starts from: a clean board on the same model and settings.</summary>
    public static ChatSession NewFrom(ChatSession previous)
    {
        ArgumentNullException.ThrowIfNull(previous);
        lock (previous.SyncRoot)
        {
            HostedChatMetadata? hosted = previous.Hosted;
            // Only model, effort and reasoning carry over; a missing Hosted on the old chat gives
            // all-null settings rather than a null Hosted.
            return new ChatSession
            {
                Title = NewChatTitle,
                Hosted = new HostedChatMetadata
                {
                    Model = hosted?.Model,
                    Effort = hosted?.Effort,
                    ReasoningEnabled = hosted?.ReasoningEnabled
                }
            };
        }
    }

    /// <summary>
    /// Past moments render as relative text, ageing over time. Anything from the last
    /// four weeks reads as a count of past days or weeks; older moments fall back to an
    /// absolute date.
    /// </summary>
    public static string RelativeTime(DateTimeOffset when, DateTimeOffset now)
    {
        // A future moment gives a negative age and so reads "Just now".
        TimeSpan age = now - when;
        if (age < TimeSpan.FromMinutes(1))
        {
            return "Just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            // Truncation rounds down, so 59 minutes 50 seconds reads "59 min ago".
            return $"{(int)age.TotalMinutes} min ago";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"{(int)age.TotalHours} hr ago";
        }

        // Day counts run 1 to 6; the singular is special-cased for exactly one day.
        if (age < TimeSpan.FromDays(7))
        {
            int days = (int)age.TotalDays;
            return days == 1 ? "1 day ago" : $"{days} days ago";
        }

        if (age < TimeSpan.FromDays(28))
        {
            // Whole weeks, rounded down: 20 days gives "2 wk ago", and the range ends at 3.
            return $"{(int)(age.TotalDays / 7)} wk ago";
        }

        // Older moments are shown in the viewer's offset, with the year omitted only when it
        // matches the current one.
        DateTimeOffset local = when.ToOffset(now.Offset);
        return local.ToString(local.Year == now.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    private ChatHistoryEntry ToEntry(ChatSession session)
    {
        lock (session.SyncRoot)
        {
            bool isCurrent = session == Current;
            // A blank title falls back to the new chat label so every row has visible text.
            string title = string.IsNullOrWhiteSpace(session.Title) ? NewChatTitle : session.Title.Trim();
            // Deletable mirrors CanDelete: never the open chat, never one with a pending turn.
            return new ChatHistoryEntry(session.Id, title, session.UpdatedAt, isCurrent, !isCurrent && !HasUnresolvedTurn(session));
        }
    }

    /// <summary>
    /// Used as a method group in Open's ordering; the lock guards against a torn read during
    /// concurrent updates.
    /// </summary>
    private static DateTimeOffset UpdatedAt(ChatSession session)
    {
        lock (session.SyncRoot)
        {
            return session.UpdatedAt;
        }
    }
}
