/*
 * Turns a project media id into a URL the generation backend can read. The manifest entry is
 * looked up and checked in the project's serialized lane, then the resolved file is uploaded
 * through the service's client outside that lane. The three public resolvers all share
 * UploadAsync.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Generation;

/// <summary>Turns a project's media refs into reference URLs the generation backend can read, by uploading them.</summary>
public sealed class GenerationBridge(ProjectSession session, GenerationService service)
{
    /// <summary>
    /// Wraps the single uploaded URL in a one-element list.
    /// </summary>
    public async Task<List<string>> ResolveImageAsync(string mediaRef, string prompt, CancellationToken cancellationToken) =>
        [await UploadAsync(mediaRef, cancellationToken).ConfigureAwait(false)];

    public Task<string> ResolveVideoAsync(string mediaRef, string prompt, CancellationToken cancellationToken) =>
        UploadAsync(mediaRef, cancellationToken);

    public Task<string> ResolveAudioAsync(string mediaRef, CancellationToken cancellationToken) =>
        UploadAsync(mediaRef, cancellationToken);

    private async Task<string> UploadAsync(string mediaRef, CancellationToken cancellationToken)
    {
        // The manifest is read in the project's serialized lane; the upload runs outside it.
        var (path, type) = ProjectHub.RunSerialized(() =>
        {
            // Matches the id exactly and takes the first entry with it; an unknown id throws
            // before any file access.
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
                ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);
            if (session.Resolver.IsBlocked(entry))
                throw new InvalidOperationException("Media " + mediaRef + " is outside the folders this project may read.");
            // The path and clip type are read together inside the lane, so both come from the same
            // manifest entry.
            return (session.Resolver.ResolvePath(entry), entry.Type);
        });
        // A null path and a file removed since the manifest was read both throw here, before any
        // upload.
        if (path is null || !File.Exists(path))
            throw new FileNotFoundException($"Reference media file not found for {mediaRef}: {path}");
        // The content type comes only from the clip type: audio maps to audio/mpeg, image to
        // image/png, and any other type to video/mp4.
        var contentType = type switch
        {
            ClipType.audio => "audio/mpeg",
            ClipType.image => "image/png",
            _ => "video/mp4",
        };
        return await service.Client.UploadReferenceAsync(path, contentType, cancellationToken).ConfigureAwait(false);
    }
}
