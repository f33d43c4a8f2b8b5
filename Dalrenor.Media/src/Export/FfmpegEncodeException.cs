namespace Dalrenor.Media.Export;

/// <summary>
/// Raised when FFmpeg rejects encoding parameters or exits non-zero, so callers can inspect
/// exit code and stderr instead of only seeing empty byte-stream errors.
/// </summary>
public sealed class FfmpegEncodeException : Exception
{
    /// <summary>Bytes written at or below which a failure counts as happening before FFmpeg consumed real input.</summary>
    private const long PipeBufferSlackBytes = 1L << 20;

    private FfmpegEncodeException(
        string message,
        string stage,
        string encoder,
        string arguments,
        int exitCode,
        string stderr,
        int framesWritten,
        long bytesWritten) : base(message)
    {
        Stage = stage;
        Encoder = encoder;
        Arguments = arguments;
        ExitCode = exitCode;
        Stderr = stderr;
        FramesWritten = framesWritten;
        BytesWritten = bytesWritten;
    }

    /// <summary>Where in the pipeline the failure occurred (video, audio, mux).</summary>
    public string Stage { get; }

    /// <summary>Encoder chosen for this export attempt.</summary>
    public string Encoder { get; }

    /// <summary>Full FFmpeg argument string (for diagnostics).</summary>
    public string Arguments { get; }

    /// <summary>FFmpeg process exit code.</summary>
    public int ExitCode { get; }

    /// <summary>Captured standard error output from FFmpeg.</summary>
    public string Stderr { get; }

    /// <summary>Frames successfully written to FFmpeg before failure.</summary>
    public int FramesWritten { get; }

    /// <summary>
    /// Payload bytes successfully copied to FFmpeg before the process died. Together with
    /// <see cref="FramesWritten"/> this tells an initialisation failure apart from a genuine
    /// mid-stream one.
    /// </summary>
    public long BytesWritten { get; }

    /// <summary>
    /// Whether the process died before it could have consumed any real input: at most two frames
    /// or at most the pipe slack in bytes were written, or stderr names a known initialisation error.
    /// </summary>
    public bool IsInitializationFailure =>
        FramesWritten <= 2 || BytesWritten <= PipeBufferSlackBytes || MentionsInitFailure(Stderr);

    static readonly string[] InitFailureMarkers =
    {
        "Error while opening encoder",
        "Could not open encoder",
        "Cannot load nvcuda",
        "Cannot load libnvidia-encode",
        "OpenEncodeSessionEx failed",
        "InitializeEncoder failed",
        "No capable devices found",
        "No NVENC capable devices found",
        "Error creating a MFX session",
        "not supported, try next mfx implementation",
        "Provided device doesn't support",
        "DeviceCreation failed",
        "AMF failed",
        "Failed to initialise",
        "incorrect codec parameters",
        "Could not find tag for codec",
        "Invalid pixel format",
        "Specified pixel format",
        "Width and height must be",
        "dimensions not supported",
        "Generic error in an external library"
    };

    /// <summary>Whether captured stderr contains a known option/capability complaint.</summary>
    public static bool MentionsInitFailure(string stderr)
    {
        if (string.IsNullOrEmpty(stderr)) return false;
        foreach (var marker in InitFailureMarkers)
            if (stderr.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Create an exception with a concise summary plus the full stderr payload.</summary>
    public static FfmpegEncodeException Create(
        string stage,
        string encoder,
        string arguments,
        int exitCode,
        string stderr,
        int framesWritten,
        long bytesWritten = 0)
    {
        var summary = SummarizeStderr(stderr);
        // Exit code 0 alongside a failure means the process stopped taking input before finishing,
        // rather than reporting an error code.
        var exitPart = exitCode == 0 ? " (process ended early)" : $" (exit {exitCode})";
        var message = $"FFmpeg {stage} failed using '{encoder}'{exitPart}{(summary.Length > 0 ? ": " + summary : ".")}";
        // A null stderr is stored as an empty string, so callers can read Stderr without a null
        // check.
        return new FfmpegEncodeException(message, stage, encoder, arguments, exitCode, stderr ?? "", framesWritten, bytesWritten);
    }

    /// <summary>Pick the most relevant stderr lines for a user-facing message.</summary>
    public static string SummarizeStderr(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr)) return "";

        var lines = new List<string>();
        foreach (var line in stderr.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            // Progress lines and generic trailer lines are skipped. They would crowd out the real
            // cause in the first four lines kept.
            if (trimmed.StartsWith("frame=", StringComparison.Ordinal)) continue;
            if (trimmed.Contains("Terminating thread", StringComparison.Ordinal)) continue;
            if (trimmed.Contains("Task finished with error code", StringComparison.Ordinal)) continue;
            if (trimmed.Contains("Conversion failed", StringComparison.Ordinal)) continue;
            lines.Add(trimmed);
            if (lines.Count >= 4) break;
        }

        if (lines.Count == 0)
        {
            var fallback = stderr.Trim();
            // When every line was filtered out, the raw text is used instead. Both paths cap at
            // 600 characters plus an ellipsis.
            return fallback.Length > 600 ? fallback[..600] + "…" : fallback;
        }

        var summary = string.Join(" | ", lines);
        return summary.Length > 600 ? summary[..600] + "…" : summary;
    }
}
