using System.Security.Cryptography;
using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// A maximal run of consecutive transcript words that belong to the same clip,
/// laid out in timeline order. Pure shape: no I/O and no dependencies.
/// <see cref="TimelineTranscript.Groups"/> produces these from a built transcript.
/// </summary>
public sealed record TimelineTranscriptGroup(
    string ClipId,
    int TrackIndex,
    int ClipStartFrame,
    int ClipEndFrame,
    IReadOnlyList<TimelineWord> Words);

/// <summary>
/// A transcript of the active timeline, in frames. Every word carries the clip,
/// track and timeline bounds it was heard in.
/// </summary>
public sealed class TimelineTranscript
{
    public TimelineTranscript(
        IReadOnlyList<TimelineWord> words,
        IReadOnlyList<TranscriptSkip> skipped,
        string source)
    {
        Words = words;
        Skipped = skipped;
        Source = source;
    }

    public IReadOnlyList<TimelineWord> Words { get; }

    public IReadOnlyList<TranscriptSkip> Skipped { get; }

    /// <summary>Which provider produced the transcripts.</summary>
    public string Source { get; }

    /// <summary>
    /// Whether any of the words carry speaker labels.
    /// </summary>
    public bool IncludesSpeakers => Words.Any(w => w.Speaker is not null);

    /// <summary>
    /// Partition <see cref="Words"/> into maximal runs of consecutive words
    /// that belong to the same clip, in timeline order. Two consecutive words
    /// are part of the same run exactly when <see cref="TimelineWord.ClipId"/>
    /// is the same. When <paramref name="clipIdFilter"/> is given, only the
    /// runs of that clip are returned.
    /// </summary>
    public List<TimelineTranscriptGroup> Groups(string? clipIdFilter = null)
    {
        // Runs are found by comparing neighbours only, so a clip whose words are split by another
        // clip's words yields two separate groups. An empty transcript returns an empty list.
        var groups = new List<TimelineTranscriptGroup>();
        int start = 0;
        while (start < Words.Count)
        {
            string clipId = Words[start].ClipId;
            int end = start + 1;
            while (end < Words.Count && Words[end].ClipId == clipId)
            {
                end++;
            }

            if (clipIdFilter is null || clipIdFilter == clipId)
            {
                var run = new List<TimelineWord>(end - start);
                for (int i = start; i < end; i++)
                {
                    run.Add(Words[i]);
                }

                // Track and bounds are taken from the run's first word, since every word of one
                // clip carries the same values.
                TimelineWord first = Words[start];
                groups.Add(new TimelineTranscriptGroup(
                    clipId, first.TrackIndex, first.ClipStartFrame, first.ClipEndFrame, run));
            }

            start = end;
        }

        return groups;
    }
}

/// <summary>
/// Builds a <see cref="TimelineTranscript"/> for a session's active timeline:
/// resolves each audio-bearing clip's media, transcribes every distinct file
/// once (reusing the on-disk cache), and maps the words onto the timeline.
/// </summary>
public static class TimelineTranscriptBuilder
{
    public static async Task<TimelineTranscript> BuildAsync(
        ProjectSession session,
        ITranscriptionProvider provider,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);

        Timeline timeline = session.ActiveTimeline;
        // Duplicate manifest ids collapse to the first entry, so one bad manifest row cannot throw
        // here; later rows with the same id are never consulted.
        Dictionary<string, MediaManifestEntry> entries = session.Manifest.Entries
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var skipped = new List<TranscriptSkip>();
        var fragments = new List<(Clip Clip, int TrackIndex, string Path)>();
        // A single resolver instance is used for every clip, so the blocked check and path
        // resolution below agree for the whole build.
        MediaResolver resolver = session.Resolver.ForTransfer();

