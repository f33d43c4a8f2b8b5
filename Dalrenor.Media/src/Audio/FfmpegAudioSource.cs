using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Dalrenor.Media.Audio;

/// <summary>Where a bounded read starts: the input seek, how long to decode, and how many leading frames are silence.</summary>
public readonly record struct AudioReadPlan(double SeekSeconds, double? DecodeSeconds, long LeadFrames);

/// <summary>Decodes audio to interleaved float PCM with an ffmpeg process (f32le on stdout).</summary>
public sealed class FfmpegAudioSource : IAudioSource
{
    private readonly string? _ffmpegPath;

    public FfmpegAudioSource(string? ffmpegPath = null) => _ffmpegPath = ffmpegPath;

    public async Task<AudioBuffer> ReadAudioAsync(
        string path,
        int sampleRate,
        int channelCount,
        double startSeconds = 0,
        double? durationSeconds = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found.", path);
        using var process = StartDecoder(path, sampleRate, channelCount, Math.Max(0, startSeconds), durationSeconds, _ffmpegPath);
        using var kill = ProcessCancellation.KillOnCancellation(process, cancellationToken);
        using var pcm = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(pcm, cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await copy.ConfigureAwait(false);
        string stderr = await errors.ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Audio decode failed ({process.ExitCode}): {stderr.Trim()}");
        // A trailing partial sample frame is dropped.
        int frameBytes = channelCount * sizeof(float);
        int usable = (int)(pcm.Length / frameBytes) * frameBytes;
        var samples = new float[usable / sizeof(float)];
        pcm.GetBuffer().AsSpan(0, usable).CopyTo(MemoryMarshal.AsBytes(samples.AsSpan()));
        return new AudioBuffer(samples, sampleRate, channelCount);
    }

    /// <summary>
    /// Plans a read of <paramref name="durationSeconds"/> from <paramref name="startSeconds"/> on the file's clock, for an
    /// audio stream that starts <paramref name="audioStartSeconds"/> into the file: the part before the stream starts is
    /// silence and is not decoded.
    /// </summary>
    public static AudioReadPlan PlanRead(double audioStartSeconds, double startSeconds, double durationSeconds, int sampleRate)
    {
        double lead = Math.Clamp(audioStartSeconds - startSeconds, 0, Math.Max(0, durationSeconds));
        long leadFrames = (long)Math.Round(lead * sampleRate);
        double decode = durationSeconds - leadFrames / (double)sampleRate;
        return new AudioReadPlan(Math.Max(0, startSeconds) + leadFrames / (double)sampleRate, decode > 0 ? decode : null, leadFrames);
    }

    /// <summary>Starts ffmpeg writing <paramref name="channelCount"/>-channel f32le at <paramref name="sampleRate"/> to stdout.</summary>
    public static Process StartDecoder(string path, int sampleRate, int channelCount, double seekSeconds, double? decodeSeconds, string? ffmpegPath = null)
    {
        var c = CultureInfo.InvariantCulture;
        var psi = new ProcessStartInfo(ffmpegPath ?? FFmpegResolver.GetFFmpegPath())
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-nostdin" };
        if (seekSeconds > 0) args.AddRange(["-ss", seekSeconds.ToString("0.######", c)]);
        args.AddRange(["-i", path]);
        if (decodeSeconds is > 0) args.AddRange(["-t", decodeSeconds.Value.ToString("0.######", c)]);
        args.AddRange(["-vn", "-map", "0:a:0", "-ac", channelCount.ToString(c), "-ar", sampleRate.ToString(c), "-f", "f32le", "-acodec", "pcm_f32le", "pipe:1"]);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return Process.Start(psi) ?? throw new InvalidOperationException("Failed to start FFmpeg for audio decoding.");
    }
}
