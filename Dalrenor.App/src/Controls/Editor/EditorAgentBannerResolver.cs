/*
 * Turns the editor's current selection into a banner triple for the agent panel: a label, a
 * context line and a warning flag. Resolve checks sources in a fixed priority (transition, then
 * timeline clips, then one media item, then an offline-media summary) and returns the first that
 * applies, or all nulls. Clip names come from the session manifest through MediaName.
 */
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls.Editor;

/// <summary>
/// Central selection-shape banner for the agent panel. Nullable selection → prompt-context chip.
/// </summary>
public static class EditorAgentBannerResolver
{
    public static (string? Label, string? Context, bool Warning) Resolve(
        ProjectSession? session,
        bool agentVisible,
        TransitionBlockRef? selectedTransition,
        IReadOnlySet<string> selectedClipIds,
        string? primaryClipId,
        IReadOnlyCollection<string> selectedMediaIds,
        IReadOnlyList<MediaEntryItem> mediaItems)
    {
        // Nothing is shown without a session or while the agent panel is hidden, whatever is
        // selected.
        if (session is null || !agentVisible)
        {
            return (null, null, false);
        }

        // A selected transition outranks clip and media selections; kinds other than the two fades
        // get the generic label.
        if (selectedTransition is { } block)
        {
            var label = block.Kind switch
            {
                TransitionBlockKind.FadeIn => "Fade in",
                TransitionBlockKind.FadeOut => "Fade out",
                _ => "Transition",
            };
            return (label, "Transition properties", false);
        }

        if (selectedClipIds.Count > 0)
        {
            // Only selected ids found on some track of the active timeline become clips; the count
            // label below still uses selectedClipIds.Count, so three ids give "3 clips selected"
            // even if fewer clips are found.
            var clips = session.ActiveTimeline.Tracks.SelectMany(t => t.Clips).Where(c => selectedClipIds.Contains(c.Id)).ToList();
            var classification = SelectionSemantics.Classify(
                clips.Select(c => (c.Id, c.MediaType, c.LinkGroupId)).ToList(),
                primaryClipId);
            if (classification.Kind is SelectionSemantics.Kind.Single or SelectionSemantics.Kind.LinkedPair)
            {
                // Prefers the classifier's primary, then the caller's primary, then whichever id
                // the set yields first.
                var targetId = classification.PrimaryId ?? primaryClipId ?? selectedClipIds.First();
                var clip = clips.FirstOrDefault(c => c.Id == targetId);
                // The name falls back from the manifest media name to the clip's text content,
                // then to a fixed placeholder when the clip is missing or has neither.
                var name = clip is not null && !string.IsNullOrWhiteSpace(clip.MediaRef)
                    ? MediaName(session, clip.MediaRef!)
                    : clip is not null && !string.IsNullOrWhiteSpace(clip.TextContent)
                        ? clip.TextContent!
                        : "Selected clip";
                return (name, "Clip properties", false);
            }

            return ($"{selectedClipIds.Count} clips selected", "Clip properties", false);
        }

        // Only an exact single media selection gets its own banner; an id missing from mediaItems,
        // or two or more ids, falls through to the offline summary.
        if (selectedMediaIds.Count == 1)
        {
            var id = selectedMediaIds.First();
            var item = mediaItems.FirstOrDefault(m => m.Id == id);
            if (item is not null)
            {
                return (item.Name, item.IsOffline ? "Offline media · Relink in Inspector" : "Media properties", item.IsOffline);
            }
        }

        // Example: two offline items give "2 offline media files" with the warning flag set.
        var offline = mediaItems.Count(m => m.IsOffline);
        if (offline > 0)
        {
            var label = offline == 1 ? "1 offline media file" : $"{offline} offline media files";
            return (label, "Relink available in Inspector", true);
        }

        return (null, null, false);
    }

    private static string MediaName(ProjectSession session, string mediaRef)
    {
        // A blank or missing manifest name falls back to the raw reference string.
        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        return !string.IsNullOrWhiteSpace(entry?.Name) ? entry!.Name! : mediaRef;
    }
}
