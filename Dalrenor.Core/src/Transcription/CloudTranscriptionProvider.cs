/*
 * Transcribes a media file by preparing PCM WAV audio locally and handing it to a hosted client.
 * The gateway must be configured and the user signed in before any work starts. The full source
 * path's cache key is taken once and checked twice. The first check follows audio preparation. The
 * second is inside the callback given to the client, just before the result is stored in the disk
 * cache. A result is therefore cached only against the file state its audio came from.
 */
namespace Dalrenor.Core.Transcription;

/// <summary>Local audio preparation plus hosted transcription.</summary>
public sealed class CloudTranscriptionProvider : ITranscriptionProvider
{
    private readonly IPcmWavPreparer _audio;
    /// <summary>
    /// Invoked once per TranscribeAsync call, so each run uses whatever client the factory returns
    /// at that moment.
    /// </summary>
    private readonly Func<HostedTranscriptionClient> _client;
    private readonly IProgress<string>? _progress;
    /// <summary>
    /// Linked with each call's own token, so disposing or cancelling the provider's owner also
    /// stops in-flight runs.
    /// </summary>
    private readonly CancellationToken _lifetime;

    public CloudTranscriptionProvider(IPcmWavPreparer audio, Func<HostedTranscriptionClient> client,
        IProgress<string>? progress = null, CancellationToken lifetime = default)
    {
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _progress = progress;
        _lifetime = lifetime;
    }

    public TranscriptionProvider Provider => TranscriptionProvider.cloud;

    public async Task<TranscriptionResult> TranscribeAsync(string mediaPath, string? language = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(mediaPath)) throw new ArgumentException("Media path is required.", nameof(mediaPath));
        if (!Dalrenor.Core.Account.HostedEndpoints.GatewayConfigured())
            throw new Dalrenor.Core.Account.HostedApiException("Cloud transcription is not configured.", null, "transcription_not_ready");
        if (!Dalrenor.Core.Account.HostedRuntime.IsSignedIn)
            throw new Dalrenor.Core.Account.HostedApiException("Sign in to use cloud transcription.", 401, "authentication_required");
        // Either the caller's token or the provider lifetime cancels preparation and upload; the
        // linked source is disposed when the method finishes.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime);
        // Resolve once and retain that exact identity for the late result.
        string sourcePath = Path.GetFullPath(mediaPath);
        string sourceIdentity = TranscriptDiskCache.KeyForPath(sourcePath);
        PreparedPcmWav prepared = await _audio.PrepareAsync(sourcePath, run.Token).ConfigureAwait(false);
        // Avoid uploading bytes extracted from one file and caching under another file.
        if (TranscriptDiskCache.KeyForPath(sourcePath) != sourceIdentity)
            throw new IOException("The transcription source changed while preparing audio.");
        // A null language is sent as "en".
        return await _client().TranscribeAsync(prepared, language ?? "en",
            _progress, run.Token, sourcePath,
            result =>
            {
                // Throwing here means nothing is stored if the file was deleted or its cache key
                // changed during the upload.
                if (!File.Exists(sourcePath) || TranscriptDiskCache.KeyForPath(sourcePath) != sourceIdentity)
                    throw new IOException("The transcription source changed before its result arrived.");
                TranscriptDiskCache.Store(sourcePath, result);
            },
            sourceIdentity).ConfigureAwait(false);
    }
}
