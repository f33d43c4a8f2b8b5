using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

// Import and probe helpers the ToolExecutor pieces call: inline bytes, mattes, a queued import's
// partial file, and probes of a finished download.
public static partial class ToolExecutor
{
    /// <summary>Downloads of generated and upscaled results.</summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Imports inline base64 media into the package's media folder.</summary>
    private static MediaManifestEntry ImportMediaFileBytes(
        ProjectSession session, string base64, string? mimeType, string? name, string? folderId)
    {
        var result = MediaLibraryCommands.ImportBase64(session, base64, mimeType, name, folderId, out var entry);
        if (!result.Ok || entry is null) throw new InvalidOperationException(result.Error ?? "import failed");
        return entry;
    }

    /// <summary>Makes a solid colour matte asset of the given aspect.</summary>
    private static MediaManifestEntry ImportMatteAsset(
        ProjectSession session, string hex, string aspectRatio, string? name, string? folderId)
    {
        var result = MediaLibraryCommands.CreateMatte(session, hex, aspectRatio, name, folderId, out var entry);
        if (!result.Ok || entry is null) throw new InvalidOperationException(result.Error ?? "matte could not be created");
        return entry;
    }

    /// <summary>The file a queued import's fetch writes into its staging folder.</summary>
    internal static string ImportPartialPath(string stagingDirectory) => Path.Combine(stagingDirectory, "import.partial");

    /// <summary>The metadata of a fetched file once it is complete.</summary>
    private static MediaManifestEntry ProbeCompleteFile(ClipType type, string path, string relativePath) =>
        ProbeImported(type, path);

    /// <summary>Whether a file has a video stream, and whether it has audio.</summary>
    private static (bool isVideo, bool hasAudio) ProbeFileWithStreams(string path)
    {
        var probe = new FfmpegMediaProbe().ProbeAsync(path).GetAwaiter().GetResult();
        return (probe.HasVideo, probe.HasAudio);
    }

    /// <summary>The file behind a library entry, refused when it is an outside file the user hasn't allowed.</summary>
    private static (string Path, ClipType Type, double Duration) ResolveEntryFilePath(
        ProjectSession session, MediaManifestEntry entry, string mediaRef) =>
        (TransferPath(session, entry, mediaRef), entry.Type, entry.Duration);

    /// <summary>Repoints one asset at a replacement file in one undoable edit, keeping the probed metadata.</summary>
    private static object ExecuteRelinkMedia(ProjectSession session, string mediaRef, string path, MediaManifestEntry? probed)
    {
        var result = EditCommands.RelinkMediaEntry(session, mediaRef, path,
            probeEntry: probed is null ? null : (entry, _) => CopyRelinkProbedMetadata(probed, entry));
        if (!result.Ok) throw new InvalidOperationException("relink_media: " + result.Error);
        var relinked = ReadyImportResponse(session.Manifest.Entries.First(e => e.Id == mediaRef));
        relinked["status"] = "relinked";
        return relinked;
    }
}
