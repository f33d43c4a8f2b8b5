using Dalrenor.Media.Audio;

namespace Dalrenor.Media.Export;

/// <summary>
/// One queued export as <see cref="ExportJobQueue"/> runs it: its destination, where it is in its life, its progress,
/// and what the exporter reported. The queue moves it along; everything else reads it from any thread.
/// </summary>
public sealed class ExportJob
{
    private readonly object _gate = new();

    public ExportJob(string kind, string outputPath)
    {
        Kind = kind;
        OutputPath = outputPath;
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Kind { get; }
    public string OutputPath { get; }
    /// <summary>When the job was queued.</summary>
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public ExportJobState State { get; private set; } = ExportJobState.Waiting;
    public int CurrentFrame { get; private set; }
    public int TotalFrames { get; private set; }
    /// <summary>Done fraction, 0–1.</summary>
    public double Progress => State == ExportJobState.Completed ? 1 : TotalFrames > 0 ? Math.Clamp(CurrentFrame / (double)TotalFrames, 0, 1) : 0;
    /// <summary>The done fraction once there is one: rendering with a known total, or completed; otherwise null.</summary>
    public double? EffectiveProgressFraction =>
        State == ExportJobState.Completed || (State == ExportJobState.Rendering && TotalFrames > 0) ? Progress : null;
    /// <summary>When rendering began.</summary>
    public DateTimeOffset? StartTime { get; private set; }
    public string? Error { get; private set; }
    public string? EncoderName { get; private set; }
    /// <summary>Why the software encoder was used instead of a hardware one, when it was.</summary>
    public string? EncoderNote { get; private set; }
    public ExportAudioMeasurement? AudioMeasurement { get; private set; }

    internal bool TryCancelWaiting() => Move(ExportJobState.Waiting, ExportJobState.Cancelled);

    internal bool TryBeginRendering()
    {
        if (!Move(ExportJobState.Waiting, ExportJobState.Rendering)) return false;
        StartTime = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>Whether the job holds a place in the waiting line.</summary>
    public bool QueueCountsAsWaiting() => State == ExportJobState.Waiting;

    /// <summary>True when the reported frame counts changed.</summary>
    internal bool TryReportProgress(int current, int total)
    {
        lock (_gate)
        {
            if (State != ExportJobState.Rendering || (current == CurrentFrame && total == TotalFrames)) return false;
            CurrentFrame = current;
            TotalFrames = total;
            return true;
        }
    }

    internal void Finish(ExportJobState state, string? error = null)
    {
        lock (_gate)
        {
            State = state;
            Error = error;
        }
    }

    internal void SetEncoderName(string? name) => EncoderName = name;

    internal void SetEncoderNote(string? note) => EncoderNote = note;

    internal void SetAudioMeasurement(ExportAudioMeasurement? measurement) => AudioMeasurement = measurement;

    private bool Move(ExportJobState from, ExportJobState to)
    {
        lock (_gate)
        {
            if (State != from) return false;
            State = to;
            return true;
        }
    }
}

public static class ExportJobStateExtensions
{
    /// <summary>Waiting or rendering: the job still holds its destination.</summary>
    public static bool IsPending(this ExportJobState state) => state is ExportJobState.Waiting or ExportJobState.Rendering;

    public static bool IsFinished(this ExportJobState state) => !state.IsPending();

    /// <summary>The state as tools and tooltips name it.</summary>
    public static string ReportName(this ExportJobState state) => state switch
    {
        ExportJobState.Waiting => "queued",
        ExportJobState.Rendering => "rendering",
        ExportJobState.Completed => "completed",
        ExportJobState.Failed => "failed",
        _ => "cancelled",
    };
}
