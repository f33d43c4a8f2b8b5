/*
 * Hosts the editor's speech tools (Mark Silence and Remove Silence) and a music entry point, and
 * swaps between their two panes. Two unit fields set the pause and padding values, which become
 * the silence options for both tools. Mark Silence scans timeline media on a worker thread and
 * replaces the session's "Silence" markers, while Remove Silence runs the editor tool and
 * summarises its text result. A shared generation counter lets Stop, unload or a newer run make a
 * pending continuation do nothing. A delayed busy overlay with an optional Stop action covers
 * longer runs, and events let the host react to session changes, status text, import and music
 * requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;
using Dalrenor.Media.Audio;

namespace Dalrenor.App.Controls.MediaPanel
{
    /// <summary>
    /// Editor Audio content — speech / silence tools and music generator.
    /// </summary>
    public sealed partial class AudioTabControl : UserControl, IEditorPanelSurface
    {
        /// <summary>
        /// Values are in milliseconds from 0 to 10,000 in steps of 10; CurrentSilenceOptions
        /// divides by 1000, so the default 500 becomes a 0.5 s minimum pause.
        /// </summary>
        private static readonly UnitFieldSpec MinimumPauseSpec = new()
        {
            Unit = "ms",
            Minimum = 0,
            Maximum = 10_000,
            Step = 10,
            UnitsPerPixel = 10,
            Default = 500
        };

        /// <summary>
        /// Padding ranges from 0 to 5,000 ms; the default 150 reaches the detector as 0.15 s.
        /// </summary>
        private static readonly UnitFieldSpec SpeechPaddingSpec = new()
        {
            Unit = "ms",
            Minimum = 0,
            Maximum = 5_000,
            Step = 10,
            UnitsPerPixel = 10,
            Default = 150
        };

        /// <summary>
        /// How long scans / removals must run before the panel-wide busy veil appears. The
        /// set-status rule: a sub-200 ms operation never flashes busy chrome at the owner.
        /// </summary>
        private const int PanelBusyDelayMs = 200;

        /// <summary>
        /// Both fields are assigned in InitializeSilenceSettings, which the constructor calls, and
        /// are read each time CurrentSilenceOptions builds options.
        /// </summary>
        private UnitNumberField _minimumPauseField;
        private UnitNumberField _speechPaddingField;
        /// <summary>
        /// Created lazily by BeginAudioBusy and then reused as a single-shot timer; OnUnloaded
        /// stops it, detaches its handler and drops it.
        /// </summary>
        private DispatcherQueueTimer? _audioBusyDelay;
        /// <summary>
        /// Action that the Stop button invokes; it is null while nothing is running and is cleared
        /// by EndAudioBusy.
        /// </summary>
        private Action? _audioBusyCancel;
        /// <summary>
        /// Each operation increments this and keeps its own copy; Stop and unload also increment
        /// it. For example, a scan starts at 3 and Stop raises the counter to 4, so when the scan
        /// returns 3 != 4 and no markers are written.
        /// </summary>
        private int _audioBusyGeneration;

        /// <summary>
        /// Always false, because this panel has no drag or scrub gesture in progress.
        /// </summary>
        public bool IsLiveGestureActive => false;

        public event EventHandler? SessionMutated;

        public event EventHandler<string>? StatusReported;

        /// <summary>Request the Import surface without this panel owning app persistence.</summary>
        public event EventHandler? ImportMediaRequested;

        /// <summary>Open music generation without this panel constructing generation services.</summary>
        public event EventHandler? GenerateMusicRequested;

        public AudioTabControl()
        {
            // InitializeComponent must run before InitializeSilenceSettings, which adds rows to
            // the XAML-created SilenceSettingsHost.
            this.InitializeComponent();
            this.InitializeSilenceSettings();
            this.Unloaded += this.OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Invalidate a scan/remove that is still running so its continuation is a no-op.
            this._audioBusyGeneration++;
            // Once the generation is bumped, the running operation's finally block skips
            // EndAudioBusy, so the busy state is torn down here instead. This stops the timer from
            // showing the overlay on an unloaded control.
            this._audioBusyCancel = null;
            if (this._audioBusyDelay != null)
            {
                this._audioBusyDelay.Stop();
                this._audioBusyDelay.Tick -= this.OnAudioBusyDelayTick;
                this._audioBusyDelay = null;
            }

            if (this.AudioBusyOverlay != null)
            {
                // This hides the overlay directly, because no EndAudioBusy call will follow for
                // the invalidated operation.
                this.AudioBusyOverlay.Visibility = Visibility.Collapsed;
            }
            if (this.AudioBusyRing != null)
            {
                this.AudioBusyRing.IsActive = false;
            }
        }

        public void BindSession(ProjectSession? session)
        {
            // The session argument is not used; RefreshAudioEmpty reads AppSession.Current.Session
            // itself.
            this.RefreshAudioEmpty();
        }

        public void RefreshFromSession()
        {
            this.RefreshAudioEmpty();
        }

        public void SetPlayheadFrame(int frame)
        {
            // Audio tools are not playhead-driven.
        }

        public void FlushPendingEdits()
        {
            // Silence detection and options are applied immediately; nothing buffered.
        }

        private void AudioSubTab_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a FrameworkElement, or a Tag that is not a string, is ignored.
            // Any tag other than "Music" selects the speech pane.
            if (sender is not FrameworkElement fe || fe.Tag is not string key) return;
            var speech = key != "Music";
            this.AudioSpeechBtn.IsChecked = speech;
            this.AudioMusicBtn.IsChecked = !speech;
            this.AudioSpeechPane.Visibility = speech ? Visibility.Visible : Visibility.Collapsed;
            this.AudioMusicPane.Visibility = speech ? Visibility.Collapsed : Visibility.Visible;
        }

        private void InitializeSilenceSettings()
        {
            // Each field starts at its spec default, so each row's reset button starts disabled.
            this._minimumPauseField = new UnitNumberField
            {
                Spec = MinimumPauseSpec,
                Value = MinimumPauseSpec.Default
            };
            this._speechPaddingField = new UnitNumberField
            {
                Spec = SpeechPaddingSpec,
                Value = SpeechPaddingSpec.Default
            };

            this.SilenceSettingsHost.Children.Add(BindSilenceValueRow(
                "Pause",
                "Quiet runs shorter than this stay on the timeline.",
                this._minimumPauseField));
            this.SilenceSettingsHost.Children.Add(BindSilenceValueRow(
                "Padding",
                "Keep this much audio at both speech-facing edges of a detected pause.",
                this._speechPaddingField));
        }

        private static EditorRow BindSilenceValueRow(string label, string help, UnitNumberField field)
        {
            // CanReset is set now and recomputed on every ValueChanged; the row's reset request
            // restores the field's spec default.
            var row = new EditorRow
            {
                Label = label,
                LabelHelp = help,
                RowContent = field,
                CanReset = field.DiffersFromDefault
            };
            AutomationProperties.SetName(field, label);
            ToolTipService.SetToolTip(field, help);
            field.ValueChanged += (_, _) => row.CanReset = field.DiffersFromDefault;
            row.ResetRequested += (_, _) => field.ResetToDefault();
            return row;
        }

        private SilenceDetectionOptions CurrentSilenceOptions()
        {
            // Converts milliseconds to seconds, e.g. 500 ms becomes 0.5 and 150 ms becomes 0.15.
            return new SilenceDetectionOptions
            {
                MinimumPauseSeconds = this._minimumPauseField.Value / 1000d,
                SpeechPaddingSeconds = this._speechPaddingField.Value / 1000d
            };
        }

        private async void MarkSilence_Toggled(object sender, RoutedEventArgs e)
        {
            if (!this.MarkSilenceSwitch.IsOn)
            {
                // Switching off clears the markers by replacing the "Silence" set with an empty
                // array. SessionMutated and the status report still fire when no project is open.
                var session0 = AppSession.Current.Session;
                if (session0 != null)
                {
                    EditCommands.ReplaceMarkersNamed(
                        session0,
                        "Silence",
                        Array.Empty<int>(),
                        color: "gray");
                }

                this.SessionMutated?.Invoke(this, EventArgs.Empty);
                this.AudioSpeechStatus.Text = "Silence markers cleared";
                ReportStatus("Mark Silence off");
                return;
            }

            var session = AppSession.Current.Session;
            if (session == null)
            {
                this.AudioSpeechStatus.Text = "Open a project first.";
                ShowAudioError("No project", "Open a project first, then mark silence.");
                // The switch is turned back off so it does not appear on without a scan.
                this.MarkSilenceSwitch.IsOn = false;
                return;
            }

            // This run's generation number, which every later step compares with the field.
            var generation = ++this._audioBusyGeneration;
            this.AudioSpeechStatus.Text = "Scanning for silence…";
            ReportStatus("Mark Silence: scanning…");
            using var scanCts = new CancellationTokenSource();
            // The Stop action cancels the token that the scan checks, then bumps the generation so
            // the awaited result is dropped. It also hides the overlay and turns the switch off
            // without waiting for the worker to stop.
            BeginAudioBusy("Scanning for silence…", () =>
            {
                scanCts.Cancel();
                this._audioBusyGeneration++;
                EndAudioBusy();
                this.AudioSpeechStatus.Text = "Silence scan cancelled.";
                ReportStatus("Mark Silence cancelled");
                this.MarkSilenceSwitch.IsOn = false;
            });
            try
            {
                var options = CurrentSilenceOptions();
                // Task.Run keeps decoding off the UI thread. ConfigureAwait(true) resumes on the
                // UI thread, where controls and session markers are then changed.
                var summary = await Task
                    .Run(() => ScanSilenceSummary(session, options, scanCts.Token))
                    .ConfigureAwait(true);
                // This check must come before ReplaceMarkersNamed. Without it, a cancelled,
                // superseded or switched-off scan could still write markers.
                if (generation != this._audioBusyGeneration || !this.MarkSilenceSwitch.IsOn) return;

                EditCommands.ReplaceMarkersNamed(
                    session,
                    "Silence",
                    summary.MarkerFrames,
                    color: "gray");

                this.SessionMutated?.Invoke(this, EventArgs.Empty);
                if (summary.SectionCount == 0)
                {
                    this.AudioSpeechStatus.Text =
                        "No quiet sections found on timeline media (or no decodable audio). Remove Silence will report the same if nothing can be cut.";
                    ReportStatus("Mark Silence: none found");
                }
                else
                {
                    // Markers stop at 50 while sections keep counting, so 73 sections produce 50
                    // markers and the "(capped)" suffix.
                    var capped = summary.SectionCount > summary.MarkerFrames.Count;
                    var markerTail = capped
                        ? $" · {summary.MarkerFrames.Count} markers (capped)"
                        : $" · {summary.MarkerFrames.Count} markers";
                    this.AudioSpeechStatus.Text =
                        $"Found {summary.SectionCount} silence section(s) · ~{summary.TotalSeconds:0.0}s total " +
                        $"across {summary.TrackCount} track(s){markerTail}. Use Remove Silence to ripple-delete the primary track.";
                    ReportStatus($"Mark Silence: {summary.SectionCount} section(s)");
                }
            }
            catch (OperationCanceledException)
            {
                // A stale cancellation returns at once, because the Stop action has already
                // updated the status and the switch.
                if (generation != this._audioBusyGeneration) return;
                this.AudioSpeechStatus.Text = "Silence scan cancelled.";
                ReportStatus("Mark Silence cancelled");
                this.MarkSilenceSwitch.IsOn = false;
            }
            catch (Exception error)
            {
                if (generation != this._audioBusyGeneration) return;
                this.AudioSpeechStatus.Text = "Silence scan failed: " + error.Message;
                ReportStatus("Mark Silence failed");
                ShowAudioError("Silence scan failed", error.Message + " Confirm the clip has decodable audio, then try again.");
                this.MarkSilenceSwitch.IsOn = false;
            }
            finally
            {
                // Only the operation that is still current ends the busy state. Otherwise an old
                // run finishing late would hide the overlay of a newer run.
                if (generation == this._audioBusyGeneration)
                {
                    EndAudioBusy();
                }
            }
        }

        private async void RemoveSilence_Click(object sender, RoutedEventArgs e)
        {
            // The session is only checked here; RemoveSilenceForEditor receives just the options.
            if (AppSession.Current.Session == null)
            {
                this.AudioSpeechStatus.Text = "Open a project first.";
                ShowAudioError("No project", "Open a project first, then remove silence.");
                return;
            }

            var generation = ++this._audioBusyGeneration;
            this.AudioSpeechStatus.Text = "Removing silence…";
            ReportStatus("Remove Silence…");
            // No token reaches the tool, so Stop only detaches the UI and drops the result. The
            // removal itself may still finish, as the status text says.
            BeginAudioBusy("Removing silence…", () =>
            {
                this._audioBusyGeneration++;
                EndAudioBusy();
                this.AudioSpeechStatus.Text = "Remove Silence cancelled. Work already started may finish.";
                ReportStatus("Remove Silence cancelled");
            });
            try
            {
                var options = CurrentSilenceOptions();
                var result = await Task
                    .Run(() => ToolExecutor.RemoveSilenceForEditor(options))
                    .ConfigureAwait(true);
                if (generation != this._audioBusyGeneration) return;

                // The text of every content item is joined with newlines and used both for error
                // messages and for the JSON summary.
                var body = string.Join(
                    "\n",
                    result.Content.Select(c => c.Text));

                if (result.IsError)
                {
                    // Strips the "Error: " prefix, so "Error: No dead air found" shows as "No dead
                    // air found" with the timeline hint appended.
                    var message = body.StartsWith("Error: ", StringComparison.Ordinal)
                        ? body.Substring("Error: ".Length)
                        : body;
                    this.AudioSpeechStatus.Text = message;
                    ReportStatus("Remove Silence: nothing removed");
                    var hint = message.StartsWith("No dead air", StringComparison.Ordinal)
                        ? " Confirm a clip with quiet ranges is on the timeline."
                        : "";
                    ShowAudioError("Nothing removed", message + hint);
                    return;
                }

                this.SessionMutated?.Invoke(this, EventArgs.Empty);
                this.AudioSpeechStatus.Text = SummarizeRemoveSilenceResult(body);
                ReportStatus("Remove Silence applied");
            }
            catch (Exception error)
            {
                if (generation != this._audioBusyGeneration) return;
                this.AudioSpeechStatus.Text = "Remove Silence failed: " + error.Message;
                ReportStatus("Remove Silence failed");
                ShowAudioError("Remove Silence failed", error.Message + " Undo if the timeline looks wrong, then try again.");
            }
            finally
            {
                if (generation == this._audioBusyGeneration)
                {
                    EndAudioBusy();
                }
            }
        }

        /// <summary>
        /// SectionCount counts every clipped range, including those past the marker cap. TrackCount
        /// is the number of distinct parent track indices that had a hit.
        /// </summary>
        private readonly record struct SilenceScanSummary(
            int SectionCount,
            double TotalSeconds,
            int TrackCount,
            IReadOnlyList<int> MarkerFrames);

        /// <summary>
        /// Count silences across the audio-bearing clips of the active timeline and its nested
        /// timelines, convert hits to timeline frames, and collect up to 50 marker frames.
        /// No store mutation.
        /// </summary>
        private static SilenceScanSummary ScanSilenceSummary(
            ProjectSession session,
            SilenceDetectionOptions options,
            CancellationToken cancellationToken = default)
        {
            var timeline = session.ActiveTimeline;
            // Frames per second convert detector seconds into frame positions in the source media.
            var fps = timeline.Rate.FramesPerSecond;
            var detector = new SilenceDetector(null);
            var sections = 0;
            var seconds = 0d;
            var trackHits = new HashSet<int>();
            var markerFrames = new List<int>();
            // Caps the marker list only; sections and seconds keep accumulating past it.
            const int maxMarkers = 50;

            for (var trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
            {
                // Cancellation is checked once per track, and the nested pass checks again per
                // hit.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var clip in timeline.Tracks[trackIndex].Clips)
                {
                    // Only video and audio clips can carry sound. Clips with no manifest entry, an
                    // entry whose HasAudio is false, or a missing file are skipped.
                    if (clip.MediaType != ClipType.video && clip.MediaType != ClipType.audio)
                        continue;
                    var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
                    if (entry == null || entry.HasAudio == false) continue;
                    var mediaPath = session.Resolver.ResolvePath(entry);
                    if (string.IsNullOrEmpty(mediaPath) || !File.Exists(mediaPath)) continue;

                    IReadOnlyList<SilenceRange> ranges;
                    try
                    {
                        // Blocking is done on purpose, because the whole scan already runs on the
                        // Task.Run worker. A clip whose detection throws is skipped without
                        // failing the scan.
                        ranges = detector.DetectAsync(mediaPath, options).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        continue;
                    }

                    // The floor on speed keeps the later divisions from dividing by zero or going
                    // negative.
                    var speed = Math.Max(clip.Speed, 0.0001);
                    var trimStart = clip.TrimStartFrame;
                    // The trim window is in source frames: duration in timeline frames times
                    // speed. Trim start 100, 50 frames at speed 2 gives a trim end of 200.
                    var trimEnd = trimStart + clip.DurationFrames * speed;

                    foreach (var range in ranges)
                    {
                        // Clips each silence to the trim window. At 30 fps, a 2.0–5.0 s range is
                        // 60–150, which clips to 100–150. That adds 50/30/2 ≈ 0.83 s, and a clip
                        // starting at frame 1000 gets a marker at 1000 + (100−100)/2 = 1000.
                        var listedStartFrame = Math.Max(range.Start * fps, trimStart);
                        var listedEndFrame = Math.Min(range.End * fps, trimEnd);
                        // Ranges lying entirely outside the trimmed part of the clip are dropped.
                        if (listedEndFrame <= listedStartFrame) continue;

                        sections++;
                        seconds += (listedEndFrame - listedStartFrame) / fps / speed;
                        trackHits.Add(trackIndex);
                        if (markerFrames.Count < maxMarkers)
                        {
                            var timelineStart = (int)Math.Round(
                                clip.StartFrame + (listedStartFrame - trimStart) / speed,
                                MidpointRounding.AwayFromZero);
                            // Rounding is away from zero, and the marker frame is clamped so it
                            // never goes below 0.
                            markerFrames.Add(Math.Max(0, timelineStart));
                        }
                    }
                }
            }

            // Plans a scan of nested timelines. The callback maps a media ref to a playable path,
            // or to null when the entry is missing, has no audio, or its file does not exist.
            var nestedPlans = NestedSilenceScanner.Plan(timeline, SessionTimelineLookup.For(session), mediaRef =>
            {
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
                if (entry == null || entry.HasAudio == false) return null;
                var path = session.Resolver.ResolvePath(entry);
                return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
            });
            if (nestedPlans.Count > 0)
            {
                var nestedHits = new NestedSilenceScanner(null)
                    .ScanAsync(nestedPlans, options, cancellationToken)
                    .GetAwaiter().GetResult();
                foreach (var hit in nestedHits)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sections++;
                    seconds += hit.Seconds;
                    trackHits.Add(hit.ParentTrackIndex);
                    if (markerFrames.Count < maxMarkers)
                    {
                        // Nested hits already carry ranges in the parent timeline, so their start
                        // is used directly after clamping at 0.
                        markerFrames.Add(Math.Max(0, hit.ParentRange.Start));
                    }
                }
            }

            return new SilenceScanSummary(
                sections,
                seconds,
                trackHits.Count,
                markerFrames);
        }

        private static string SummarizeRemoveSilenceResult(string body)
        {
            try
            {
                // Reads the counts either at the top level or under "result". For example,
                // {"result":{"sectionsRemoved":3,"removedFrames":120}} gives "Removed 3 silence
                // section(s) · 120 frames removed."
                if (JsonNode.Parse(body) is JsonObject root)
                {
                    int? sections = root["sectionsRemoved"]?.GetValue<int>()
                        ?? root["result"]?["sectionsRemoved"]?.GetValue<int>();
                    int? removedFrames = root["removedFrames"]?.GetValue<int>()
                        ?? root["result"]?["removedFrames"]?.GetValue<int>();
                    if (sections.HasValue)
                    {
                        var frameTail = removedFrames.HasValue
                            ? $" · {removedFrames.Value} frames removed"
                            : "";
                        return $"Removed {sections.Value} silence section(s){frameTail}.";
                    }
                }
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(body))
            {
                // Long plain-text results are cut to 280 characters plus an ellipsis. An empty or
                // whitespace body gives the generic message.
                return body.Length > 280 ? body.Substring(0, 280) + "…" : body;
            }

            return "Silence removed.";
        }

        private void ShowAudioError(string title, string message)
        {
            // Without the error bar, the error is only visible through the status text that
            // callers set.
            if (this.AudioErrorBar == null) return;
            this.AudioErrorBar.Title = title;
            this.AudioErrorBar.Message = message;
            this.AudioErrorBar.IsOpen = true;
        }

        /// <summary>
        /// Show the delayed busy veil for a panel-owned scan/remove. <paramref name="cancel"/> is
        /// null for operations that are not truly cancellable (only cut at their source), in
        /// which case Stop is hidden rather than promising a cancel that cannot happen.
        /// </summary>
        private void BeginAudioBusy(string label, Action? cancel)
        {
            // A null cancel hides the Stop button.
            this._audioBusyCancel = cancel;
            if (this.AudioBusyLabel != null) this.AudioBusyLabel.Text = label;
            if (this.AudioBusyStopBtn != null) this.AudioBusyStopBtn.Visibility = cancel == null ? Visibility.Collapsed : Visibility.Visible;
            if (this._audioBusyDelay == null)
            {
                this._audioBusyDelay = this.DispatcherQueue.CreateTimer();
            }
            this._audioBusyDelay.Interval = TimeSpan.FromMilliseconds(PanelBusyDelayMs);
            this._audioBusyDelay.IsRepeating = false;
            // The handler is detached before it is attached, so repeated operations never register
            // it twice.
            this._audioBusyDelay.Tick -= this.OnAudioBusyDelayTick;
            this._audioBusyDelay.Tick += this.OnAudioBusyDelayTick;
            // The timer restarts on every call, so the 200 ms delay counts from the newest
            // operation.
            this._audioBusyDelay.Start();
        }

        /// <summary>
        /// Runs only if EndAudioBusy has not stopped the timer first, so operations under 200 ms
        /// never show the overlay.
        /// </summary>
        private void OnAudioBusyDelayTick(DispatcherQueueTimer sender, object args)
        {
            if (this.AudioBusyOverlay == null) return;
            this.AudioBusyOverlay.Visibility = Visibility.Visible;
            if (this.AudioBusyRing != null) this.AudioBusyRing.IsActive = true;
        }

        private void EndAudioBusy()
        {
            // Stopping the timer first prevents a pending tick from showing the overlay after the
            // operation has ended.
            this._audioBusyDelay?.Stop();
            this._audioBusyCancel = null;
            if (this.AudioBusyOverlay != null) this.AudioBusyOverlay.Visibility = Visibility.Collapsed;
            if (this.AudioBusyRing != null) this.AudioBusyRing.IsActive = false;
        }

        private void AudioBusyStop_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no current cancel action.
            this._audioBusyCancel?.Invoke();
        }

        private void RefreshAudioEmpty()
        {
            if (this.AudioEmpty == null) return;
            var session = AppSession.Current.Session;
            // The empty state is hidden as soon as any video or audio clip is on the active
            // timeline, even one with no audio stream. It is shown when no project is open.
            var hasAudio = session != null && session.ActiveTimeline.Tracks
                .SelectMany(track => track.Clips)
                .Any(clip => clip.MediaType == ClipType.video || clip.MediaType == ClipType.audio);
            this.AudioEmpty.Visibility = hasAudio ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MusicGenerate_Click(object sender, RoutedEventArgs e)
        {
            // The panel only raises the event; building the generator is left to whoever handles
            // it.
            this.GenerateMusicRequested?.Invoke(this, EventArgs.Empty);
        }

        private void AudioEmptyImport_Click(object sender, RoutedEventArgs e)
        {
            this.ImportMediaRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ReportStatus(string message)
        {
            this.StatusReported?.Invoke(this, message);
        }
    }
}
