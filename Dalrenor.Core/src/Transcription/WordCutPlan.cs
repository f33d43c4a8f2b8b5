/*
 * Removes a set of frame ranges from one track and from every track reached through the link or
 * multicam groups of its clips that end after the first cut. ApplyTo checks the track index and
 * asks ResolveLinkedCutTracks for the track list or a refusal message. It then ripple-deletes the
 * ranges on all of those tracks and gives each newly created piece a fresh link group. Group keys
 * carry a "link:" or "mc:" prefix, so the two id spaces never collide.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Transcription;

public sealed class WordCutPlan(int trackIndex, IReadOnlyList<FrameRange> ranges, IReadOnlyList<int> splitFrames)
{
    public int TrackIndex { get; } = trackIndex;
    public IReadOnlyList<FrameRange> Ranges { get; } = ranges;
    public IReadOnlyList<int> SplitFrames { get; } = splitFrames;

    public bool IsEmpty => Ranges.Count == 0;

    /// <summary>
    /// Adds up the range lengths, so ranges of 10 and 25 frames give 35.
    /// </summary>
    public int RemovedFrames => Ranges.Sum(r => r.Length);

    public EditResult ApplyTo(ProjectSession session)
    {
        // An empty plan succeeds without touching the timeline or checking the track index.
        if (IsEmpty) return EditResult.Success();

        var timeline = session.ActiveTimeline;
        if (TrackIndex < 0 || TrackIndex >= timeline.Tracks.Count)
            return EditResult.Fail($"trackIndex {TrackIndex} out of range");

        var (tracks, error) = ResolveLinkedCutTracks(session, TrackIndex, Ranges);
        if (error is not null) return EditResult.Fail(error);

        // Ids present before the cut, so any id found on these tracks afterwards belongs to a
        // piece made by the ripple delete.
        var before = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in tracks)
            foreach (var clip in timeline.Tracks[t].Clips)
                before.Add(clip.Id);

        var result = EditCommands.RippleDeleteRanges(session, tracks, Ranges.Select(r => (r.Start, r.End)).ToList());
        // A failed delete is returned as is, with no regrouping.
        if (!result.Ok) return result;

        // Pieces created by the cut get one fresh link group per old group and start frame.
        var regrouped = new Dictionary<(string, int), string>();
        foreach (var t in tracks)
        {
            foreach (var clip in timeline.Tracks[t].Clips)
            {
                // Old clips keep their group, and new pieces without a link group stay unlinked.
                if (before.Contains(clip.Id) || string.IsNullOrEmpty(clip.LinkGroupId)) continue;
                // Pieces of one old group that start on the same frame across tracks share a new
                // group, and pieces at different frames split apart; group A cut into pieces
                // starting at frames 0 and 120 on video and audio gives two new groups, one per
                // frame.
                var key = (clip.LinkGroupId!, clip.StartFrame);
                if (!regrouped.TryGetValue(key, out var id))
                    regrouped[key] = id = Timeline.NewId();
                clip.LinkGroupId = id;
            }
        }
        return result;
    }

    private static (List<int> Tracks, string? Error) ResolveLinkedCutTracks(
        ProjectSession session, int seedTrack, IReadOnlyList<FrameRange> ranges)
    {
        var timeline = session.ActiveTimeline;
        var tracks = new List<int> { seedTrack };
        // ApplyTo never reaches this, since it returns earlier on empty ranges.
        if (ranges.Count == 0) return (tracks, null);

        // trackOf maps a clip id to its track, and members lists each prefixed group's clips, so a
        // clip in both kinds of group sits in two lists.
        var trackOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var members = new Dictionary<string, List<Clip>>(StringComparer.Ordinal);
        for (var i = 0; i < timeline.Tracks.Count; i++)
        {
            foreach (var clip in timeline.Tracks[i].Clips)
            {
                trackOf[clip.Id] = i;
                foreach (var group in GroupsOf(clip))
                {
                    if (!members.TryGetValue(group, out var list))
                        members[group] = list = new List<Clip>();
                    list.Add(clip);
                }
            }
        }

        IEnumerable<Clip> Linked(Clip clip) => GroupsOf(clip).SelectMany(g => members[g]);

        // Clips ending at or before the earliest cut start are not shifted, so only later clips
        // seed the search.
        var firstStart = ranges.Min(r => r.Start);
        var family = new HashSet<string>(StringComparer.Ordinal);
        // Breadth-first walk where family gathers every clip reachable through shared groups,
        // transitively, and the Add check stops revisits around cycles.
        var queue = new Queue<Clip>(timeline.Tracks[seedTrack].Clips.Where(c => c.EndFrame > firstStart));
        while (queue.TryDequeue(out var clip))
        {
            if (!family.Add(clip.Id)) continue;
            foreach (var linked in Linked(clip))
                queue.Enqueue(linked);
        }

        var seen = new HashSet<int> { seedTrack };
        // tracks grows inside this loop, so tracks reached from a newly added track are scanned
        // too, and seen keeps each track once.
        for (var i = 0; i < tracks.Count; i++)
        {
            foreach (var clip in timeline.Tracks[tracks[i]].Clips.Where(c => c.EndFrame > firstStart))
            {
                foreach (var linked in Linked(clip))
                {
                    if (seen.Add(trackOf[linked.Id]))
                        tracks.Add(trackOf[linked.Id]);
                }
            }
        }

        // Non-seed tracks are checked in index order, and the first clip that overlaps a range but
        // lies outside family refuses the whole cut.
        foreach (var t in tracks.Where(t => t != seedTrack).OrderBy(t => t))
        {
            var stray = timeline.Tracks[t].Clips
                .Where(c => ranges.Any(r => c.StartFrame < r.End && c.EndFrame > r.Start) && !family.Contains(c.Id))
                .OrderBy(c => c.StartFrame)
                .FirstOrDefault();
            if (stray is null) continue;

            var label = TrackLabels.LabelFor(timeline.Tracks.Select(tr => tr.Type).ToList(), t);
            // The name comes from the manifest entry matching MediaRef, and a blank or missing
            // name is left out of the message.
            var name = session.Manifest.Entries.FirstOrDefault(e => e.Id == stray.MediaRef)?.Name;
            var named = string.IsNullOrWhiteSpace(name) ? "" : " (\"" + name + "\")";
            return (tracks, $"Nothing was cut: {label} holds an unlinked clip{named} inside the cut. " +
                "Move it to another track or out of the cut to keep linked clips in sync.");
        }

        return (tracks, null);
    }

    /// <summary>
    /// Yields zero, one or two prefixed keys.
    /// </summary>
    private static IEnumerable<string> GroupsOf(Clip clip)
    {
        if (!string.IsNullOrEmpty(clip.LinkGroupId))
            yield return "link:" + clip.LinkGroupId;
        if (!string.IsNullOrEmpty(clip.MulticamGroupId))
            yield return "mc:" + clip.MulticamGroupId;
    }
}
