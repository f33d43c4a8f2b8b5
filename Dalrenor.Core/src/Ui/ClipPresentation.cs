using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// What a clip shows in the UI in place of its id.
///
/// Presentation only: the id stays what every model and every call compares,
/// so nothing that decides or orders by clip identity sees this string.
/// </summary>
public static class ClipPresentation
{
    /// <summary>
    /// A clip's display name: its manifest entry's name when that is not a GUID,
    /// else the last segment of the clip's media reference when that is not a GUID, else its kind.
    /// Text clips show a trimmed prefix of their text instead.
    /// </summary>
    public static string Title(Clip clip, MediaManifest? manifest)
    {
        // Text wins even when the clip also has a media reference.
        if (!string.IsNullOrWhiteSpace(clip.TextContent))
        {
            var oneLine = clip.TextContent.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Example: a 60-character line shows its first 48 characters followed by an ellipsis.
            return oneLine.Length <= 48 ? oneLine : oneLine[..48] + "…";
        }
        var entry = manifest?.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
        // GUID names are skipped so an opaque identifier never stands in for a title.
        if (!string.IsNullOrWhiteSpace(entry?.Name) && !Guid.TryParse(entry.Name, out _))
            return entry!.Name;
        if (!string.IsNullOrWhiteSpace(clip.MediaRef) && clip.MediaRef.Replace('\\', '/').Split('/').Last() is var last && !Guid.TryParse(last, out _))
            return last;
        return clip.MediaType switch
        {
            ClipType.video => "Video clip",
            ClipType.audio => "Audio clip",
            ClipType.image => "Image clip",
            ClipType.text => "Text clip",
            ClipType.subtitle => "Caption",
            _ => "Clip",
        };
    }
}
