/*
 * Builds and edits multicam groups in the active timeline of a project session. CreateGroup lays
 * the group's cameras onto a new program video track and each mic onto its own new audio track.
 * ChangeCam switches a frame range of the program track to another angle and can stack layout
 * overlays on video tracks at lower indexes. ProgramRows and TrackIndexes report what is placed,
 * and Ungroup detaches clips from a group. Mutating calls take a session snapshot with
 * RecordBeforeEdit first, call RollbackLastRecord on failure, and call MarkDirty once the change
 * is in place.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static class MulticamCommands
{
    /// <summary>
    /// Returns null when the project has no group list or no group has this id; ids are compared
    /// with ordinal string equality.
    /// </summary>
    public static MulticamSource FindGroup(ProjectSession session, string groupId) =>
        session.ProjectFile.MulticamGroups?.FirstOrDefault(g => g.Id == groupId);

    /// <summary>
    /// Searches every track for the clip, then resolves its group; a missing clip or a null or
    /// empty group id yields null.
    /// </summary>
    public static MulticamSource FindGroupOfClip(ProjectSession session, string clipId)
    {
        var clip = FindClip(session, clipId, out _);
        return clip?.MulticamGroupId is { Length: > 0 } gid ? FindGroup(session, gid) : null;
    }

    /// <summary>
    /// Input for one member of a new group; MediaRef is the key looked up in the sync, duration and
    /// media-type dictionaries passed to CreateGroup.
    /// </summary>
    public sealed class MemberSpec
    {
        public required string MediaRef { get; init; }
        public MulticamMemberKind Kind { get; init; }
        public string AngleLabel { get; init; }
        public double? PinnedOffsetSeconds { get; init; }
    }

    /// <summary>
    /// Reports a creation; GroupId stays an empty string and ClipIds stays empty when creation
    /// fails.
    /// </summary>
    public sealed class CreateResult
    {
        public required string GroupId { get; init; }
        public List<string> ClipIds { get; } = [];
        public List<(string Id, string Reason)> NeedsAttention { get; } = [];
    }

    public static EditResult CreateGroup(
        ProjectSession session, IReadOnlyList<MemberSpec> specs,
        IReadOnlyDictionary<string, MulticamSyncMap> syncMaps, string masterMediaRef,
        IReadOnlyDictionary<string, double> sourceDurations,
        IReadOnlyDictionary<string, ClipType> mediaTypes, string name, int? startFrame,
        out CreateResult created)
    {
        // The out value must be set on every return path, including the validation failures below.
        created = new CreateResult { GroupId = "" };
        // These checks run before RecordBeforeEdit, so a rejected request leaves no undo record
        // behind.
        if (specs == null || specs.Count < 2)
            return EditResult.Fail("create.members requires at least two entries.");
        if (string.IsNullOrEmpty(masterMediaRef))
            return EditResult.Fail("master mediaRef is required.");
        if (!specs.Any(s => s.MediaRef == masterMediaRef))
            return EditResult.Fail("Master member not found among members.");

        // From here on, every failing path calls RollbackLastRecord to undo this snapshot.
        session.RecordBeforeEdit();
        try
        {
            // One set is shared across all members, so each label is unique within the group;
            // UniqueLabel also lowercases, so "Cam" and "cam" collide.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var members = new List<MulticamMember>();
            foreach (var spec in specs)
            {
                var label = UniqueLabel(spec.AngleLabel ?? spec.MediaRef, taken);
                // A member with no entry in syncMaps gets a default-constructed sync map instead
                // of failing.
                var sync = syncMaps.TryGetValue(spec.MediaRef, out var m) ? m : new MulticamSyncMap();
                members.Add(new MulticamMember
                {
                    MediaRef = spec.MediaRef, Kind = spec.Kind, AngleLabel = label, Sync = sync,
                });
            }
            // Cannot throw, because validation already found the master ref; if two specs share
            // that ref, the first one wins.
            var master = members.First(m => m.MediaRef == masterMediaRef);
            var group = new MulticamSource
            {
                Name = string.IsNullOrWhiteSpace(name) ? NextGroupName(session) : name.Trim(),
                Members = members, MasterMemberId = master.Id,
            };

            var rate = session.ActiveTimeline.Rate;
            double fps = rate.FramesPerSecond;
            var ranges = new List<(MulticamMember member, int start, int end)>();
            // Each angle's Coverage gives its start and end in group frames; angles with no
            // positive duration or an empty range are left out.
            foreach (var member in group.Angles)
            {
                if (!sourceDurations.TryGetValue(member.MediaRef, out var dur) || dur <= 0) continue;
                var range = member.Coverage(dur, fps);
                if (range.end > range.start) ranges.Add((member, range.start, range.end));
            }
            if (ranges.Count == 0)
            {
                session.RollbackLastRecord();
                return EditResult.Fail("No synced camera has picture — nothing to place.");
            }

            int firstFrame = ranges.Min(r => r.start);
            int lastFrame = ranges.Max(r => r.end);
            // Shifts group frames onto the timeline so the earliest covered frame lands at
            // startFrame, or at the timeline's end. Example: TotalFrames 300 and firstFrame -50
            // give originFrame 350, so group frame -50 lands at frame 300.
            int originFrame = (startFrame ?? session.ActiveTimeline.TotalFrames) - firstFrame;

            // Greedy fill in group.Angles order: each angle claims the uncovered parts of the span
            // that it covers. Example: gap [0,100); A covers [20,60) and gets it, leaving [0,20)
            // and [60,100); B covers everything and gets both pieces. Earlier angles win overlaps,
            // and spans no angle covers stay empty.
            var assigned = new List<(MulticamMember member, int start, int end)>();
            var remaining = new List<(int start, int end)> { (firstFrame, lastFrame) };
            foreach (var (member, rangeStart, rangeEnd) in ranges)
            {
                var nextRemaining = new List<(int start, int end)>();
                foreach (var gap in remaining)
                {
                    int gs = Math.Max(gap.start, rangeStart);
                    int ge = Math.Min(gap.end, rangeEnd);
                    if (ge <= gs) { nextRemaining.Add(gap); continue; }
                    assigned.Add((member, gs, ge));
                    if (gap.start < gs) nextRemaining.Add((gap.start, gs));
                    if (ge < gap.end) nextRemaining.Add((ge, gap.end));
                }
                remaining = nextRemaining;
                // Stops early once the whole span is assigned.
                if (remaining.Count == 0) break;
            }
            // Sorted by start so the clips are created in timeline order.
            assigned.Sort((a, b) => a.start.CompareTo(b.start));

            var timeline = session.ActiveTimeline;
            var program = new Track { Type = ClipType.video, SyncLocked = true };
            // The program track goes in at index 0; its clips carry the group id, which is how
            // FindProgramTrackIndex locates it later.
            timeline.Tracks.Insert(0, program);
            int programIdx = 0;
            var addedClipIds = new List<string>();
            foreach (var (member, start, end) in assigned)
            {
                var clip = MakeMemberClip(member, start, end, ClipType.video, group.Id, originFrame, fps,
                    sourceDurations.GetValueOrDefault(member.MediaRef),
                    mediaTypes.GetValueOrDefault(member.MediaRef, ClipType.video));
                // MakeMemberClip returns null when the piece would fall entirely before timeline
                // frame 0.
                if (clip == null) continue;
                timeline.Tracks[programIdx].Clips.Add(clip);
                addedClipIds.Add(clip.Id);
            }
            timeline.Tracks[programIdx].Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            // Mic tracks are appended after all existing tracks, one new audio track per mic that
            // yields a clip, in mic order.
            int monitorTrackIdx = timeline.Tracks.Count;
            foreach (var mic in group.Mics)
            {
                // Mics with no positive duration are skipped; an empty coverage range is rejected
                // by MakeMemberClip returning null.
                if (!sourceDurations.TryGetValue(mic.MediaRef, out var dur) || dur <= 0) continue;
                var range = mic.Coverage(dur, fps);
                var clip = MakeMemberClip(mic, range.start, range.end, ClipType.audio, group.Id, originFrame, fps,
                    dur, mediaTypes.GetValueOrDefault(mic.MediaRef, ClipType.audio));
                if (clip == null) continue;
                timeline.Tracks.Insert(monitorTrackIdx, new Track { Type = ClipType.audio, SyncLocked = true });
                timeline.Tracks[monitorTrackIdx].Clips.Add(clip);
                addedClipIds.Add(clip.Id);
                monitorTrackIdx++;
            }

            // If no camera or mic produced a clip, the whole edit is undone.
            if (addedClipIds.Count == 0)
            {
                session.RollbackLastRecord();
                return EditResult.Fail("Could not place the multicam on the timeline.");
            }

            // The group is registered only after its clips are placed, so failures never leave a
            // group without clips.
            session.ProjectFile.MulticamGroups ??= new List<MulticamSource>();
            session.ProjectFile.MulticamGroups.Add(group);
            session.MarkDirty();

            // Replaces the empty placeholder assigned at the top.
            created = new CreateResult { GroupId = group.Id };
            created.ClipIds.AddRange(addedClipIds);
            return EditResult.Success();
        }
        catch (Exception ex)
        {
            // Any exception during placement undoes the snapshot and is reported as a failure
            // message.
            session.RollbackLastRecord();
            return EditResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Only clears the group link on clips of the active timeline and removes the group; clips stay
    /// where they are with their current media.
    /// </summary>
    public static EditResult Ungroup(ProjectSession session, string groupId)
    {
        if (FindGroup(session, groupId) == null)
            return EditResult.Fail($"No multicam group '{groupId}'.");
        session.RecordBeforeEdit();
        foreach (var track in session.ActiveTimeline.Tracks)
            foreach (var clip in track.Clips.Where(c => c.MulticamGroupId == groupId))
                clip.MulticamGroupId = null;
        session.ProjectFile.MulticamGroups?.RemoveAll(g => g.Id == groupId);
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Applied holds switched ranges; Clamped pairs each requested range with the narrower range
    /// the primary angle could cover; Skipped holds ranges left unchanged, with a reason; Switched
    /// counts rewritten program clips; Merged counts joined through-edits.
    /// </summary>
    public sealed class SwitchResult
    {
        public int Switched { get; set; }
        public List<(int Start, int End)> Applied { get; } = [];
        public List<(int Start, int End, int ActualStart, int ActualEnd, string Angle)> Clamped { get; } = [];
        public List<(int Start, int End, string Reason)> Skipped { get; } = [];
        public int Merged { get; set; }
        public List<string> OverlayClipIds { get; } = [];
    }

    /// <summary>
    /// Single-angle, full-frame switch without source sizes.
    /// </summary>
    public static EditResult ChangeCam(
        ProjectSession session, string groupId, int rangeStart, int rangeEnd,
        string angleLabel, IReadOnlyDictionary<string, double> sourceDurations,
        out SwitchResult outcome) =>
        ChangeCam(session, groupId, rangeStart, rangeEnd, angleLabel, null, LayoutKind.Full,
            sourceDurations, null, out outcome);

    /// <summary>
    /// Switches [rangeStart, rangeEnd) of the group's program track to the primary angle; in a
    /// non-Full layout, extra angles become overlays in the layout's later slots. Every label is
    /// validated before the snapshot, so a bad label changes nothing.
    /// </summary>
    public static EditResult ChangeCam(
        ProjectSession session, string groupId, int rangeStart, int rangeEnd,
        string primaryAngleLabel, IReadOnlyList<string> extraAngleLabels, LayoutKind layout,
        IReadOnlyDictionary<string, double> sourceDurations,
        IReadOnlyDictionary<string, (double Width, double Height)> sourceSizes,
        out SwitchResult outcome)
    {
        outcome = new SwitchResult();
        var group = FindGroup(session, groupId);
        if (group == null) return EditResult.Fail($"No multicam group '{groupId}'.");
        if (rangeStart >= rangeEnd) return EditResult.Fail("range must have start < end.");

        // Validate all requested angles BEFORE any mutation.
        var labels = new List<string> { primaryAngleLabel };
        // The primary angle is always first, so it takes slot 0 of a layout.
        if (extraAngleLabels != null && extraAngleLabels.Count > 0) labels.AddRange(extraAngleLabels);
        var chosen = new List<MulticamMember>();
        if (layout != LayoutKind.Full)
        {
            var slots = LayoutEngine.Slots(layout);
            if (labels.Count == 0)
                return EditResult.Fail($"Layout {LayoutEngine.RawValue(layout)} needs angles.");
            // Example: a layout with two slots given three labels fails, and the message lists the
            // slot names.
            if (labels.Count > slots.Count)
                return EditResult.Fail($"Layout {LayoutEngine.RawValue(layout)} takes at most " +
                    $"{slots.Count} angle(s): {string.Join(", ", slots.Select(s => s.Name))}.");
        }
        // Each label must resolve to a member that provides video and is usable; the first failure
        // returns at once.
        foreach (var label in labels)
        {
            var member = group.MemberLabeled(label);
            if (member == null) return EditResult.Fail($"Unknown angle '{label}'.");
            if (!member.ProvidesVideo) return EditResult.Fail($"Angle '{label}' is not a camera.");
            if (!member.Usable)
                return EditResult.Fail($"Angle '{label}' isn't synced — pin an offset or recreate the group.");
            chosen.Add(member);
        }
        var primary = chosen[0];
        // Layout mode applies only to non-Full layouts.
        bool layoutMode = layout != LayoutKind.Full && chosen.Count >= 1;
        if (layout == LayoutKind.Full) layoutMode = false;

        session.RecordBeforeEdit();
        try
        {
            var timeline = session.ActiveTimeline;
            double fps = timeline.Rate.FramesPerSecond;
            // Clamped to at least 1 so layout placement never gets a zero-sized canvas.
            int canvasW = Math.Max(1, timeline.Width);
            int canvasH = Math.Max(1, timeline.Height);
            int progIdx = FindProgramTrackIndex(session, groupId, rangeStart, rangeEnd);
            // A range with no group clip is not an error: it is reported in Skipped and the call
            // succeeds.
            if (progIdx < 0)
            {
                outcome.Skipped.Add((rangeStart, rangeEnd, "no multicam clip in this range"));
                session.MarkDirty();
                return EditResult.Success();
            }
            // The track is remembered by id because inserting overlay tracks shifts its index.
            string progTrackId = timeline.Tracks[progIdx].Id;

            // Ids are collected up front because splitting and overlay placement change the clip
            // list; each id is looked up again inside the loop.
            var fragmentIds = timeline.Tracks[progIdx].Clips
                .Where(c => c.MulticamGroupId == groupId && c.MediaType != ClipType.audio
                            && c.StartFrame < rangeEnd && c.EndFrame > rangeStart)
                .Select(c => c.Id).ToList();

            foreach (string fragmentId in fragmentIds)
            {
                // Re-resolved on every pass because PlaceOverlay may insert a track at the
                // program's index, pushing it down by one.
                progIdx = IndexOfTrack(timeline, progTrackId);
                if (progIdx < 0) break;
                var fragment = timeline.Tracks[progIdx].Clips.FirstOrDefault(c => c.Id == fragmentId);
                if (fragment == null) continue;
                var current = group.MemberByMediaRef(fragment.MediaRef);
                if (current == null) continue;
                // Checked per fragment, so a missing duration skips each fragment rather than
                // failing the call.
                if (!sourceDurations.TryGetValue(primary.MediaRef, out var targetDur) || targetDur <= 0)
                {
                    outcome.Skipped.Add((fragment.StartFrame, fragment.EndFrame, $"{primary.AngleLabel} has no duration"));
                    continue;
                }

                // act is the fragment clipped to the request; app narrows it further to where the
                // primary angle recorded. Example: fragment [100,200) with range [150,250) gives
                // act [150,200); primary coverage [170,400) gives app [170,200), which is recorded
                // as clamped.
                int actS = Math.Max(fragment.StartFrame, rangeStart);
                int actE = Math.Min(fragment.EndFrame, rangeEnd);
                if (actE <= actS) continue;
                var primaryCoverage = ProjectCoverage(fragment, current, primary, targetDur, fps);
                int appS = Math.Max(actS, primaryCoverage.start);
                int appE = Math.Min(actE, primaryCoverage.end);
                if (appE <= appS)
                {
                    outcome.Skipped.Add((actS, actE, $"{primary.AngleLabel} wasn't recording here"));
                    continue;
                }
                if (appS > actS || appE < actE) outcome.Clamped.Add((actS, actE, appS, appE, primary.AngleLabel));

                // Old overlays inside app are removed first; if any existed, a Full switch resets
                // the program clip's transform and crop so it fills the frame again.
                bool primaryHadOverlay = ClearOverlays(timeline, progIdx, groupId, appS, appE) > 0;
                var overlayIds = new List<string>();
                if (layoutMode && chosen.Count > 1)
                {
                    var slots = LayoutEngine.Slots(layout);
                    // Secondary angles map to slots 1 onward; labels beyond the slot count were
                    // already rejected above.
                    for (int secondaryIdx = 1; secondaryIdx < chosen.Count && secondaryIdx < slots.Count; secondaryIdx++)
                    {
                        progIdx = IndexOfTrack(timeline, progTrackId);
                        if (progIdx < 0) break;
                        var id = PlaceOverlay(timeline, progIdx, chosen[secondaryIdx], appS, appE,
                            fragment, current, group, sourceDurations, sourceSizes, fps, canvasW, canvasH,
                            layout, slots[secondaryIdx].Name);
                        if (id != null) overlayIds.Add(id);
                    }
                }
                outcome.OverlayClipIds.AddRange(overlayIds);
                progIdx = IndexOfTrack(timeline, progTrackId);
                if (progIdx < 0) break;
                var track = timeline.Tracks[progIdx];
                // Splitting at both edges means only pieces fully inside [appS, appE) are
                // rewritten, and the parts outside keep their current angle.
                SplitTrackAt(track, appS, groupId);
                SplitTrackAt(track, appE, groupId);

                string program0Slot = layoutMode ? LayoutEngine.Slots(layout)[0].Name : null;
                // The filter is copied with ToList because the loop body changes these clips.
                foreach (var core in track.Clips.Where(c => c.MulticamGroupId == groupId
                            && c.MediaType != ClipType.audio && c.StartFrame >= appS && c.EndFrame <= appE).ToList())
                {
                    // Each piece is converted from its own member; the fragment's member is the
                    // fallback when the piece's media isn't in the group.
                    var destination = group.MemberByMediaRef(core.MediaRef) ?? current;
                    RewriteProgramFragment(core, destination, primary, sourceDurations, fps);
                    if (layoutMode && program0Slot != null)
                    {
                        // Slot 0 of the layout holds the program angle.
                        var size = SourceSize(sourceSizes, core.MediaRef);
                        var (transform, crop) = LayoutEngine.Place(layout, program0Slot,
                            size.Width, size.Height, canvasW, canvasH, "fill");
                        core.Transform = transform;
                        core.Crop = crop;
                    }
                    else if (primaryHadOverlay)
                    {
                        core.Transform = new Transform();
                        core.Crop = new Crop();
                    }
                    outcome.Switched++;
                }
                outcome.Applied.Add((appS, appE));
            }

            progIdx = IndexOfTrack(timeline, progTrackId);
            // After all fragments are done, neighbours that now continue the same source are
            // joined back into single clips.
            if (progIdx >= 0) outcome.Merged = JoinThroughEdits(timeline.Tracks[progIdx], groupId);
            session.MarkDirty();
            return EditResult.Success();
        }
        catch (Exception ex)
        {
            session.RollbackLastRecord();
            return EditResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Returns rows of { angle, start, end }, merging contiguous program clips of the same angle
    /// and clipping them to the window. If no program clip falls in the window, any program track
    /// of the group is used, and its rows may then clip away to nothing. Example: A [0,50), A
    /// [50,80), B [80,120) with window 60–100 give [A,60,80] and [B,80,100].
    /// </summary>
    public static List<object[]> ProgramRows(ProjectSession session, string groupId, int? startFrame, int? endFrame)
    {
        var group = FindGroup(session, groupId);
        if (group == null) return [];
        int progIdx = FindProgramTrackIndex(session, groupId, startFrame ?? 0, endFrame ?? int.MaxValue);
        if (progIdx < 0)
        {
            progIdx = FindProgramTrackIndex(session, groupId, 0, int.MaxValue);
            if (progIdx < 0) return [];
        }
        var clips = session.ActiveTimeline.Tracks[progIdx].Clips
            .Where(c => c.MulticamGroupId == groupId && c.MediaType != ClipType.audio)
            .OrderBy(c => c.StartFrame).ToList();
        var rows = new List<object[]>();
        // A null runAngle means no run is open yet.
        string runAngle = null;
        int runStart = 0, runEnd = 0;
        foreach (var clip in clips)
        {
            string angle = group.MemberByMediaRef(clip.MediaRef)?.AngleLabel ?? clip.MediaRef;
            if (runAngle == null) { runAngle = angle; runStart = clip.StartFrame; runEnd = clip.EndFrame; continue; }
            // Only exact contiguity extends a run; a gap or an angle change starts a new row.
            if (angle == runAngle && clip.StartFrame == runEnd) { runEnd = clip.EndFrame; continue; }
            Flush();
            runAngle = angle; runStart = clip.StartFrame; runEnd = clip.EndFrame;
        }
        Flush();
        return rows;

        // Clamps the open run to the window and drops it if nothing is left.
        void Flush()
        {
            if (runAngle == null) return;
            int s = startFrame.HasValue ? Math.Max(runStart, startFrame.Value) : runStart;
            int e = endFrame.HasValue ? Math.Min(runEnd, endFrame.Value) : runEnd;
            if (e > s) rows.Add(new object[] { runAngle, s, e });
        }
    }

    /// <summary>
    /// Lists every track holding any clip of the group, whether program, overlay or mic, in
    /// ascending index order.
    /// </summary>
    public static List<int> TrackIndexes(ProjectSession session, string groupId)
    {
        var indexes = new SortedSet<int>();
        var tracks = session.ActiveTimeline.Tracks;
        for (int i = 0; i < tracks.Count; i++)
            if (tracks[i].Clips.Any(c => c.MulticamGroupId == groupId)) indexes.Add(i);
        return indexes.ToList();
    }

    /// <summary>
    /// Converts a group-frame span into a timeline clip by adding the origin. A start before frame
    /// 0 is cut off, and groupStart moves forward by the same amount so the source trim still lines
    /// up. Example: origin -30 and groupStart 10 give importStart -20, so groupStart becomes 30 and
    /// importStart 0.
    /// </summary>
    private static Clip MakeMemberClip(MulticamMember member, int groupStart, int groupEnd,
        ClipType mediaType, string groupId, int groupOrigin, double fps, double? sourceDuration,
        ClipType sourceClipType)
    {
        int importStart = groupOrigin + groupStart;
        int importEnd = groupOrigin + groupEnd;
        if (importStart < 0) { groupStart += -importStart; importStart = 0; }
        if (importEnd <= importStart) return null;
        var clip = new Clip
        {
            MediaRef = member.MediaRef, MediaType = mediaType, SourceClipType = sourceClipType,
            StartFrame = importStart, DurationFrames = importEnd - importStart,
            MulticamGroupId = groupId,
            TrimStartFrame = Math.Max(0, member.TrimFrameAtGroupFrame(groupStart, fps)),
        };
        // TrimEndFrame is the source left after the used part. Example: 10 s at 25 fps is 250
        // frames; with trim start 40 and 100 frames consumed, it is 110.
        if (sourceDuration is { } dur)
        {
            int total = (int)Math.Round(dur * fps);
            clip.TrimEndFrame = Math.Max(0, total - clip.TrimStartFrame - clip.SourceFramesConsumed);
        }
        return clip;
    }

    /// <summary>
    /// Moves a program clip to another angle without shifting its picture in group time: the trim
    /// becomes a group frame via the current member's offset, then a source frame of the target.
    /// Example: trim 100 with offset 50 gives group 150; a target offset of 120 gives trim 30,
    /// floored at 0.
    /// </summary>
    private static void RewriteProgramFragment(Clip frag, MulticamMember current,
        MulticamMember target, IReadOnlyDictionary<string, double> sourceDurations, double fps)
    {
        int groupTrim = frag.TrimStartFrame + current.OffsetFrames(fps);
        frag.MediaRef = target.MediaRef;
        frag.TrimStartFrame = Math.Max(0, groupTrim - target.OffsetFrames(fps));
        // With no known duration the old TrimEndFrame is kept.
        if (sourceDurations.TryGetValue(target.MediaRef, out var dur))
        {
            int total = (int)Math.Round(dur * fps);
            frag.TrimEndFrame = Math.Max(0, total - frag.TrimStartFrame - frag.SourceFramesConsumed);
        }
    }

    /// <summary>
    /// Projects the target's recording onto the timeline around this fragment. Example at 25 fps:
    /// fragment at frame 100 with trim 50 (2 s) and current offset 1 s puts the fragment start at 3
    /// s of group time; a target with offset 5 s and length 10 s maps to frames 150 through 400.
    /// </summary>
    private static (int start, int end) ProjectCoverage(Clip fragment, MulticamMember current,
        MulticamMember target, double targetSourceDuration, double fps)
    {
        double groupStartSec = fragment.TrimStartFrame / fps + current.Sync.OffsetSeconds;
        int Project(double groupSeconds) =>
            fragment.StartFrame + (int)Math.Round((groupSeconds - groupStartSec) * fps);
        int start = Project(target.Sync.OffsetSeconds);
        int end = Project(target.Sync.OffsetSeconds + targetSourceDuration);
        // The end is never before the start, so an empty range comes back rather than an inverted
        // one.
        return (start, Math.Max(start, end));
    }

    /// <summary>
    /// Scans from the highest index down, so the program track is found before overlay tracks,
    /// which sit at lower indexes.
    /// </summary>
    private static int FindProgramTrackIndex(ProjectSession session, string groupId, int rangeStart, int rangeEnd)
    {
        var tracks = session.ActiveTimeline.Tracks;
        for (int i = tracks.Count - 1; i >= 0; i--)
        {
            var track = tracks[i];
            if (track.Type != ClipType.video) continue;
            if (track.Clips.Any(c => c.MulticamGroupId == groupId && c.MediaType != ClipType.audio
                                     && c.StartFrame < rangeEnd && c.EndFrame > rangeStart))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 once the track no longer exists.
    /// </summary>
    private static int IndexOfTrack(Timeline timeline, string trackId)
    {
        for (int i = 0; i < timeline.Tracks.Count; i++) if (timeline.Tracks[i].Id == trackId) return i;
        return -1;
    }

    /// <summary>
    /// Falls back to 1920x1080 when no size is known or the size isn't positive.
    /// </summary>
    private static (double Width, double Height) SourceSize(
        IReadOnlyDictionary<string, (double Width, double Height)> sourceSizes, string mediaRef)
    {
        if (sourceSizes != null && sourceSizes.TryGetValue(mediaRef, out var size)
            && size.Width > 0 && size.Height > 0) return size;
        return (1920, 1080);
    }

    /// <summary>
    /// The timeline frame where group time zero falls for this clip: start minus source trim minus
    /// the member's offset.
    /// </summary>
    private static int AnchorFrame(Clip clip, MulticamMember member, double fps) =>
        clip.StartFrame - clip.TrimStartFrame - member.OffsetFrames(fps);

    /// <summary>
    /// Only video tracks at lower indexes than the program are touched. Splitting at both edges
    /// keeps the overlay parts outside the range, and the return value counts the removed clips.
    /// </summary>
    private static int ClearOverlays(Timeline timeline, int programTrackIdx, string groupId,
        int rangeStart, int rangeEnd)
    {
        int removed = 0;
        for (int i = 0; i < programTrackIdx; i++)
        {
            var track = timeline.Tracks[i];
            if (track.Type != ClipType.video) continue;
            SplitTrackAt(track, rangeStart, groupId);
            SplitTrackAt(track, rangeEnd, groupId);
            int before = track.Clips.Count;
            track.Clips.RemoveAll(c => c.MulticamGroupId == groupId && c.StartFrame >= rangeStart && c.EndFrame <= rangeEnd);
            removed += before - track.Clips.Count;
        }
        return removed;
    }

    private static string PlaceOverlay(Timeline timeline, int programTrackIdx, MulticamMember member,
        int rangeStart, int rangeEnd, Clip anchor, MulticamMember anchorMember,
        MulticamSource group, IReadOnlyDictionary<string, double> sourceDurations,
        IReadOnlyDictionary<string, (double Width, double Height)> sourceSizes,
        double fps, int canvasW, int canvasH, LayoutKind layout, string slotName)
    {
        if (rangeEnd <= rangeStart) return null;
        int anchorFrame = AnchorFrame(anchor, anchorMember, fps);
        int clipStart = rangeStart - anchorFrame;
        // Example: anchor frame 100 and rangeStart 150 put the range at group frame 50; a member
        // offset of 80 gives trimStart -30, so rangeStart moves to 180 with trim 0.
        int trimStart = clipStart - member.OffsetFrames(fps);
        // Frames before this angle started recording are left uncovered by the overlay.
        if (trimStart < 0) { rangeStart -= trimStart; trimStart = 0; }
        if (rangeEnd <= rangeStart) return null;
        var clip = new Clip
        {
            MediaRef = member.MediaRef, MediaType = ClipType.video, SourceClipType = ClipType.video,
            StartFrame = rangeStart, DurationFrames = rangeEnd - rangeStart,
            MulticamGroupId = group.Id,
            TrimStartFrame = trimStart,
        };
        // Without a positive duration, TrimEndFrame is left at its default.
        if (sourceDurations.TryGetValue(member.MediaRef, out var dur) && dur > 0)
        {
            int total = (int)Math.Round(dur * fps);
            clip.TrimEndFrame = Math.Max(0, total - clip.TrimStartFrame - clip.SourceFramesConsumed);
        }
        var size = SourceSize(sourceSizes, member.MediaRef);
        var (transform, crop) = LayoutEngine.Place(layout, slotName, size.Width, size.Height, canvasW, canvasH, "fill");
        clip.Transform = transform;
        clip.Crop = crop;

        int placeTrackIdx = -1;
        // Takes the nearest video track above the program with no clip of any kind overlapping the
        // range; otherwise a new video track goes in at the program's index, pushing the program
        // down one.
        for (int i = programTrackIdx - 1; i >= 0; i--)
        {
            var track = timeline.Tracks[i];
            if (track.Type != ClipType.video) continue;
            bool busy = track.Clips.Any(c => c.StartFrame < rangeEnd && c.EndFrame > rangeStart);
            if (!busy) { placeTrackIdx = i; break; }
        }
        int targetIndex;
        if (placeTrackIdx >= 0) targetIndex = placeTrackIdx;
        else
        {
            timeline.Tracks.Insert(programTrackIdx, new Track { Type = ClipType.video });
            targetIndex = programTrackIdx;
        }
        timeline.Tracks[targetIndex].Clips.Add(clip);
        // Keeps the track ordered by start after the append.
        timeline.Tracks[targetIndex].Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        return clip.Id;
    }

    /// <summary>
    /// Splits only group clips that strictly straddle the frame; the right part returned by
    /// SplitOffRight is appended. The loop runs over a copy because the list grows.
    /// </summary>
    private static void SplitTrackAt(Track track, int frame, string groupId)
    {
        foreach (var clip in track.Clips.ToList())
        {
            if (clip.MulticamGroupId != groupId) continue;
            if (clip.StartFrame >= frame || clip.EndFrame <= frame) continue;
            track.Clips.Add(ClipSplitPreservation.SplitOffRight(clip, frame));
        }
        track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
    }

    /// <summary>
    /// Joins neighbours that continue each other in timeline and source with equal media, speed,
    /// transform and crop. The index doesn't advance after a join, so a run of three collapses in
    /// one pass. Returns the number of joins.
    /// </summary>
    private static int JoinThroughEdits(Track track, string groupId)
    {
        int merged = 0;
        track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        int i = 0;
        while (i < track.Clips.Count - 1)
        {
            var left = track.Clips[i];
            var right = track.Clips[i + 1];
            bool same = left.MulticamGroupId == groupId && right.MulticamGroupId == groupId
                && left.MediaType != ClipType.audio && right.MediaType != ClipType.audio
                && left.MediaRef == right.MediaRef && left.EndFrame == right.StartFrame
                && left.Speed == right.Speed
                && left.TrimStartFrame + left.SourceFramesConsumed == right.TrimStartFrame
                && TransformEqual(left.Transform, right.Transform)
                && CropEqual(left.Crop, right.Crop);
            if (!same) { i++; continue; }
            // The left length before extension is what IsDenseBake checks against.
            int leftBaked = left.DurationFrames;
            left.DurationFrames += right.DurationFrames;
            left.TrimEndFrame = right.TrimEndFrame;
            // The right clip's longer fade-out is kept only when the left clip has no per-frame
            // baked opacity or volume.
            if (right.FadeOutFrames > left.FadeOutFrames
                && !IsDenseBake(left.OpacityTrack, leftBaked)
                && !IsDenseBake(left.VolumeTrack, leftBaked))
            {
                left.FadeOutFrames = right.FadeOutFrames;
                left.FadeOutInterpolation = right.FadeOutInterpolation;
            }
            track.Clips.RemoveAt(i + 1);
            merged++;
        }
        return merged;
    }

    /// <summary>
    /// True when an active track has exactly one keyframe per frame of the given duration.
    /// </summary>
    private static bool IsDenseBake(KeyframeTrack<double> track, int duration)
        => duration > 0 && track != null && track.IsActive && track.Keyframes.Count == duration;

    /// <summary>
    /// Values within 1e-9 count as equal, so tiny floating-point drift doesn't block a join.
    /// </summary>
    private static bool TransformEqual(Transform a, Transform b) =>
        Math.Abs(a.CenterX - b.CenterX) < 1e-9 && Math.Abs(a.CenterY - b.CenterY) < 1e-9
        && Math.Abs(a.Width - b.Width) < 1e-9 && Math.Abs(a.Height - b.Height) < 1e-9
        && Math.Abs(a.Rotation - b.Rotation) < 1e-9;

    private static bool CropEqual(Crop a, Crop b) =>
        Math.Abs(a.Left - b.Left) < 1e-9 && Math.Abs(a.Right - b.Right) < 1e-9
        && Math.Abs(a.Top - b.Top) < 1e-9 && Math.Abs(a.Bottom - b.Bottom) < 1e-9;

    /// <summary>
    /// Returns the first match in track order; trackIndex stays -1 when no clip matches.
    /// </summary>
    private static Clip FindClip(ProjectSession session, string clipId, out int trackIndex)
    {
        trackIndex = -1;
        var tracks = session.ActiveTimeline.Tracks;
        for (int i = 0; i < tracks.Count; i++)
        {
            var clip = tracks[i].Clips.FirstOrDefault(c => c.Id == clipId);
            if (clip != null) { trackIndex = i; return clip; }
        }
        return null;
    }

    /// <summary>
    /// Lowercases, turns each non-letter or non-digit into '-', and trims dashes only at the ends;
    /// an empty result becomes "angle". Repeats get -2, -3 and so on. Example: "Cam A" gives
    /// "cam-a", and a second "cam a" gives "cam-a-2".
    /// </summary>
    private static string UniqueLabel(string raw, HashSet<string> used)
    {
        var label = new string(raw.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (label.Length == 0) label = "angle";
        string candidate = label;
        int n = 2;
        while (!used.Add(candidate)) candidate = $"{label}-{n++}";
        return candidate;
    }

    /// <summary>
    /// The number is one more than the current group count.
    /// </summary>
    private static string NextGroupName(ProjectSession session)
    {
        int count = session.ProjectFile.MulticamGroups?.Count ?? 0;
        return $"Multicam {count + 1}";
    }
}
