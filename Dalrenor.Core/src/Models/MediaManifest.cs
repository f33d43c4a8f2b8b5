/*
 * Models the project's media library and converts it to and from UTF-8 JSON. Decode strips a
 * byte-order mark, deserializes with the shared project options and refuses a document that is
 * JSON null, while Encode writes with the same options. Entries point at folders through FolderId,
 * and folders nest through ParentFolderId. Each entry's file location is a MediaSource, which
 * MediaSourceJsonConverter writes as a one-key object naming either a package-relative path or an
 * absolute path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// The project's media library (media.json): imported and generated assets and the folders that
/// group them.
/// </summary>
public sealed class MediaManifest
{
    /// <summary>
    /// The initializer runs before the JSON is applied, so a manifest whose JSON lacks this key
    /// decodes as version 1.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// A manifest with no entries key decodes with an empty list rather than null.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<MediaManifestEntry> Entries { get; set; } = new();

    [JsonPropertyName("folders")]
    public List<MediaFolder> Folders { get; set; } = new();

    /// <summary>
    /// A document that is the literal null throws JsonException instead of returning null, so a
    /// caller gets either a manifest or an exception.
    /// </summary>
    public static MediaManifest Decode(byte[] utf8Json) =>
        JsonSerializer.Deserialize<MediaManifest>(JsonOptions.StripUtf8Bom(utf8Json), JsonOptions.ForProject)
        ?? throw new JsonException("media manifest is null");

    /// <summary>
    /// Writes with the same options Decode reads with, so the bytes it produces can be passed back
    /// to Decode.
    /// </summary>
    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions.ForProject);
}

public sealed class MediaManifestEntry
{
    /// <summary>
    /// The initializer runs before deserialization, so an entry stored without an id gets a freshly
    /// generated one each time the manifest is decoded.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("type")]
    public ClipType Type { get; set; } = ClipType.video;

    /// <summary>
    /// An entry whose JSON lacks a source decodes as a project source with an empty relative path.
    /// </summary>
    [JsonPropertyName("source")]
    public MediaSource Source { get; set; } = MediaSource.Project("");

    /// <summary>Length in seconds; 0 for stills.</summary>
    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    [JsonPropertyName("sourceWidth")]
    public int? SourceWidth { get; set; }

    [JsonPropertyName("sourceHeight")]
    public int? SourceHeight { get; set; }

    [JsonPropertyName("sourceFps")]
    public double? SourceFps { get; set; }

    /// <summary>Null when not yet probed.</summary>
    [JsonPropertyName("hasAudio")]
    public bool? HasAudio { get; set; }

    [JsonPropertyName("folderId")]
    public string? FolderId { get; set; }

    [JsonPropertyName("colorLabel")]
    public string? ColorLabel { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonPropertyName("cachedRemoteUrl")]
    public string? CachedRemoteUrl { get; set; }

    [JsonPropertyName("cachedRemoteUrlExpiresAt")]
    public DateTimeOffset? CachedRemoteUrlExpiresAt { get; set; }

    /// <summary>Null once complete; otherwise the generation or download phase.</summary>
    [JsonPropertyName("generationStatus")]
    public string? GenerationStatus { get; set; }

    [JsonPropertyName("generationInput")]
    public GenerationInput? GenerationInput { get; set; }

    [JsonPropertyName("importInput")]
    public MediaImportInput? ImportInput { get; set; }
}

/// <summary>What a generated entry was made from, and the state of its server job.</summary>
public sealed class GenerationInput
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = "";

    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    [JsonPropertyName("operation")]
    public string? Operation { get; set; }

    [JsonPropertyName("settings")]
    public Dictionary<string, string>? Settings { get; set; }

    [JsonPropertyName("sourceAssetIds")]
    public List<string>? SourceAssetIds { get; set; }

    [JsonPropertyName("inputRoles")]
    public List<string>? InputRoles { get; set; }

    [JsonPropertyName("imageUrlAssetIds")]
    public List<string>? ImageUrlAssetIds { get; set; }

    [JsonPropertyName("referenceImageAssetIds")]
    public List<string>? ReferenceImageAssetIds { get; set; }

    [JsonPropertyName("maskAssetId")]
    public string? MaskAssetId { get; set; }

    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    [JsonPropertyName("aspectRatio")]
    public string? AspectRatio { get; set; }

    [JsonPropertyName("resolution")]
    public string? Resolution { get; set; }

    [JsonPropertyName("quality")]
    public string? Quality { get; set; }

    [JsonPropertyName("voice")]
    public string? Voice { get; set; }

    [JsonPropertyName("styleInstructions")]
    public string? StyleInstructions { get; set; }

    [JsonPropertyName("lyrics")]
    public string? Lyrics { get; set; }

    [JsonPropertyName("instrumental")]
    public bool? Instrumental { get; set; }

    [JsonPropertyName("outputIndex")]
    public int? OutputIndex { get; set; }

    [JsonPropertyName("quoteId")]
    public string? QuoteId { get; set; }

    [JsonPropertyName("quotedCredits")]
    public long? QuotedCredits { get; set; }

    [JsonPropertyName("chargedCredits")]
    public int? ChargedCredits { get; set; }

    [JsonPropertyName("submitKey")]
    public string? SubmitKey { get; set; }

    [JsonPropertyName("backendJobId")]
    public string? BackendJobId { get; set; }

    [JsonPropertyName("resultUrls")]
    public List<string>? ResultUrls { get; set; }

    [JsonPropertyName("cancelRequested")]
    public bool? CancelRequested { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>Where an imported entry came from while it is being fetched.</summary>
public sealed class MediaImportInput
{
    [JsonPropertyName("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonPropertyName("sourcePath")]
    public string? SourcePath { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }
}

public sealed class MediaFolder
{
    /// <summary>
    /// A folder saved without an id gets a new generated id on each decode, as entries do.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Null for a top-level folder.</summary>
    [JsonPropertyName("parentFolderId")]
    public string? ParentFolderId { get; set; }

    [JsonPropertyName("colorLabel")]
    public string? ColorLabel { get; set; }
}

/// <summary>
/// Where an entry's file lives: inside the package (a path relative to it) or anywhere else (an
/// absolute path).
/// </summary>
public abstract record MediaSource
{
    public sealed record ProjectSource(string RelativePath) : MediaSource;

    public sealed record ExternalSource(string AbsolutePath) : MediaSource;

    /// <summary>
    /// These factories return the base type, so callers hold a MediaSource and tell the two cases
    /// apart by pattern matching, as Write does.
    /// </summary>
    public static MediaSource Project(string relativePath) => new ProjectSource(relativePath);

    public static MediaSource External(string absolutePath) => new ExternalSource(absolutePath);
}

/// <summary>
/// Writes a source as <c>{"project": "media/a.mp4"}</c> or <c>{"external": "/abs/a.mp4"}</c>.
/// </summary>
public sealed class MediaSourceJsonConverter : JsonConverter<MediaSource>
{
    public override MediaSource Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader must start on the object's opening token, so a bare string path is refused.
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("media source must be an object");
        MediaSource? source = null;
        // Each pass reads one property name, steps to its value and reads it as a string, and a
        // JSON null value becomes an empty path. An unrecognized key leaves the source unchanged,
        // and when both keys appear the later one wins, so {"project":"a","external":"b"} yields
        // External("b"). The loop stops on the closing token of the object, which is where the
        // serializer expects a converter to leave the reader.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var key = reader.GetString();
            reader.Read();
            var path = reader.GetString() ?? "";
            source = key switch
            {
                "project" => MediaSource.Project(path),
                "external" => MediaSource.External(path),
                _ => source,
            };
        }
        // An empty object, or one holding only unrecognized keys, reaches this point with source
        // still null.
        return source ?? throw new JsonException("media source has neither project nor external path");
    }

    public override void Write(Utf8JsonWriter writer, MediaSource value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            // These key names must match the ones Read switches on, or manifests written here will
            // no longer decode.
            case MediaSource.ProjectSource p: writer.WriteString("project", p.RelativePath); break;
            case MediaSource.ExternalSource e: writer.WriteString("external", e.AbsolutePath); break;
        }
        writer.WriteEndObject();
    }
}
