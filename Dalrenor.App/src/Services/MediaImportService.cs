using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;

namespace Dalrenor.App.Services;

/// <summary>Adds source media to an open project's library — files and whole folders — by reusing the editor's internal MCP tools engine inside the running application, not a separate process.</summary>
public sealed class MediaImportService
{
    /// <summary>Extensions the media library imports.</summary>
    public static IReadOnlyList<string> SupportedExtensions => MediaLibraryCommands.SupportedFileExtensions;

    public static bool IsSupported(string path) =>
        MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(path), out _);

    /// <summary>Import each path — a single file, or a directory — into `session`'s library, continuing past anything unsupported or unreadable. Runs on a thread-pool thread; never touches the UI.</summary>
    public async Task<ImportOutcome> ImportAsync(ProjectSession session, IReadOnlyList<string> paths, CancellationToken cancellationToken = default, bool referenceInPlace = false, string? folderId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var errors = new List<string>();
        var imported = 0;
        foreach (var path in paths)
        {
            // Cancellation stops the batch between paths; the count and errors gathered so far are
            // still returned rather than thrown.
            if (cancellationToken.IsCancellationRequested) break;
            // Trailing separators are trimmed first so a folder path like "C:\Clips\" shows as
            // "Clips"; a bare root gives an empty name and falls back to the full path.
            var displayName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(displayName)) displayName = path;

            if (Directory.Exists(path))
            {
                try
                {
                    // A folder contributes its asset count and its own per-file errors, so one bad
                    // file inside it does not fail the folder.
                    var directory = await Task.Run(() => ToolExecutor.ImportMediaDirectory(session, path, folderId, referenceInPlace, cancellationToken), cancellationToken).ConfigureAwait(false);
                    imported += directory.AssetCount;
                    foreach (var error in directory.Errors) errors.Add(error);
                }
                catch (Exception exception)
                {
                    errors.Add($"{displayName}: {exception.Message}");
                }
                // Directories are handled before the file checks, so a folder never reaches the
                // extension filter.
                continue;
            }
            // Missing and unsupported paths are reported by name and skipped, and the batch
            // continues.
            if (!File.Exists(path)) { errors.Add($"{displayName}: file not found"); continue; }
            if (!IsSupported(path)) { errors.Add($"{displayName}: unsupported file type"); continue; }

            try
            {
                var result = await Task.Run(() => ToolExecutor.ImportMediaFile(session, path, folderId: folderId, referenceInPlace: referenceInPlace, cancellationToken: cancellationToken), cancellationToken).ConfigureAwait(false);
                // A tool error result is joined into one line for that file; only successful
                // results raise the count.
                if (result.IsError) errors.Add($"{displayName}: {string.Join(" ", result.Content.Select(c => c.Text))}");
                else imported++;
            }
            catch (Exception exception)
            {
                errors.Add($"{displayName}: {exception.Message}");
            }
        }
        return new ImportOutcome(imported, errors);
    }

    /// <summary>How one import batch turned out.</summary>
    public sealed record ImportOutcome(int Imported, IReadOnlyList<string> Errors);
}
