namespace Dalrenor.Core.Models;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrenor.Core.Editing;

public sealed class Track
{
	[JsonPropertyName("id")]
	public string Id { get; set; } = Timeline.NewId();

	[JsonPropertyName("type")]
	public ClipType Type { get; set; }

	[JsonPropertyName("syncLocked")]
	public bool SyncLocked { get; set; } = true;

	[JsonPropertyName("muted")]
	public bool Muted { get; set; }

	[JsonPropertyName("hidden")]
	public bool Hidden { get; set; }

	/// <summary>
	/// Soft-locked tracks stay visible but uneditable. Projects written before locking
	/// deserialize unlocked, and unlocked tracks elide the field.
	/// </summary>
	[JsonPropertyName("locked")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool Locked { get; set; }

	/// <summary>
	/// UI preference: this track's vertical extent, persisted per track.
	/// </summary>
	private double _displayHeight = TimelineGeometry.DefaultTrackHeight;

	[JsonPropertyName("displayHeight")]
	public double DisplayHeight
	{
		get => _displayHeight;
		// Every assignment is clamped, including the one made during deserialization, so an
		// out-of-range saved height loads corrected.
		set => _displayHeight = TimelineGeometry.ClampTrackHeight(value);
	}

	[JsonPropertyName("clips")]
	public List<Clip> Clips { get; set; } = new();

	[JsonIgnore]
	public bool IsAudio => Type == ClipType.audio;

	[JsonIgnore]
	public bool IsVisual => !IsAudio;

	[JsonIgnore]
	public int EndFrame
	{
		get
		{
			// Starting from 0 means an empty track ends at frame 0, and a clip ending below 0
			// never lowers the result.
			var max = 0;
			foreach (var clip in Clips)
				max = Math.Max(max, clip.EndFrame);
			return max;
		}
	}
}
