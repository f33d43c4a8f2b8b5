using Dalrenor.Core.Models;
using Dalrenor.Media.Export;
using Dalrenor.Media.Playback;

namespace Dalrenor.Mcp;

// Small value types the ToolExecutor pieces pass between them.
public static partial class ToolExecutor
{
    /// <summary>How an earlier settle of a queued import ended, to apply again to its placeholder.</summary>
    private sealed record SettledImport(bool Landed, Action<MediaManifestEntry> Apply);

    /// <summary>What inspect_color measures, copied out of the session under its lock.</summary>
    private sealed record ScopeSubject(
        string Path, double SourceSeconds, IReadOnlyList<Effect>? Effects, int ClipRelativeFrame, string Label);

    /// <summary>One audio clip remove_silence scans, with how its source maps to timeline frames.</summary>
    private sealed record SilenceDetectClip(
        int TrackIndex, string ClipId, double Speed, int TrimStartFrame, int DurationFrames,
        int StartFrame, int EndFrame, string Path);

    /// <summary>
    /// An export's offline warnings: the preflight sentence and names, and, once the job has finished,
    /// the layers its renderer dropped. Settle reads them once, after the last frame.
    /// </summary>
    private sealed class OfflineExportReceipt(TimelineExporter exporter, string? preflightSentence, Dictionary<string, string> names)
    {
        private int _settled;

        public string? PreflightSentence { get; } = preflightSentence;
        public Dictionary<string, string> Names { get; } = names;
        public IReadOnlyList<TimelineFrameRenderer.SkippedLayer>? Dropped { get; private set; }

        public void Settle()
        {
            if (Interlocked.Exchange(ref _settled, 1) == 0) Dropped = exporter.LastVideoDiagnostics;
        }
    }
}
