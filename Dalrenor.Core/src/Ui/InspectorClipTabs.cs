/*
 * Decides which inspector tabs a clip shows and which tab stays selected when the selection
 * changes. ForClip builds the ordered tab list from the clip type and text flags. ResolvePreferred
 * then picks a tab from that list, using the same test for text clips.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Inspector clip tab strip rules: text clips get Content; picture clips get
/// Video and Adjust; audio-carrying clips get Audio.
/// </summary>
public static class InspectorClipTabs
{
    public static bool IsPictureClip(ClipType type) =>
        type is ClipType.video or ClipType.image or ClipType.lottie or ClipType.sequence;

    public static bool HasVideoTab(ClipType type) =>
        IsPictureClip(type) || type == ClipType.text;

    public static bool HasClipAudioLevels(ClipType type) =>
        type is ClipType.audio or ClipType.video or ClipType.sequence;

    public static IReadOnlyList<InspectorClipTab> ForClip(
        ClipType type,
        bool hasTextContent,
        bool includeMulticam)
    {
        var list = new List<InspectorClipTab>(4);
        // A clip counts as a text clip when its type is text, or when it has text content and is
        // not a picture type. Text clips and picture clips therefore never overlap, and Video is
        // never added twice.
        var isTextClip = type == ClipType.text || (hasTextContent && !IsPictureClip(type));
        if (isTextClip)
        {
            list.Add(InspectorClipTab.Content);
            list.Add(InspectorClipTab.Animation);
            // Example: a text clip gets Content, Animation, Video. A video clip gets Video,
            // Adjust, Audio. An audio clip with text content gets Content, Animation, Video,
            // Audio.
            list.Add(InspectorClipTab.Video);
        }

        if (IsPictureClip(type))
        {
            list.Add(InspectorClipTab.Video);
            list.Add(InspectorClipTab.Adjust);
        }

        if (HasClipAudioLevels(type))
        {
            list.Add(InspectorClipTab.Audio);
        }

        if (includeMulticam)
        {
            list.Add(InspectorClipTab.Multicam);
        }

        return list;
    }

    /// <summary>Prefer Content when switching into a text clip; otherwise keep or drop tab.</summary>
    public static InspectorClipTab? ResolvePreferred(
        IReadOnlyList<InspectorClipTab> available,
        InspectorClipTab current,
        ClipType type,
        bool hasTextContent,
        bool wasTextClip = false)
    {
        var isTextClip = type == ClipType.text || (hasTextContent && !IsPictureClip(type));
        // Content is chosen only when moving into a text clip from a non-text clip. Staying on a
        // text clip keeps the user's tab.
        if (isTextClip && !wasTextClip)
        {
            if (available.Contains(InspectorClipTab.Content))
            {
                return InspectorClipTab.Content;
            }
        }

        if (available.Contains(current))
        {
            return current;
        }

        // If the current tab is not offered, the first available tab is used. An empty list gives
        // null.
        return available.Count > 0 ? available[0] : null;
    }
}
