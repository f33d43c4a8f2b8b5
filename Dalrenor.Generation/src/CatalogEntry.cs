using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalrenor.Generation;

/// <summary>One model row of a generation catalog (GET /api/models, or a hosted catalog mapped to it).</summary>
public sealed class CatalogEntry
{
    public string Id { get; set; } = "";

    [JsonConverter(typeof(JsonStringEnumConverter<GenerationKind>))]
    public GenerationKind Kind { get; set; }

    public string DisplayName { get; set; } = "";
    public List<string> AllowedEndpoints { get; set; } = new();
    /// <summary>"video" or "images".</summary>
    public string? ResponseShape { get; set; }
    public bool PaidOnly { get; set; }
    /// <summary>Hosted rows are priced per request and must be quoted before a submit.</summary>
    public bool QuoteRequired { get; set; }
    public List<CatalogSetting>? Settings { get; set; }
    /// <summary>Input slots per operation.</summary>
    public Dictionary<string, List<CatalogInput>>? Inputs { get; set; }
    /// <summary>Set on rows that come from the hosted image catalog.</summary>
    public HostedImageProfile? ImageProfile { get; set; }
}

/// <summary>A model setting as the catalog describes it to callers.</summary>
public sealed class CatalogSetting
{
    public string Name { get; set; } = "";
    /// <summary>"choice", "boolean", "number" or "string".</summary>
    public string Type { get; set; } = "string";
    public JsonNode? Default { get; set; }
    public bool Optional { get; set; }
    public List<string>? Values { get; set; }
    public string? Description { get; set; }
    public List<string>? Operations { get; set; }
}

/// <summary>An input slot of one operation: its role, the media kinds it takes and how many.</summary>
public sealed class CatalogInput
{
    public string Role { get; set; } = "";
    public List<string>? Kinds { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
}
