using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
	/// <summary>
	/// Timeline track editing in a single undo point: reorder by id, per-track flags
	/// (mute/hide/sync/lock), and bulk removals. Removing a track drops its clips and
	/// invalidates touching transitions.
	/// </summary>
	public static EditResult ApplyTrackEdits(
		ProjectSession session,
		IReadOnlyList<(string Id, int Index)>? reorders,
		IReadOnlyList<(string Id, bool? Mute, bool? Hide, bool? Sync)>? flagSets,
		IReadOnlyList<string>? removeIds,
		IReadOnlyList<(string Id, bool Locked)>? lockSets = null)
	{
		// Fail fast on an empty bundle so a misfired call can't record a no-op undo point.
		bool nothingToDo = (reorders is null || reorders.Count == 0)
		                   && (flagSets is null || flagSets.Count == 0)
		                   && (lockSets is null || lockSets.Count == 0)
		                   && (removeIds is null || removeIds.Count == 0);
		if (nothingToDo)
			return EditResult.Fail("Nothing to do — pass at least one of reorder, set, remove.");

		List<Track> tracks = session.ActiveTimeline.Tracks;

		// Removing a multicam group's track or dropping its sync lock would corrupt
		// the group. Validate the whole bundle before any mutation so a rejected
		// edit never leaves the session half-applied.
		HashSet<string> multicamIds = tracks
			.Where(t => t.Clips.Any(c => !string.IsNullOrEmpty(c.MulticamGroupId)))
			.Select(t => t.Id)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Ids are matched case-insensitively, like every track lookup in this method.
		if (removeIds is { Count: > 0 } && removeIds.Any(multicamIds.Contains))
			return EditResult.Fail("A multicam group's track can't be removed — delete the group's clips first (remove_clips) and the empty track prunes itself.");
		// Only an explicit false is refused. A null Sync leaves the flag untouched and passes.
		if (flagSets is { Count: > 0 }
		    && flagSets.Any(f => multicamIds.Contains(f.Id) && f.Sync == false))
			return EditResult.Fail("Sync lock stays on for a multicam group's tracks — unlocking would let ripples shift the group's members apart.");

		return ExecuteWithUndo(session, () =>
		{
			List<Track> work = session.ActiveTimeline.Tracks;

			// 1) Reorders, in call order, within the track's type zone. A
			// cross-zone destination would flip tracks between video and audio
			// kinds. A track moved to its own slot is a benign no-op and is allowed.
			if (reorders is { Count: > 0 })
			{
				foreach ((string id, int newIndex) in reorders)
				{
					int oldIndex = work.FindIndex(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
					if (oldIndex < 0) return EditResult.Fail($"track not found: {id}");
					if (newIndex < 0 || newIndex >= work.Count)
						return EditResult.Fail($"destination index {newIndex} is outside the track's type zone");
					// The type check runs against the track currently at the destination slot,
					// before the move. Moving a track onto its own slot is accepted even if that
					// comparison would differ.
					if (work[oldIndex].Type != work[newIndex].Type && oldIndex != newIndex)
						return EditResult.Fail($"destination index {newIndex} is outside the track's type zone");
					// RemoveAt + Insert puts a moved track above the slot's
					// occupant for downward moves.
					Track track = work[oldIndex];
					work.RemoveAt(oldIndex);
					// After RemoveAt the list is one shorter, so a destination equal to the old
					// last index becomes an append. For example, with four tracks, moving index 0
					// to 3 removes it, leaving three, then inserts at 3, the end. The clamp keeps
					// the insert in range.
					int clamped = Math.Clamp(newIndex, 0, work.Count);
					work.Insert(clamped, track);
				}
			}

			// 2) Flag sets.
			if (flagSets is { Count: > 0 })
			{
				foreach ((string id, bool? mute, bool? hide, bool? sync) in flagSets)
				{
					Track? track = work.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
					if (track is null) return EditResult.Fail($"track not found: {id}");
					if (mute is { } m) track.Muted = m;
					if (hide is { } h) track.Hidden = h;
					if (sync is { } s) track.SyncLocked = s;
				}
			}

			// 2b) Lock sets. Toggling the lock flag itself is never blocked.
			if (lockSets is { Count: > 0 })
			{
				foreach ((string id, bool locked) in lockSets)
				{
					Track? track = work.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
					if (track is null) return EditResult.Fail($"track not found: {id}");
					track.Locked = locked;
				}
			}

			// 3) Removals — drop clips and prune touching transitions.
			if (removeIds is { Count: > 0 })
			{
				HashSet<string> remove = removeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
				// This runs after the lock sets, so a bundle that unlocks a track can also remove
				// it in the same call. A bundle that locks it blocks its own removal.
				if (work.Any(t => remove.Contains(t.Id) && t.Locked))
					return EditResult.Fail("Track is locked — unlock it before removing.");
				// Counts only listed ids that exist. Unknown ids in removeIds are silently ignored
				// rather than failing.
				if (work.Count - work.Count(t => remove.Contains(t.Id)) < 1)
					return EditResult.Fail("cannot remove last track");
				// Clip ids are collected before RemoveAll. Once the tracks are gone their clips
				// can no longer be enumerated for transition pruning.
				HashSet<string> removedClipIds = work
					.Where(t => remove.Contains(t.Id))
					.SelectMany(t => t.Clips)
					.Select(c => c.Id)
					.ToHashSet(StringComparer.Ordinal);
				work.RemoveAll(t => remove.Contains(t.Id));
				PruneTransitionsForClips(session.ActiveTimeline, removedClipIds);
			}

			session.MarkDirty();
			return EditResult.Success();
		});
	}

	private static bool IsAudioTrack(Track track) => track.Type == ClipType.audio;

	public static EditResult LinkClips(ProjectSession session, IReadOnlyList<string> clipIds)
	{
		if (clipIds is null || clipIds.Count < 2)
			return EditResult.Fail("at least two clipIds are required to link");

		List<string> unique = clipIds
			.Where(id => !string.IsNullOrWhiteSpace(id))
			.Distinct(StringComparer.Ordinal)
			.ToList();
		if (unique.Count < 2)
			return EditResult.Fail("at least two distinct clipIds are required to link");

		// Validate every id resolves to a real clip before opening an undo record.
		Timeline timeline = session.ActiveTimeline;
		var idSet = unique.ToHashSet(StringComparer.Ordinal);
		int foundCount = 0;
		foreach (Track track in timeline.Tracks)
		{
			foreach (Clip clip in track.Clips)
			{
				// One hit is counted per matching clip. The total must equal the number of
				// distinct requested ids.
				if (idSet.Contains(clip.Id)) foundCount++;
			}
		}
		if (foundCount != unique.Count)
			return EditResult.Fail("one or more clipIds were not found");

		// Linking A+B where A is already linked to C must pull C in too, otherwise
		// A+C would still fetch B and the two groups never merge.
		var mergedIds = LinkGroup.Expand(timeline, unique);
		// The lock check covers the expanded set. A locked partner reached only through an
		// existing link also blocks the link.
		foreach (Track track in timeline.Tracks)
		{
			if (!track.Locked) continue;
			if (track.Clips.Any(c => mergedIds.Contains(c.Id)))
				return EditResult.Fail(TrackLockedError);
		}

		return ExecuteWithUndo(session, () =>
		{
			// A fresh id replaces any earlier group ids, so clips pulled in from other groups end
			// up in one merged group.
			string groupId = Guid.NewGuid().ToString().ToUpperInvariant();
			// The group is expanded again against the live timeline inside the undo scope, rather
			// than reusing mergedIds from validation.
			HashSet<string> assigned = LinkGroup.Expand(session.ActiveTimeline, unique);
			foreach (Track track in session.ActiveTimeline.Tracks)
			{
				foreach (Clip clip in track.Clips)
				{
					if (assigned.Contains(clip.Id))
					{
						clip.LinkGroupId = groupId;
					}
				}
			}
			session.MarkDirty();
			return EditResult.Success();
		});
	}

	public static EditResult UnlinkClips(ProjectSession session, IReadOnlyList<string> clipIds)
	{
		if (clipIds is null || clipIds.Count == 0)
			return EditResult.Fail("at least one clipId is required");

		if (clipIds.Any(id => IsClipOnLockedTrack(session.ActiveTimeline, id)))
			return EditResult.Fail(TrackLockedError);

		// Expand to the whole group so a single known id clears every partner.
		// If there's nothing to change, don't take an undo record.
		HashSet<string> expanded = LinkGroup.Expand(session.ActiveTimeline, clipIds);
		// Locked tracks are skipped here exactly as in the clearing loop. A request that would
		// only touch locked clips therefore records no undo point.
		bool willChange = session.ActiveTimeline.Tracks
			.Where(t => !t.Locked)
			.SelectMany(t => t.Clips)
			.Any(c => expanded.Contains(c.Id) && !string.IsNullOrEmpty(c.LinkGroupId));
		// Nothing linked to clear: report success without an undo record.
		if (!willChange) return EditResult.Success();

		return ExecuteWithUndo(session, () =>
		{
			HashSet<string> cleared = LinkGroup.Expand(session.ActiveTimeline, clipIds);
			foreach (Track track in session.ActiveTimeline.Tracks)
			{
				if (track.Locked) continue;
				foreach (Clip clip in track.Clips)
				{
					if (cleared.Contains(clip.Id))
					{
						clip.LinkGroupId = null;
					}
				}
			}
			session.MarkDirty();
			return EditResult.Success();
		});
	}

	/// <summary>
	/// Recreates a linked audio partner for video clips on video tracks whose
	/// source has audio and which have no linked audio clip left. Clips that
	/// can't be restored are reported with a reason.
	/// </summary>
	public static (IReadOnlyList<RestoredLinkedAudio> Restored, IReadOnlyList<SkippedLinkedAudio> Skipped) RestoreLinkedAudio(
		ProjectSession session,
		IReadOnlyList<string> clipIds)
	{
		var restored = new List<RestoredLinkedAudio>();
		var skipped = new List<SkippedLinkedAudio>();

		if (clipIds is null || clipIds.Count == 0)
			return (restored, skipped);

		// The before-state is recorded by hand here, not through ExecuteWithUndo, so partial
		// success across several ids still forms one undo point.
		session.RecordBeforeEdit();

		Timeline timeline = session.ActiveTimeline;

		// Duplicate ids are handled once, so a repeated id can't create two audio partners.
		foreach (string clipId in clipIds.Distinct(StringComparer.Ordinal))
		{
			// The index paired with each clip is the track's position in Tracks, used later to
			// read the source track and pick the audio target.
			var found = timeline.Tracks
				.SelectMany((track, index) => track.Clips.Select(clip => (clip, index)))
				.FirstOrDefault(pair => string.Equals(pair.clip.Id, clipId, StringComparison.Ordinal));

			if (found.clip is null)
			{
				skipped.Add(new SkippedLinkedAudio(clipId, "clip not found"));
				continue;
			}

			Track sourceTrack = timeline.Tracks[found.index];

			if (sourceTrack.Locked)
			{
				skipped.Add(new SkippedLinkedAudio(clipId, "track is locked"));
				continue;
			}

			// Only a video clip on a video track came from a video+audio source.
			if (sourceTrack.Type != ClipType.video || found.clip.MediaType != ClipType.video)
			{
				skipped.Add(new SkippedLinkedAudio(clipId, "not a video clip on a video track"));
				continue;
			}

			if (!SourceHasAudio(session, found.clip))
			{
				skipped.Add(new SkippedLinkedAudio(clipId, "source has no audio"));
				continue;
			}

			// An audio clip in the same link group is still tied to this clip,
			// so restoring would double the audio.
			if (!string.IsNullOrEmpty(found.clip.LinkGroupId)
			    && timeline.Tracks.Any(t => t.Type == ClipType.audio && t.Clips.Any(c => c.LinkGroupId == found.clip.LinkGroupId)))
			{
				skipped.Add(new SkippedLinkedAudio(clipId, "already has a linked audio clip"));
				continue;
			}

			Clip audioClip = CreateLinkedAudioPartner(found.clip);
			int targetTrackIndex = ResolveLinkedAudioTrackIndex(
				timeline,
				found.index,
				(audioClip.StartFrame, audioClip.EndFrame));

			// The partner's frame range was fixed when it was created, so the target track is
			// chosen for that exact span.
			PlaceClip(timeline.Tracks[targetTrackIndex], audioClip, false, false);
			restored.Add(new RestoredLinkedAudio(found.clip.Id, audioClip.Id, targetTrackIndex));
		}

		// Don't pollute undo history with a no-op: undo the RecordBeforeEdit above.
		if (restored.Count == 0)
		{
			// Every id was skipped, so the recorded point is discarded and the session is not
			// marked dirty.
			session.RollbackLastRecord();
			return (restored, skipped);
		}

		session.MarkDirty();
		return (restored, skipped);
	}

	public static EditResult AddTransition(
		ProjectSession session,
		string clipIdA,
		string clipIdB,
		string? type,
		int durationFrames)
		=> ExecuteWithUndo(session, () =>
		{
			// The duration is checked inside the undo scope, unlike UpdateTransition, which
			// validates before recording.
			if (durationFrames <= 0)
				return EditResult.Fail("add_transition: durationFrames must be > 0");

			Timeline timeline = session.ActiveTimeline;

			// (trackIndex, clipA, clipB) for two clips touching on the same track.
			var pair = timeline.AdjacentClipPair(clipIdA, clipIdB);
			if (pair is null)
			{
				return EditResult.Fail(
					$"add_transition: clipIdA and clipIdB must touch on the same audio or video track (clipIdA={clipIdA}, clipIdB={clipIdB}).");
			}
			if (IsClipOnLockedTrack(timeline, clipIdA) || IsClipOnLockedTrack(timeline, clipIdB))
				return EditResult.Fail(TrackLockedError);

			(int trackIndex, Clip a, Clip b) = pair.Value;

			// An omitted type picks the track-type default.
			TransitionType? parsed = !string.IsNullOrWhiteSpace(type)
				? TryParseTransitionTypeName(type!, out TransitionType explicitType) ? explicitType : null
				: TransitionBlocks.DefaultTypeFor(a.MediaType);
			// Null here means an explicit but unrecognised type. An omitted type never reaches
			// this branch because it takes the track default.
			if (parsed is null)
			{
				string accepted = string.Join(", ", Enum.GetNames<TransitionType>().Select(
					n => char.ToLowerInvariant(n[0]) + n[1..]));
				return EditResult.Fail($"add_transition: unknown type '{type}'. Use one of: {accepted}");
			}

			// Per-track-type gate: an audio crossfade is not a visual dissolve
			// and vice versa.
			if (!TransitionBlocks.SupportsType(a.MediaType, parsed.Value))
			{
				return EditResult.Fail(
					$"add_transition: {type} is not available on a {timeline.Tracks[trackIndex].Type} track.");
			}

			// Audio transitions are placed as crossfades at the cut rather than
			// as model transitions.
			if (TransitionBlocks.IsAudio(parsed.Value))
			{
				int maxAudio = TransitionCommands.MaxCut(session, new TransitionIndex(timeline), a, b);
				// A crossfade needs at least two frames of handle room. Below that, the cut can't
				// hold one.
				if (maxAudio < TransitionBlocks.MinCutFrames)
				{
					return EditResult.Fail(
						"add_transition: the cut needs outgoing and incoming media handles for an audio crossfade.");
				}
				TransitionCommands.PlaceCut(session, a, b, parsed.Value,
					Math.Clamp(durationFrames, TransitionBlocks.MinCutFrames, maxAudio));
				session.MarkDirty();
				return EditResult.Success();
			}

			int maxVisual = TransitionBlocks.MaxCut(new TransitionIndex(timeline), a, b);
			int clampedVisual = TransitionBlocks.Clamp(durationFrames, TransitionBlocks.MinCutFrames, maxVisual);
			if (clampedVisual < TransitionBlocks.MinCutFrames)
				return EditResult.Fail("add_transition: there is no room for a transition at that cut.");

			// Replace any prior transition at this pair so calling add_transition twice
			// behaves as an "update" rather than stacking two transitions.
			timeline.Transitions.RemoveAll(t => t.ClipIdA == clipIdA && t.ClipIdB == clipIdB);

			// The duration is clamped against media handles, like the audio path and
			// UpdateTransition.
			var transition = new Transition
			{
				Id = Timeline.NewId(),
				ClipIdA = clipIdA,
				ClipIdB = clipIdB,
				Type = parsed.Value,
				DurationFrames = clampedVisual
			};
			timeline.Transitions.Add(transition);
			session.MarkDirty();
			return EditResult.Success();
		});

	/// <summary>
	/// Updates the type and/or duration of an existing transition.
	/// Requires at least one of type or durationFrames to be non-null.
	/// </summary>
	public static EditResult UpdateTransition(
		ProjectSession session,
		string transitionId,
		string? type,
		int? durationFrames)
	{
		ArgumentNullException.ThrowIfNull(session);
		if (string.IsNullOrWhiteSpace(transitionId))
			return EditResult.Fail("update_transition: transitionId is required");
		if (type is null && durationFrames is null)
			return EditResult.Fail("update_transition: provide at least one of type or durationFrames");

		TransitionType? nextType = null;
		if (type is not null)
		{
			if (!TryParseTransitionTypeName(type, out TransitionType parsed))
			{
				string accepted = string.Join(", ", Enum.GetNames<TransitionType>().Select(
					n => char.ToLowerInvariant(n[0]) + n[1..]));
				return EditResult.Fail($"update_transition: unknown type '{type}'. Use one of: {accepted}");
			}
			nextType = parsed;
		}

		if (durationFrames is { } requestedDuration && requestedDuration <= 0)
			return EditResult.Fail("update_transition: durationFrames must be > 0");

		// Pre-validate BEFORE recording: a rejected no-op must not dirty the
		// project or push an undo entry.
		Timeline preTimeline = session.ActiveTimeline;
		Transition? preTransition = preTimeline.Transitions
			.FirstOrDefault(t => string.Equals(t.Id, transitionId, StringComparison.Ordinal));
		if (preTransition is null)
			return EditResult.Fail($"update_transition: transition not found: {transitionId}");
		if (IsClipOnLockedTrack(preTimeline, preTransition.ClipIdA) || IsClipOnLockedTrack(preTimeline, preTransition.ClipIdB))
			return EditResult.Fail(TrackLockedError);

		// Only the family is compared. Switching between two visual types, or between two audio
		// types, is allowed.
		if (nextType is { } sameFamilyTarget
			&& TransitionBlocks.IsAudio(sameFamilyTarget) != TransitionBlocks.IsAudio(preTransition.Type))
		{
			// Audio crossfades and visual dissolves can't be swapped in place.
			return EditResult.Fail("update_transition: that transition type does not match this cut.");
		}

		int? clampedDuration = null;
		if (durationFrames is { } duration)
		{
			TransitionIndex index = new(preTimeline);
			TransitionBlock? block = TransitionBlocks.Find(index, TransitionBlockRef.Cut(transitionId));
			// Fails both when no block is found and when the block has no incoming clip.
			if (block is not { ClipB: { } clipB })
			{
				return EditResult.Fail("update_transition: transition clips are no longer adjacent on the timeline.");
			}
			int maxCut = TransitionBlocks.MaxCut(index, block.Clip, clipB);
			int clamped = TransitionBlocks.Clamp(duration, TransitionBlocks.MinCutFrames, maxCut);
			// A result below 2 means the cut has no room even for the minimum transition.
			if (clamped < TransitionBlocks.MinCutFrames)
				return EditResult.Fail("update_transition: there is no room for a transition at that cut.");
			clampedDuration = clamped;
		}

		// Equal values collapse to a no-op: nothing recorded, nothing dirtied.
		bool typeChanges = nextType is { } newType && preTransition.Type != newType;
		// The comparison uses the clamped duration, not the requested one. For example, asking for
		// 40 frames when the cut allows 24 and the transition already has 24 is a no-op.
		bool durationChanges = clampedDuration is { } newDur && preTransition.DurationFrames != newDur;
		if (!typeChanges && !durationChanges)
			return EditResult.Success();

		return ExecuteWithUndo(session, () =>
		{
			// The transition is looked up again inside the undo scope rather than reusing
			// preTransition from validation.
			Transition? transition = session.ActiveTimeline.Transitions
				.FirstOrDefault(t => string.Equals(t.Id, transitionId, StringComparison.Ordinal));
			if (transition is null)
				return EditResult.Fail($"update_transition: transition not found: {transitionId}");

			if (nextType is { } t) transition.Type = t;
			if (clampedDuration is { } d) transition.DurationFrames = d;

			session.MarkDirty();
			return EditResult.Success();
		});
	}

	public static EditResult RemoveTransition(ProjectSession session, string transitionId)
		=> ExecuteWithUndo(session, () =>
		{
			Timeline timeline = session.ActiveTimeline;
			// The id match here is ordinal and case-sensitive, as in UpdateTransition.
			int index = timeline.Transitions.FindIndex(t => t.Id == transitionId);
			if (index < 0)
				return EditResult.Fail($"remove_transition: transition not found: {transitionId}");

			Transition existing = timeline.Transitions[index];
			if (IsClipOnLockedTrack(timeline, existing.ClipIdA) || IsClipOnLockedTrack(timeline, existing.ClipIdB))
				return EditResult.Fail(TrackLockedError);

			timeline.Transitions.RemoveAt(index);
			session.MarkDirty();
			return EditResult.Success();
		});

	public static IReadOnlyList<Transition> ListTransitions(ProjectSession session)
		=> session.ActiveTimeline.Transitions;

	/// <summary>
	/// Case-insensitive transition type name lookup. Only an actual defined enum
	/// member counts — comma-joined composites ("a,b") and numerals are rejected.
	/// </summary>
	private static bool TryParseTransitionTypeName(string type, out TransitionType parsed)
	{
		string trimmed = type.Trim();
		// The leading-letter test rejects numeric input such as "3", which Enum.TryParse would
		// otherwise accept as a raw value. IsDefined rejects comma-joined combinations that parse
		// but name no single member.
		if (trimmed.Length > 0
			&& char.IsLetter(trimmed[0])
			&& Enum.TryParse(trimmed, ignoreCase: true, out parsed)
			&& Enum.IsDefined(parsed)) return true;
		// The out value must be assigned on failure. Callers only read it when the method returns
		// true.
		parsed = TransitionType.CrossDissolve;
		return false;
	}

	public static readonly IReadOnlyList<string> BlendModes = new[]
	{
		"normal", "multiply", "screen", "overlay",
		"darken", "lighten",
		"colorDodge", "colorBurn",
		"hardLight", "softLight",
		"difference", "exclusion",
		"hue", "saturation", "color", "luminosity"
	};

	public static readonly IReadOnlyList<string> ClipAttributeDomains = new[]
	{
		"color", "effects", "transform", "crop", "fades", "audio"
	};

	/// <summary>
	/// Rounds to the nearest even frame count, never below 2.
	/// </summary>
	internal static int RoundToEvenFrames(double value)
		=> Math.Max(2, (int)Math.Round(value / 2d) * 2);

	private sealed partial class GradeState
	{
		public double? Exposure { get; set; }
		public double? Temperature { get; set; }
	}
}
