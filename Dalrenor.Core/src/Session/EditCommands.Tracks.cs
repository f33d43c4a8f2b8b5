using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Timeline editing operations on a ProjectSession. Every public mutation reports failure as an
/// EditResult and runs through ExecuteWithUndo before mutating session.ActiveTimeline, so one
/// undo reverts one command.
/// </summary>
public static partial class EditCommands
{
	// ---------- track operations ----------

	private static Clip CloneClip(Clip c) => new()
	{
		Id = c.Id,
		MediaRef = c.MediaRef,
		MediaType = c.MediaType,
		SourceClipType = c.SourceClipType,
		StartFrame = c.StartFrame,
		DurationFrames = c.DurationFrames,
		TrimStartFrame = c.TrimStartFrame,
		TrimEndFrame = c.TrimEndFrame,
		Speed = c.Speed,
		Volume = c.Volume,
		FadeInFrames = c.FadeInFrames,
		FadeOutFrames = c.FadeOutFrames,
		FadeInInterpolation = c.FadeInInterpolation,
		FadeOutInterpolation = c.FadeOutInterpolation,
		Opacity = c.Opacity,
		Transform = c.Transform.Clone(),
		Crop = c.Crop.Clone(),
		LinkGroupId = c.LinkGroupId,
		CaptionGroupId = c.CaptionGroupId,
		MulticamGroupId = c.MulticamGroupId,
		TextContent = c.TextContent,
		TextStyle = c.TextStyle,
		TextAnimation = c.TextAnimation,
		WordTimings = c.WordTimings?.Select(w => w.Clone()).ToList(),
		OpacityTrack = c.OpacityTrack?.Clone(),
		PositionTrack = c.PositionTrack?.Clone(p => p.Clone()),
		ScaleTrack = c.ScaleTrack?.Clone(p => p.Clone()),
		RotationTrack = c.RotationTrack?.Clone(),
		CropTrack = c.CropTrack?.Clone(crop => crop.Clone()),
		VolumeTrack = c.VolumeTrack?.Clone(),
		Effects = c.Effects?.Select(e => e.Clone()).ToList(),
		BlendMode = c.BlendMode,
		Enabled = c.Enabled
	};

	/// <summary>
	/// Keeps every audio track below every non-audio track. With tracks [V, V, A], firstAudioTrack
	/// is 2, so an audio request of null lands at 3 and 0 is raised to 2, while a video request of
	/// 5 is lowered to 2. With no audio track the split point is the track count, so audio goes to
	/// the end.
	/// </summary>
	public static int PartitionedInsertionIndex(Timeline timeline, ClipType type, int? requestedIndex = null)
	{
		ArgumentNullException.ThrowIfNull(timeline);
		int trackCount = timeline.Tracks.Count;
		int firstAudioTrack = timeline.Tracks.FindIndex(IsAudioTrack);
		if (firstAudioTrack < 0)
		{
			firstAudioTrack = trackCount;
		}

		if (type == ClipType.audio)
		{
			return Math.Clamp(requestedIndex ?? trackCount, firstAudioTrack, trackCount);
		}

		return Math.Clamp(requestedIndex ?? 0, 0, firstAudioTrack);
	}

	public static EditResult AddTrack(ProjectSession session, ClipType type, int? insertIndex = null) =>
		AddTrack(session, type, insertIndex, out _);

	public static EditResult AddTrack(ProjectSession session, ClipType type, int? insertIndex, out string? createdTrackId)
	{
		createdTrackId = null;
		if (!type.IsTimelinePlaceable())
		{
			return EditResult.Fail($"track type {type} is not supported on the timeline");
		}

		string? id = null;
		EditResult result = ExecuteWithUndo(
			session,
			() =>
			{
				Timeline timeline = session.ActiveTimeline; // D-2: addtrack operates on the active timeline
				int insertAt = PartitionedInsertionIndex(timeline, type, insertIndex);
				var track = new Track { Type = type };
				timeline.Tracks.Insert(insertAt, track);
				id = track.Id;
				session.MarkDirty();
				return EditResult.Success();
			});

		// The id is captured inside the step but published only on success.
		createdTrackId = result.Ok ? id : null;
		return result;
	}

