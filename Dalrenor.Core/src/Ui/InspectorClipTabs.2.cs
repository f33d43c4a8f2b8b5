using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Which tabs the inspector shows for the current selection, and which one to land on.
/// </summary>
/// <remarks>
/// Kind decides the <em>available</em> set; this decides which of those is <em>preferred</em> and
/// what survives when the user moves between clips.
/// </remarks>
public static class InspectorClipTabs
{
    /// <summary>
    /// Picture clips carry frames (video, image, lottie, sequence); text is deliberately excluded
    /// here and handled separately.
    /// </summary>
    public static bool IsPictureClip(ClipType type)
        => type is ClipType.video or ClipType.image or ClipType.lottie or ClipType.sequence;

    public static bool HasVideoTab(ClipType type)
        => IsPictureClip(type) || type == ClipType.text;

    public static bool HasClipAudioLevels(ClipType type)
        => type is ClipType.video or ClipType.audio or ClipType.sequence;

    public static IReadOnlyList<InspectorClipTab> ForClip(
        ClipType type, bool hasTextContent, bool includeMulticam)
    {
        var tabs = new List<InspectorClipTab>(capacity: 4);
        // A picture clip with text content still gets only the picture tabs, so Video is never
        // added twice.
        if ((type == ClipType.text || hasTextContent) && !IsPictureClip(type))
        {
            tabs.Add(InspectorClipTab.Content);
            tabs.Add(InspectorClipTab.Animation);
            tabs.Add(InspectorClipTab.Video);
        }

        if (IsPictureClip(type))
        {
            tabs.Add(InspectorClipTab.Video);
            tabs.Add(InspectorClipTab.Adjust);
        }

        // Audio is appended after the visual tabs, so for a video clip the order is Video, Adjust,
        // Audio.
        if (HasClipAudioLevels(type))
            tabs.Add(InspectorClipTab.Audio);

        if (includeMulticam)
            tabs.Add(InspectorClipTab.Multicam);

        return tabs;
    }

    /// <summary>
    /// The tab to show after content changes, or <see langword="null"/> when nothing is available.
    /// </summary>
    /// <remarks>
    /// Pass <paramref name="wasTextClip"/> when the previously selected clip was already a text clip.
    /// Then the data did not just become text, so the current tab is kept instead of jumping to
    /// the content tab.
    /// </remarks>
    public static InspectorClipTab? ResolvePreferred(
        IReadOnlyList<InspectorClipTab> available, InspectorClipTab current, ClipType type, bool hasTextContent,
        bool wasTextClip = false)
    {
        // Content is preferred only when the selection has just become text; a clip that was
        // already text keeps the user's tab.
        var textFirst = (type == ClipType.text || hasTextContent)
            && !IsPictureClip(type)
            && !wasTextClip;

        // Audio and Multicam are kept even for new text, so switching clips does not yank the user
        // off those tabs.
        if (textFirst
            && current is not (InspectorClipTab.Audio or InspectorClipTab.Multicam)
            && available.Contains(InspectorClipTab.Content))
        {
            return InspectorClipTab.Content;
        }

        if (available.Contains(current))
            return current;

        // Falls back to the first available tab; an empty list yields null rather than throwing.
        return available.Count > 0 ? available[0] : null;
    }
}
