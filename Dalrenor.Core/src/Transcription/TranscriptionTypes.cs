/*
 * Enums for cut aggressiveness and local or cloud provider, and the provider contract, whose
 * language argument defaults to null.
 */
namespace Dalrenor.Core.Transcription;

public enum CutAggressiveness
{
    tight,
    balanced,
    loose,
}

public interface ITranscriptionProvider
{
    TranscriptionProvider Provider { get; }
    Task<TranscriptionResult> TranscribeAsync(string mediaPath, string? language = null,
        CancellationToken cancellationToken = default);
}

public enum TranscriptionProvider
{
    local,
    cloud,
}
