/*
 * Finds the top-level frames at which one media reference is exported, and holds helpers that
 * cancel a hosted generation job and read a landed file's pixel size. ExportMediaRanges.Where
 * walks a timeline's visible tracks and collects each clip extent that uses the reference. It
 * recurses through sequence carrier clips into nested timelines, maps the nested ranges back
 * through the carrier's timing, and merges them. A memo dictionary is shared across the whole
 * recursion.
 */
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Media.Playback;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    private enum OrganizeItemKind
    {
        Asset,
        Timeline,
        Folder
    }

    /// <summary>
    /// Cancels the hosted generation behind a placeholder. A placeholder that is not tracked yet is remembered
    /// first, so the cancel can still reach its job; a suspended or still-working status read ends the call quietly.
    /// </summary>
    private static async Task CancelHostedAsync(ProjectSession session, string placeholderId)
    {
        HostedPendingJob? job = PendingGenerations.FindByPlaceholder(placeholderId);
        if (job is null)
        {
            MediaManifestEntry? placeholder = ProjectHub.RunSerialized(() => session.Manifest.Entries.FirstOrDefault(entry => entry.Id == placeholderId));
            string mediaKind = placeholder is not null && IsImagesJob(placeholder) ? "image" : "media";
            // With no manifest entry the output type falls back to "video" and the kind to "media".
            string outputType = placeholder?.Type.ToString() ?? "video";
            // Registers the untracked placeholder as a hosted job so the lookup below can find a
            // job to cancel.
            RememberHostedJob(session, placeholderId, mediaKind, outputType, submitInFlight: false);
            job = PendingGenerations.FindByPlaceholder(placeholderId);
        }
        // The job is still missing even after registration, so there is nothing to cancel.
        if (job is null) return;
        PendingGenerations.Update(placeholderId, current => current.CancelRequested = true);
        // Re-reads the job so the copy handed to the cancel call carries the CancelRequested flag
        // just set.
        if (PendingGenerations.FindByPlaceholder(placeholderId) is { } after) job = after;

        HostedCancelResult result;
        // The cancel call gets CancellationToken.None, so nothing can abort it once it starts.
        try { result = await CancelHostedAsync(job, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error) when (HostedStatusReads.IsSuspended(error))
        {
            NoteSuspendedOnce();
            return;
        }
        catch (Exception error) when (HostedStatusReads.IsStillWorking(error))
        {
            return;
        }
        await ApplyCancelResultAsync(job, result).ConfigureAwait(false);
    }

    /// <summary>Reads the dimensions of a landed file: the image reader first, then a media probe for a
    /// video. Best-effort: a failed probe returns nothing, only a cancellation is passed on.</summary>
    private static async Task<(int Width, int Height)?> ProbeDimensionsAsync(string landedPath, CancellationToken token)
    {
        // Only a positive width and height from the image reader are accepted; anything else falls
        // through to the video check.
        if (ImageDimensions.TryRead(landedPath, out int w, out int h) && w > 0 && h > 0) return (w, h);
        ClipType type = default;
        // A missing extension mapping or a non-video type ends the probe with null.
        if (!MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(landedPath), out type) || type != ClipType.video) return null;
        try
        {
            MediaProbeResult probe = await new FfmpegMediaProbe().ProbeAsync(landedPath, token).ConfigureAwait(false);
            return probe.Width is > 0 && probe.Height is > 0 ? (probe.Width.Value, probe.Height.Value) : null;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>What landing one job result onto the record did.</summary>
    private enum ImportCommit
    {
        Applied,
        Gone,
        Moved
    }
}

/// <summary>
/// A half-open frame span [StartFrame, EndFrame), as both Contains and Merge treat it.
/// </summary>
public readonly record struct ExportFrameRange(int StartFrame, int EndFrame);

public static class ExportMediaRanges
{
    public static IReadOnlyList<ExportFrameRange> Where(Timeline timeline, string reference, Func<string, Timeline?>? timelineLookup = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentException.ThrowIfNullOrEmpty(reference);
        // The key is nested timeline id, depth and audio-only mode, so the same nested timeline
        // reached again under those conditions is walked only once.
        Dictionary<(string Id, int Depth, bool AudioOnly), List<ExportFrameRange>> memo = new();

        // The result is clamped to [0, TotalFrames]; Math.Max turns a negative total into an empty
        // window.
        return Merge(Walk(timeline, reference, timelineLookup, 0, false, memo), 0, Math.Max(0, timeline.TotalFrames));
    }

    private static List<ExportFrameRange> Walk(Timeline timeline, string reference, Func<string, Timeline?>? lookup, int depth, bool audioOnly, Dictionary<(string Id, int Depth, bool AudioOnly), List<ExportFrameRange>> memo)
    {
        List<ExportFrameRange> ranges = new();

        Dictionary<string, int> inRangeStart = new(StringComparer.Ordinal);
        Dictionary<string, int> outRangeEnd = new(StringComparer.Ordinal);
        // Transitions widen clip extents: clip B starts at the transition start and clip A runs to
        // its end. TryAdd keeps the first transition met for each clip.
        foreach (var transition in timeline.ResolvedTransitions)
        {
            if (!transition.ClipA.Enabled || !transition.ClipB.Enabled) continue;
            inRangeStart.TryAdd(transition.ClipB.Id, transition.StartFrame);
            outRangeEnd.TryAdd(transition.ClipA.Id, transition.EndFrame);
        }

        foreach (Track track in timeline.Tracks)
        {
            if (track.Hidden) continue;
            foreach (Clip clip in track.Clips)
            {
                if (!clip.Enabled || clip.DurationFrames <= 0 || string.IsNullOrEmpty(clip.MediaRef)) continue;

                bool isDalrenorCarrier = clip.MediaType == ClipType.sequence || clip.SourceClipType == ClipType.sequence;
                // A clip fills frames when the walk is not audio-only, its track is not audio and
                // the clip is neither audio nor subtitle.
                bool fillsHere = !audioOnly && track.Type is not ClipType.audio && clip.MediaType is not (ClipType.audio or ClipType.subtitle);
                // Because | binds tighter than &&, a sequence carrier counts as providing audio on
                // any unmuted video or audio track, even when the walk is audio-only.
                bool providesAudio = track.Type is (ClipType.video or ClipType.audio)
                    && !track.Muted && (!audioOnly || track.Type is ClipType.audio) | isDalrenorCarrier;
                if (!fillsHere && !providesAudio) continue;

                ExportFrameRange extent = new(
                    inRangeStart.GetValueOrDefault(clip.Id, clip.StartFrame),
                    outRangeEnd.GetValueOrDefault(clip.Id, clip.EndFrame));

                if (string.Equals(clip.MediaRef, reference, StringComparison.Ordinal))
                {
                    ranges.Add(extent);
                    continue;
                }
                if (!isDalrenorCarrier) continue;

                Timeline? nested = lookup?.Invoke(clip.MediaRef);
                // Recursion stops past depth 8, and a carrier whose lookup returns no timeline is
                // skipped.
                if (nested is null || depth + 1 > 8) continue;

                // Audio-only mode is inherited once set, and it starts when a carrier sits on an
                // audio track.
                var key = (nested.Id, depth + 1, audioOnly || track.Type is ClipType.audio);
                if (!memo.TryGetValue(key, out List<ExportFrameRange>? innerRanges))
                {
                    // Nested ranges are merged without an upper clamp; the top-level Merge applies
                    // the final frame bound.
                    innerRanges = Merge(Walk(nested, reference, lookup, key.Item2, key.Item3, memo), 0, int.MaxValue);
                    memo[key] = innerRanges;
                }
                if (innerRanges.Count == 0) continue;

                // Rate! assumes both timelines have a frame rate.
                ranges.AddRange(ThroughCarrier(clip, extent, timeline.Rate!, nested.Rate!, innerRanges));
            }
        }
        return ranges;
    }

    private static List<ExportFrameRange> ThroughCarrier(Clip carrier, ExportFrameRange extent, FrameRate parentFps, FrameRate nestedFps, List<ExportFrameRange> inner)
    {
        // Maps a parent frame to the nested frame shown there, rounded and floored at 0.
        int NestedFrameAt(int frame) => Math.Max(0, (int)Math.Round(nestedFps.FramesForSeconds(TimelineFrameResolver.SourceSecondsAt(carrier, frame, parentFps))));
        // Binary search for the first parent frame in the extent whose nested frame is at or past
        // the target, which requires the mapping to be nondecreasing. It returns extent.EndFrame
        // when no such frame exists.
        int FirstAtOrPast(int nestedFrame)
        {
            int lo = extent.StartFrame, hi = extent.EndFrame;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (NestedFrameAt(mid) >= nestedFrame) hi = mid;
                else lo = mid + 1;
            }
            return lo;
        }

        List<ExportFrameRange> translated = new();

        // With forward speed each inner range maps through two searches. For example, a carrier at
        // parent frames 100–200 that shows nested frame f at parent frame 100+f maps inner [10,30)
        // to [110,130).
        if (carrier.Speed > 0)
        {
            foreach (ExportFrameRange range in inner)
            {
                int start = FirstAtOrPast(range.StartFrame);
                int end = FirstAtOrPast(range.EndFrame);
                if (end > start) translated.Add(new ExportFrameRange(start, end));
            }
            return translated;
        }

        // With zero or negative speed the mapping is not nondecreasing, so every frame in the
        // extent is tested and consecutive produced frames are collected into runs.
        int runStart = -1;
        for (int frame = extent.StartFrame; frame < extent.EndFrame; frame++)
        {
            bool produced = Contains(inner, NestedFrameAt(frame));
            if (produced && runStart < 0) runStart = frame;
            else if (!produced && runStart >= 0)
            {
                translated.Add(new ExportFrameRange(runStart, frame));
                runStart = -1;
            }
        }
        if (runStart >= 0) translated.Add(new ExportFrameRange(runStart, extent.EndFrame));
        return translated;
    }

    /// <summary>Binary search over sorted, merged ranges.</summary>
    private static bool Contains(List<ExportFrameRange> sorted, int frame)
    {
        // Needs ranges sorted by start and non-overlapping, as Merge returns them. A frame equal
        // to EndFrame is outside its range.
        int lo = 0, hi = sorted.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (frame < sorted[mid].StartFrame) hi = mid - 1;
            else if (frame >= sorted[mid].EndFrame) lo = mid + 1;
            else return true;
        }
        return false;
    }

    /// <summary>
    /// Sorts by start, clamps each range to [min, max] and drops empty ones. Ranges that overlap or
    /// touch are joined, so [0,10) and [10,15) become [0,15), and [5,8) placed after them is
    /// absorbed.
    /// </summary>
    private static List<ExportFrameRange> Merge(List<ExportFrameRange> ranges, int min, int max)
    {
        List<ExportFrameRange> merged = new();
        foreach (ExportFrameRange range in ranges.OrderBy(r => r.StartFrame))
        {
            int start = Math.Max(min, range.StartFrame), end = Math.Min(max, range.EndFrame);
            if (end <= start) continue;
            if (merged.Count > 0 && start <= merged[^1].EndFrame)
            {
                if (end > merged[^1].EndFrame) merged[^1] = merged[^1] with { EndFrame = end };
                continue;
            }
            merged.Add(new ExportFrameRange(start, end));
        }
        return merged;
    }
}
