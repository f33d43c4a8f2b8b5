using System.Collections.Concurrent;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>
/// Runs video exports one at a time, in the order they were requested, so exports do not compete
/// for the same disk, GPU and encoders. The user can keep editing while exports render.
///
/// Ordering goes through a deliberately simple chain: each job awaits the `Task` its
/// predecessor returned. Cancelling a job that has not started yet marks it cancelled so its
/// Work never runs; cancelling a running one cancels its token.
/// </summary>
public sealed class ExportJobQueue
{
    /// <summary>Raised whenever any job changes: enqueued, started making progress, finished, or cancelled.</summary>
    /// <remarks>
    /// Can run on threads other than the main one (each job reports from its own export task, and
    /// <see cref="Cancel"/> reports from its caller) — handlers must be safe to call off the main
    /// thread. Not raised while the queue's own lock is held, so a handler may call back into the
    /// queue without deadlocking.
    /// </remarks>
    public event Action<ExportJob>? JobChanged;

    /// <summary>
    /// Holds one job's cancellation source and work together, so Cancel can reach the token of the
    /// job it looked up by id.
    /// </summary>
    private sealed class JobEntry(ExportJob job, Func<IProgress<(int Current, int Total)>, CancellationToken, Task> work)
    {
        public CancellationTokenSource Cancellation { get; } = new();
        public ExportJob Job { get; } = job;
        public Func<IProgress<(int Current, int Total)>, CancellationToken, Task> Work { get; } = work;
    }

    // Guards _tail, _entries and _byId.
    private readonly object _gate = new();
    private readonly List<JobEntry> _entries = new();
    private readonly Dictionary<string, JobEntry> _byId = new();
    /// <summary>
    /// The last job's run task. Each new job awaits it, so jobs start strictly in enqueue order.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    /// <summary>Whether any export is waiting or rendering.</summary>
    public bool HasActivity
    {
        get
        {
            lock (_gate) return _entries.Any(e => e.Job.State.IsPending());
        }
    }

    /// <summary>Every job, newest first.</summary>
    public IReadOnlyList<ExportJob> Jobs
    {
        get
        {
            lock (_gate)
            {
                var snapshot = new ExportJob[_entries.Count];
                // Walks the list backwards so the newest job comes first. The copy is taken under
                // the lock, so callers can enumerate it while jobs keep changing.
                for (var i = 0; i < _entries.Count; i++) snapshot[i] = _entries[_entries.Count - 1 - i].Job;
                return snapshot;
            }
        }
    }

    /// <summary>The job with this id, or null.</summary>
    public ExportJob? TryGet(string id)
    {
        lock (_gate) return _byId.TryGetValue(id, out var entry) ? entry.Job : null;
    }

    /// <summary>Queues an export. It is not written anywhere until it is this job's turn.</summary>
    public ExportJob Enqueue(string kind, string outputPath,
        Func<IProgress<(int Current, int Total)>, CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(work);
        return Enqueue(new ExportJob(kind, outputPath), work);
    }

    private ExportJob Enqueue(ExportJob job,
        Func<IProgress<(int Current, int Total)>, CancellationToken, Task> work)
    {
        var outputPath = job.OutputPath;
        var entry = new JobEntry(job, work);
        Task previous;
        lock (_gate)
        {
            // The check and the Add run under the same lock. Without that, two concurrent enqueues
            // to one path could both pass the check. The lock is re-entrant, so the nested lock
            // taken by IsDestinationReserved is fine.
            if (IsDestinationReserved(outputPath))
            {
                throw new InvalidOperationException(
                    $"An export to \"{Path.GetFileName(outputPath)}\" is already waiting or in progress.");
            }
            _entries.Add(entry);
            _byId.Add(entry.Job.Id, entry);
            previous = _tail;
            // The tail is swapped while the lock is held, so each new job chains onto exactly one
            // predecessor. Task.Run keeps RunAsync from starting inline on the caller's thread.
            _tail = Task.Run(() => RunAsync(previous, entry));
        }
        // Raised after leaving the lock, so a handler that calls back into the queue cannot
        // deadlock.
        RaiseChanged(entry.Job);
        return entry.Job;
    }

