using Dalrenor.Core.IO;

namespace Dalrenor.Media.Export;

/// <summary>
/// Remembers which frame transport the export decoder ended up using, and when it changed.
/// </summary>
/// <remarks>
/// A fallback is a real performance cliff and an invisible one: the same export that ran at
/// full speed last session quietly runs slower on the stdout pipe, and nothing in the UI says
/// which happened. Two destinations: <see cref="Transition"/> for whoever is listening right now,
/// and an on-disk log that needs nobody listening.
/// </remarks>
public static class ExportTransportDiagnostics
{
    /// <summary>
    /// How the transport was chosen, for a settings screen to show before anything has been
    /// exported. <see cref="Summary"/> is only populated once a decoder has actually started.
    /// </summary>
    public static string DescribeSelection()
    {
        // This check comes first, so the environment-variable message only appears on Windows,
        // where the sized transport is possible.
        if (!OperatingSystem.IsWindows()) return "Standard pipe — the sized transport is Windows-only";
        if (!ExportFrameSource.UseSizedTransport()) return "Standard pipe — forced by DALRENOR_EXPORT_TRANSPORT=stdout";

        return $"Sized pipe ({DescribeBuffer()}) requested";
    }

    /// <summary>
    /// Integer division rounds down, so a buffer of 1.5 MiB shows as "1 MiB buffer".
    /// </summary>
    static string DescribeBuffer() => $"{ExportPipeTransport.BufferBytes / (1024 * 1024)} MiB buffer";

    static readonly object Gate = new();
    static readonly object LogGate = new();
    const long MaxLogBytes = 256 * 1024;

    static long _namedPipeDecoders, _anonymousPipeDecoders;
    static string? _lastTransition;
    // Disabled after the first log failure. Without this, a read-only or deleted log directory
    // would make every decoder start retry a write that keeps failing.
    static bool _logDisabled;

    /// <summary>Which transport the most recent decoder used, or null before the first one.</summary>
    public static FrameTransport? LastTransport { get; private set; }

    /// <summary>The most recent recorded transport detail — the fallback reason, or null.</summary>
    public static string? LastDetail { get; private set; }

    /// <summary>
    /// Why the most recent <i>fallback</i> happened, independent of the transport the decoder
    /// finally used. Clean pipe use never writes over this. Clear it by exiting the process.
    /// </summary>
    public static string? LastFallbackReason { get; private set; }

    /// <summary>Decoders that used the sized named pipe this session.</summary>
    public static long NamedPipeDecoders { get { lock (Gate) return _namedPipeDecoders; } }

    /// <summary>Decoders that fell back to the stdout pipe this session.</summary>
    public static long AnonymousPipeDecoders { get { lock (Gate) return _anonymousPipeDecoders; } }

    /// <summary>
    /// Raised from the export thread whenever the transport changes — a different transport, or
    /// the same one with a different detail. "Same transport" alone does not decide, because the
    /// fallback reason rides on the detail.
    /// </summary>
    public static event Action<string>? Transition;

    /// <summary>How many decoders used each transport this session, and the last fallback reason.</summary>
    public static string Summary
    {
        get
        {
            lock (Gate)
            {
                if (LastTransport is null) return "No export decoder started yet.";

                var sb = new System.Text.StringBuilder();
                sb.Append(_namedPipeDecoders).Append(_namedPipeDecoders == 1 ? " decode pipe" : " decode pipes")
                    .Append(" on the sized transport, ")
                    .Append(_anonymousPipeDecoders).Append(" on the stdout pipe.");
                if (!string.IsNullOrEmpty(LastFallbackReason))
                    sb.Append(" Fell back at least once: ").Append(LastFallbackReason);
                return sb.ToString();
            }
        }
    }

    /// <summary>Where the transition log lives.</summary>
    public static string LogPath { get; } =
        Path.Combine(UserDataRoots.LocalAppDataRoot, "logs", "export-transport.log");

    /// <summary>Records a decoder start, logging only when the transport actually changed.</summary>
    internal static void RecordDecoder(FrameTransport transport, string? detail, bool fellBack)
    {
        string? transition = null;
        lock (Gate)
        {
            if (transport == FrameTransport.NamedPipe) _namedPipeDecoders++;
            else _anonymousPipeDecoders++;
            // A fallback without a detail leaves the previous reason in place rather than clearing
            // it.
            if (fellBack && detail is { Length: > 0 }) LastFallbackReason = detail;

            // The detail belongs in the key, not only the transport: the fallback reason rides on it.
            var key = $"{transport}|{detail}";
            LastTransport = transport;
            LastDetail = detail;

            // A fallback that fires repeatedly should be one log line, not one per export.
            if (string.Equals(key, _lastTransition, StringComparison.Ordinal)) return;
            _lastTransition = key;
            transition = Describe(transport, detail);
        }

        // Written and raised outside Gate, so slow disk I/O or a handler does not block the counting
        // in other decoder starts. Log writes take their own lock so appends and rotation never overlap.
        lock (LogGate) Write(transition);
        Transition?.Invoke(transition);
    }

    static string Describe(FrameTransport transport, string? detail)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(transport == FrameTransport.NamedPipe ? "export-transport=named-pipe" : "export-transport=stdout");
        if (!string.IsNullOrEmpty(detail)) sb.Append("; detail=").Append(detail);
        return sb.ToString();
    }

    static void Write(string message)
    {
        // Once set, this flag stays on for the rest of the process. Logging is not retried even if
        // the directory becomes writable again.
        if (_logDisabled) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Crude whole-file rotation is enough to keep the log from growing forever at one
            // line per transition.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes) File.Delete(LogPath);
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            File.AppendAllText(LogPath,
                $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {self.ProcessName}({self.Id}) {message}{Environment.NewLine}");
        }
        catch
        {
            _logDisabled = true;   // an unreachable log must not take the export down with it
        }
    }
}
