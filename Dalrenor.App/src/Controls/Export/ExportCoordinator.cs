/*
 * Drives the editor's export actions from one dialog choice. Video exports become jobs on the
 * shared export queue, while still frames, FCPXML or XMEML interchange files and project packages
 * are written directly. Before video and still-frame exports, a preflight loop classifies the
 * timeline's media and lets the user review, relink, export anyway or cancel. Each queued video
 * job's exporter is kept by job id so that, when the queue later reports the job finished, its
 * skipped-layer diagnostics can be added to the completion status. Queue events are subscribed by
 * Attach and handled on the supplied dispatcher; results go out as StatusReported strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
using Dalrenor.Media.Hardware;
using Dalrenor.Media.Playback;
using Dalrenor.Mcp;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalrenor.App.Controls.Export;

/// <summary>
/// Owns the export dialog flow and the hookup to the export queue for the editor shell.
/// </summary>
public sealed class ExportCoordinator
{
    /// <summary>
    /// Read once when the type initializes; when the variable is unset or empty,
    /// TraceExportPreflight writes nothing.
    /// </summary>
    private static readonly string? ExportPreflightTracePath =
        EnvCompat.Get("DALRENOR_EXPORT_PREFLIGHT_TRACE");

    /// <summary>
    /// Carries each human-readable status line, both from the dialog flows and from queue progress
    /// handled on the dispatcher.
    /// </summary>
    public event EventHandler<string>? StatusReported;
    /// <summary>
    /// Raised after pending jobs are cancelled or a new video job is enqueued, so listeners can
    /// re-read the queue.
    /// </summary>
    public event EventHandler? QueueStateChanged;

    /// <summary>
    /// Maps a queue job id to the exporter rendering it. Entries are added on enqueue and removed
    /// once OnExportJobChanged sees a finished state, so DroppedPictureSuffix can still read the
    /// exporter at completion.
    /// </summary>
    private readonly Dictionary<string, TimelineExporter> _exportersByJob =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Set by Attach and cleared by Detach; while null, the null-conditional call in
    /// OnExportJobChanged drops queue events.
    /// </summary>
    private DispatcherQueue? _dispatcherQueue;
    private bool _attached;

    /// <summary>
    /// Subscribe to <see cref="ToolExecutor.ExportQueue"/> and marshal its progress events onto
    /// the supplied queue. Idempotent.
    /// </summary>
    public void Attach(DispatcherQueue dispatcherQueue)
    {
        // A second Attach returns early without replacing the dispatcher or adding a second
        // handler, which would otherwise double every status report.
        if (_attached)
        {
            return;
        }
        _dispatcherQueue = dispatcherQueue;
        ToolExecutor.ExportQueue.JobChanged += OnExportJobChanged;
        _attached = true;
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }
        ToolExecutor.ExportQueue.JobChanged -= OnExportJobChanged;
        _attached = false;
        // Clearing the dispatcher also turns any handler call already in progress into a no-op.
        _dispatcherQueue = null;
    }

    public async Task ShowExportDialogAsync(
        XamlRoot xamlRoot,
        DispatcherQueue dispatcherQueue,
        ProjectSession? session,
        string? projectName,
        int playheadFrame,
        Func<Task<int>> reviewExternalMediaAsync,
        Func<string, string, Task<bool>> relinkMediaAsync,
        bool initialStillFrame = false)
    {
        // Without a session there is no timeline, so the dialog is never shown.
        if (session is null)
        {
            return;
        }
        var timeline = session.ActiveTimeline;
        // Every branch runs inside this try, so an exception from any export path becomes an
        // "Export failed" status instead of reaching the caller.
        try
        {
            var choice = await ExportDialog.ShowAsync(
                xamlRoot, dispatcherQueue, timeline, projectName, playheadFrame, initialStillFrame, session!.PackagePath);
            switch (choice.Action)
            {
                case ExportDialogAction.CancelPendingJobs:
                    // Only pending jobs are offered to ExportQueueChrome.JobsToCancel, and each id
                    // it returns is cancelled. ToList snapshots the ids first, so no Cancel call
                    // runs while the query is still enumerating the queue's jobs.
                    foreach (var id in ExportQueueChrome.JobsToCancel(ToolExecutor.ExportQueue.Jobs
                                 .Where(j => j.State.IsPending()).Select(j => j.Id).ToList()))
                    {
                        ToolExecutor.ExportQueue.Cancel(id);
                    }
                    QueueStateChanged?.Invoke(this, EventArgs.Empty);
                    return;
                case ExportDialogAction.ExportStillFrame:
                    await ExportStillFrameAsync(xamlRoot, session, timeline, choice, reviewExternalMediaAsync, relinkMediaAsync);
                    return;
                case ExportDialogAction.ExportFcpXml:
                    await ExportXmlAsync(session, timeline, projectName, fcpxml: true);
                    return;
                case ExportDialogAction.ExportXmeml:
                    await ExportXmlAsync(session, timeline, projectName, fcpxml: false);
                    return;
                case ExportDialogAction.ExportDalrenorPackage:
                    await ExportDalrenorPackageAsync(session, projectName);
                    return;
                case ExportDialogAction.ExportVideo:
                    // A timeline with zero frames stops here, before any preflight work.
                    if (timeline.TotalFrames <= 0)
                    {
                        ReportStatus("Nothing to export — the timeline is empty.");
                        return;
                    }
                    // A null Report means the user cancelled. Proceed true means they chose to
                    // export despite missing media; false means no problems were found.
                    var ranged = await ConfirmOfflineMediaAsync(
                        xamlRoot, session, timeline, choice.Range, reviewExternalMediaAsync, relinkMediaAsync);
                    if (ranged.Report is null)
                    {
                        return;
                    }
                    // Without a path or preset nothing is queued, even though preflight already
                    // ran.
                    if (choice.OutputPath is not { } outputPath || choice.Preset is null)
                    {
                        return;
                    }

                    // The job below is enqueued with overwrite true, so this prompt is the only
                    // confirmation before an existing file is replaced.
                    if (File.Exists(outputPath))
                    {
                        var replaceDialog = AppDialog.Create(xamlRoot);
                        replaceDialog.Title = "Replace existing export?";
                        replaceDialog.Content = new TextBlock
                        {
                            Text = outputPath,
                            TextWrapping = TextWrapping.Wrap
                        };
                        replaceDialog.PrimaryButtonText = "Replace";
                        replaceDialog.CloseButtonText = "Cancel";
                        var replace = await replaceDialog.ShowAsync();
                        if (replace != ContentDialogResult.Primary)
                        {
                            return;
                        }
                    }

                    // The dialog's hardware choice picks the mode here; still frames read it from
                    // saved user preferences instead.
                    var hardwareMode = choice.PreferHardware ? HardwareAccelerationMode.PreferHardware : HardwareAccelerationMode.Software;
                    var exporter = new TimelineExporter(
                        CompositorFactory.Create(),
                        new ExportFrameSource(),
                        session!.Resolver,
                        null,
                        SessionTimelineLookup.For(session),
                        hardwareMode,
                        true);
                    // Only after "Export anyway" may the exporter render frames that have layers
                    // missing.
                    exporter.AllowPartialPicture = ranged.Proceed;
                    var job = ToolExecutor.ExportQueue.EnqueueVideo(exporter, timeline, choice.Preset, outputPath, true, overwrite: true, choice.Range);
                    // Kept so the completion message can list dropped layers.
                    _exportersByJob[job.Id] = exporter;
                    // Example: job id "a1b2c3d4e5f6" shows as "a1b2c3d4…". Math.Min caps the
                    // slice, so an id shorter than 8 characters is shown whole.
                    ReportStatus(ranged.Proceed && ranged.Report.HasProblems
                        ? $"Export queued with missing media · {ranged.Report.Sentence}"
                        : $"Export queued · {job.Id[..Math.Min(8, job.Id.Length)]}…");
                    QueueStateChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        catch (Exception ex)
        {
            ReportStatus($"Export failed: {ex.Message}");
        }
    }

    private async Task ExportStillFrameAsync(
        XamlRoot xamlRoot,
        ProjectSession session,
        Timeline timeline,
        ExportDialogResult choice,
        Func<Task<int>> reviewExternalMediaAsync,
        Func<string, string, Task<bool>> relinkMediaAsync)
    {
        // A blank or whitespace path ends quietly, with no status.
        var outputPath = choice.OutputPath;
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return;
        }
        // A non-null result is a reason the destination can't be used and is reported verbatim.
        var destinationProblem = StillFrameExport.ValidateFileDestination(outputPath, session.PackagePath);
        if (destinationProblem is not null)
        {
            ReportStatus("Export failed: " + destinationProblem);
            return;
        }
        // Preflight is limited to the one frame [StillFrame, StillFrame+1); for example, frame 120
        // checks the range 120–121. If the timeline is empty or the frame lies past its end, range
        // is null and preflight runs without a range.
        ExportRange? range = timeline.TotalFrames > 0 && choice.StillFrame < timeline.TotalFrames
            ? new ExportRange(choice.StillFrame, choice.StillFrame + 1)
            : null;
        var proceed = await ConfirmOfflineMediaAsync(
            xamlRoot, session, timeline, range, reviewExternalMediaAsync, relinkMediaAsync);
        if (proceed.Report is null)
        {
            return;
        }
        var allowPartialPicture = proceed.Proceed;
        // Tells ExportFrameAsync whether the user agreed to replace an existing file; it stays
        // false when no file existed.
        var replaceConfirmed = false;
        if (File.Exists(outputPath))
        {
            var replaceDialog = AppDialog.Create(xamlRoot);
            replaceDialog.Title = "Replace existing image?";
            replaceDialog.Content = new TextBlock
            {
                Text = outputPath,
                TextWrapping = TextWrapping.Wrap
            };
            replaceDialog.PrimaryButtonText = "Replace";
            replaceDialog.CloseButtonText = "Cancel";
            var replace = await replaceDialog.ShowAsync();
            if (replace != ContentDialogResult.Primary)
            {
                return;
            }
            replaceConfirmed = true;
        }

        // Reported before rendering starts, because the render below runs off the UI thread and
        // may take a while.
        ReportStatus($"Exporting frame {choice.StillFrame}…");
        var hardwareMode = UserPreferences.Load().ResolvePreferHardwareEncode() ? HardwareAccelerationMode.PreferHardware : HardwareAccelerationMode.Software;
        var exporter = new TimelineExporter(
            CompositorFactory.Create(),
            new ExportFrameSource(),
            session.Resolver,
            null,
            SessionTimelineLookup.For(session),
            hardwareMode,
            true);
        try
        {
            exporter.AllowPartialPicture = allowPartialPicture;
            // Task.Run moves the render off the dispatcher thread. The status line that follows
            // reports the width, height and path from the exporter's result, not the requested
            // values.
            var exported = await Task.Run(() => exporter.ExportFrameAsync(
                timeline,
                choice.StillFrame,
                outputPath,
                choice.StillFormat,
                choice.StillWidth,
                choice.StillHeight,
                replaceConfirmed));
            ReportStatus($"Exported frame ({exported.Width}×{exported.Height}) → {exported.OutputPath}");
        }
        finally
        {
            // Unlike queued video exporters, this one is owned here and disposed whether the
            // render succeeds or throws. Any exception still reaches the catch in
            // ShowExportDialogAsync.
            exporter.Dispose();
        }
    }

    /// <summary>
    /// All work, including reads and writes of _exportersByJob, runs inside the callback enqueued
    /// on the dispatcher, whatever thread the queue raises the event on.
    /// </summary>
    private void OnExportJobChanged(ExportJob job)
    {
        _dispatcherQueue?.TryEnqueue(() =>
        {
            if (job.State.IsFinished())
            {
                // A finished state other than Completed, Failed or Cancelled produces no message
                // but still frees the exporter entry.
                string? message = job.State switch
                {
                    ExportJobState.Completed => "Exported"
                        + (string.IsNullOrEmpty(job.EncoderName) ? "" : " (" + job.EncoderName + ")")
                        + (string.IsNullOrEmpty(job.EncoderNote) ? "" : " — " + job.EncoderNote)
                        + " → " + job.OutputPath
                        + DroppedPictureSuffix(job.Id),
                    ExportJobState.Failed => "Export failed: " + (job.Error ?? "unknown"),
                    ExportJobState.Cancelled => "Export canceled",
                    _ => null
                };
                if (message is not null)
                {
                    ReportStatus(message);
                }
                // Removed only after DroppedPictureSuffix has read the exporter, which needs the
                // entry still present.
                _exportersByJob.Remove(job.Id);
                return;
            }
            // Unfinished states other than Rendering report nothing.
            if (job.State == ExportJobState.Rendering)
            {
                // Example: Progress 0.456 gives 46%. Math.Round's default banker's rounding turns
                // 0.125 into 12.5, which rounds to 12, not 13.
                var percent = (int)Math.Round(job.Progress * 100d);
                ReportStatus($"Exporting… {percent}% ({job.CurrentFrame}/{job.TotalFrames})");
            }
        });
    }

    private string DroppedPictureSuffix(string jobId)
    {
        if (!_exportersByJob.TryGetValue(jobId, out var exporter))
        {
            return "";
        }
        // Each entry stands for a layer left out of the picture; its MediaRef is looked up for a
        // display name.
        var skipped = exporter.LastVideoDiagnostics;
        if (skipped.Count == 0)
        {
            return "";
        }
        // Example: five skipped layers give three quoted names followed by " and 2 more", with the
        // noun "clips are".
        var names = string.Join(", ", skipped.Take(3).Select(layer => "“" + MediaName(layer.MediaRef) + "”"));
        var more = skipped.Count > 3 ? $" and {skipped.Count - 3} more" : "";
        var noun = skipped.Count == 1 ? "clip is" : "clips are";
        return $"  —  {skipped.Count} {noun} missing from the picture: {names}{more}.";
    }

    private static string MediaName(string mediaRef)
    {
        // Names come from the current app session, not from the session the job was started in.
        // With no session, no matching entry or a blank name, the raw reference is shown.
        var session = AppSession.Current.Session;
        var entry = session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        return !string.IsNullOrWhiteSpace(entry?.Name) ? entry!.Name : mediaRef;
    }

    private static async Task<(bool Proceed, ExportMediaPreflightReport? Report)> ConfirmOfflineMediaAsync(
        XamlRoot xamlRoot,
        ProjectSession session,
        Timeline timeline,
        ExportRange? range,
        Func<Task<int>> reviewExternalMediaAsync,
        Func<string, string, Task<bool>> relinkMediaAsync)
    {
        // Loops so that, after a review or relink, preflight runs again against the updated
        // session before the user is asked again.
        while (true)
        {
            var sw = Stopwatch.StartNew();
            // Collection runs under ProjectHub.RunSerialized on the calling thread.
            // Classification, which uses the resolver, runs on the thread pool.
            var plan = ProjectHub.RunSerialized(() => ExportMediaPreflight.Collect(
                timeline,
                session.Manifest,
                SessionTimelineLookup.For(session),
                session.PackagePath,
                range));
            // An unsaved project has no package path, and classification is told so.
            var projectIsSaved = !string.IsNullOrEmpty(session.PackagePath);
            var report = await Task.Run(() => ExportMediaPreflight.Classify(plan, session.Resolver, projectIsSaved));
            sw.Stop();
            // The timing covers both collection and classification.
            TraceExportPreflight(sw.Elapsed.TotalMilliseconds, report);

            if (!report.HasProblems)
            {
                // Proceed is false because nothing is missing, so no partial-picture permission is
                // needed. The non-null report tells callers to go on.
                return (Proceed: false, Report: report);
            }

            var body = new StackPanel { Spacing = 8, MinWidth = 380 };
            body.Children.Add(new TextBlock
            {
                Text = report.Sentence,
                TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(new TextBlock
            {
                Text = "Exporting now leaves those parts of the picture blank.",
                FontSize = 12,
                Foreground = AppTheme.Text.SecondaryBrush,
                TextWrapping = TextWrapping.Wrap
            });
            // Only a problem whose reference matches a manifest entry can be relinked, and only
            // the first such problem is offered.
            var firstProblem = report.Problems.FirstOrDefault(p =>
                session.Manifest.Entries.Any(e => e.Id == p.Reference));
            // The Review button appears only when some NotAllowed problem refers to blocked
            // external media that can be allowed.
            var allowable = session.ExternalMedia.Blocked(session.Manifest)
                .Where(b => b.CanAllow)
                .Select(b => b.MediaRef)
                .ToHashSet(StringComparer.Ordinal);
            var hasAllowableProblem = report.Problems.Any(p =>
                p.State == ExportMediaState.NotAllowed &&
                allowable.Contains(p.Reference));

            // Review takes precedence over Relink. With neither available, the empty text hides
            // the primary button and Cancel becomes the default.
            var dialog = new ContentDialog
            {
                Title = "Some media will not appear",
                Content = body,
                PrimaryButtonText = hasAllowableProblem
                    ? "Review…"
                    : firstProblem is null ? "" : "Relink…",
                SecondaryButtonText = "Export anyway",
                CloseButtonText = "Cancel",
                DefaultButton = firstProblem is null && !hasAllowableProblem
                    ? ContentDialogButton.Close
                    : ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };
            var result = await dialog.ShowAsync();
            switch (result)
            {
                case ContentDialogResult.Secondary:
                    return (Proceed: true, Report: report);
                // The review and relink callbacks' return values are ignored; the loop re-runs
                // preflight either way.
                case ContentDialogResult.Primary when hasAllowableProblem:
                    await reviewExternalMediaAsync();
                    continue;
                case ContentDialogResult.Primary when firstProblem is not null:
                    await relinkMediaAsync(firstProblem.Reference, firstProblem.Name);
                    continue;
                // Cancel, closing the dialog or any other result returns a null report, which
                // callers treat as abandoning the export.
                default:
                    return (false, null);
            }
        }
    }

    private static void TraceExportPreflight(double milliseconds, ExportMediaPreflightReport report)
    {
        if (string.IsNullOrEmpty(ExportPreflightTracePath))
        {
            return;
        }
        // Failures while writing the trace are swallowed, so tracing cannot stop an export.
        try
        {
            // Example line: "12:03:45.120 preflight 8.250 ms, 14 refs, 2 problems, 0
            // network-unchecked".
            File.AppendAllText(
                ExportPreflightTracePath,
                $"{DateTime.UtcNow:HH:mm:ss.fff} preflight {milliseconds:F3} ms, {report.Items.Count} refs, {report.Problems.Count} problems, {report.NetworkUncheckedCount} network-unchecked{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both formats use the ".xml" extension; only the picker label, the exporter class and the
    /// status prefix differ.
    /// </summary>
    private async Task ExportXmlAsync(ProjectSession session, Timeline timeline, string? projectName, bool fcpxml)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = projectName
        };
        picker.FileTypeChoices.Add(fcpxml ? "Final Cut Pro XML" : "XMEML XML", new List<string> { ".xml" });
        // A desktop WinUI picker must be tied to a window handle before it is shown.
        // MainWindowHandle throws when there is none, and the caller's try reports that as a
        // failure.
        InitializeWithWindow.Initialize(picker, MainWindowHandle());
        var file = await picker.PickSaveFileAsync();
        // Cancelling the picker ends the export without a status.
        if (file is null)
        {
            return;
        }
        var timelines = SessionTimelineLookup.For(session);
        // The export runs synchronously on the calling thread once the picker returns.
        var report = fcpxml
            ? FcpXmlExporter.Export(timeline, session.Resolver, file.Path, timelines)
            : XmemlExporter.Export(timeline, session.Resolver, file.Path, timelines);
        var summary = (fcpxml ? "Exported FCPXML → " : "Exported XMEML → ") + file.Name;
        // A non-null OmissionSummary is appended, so the user sees what the file does not carry.
        ReportStatus(report.OmissionSummary is { } omitted ? summary + " · not carried: " + omitted : summary);
    }

    private async Task ExportDalrenorPackageAsync(ProjectSession session, string? projectName)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // A folder picker needs at least one file type filter before it can be shown; "*" meets
        // that.
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, MainWindowHandle());
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            return;
        }
        // The destination is allocated from the chosen folder and the project name; the export
        // writes there, not to the chosen folder itself.
        var destination = AppSession.AllocateUniquePackagePath(folder.Path, projectName);
        var report = DalrenorProjectExporter.Export(
            session.ProjectFile,
            session.Manifest,
            session.PackagePath,
            destination,
            resolver: session.Resolver);
        // Counts are added only when nonzero; for example, 2 missing and 0 not allowed gives
        // "Exported package → Name · 2 missing media".
        var missing = report.Missing.Count > 0 ? $" · {report.Missing.Count} missing media" : "";
        var notAllowed = report.NotAllowed.Count > 0 ? $" · {report.NotAllowed.Count} not allowed, left out" : "";
        ReportStatus($"Exported package → {Path.GetFileName(destination)}{missing}{notAllowed}");
    }

    /// <summary>
    /// All status text funnels through here; when there are no subscribers it is dropped.
    /// </summary>
    private void ReportStatus(string message) => StatusReported?.Invoke(this, message);

    private static IntPtr MainWindowHandle()
    {
        var window = App.MainAppWindow ?? throw new InvalidOperationException("No main window is available.");
        return WindowNative.GetWindowHandle(window);
    }
}
