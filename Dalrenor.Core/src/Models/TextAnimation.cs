namespace Dalrenor.Core.Models;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A per-clip animation applied while a Text/Title clip is on screen.
/// Absent or <see cref="Preset"/> <c>"none"</c> means no animation.
/// </summary>
public sealed class TextAnimation
{
	/// <summary>Every animated preset.</summary>
	public static readonly string[] Presets =
	{
		"fadeIn", "popIn", "slideUp", "typewriter",
		"wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock",
	};

	/// <summary>
	/// Preset values the agent path accepts: <c>"off"</c>, the wire spelling of <c>"none"</c>,
	/// followed by every <see cref="Presets"/> entry.
	/// </summary>
	public static readonly string[] AgentValues = ["off", .. Presets];

	/// <summary>Presets that show the text all at once: one whole-block transform over the run.
	/// <c>typewriter</c> is in this set although its reveal is per letter.</summary>
	public static readonly string[] PerLine = { "fadeIn", "popIn", "slideUp", "typewriter" };

	/// <summary>Presets whose identity is <i>per word</i>.
	/// These are the presets that use <see cref="PerWordFrames"/>.</summary>
	public static readonly string[] PerWord =
	{
		"wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock",
	};

	/// <summary>
	/// The gallery offers only some presets. "none" leads the per-line row, and fadeIn, wordPop and
	/// wordCycle have no tile.
	/// </summary>
	public static readonly string[] GalleryPerLine =
	{
		"none", "popIn", "slideUp", "typewriter",
	};

	public static readonly string[] GalleryPerWord =
	{
		"wordReveal", "wordSlide", "highlightPop", "highlightBlock",
	};

	/// <summary>
	/// Unrecognized keys in this object, written back verbatim.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, JsonElement>? ExtensionData { get; set; }

	/// <summary>
	/// Defaults to "none", so a missing key deserializes as no animation.
	/// </summary>
	[JsonPropertyName("preset")]
	public string Preset { get; set; } = "none";

	/// <summary>
	/// Frames one word takes to replace the previous one. Meaningful only for
	/// <see cref="PerWord"/>; ignored (and still round-tripped) otherwise.
	/// </summary>
	[JsonPropertyName("perWordFrames")]
	public int PerWordFrames { get; set; } = 6;

	/// <summary>
	/// Highlight color read by the presets for which <see cref="UsesHighlight"/> is true.
	/// Null when none was chosen.
	/// </summary>
	[JsonPropertyName("highlight")]
	public TextStyle.RGBA? Highlight { get; set; }

	/// <summary>
	/// Builds a new instance on every read, so a caller can change the returned color without
	/// affecting later reads.
	/// </summary>
	public static TextStyle.RGBA DefaultHighlight => new TextStyle.RGBA
	{
		R = 1.0, G = 0.85, B = 0.0, A = 1.0,
	};

	/// <summary>
	/// Every string that is neither typewriter nor per-word falls to Entrance, including "none",
	/// "off" and unknown values.
	/// </summary>
	public static RenderMode ModeOf(string preset) => preset switch
	{
		"typewriter" => RenderMode.Typewriter,
		"wordReveal" or "wordSlide" or "wordCycle" or "wordPop"
			or "highlightPop" or "highlightBlock" => RenderMode.PerWord,
		_ => RenderMode.Entrance,
	};

	/// <summary>
	/// Whether this preset reads <see cref="Highlight"/>: every per-word preset does.
	/// </summary>
	public static bool UsesHighlight(string preset) => ModeOf(preset) == RenderMode.PerWord;

	/// <summary>
	/// "highlightPop" is shown as "Highlight". Every unrecognized value, including "none", is shown
	/// as "Off".
	/// </summary>
	public static string DisplayName(string preset) => preset switch
	{
		"fadeIn" => "Fade In",
		"popIn" => "Pop In",
		"slideUp" => "Slide Up",
		"typewriter" => "Typewriter",
		"wordReveal" => "Word Reveal",
		"wordSlide" => "Word Slide",
		"wordPop" => "Word Pop",
		"wordCycle" => "Word Cycle",
		"highlightPop" => "Highlight",
		"highlightBlock" => "Highlight Block",
		_ => "Off",
	};

	/// <summary>
	/// The single reading of an absent-or-legacy preset: null, empty, or <c>"off"</c>
	/// all mean <c>"none"</c>.
	/// </summary>
	public static string CanonicalPreset(string? preset) =>
		string.IsNullOrEmpty(preset) || preset == "off" ? "none" : preset;

	public static bool IsOff(string? preset) => CanonicalPreset(preset) == "none";

	/// <summary>
	/// Whether <c>preset</c> (<see cref="CanonicalPreset"/>-quantized) is one
	/// the gallery can present and select.
	/// </summary>
	public static bool IsGalleryPreset(string preset)
	{
		// Canonicalizing first lets null, empty and "off" all match the "none" tile.
		string canonical = CanonicalPreset(preset);
		return GalleryPerLine.Contains(canonical) || GalleryPerWord.Contains(canonical);
	}

	/// <summary>
	/// <see cref="CanonicalPreset"/> restricted to <see cref="IsGalleryPreset"/>;
	/// null for a stored preset outside the gallery's tiles.
	/// </summary>
	public static string? GallerySelection(string? storedPreset)
	{
		string canonical = CanonicalPreset(storedPreset);
		return IsGalleryPreset(canonical) ? canonical : null;
	}

	/// <summary>
	/// A gallery cell's specimen line animates only with live transport, a preset that is
	/// not off, and the cell selected, hovered, or focused.
	/// </summary>
	public static bool GalleryCellAnimates(string preset, bool live, bool selected, bool pointerOver, bool focused) =>
		live && !IsOff(preset) && (selected || pointerOver || focused);

	/// <summary>
	/// Normalizes a stored gallery preset for preview, or returns <c>null</c> when
	/// the specimen must render with no animation. <see cref="DefaultHighlight"/> backfills
	/// a missing highlight for presets where <see cref="UsesHighlight"/> is true.
	/// </summary>
	public static TextAnimation? GalleryPreviewAnimation(string? preset, TextStyle.RGBA? highlight)
	{
		string canonical = CanonicalPreset(preset);
		// Off presets preview with no animation object at all, not with a "none" instance.
		if (IsOff(canonical))
		{
			return null;
		}

		// Only the preset is set here, so PerWordFrames keeps its default of 6 in previews.
		var animation = new TextAnimation { Preset = canonical };
		if (UsesHighlight(canonical))
		{
			// A highlight the caller passes wins. The default fills in only when it is null.
			animation.Highlight = highlight ?? DefaultHighlight;
		}
		return animation;
	}

	/// <summary>
	/// Entrance covers the whole-block presets other than typewriter, plus every unrecognized
	/// preset.
	/// </summary>
	public enum RenderMode
	{
		Entrance,
		PerWord,
		Typewriter,
	}
}