	public static EditResult RemoveTrack(ProjectSession session, string trackId)
	{
		// All of these checks fail before any undo step starts.
		if (string.IsNullOrWhiteSpace(trackId))
		{
			return EditResult.Fail("trackId is required");
		}
		List<Track> allTracks = session.ActiveTimeline.Tracks;
		// Ids match case-insensitively here, and RemoveAll below uses the same rule.
		Track? removingTrack = allTracks.FirstOrDefault(t => string.Equals(t.Id, trackId, StringComparison.OrdinalIgnoreCase));
		if (removingTrack is null)
		{
			return EditResult.Fail("track not found: " + trackId);
		}
		// At least one track must always remain.
		if (allTracks.Count <= 1)
		{
			return EditResult.Fail("cannot remove last track");
		}
		if (removingTrack.Locked)
		{
			return EditResult.Fail("Track is locked — unlock it before removing.");
		}
		// A multicam clip blocks removal of its whole track, even when other clips on the track
		// are unrelated.
		if (removingTrack.Clips.Any(c => !string.IsNullOrEmpty(c.MulticamGroupId)))
		{
			return EditResult.Fail("A multicam group's track can't be removed — delete the group's clips first and the empty track prunes itself.");
		}

		return ExecuteWithUndo(
			session,
			() =>
			{
				List<Track> tracks = session.ActiveTimeline.Tracks;
				// The last track is never removed.
				if (tracks.Count <= 1)
				{
					return EditResult.Fail("cannot remove last track");
				}
				// Collect clip ids on the matched track(s) BEFORE removing the track so that transitions
				// referencing them can be pruned afterwards.
				System.Collections.Generic.HashSet<string> removedClipIds = tracks
					.Where(t => string.Equals(t.Id, trackId, StringComparison.OrdinalIgnoreCase))
					.SelectMany(t => t.Clips)
					.Select(c => c.Id)
					.ToHashSet(StringComparer.Ordinal);
				// RemoveAll removes every track whose id matches under the case-insensitive rule,
				// not just the first match.
				int removed = tracks.RemoveAll(t => string.Equals(t.Id, trackId, StringComparison.OrdinalIgnoreCase));
				if (removed == 0)
				{
					return EditResult.Fail("track not found: " + trackId);
				}
				// Sweep transitions whose ClipIdA or ClipIdB pointed to a clip on the removed track.
				PruneTransitionsForClips(session.ActiveTimeline, removedClipIds);
				session.MarkDirty();
				return EditResult.Success();
			});
	}

	/// <summary>Removed clips take their incident transitions with them, so no transition is left
	/// pointing at a clip that no longer exists.</summary>
	private static void PruneTransitionsForClips(Timeline timeline, HashSet<string> removedClipIds)
	{
		// Skips the scan when there is nothing to match. An empty track or an empty transition
		// list leaves the timeline untouched.
		if (removedClipIds.Count == 0 || timeline.Transitions.Count == 0)
		{
			return;
		}
		timeline.Transitions.RemoveAll(tr => removedClipIds.Contains(tr.ClipIdA) || removedClipIds.Contains(tr.ClipIdB));
	}

	/// <summary>
	/// Inserts a new track of <paramref name="trackType"/> and places <paramref name="clip"/> on it in
	/// one undo step. With <paramref name="linkAudio"/> a video clip also gets a linked audio partner
	/// on a resolved audio track. The out indices are -1 when the command fails or no audio was placed.
	/// </summary>
	public static EditResult AddMediaToNewTrack(
		ProjectSession session,
		ClipType trackType,
		int? insertIndex,
		Clip clip,
		bool linkAudio,
		out int createdTrackIndex,
		out int audioTrackIndex)
	{
		createdTrackIndex = -1;
		audioTrackIndex = -1;
		if (!trackType.IsTimelinePlaceable())
		{
			return EditResult.Fail($"track type {trackType} is not supported on the timeline");
		}

		// A throwaway track of the requested type checks compatibility before any undo step is
		// created. A mismatch therefore leaves no insertion behind.
		if (!TrackAccepts(new Track { Type = trackType }, clip.MediaType))
		{
			return EditResult.Fail($"clip type {clip.MediaType} does not belong on a {trackType} track");
		}

		int resolvedTrack = -1;
		int resolvedAudio = -1;
		EditResult result = ExecuteWithUndo(
			session,
			() =>
			{
				Timeline timeline = session.ActiveTimeline;
				int insertAt = PartitionedInsertionIndex(timeline, trackType, insertIndex);
				var track = new Track { Type = trackType };
				timeline.Tracks.Insert(insertAt, track);
				PlaceClip(track, clip, false, false);
				resolvedTrack = insertAt;
				// Only video clips get an audio partner. For other media types linkAudio is
				// ignored and audioTrackIndex stays -1.
				if (linkAudio && clip.MediaType == ClipType.video)
				{
					Clip audioPartner = CreateLinkedAudioPartner(clip);
					// The audio track index is resolved after the new track is inserted. The index
					// passed in and the one returned are both post-insert positions.
					resolvedAudio = ResolveLinkedAudioTrackIndex(timeline, insertAt, (audioPartner.StartFrame, audioPartner.EndFrame), null);
					PlaceClip(timeline.Tracks[resolvedAudio], audioPartner, false, false);
				}

				session.MarkDirty();
				return EditResult.Success();
			});

		// The indices are reported only on success, so a failed step never exposes an index into a
		// layout that was discarded.
		createdTrackIndex = result.Ok ? resolvedTrack : -1;
		audioTrackIndex = result.Ok ? resolvedAudio : -1;
		return result;
	}

