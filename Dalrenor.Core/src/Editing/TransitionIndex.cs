using System;
using System.Collections.Generic;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

// A Timeline with its transitions resolved by lookup rather than recomputation,
// keyed by the id of the clip at either end.
public sealed class TransitionIndex
{
    private readonly Dictionary<string, ResolvedTransition> _byTail = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ResolvedTransition> _byHead = new(StringComparer.Ordinal);

    public TransitionIndex(Timeline timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        Timeline = timeline;
        Resolved = timeline.ResolvedTransitions;

        foreach (var t in Resolved)
        {
            // TryAdd keeps the first transition met for a clip id, so a later duplicate at the
            // same tail or head is never indexed.
            _byTail.TryAdd(t.ClipA.Id, t);
            _byHead.TryAdd(t.ClipB.Id, t);
        }
    }

    public Timeline Timeline { get; }
    public IReadOnlyList<ResolvedTransition> Resolved { get; }

    /// <summary>
    /// Returns null when no resolved transition has this clip at that end.
    /// </summary>
    public ResolvedTransition? AtTail(Clip clip) => _byTail.GetValueOrDefault(clip.Id);
    public ResolvedTransition? AtHead(Clip clip) => _byHead.GetValueOrDefault(clip.Id);
}
