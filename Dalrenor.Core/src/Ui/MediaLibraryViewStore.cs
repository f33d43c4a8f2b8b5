using System;
using System.IO;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Loads and saves the Media list's user-chosen arrangement (<see cref="MediaLibraryViewState"/>)
/// from <c>media-library-view.json</c> under the user's local app-data root.
/// Every failure (missing, corrupt, unreadable, unwritable) falls back to the built-in order, so
/// the Media list always renders something usable.
/// </summary>
public static class MediaLibraryViewStore
{
    public static string DefaultPath => Path.Combine(UserDataRoots.LocalAppDataRoot, "media-library-view.json");

    /// <summary>Loads the saved view state, or <see cref="MediaLibraryViewState.Default"/>
    /// when the file is missing, unreadable, or corrupt.</summary>
    public static MediaLibraryViewState Load(string? path = null)
    {
        string full = path ?? DefaultPath;
        try
        {
            // A missing file is the normal first-run case and yields the default directly; a
            // corrupt file reaches the same default through the catch below.
            return File.Exists(full) ? MediaLibraryViewState.FromJson(File.ReadAllText(full)) : MediaLibraryViewState.Default;
        }
        catch { return MediaLibraryViewState.Default; }
    }

    /// <summary>Clamps and saves <paramref name="state"/>; best-effort, never throws into the UI.</summary>
    public static void Save(MediaLibraryViewState state, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        string full = path ?? DefaultPath;
        try
        {
            string? directory = Path.GetDirectoryName(full);
            // A bare file name has no directory part, so creation is skipped and the file lands in
            // the current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string tempPath = full + ".tmp";
            // The state is clamped before serializing, so out-of-range values are never written
            // even if the caller passed them.
            File.WriteAllText(tempPath, MediaLibraryViewState.Clamp(state).ToJson());
            // Writing to a sibling temp file and then moving it over the target means a crash
            // mid-write leaves the previous file intact instead of a truncated one.
            File.Move(tempPath, full, overwrite: true);
        }
        catch { /* Best-effort: a failed save only loses the preference. */ }
    }
}
