/*
 * Defines the parameter payloads for four generation kinds, serialized polymorphically with a
 * "kind" discriminator so a base-typed value carries its concrete type on the wire. Each record
 * maps its properties to backend field names. Write-only alias setters are ignored by JSON and
 * copy values given under other names into the serialized fields. Strings that are not set default
 * to empty and lists to new empty lists, so those fields never serialize as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrenor.Generation;

/// <summary>
/// Serializing a value declared as BackendGenerationParams writes "kind" as "video", "image",
/// "audio" or "upscale", and deserializing to the base type reads it to pick the record.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(VideoGenerationParams), "video")]
[JsonDerivedType(typeof(ImageGenerationParams), "image")]
[JsonDerivedType(typeof(AudioGenerationParams), "audio")]
[JsonDerivedType(typeof(UpscaleGenerationParams), "upscale")]
public abstract record BackendGenerationParams;

public sealed record VideoGenerationParams : BackendGenerationParams
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = "";

    [JsonPropertyName("duration")]
    public int Duration { get; init; }

    [JsonPropertyName("aspectRatio")]
    public string AspectRatio { get; init; } = "";

    [JsonPropertyName("resolution")]
    public string Resolution { get; init; } = "";

    [JsonPropertyName("sourceVideoURL")]
    public string SourceVideoUrl { get; init; } = "";

    [JsonPropertyName("startFrameURL")]
    public string StartFrameUrl { get; init; } = "";

    [JsonPropertyName("endFrameURL")]
    public string EndFrameUrl { get; init; } = "";

    /// <summary>Start and end frames as resolved image references (GenerationBridge); the first is sent.</summary>
    [JsonIgnore]
    public List<string>? StartImageUrls { init => StartFrameUrl = value?.FirstOrDefault() ?? ""; }

    /// <summary>
    /// Like StartImageUrls, only the first element is kept, and a null or empty list sets
    /// EndFrameUrl to "". If an initializer sets both EndFrameUrl and EndImageUrls, the assignment
    /// made last wins.
    /// </summary>
    [JsonIgnore]
    public List<string>? EndImageUrls { init => EndFrameUrl = value?.FirstOrDefault() ?? ""; }

    [JsonPropertyName("referenceImageURLs")]
    public List<string> ReferenceImageUrls { get; init; } = new();

    [JsonPropertyName("referenceVideoURLs")]
    public List<string> ReferenceVideoUrls { get; init; } = new();

    [JsonPropertyName("referenceAudioURLs")]
    public List<string> ReferenceAudioUrls { get; init; } = new();

    /// <summary>
    /// Defaults to true, so a video request asks for audio unless the caller sets it to false.
    /// </summary>
    [JsonPropertyName("generateAudio")]
    public bool GenerateAudio { get; init; } = true;
}

public sealed record ImageGenerationParams : BackendGenerationParams
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = "";

    [JsonPropertyName("aspectRatio")]
    public string AspectRatio { get; init; } = "";

    [JsonPropertyName("resolution")]
    public string Resolution { get; init; } = "";

    [JsonPropertyName("quality")]
    public string Quality { get; init; } = "";

    [JsonPropertyName("imageURLs")]
    public List<string> ImageUrls { get; init; } = new();

    [JsonPropertyName("numImages")]
    public int NumImages { get; init; } = 1;
}

public sealed record AudioGenerationParams : BackendGenerationParams
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = "";

    [JsonPropertyName("voice")]
    public string? Voice { get; init; }

    [JsonPropertyName("lyrics")]
    public string? Lyrics { get; init; }

    [JsonPropertyName("styleInstructions")]
    public string? StyleInstructions { get; init; }

    [JsonPropertyName("instrumental")]
    public bool Instrumental { get; init; } = false;

    [JsonPropertyName("durationSeconds")]
    public int? DurationSeconds { get; init; }

    [JsonPropertyName("videoURL")]
    public string? VideoUrl { get; init; }

    /// <summary>The names the generate_audio tool sets; the model itself travels beside the parameters.</summary>
    [JsonIgnore]
    public string? Model { get; init; }

    /// <summary>
    /// Alias for DurationSeconds: setting Duration = 30 serializes as "durationSeconds": 30, and
    /// Duration never appears in the JSON.
    /// </summary>
    [JsonIgnore]
    public int Duration { init => DurationSeconds = value; }

    [JsonIgnore]
    public string? VideoSourceUrl { init => VideoUrl = value; }
}

public sealed record UpscaleGenerationParams : BackendGenerationParams
{
    [JsonPropertyName("sourceURL")]
    public string SourceUrl { get; init; } = "";

    /// <summary>
    /// Not nullable, so a duration that is not set serializes as 0.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public int DurationSeconds { get; init; }
}