	// ---------- atomic drag-to-new-track drop (MOVE + ADD + PLACE, one undo step) ----------

	/// <summary>
	/// The single commit behind dragging clip(s) to empty space above/below the timeline: insert a
	/// NEW track at the drag zone's partition edge, place the clips of
	/// <paramref name="newTrackClips"/> on that track and apply any other moves of the dragged
	/// selection (<paramref name="existingMoves"/>) — all inside ONE ExecuteWithUndo so the whole
	/// gesture is a single undo step and a failure anywhere discards the insertion too.
	/// Every existing move's TrackIndex is shifted by one when the new slot lands at or before
	/// its own track, so the indices stay valid against the post-insert layout.
	/// </summary>
	public static EditResult MoveClipsToNewTrack(
		ProjectSession session,
		IReadOnlyList<ClipMove>? existingMoves,
		IReadOnlyList<(string ClipId, int StartFrame)> newTrackClips,
		ClipType newTrackType,
		int? insertIndex,
		bool overwrite = false)
	{
		// A null or empty list fails before any undo step is created.
		if (newTrackClips is null || newTrackClips.Count == 0)
		{
			return EditResult.Fail("at least one clip is required for the new track");
		}

		if (!newTrackType.IsTimelinePlaceable())
		{
			return EditResult.Fail($"track type {newTrackType} is not supported on the timeline");
		}

		return ExecuteWithUndo(
			session,
			() =>
			{
				Timeline timeline = session.ActiveTimeline;
				int resolvedIndex = PartitionedInsertionIndex(timeline, newTrackType, insertIndex);
				timeline.Tracks.Insert(resolvedIndex, new Track { Type = newTrackType });

				var moves = new List<ClipMove>(newTrackClips.Count + (existingMoves?.Count ?? 0));
				foreach ((string clipId, int startFrame) in newTrackClips)
				{
					// These clips land directly on the inserted track.
					moves.Add(new ClipMove(clipId, resolvedIndex, startFrame));
				}
				if (existingMoves is not null)
				{
					foreach (ClipMove move in existingMoves)
					{
						// Callers give existing moves in pre-insert indices. With resolvedIndex 2,
						// a move to track 2 or 3 becomes 3 or 4, and a move to track 1 is
						// unchanged.
						int shifted = move.TrackIndex >= resolvedIndex ? move.TrackIndex + 1 : move.TrackIndex;
						moves.Add(new ClipMove(move.ClipId, shifted, move.NewStartFrame));
					}
				}

				// These checks run after the insert but still inside the undo step, so a failure
				// here also discards the inserted track.
				if (moves.Any(m => string.IsNullOrWhiteSpace(m.ClipId)))
				{
					return EditResult.Fail("clipId is required for every move");
				}
				// Ordinal comparison means ids that differ only by case count as different clips.
				if (moves.Select(m => m.ClipId).Distinct(StringComparer.Ordinal).Count() != moves.Count)
				{
					return EditResult.Fail("each clip can appear only once in a grouped move");
				}

				EditResult applied = ApplyMovesInPlace(timeline, moves, overwrite);
				if (!applied.Ok)
				{
					return applied;
				}

				session.MarkDirty();
				return EditResult.Success();
			});
	}

