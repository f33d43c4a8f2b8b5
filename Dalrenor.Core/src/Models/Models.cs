/*
 * Defines the caption text style with its nested color, shadow and fill parts, the box look for
 * caption and highlight bars, and named saved styles, all read and written with System.Text.Json.
 * Most classes keep an extension-data dictionary so unknown keys survive, and missing keys fall
 * back to initializer values. Stored values stay as written; EffectiveMaterial and
 * EffectiveOutlineWidth derive render-ready values, and MergeWith folds an override patch onto an
 * existing look.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Writes TextAlignment as camelCase names and still accepts plain integers on read.
/// </summary>
public sealed class TextAlignmentJsonConverter() : JsonStringEnumConverter<TextAlignment>(
    JsonNamingPolicy.CamelCase, allowIntegerValues: true);

public sealed class TextStyle
{
    public const double DefaultOutlineWidth = 0.04;
    public const double MaxOutlineWidth = 0.25;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    [JsonPropertyName("fontName")]
    public string FontName { get; set; } = "Helvetica-Bold";

    [JsonPropertyName("fontSize")]
    public double FontSize { get; set; } = 96;

    [JsonPropertyName("fontScale")]
    public double FontScale { get; set; } = 1.0;

    [JsonPropertyName("isBold")]
    public bool IsBold { get; set; } = true;

    [JsonPropertyName("isItalic")]
    public bool IsItalic { get; set; }

    [JsonPropertyName("color")]
    public RGBA Color { get; set; } = new();

    /// <summary>
    /// Null means no override; MergeWith returns null when a patch leaves nothing explicit, so
    /// assigning its result keeps this absent.
    /// </summary>
    [JsonPropertyName("backgroundLook")]
    public BoxLook? BackgroundLook { get; set; }

    /// <summary>
    /// Nullable so an absent width stays absent on save; rendering reads EffectiveOutlineWidth,
    /// where null or NaN gives 0.04, 0.5 gives 0.25 and -1 gives 0.
    /// </summary>
    [JsonPropertyName("outlineWidth")]
    public double? OutlineWidth { get; set; }

    /// <summary>Effective outline stroke width for text preparation.</summary>
    [JsonIgnore]
    public double EffectiveOutlineWidth =>
        Math.Clamp(
            OutlineWidth is { } width && double.IsFinite(width)
                ? width
                : DefaultOutlineWidth,
            0,
            MaxOutlineWidth);

    [JsonPropertyName("alignment")]
    [JsonConverter(typeof(TextAlignmentJsonConverter))]
    public TextAlignment Alignment { get; set; } = TextAlignment.Center;

    [JsonPropertyName("shadow")]
    public ShadowStyle Shadow { get; set; } = new();

    /// <summary>
    /// Fill and border start disabled but already carry a color, so enabling either alone gives
    /// black at alpha 0.6 or an opaque black border.
    /// </summary>
    [JsonPropertyName("background")]
    public FillStyle Background { get; set; } = new()
    {
        Enabled = false,
        Color = new RGBA { R = 0, G = 0, B = 0, A = 0.6 }
    };

    [JsonPropertyName("border")]
    public FillStyle Border { get; set; } = new()
    {
        Enabled = false,
        Color = new RGBA { R = 0, G = 0, B = 0, A = 1 }
    };

    /// <summary>
    /// Each channel defaults to 1, so an empty JSON object reads as opaque white; RelativeLuminance
    /// clamps channels to 0 through 1.
    /// </summary>
    public sealed class RGBA
    {
        [JsonPropertyName("r")]
        public double R { get; set; } = 1.0;
        [JsonPropertyName("g")]
        public double G { get; set; } = 1.0;
        [JsonPropertyName("b")]
        public double B { get; set; } = 1.0;
        [JsonPropertyName("a")]
        public double A { get; set; } = 1.0;
    }

    public sealed class ShadowStyle
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;
        [JsonPropertyName("color")]
        public RGBA Color { get; set; } = new() { R = 0, G = 0, B = 0, A = 0.6 };
        [JsonPropertyName("offsetX")]
        public double OffsetX { get; set; }
        [JsonPropertyName("offsetY")]
        public double OffsetY { get; set; } = -2;
        [JsonPropertyName("blur")]
        public double Blur { get; set; } = 6;
    }

    public sealed class FillStyle
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        [JsonPropertyName("color")]
        public RGBA Color { get; set; } = new();
    }
}

/// <summary>
/// Box material + overrides, chosen at the subtitle level or the
/// highlight-bar level.
/// </summary>
public sealed class BoxLook
{
    public const string Solid = "solid";
    public const string Gradient = "gradient";
    public const string Glass = "glass";
    public const string Glow = "glow";
    public const string Underline = "underline";

    public static readonly string[] Materials =
    [
        Solid, Gradient, Glass, Glow, Underline,
    ];

    /// <summary>
    /// Unmatched JSON keys land here on read and are written back on save; IsDefault treats any
    /// such key as explicit content.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Persisted material token as stored; unknown tokens round-trip unchanged.
    /// </summary>
    [JsonPropertyName("material")]
    public string? Material { get; set; }

    [JsonPropertyName("roundness")]
    public double? Roundness { get; set; }

    [JsonPropertyName("padding")]
    public double? Padding { get; set; }

    /// <summary>
    /// Matches ignoring case and returns the lowercase token: "GLASS" gives "glass", while null or
    /// an unknown token such as "metal" gives "solid".
    /// </summary>
    public static string NormalizeMaterial(string? material) =>
        material is not null && Materials.Contains(material, StringComparer.OrdinalIgnoreCase)
            ? material.ToLowerInvariant()
            : Solid;

    /// <summary>Material for rendering: unknown stored tokens fall back to solid.</summary>
    [JsonIgnore]
    public string EffectiveMaterial => NormalizeMaterial(Material);

    /// <summary>
    /// A look with nothing explicit: no material or one that normalizes to
    /// solid, no roundness, no padding, and no preserved unknown keys.
    /// MergeWith normalizes such results to null instead of persisting {}.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault =>
        (Material is null || NormalizeMaterial(Material) == Solid) &&
        Roundness is null &&
        Padding is null &&
        (ExtensionData is null || ExtensionData.Count == 0);

    public BoxLook Clone()
    {
        // The extension entries go into a new dictionary, so adding keys to the clone, as
        // MergeWith does, leaves the source untouched.
        var copy = new BoxLook
        {
            Material = Material,
            Roundness = Roundness,
            Padding = Padding,
            ExtensionData = ExtensionData is null
                ? null
                : new Dictionary<string, JsonElement>(ExtensionData),
        };
        return copy;
    }

    /// <summary>
    /// Takes the patch's material, roundness and padding, keeps the existing
    /// look's unknown keys that the patch does not carry, and returns null once
    /// nothing explicit remains, so a cleared override serializes
    /// byte-identical to one that never existed.
    /// </summary>
    public static BoxLook? MergeWith(BoxLook? existing, BoxLook patch)
    {
        // Starting from a clone keeps the caller's patch unchanged by the key merge below.
        var merged = patch.Clone();
        // Existing unknown keys fill in only where the patch lacks them; on a duplicate key TryAdd
        // keeps the patch's value.
        if (existing?.ExtensionData is { } existingExtensionData && existingExtensionData.Count > 0)
        {
            merged.ExtensionData ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var (key, value) in existingExtensionData)
                merged.ExtensionData.TryAdd(key, value);
        }

        // Example: an existing look with an unknown key plus a patch of only material "solid"
        // keeps that key and returns a look; without the key the same patch returns null.
        return merged.IsDefault ? null : merged;
    }

    /// <summary>Stable key for grouping runs that can share one fill path.</summary>
    public static string Signature(BoxLook? look) =>
        look is null
            ? "-"
            : string.Concat(
                NormalizeMaterial(look.Material),
                "|",
                look.Roundness?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                "|",
                look.Padding?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "-");
}

public sealed class TextStylePreset
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("style")]
    public TextStyle Style { get; set; } = new();

    /// <summary>
    /// System.Text.Json uses this constructor and then sets any stored id, so a JSON preset without
    /// an id gets a fresh GUID on every load.
    /// </summary>
    public TextStylePreset()
    {
        Id = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Stores the given style by reference, so later edits to that TextStyle show through the
    /// preset.
    /// </summary>
    public TextStylePreset(string name, TextStyle style)
    {
        Id = Guid.NewGuid().ToString();
        Name = name;
        Style = style;
    }
}
