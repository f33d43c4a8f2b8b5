/*
 * Runs moment detection (shot cuts, audio moments and visual matches), either across the active
 * timeline or for a single media file. A timeline command flushes edits and, for visual match,
 * asks for a reference frame through the Find similar frames dialog. It then runs the detector on
 * a worker thread under one shared static cancellation source. Back on the UI thread it writes the
 * returned marker inputs, but only if the same session and timeline still exist. Two helpers turn
 * detector seconds into frame-based marker inputs: one for timeline time, and one that projects
 * media time through every clip using that media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media;
using Dalrenor.Media.Analysis;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Playback;
using Dalrenor.Media.Search;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>
/// Shared media/timeline analysis sheet UI: thumbnail-card dialog and moment result summary.
/// </summary>
internal static class MomentDetectionUi
{
    /// <summary>
    /// What the Find similar frames dialog hands back: the example frame to match, a minimum score
    /// in the 0–1 range or null to keep the detector's own default, and a short text naming the
    /// chosen reference.
    /// </summary>
    internal sealed record FindSimilarRequest(
        VisualSimilarityExample Example,
        double? MinScore,
        string Summary);

    /// <summary>
    /// Result of a single-file run. FastFallback is true only when the visual detector reported the
    /// perceptual_hash_fallback backend; shot-cut and audio runs always set it false.
    /// </summary>
    internal sealed record MediaRunOutcome(
        IReadOnlyList<DetectedMoment> Moments,
        bool FromCache,
        bool FastFallback,
        string? Notes);

    /// <summary>
    /// Result of a whole-timeline run, built off the UI thread. When Ok is false, StatusMessage
    /// goes to the status bar, and ErrorTitle and ErrorMessage, when present, go to an error
    /// dialog. When Ok is true, PendingInputs holds markers not yet written;
    /// RunTimelineInteractiveAsync writes them later on the UI thread, after checking that the
    /// timeline still exists.
    /// </summary>
    internal sealed record TimelineRunOutcome(
        bool Ok,
        int MarkersWritten,
        bool FromCache,
        bool FastFallback,
        string StatusMessage,
        string? ErrorTitle = null,
        string? ErrorMessage = null,
        IReadOnlyList<MomentMarkerInput>? PendingInputs = null);

    /// <summary>
    /// Default of the Min match field, in percent. While the field stays at this value no MinScore
    /// is sent, so the detector keeps its automatic threshold; a value moved to 80 becomes MinScore
    /// 0.8.
    /// </summary>
    private const double DefaultSimilarityPercent = 75;

    /// <summary>
    /// Largest size in pixels requested for reference previews: passed to the ffmpeg frame decode
    /// and used as the decode width for still images.
    /// </summary>
    private const int ReferencePreviewMaxDimension = 384;

    /// <summary>
    /// Quiet time after the last change of the Time field before a new preview frame is decoded.
    /// </summary>
    private static readonly TimeSpan ReferencePreviewDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Source of the one timeline run allowed at a time, shared by every caller of this static
    /// class. Code compares it by reference to tell whether a given run is still the current one;
    /// it is null when no run is active.
    /// </summary>
    private static CancellationTokenSource? _timelineCts;

    /// <summary>Cancel an in-flight timeline moment detection, if any.</summary>
    public static void CancelTimelineRun()
    {
        // Read once into a local so the cancel and the clearing act on the same instance. A
        // finishing run may already have disposed the source, which is why ObjectDisposedException
        // is swallowed.
        var cts = _timelineCts;
        if (cts is not null)
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            // Clearing the field makes the running task's identity checks fail, so its cancel and
            // error handlers leave the progress bar and status alone.
            _timelineCts = null;
        }
    }

    /// <summary>
    /// Routes an editor command either to a detection run or to clearing detected markers; any
    /// other command completes at once with no effect. Every handled case calls flushEdits before
    /// the timeline is read. The returned task finishes when the whole run, dialogs included, is
    /// done.
    /// </summary>
    public static Task TryExecuteTimelineCommandAsync(
        EditorCommand command,
        XamlRoot? xamlRoot,
        DispatcherQueue? dispatcherQueue,
        ProjectSession? session,
        int playheadFrame,
        Action flushEdits,
        Action<bool, string?, Action?> setProgress,
        Action<string> setStatus,
        Action onMutated,
        Func<string, string, Task> showError)
    {
        switch (command)
        {
            case EditorCommand.DetectShotCuts:
                flushEdits();
                return RunTimelineInteractiveAsync(
                    MomentActionKind.ShotCuts, xamlRoot, dispatcherQueue, session, playheadFrame,
                    setProgress, setStatus, onMutated, showError);
            case EditorCommand.DetectAudioMoments:
                flushEdits();
                return RunTimelineInteractiveAsync(
                    MomentActionKind.AudioMoments, xamlRoot, dispatcherQueue, session, playheadFrame,
                    setProgress, setStatus, onMutated, showError);
            case EditorCommand.FindSimilarFrames:
                flushEdits();
                return RunTimelineInteractiveAsync(
                    MomentActionKind.VisualMatch, xamlRoot, dispatcherQueue, session, playheadFrame,
                    setProgress, setStatus, onMutated, showError);
            case EditorCommand.ClearDetectedMarkers:
                flushEdits();
                ClearAllDetectedMarkers(session, setStatus, onMutated);
                return Task.CompletedTask;
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Removes detected markers of the three wire kinds from the active timeline, one kind at a
    /// time. When the palette count of detected markers is already zero, it only reports that. It
    /// stops at the first kind whose edit fails and shows that error. Otherwise the removed counts
    /// are summed, onMutated runs only if something was removed, and the status is phrased for one
    /// or many, e.g. "Cleared 1 detected marker".
    /// </summary>
    private static void ClearAllDetectedMarkers(
        ProjectSession? session,
        Action<string> setStatus,
        Action onMutated)
    {
        if (session is null) return;
        var counts = MarkerPalette.CountByKind(session.ActiveTimeline.Markers);
        if (counts.Detected == 0)
        {
            setStatus("No detected markers on this timeline");
            return;
        }

        var total = 0;
        // These are the same wire kinds WireKindFor produces, so every kind a detection run writes
        // is covered.
        foreach (var kind in new[]
                 {
                     "shot_cut",
                     "audio_moment",
                     "visual_match"
                 })
        {
            var edit = EditCommands.ClearMarkersByKind(session, kind, out var removed, null);
            if (!edit.Ok) { setStatus(edit.Error ?? "Could not clear detected markers"); return; }
            total += removed;
        }

        if (total > 0) onMutated();
        setStatus(total == 1 ? "Cleared 1 detected marker" : $"Cleared {total} detected markers");
    }

    /// <summary>
    /// Interactive timeline run, in order: pick a reference for visual match, where cancelling
    /// aborts before anything starts; cancel any earlier run and install a new source; run
    /// detection on the thread pool; then write the pending markers on the UI thread. The target
    /// timeline is captured by id before any await, so markers land on the timeline that was active
    /// when the command started.
    /// </summary>
    private static async Task RunTimelineInteractiveAsync(
        MomentActionKind action,
        XamlRoot? xamlRoot,
        DispatcherQueue? dispatcherQueue,
        ProjectSession? session,
        int playheadFrame,
        Action<bool, string?, Action?> setProgress,
        Action<string> setStatus,
        Action onMutated,
        Func<string, string, Task> showError)
    {
        if (session is null) return;
        var targetTimeline = session.ActiveTimeline;
        var targetTimelineId = targetTimeline.Id;

        FindSimilarRequest? visualRequest = null;
        if (action == MomentActionKind.VisualMatch)
        {
            // Called with no target item or path, so the dialog offers only the playhead frame and
            // an image file. The window handle parents the file picker and throws when there is no
            // main window.
            var picked = await ShowFindSimilarFramesDialogAsync(
                xamlRoot,
                session,
                playheadFrame,
                targetItem: null,
                targetPath: null,
                getWindowHandle: () =>
                {
                    var window = App.MainAppWindow
                        ?? throw new InvalidOperationException("No main window is available.");
                    return WinRT.Interop.WindowNative.GetWindowHandle(window);
                });
            if (picked is null) return;
            visualRequest = picked;
        }

        // Starting a run cancels the previous one; that run's handlers then find _timelineCts no
        // longer pointing at their source and stay silent.
        CancelTimelineRun();
        var cts = new CancellationTokenSource();
        _timelineCts = cts;
        var ct = cts.Token;
        var verb = ProgressVerb(action);
        setStatus(verb);
        // The cancel callback given to the progress UI cancels this run's own source, captured in
        // the closure, not whatever source is current.
        setProgress(true, verb, () => cts.Cancel());

        // Fractions reported after cancellation are dropped. Each update is posted to the
        // dispatcher queue and applied only while this run is still current, so a superseded run
        // cannot overwrite a newer run's label. With a null dispatcher queue no progress is shown.
        var progress = new Progress<double>(fraction =>
        {
            if (ct.IsCancellationRequested) return;
            var label = FormatProgressLabel(action, fraction);
            dispatcherQueue?.TryEnqueue(() =>
            {
                if (ReferenceEquals(_timelineCts, cts))
                {
                    setProgress(true, label, () => cts.Cancel());
                    setStatus(label);
                }
            });
        });

        TimelineRunOutcome outcome;
        try
        {
            // The detector runs on the thread pool; ConfigureAwait(true) brings the continuation
            // back to the UI context, which the status calls, dialogs and edits below need.
            outcome = await Task.Run(
                () => RunTimelineDetectionAsync(
                    session,
                    targetTimeline,
                    action,
                    visualRequest,
                    progress,
                    ct),
                ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Catch blocks run before the finally, so the identity check still sees this run's
            // source here. A run cancelled by a newer run reports nothing.
            if (ReferenceEquals(_timelineCts, cts))
            {
                setProgress(false, null, null);
                setStatus("Moment detection cancelled.");
            }
            return;
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_timelineCts, cts))
            {
                setProgress(false, null, null);
                setStatus("Moment detection failed: " + ex.Message);
                if (xamlRoot is not null)
                    await showError("Moment detection failed", ex.Message);
            }
            return;
        }
        finally
        {
            // The shared field is cleared only if it still holds this run's source, leaving a
            // newer run's source in place; this run's source is always disposed.
            if (ReferenceEquals(_timelineCts, cts))
            {
                setProgress(false, null, null);
                _timelineCts = null;
            }
            cts.Dispose();
        }

        // If another project session became current during the run, the results are dropped
        // without a message.
        if (!ReferenceEquals(AppSession.Current.Session, session))
            return;
        if (!outcome.Ok)
        {
            setStatus(outcome.StatusMessage);
            if (xamlRoot is not null && !string.IsNullOrWhiteSpace(outcome.ErrorMessage))
                await showError(outcome.ErrorTitle ?? "Detect Moments", outcome.ErrorMessage);
            return;
        }

        // Looks the timeline up again by id, using ordinal comparison, because it may have been
        // removed while detection ran.
        var target = session.ProjectFile.Timelines.FirstOrDefault(t => string.Equals(t.Id, targetTimelineId, StringComparison.Ordinal));
        if (target is null)
        {
            setStatus("Moment detection finished, but the target timeline was removed.");
            return;
        }

        // An empty list means nothing was found; existing markers are left untouched and only the
        // status message is shown.
        var inputs = TakePendingInputs(outcome);
        if (inputs.Count > 0)
        {
            var wireKind = WireKindFor(action);
            // Writes through ReplaceMomentMarkers with the detected flag and the captured timeline
            // id; onMutated is called only after it succeeds.
            var apply = EditCommands.ReplaceMomentMarkers(session, wireKind, inputs, detected: true, targetTimelineId);
            if (!apply.Ok)
            {
                setStatus(apply.Error ?? "Could not add detected markers");
                if (xamlRoot is not null)
                    await showError("Could not add markers", apply.Error ?? "Could not write markers to the target timeline.");
                return;
            }
            onMutated();
        }

        setStatus(outcome.StatusMessage);
    }

    /// <summary>
    /// Marker kind string for an action; unknown values fall back to shot_cut. The same strings are
    /// cleared by ClearAllDetectedMarkers and pick marker colours and summary glyphs.
    /// </summary>
    public static string WireKindFor(MomentActionKind action) => action switch
    {
        MomentActionKind.ShotCuts => "shot_cut",
        MomentActionKind.AudioMoments => "audio_moment",
        MomentActionKind.VisualMatch => "visual_match",
        _ => "shot_cut",
    };

    public static string ProgressVerb(MomentActionKind action) => action switch
    {
        MomentActionKind.ShotCuts => "Detecting shot cuts…",
        MomentActionKind.AudioMoments => "Detecting audio moments…",
        MomentActionKind.VisualMatch => "Finding similar frames…",
        _ => "Detecting moments…",
    };

    /// <summary>
    /// Progress label for a fraction in 0–1. A non-finite or non-positive fraction gives only the
    /// prefix and an ellipsis. Otherwise the fraction is clamped and rounded, so 0.374 gives "Shot
    /// cuts 37%" and 1.5 gives "Shot cuts 100%".
    /// </summary>
    public static string FormatProgressLabel(MomentActionKind action, double fraction)
    {
        var prefix = action switch
        {
            MomentActionKind.ShotCuts => "Shot cuts",
            MomentActionKind.AudioMoments => "Audio moments",
            MomentActionKind.VisualMatch => "Similar frames",
            _ => "Detecting",
        };
        if (!double.IsFinite(fraction) || fraction <= 0d)
            return prefix + "…";
        var pct = (int)Math.Round(Math.Clamp(fraction, 0d, 1d) * 100);
        return $"{prefix} {pct}%";
    }

    public static string PluralLabel(MomentActionKind action) => action switch
    {
        MomentActionKind.ShotCuts => "shot cuts",
        MomentActionKind.AudioMoments => "audio moments",
        MomentActionKind.VisualMatch => "similar frames",
        _ => "moments",
    };

    /// <summary>
    /// Singular only for exactly one, so zero uses the plural, e.g. "0 shot cuts". Visual match is
    /// counted as "visual match(es)" here, while PluralLabel says "similar frames".
    /// </summary>
    public static string CountNoun(MomentActionKind action, int count) => action switch
    {
        MomentActionKind.ShotCuts => count == 1 ? "shot cut" : "shot cuts",
        MomentActionKind.AudioMoments => count == 1 ? "audio moment" : "audio moments",
        MomentActionKind.VisualMatch => count == 1 ? "visual match" : "visual matches",
        _ => count == 1 ? "moment" : "moments",
    };

    /// <summary>
    /// Status line after a run that added markers. VisualMatch with 1 marker, from cache and with
    /// fallback gives "Detected 1 visual match (cached) · fast visual match · 1 marker added".
    /// </summary>
    public static string FormatCompletedStatus(
        MomentActionKind action,
        int markerCount,
        bool fromCache,
        bool fastFallback)
    {
        var cache = fromCache ? " (cached)" : "";
        var fallback = fastFallback ? " · fast visual match" : "";
        var noun = CountNoun(action, markerCount);
        var markers = markerCount == 1 ? "marker" : "markers";
        return $"Detected {markerCount} {noun}{cache}{fallback} · {markerCount} {markers} added";
    }

    /// <summary>True if any clip on the timeline references <paramref name="mediaRef"/>.</summary>
    public static bool HasClipsForMedia(Timeline timeline, string mediaRef) =>
        timeline.Tracks.Any(t => t.Clips.Any(c => string.Equals(c.MediaRef, mediaRef, StringComparison.Ordinal)));

    /// <summary>Run one moment-detection analysis against a media file (thumbnail-card action, no active timeline).</summary>
    public static async Task<MediaRunOutcome> DetectForMediaAsync(
        string mediaPath,
        string? mediaRef,
        MomentActionKind action,
        FindSimilarRequest? visualRequest,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Each branch builds a fresh detector with default options. ConfigureAwait(false) lets the
        // rest of this method continue off the UI thread, so callers must return to it before
        // touching UI.
        switch (action)
        {
            case MomentActionKind.ShotCuts:
            {
                var result = await new ShotCutDetector().DetectAsync(
                    mediaPath,
                    mediaRef,
                    new ShotCutDetectionOptions(),
                    progress,
                    ct).ConfigureAwait(false);
                return new MediaRunOutcome(result.Moments, result.FromCache, FastFallback: false, result.Notes);
            }
            case MomentActionKind.AudioMoments:
            {
                var result = await new AudioMomentDetector().DetectAsync(
                    mediaPath,
                    mediaRef,
                    new AudioMomentDetectionOptions(),
                    progress,
                    ct).ConfigureAwait(false);
                return new MediaRunOutcome(result.Moments, result.FromCache, FastFallback: false, result.Notes);
            }
            case MomentActionKind.VisualMatch:
            {
                // Visual match needs a reference; without one the call throws rather than
                // returning an empty result.
                if (visualRequest is null)
                    throw new InvalidOperationException("No reference frame was provided.");
                // The using declaration disposes the visual detector when this case exits, after
                // the awaited search has finished.
                using var detector = new VisualSimilarityDetector();
                var options = new VisualSimilarityOptions { MinScore = visualRequest.MinScore };
                var result = await detector.FindSimilarFramesAsync(
                    mediaPath,
                    visualRequest.Example,
                    mediaRef,
                    options,
                    progress,
                    ct).ConfigureAwait(false);
                // Visual matches become DetectedMoment values of the visual_match kind, so they
                // share naming, notes and the summary table with the other detectors.
                var moments = result.Matches.Select(m => new DetectedMoment(
                    m.StartSeconds,
                    m.EndSeconds,
                    m.PeakSeconds,
                    m.Score,
                    MomentKind.VisualSimilarity,
                    "visual_match",
                    TrackIndex: null,
                    m.Label)).ToList();
                // Case-insensitive compare on the backend name the detector reports; only this
                // value counts as the fast fallback.
                var fallback = string.Equals(result.Backend, "perceptual_hash_fallback", StringComparison.OrdinalIgnoreCase);
                return new MediaRunOutcome(moments, result.FromCache, fallback, result.Notes);
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>
    /// Run moment detection across the whole target timeline and collect the markers to write.
    /// </summary>
    public static async Task<TimelineRunOutcome> RunTimelineDetectionAsync(
        ProjectSession session,
        Timeline targetTimeline,
        MomentActionKind action,
        FindSimilarRequest? visualRequest,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The timeline's frame rate converts detector seconds to frames. A timeline with no frames
        // fails early, with a dialog message, before any detector runs.
        var rate = targetTimeline.Rate;
        var fps = rate.FramesPerSecond;
        if (targetTimeline.TotalFrames <= 0)
        {
            return new TimelineRunOutcome(
                false,
                0,
                false,
                false,
                "Add clips to the timeline before detecting moments.",
                ErrorTitle: "Timeline is empty",
                ErrorMessage: "Place video or audio clips on the active timeline, then run Detect Moments again.");
        }

        switch (action)
        {
            case MomentActionKind.ShotCuts:
            {
                // Shot-cut results are converted with the timeline rate alone, with no clip
                // mapping, so their seconds are treated as timeline time. The resolver's
                // ResolvePath is handed over to locate each clip's file.
                var result = await new ShotCutDetector().DetectTimelineAsync(
                    targetTimeline,
                    session.Resolver.ResolvePath,
                    new ShotCutDetectionOptions(),
                    progress,
                    ct).ConfigureAwait(false);
                var writes = MapTimelineSecondsToInputs(fps, "shot_cut", result.Moments);
                // Zero writes still counts as Ok, with an empty PendingInputs and a status saying
                // nothing was found, tagged (cached) when the result came from the cache.
                // PendingInputs is set by the initializer after the positional arguments.
                return new TimelineRunOutcome(
                    true,
                    writes.Count,
                    result.FromCache,
                    false,
                    writes.Count == 0
                        ? $"No shot cuts found on {targetTimeline.Name}{(result.FromCache ? " (cached)" : "")}."
                        : FormatCompletedStatus(action, writes.Count, result.FromCache, false))
                {
                    PendingInputs = writes
                };
            }
            case MomentActionKind.AudioMoments:
            {
                // Audio runs per track and gets the session's timeline lookup; its results are
                // mapped like shot cuts.
                var result = await new AudioMomentDetector().DetectTimelineAsync(
                    targetTimeline,
                    session.Resolver.ResolvePath,
                    new AudioMomentDetectionOptions { PerTrack = true },
                    SessionTimelineLookup.For(session),
                    progress,
                    ct).ConfigureAwait(false);
                var writes = MapTimelineSecondsToInputs(fps, "audio_moment", result.Moments);
                return new TimelineRunOutcome(
                    true,
                    writes.Count,
                    result.FromCache,
                    false,
                    writes.Count == 0
                        ? $"No audio moments found on {targetTimeline.Name}{(result.FromCache ? " (cached)" : "")}."
                        : FormatCompletedStatus(action, writes.Count, result.FromCache, false))
                {
                    PendingInputs = writes
                };
            }
            case MomentActionKind.VisualMatch:
            {
                // Without a reference the run fails with a status message only; no error text is
                // set, so no dialog appears.
                if (visualRequest is null)
                {
                    return new TimelineRunOutcome(
                        false,
                        0,
                        false,
                        false,
                        "No reference frame selected.");
                }

                // Only readable video clips are searched; when there are none the run fails with
                // an explanatory dialog.
                var assets = CollectTimelineVisualAssets(session, targetTimeline);
                if (assets.Count == 0)
                {
                    return new TimelineRunOutcome(
                        false,
                        0,
                        false,
                        false,
                        "No readable video clips on the active timeline.",
                        ErrorTitle: "No visual clips found",
                        ErrorMessage: "Place a readable video clip on the timeline before searching for similar frames.");
                }

                using var detector = new VisualSimilarityDetector();
                var options = new VisualSimilarityOptions { MinScore = visualRequest.MinScore };
                var result = await detector.FindSimilarFramesAsync(
                    assets,
                    visualRequest.Example,
                    options,
                    progress,
                    ct).ConfigureAwait(false);
                var pending = new List<MomentMarkerInput>();
                // Matches carry media time and the media they came from. They are grouped by media
                // ref, and each group is projected through every clip of that media, so one match
                // yields several markers when the media is placed more than once.
                foreach (var group in result.Matches.GroupBy(m => m.MediaRef, StringComparer.Ordinal))
                {
                    var moments = group.Select(m => new DetectedMoment(
                        m.StartSeconds,
                        m.EndSeconds,
                        m.PeakSeconds,
                        m.Score,
                        MomentKind.VisualSimilarity,
                        "visual_match",
                        TrackIndex: null,
                        m.Label)).ToList();
                    pending.AddRange(MapMediaMomentsToTimelineInputs(
                        targetTimeline,
                        group.Key,
                        "visual_match",
                        moments));
                }

                // Each group's list was sorted on its own, so the merged list is sorted again by
                // timeline frame.
                pending.Sort((a, b) => a.Frame.CompareTo(b.Frame));
                var fallback = string.Equals(result.Backend, "perceptual_hash_fallback", StringComparison.OrdinalIgnoreCase);
                return new TimelineRunOutcome(
                    true,
                    pending.Count,
                    result.FromCache,
                    fallback,
                    pending.Count == 0
                        ? $"No similar frames found on {targetTimeline.Name}{(result.FromCache ? " (cached)" : "")}."
                        : FormatCompletedStatus(action, pending.Count, result.FromCache, fallback))
                {
                    PendingInputs = pending
                };
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>
    /// Treats a missing PendingInputs as empty, so callers never handle null.
    /// </summary>
    internal static IReadOnlyList<MomentMarkerInput> TakePendingInputs(TimelineRunOutcome outcome) =>
        outcome.PendingInputs ?? Array.Empty<MomentMarkerInput>();

    /// <summary>
    /// What the playhead points at: media ref, display name, file path, time inside the source in
    /// seconds, and the timeline frame used for the preview caption.
    /// </summary>
    private sealed record PlayheadReference(
        string MediaRef,
        string MediaName,
        string MediaPath,
        double SourceSeconds,
        int PlayheadFrame);

    /// <summary>The video clip under the playhead (preferring the topmost track), resolving its source time.</summary>
    private static PlayheadReference? ResolvePlayheadReference(ProjectSession session, int playheadFrame)
    {
        // Negative playhead frames are clamped to 0. The resolved list is walked from its end, so
        // later entries win. The first video or image clip whose file exists is used; otherwise
        // the result is null.
        var resolved = TimelineFrameResolver.Resolve(session.ActiveTimeline, Math.Max(0, playheadFrame), session.Resolver);
        for (var i = resolved.Count - 1; i >= 0; i--)
        {
            var clip = resolved[i];
            if (clip.MediaType is not (ClipType.video or ClipType.image))
                continue;
            if (string.IsNullOrWhiteSpace(clip.MediaPath) || !File.Exists(clip.MediaPath))
                continue;
            var entry = session.Resolver.Entry(clip.MediaRef);
            // The display name falls back to the raw media ref when the entry or its name is
            // blank.
            var name = string.IsNullOrWhiteSpace(entry?.Name) ? clip.MediaRef : entry!.Name;
            return new PlayheadReference(
                clip.MediaRef,
                name,
                clip.MediaPath,
                Math.Max(0, clip.SourceSeconds),
                Math.Max(0, playheadFrame));
        }
        return null;
    }

    /// <summary>
    /// Builds the list of distinct, existing video files used on non-audio tracks. Each media ref
    /// is considered once, at its first clip, and a ref skipped for a missing entry or file is not
    /// tried again. Image clips are left out here, although the playhead reference accepts them.
    /// </summary>
    private static IReadOnlyList<VisualSearchAsset> CollectTimelineVisualAssets(
        ProjectSession session,
        Timeline timeline)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var assets = new List<VisualSearchAsset>();
        foreach (var track in timeline.Tracks)
        {
            if (track.Type == Dalrenor.Core.Models.ClipType.audio)
                continue;
            foreach (var clip in track.Clips)
            {
                if (clip.MediaType != ClipType.video)
                    continue;
                if (string.IsNullOrWhiteSpace(clip.MediaRef) || !seen.Add(clip.MediaRef))
                    continue;
                var media = session.Resolver.Entry(clip.MediaRef);
                if (media is null)
                    continue;
                var path = session.Resolver.ResolvePath(media);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    continue;
                // The label falls back to the media id when the name is blank.
                var label = string.IsNullOrWhiteSpace(media.Name) ? media.Id : media.Name;
                assets.Add(new VisualSearchAsset(media.Id, label, media.Type, path, media.Duration));
            }
        }
        return assets;
    }

    /// <summary>
    /// Projects moments measured in one media file's time onto every clip that uses that media,
    /// skipping clips of zero or negative length. The result is sorted by frame. With two clips of
    /// the same media, one moment can give two markers.
    /// </summary>
    public static List<MomentMarkerInput> MapMediaMomentsToTimelineInputs(
        Timeline timeline,
        string mediaRef,
        string wireKind,
        IReadOnlyList<DetectedMoment> moments)
    {
        var fps = timeline.Rate.FramesPerSecond;
        var color = MarkerKinds.DefaultColorFor(wireKind);
        var inputs = new List<MomentMarkerInput>();

        foreach (var track in timeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                if (!string.Equals(clip.MediaRef, mediaRef, StringComparison.Ordinal))
                    continue;
                if (clip.DurationFrames <= 0)
                    continue;

                foreach (var moment in moments)
                {
                    // Cuts are anchored at their peak and all other kinds at their start. If the
                    // clip yields no timeline frame for that time, the peak is tried; if that also
                    // fails, the moment is skipped for this clip.
                    var sourceSeconds = moment.Kind == MomentKind.ShotCut ? moment.PeakSeconds : moment.StartSeconds;
                    var timelineFrame = clip.TimelineFrameFromSourceSeconds(sourceSeconds, fps)
                                        ?? clip.TimelineFrameFromSourceSeconds(moment.PeakSeconds, fps);
                    if (timelineFrame is null)
                        continue;

                    int? endFrame = null;
                    // An end frame is set only for spans longer than 0.05 s. If the end time
                    // cannot be mapped, the span is scaled by clip speed and capped at the clip's
                    // end frame: a 2 s span at 25 fps and speed 2 gives start + 25 frames. Speed
                    // is floored at 1e-4 so the division never hits zero, and an end not after the
                    // start is dropped.
                    if (moment.EndSeconds > moment.StartSeconds + 0.05)
                    {
                        var endTimeline = clip.TimelineFrameFromSourceSeconds(moment.EndSeconds, fps)
                                      ?? Math.Min(
                                          clip.EndFrame,
                                          timelineFrame.Value + (int)Math.Round(
                                              (moment.EndSeconds - moment.StartSeconds) * fps / Math.Max(clip.Speed, 1e-4)));
                        if (endTimeline > timelineFrame.Value)
                            endFrame = endTimeline;
                    }

                    // The frame is clamped to 0 or more and the score to 0–1.
                    inputs.Add(new MomentMarkerInput(
                        Math.Max(0, timelineFrame.Value),
                        FormatMarkerName(moment),
                        color,
                        FormatMarkerNote(moment),
                        Math.Clamp(moment.Score, 0, 1),
                        endFrame));
                }
            }
        }

        inputs.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return inputs;
    }

    /// <summary>
    /// Converts moments already in timeline seconds straight to frames, rounding halves away from
    /// zero. A cut peaking at 3.02 s at 25 fps is frame 75.5, which becomes 76. Negative results
    /// clamp to 0.
    /// </summary>
    public static List<MomentMarkerInput> MapTimelineSecondsToInputs(
        double fps,
        string wireKind,
        IReadOnlyList<DetectedMoment> moments)
    {
        var color = MarkerKinds.DefaultColorFor(wireKind);
        var inputs = new List<MomentMarkerInput>(moments.Count);
        foreach (var moment in moments)
        {
            var sourceSeconds = moment.Kind == MomentKind.ShotCut ? moment.PeakSeconds : moment.StartSeconds;
            var frame = Math.Max(0, (int)Math.Round(sourceSeconds * fps, MidpointRounding.AwayFromZero));
            int? end = null;
            // Same 0.05 s threshold as the media mapping. An end that rounds onto or before the
            // start frame is dropped, leaving a point marker.
            if (moment.EndSeconds > moment.StartSeconds + 0.05)
            {
                var e = Math.Max(0, (int)Math.Round(moment.EndSeconds * fps, MidpointRounding.AwayFromZero));
                if (e > frame) end = e;
            }

            inputs.Add(new MomentMarkerInput(
                frame,
                FormatMarkerName(moment),
                color,
                FormatMarkerNote(moment),
                Math.Clamp(moment.Score, 0, 1),
                end));
        }

        // Sorted so markers reach the edit in timeline order, whatever order the detector used.
        inputs.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return inputs;
    }

    /// <summary>
    /// Audio moments are named by their one-based track, so TrackIndex 0 gives "A1", or by the
    /// shared text helper when there is no track. Other kinds use a trimmed label when there is
    /// one, else a kind default; a cut whose sub-kind is a fade is named Fade / Dissolve.
    /// </summary>
    private static string FormatMarkerName(DetectedMoment moment)
    {
        if (moment.Kind == MomentKind.Audio)
        {
            var track = moment.TrackIndex is { } ti ? $"A{ti + 1}" : null;
            return Dalrenor.Core.Ui.MarkerCardText.AudioMomentName(track);
        }
        if (!string.IsNullOrWhiteSpace(moment.Label))
            return moment.Label!.Trim();
        return moment.Kind switch
        {
            MomentKind.ShotCut => MomentSubKinds.IsFade(moment.SubKind) ? "Fade / Dissolve" : "Shot cut",
            MomentKind.VisualSimilarity => "Visual match",
            _ => "Detected moment",
        };
    }

    /// <summary>
    /// Builds a note from up to two parts joined with a middle dot. The first is "Transition" for
    /// fade cuts or the one-based audio track; the second is the span, with one decimal, when it is
    /// at least 0.1 s. A 1.04 s fade gives "Transition · 1.0 s"; with no parts the note is null.
    /// </summary>
    private static string? FormatMarkerNote(DetectedMoment moment)
    {
        var parts = new List<string>();
        if (moment.Kind == MomentKind.ShotCut && MomentSubKinds.IsFade(moment.SubKind))
            parts.Add("Transition");
        else if (moment.Kind == MomentKind.Audio && moment.TrackIndex is { } ti)
            parts.Add($"Audio track {ti + 1}");
        var span = moment.EndSeconds - moment.StartSeconds;
        if (span >= 0.1)
            parts.Add($"{span:0.0} s");
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Maps the combo index to its mode tag. An index out of range, such as -1 with nothing
    /// selected, counts as playhead.
    /// </summary>
    private static string FindSimilarReference(int selectedIndex, IReadOnlyList<string> modeTags) =>
        selectedIndex < 0 || selectedIndex >= modeTags.Count ? "playhead" : modeTags[selectedIndex];

    /// <summary>Shows the Find similar frames dialog; returns the request or null if cancelled.</summary>
    public static async Task<FindSimilarRequest?> ShowFindSimilarFramesDialogAsync(
        XamlRoot? xamlRoot,
        ProjectSession? session,
        int playheadFrame,
        MediaEntryItem? targetItem,
        string? targetPath,
        Func<nint> getWindowHandle)
    {
        // Without a XamlRoot there is nowhere to show the dialog, so it returns null as if
        // cancelled. Past this check a session must be supplied.
        if (xamlRoot is null) return null;

        var timeline = session!.ActiveTimeline;
        var playheadRef = ResolvePlayheadReference(session, playheadFrame);
        // The playhead time seeds the Time field only when the playhead clip is the same media as
        // the target item; otherwise the field starts at 0.
        var playheadSeconds = playheadRef is not null
                              && targetItem is not null
                              && string.Equals(playheadRef.MediaRef, targetItem.Id, StringComparison.Ordinal)
            ? playheadRef.SourceSeconds
            : 0;
        // The timestamp mode exists only for a target item with a path; timeline runs pass
        // neither.
        var canUseTimestamp = targetItem is not null && !string.IsNullOrWhiteSpace(targetPath);

        var modeCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12,
        };
        AutomationProperties.SetName(modeCombo, "Reference frame source");
        ToolTipService.SetToolTip(modeCombo, "Choose which frame to match across the media");
        // modeTags runs in parallel with the combo items, so a selected index maps to a tag.
        // Playhead is always first and image always last.
        var modeTags = new List<string>();

        modeCombo.Items.Add("Frame at the playhead");
        modeTags.Add("playhead");

        if (canUseTimestamp)
        {
            modeCombo.Items.Add("Frame at a time in " + targetItem!.Name);
            modeTags.Add("timestamp");
        }

        modeCombo.Items.Add("Reference image file…");
        modeTags.Add("image");

        // The initial mode is playhead when a usable clip is under it, else the timestamp mode at
        // index 1 when it is offered, else the last entry. With no playhead clip and no target,
        // the tags are playhead and image, so index 1, image, is chosen.
        modeCombo.SelectedIndex = playheadRef is not null ? 0 : (canUseTimestamp ? 1 : modeTags.Count - 1);

        // The upper bound is the target's duration, or 3600 s without a target, but never below 1.
        // The default and the starting value are the seeded time clamped into that range.
        var timeField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = "s",
                Minimum = 0,
                Maximum = Math.Max(1, targetItem?.DurationSeconds ?? 3600),
                Step = 0.5,
                UnitsPerPixel = 0.1,
                Default = Math.Clamp(playheadSeconds, 0, Math.Max(1, targetItem?.DurationSeconds ?? 3600)),
            },
            Value = Math.Clamp(playheadSeconds, 0, Math.Max(1, targetItem?.DurationSeconds ?? 3600)),
        };
        AutomationProperties.SetName(timeField, "Reference timestamp in seconds");
        ToolTipService.SetToolTip(timeField, "Time in this clip to sample the reference frame");
        var timeRow = new EditorRow
        {
            Label = "Time",
            LabelHelp = "Seconds from the start of the clip to use as the example frame.",
            RowContent = timeField,
            CanReset = timeField.DiffersFromDefault,
        };
        // CanReset is refreshed by the ValueChanged handler attached further down.
        timeRow.ResetRequested += (_, _) => timeField.ResetToDefault();

        // Set by the browse button and read by the layout, preview and result code.
        var pickedImagePath = (string?)null;
        var imagePathText = new TextBlock
        {
            Text = "No image chosen",
            FontSize = 12,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var browseBtn = new Button
        {
            Content = "Choose image…",
            FontSize = 11,
            Padding = AppTheme.Padding.Control,
        };
        AutomationProperties.SetName(browseBtn, "Choose reference image file");
        ToolTipService.SetToolTip(browseBtn, "Select a PNG, JPG, or WebP frame image to match");

        var imagePickerRow = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Grid.SetColumn(imagePathText, 0);
        Grid.SetColumn(browseBtn, 1);
        imagePickerRow.Children.Add(imagePathText);
        imagePickerRow.Children.Add(browseBtn);
        var imageRow = new EditorRow
        {
            Label = "Image",
            LabelHelp = "Pick an example still image to find visually similar moments.",
            RowContent = imagePickerRow,
        };

        // Range 25–99 %. Reset restores the default, which in turn means no explicit MinScore is
        // sent.
        var minMatchField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = "%",
                Minimum = 25,
                Maximum = 99,
                Step = 1,
                UnitsPerPixel = 0.5,
                Default = DefaultSimilarityPercent
            },
            Value = DefaultSimilarityPercent
        };
        AutomationProperties.SetName(minMatchField, "Minimum visual match percentage");
        ToolTipService.SetToolTip(minMatchField, "Higher values require closer visual matches. Reset uses the automatic default.");
        var minMatchRow = new EditorRow
        {
            Label = "Min match",
            LabelHelp = "Minimum similarity score for returned matches. Leave at default for automatic tuning.",
            RowContent = minMatchField,
            CanReset = minMatchField.DiffersFromDefault,
        };
        minMatchField.ValueChanged += (_, _) => minMatchRow.CanReset = minMatchField.DiffersFromDefault;
        minMatchRow.ResetRequested += (_, _) => minMatchField.ResetToDefault();

        var referenceRow = new EditorRow
        {
            Label = "Reference",
            LabelHelp = "Where to sample the example frame to match.",
            RowContent = modeCombo,
        };

        // Preview of what the chosen reference frame looks like.
        var previewImage = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var previewStatus = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = AppTheme.Padding.Md,
        };
        var previewRing = new ProgressRing
        {
            Width = 20,
            Height = 20,
            IsActive = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A 192×108 box. Image, status text and ring share the same cell, so their visibility and
        // activity decide which one shows.
        var previewFrame = new Grid
        {
            Width = 192,
            Height = 108,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = AppTheme.Background.BaseBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Children = { previewImage, previewStatus, previewRing },
        };
        AutomationProperties.SetName(previewFrame, "Reference frame preview");
        var previewCaption = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };
        var previewColumn = new StackPanel
        {
            Spacing = 4,
            Children = { previewFrame, previewCaption },
        };
        var previewRow = new Grid
        {
            ColumnSpacing = 8,
            Padding = AppTheme.Padding.VXs,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(90) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        // The preview goes in the second column; the first, fixed at 90 px, stays empty.
        Grid.SetColumn(previewColumn, 1);
        previewRow.Children.Add(previewColumn);

        var hintText = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        // Null until the dialog is created; UpdateCompactModeLayout checks it before toggling the
        // primary button.
        ContentDialog? dialog = null;

        // Every preview request and every ClearPreview bumps previewGeneration. An async load
        // shows its result only if the number is unchanged when it completes, so a slow decode
        // cannot overwrite a newer choice. previewCts cancels pending decodes when the dialog
        // closes.
        var previewGeneration = 0;
        CancellationTokenSource? previewCts = null;

        void ShowPreviewMessage(string message)
        {
            previewRow.Visibility = Visibility.Visible;
            previewImage.Source = null;
            previewRing.IsActive = false;
            previewStatus.Text = message;
            previewStatus.Visibility = Visibility.Visible;
        }

        void ClearPreview()
        {
            // Bumping the generation here also voids any load still in flight.
            previewGeneration++;
            previewRow.Visibility = Visibility.Collapsed;
            previewImage.Source = null;
            previewRing.IsActive = false;
            previewCaption.Text = "";
        }

        // Decodes the frame through ffmpeg on the thread pool and resumes on the UI thread to
        // build the bitmap, keeping the ring active meanwhile.
        async Task ShowMediaFramePreviewAsync(string path, double seconds, string caption)
        {
            var generation = ++previewGeneration;
            previewRow.Visibility = Visibility.Visible;
            previewCaption.Text = caption;
            previewImage.Source = null;
            previewStatus.Visibility = Visibility.Collapsed;
            previewRing.IsActive = true;
            try
            {
                using var frame = await Task.Run(
                        () => new FfmpegFrameSource().GetPreviewFrameAsync(
                            path, seconds, ReferencePreviewMaxDimension, previewCts!.Token),
                        previewCts!.Token)
                    .ConfigureAwait(true);
                if (generation != previewGeneration) return;
                // Four bytes per pixel for premultiplied BGRA, the layout WriteableBitmap uses.
                // The copy is bounded by the smaller of the bytes converted and the buffer's
                // capacity.
                var pixels = new byte[frame.Width * frame.Height * 4];
                var written = Dalrenor.Media.Text.CaptionPreview.ToPremultipliedBgra(frame, pixels);
                var bitmap = new WriteableBitmap(frame.Width, frame.Height);
                using (var stream = bitmap.PixelBuffer.AsStream())
                    stream.Write(pixels, 0, Math.Min(written, (int)bitmap.PixelBuffer.Capacity));
                // Invalidate makes the bitmap show the pixels just written.
                bitmap.Invalidate();
                previewImage.Source = bitmap;
                previewRing.IsActive = false;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Failures of a superseded request are ignored; only the current request shows the
                // error text.
                if (generation != previewGeneration)
                    return;
                ShowPreviewMessage("This frame could not be read.");
            }
        }

        async Task ShowImagePreviewAsync(string path)
        {
            var generation = ++previewGeneration;
            previewRow.Visibility = Visibility.Visible;
            previewCaption.Text = Path.GetFileName(path);
            previewStatus.Visibility = Visibility.Collapsed;
            previewRing.IsActive = true;
            try
            {
                // Still images are decoded by the platform at the preview width; the ring stays
                // active until the bitmap is set.
                var bitmap = new BitmapImage { DecodePixelWidth = ReferencePreviewMaxDimension };
                using var stream = File.OpenRead(path).AsRandomAccessStream();
                await bitmap.SetSourceAsync(stream);
                if (generation != previewGeneration) return;
                previewImage.Source = bitmap;
                previewRing.IsActive = false;
            }
            catch (Exception)
            {
                if (generation != previewGeneration)
                    return;
                ShowPreviewMessage("This image could not be read.");
            }
        }

        // Chooses the preview for the selected mode. A mode whose source is missing, such as
        // playhead with no clip or image with no file yet, clears the preview instead.
        async Task RefreshPreviewAsync()
        {
            switch (FindSimilarReference(modeCombo.SelectedIndex, modeTags))
            {
                case "playhead" when playheadRef is not null:
                    // The caption shows the media name and the playhead's timecode at the
                    // timeline's rate and drop-frame setting.
                    await ShowMediaFramePreviewAsync(
                        playheadRef.MediaPath,
                        playheadRef.SourceSeconds,
                        playheadRef.MediaName + " · " + TimelineGeometry.FormatTimecodeFull(
                            playheadRef.PlayheadFrame, timeline.Fps, timeline.UsesDropFrame));
                    break;
                case "timestamp" when canUseTimestamp && File.Exists(targetPath!):
                    await ShowMediaFramePreviewAsync(
                        targetPath!,
                        Math.Max(0, timeField.Value),
                        $"{targetItem!.Name} · {timeField.Value:0.0} s");
                    break;
                case "image" when !string.IsNullOrWhiteSpace(pickedImagePath) && File.Exists(pickedImagePath):
                    await ShowImagePreviewAsync(pickedImagePath!);
                    break;
                default:
                    ClearPreview();
                    break;
            }
        }

        // Runs on every mode change and image pick. It shows only the rows the mode needs, enables
        // Find matches only when the mode's source exists, and swaps the hint between the normal
        // note and what is missing. It then refreshes the preview without awaiting it.
        void UpdateCompactModeLayout()
        {
            var tag = FindSimilarReference(modeCombo.SelectedIndex, modeTags);
            timeRow.Visibility = tag == "timestamp"
                ? Visibility.Visible
                : Visibility.Collapsed;
            imageRow.Visibility = tag == "image" ? Visibility.Visible : Visibility.Collapsed;
            // Timestamp validity checks only the file; the Time value itself is already bounded by
            // the field.
            var ok = tag switch
            {
                "playhead" => playheadRef is not null,
                "timestamp" =>
                    !string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath!),
                "image" =>
                    !string.IsNullOrWhiteSpace(pickedImagePath) && File.Exists(pickedImagePath),
                _ => false,
            };
            if (dialog is not null) dialog.IsPrimaryButtonEnabled = ok;
            hintText.Text = ok
                ? "Adds a scored marker at each match on the active timeline. Nothing is cut."
                : tag switch
                {
                    "playhead" =>
                        "Move the playhead over a video clip, or choose another reference.",
                    "image" =>
                        "Choose an image to match against the video.",
                    _ => "This media cannot be read. Relink it, or choose another reference.",
                };
            hintText.Foreground = ok ? AppTheme.Text.TertiaryBrush : AppTheme.Text.SecondaryBrush;
            _ = RefreshPreviewAsync();
        }

        // Sampling the preview decodes a frame through ffmpeg, so while dragging the time
        // field we debounce rather than decode on every value change.
        DispatcherQueue? dispatcher = null;
        DispatcherQueueTimer? timeDebounce = null;
        timeField.ValueChanged += (_, _) =>
        {
            timeRow.CanReset = timeField.DiffersFromDefault;
            // dispatcher is assigned just before the dialog opens, so value changes before that
            // start no timer.
            if (dispatcher is null) return;
            // The timer is created once and reused. The handler is removed before being added, so
            // it is attached at most once, and each change starts the one-shot timer again.
            timeDebounce ??= dispatcher.CreateTimer();
            timeDebounce.Interval = ReferencePreviewDebounce;
            timeDebounce.IsRepeating = false;
            timeDebounce.Tick -= OnTimeDebounceTick;
            timeDebounce.Tick += OnTimeDebounceTick;
            timeDebounce.Start();
        };

        void OnTimeDebounceTick(DispatcherQueueTimer sender, object? args)
        {
            // The preview is refreshed only if the timestamp mode is still selected when the timer
            // fires.
            if (FindSimilarReference(modeCombo.SelectedIndex, modeTags) == "timestamp")
                _ = RefreshPreviewAsync();
        }

        modeCombo.SelectionChanged += (_, _) => UpdateCompactModeLayout();

        // Picks a still image with a file picker parented to the main window. Any failure,
        // including a missing window, is swallowed and leaves the previous choice in place.
        browseBtn.Click += async (_, _) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                    FileTypeFilter = { ".png", ".jpg", ".jpeg", ".webp", ".bmp" },
                };
                WinRT.Interop.InitializeWithWindow.Initialize(picker, getWindowHandle());
                var file = await picker.PickSingleFileAsync();
                if (file is not null)
                {
                    pickedImagePath = file.Path;
                    imagePathText.Text = Path.GetFileName(file.Path);
                    imagePathText.Foreground = AppTheme.Text.PrimaryBrush;
                    ToolTipService.SetToolTip(imagePathText, file.Path);
                    UpdateCompactModeLayout();
                }
            }
            catch { }
        };

        // Row order is reference, time, image, preview, a divider, min match, then the hint; the
        // time and image rows are hidden per mode.
        var panel = new StackPanel
        {
            Spacing = 2,
            MinWidth = 360,
        };
        panel.Children.Add(referenceRow);
        panel.Children.Add(timeRow);
        panel.Children.Add(imageRow);
        panel.Children.Add(previewRow);
        var modeSeparator = new Border
        {
            Height = 1,
            Background = AppTheme.Border.DividerBrush,
            Margin = AppTheme.Padding.VXs,
        };
        panel.Children.Add(modeSeparator);
        panel.Children.Add(minMatchRow);
        panel.Children.Add(hintText);

        dialog = AppDialog.Create(xamlRoot);
        dialog.Title = targetItem is not null
            ? "Find similar frames · " + targetItem.Name
            : "Find similar frames";
        dialog.Content = panel;
        dialog.PrimaryButtonText = "Find matches";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;

        // Created before the first preview request, because the decode closures read it.
        previewCts = new CancellationTokenSource();
        try
        {
            // The layout is applied once before showing, so the right rows, button state and first
            // preview appear.
            dispatcher = DispatcherQueue.GetForCurrentThread();
            UpdateCompactModeLayout();
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return null;

            var selectedIndex = modeCombo.SelectedIndex;
            double? minScore = null;
            // Only a value moved off the default is sent, divided by 100 and clamped; 80 % becomes
            // 0.8.
            if (minMatchField.DiffersFromDefault)
                minScore = Math.Clamp(minMatchField.Value / 100.0, 0.0, 1.0);
            // Builds the request for the chosen mode; if the mode's guard fails, the result is
            // null, the same as cancelling.
            return FindSimilarReference(selectedIndex, modeTags) switch
            {
                "playhead" when playheadRef is not null =>
                    new FindSimilarRequest(
                        VisualSimilarityExample.FromMediaTimestamp(playheadRef.MediaPath, playheadRef.SourceSeconds),
                        minScore,
                        "playhead (" + playheadRef.MediaName + ")"),
                "timestamp" when !string.IsNullOrWhiteSpace(targetPath) =>
                    new FindSimilarRequest(
                        VisualSimilarityExample.FromMediaTimestamp(targetPath!, Math.Max(0, timeField.Value)),
                        minScore,
                        $"{timeField.Value:0.0} s"),
                "image" when !string.IsNullOrWhiteSpace(pickedImagePath) =>
                    new FindSimilarRequest(
                        VisualSimilarityExample.FromImagePath(pickedImagePath!),
                        minScore,
                        Path.GetFileName(pickedImagePath!)),
                _ => null,
            };
        }
        finally
        {
            // Runs however the dialog closes: stops the debounce timer and cancels any pending
            // ffmpeg preview decode before disposing its source.
            timeDebounce?.Stop();
            previewCts.Cancel();
            previewCts.Dispose();
        }
    }

    /// <summary>Shows a summary dialog with confirm-to-add when media is not on the timeline.</summary>
    public static async Task<bool> ShowUnplacedMomentsSummaryAsync(
        XamlRoot? xamlRoot,
        string mediaName,
        MomentActionKind action,
        MediaRunOutcome outcome,
        int fps,
        bool dropFrame)
    {
        // Returns true only when the user picks the primary button; without a XamlRoot it returns
        // false and shows nothing. Adding the clip and marking it is left to the caller.
        if (xamlRoot is null) return false;

        var summary = new TextBlock
        {
            Text = $"Found {outcome.Moments.Count} {CountNoun(action, outcome.Moments.Count)} in {mediaName}" +
                   $"{(outcome.FromCache ? " (from the cache)" : "")}. " +
                   "It is not on the active timeline, so nothing was marked yet.",
            FontSize = 12,
            Foreground = AppTheme.Text.SecondaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        // Keeps the eight highest-scoring moments and lists them by start time; with 12 moments
        // the 8 strongest appear, and the footer says so.
        var shown = outcome.Moments
            .OrderByDescending(m => m.Score)
            .Take(8)
            .OrderBy(m => m.StartSeconds)
            .ToList();
        var semanticBrush = MarkerPalette.SemanticBrushForKind(WireKindFor(action));
        // Four columns: marker glyph, timecode, name (taking the remaining width) and confidence.
        // Row 0 holds the headers, with the glyph column left blank.
        var table = new Grid { ColumnSpacing = 8 };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void AddCell(FrameworkElement cell, int row, int column)
        {
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            table.Children.Add(cell);
        }

        TextBlock Header(string text, TextAlignment alignment = TextAlignment.Left) => new()
        {
            Text = text,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextAlignment = alignment,
            Margin = AppTheme.Padding.VXs,
        };

        AddCell(Header("Time"), 0, 1);
        AddCell(Header("Moment"), 0, 2);
        AddCell(Header("Confidence", TextAlignment.Right), 0, 3);

        for (var i = 0; i < shown.Count; i++)
        {
            var moment = shown[i];
            var row = i + 1;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A hairline above every row except the header, full width.
            var divider = new Border
            {
                BorderBrush = AppTheme.Border.DividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                IsHitTestVisible = false,
            };
            // The divider spans all columns and is added before the row's cells, so they draw
            // above it; it ignores hit-testing.
            Grid.SetColumnSpan(divider, 4);
            AddCell(divider, row, 0);

            // The start time is rounded to a frame with the default midpoint rule at the caller's
            // fps, e.g. 1.5 s at 24 fps is frame 36, then shown as full timecode.
            var timelineFrame = Math.Max(0, (int)Math.Round(moment.StartSeconds * fps));
            var glyph = MarkerPalette.BuildGlyph(semanticBrush, 10);
            glyph.Margin = AppTheme.Padding.VXs;
            AddCell(glyph, row, 0);
            AddCell(new TextBlock
            {
                Text = TimelineGeometry.FormatTimecodeFull(timelineFrame, fps, dropFrame),
                FontFamily = AppTheme.FontFamily.Mono,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = AppTheme.Padding.VXs,
            }, row, 1);
            AddCell(new TextBlock
            {
                Text = FormatMarkerName(moment),
                FontSize = 12,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = AppTheme.Padding.VXs,
            }, row, 2);
            // The confidence cell is added only when the palette returns a score text for the
            // value.
            if (MarkerPalette.BuildScoreText(moment.Score) is { } score)
            {
                score.Margin = AppTheme.Padding.VXs;
                AddCell(score, row, 3);
            }
        }

        var tableCard = new Border
        {
            Background = AppTheme.Background.SurfaceBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.SmMdXxs,
            Child = table,
        };
        AutomationProperties.SetName(tableCard, $"{outcome.Moments.Count} {CountNoun(action, outcome.Moments.Count)} found");

        var panel = new StackPanel { Spacing = 10, MinWidth = 360 };
        panel.Children.Add(summary);
        panel.Children.Add(tableCard);
        // When more moments were found than shown, the footer explains the cut-off and how to mark
        // them all.
        panel.Children.Add(new TextBlock
        {
            Text = outcome.Moments.Count > shown.Count
                ? $"The {shown.Count} strongest of {outcome.Moments.Count}, in timeline order. Add the clip to mark all {outcome.Moments.Count}."
                : "Add the clip to the timeline to mark them.",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Moments detected";
        dialog.Content = panel;
        dialog.PrimaryButtonText = "Add to timeline & mark";
        dialog.CloseButtonText = "Close";
        dialog.DefaultButton = ContentDialogButton.Primary;
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }
}
