/*
 * Builds one process-wide catalogue of tool definitions, each pairing a name and description with
 * hint annotations and a JSON Schema for its input. Tools are appended to a shared list through
 * Register while the static constructor runs, and Tools exposes that list to callers. Small
 * builders assemble schema nodes, and the reusable property and schema methods return fresh nodes
 * that tool schemas can merge together. Effect ranges and the effect catalogue text are read from
 * EffectRegistry, so the wording follows its parameter specs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;

namespace Dalrenor.Mcp;

public static partial class McpToolRegistry
{
    /// <summary>
    /// Entries are only ever appended by Register, so the list keeps the order in which tools were
    /// registered.
    /// </summary>
    private static readonly List<McpTool> _tools = new();

    /// <summary>
    /// Returns the same list instance typed as IReadOnlyList, so callers cannot add tools through
    /// this property.
    /// </summary>
    public static IReadOnlyList<McpTool> Tools => _tools;

    /// <summary>
    /// The static field initializer for _tools runs before this body, so the list exists when
    /// InitializeTools registers into it. This runs once, before the first use of any static
    /// member, which means Tools is already filled when first read.
    /// </summary>
    static McpToolRegistry()
    {
        InitializeTools();
    }

    /// <summary>
    /// Every hint defaults to false. For example, Annotate("List clips", readOnly: true) gives a
    /// read-only, non-destructive, non-idempotent, closed-world tool.
    /// </summary>
    private static McpToolAnnotations Annotate(string title, bool readOnly = false, bool destructive = false, bool idempotent = false, bool openWorld = false) =>
        new()
        {
            Title = title,
            ReadOnlyHint = readOnly,
            DestructiveHint = destructive,
            IdempotentHint = idempotent,
            OpenWorldHint = openWorld
        };

    /// <summary>
    /// The top-level Title is copied from the annotations, so both titles always match. Names are
    /// not checked for duplicates, so registering the same name twice adds two entries.
    /// </summary>
    private static void Register(string name, McpToolAnnotations annotations, string description, JsonObject inputSchema)
    {
        _tools.Add(new McpTool
        {
            Name = name,
            Title = annotations.Title,
            Description = description,
            InputSchema = inputSchema,
            Annotations = annotations
        });
    }

    /// <summary>
    /// Assigning through the indexer lets a repeated key overwrite the earlier one, so Obj(("a",
    /// 1), ("a", 2)) gives {"a":2}. Plain strings convert implicitly to JSON values. A node passed
    /// in becomes parented to this object, so one node instance cannot be placed into two objects.
    /// </summary>
    private static JsonObject Obj(params (string Key, JsonNode? Value)[] properties)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in properties)
        {
            obj[key] = value;
        }
        return obj;
    }

    /// <summary>
    /// Builds a JSON array of strings for enum and required lists. With no arguments it gives [].
    /// </summary>
    private static JsonArray Arr(params string[] items)
    {
        var arr = new JsonArray();
        foreach (var item in items)
        {
            arr.Add(item);
        }
        return arr;
    }

    /// <summary>
    /// Kept as one constant so the confirm-first wording is identical wherever it is used.
    /// </summary>
    private const string SpendsMoney = "It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal.";

    private static JsonObject Prop(string type, string description) =>
        Obj(
            ("type", type),
            ("description", description));

    /// <summary>
    /// Adds an enum list to the two-argument form, which limits the value to the given strings.
    /// </summary>
    private static JsonObject Prop(string type, string description, params string[] enums) =>
        Obj(
            ("type", type),
            ("description", description),
            ("enum", Arr(enums)));

    /// <summary>
    /// Required is omitted when the array is null or empty, so passing an empty array gives the
    /// same schema as passing none. With no properties the result is just {"type":"object"}.
    /// </summary>
    private static JsonObject ObjectSchema(JsonObject? properties = null, string[]? required = null)
    {
        var obj = new JsonObject { ["type"] = "object" };
        if (properties is not null) obj["properties"] = properties;
        if (required is not null && required.Length > 0) obj["required"] = Arr(required);
        return obj;
    }

    /// <summary>
    /// Merge copies the description key first, then the type and properties keys, into one object
    /// schema. No required list is given, so every audio field is optional.
    /// </summary>
    private static JsonObject ExportAudioSchema() =>
        Merge(
            Obj(("description", "Optional audio export overrides (codec, bitrate, sample rate, channels, limiter, loudness normalization).")),
            ObjectSchema(
                Obj(
                    ("codec", Prop("string", "Audio codec. PCM requires MOV.", new[] { "aac", "pcm_s24le" })),
                    ("bitrateKbps", Prop("integer", "AAC bitrate: 128, 192, 256 (default), or 320 kbps (stereo only).")),
                    ("sampleRate", Prop("integer", "Output sample rate: 44100 or 48000 Hz (default).")),
                    ("channels", Prop("integer", "Output channels: 1 (mono) or 2 (stereo, default).")),
                    ("limiter", Prop("boolean", "Limit true peak to -1 dBTP. Default true.")),
                    ("targetLufs", Prop("number", "Integrated loudness target from -70 to -5 LUFS. Omit to leave normalization off."))
                )
            )
        );

    /// <summary>
    /// Sizes and positions are fractions of the canvas, so a centerX of 0.5 centres the box. The
    /// 0-1 range appears only in the description text, not as schema bounds.
    /// </summary>
    private static JsonObject TextBoxTransformProperties() =>
        Obj(
            ("centerX", Prop("number", "0-1 horizontal center.")),
            ("centerY", Prop("number", "0-1 vertical center.")),
            ("width", Prop("number", "0-1 width.")),
            ("height", Prop("number", "0-1 height.")));

    /// <summary>
    /// Builds a new object on every call, so the background and highlight styles each get their own
    /// node rather than one shared, already-parented node.
    /// </summary>
    private static JsonObject BoxLookProperty(string description) =>
        Obj(
            ("type", "object"),
            ("description", description),
            ("properties", Obj(
                ("material", Prop("string", "Box style (default 'solid').", new[] { "solid", "gradient", "glass", "glow", "underline" })),
                ("roundness", Prop("number", "Corner roundness from 0 (square) to 1 (full pill).")),
                ("padding", Prop("number", "Vertical padding around text ink as a fraction of font size (0-0.8)."))
            )));

    /// <summary>
    /// Returns a flat property bag with no type or required wrapper, so it can be merged into a
    /// tool's properties.
    /// </summary>
    private static JsonObject TextStyleProperties() =>
        Obj(
            ("fontName", Prop("string", "Font name.")),
            ("fontSize", Prop("number", "Canvas points.")),
            ("isBold", Prop("boolean", "Bold.")),
            ("isItalic", Prop("boolean", "Italic.")),
            ("color", Prop("string", "Text color hex.")),
            ("alignment", Prop("string", "Text alignment.", new[] { "left", "center", "right" })),
            ("borderColor", Prop("string", "Text outline hex; enables outline.")),
            ("borderEnabled", Prop("boolean", "Enable or disable text outline.")),
            ("outlineWidth", Prop("number", "Visible outline thickness outside glyphs as a fraction of font size (0-0.25, default 0.04).")),
            ("backgroundColor", Prop("string", "Text box fill hex; enables fill.")),
            ("backgroundEnabled", Prop("boolean", "Enable or disable the text background box.")),
            ("backgroundLook", BoxLookProperty("Caption background box style, roundness, and padding (Windows-only; pass {} to reset to default).")),
            ("shadowEnabled", Prop("boolean", "Enable or disable drop shadow.")),
            ("shadowColor", Prop("string", "Drop shadow color hex; enables shadow.")),
            ("shadowBlur", Prop("number", "Gaussian shadow blur in 1080p points (>= 0; 0 = hard shadow, default 6).")),
            ("shadowOffsetX", Prop("number", "Horizontal shadow offset in 1080p points (default 0).")),
            ("shadowOffsetY", Prop("number", "Vertical shadow offset in 1080p points, positive up (default -2).")));

    /// <summary>
    /// The link from activeTextColor to activeText is stated only in the description; the schema
    /// itself declares no dependency between them.
    /// </summary>
    private static JsonObject TextAnimationProperties() =>
        Obj(
            ("animation", Prop("string", "Optional entrance/word animation preset; 'off' clears.", new[] { "off", "fadeIn", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "wordPop", "wordCycle", "highlightPop", "highlightBlock" })),
            ("perWordFrames", Prop("integer", "Animation duration per word (or entrance duration) in project frames (>= 1, default 6).")),
            ("highlightColor", Prop("string", "Highlight color hex for word highlight animations (e.g. '#5160FE').")),
            ("highlightMotion", Prop("string", "Highlight Block motion between words (Windows-only; default 'fade'; 'slide' glides one pill with a per-letter colour wipe).", new[] { "fade", "slide" })),
            ("highlightLook", BoxLookProperty("Highlight Block style, roundness, and padding (Windows-only; pass {} to reset to default).")),
            ("activeText", Prop("string", "Spoken-word text color mode inside Highlight Block (Windows-only; 'auto' picks contrasting dark/white, 'custom' uses activeTextColor, 'base' keeps caption color).", new[] { "base", "auto", "custom" })),
            ("activeTextColor", Prop("string", "Custom spoken-word text color hex inside Highlight Block; implies activeText='custom' unless activeText is set.")));

    /// <summary>
    /// Later objects win when keys clash: Merge({a:1}, {a:2, b:3}) gives {a:2, b:3}. Values are
    /// deep-cloned because a JsonNode can have only one parent. Keys whose value is null are
    /// skipped rather than written as null.
    /// </summary>
    private static JsonObject Merge(params JsonObject[] objects)
    {
        var result = new JsonObject();
        foreach (var o in objects)
        {
            foreach (var kv in o)
            {
                if (kv.Value is not null)
                {
                    result[kv.Key] = kv.Value.DeepClone();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Describes an array of number arrays, such as [[0,0],[0.5,0.6],[1,1]]. The length of each
    /// inner array is not constrained.
    /// </summary>
    private static JsonObject CurvePoints() =>
        Obj(
            ("type", "array"),
            ("items", Obj(
                ("type", "array"),
                ("items", Obj(("type", "number"))))));

    /// <summary>
    /// Each item must carry both role and mediaRef. Role is free text here, with no enum.
    /// </summary>
    private static JsonObject MediaInputs(string description) =>
        Obj(
            ("type", "array"),
            ("description", description),
            ("items", Obj(
                ("type", "object"),
                ("properties", Obj(
                    ("role", Prop("string", "Input role.")),
                    ("mediaRef", Prop("string", "Asset ID.")))),
                ("required", Arr("role", "mediaRef")))));

    /// <summary>
    /// Prints at most three decimals and drops trailing zeros, using the invariant culture so no
    /// comma separators appear. For example, 2.0 gives "2" and 0.12345 gives "0.123".
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing effect or parameter key throws instead of producing an empty range. A spec with
    /// Min 0 and Max 1 yields "0..1".
    /// </summary>
    private static string EffectRange(string effectId, string key)
    {
        var spec = EffectRegistry.GetDescriptor(effectId)?.Params.Find(p => p.Key == key)
                   ?? throw new InvalidOperationException($"EffectRegistry has no {effectId}.{key}.");
        return $"{Number(spec.Min)}..{Number(spec.Max)}";
    }

    /// <summary>
    /// Effects follow CanonicalOrder, skipping ids that start with "color." and ids that have no
    /// descriptor. Each entry reads "id (display name): key min..max (default)", and entries are
    /// joined with "; ". For example, a parameter with min 0, max 2 and default 1 prints as "key
    /// 0..2 (1)".
    /// </summary>
    private static string EffectCatalog() =>
        string.Join(
            "; ",
            EffectRegistry.CanonicalOrder
                .Where(id => !id.StartsWith("color.", StringComparison.Ordinal))
                .Select(id => (Id: id, Descriptor: EffectRegistry.GetDescriptor(id)))
                .Where(e => e.Descriptor is not null)
                .Select(e =>
                    $"{e.Id} ({EffectRegistry.GetDisplayName(e.Id)}): " +
                    string.Join(", ", e.Descriptor!.Params.Select(p =>
                        $"{p.Key} {Number(p.Min)}..{Number(p.Max)} ({Number(p.DefaultValue)})"))));
}
