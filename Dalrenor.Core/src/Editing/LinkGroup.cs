using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Tracks "link groups" — sets of clips that should always move/select together
/// (e.g. video + audio of a synced take). A <see cref="Clip"/> carries an
/// optional <see cref="Clip.LinkGroupId"/>, and every clip sharing that id is
/// considered linked.
///
/// This is a pure-static module with no timeline mutation of its own.
/// </summary>
public static class LinkGroup
{
    /// <summary>
    /// Builds an index of link-group id → clip ids for every clip in the
    /// timeline that has a non-empty <see cref="Clip.LinkGroupId"/>. Include
    /// groups with a single member.
    /// </summary>
    public static Dictionary<string, List<string>> BuildIndex(Timeline timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        // Keys compare ordinally, so group ids that differ only in case are separate groups.
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var track in timeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                // Null or empty ids mean ungrouped, but a whitespace-only id still forms a group.
                if (string.IsNullOrEmpty(clip.LinkGroupId))
                {
                    continue;
                }
                if (!index.TryGetValue(clip.LinkGroupId, out var ids))
                {
                    ids = new List<string>();
                    index[clip.LinkGroupId] = ids;
                }
                ids.Add(clip.Id);
            }
        }
        return index;
    }

    /// <summary>
    /// Expands <paramref name="ids"/> so that any clip sharing a
    /// <see cref="Clip.LinkGroupId"/> with a member of <paramref name="ids"/>
    /// is also included. Clips without a group pass through unchanged; blank
    /// ids are dropped.
    /// </summary>
    public static HashSet<string> Expand(Timeline timeline, IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(ids);

        var seeds = ids.Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        // With nothing to expand, returning here skips scanning the timeline.
        if (seeds.Count == 0)
        {
            return seeds;
        }

        var index = BuildIndex(timeline);
        if (index.Count == 0)
        {
            return seeds;
        }

        var groupOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (groupId, groupIds) in index)
        {
            foreach (var id in groupIds)
            {
                // If one clip id appears under two groups, the group enumerated last wins.
                groupOf[id] = groupId;
            }
        }

        var touchedGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in seeds)
        {
            if (groupOf.TryGetValue(id, out var groupId))
            {
                touchedGroups.Add(groupId);
            }
        }

        if (touchedGroups.Count == 0)
        {
            return seeds;
        }

        // Starting from the seeds keeps ungrouped ids, and ids not on the timeline at all, in the
        // result. For example, seeds {V1, T} with group g = {V1, A1} gives {V1, T, A1}.
        var expanded = new HashSet<string>(seeds, StringComparer.Ordinal);
        foreach (var groupId in touchedGroups)
        {
            if (index.TryGetValue(groupId, out var groupIds))
            {
                expanded.UnionWith(groupIds);
            }
        }
        return expanded;
    }

    /// <summary>
    /// Returns the ids of the other linked members of <paramref name="clipId"/>'s
    /// group, excluding <paramref name="clipId"/> itself. Empty when the clip
    /// has no group or there are no clips with that group id. The list order
    /// follows <see cref="Timeline"/> iteration order.
    /// </summary>
    public static IReadOnlyList<string> PartnerIds(Timeline timeline, string clipId)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (string.IsNullOrWhiteSpace(clipId))
        {
            return Array.Empty<string>();
        }

        // Only the first group holding clipId counts. Its members come back in track-then-clip
        // order, with every entry equal to clipId removed.
        foreach (var (_, groupIds) in BuildIndex(timeline))
        {
            if (groupIds.Contains(clipId, StringComparer.Ordinal))
            {
                return groupIds.Where(id => !string.Equals(id, clipId, StringComparison.Ordinal)).ToList();
            }
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// True if <paramref name="clipId"/> is selected, belongs to a link group,
    /// and at least one partner is NOT in <paramref name="selectedClipIds"/>.
    /// The caller uses this to skip auto-expanding the selection so the user can
    /// perform surgical single-clip ops without dragging the partner alongside.
    /// </summary>
    public static bool IsIsolatedInSelection(Timeline timeline, IReadOnlySet<string> selectedClipIds, string clipId)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(selectedClipIds);
        if (string.IsNullOrWhiteSpace(clipId) || !selectedClipIds.Contains(clipId))
        {
            return false;
        }
        var partners = PartnerIds(timeline, clipId);
        if (partners.Count == 0)
        {
            return false;
        }
        // Any single unselected partner is enough, even if other partners are selected.
        return partners.Any(id => !selectedClipIds.Contains(id));
    }

    /// <summary>
    /// True when at least one selected clip is isolated (see <see cref="IsIsolatedInSelection"/>).
    /// A selection containing an isolated member is treated as a surgical request:
    /// the caller opts out of group expansion entirely for the whole selection.
    /// </summary>
    public static bool HasIsolatedMember(Timeline timeline, IReadOnlySet<string> selectedClipIds)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(selectedClipIds);
        foreach (var id in selectedClipIds)
        {
            // One isolated member turns off expansion for the whole selection. Each call rebuilds
            // the index through PartnerIds, so the work grows with selection size times clip
            // count.
            if (IsIsolatedInSelection(timeline, selectedClipIds, id))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared policy: should a click on the body of <paramref name="clipId"/> expand
    /// its group? Encapsulates the Alt override and the "isolated clip wants solo"
    /// rule. Alt always wins (solo).
    /// </summary>
    public static bool ShouldExpandLinks(Timeline timeline, IReadOnlySet<string> selectedClipIds, string clipId, bool altHeld)
    {
        if (altHeld)
        {
            return false;
        }
        // A clip that is unselected or has no partners is never isolated, so the click expands.
        // For example, selection {V} with partner A unselected makes V isolated, and the click
        // acts on V alone.
        return !IsIsolatedInSelection(timeline, selectedClipIds, clipId);
    }

    /// <summary>
    /// Shared policy: should the existing selection be expanded to include every
    /// partner of every selected clip? Alt always wins; so does a selection that
    /// already contains an isolated member.
    /// </summary>
    public static bool ShouldExpandSelection(Timeline timeline, IReadOnlySet<string> selectedClipIds, bool altHeld)
    {
        if (altHeld)
        {
            return false;
        }
        return !HasIsolatedMember(timeline, selectedClipIds);
    }
}
