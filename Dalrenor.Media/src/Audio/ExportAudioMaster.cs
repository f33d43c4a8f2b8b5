using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Integrated loudness and true peak of a mix or an encoded file; null where ffmpeg measured nothing (silence).</summary>
public sealed record ExportAudioMeasurement(double? IntegratedLufs, double? TruePeakDbtp);

/// <summary>
/// The export's audio mastering through ffmpeg: an EBU R128 scan (ebur128 with true peak) of the mix or of the encoded
/// file, the gain/limiter chain applied at mux time, and running ffmpeg with raw mix PCM on stdin. Mix PCM is always
/// 48 kHz stereo f32le; the scan hears it at the export's own rate and channel count.
/// </summary>
public static class ExportAudioMaster
{
    public const int MixSampleRate = 48000;
    public const int MixChannels = 2;

    private static readonly Regex Integrated = new(@"^\s*I:\s*(-?[0-9.]+|-inf)\s*LUFS", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    private static readonly Regex Peak = new(@"^\s*Peak:\s*(-?[0-9.]+|-inf)\s*dBFS", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Scans and reads the summary.</summary>
    public static async Task<ExportAudioMeasurement> MeasureAsync(string ffmpeg, ExportAudioSettings audio, string? inputPath,
        Func<Stream, CancellationToken, Task>? writeInput, CancellationToken cancellationToken)
        => ReadMeasurement(await ScanAsync(ffmpeg, audio, inputPath, writeInput, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Runs the R128 scan over <paramref name="inputPath"/>'s audio, or over the mix PCM <paramref name="writeInput"/> writes,
    /// and returns ffmpeg's log. Per-frame meter lines go to <paramref name="onLine"/> first; lines it takes are left out.
    /// </summary>
    public static Task<string> ScanAsync(string ffmpeg, ExportAudioSettings audio, string? inputPath,
        Func<Stream, CancellationToken, Task>? writeInput, CancellationToken cancellationToken, Func<string, bool>? onLine = null)
    {
        ArgumentNullException.ThrowIfNull(audio);
        var c = CultureInfo.InvariantCulture;
        string input = inputPath is not null
            ? $"-nostdin -i \"{inputPath}\" -vn"
            : $"-f f32le -ar {MixSampleRate.ToString(c)} -ac {MixChannels.ToString(c)} -i pipe:0";
        string layout = audio.Channels == 1 ? "mono" : "stereo";
        string meter = onLine is null ? "ebur128=peak=true" : "ebur128=peak=true:metadata=1,ametadata=mode=print";
        string args = $"-hide_banner -nostats -loglevel info {input} " +
                      $"-af aresample={audio.SampleRate.ToString(c)},aformat=channel_layouts={layout},{meter} -f null -";
        return RunAsync(ffmpeg, args, inputPath is null ? writeInput : null, cancellationToken, onLine);
    }

    /// <summary>The integrated loudness and true peak from an ebur128 summary.</summary>
    public static ExportAudioMeasurement ReadMeasurement(string log)
    {
        // The summary comes last; per-frame lines never carry "I:" at the start of a line.
        static double? Last(Regex pattern, string text, double floor)
        {
            var matches = pattern.Matches(text);
            if (matches.Count == 0) return null;
            string value = matches[^1].Groups[1].Value;
            if (value == "-inf" || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return null;
            return parsed <= floor ? null : parsed;
        }
        return new ExportAudioMeasurement(Last(Integrated, log, EbuR128LoudnessMeter.SilenceFloorLufs), Last(Peak, log, double.NegativeInfinity));
    }

    /// <summary>Gain to the loudness target, an optional -1 dBTP limiter, then the trim that corrects measured overshoot.</summary>
    public static string MasterFilter(ExportAudioSettings audio, double gainDb, bool limit, double outputTrimDb)
    {
        ArgumentNullException.ThrowIfNull(audio);
        var c = CultureInfo.InvariantCulture;
        var filters = new List<string> { "volume=" + gainDb.ToString("0.###", c) + "dB" };
        if (limit) filters.Add("alimiter=limit=" + Math.Pow(10, -1.0 / 20).ToString("0.####", c) + ":level=false");
        if (outputTrimDb != 0) filters.Add("volume=" + outputTrimDb.ToString("0.###", c) + "dB");
        return string.Join(',', filters);
    }

    /// <summary>
    /// Runs ffmpeg with <paramref name="arguments"/>; <paramref name="writeInput"/>, when given, writes stdin, which is then
    /// closed. Returns the log (stderr) less the lines <paramref name="onLine"/> took; a non-zero exit throws with it.
    /// </summary>
    public static async Task<string> RunAsync(string ffmpeg, string arguments, Func<Stream, CancellationToken, Task>? writeInput,
        CancellationToken cancellationToken, Func<string, bool>? onLine)
    {
        var psi = new ProcessStartInfo(ffmpeg, arguments)
        {
            RedirectStandardInput = writeInput is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start FFmpeg for audio.");
        using var kill = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        var log = new StringBuilder();
        var readLog = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                if (onLine is null || !onLine(line)) log.AppendLine(line);
        }, CancellationToken.None);
        var drain = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, CancellationToken.None);
        Exception? writeFailure = null;
        if (writeInput is not null)
        {
            try
            {
                await writeInput(process.StandardInput.BaseStream, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // ffmpeg stopped reading; its log says why.
                writeFailure = ex;
            }
            finally
            {
                try { process.StandardInput.Close(); } catch (IOException) { }
            }
        }
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await readLog.ConfigureAwait(false);
        await drain.ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg audio pass failed ({process.ExitCode}): {log.ToString().Trim()}", writeFailure);
        if (writeFailure is not null) throw writeFailure;
        return log.ToString();
    }
}
