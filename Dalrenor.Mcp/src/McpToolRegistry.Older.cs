/*
 * Builds the static catalog of MCP tools, each a name, a description and a JSON Schema for its
 * input. The static constructor creates the list and then calls InitializeTools, which fills it
 * through Register; Tools exposes that same list read-only. The helpers compose schema fragments
 * as JsonObject trees. The effect helpers read parameter ranges and defaults from EffectRegistry,
 * so descriptions stay in step with the registered effects.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;

namespace Dalrenor.Mcp;

public static partial class McpToolRegistry
{
    /// <summary>
    /// Filled only through Register, in registration order, which is the order callers see in
    /// Tools.
    /// </summary>
    private static readonly List<McpTool> _tools;

    private const string SpendsMoney = "It costs the user real money with a real provider (Dalrenor credits when hosted, their own provider's bill on their key), so call it only after the user says yes to your proposal.";

    public static IReadOnlyList<McpTool> Tools => _tools;

    static McpToolRegistry()
    {
        // The list must exist before InitializeTools runs, because Register adds to it.
        _tools = new List<McpTool>();
        InitializeTools();
    }

    private static void Register(string name, string description, JsonObject inputSchema)
    {
        _tools.Add(new McpTool
        {
            Name = name,
            Description = description,
            InputSchema = inputSchema
        });
    }

    /// <summary>
    /// Properties are added in argument order; a repeated key overwrites the earlier value, and a
    /// null value is stored as a JSON null.
    /// </summary>
    private static JsonObject Obj(params (string Key, JsonNode? Value)[] properties)
    {
        var o = new JsonObject();
        foreach (var (key, value) in properties)
            o[key] = value;
        return o;
    }

    private static JsonArray Arr(params string[] items)
    {
        var a = new JsonArray();
        foreach (var item in items)
            a.Add(item);
        return a;
    }

    /// <summary>
    /// The JsonNode? casts select the implicit string conversion so each tuple matches the params
    /// element type.
    /// </summary>
    private static JsonObject Prop(string type, string description) =>
        Obj(("type", (JsonNode?)type), ("description", (JsonNode?)description));

    /// <summary>
    /// For example, Prop("string", "Text alignment.", ["left", "center", "right"]) yields
    /// {"type":"string","description":"Text alignment.","enum":["left","center","right"]}.
    /// </summary>
    private static JsonObject Prop(string type, string description, string[] enums)
    {
        var e = new JsonArray();
        foreach (var item in enums)
            e.Add(item);

        return Obj(("type", (JsonNode?)type), ("description", (JsonNode?)description), ("enum", (JsonNode?)e));
    }

    /// <summary>
    /// Leaves out "required" when the array is null or empty, so ObjectSchema() alone yields
    /// {"type":"object"}.
    /// </summary>
    private static JsonObject ObjectSchema(JsonObject? properties = null, string[]? required = null)
    {
        var schema = new JsonObject { ["type"] = "object" };
        if (properties != null)
            schema["properties"] = properties;

        if (required != null && required.Length > 0)
            schema["required"] = Arr(required);

        return schema;
    }

    private static JsonObject ExportAudioSchema() =>
        ObjectSchema(Obj(
            ("codec", Prop("string", "Audio codec. PCM requires MOV.", ["aac", "pcm_s24le"])),
            ("bitrateKbps", Prop("integer", "AAC bitrate: 128, 192, 256 (default), or 320 kbps (stereo only).")),
            ("sampleRate", Prop("integer", "Output sample rate: 44100 or 48000 Hz (default).")),
            ("channels", Prop("integer", "Output channels: 1 (mono) or 2 (stereo, default).")),
            ("limiter", Prop("boolean", "Limit true peak to -1 dBTP. Default true.")),
            ("targetLufs", Prop("number", "Integrated loudness target from -70 to -5 LUFS. Omit to leave normalization off."))));

    private static JsonObject TextBoxTransformProperties() => Obj(
        ("centerX", Prop("number", "0-1 horizontal center.")),
        ("centerY", Prop("number", "0-1 vertical center.")),
        ("width", Prop("number", "0-1 width.")),
        ("height", Prop("number", "0-1 height.")));

    private static JsonObject TextStyleProperties() => Obj(
        ("fontName", Prop("string", "Font name.")),
        ("fontSize", Prop("number", "Canvas points.")),
        ("isBold", Prop("boolean", "Bold.")),
        ("isItalic", Prop("boolean", "Italic.")),
        ("color", Prop("string", "Text color hex.")),
        ("alignment", Prop("string", "Text alignment.", ["left", "center", "right"])),
        ("borderColor", Prop("string", "Text outline hex; enables outline.")),
        ("backgroundColor", Prop("string", "Text box fill hex; enables fill.")));

    /// <summary>
    /// Later objects win on key clashes and null values are skipped. Each value is deep-cloned
    /// because a JsonNode can have only one parent, which lets a shared fragment go into several
    /// schemas.
    /// </summary>
    private static JsonObject Merge(params JsonObject[] objects)
    {
        var o = new JsonObject();
        foreach (var props in objects)
            foreach (var kvp in props)
                if (kvp.Value != null) o[kvp.Key] = kvp.Value.DeepClone();
        return o;
    }

    /// <summary>
    /// Describes an array of number arrays, such as [[0,0],[0.5,0.6],[1,1]].
    /// </summary>
    private static JsonObject CurvePoints() => Obj(
        ("type", (JsonNode?)"array"),
        ("items", Obj(("type", (JsonNode?)"array"), ("items", Obj(("type", (JsonNode?)"number"))))));

    private static JsonObject MediaInputs(string description) => Obj(
        ("type", (JsonNode?)"array"),
        ("description", (JsonNode?)description),
        ("items", Obj(
            ("type", (JsonNode?)"object"),
            ("properties", Obj(
                ("role", Prop("string", "Input role.")),
                ("mediaRef", Prop("string", "Asset ID.")))),
            ("required", Arr("role", "mediaRef")))));

    /// <summary>
    /// Uses up to three decimals with no trailing zeros and an invariant decimal point: 0.5 gives
    /// "0.5", 2.0 gives "2", and 1.23456 gives "1.235".
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string EffectRange(string effectId, string key)
    {
        // Throws when either the effect or the key is unknown. If this is reached during static
        // initialization, the exception surfaces as a TypeInitializationException on first use of
        // the class.
        var spec = EffectRegistry.GetDescriptor(effectId)?.Params.Find(p => p.Key == key)
            ?? throw new InvalidOperationException($"EffectRegistry has no {effectId}.{key}.");
        return $"{Number(spec.Min)}..{Number(spec.Max)}";
    }

    /// <summary>
    /// Skips ids starting with "color." and ids without a descriptor. Each entry reads "id (display
    /// name): key min..max (default), ...", and entries are joined by "; ".
    /// </summary>
    private static string EffectCatalog() =>
        string.Join("; ", EffectRegistry.CanonicalOrder
            .Where(id => !id.StartsWith("color.", StringComparison.Ordinal))
            .Select(id => (Id: id, Descriptor: EffectRegistry.GetDescriptor(id)))
            .Where(e => e.Descriptor != null)
            .Select(e => $"{e.Id} ({EffectRegistry.GetDisplayName(e.Id)}): {string.Join(", ", e.Descriptor!.Params.Select(p => $"{p.Key} {Number(p.Min)}..{Number(p.Max)} ({Number(p.DefaultValue)})"))}"));
}