	/// <summary>
	/// Pure pre-pass for dragging a selection to a new track: given every dragged item, the
	/// primary's track, the new track's type and its requested index, returns where each item sits
	/// after the insert (NewTrackIndex) and its pre-insert track index (-1 for the new track).
	/// When the new track lands at the top of the video stack or at the bottom of the audio stack,
	/// the ready items keep their relative layout anchored at the new slot, provided every one of
	/// them fits the track it would land on; otherwise the primary joins the new track when its
	/// type fits and every other item shifts around the new slot.
	/// </summary>
	public static IReadOnlyList<NewTrackDragAssignment> PlanMoveToNewTrack(
		Timeline timeline,
		IReadOnlyList<NewTrackDragItem> items,
		int primaryTrackIndex,
		ClipType newTrackType,
		int? insertIndex)
	{
		ArgumentNullException.ThrowIfNull(timeline);

		// Nothing is dragged, so there is nothing to plan. The timeline is left untouched either
		// way, since this method only reads it.
		if (items is null || items.Count == 0)
		{
			return Array.Empty<NewTrackDragAssignment>();
		}

		int newIdx = PartitionedInsertionIndex(timeline, newTrackType, insertIndex);
		bool isAudioZone = newTrackType == ClipType.audio;
		Track probeNewTrack = new() { Type = newTrackType };

		// Track at an index of the post-insert layout: the new slot holds the probe track and every
		// track from the slot on moves down by one.
		Track PostInsertTrack(int index) =>
			index == newIdx ? probeNewTrack : timeline.Tracks[index > newIdx ? index - 1 : index];

		// Items that can actually be picked up and land on the new track.
		List<NewTrackDragItem> readyItems = items
			.Where(item => !timeline.Tracks[item.TrackIndex].Locked && TrackAccepts(probeNewTrack, item.MediaType))
			.ToList();
		int postInsertCount = timeline.Tracks.Count + 1;

		Dictionary<string, int>? zoneCandidates = null;
		if (readyItems.Count > 0)
		{
			int? stickyEdge = null;
			if (!isAudioZone && newIdx == 0)
			{
				// In the video zone the new track sits at the very top, so the topmost ready item
				// is the one that lands on it.
				stickyEdge = readyItems.Min(item => item.TrackIndex);
			}
			else if (isAudioZone && newIdx == timeline.Tracks.Count)
			{
				// In the audio zone the new track sits at the very bottom, so the bottommost ready
				// item is the one that lands on it.
				stickyEdge = readyItems.Max(item => item.TrackIndex);
			}

			if (stickyEdge is int edge)
			{
				var candidates = new Dictionary<string, int>(readyItems.Count, StringComparer.Ordinal);
				bool qualifies = true;
				foreach (NewTrackDragItem item in readyItems)
				{
					// Candidates keep the items' relative spacing anchored at the new slot. Video
					// zone: newIdx 0 with items on tracks 1 and 2 gives edge 1 and candidates 0
					// (the new track) and 1. Audio zone: 4 tracks with items on 2 and 3 gives edge
					// 3 and candidates 3 and 4 (the new track).
					int candidate = !isAudioZone ? item.TrackIndex - edge : newIdx - (edge - item.TrackIndex);
					// A single out-of-range, locked or type-mismatched landing track drops the
					// whole anchored layout, and every item falls back to the primary/shift rule
					// below.
					if (candidate < 0 || candidate >= postInsertCount)
					{
						qualifies = false;
						break;
					}
					Track candidateTrack = PostInsertTrack(candidate);
					if (candidateTrack.Locked || !TrackAccepts(candidateTrack, item.MediaType))
					{
						qualifies = false;
						break;
					}
					candidates[item.ClipId] = candidate;
				}
				if (qualifies && candidates.Values.Contains(newIdx))
				{
					zoneCandidates = candidates;
				}
			}
		}

		var adjusted = new List<NewTrackDragAssignment>(items.Count);
		foreach (NewTrackDragItem item in items)
		{
			int shifted;
			if (zoneCandidates is not null && zoneCandidates.TryGetValue(item.ClipId, out int zoneIndex))
			{
				shifted = zoneIndex;
			}
			else if (item.TrackIndex == primaryTrackIndex && TrackAccepts(probeNewTrack, item.MediaType))
			{
				// The primary joins the NEW track only when its type can actually land there.
				shifted = newIdx;
			}
			else
			{
				// Items not on the new track keep their own track. Their index moves down by one
				// when the insert lands at or above it.
				shifted = item.TrackIndex >= newIdx ? item.TrackIndex + 1 : item.TrackIndex;
			}

			// NewTrackIndex is the post-insert layout; TrackIndex is the matching pre-insert index.
			bool isOnNewTrack = shifted == newIdx;
			// This is the inverse of the shift above. With newIdx 2, post-insert 4 maps back to 3,
			// post-insert 1 stays 1, and the new track reports -1.
			int preInsertIndex = isOnNewTrack ? -1 : shifted > newIdx ? shifted - 1 : shifted;
			adjusted.Add(new NewTrackDragAssignment(item.ClipId, isOnNewTrack, preInsertIndex, shifted, item.NewStartFrame));
		}
		return adjusted;
	}

