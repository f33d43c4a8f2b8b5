namespace Dalrenor.Core.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class Timeline
{
	[JsonPropertyName("id")]
	public string Id { get; set; } = NewId();

	[JsonPropertyName("name")]
	public string Name { get; set; } = "Timeline 1";

	/// <summary>
	/// Nominal rate the stored frame data is authored in. Setting it does NOT clear
	/// <see cref="FpsNumerator"/>, <see cref="FpsDenominator"/>, or <see cref="DropFrame"/>;
	/// the <see cref="Fps"/> setter does. Assign <see cref="Rate"/> for an exact rate.
	/// </summary>
	[JsonInclude]
	[JsonPropertyName("fps")]
	public int StoredFps { get; private set; } = 30;

	/// <summary>
	/// Assigning Fps clears the fraction and drop-frame fields, so a plain integer rate never keeps
	/// a stale fractional rate.
	/// </summary>
	[JsonIgnore]
	public int Fps
	{
		get => StoredFps;
		set
		{
			StoredFps = value;
			FpsNumerator = null;
			FpsDenominator = null;
			DropFrame = null;
		}
	}

	[JsonPropertyName("fpsNumerator")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? FpsNumerator { get; set; }

	[JsonPropertyName("fpsDenominator")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? FpsDenominator { get; set; }

	[JsonPropertyName("dropFrame")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? DropFrame { get; set; }

	[JsonIgnore]
	public FrameRate Rate
	{
		// Always derived from the stored fields. Changing the returned value does not write back;
		// assign Rate instead.
		get => FrameRate.FromStored(Fps, FpsNumerator, FpsDenominator);
		set
		{
			// Validation runs before any field changes, so a rejected rate leaves the timeline as
			// it was.
			if (!FrameRate.TryProjectRate(value.Numerator, value.Denominator, out _))
				throw new ArgumentOutOfRangeException(nameof(value), "Unsupported project frame rate.");
			StoredFps = value.Nominal;
			// Whole-number rates (denominator 1) store only the nominal fps, so the fraction
			// fields are left out of the JSON.
			FpsNumerator = value.Denominator == 1 ? null : value.Numerator;
			FpsDenominator = value.Denominator == 1 ? null : value.Denominator;
			// DropFrame is cleared only when the new rate cannot use it. Otherwise the existing
			// choice is kept.
			if (!value.SupportsDropFrame)
				DropFrame = null;
		}
	}

	/// <summary>
	/// Null counts as on: a rate that supports drop-frame uses it unless DropFrame is explicitly
	/// false.
	/// </summary>
	[JsonIgnore]
	public bool UsesDropFrame => Rate.SupportsDropFrame && DropFrame != false;

	[JsonPropertyName("settingsConfigured")]
	public bool SettingsConfigured { get; set; }

	[JsonPropertyName("folderId")]
	public string? FolderId { get; set; }

	[JsonPropertyName("width")]
	public int Width { get; set; } = 1920;

	[JsonPropertyName("height")]
	public int Height { get; set; } = 1080;

	[JsonPropertyName("tracks")]
	public List<Track> Tracks { get; set; } = new();

	/// <summary>Optional in/out marks; either may be absent. Older projects load with no
	/// range.</summary>
	[JsonPropertyName("inFrame")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? InFrame { get; set; }

	[JsonPropertyName("outFrame")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? OutFrame { get; set; }

	[JsonIgnore]
	public bool HasMarks => InFrame != null || OutFrame != null;

	[JsonPropertyName("markers")]
	public List<Marker> Markers { get; set; } = new();

	[JsonPropertyName("transitions")]
	public List<Transition> Transitions { get; set; } = new();

	[JsonIgnore]
	public int TotalFrames
	{
		get
		{
			var max = 0;
			// An empty timeline, or one whose tracks have no clips, reports zero frames.
			foreach (var track in Tracks)
				max = Math.Max(max, track.EndFrame);
			return max;
		}
	}

	/// <summary>
	/// The adjacent pair from <see cref="AdjacentClipPair"/> when its outgoing clip is
	/// non-audio; otherwise null.
	/// </summary>
	public (int trackIndex, Clip left, Clip right)? AdjacentVideoClipPair(string clipIdA, string clipIdB)
	{
		// The pair qualifies even when the incoming clip is audio. Only the outgoing clip's type
		// is checked.
		if (AdjacentClipPair(clipIdA, clipIdB) is { } pair
			&& pair.left != null
			&& pair.left.MediaType != ClipType.audio)
			return pair;
		return null;
	}

	/// <summary>
	/// The two clips, in order, that form a cut on one track: both present with a positive
	/// duration, the right one starting where the left one ends, on a track kind that supports
	/// the cut. Null when there is no such pair.
	/// </summary>
	/// <returns>
	/// <para><c>trackIndex</c> — the shared track.</para>
	/// <para><c>left</c> — the clip that ENDS at the cut.</para>
	/// <para><c>right</c> — the clip that STARTS at the cut.</para>
	/// </returns>
	public (int trackIndex, Clip left, Clip right)? AdjacentClipPair(string clipIdA, string clipIdB)
	{
		// Argument order matters: A must end exactly where B starts. The first track where both
		// clips form a valid cut wins.
		for (var t = 0; t < Tracks.Count; t++)
		{
			var track = Tracks[t];
			var left = track.Clips.FirstOrDefault(c => c.Id == clipIdA);
			var right = track.Clips.FirstOrDefault(c => c.Id == clipIdB);
			if (left != null
				&& right != null
				&& left.DurationFrames > 0
				&& right.DurationFrames > 0
				&& right.StartFrame == left.EndFrame
				&& Editing.TransitionBlocks.SupportsCut(track.Type, left.MediaType, right.MediaType))
				return (t, left, right);
		}
		return null;
	}

	/// <summary>
	/// Every transition that renders, of either kind.
	/// </summary>
	[JsonIgnore]
	public List<ResolvedTransition> ResolvedTransitions => ResolveTransitions(null);

	/// <summary>
	/// Every transition that renders, materialized into self-contained data.
	/// <paramref name="audio"/> filters by transition kind; <see langword="null"/> takes both.
	/// </summary>
	public List<ResolvedTransition> ResolveTransitions(bool? audio)
	{
		var result = new List<ResolvedTransition>();
		foreach (var transition in Transitions)
		{
			bool isAudio = Editing.TransitionBlocks.IsAudio(transition.Type);
			// A null filter keeps both kinds. Otherwise only transitions of the requested kind
			// pass.
			if (audio != null && audio.Value != isAudio)
				continue;
			// With no adjacent pair there is nothing to draw; the transition stays on record.
			if (AdjacentClipPair(transition.ClipIdA, transition.ClipIdB) is not var (track, outgoing, incoming))
				continue;
			// Skip transitions the outgoing clip's media type does not support.
			if (!Editing.TransitionBlocks.SupportsType(outgoing.MediaType, transition.Type))
				continue;
			// The requested length is clamped to the shorter clip and never goes below 1. For
			// example, 20 requested between clips of 12 and 30 frames gives 12.
			int span = Math.Max(1, Math.Min(transition.DurationFrames,
				Math.Min(outgoing.DurationFrames, incoming.DurationFrames)));
			// Audio transitions are further limited by the available source handle.
			if (isAudio)
			{
				span = Math.Min(span,
					Editing.TransitionBlocks.AudioHandleLimit(outgoing, incoming, outgoing.TrimEndFrame));
				// After handle clamping, an audio transition needs at least 2 frames, or it is not
				// rendered.
				if (span < 2)
					continue;
			}
			result.Add(new ResolvedTransition(transition, track, outgoing, incoming, span));
		}
		return result;
	}

	/// <summary>
	/// Timeline and track ids are upper-case GUID strings. TextStylePreset ids keep the default
	/// lower-case form.
	/// </summary>
	public static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();
}
