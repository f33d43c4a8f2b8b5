using System;
using System.IO;
using System.Text;
using Dalrenor.Core.IO;

namespace Dalrenor.Media.Compositing;

/// <summary>
/// Which renderer produced a frame. The GPU path falls back to the CPU
/// reference instead of failing the frame, so this is how the path that was
/// actually used becomes visible.
/// </summary>
public enum CompositorPath
{
    Gpu,
    Cpu,
}

/// <summary>
/// Records the most recently produced frame's path, and appends a line to
/// <c>compositor.log</c> under the local app data root whenever the path (or
/// why it fell back) changes, rather than once per rendered frame.
/// <see cref="LastFallbackReason"/> keeps the most recent reason the GPU path
/// fell back to the CPU reference.
/// </summary>
public static class CompositorDiagnostics
{
    private static readonly object Gate = new();
    // Log writes take their own lock so appends and rotation never overlap.
    private static readonly object LogGate = new();
    /// <summary>
    /// Counters are read and written only under Gate, so a frame counted from one thread is never
    /// lost to another.
    /// </summary>
    private static long _gpuFrames;
    private static long _cpuFrames;

    // Last (path, detail, fallbackReason) the log was written for — only a
    // change is logged.
    private static string? _lastTransition;
    /// <summary>
    /// Set once a write fails and never cleared, so one I/O error stops all further log writes for
    /// the rest of the process.
    /// </summary>
    private static bool _logDisabled;
    private const long MaxLogBytes = 256 * 1024;

    /// <summary>
    /// Resolved once at type initialisation; later changes to the data root do not move the log.
    /// </summary>
    public static string LogPath { get; } = Path.Combine(UserDataRoots.LocalAppDataRoot, "logs", "compositor.log");

    /// <summary>The path the most recent frame took; null before any frame has been composited.</summary>
    public static CompositorPath? LastPath { get; private set; }

    /// <summary>Which backend, e.g. "GPU (D3D11) — adapter name" or "CPU reference".</summary>
    public static string? LastDetail { get; private set; }

    /// <summary>
    /// Why the GPU path fell back to the CPU reference, when it has had to at
    /// some point this session.
    /// </summary>
    public static string? LastFallbackReason { get; private set; }

    public static long GpuFrames { get { lock (Gate) { return _gpuFrames; } } }
    public static long CpuFrames { get { lock (Gate) { return _cpuFrames; } } }

    /// <summary>
    /// Fires with the logged message whenever the path, detail or fallback
    /// reason changes.
    /// </summary>
    public static event Action<string>? Transition;

    /// <summary>Frame counts per path, plus the fallback reason when there was one.</summary>
    public static string Summary
    {
        get
        {
            lock (Gate)
            {
                // LastPath is the flag for "anything recorded yet", so counts are not reported
                // until the first RecordFrame.
                if (LastPath is null) return "No frame composited yet.";
                var sb = new StringBuilder();
                sb.Append(_gpuFrames).Append(" frame").Append(_gpuFrames == 1 ? "" : "s").Append(" composited on the GPU path, ");
                sb.Append(_cpuFrames).Append(" on the CPU reference.");
                if (!string.IsNullOrEmpty(LastFallbackReason))
                    sb.Append(" Fell back at least once: ").Append(LastFallbackReason);
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// The transition key includes the per-frame fallbackReason, so a frame with a reason followed
    /// by one without counts as a change and logs again.
    /// </summary>
    internal static void RecordFrame(CompositorPath path, string detail, string? fallbackReason = null)
    {
        string? transitionMessage = null;
        lock (Gate)
        {
            if (path == CompositorPath.Gpu) _gpuFrames++; else _cpuFrames++;
            // An empty or null reason never clears LastFallbackReason; it keeps the most recent
            // non-empty one until ResetForTests.
            if (!string.IsNullOrEmpty(fallbackReason)) LastFallbackReason = fallbackReason;
            // Fields are joined with '|', so a detail containing '|' could make two different
            // triples compare equal.
            var transition = $"{path}|{detail}|{fallbackReason}";
            if (!string.Equals(transition, _lastTransition, StringComparison.Ordinal))
            {
                _lastTransition = transition;
                LastPath = path;
                LastDetail = detail;
                transitionMessage = Describe(path, detail, fallbackReason);
            }
            else
            {
                // Path and detail are refreshed even without a transition, so LastPath always
                // reflects the latest frame.
                LastPath = path;
                LastDetail = detail;
            }
        }

        // Raised outside the gate so a handler cannot hold up the render path.
        if (transitionMessage is null) return;
        // Log write and event run after the lock is released; two threads can therefore log their
        // transitions in either order.
        lock (LogGate) Write(transitionMessage);
        Transition?.Invoke(transitionMessage);
    }

    /// <summary>
    /// Leaves the log file and the disabled flag untouched; only in-memory state is cleared.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _gpuFrames = 0;
            _cpuFrames = 0;
            _lastTransition = null;
            LastPath = null;
            LastDetail = null;
            LastFallbackReason = null;
        }
    }

    private static string Describe(CompositorPath path, string detail, string? fallbackReason)
    {
        var sb = new StringBuilder();
        sb.Append(path == CompositorPath.Gpu ? "compositor=gpu" : "compositor=cpu");
        if (!string.IsNullOrEmpty(detail)) sb.Append("; detail=").Append(detail);
        if (!string.IsNullOrEmpty(fallbackReason)) sb.Append("; fallback=").Append(fallbackReason);
        return sb.ToString();
    }

    private static void Write(string message)
    {
        if (_logDisabled) return;
        try
        {
            // GetDirectoryName cannot return null here because LogPath is always built with a
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // A hard cap keeps the log from growing without bound.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                File.Delete(LogPath);
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            // Timestamp is UTC with millisecond precision; process name and id distinguish several
            // running instances sharing the file.
            File.AppendAllText(LogPath, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {p.ProcessName}({p.Id}) {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never be the reason a render fails.
            _logDisabled = true;
        }
    }
}
