using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>Preview routing policy shared by native hosts and golden tests.</summary>
public static class NativePreviewEligibility
    {
    /// <summary>
    /// True when a durable non-audio visual element overlaps the picture's
    /// frame span. Subtitles are monitoring-only and empty text rows are
    /// not compositable visuals. This class owns that policy so desktop
    /// shells cannot change playback routing by hard-coding track roles.
    /// </summary>
    public static bool HasOverlappingVisuals(Timeline timeline, Clip picture)
        {
        // Exclusive end frame in long so StartFrame plus DurationFrames cannot overflow int; e.g.
        // start 100, duration 50 gives 150.
        long frame = (long)picture.StartFrame + picture.DurationFrames;
        foreach (var lane in timeline.Tracks)
            {
            // Hidden tracks never count, even when they hold visual clips.
            if (lane.Hidden) continue;
            foreach (var item in lane.Clips)
                {
                // The picture itself, zero-length items, audio and subtitles never force
                // non-native routing.
                if (item.Id == picture.Id || item.DurationFrames <= 0
                    || item.MediaType == ClipType.audio
                    || item.MediaType == ClipType.subtitle) continue;
                if (item.MediaType == ClipType.text
                    && string.IsNullOrEmpty(item.TextContent)) continue;
                // Half-open overlap test: an item that starts exactly at the picture's end, or
                // ends exactly at its start, does not overlap.
                if (item.StartFrame < frame
                    && (long)item.StartFrame + item.DurationFrames
                    > picture.StartFrame) return true;
                }
            }
        return false;
        }
    }