        for (int trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
        {
            foreach (Clip clip in timeline.Tracks[trackIndex].Clips)
            {
                // Clips that are neither video nor audio are dropped silently and never appear in
                // the skipped list.
                if (clip.MediaType is not (ClipType.video or ClipType.audio))
                {
                    continue;
                }

                if (!entries.TryGetValue(clip.MediaRef, out MediaManifestEntry? entry))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media entry not found"));
                    continue;
                }

                // Only an explicit false skips the clip; an unknown (null) audio flag still goes
                // on to transcription and fails there if the file has no audio.
                if (entry.HasAudio == false)
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media has no audio stream"));
                    continue;
                }

                // The blocked check comes before resolution so that a disallowed external path is
                // never resolved or probed on disk.
                if (resolver.IsBlocked(entry))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media is outside the project and not allowed"));
                    continue;
                }

                string? resolved = resolver.ResolvePath(entry);
                // A null resolution of external media means the allowed target has moved, which is
                // reported separately from plain offline media below.
                if (resolved is null && entry.Source is MediaSource.ExternalSource)
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef,
                        "media is outside the project and now leads somewhere other than where it did when it was allowed"));
                    continue;
                }

                if (resolved is null || !File.Exists(resolved))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media is offline"));
                    continue;
                }

                // The full path becomes the dedup key, so two clips reaching one file through
                // different relative paths are still transcribed once.
                fragments.Add((clip, trackIndex, Path.GetFullPath(resolved)));
            }
        }

        // The keys compare paths as the file system does, matching the Distinct comparer below;
        // two spellings of one file share one transcript and one failure.
        var transcripts = new Dictionary<string, TranscriptionResult>(ExternalMediaGrants.PathComparer);
        var failures = new Dictionary<string, string>(ExternalMediaGrants.PathComparer);
        // Each distinct file is transcribed in turn, never in parallel, so at most one provider
        // call runs at a time.
        foreach (string path in fragments.Select(f => f.Path).Distinct(ExternalMediaGrants.PathComparer))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A cache hit skips the provider entirely; a load that reports success with a null
                // result is treated as a miss.
                if (TranscriptDiskCache.TryLoad(path, out TranscriptionResult? cached) && cached is not null)
                {
                    transcripts[path] = cached;
                    continue;
                }

                TranscriptionResult result = await provider
                    .TranscribeAsync(path, language, cancellationToken)
                    .ConfigureAwait(false);
                transcripts[path] = result;
                try
                {
                    TranscriptDiskCache.Store(path, result);
                }
                catch
                {
                    // Failing to cache leaves the transcript usable for this build.
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation must escape the loop; the general catch below would otherwise
                // record it as a failed file and carry on.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is kept per file so every clip using that file is reported
                // below, rather than aborting the whole build.
                failures[path] = ex.Message;
            }
        }

        var words = new List<TimelineWord>();
        // Words are laid out by clip start, then track, so overlapping clips on different tracks
        // come out lower track first; ties keep the original track scan order.
        foreach (var fragment in fragments.OrderBy(f => f.Clip.StartFrame).ThenBy(f => f.TrackIndex))
        {
            if (failures.TryGetValue(fragment.Path, out string? error))
            {
                skipped.Add(new TranscriptSkip(fragment.Clip.Id, fragment.Clip.MediaRef, "transcription failed: " + error));
                continue;
            }

            // Every fragment path lands in either transcripts or failures, so this miss is not
            // expected on the paths shown.
            if (!transcripts.TryGetValue(fragment.Path, out TranscriptionResult? transcript))
            {
                continue;
            }

            foreach (MappedWord mapped in WordCutPlanner.MapToTimeline(
                fragment.Clip, timeline.Rate.FramesPerSecond, transcript.Words))
            {
                // The index is the position in the final list, so indices run 0, 1, 2 with no gaps
                // across all clips.
                words.Add(new TimelineWord(
                    words.Count,
                    fragment.Clip.Id,
                    fragment.TrackIndex,
                    fragment.Clip.StartFrame,
                    fragment.Clip.EndFrame,
                    mapped.Text,
                    mapped.StartFrame,
                    mapped.EndFrame,
                    mapped.SourceStart,
                    mapped.SourceEnd,
                    mapped.Speaker));
            }
        }

        return new TimelineTranscript(words, skipped, provider.Provider.ToString());
    }
}
