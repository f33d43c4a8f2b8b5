/*
 * Defines the shared types for generation jobs. These are the media kinds, the job states and the
 * credit-estimate phases, and a client contract for listing models, submitting work, polling job
 * status and uploading reference files. Fixed string names for hosted image operations and media
 * roles round it out. GenerationKind is read and written as a string by the System.Text.Json
 * generic string enum converter, not as a number.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Generation;

/// <summary>
/// The JsonStringEnumMemberName attributes hold the lowercase wire names for these kinds.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<GenerationKind>))]
public enum GenerationKind
{
    /// <summary>
    /// The converter reads and writes the attribute value, not the member name. Renaming a member
    /// therefore leaves its JSON form unchanged, while changing the attribute changes what is sent
    /// and accepted.
    /// </summary>
    [JsonStringEnumMemberName("video")] Video,
    [JsonStringEnumMemberName("image")] Image,
    [JsonStringEnumMemberName("audio")] Audio,
    [JsonStringEnumMemberName("upscale")] Upscale
}
public enum BackendGenerationStatus { Queued, Running, Succeeded, Failed }
public enum GenerationCreditEstimatePhase { Loading, Unavailable, ProviderBilling, Idle, Estimating, Quoted, Submitting }
public interface IGenerationClient
{
    Task<List<CatalogEntry>> ListModelsAsync(CancellationToken cancellationToken = default);
    Task<string> SubmitGenerationAsync(string model, BackendGenerationParams parameters, string? projectId = null, CancellationToken cancellationToken = default);
    Task<BackendGenerationJob> GetJobStatusAsync(string jobId, CancellationToken cancellationToken = default);
    Task<string> UploadReferenceAsync(string filePath, string contentType, CancellationToken cancellationToken = default);
}

public static class HostedImageOperations
{
    public const string Generate = "generate_image";
    public const string Edit = "edit_image";
}

public static class HostedMediaRoles
{
    public const string FirstFrame = "first_frame";
    public const string LastFrame = "last_frame";
    public const string ReferenceImage = "reference_image";
    public const string SourceVideo = "source_video";
    public const string SourceAudio = "source_audio";
}
