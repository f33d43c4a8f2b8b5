using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>Type-relative track names shared by the header and timeline overlay.</summary>
public static class TrackLabels
{
    /// <summary>
    /// Audio tracks count the audio tracks from the start of the list up to the index.
    /// Other tracks count the tracks of the same type from the index up to the first
    /// audio track.
    /// </summary>
    public static string LabelFor(IReadOnlyList<ClipType>? trackTypes, int index)
    {
        // Null list or an out-of-range index gives an empty label, not an exception.
        if (trackTypes is null || index < 0 || index >= trackTypes.Count) return "";
        var type = trackTypes[index];
        int ordinal = 0;
        if (type == ClipType.audio)
        {
            for (int i = 0; i <= index; i++)
                if (trackTypes[i] == type) ordinal++;
        }
        else
        {
            int firstAudio = FirstAudioIndex(trackTypes);
            // Non-audio counting runs down to the first audio track; Math.Max keeps the loop from
            // being empty when the index is at or past it, so the ordinal is at least 1.
            int segmentLimit = Math.Max(index + 1, firstAudio);
            for (int i = index; i < segmentLimit; i++)
                if (trackTypes[i] == type) ordinal++;
        }
        return Prefix(type) + ordinal;
    }

    public static int FirstAudioIndex(IReadOnlyList<ClipType> trackTypes)
    {
        for (int i = 0; i < trackTypes.Count; i++)
            if (trackTypes[i] == ClipType.audio) return i;
        return trackTypes.Count;
    }

    /// <summary>
    /// Sequence tracks share the video prefix, and unknown types fall back to "V".
    /// </summary>
    public static string Prefix(ClipType type) => type switch
    {
        ClipType.video or ClipType.sequence => "V",
        ClipType.audio => "A",
        ClipType.image => "I",
        ClipType.text => "T",
        ClipType.lottie => "L",
        _ => "V"
    };
}