	// ---------- ManageTracks (string action multiplexer) ----------

	/// <summary>Thin wrapper that adds or removes a track by action name.</summary>
	public static EditResult ManageTracks(
		ProjectSession session,
		string action,
		ClipType? type = null,
		int? trackIndex = null)
	{
		return ExecuteWithUndo(
			session,
			() =>
			{
				Timeline timeline = session.ActiveTimeline; // D-2: manage_tracks operates on the active timeline
				switch (action)
				{
				case "add":
					// A null type becomes default(ClipType). It is then accepted or rejected by
					// IsTimelinePlaceable like any other type.
					ClipType addType = type.GetValueOrDefault();
					if (!addType.IsTimelinePlaceable())
					{
						return EditResult.Fail($"track type {addType} is not supported on the timeline");
					}
					int requested = PartitionedInsertionIndex(timeline, addType, trackIndex);
					timeline.Tracks.Insert(requested, new Track { Type = addType });
					break;
				case "remove":
					// Remove addresses the track by index, not by id, and range-checks it against
					// the active timeline inside the step.
					if (!trackIndex.HasValue || trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
					{
						return EditResult.Fail("invalid trackIndex");
					}
					if (timeline.Tracks.Count <= 1)
					{
						return EditResult.Fail("cannot remove last track");
					}
					Track removingTrack = timeline.Tracks[trackIndex.Value];
					if (removingTrack.Locked)
					{
						return EditResult.Fail("Track is locked — unlock it before removing.");
					}
					if (removingTrack.Clips.Any(c => !string.IsNullOrEmpty(c.MulticamGroupId)))
					{
						return EditResult.Fail("A multicam group's track can't be removed — delete the group's clips first and the empty track prunes itself.");
					}
					// The clip ids are captured before RemoveAt, because the track's clips become
					// unreachable afterwards.
					System.Collections.Generic.HashSet<string> removedClipIds = removingTrack.Clips
						.Select(c => c.Id)
						.ToHashSet(StringComparer.Ordinal);
					timeline.Tracks.RemoveAt(trackIndex.Value);
					PruneTransitionsForClips(timeline, removedClipIds);
					break;
				default:
					return EditResult.Fail("unknown action: " + action);
				}

				session.MarkDirty();
				return EditResult.Success();
			});
	}

	// Mute/Hide/Sync/Lock flags of an existing track. All four flags ride one command — a caller
	// sets whichever subset changed; null means "leave as is".
	public static EditResult SetTrackFlags(ProjectSession session, string trackId, bool? muted = null, bool? hidden = null, bool? syncLocked = null, bool? locked = null)
	{
		if (string.IsNullOrWhiteSpace(trackId))
		{
			return EditResult.Fail("trackId is required");
		}
		// An all-null request is rejected rather than treated as a no-op.
		if (muted is null && hidden is null && syncLocked is null && locked is null)
		{
			return EditResult.Fail("at least one track flag is required");
		}
		// D-2: flags apply to the ACTIVE timeline only.
		Track? target = session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == trackId);
		if (target is null)
		{
			return EditResult.Fail("track not found: " + trackId);
		}
		// A request that changes nothing succeeds without an undo entry or a dirty mark.
		bool flagsChange = (muted is { } m && target.Muted != m)
			|| (hidden is { } h && target.Hidden != h)
			|| (syncLocked is { } s && target.SyncLocked != s)
			|| (locked is { } l && target.Locked != l);
		if (!flagsChange)
		{
			return EditResult.Success();
		}

		return ExecuteWithUndo(
			session,
			() =>
			{
				// The track is looked up again inside the step instead of reusing target.
				Track? current = session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == trackId);
				if (current is null)
				{
					return EditResult.Fail("track not found: " + trackId);
				}
				if (muted is { } m) current.Muted = m;
				if (hidden is { } h) current.Hidden = h;
				if (syncLocked is { } s) current.SyncLocked = s;
				if (locked is { } l) current.Locked = l;
				session.MarkDirty();
				return EditResult.Success();
			});
	}

	/// <summary>Persists one track's display height, undoable. A height that is unchanged after
	/// clamping is a no-op, like an unchanged flag in SetTrackFlags.</summary>
	public static EditResult SetTrackHeight(ProjectSession session, string trackId, double height)
	{
		if (string.IsNullOrWhiteSpace(trackId))
		{
			return EditResult.Fail("trackId is required");
		}
		// NaN and infinities are rejected before clamping sees them.
		if (!double.IsFinite(height))
		{
			return EditResult.Fail("track height must be finite");
		}
		Track? target = session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == trackId);
		if (target is null)
		{
			return EditResult.Fail("track not found: " + trackId);
		}
		double clampedHeight = TimelineGeometry.ClampTrackHeight(height);
		// The 0.001 tolerance treats heights that differ only by floating-point noise after
		// clamping as unchanged.
		if (Math.Abs(target.DisplayHeight - clampedHeight) < 0.001)
		{
			return EditResult.Success();
		}

		return ExecuteWithUndo(
			session,
			() =>
			{
				Track? current = session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == trackId);
				if (current is null)
				{
					return EditResult.Fail("track not found: " + trackId);
				}
				current.DisplayHeight = clampedHeight;
				session.MarkDirty();
				return EditResult.Success();
			});
	}

	public static EditResult ReorderTrack(ProjectSession session, string trackId, int targetIndex)
	{
		if (string.IsNullOrWhiteSpace(trackId))
		{
			return EditResult.Fail("trackId is required");
		}
		List<Track> source = session.ActiveTimeline.Tracks;
		int sourceIndex = source.FindIndex(track => track.Id == trackId);
		if (sourceIndex < 0)
		{
			return EditResult.Fail("track not found: " + trackId);
		}
		if (targetIndex < 0 || targetIndex >= source.Count)
		{
			return EditResult.Fail("targetIndex out of range");
		}
		Track sourceTrack = source[sourceIndex];
		// The destination is computed against the list without the moving track, because the
		// mutation removes it before inserting it. With [V0, V1, A2], moving V0 to index 2 gives
		// the simulated list [V1, A2] with first audio at 1, so V0 lands at 1 and stays above the
		// audio.
		var simulated = source.Where((_, index) => index != sourceIndex).ToList();
		int firstSimulatedAudioTrack = simulated.FindIndex(IsAudioTrack);
		if (firstSimulatedAudioTrack < 0) firstSimulatedAudioTrack = simulated.Count;
		int destinationIndex = IsAudioTrack(sourceTrack)
			? Math.Clamp(targetIndex, firstSimulatedAudioTrack, simulated.Count)
			: Math.Clamp(targetIndex, 0, firstSimulatedAudioTrack);
		// This compares against the simulated index. A request clamped back to the track's own
		// slot therefore succeeds without an undo entry.
		if (sourceIndex == destinationIndex)
		{
			return EditResult.Success(); // Same position — no snapshot, no dirty.
		}
		return ExecuteWithUndo(session, () =>
		{
			List<Track> tracks = session.ActiveTimeline.Tracks; // D-2: reorder the ACTIVE timeline's track order.
			int mutableIndex = tracks.FindIndex(track => track.Id == trackId);
			if (mutableIndex < 0)
			{
				return EditResult.Fail("track not found: " + trackId);
			}
			Track track = tracks[mutableIndex];
			tracks.RemoveAt(mutableIndex);
			// destinationIndex is always within the list's bounds after RemoveAt, because it was
			// clamped to at most simulated.Count.
			tracks.Insert(destinationIndex, track);
			session.MarkDirty();
			return EditResult.Success();
		});
	}
}