    /// <summary>
    /// Queues a video export that runs <paramref name="exporter"/> when it is this job's turn,
    /// disposing it afterwards when <paramref name="disposeExporter"/> is set.
    /// </summary>
    /// <remarks>
    /// The exporter's encoder name, software-encode reason and audio measurement are copied onto
    /// the job once the export has started and again when it has finished.
    /// </remarks>
    public ExportJob EnqueueVideo(TimelineExporter exporter, Timeline timeline, ExportPreset preset,
        string outputPath, bool disposeExporter = true, bool overwrite = true, ExportRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(preset);
        // The job exists before its work so the work can record the exporter's results on it.
        var job = new ExportJob("video", outputPath);
        // The job is created before its work, so the lambda can capture it and write the
        // exporter's results onto it.
        try
        {
            Enqueue(job, async (progress, cancellationToken) =>
            {
                void OnProgress(int current, int total) => progress.Report((current, total));
                exporter.Progress += OnProgress;
                try
                {
                    // The task is started but not yet awaited, so the encoder name and note chosen at
                    // start are copied onto the job while it renders. They are copied again after
                    // completion because they may change during the export.
                    var export = exporter.ExportAsync(timeline, preset, outputPath, overwrite, range, cancellationToken);
                    job.SetEncoderName(exporter.LastEncoderName);
                    job.SetEncoderNote(exporter.LastSoftwareEncodeReason);
                    await export.ConfigureAwait(false);
                    job.SetAudioMeasurement(exporter.LastAudioMeasurement);
                    job.SetEncoderName(exporter.LastEncoderName);
                    job.SetEncoderNote(exporter.LastSoftwareEncodeReason);
                }
                finally
                {
                    // Runs even on failure or cancellation. Without it, the exporter would keep a
                    // handler that reports into a job that has already finished.
                    exporter.Progress -= OnProgress;
                    if (disposeExporter) exporter.Dispose();
                }
            });
        }
        catch
        {
            // The work was never queued, so it will not dispose the exporter itself.
            if (disposeExporter) exporter.Dispose();
            throw;
        }
        return job;
    }

    /// <summary>
    /// Cancels a waiting job, or the running one's render. Returns false when the job is already
    /// done or unknown.
    /// </summary>
    public bool Cancel(string id)
    {
        JobEntry? entry;
        lock (_gate) _byId.TryGetValue(id, out entry);
        if (entry is null) return false;

        // This is tried first because a job that is still waiting has no running Work, so
        // cancelling its token alone would not stop it from starting later.
        if (entry.Job.TryCancelWaiting())
        {
            RaiseChanged(entry.Job);
            return true;
        }
        if (entry.Job.State == ExportJobState.Rendering)
        {
            entry.Cancellation.Cancel();
            return true;
        }
        // The job has already finished, or another thread moved it out of Waiting/Rendering
        // between the two checks.
        return false;
    }

    /// <summary>
    /// True while a job that has not finished is already going to write <paramref name="outputPath"/>.
    /// </summary>
    /// <remarks>
    /// This refuses a second export to a destination that is already taken while the first is still
    /// pending. Paths are compared after normalising to full paths, ignoring case.
    /// </remarks>
    public bool IsDestinationReserved(string outputPath)
    {
        var normalized = NormalizePath(outputPath);
        lock (_gate)
        {
            // Only pending jobs hold a path. Once a job finishes, its destination can be exported
            // to again.
            return _entries.Any(e => e.Job.State.IsPending()
                && string.Equals(NormalizePath(e.Job.OutputPath), normalized, StringComparison.OrdinalIgnoreCase));
        }
    }

    private async Task RunAsync(Task previous, JobEntry entry)
    {
        // A predecessor's failure must not stop this job from running. Export jobs already map
        // ordinary cancellation and failures inside Work.
        try { await previous.ConfigureAwait(false); } catch { /* ignored */ }
        // TryBeginRendering fails when Cancel won the race while the job was waiting. The job is
        // then skipped and its Work never runs.
        if (!entry.Job.TryBeginRendering()) return;   // cancelled while waiting
        RaiseChanged(entry.Job);

        var progress = new SynchronousProgress<(int Current, int Total)>(value =>
        {
            if (entry.Job.TryReportProgress(value.Current, value.Total)) RaiseChanged(entry.Job);
        });

        try
        {
            await entry.Work(progress, entry.Cancellation.Token).ConfigureAwait(false);
            entry.Job.Finish(ExportJobState.Completed);
        }
        catch (OperationCanceledException) when (entry.Cancellation.IsCancellationRequested)
        {
            entry.Job.Finish(ExportJobState.Cancelled);
        }
        catch (Exception ex)
        {
            entry.Job.Finish(ExportJobState.Failed, ex.Message);
        }
        RaiseChanged(entry.Job);
    }

    private void RaiseChanged(ExportJob job) => JobChanged?.Invoke(job);

    /// <summary>
    /// An invalid path falls back to its raw text, so the reservation check never throws. It just
    /// compares less precisely.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>
    /// Progress callback that runs inline, so updates are applied in the order they were reported.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
