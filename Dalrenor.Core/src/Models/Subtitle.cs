/*
 * Describes a caption's entrance or word-by-word animation and the helpers that interpret its
 * stored strings. Preset tokens pass through CanonicalPreset, which folds the off spellings into
 * "none", and ModeOf, which sorts them into entrance, per-word or typewriter rendering. The
 * gallery helpers build on both: a cell is offered when its canonical token sits in a gallery
 * array, and GalleryPreviewAnimation builds a fresh animation for it. ContrastingText picks
 * active-word text by comparing contrast ratios from RelativeLuminance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace Dalrenor.Core.Models;

/// <summary>
/// Plain mutable value pair; the constructor only stores both ends, so nothing checks that Start
/// precedes End.
/// </summary>
public struct Range<T>
{
    public T Start { get; set; }
    public T End { get; set; }

    public Range(T start, T end)
    {
        Start = start;
        End = end;
    }
}

public sealed class TextAnimation
{
    /// <summary>
    /// Stored as written; readers go through CanonicalPreset, so "none", "off", null and empty all
    /// mean no animation.
    /// </summary>
    [JsonPropertyName("preset")]
    public string Preset { get; set; } = "none";

    [JsonPropertyName("perWordFrames")]
    public int PerWordFrames { get; set; } = 6;

    /// <summary>
    /// System.Text.Json collects unmatched JSON properties here and writes them back on save, so
    /// unknown keys survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>Accent colored over the line for highlight-family presets.</summary>
    [JsonPropertyName("highlight")]
    public TextStyle.RGBA? Highlight { get; set; }

    /// <summary>Highlight-family motion: fade (default) or slide.</summary>
    [JsonPropertyName("highlightMotion")]
    public string? HighlightMotion { get; set; }

    /// <summary>
    /// Optional box-look override for the active-word highlight bar; null =
    /// inherit the base caption <c>style.backgroundLook</c>.
    /// </summary>
    [JsonPropertyName("highlightLook")]
    public BoxLook? HighlightLook { get; set; }

    /// <summary>Active-word text in highlight presets: base|auto|custom.</summary>
    [JsonPropertyName("activeText")]
    public string? ActiveText { get; set; }

    /// <summary>Custom active-word text color (required when activeText=custom).</summary>
    [JsonPropertyName("activeTextColor")]
    public TextStyle.RGBA? ActiveTextColor { get; set; }

    public const string MotionFade = "fade";
    public const string MotionSlide = "slide";

    public const string ActiveTextBase = "base";
    public const string ActiveTextAuto = "auto";
    public const string ActiveTextCustom = "custom";

    /// <summary>True when this is highlightBlock with slide motion.</summary>
    [JsonIgnore]
    public bool SlidesHighlight =>
        Preset == "highlightBlock" &&
        string.Equals(HighlightMotion, MotionSlide, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything other than slide, in any casing, maps to fade, including null: "SLIDE" gives
    /// "slide", "wipe" gives "fade".
    /// </summary>
    public static string NormalizeMotion(string? motion) =>
        string.Equals(motion, MotionSlide, StringComparison.OrdinalIgnoreCase)
            ? MotionSlide
            : MotionFade;

    /// <summary>
    /// Lowercases before matching, so "AUTO" gives "auto"; null, empty and unknown modes fall back
    /// to base.
    /// </summary>
    public static string NormalizeActiveText(string? mode) => mode?.ToLowerInvariant() switch
    {
        ActiveTextAuto => ActiveTextAuto,
        ActiveTextCustom => ActiveTextCustom,
        _ => ActiveTextBase,
    };

    /// <summary>Dark active-word text color (--brand-ink).</summary>
    public static TextStyle.RGBA DarkActiveText => new()
    {
        R = 0.07, G = 0.07, B = 0.09, A = 1.0,
    };

    /// <summary>WCAG-ish relative luminance in sRGB (Rec. 709 weights).</summary>
    public static double RelativeLuminance(TextStyle.RGBA c)
    {
        static double Lin(double v)
        {
            v = Math.Clamp(v, 0.0, 1.0);
            // sRGB linearization: a straight segment below the threshold, a 2.4 power curve above
            // it.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        // Weighted sum of the linearized channels; alpha is ignored, so a translucent accent is
        // judged as if opaque. Pure white gives 1, pure black 0.
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    /// <summary>
    /// Auto text color over an accent background: dark when dark-text
    /// contrast exceeds white-text contrast, else white.
    /// </summary>
    public static TextStyle.RGBA ContrastingText(TextStyle.RGBA background)
    {
        var bgLuminance = RelativeLuminance(background);
        var dark = DarkActiveText;
        var darkLuminance = RelativeLuminance(dark);
        // Contrast ratios add 0.05 to both luminances; white's luminance is 1, hence the fixed
        // 1.05 numerator below.
        var ratioDark = (bgLuminance + 0.05) / (darkLuminance + 0.05);
        var ratioWhite = 1.05 / (bgLuminance + 0.05);
        // With DefaultHighlight yellow, background luminance is about 0.776 and the dark ink about
        // 0.006, so ratioDark is about 14.7 against ratioWhite about 1.27 and dark wins. A tie
        // returns white.
        return ratioDark > ratioWhite
            ? dark
            : new TextStyle.RGBA { R = 1, G = 1, B = 1, A = 1 };
    }

    /// <summary>
    /// Every real preset token; AgentValues prepends "off", and PerLine plus PerWord split this
    /// same list with no overlap.
    /// </summary>
    public static readonly string[] Presets =
    [
        "fadeIn", "popIn", "slideUp", "typewriter",
        "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock",
    ];

    /// <summary>All agent-facing values including "off".</summary>
    public static readonly string[] AgentValues = ["off", .. Presets];

    /// <summary>Per-line presets (whole line fades/types).</summary>
    public static readonly string[] PerLine = ["fadeIn", "popIn", "slideUp", "typewriter"];

    /// <summary>Per-word presets (reveal/highlight one word at a time).</summary>
    public static readonly string[] PerWord =
    [
        "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock",
    ];

    /// <summary>
    /// Gallery-offered presets. Deliberately a SUBSET of
    /// <see cref="AgentValues"/>: per-line cells first (with "none" as the
    /// original/off cell), then per-word cells; fadeIn, wordPop and
    /// wordCycle are not offered here.
    /// </summary>
    public static readonly string[] GalleryPerLine =
        ["none", "popIn", "slideUp", "typewriter"];

    /// <summary>
    /// IsGalleryPreset and GallerySelection scan this array and GalleryPerLine; a token in neither
    /// yields a null selection.
    /// </summary>
    public static readonly string[] GalleryPerWord =
        ["wordReveal", "wordSlide", "highlightPop", "highlightBlock"];

    /// <summary>
    /// Exact, case-sensitive match; "none", "off" and any unknown token all show as "Off", and
    /// highlightPop is labeled plain "Highlight".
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

    public enum RenderMode { Entrance, PerWord, Typewriter }

    /// <summary>
    /// Exact match: typewriter is its own mode, the six per-word tokens share PerWord, and
    /// everything else, including "none" and unknown tokens, counts as an entrance.
    /// </summary>
    public static RenderMode ModeOf(string preset) => preset switch
    {
        "typewriter" => RenderMode.Typewriter,
        "wordReveal" or "wordSlide" or "wordCycle" or "wordPop" or "highlightPop" or "highlightBlock"
            => RenderMode.PerWord,
        _ => RenderMode.Entrance,
    };

    /// <summary>
    /// True for every per-word preset, not only the highlight ones, so wordReveal and wordSlide
    /// also get an accent in GalleryPreviewAnimation.
    /// </summary>
    public static bool UsesHighlight(string preset) => ModeOf(preset) == RenderMode.PerWord;

    /// <summary>Maps null, empty and "off" to "none"; other presets pass through.</summary>
    public static string CanonicalPreset(string? preset) =>
        preset is null or "" or "off" ? "none" : preset;

    /// <summary>
    /// Only exact "off", null and empty fold into "none"; a spelling such as "Off" passes through
    /// and does not count as off.
    /// </summary>
    public static bool IsOff(string? preset) => CanonicalPreset(preset) == "none";

    public static bool IsGalleryPreset(string? preset)
    {
        var canonical = CanonicalPreset(preset);
        return GalleryPerLine.Contains(canonical) || GalleryPerWord.Contains(canonical);
    }

    /// <summary>Normalized gallery selection for a stored preset (its
    /// canonical value), or null when the preset is not offered in the
    /// gallery.</summary>
    public static string? GallerySelection(string? storedPreset)
    {
        // Example: null gives "none", which GalleryPerLine lists, while "fadeIn" gives null.
        var canonical = CanonicalPreset(storedPreset);
        return IsGalleryPreset(canonical) ? canonical : null;
    }

    /// <summary>
    /// Whether the offered cell animates this very frame — purely derived
    /// per-frame state, never stored: a cell animates only while the caller
    /// is live AND the preset animates AND at least one gate holds
    /// (selected, pointer-over, or keyboard-focused).
    /// </summary>
    public static bool GalleryCellAnimates(
        string preset, bool live, bool selected, bool pointerOver, bool focused)
        => live && !IsOff(preset) && (selected || pointerOver || focused);

    /// <summary>
    /// The animation a gallery cell renders with: the cell's own canonical
    /// preset, with a non-null accent (default yellow) for per-word presets
    /// and — for highlightBlock — the caller's selected highlight options
    /// (motion, box override, active-text), or null for the animation-off cell.
    /// </summary>
    public static TextAnimation? GalleryPreviewAnimation(
        string preset, TextStyle.RGBA? highlight, TextAnimation? highlightOptions = null)
    {
        var canonical = CanonicalPreset(preset);
        if (IsOff(canonical)) return null;
        // A new instance per call, so a preview never aliases a stored caption animation.
        var anim = new TextAnimation { Preset = canonical };
        // Example: "wordReveal" with a null accent gets a fresh DefaultHighlight yellow, while
        // "popIn" keeps Highlight null.
        if (UsesHighlight(canonical)) anim.Highlight = highlight ?? DefaultHighlight;
        // Highlight options reach only highlightBlock previews; highlightPop keeps its motion, box
        // and active-text fields null.
        if (canonical == "highlightBlock" && highlightOptions is not null)
            anim.CopyHighlightOptionsFrom(highlightOptions);
        return anim;
    }

    /// <summary>
    /// Highlight presentation shared by highlight-family cells (motion, box
    /// override, active-text mode, custom color). Copies ONLY the presentation
    /// fields — preset/highlight accent and perWordFrames stay the caller's.
    /// </summary>
    public void CopyHighlightOptionsFrom(TextAnimation source)
    {
        ArgumentNullException.ThrowIfNull(source);
        HighlightMotion = source.HighlightMotion;
        // Look and color are copied rather than shared, so later edits to either animation do not
        // leak into the other.
        HighlightLook = source.HighlightLook?.Clone();
        ActiveText = source.ActiveText;
        var src = source.ActiveTextColor;
        ActiveTextColor = src is null
            ? null
            : new TextStyle.RGBA { R = src.R, G = src.G, B = src.B, A = src.A };
    }

    /// <summary>Neutral default accent for the highlight motion presets: system yellow.</summary>
    public static TextStyle.RGBA DefaultHighlight => new()
    {
        R = 1.0, G = 0.85, B = 0.0, A = 1.0,
    };
}
