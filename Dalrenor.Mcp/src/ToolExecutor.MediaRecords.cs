using Dalrenor.Generation;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>What a folder import brought in: the assets, the folders it made, their media refs
    /// and the files that failed, one line each.</summary>
    public sealed partial record DirectoryImportOutcome(
        int AssetCount, int FolderCount, IReadOnlyList<string> MediaRefs, IReadOnlyList<string> Errors)
    {
    }

    // --- Structured hosted-media inputs and low-token quote ticket store ---
    private sealed record MediaQuotedInput(string Role, string MediaRef, string Sha256);

    /// <summary>
    /// Holds everything a quote was accepted against, including each input's hash and the project
    /// path, so a later request can be checked against the same inputs before paid generation runs.
    /// </summary>
    private sealed record MediaQuoteEntry(
        HostedMediaQuote Quote, HostedMediaProfile Profile, string Category, string Operation,
        string Prompt, string Fingerprint, string ProjectPath,
        List<MediaQuotedInput> Inputs, DateTimeOffset AcceptedAt);

    private sealed record MediaUpload(string Role, string MediaRef, Guid AssetId, string Sha256);

    /// <summary>
    /// An upload is reused only while ExpiresAt is in the future.
    /// </summary>
    private sealed record CachedMediaUpload(Guid AssetId, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Each field is nullable so a fact the probe could not read stays unknown instead of becoming
    /// zero or false.
    /// </summary>
    private sealed record ProbedMedia(double? Duration, int? Width, int? Height, double? Fps, bool? HasAudio);

    private readonly partial record struct OrganizeTarget(OrganizeItemKind Kind, string Id, string RawRef);
}
