using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp;

// Queued imports (URL downloads, large local copies): the partial file a fetch writes, the probe of the
// finished file, and the folder a single import lands in.
public static partial class ToolExecutor
{
    /// <summary>The file a queued import's fetch writes into its staging folder.</summary>
    internal static string ImportPartialPath(string stagingDirectory) => Path.Combine(stagingDirectory, "import.partial");

    /// <summary>The metadata of a fetched file once it is complete.</summary>
    private static MediaManifestEntry ProbeCompleteFile(ClipType type, string path, string relativePath) =>
        ProbeImported(type, path);

    /// <summary>
    /// The folder a single import lands in: the <paramref name="folderPath"/> chain (made where missing) when one is
    /// given, else <paramref name="folderId"/> — the rule ImportSourceMedia follows for bytes and mattes.
    /// </summary>
    private static string? FolderBlobFolderId(string? folderId, string? folderPath) =>
        string.IsNullOrWhiteSpace(folderPath) ? folderId : ResolveFolderId(GetSession(), folderPath);
}
