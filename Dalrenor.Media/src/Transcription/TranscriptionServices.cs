using System.Diagnostics;
using Dalrenor.Core.Account;
using Dalrenor.Core.Transcription;

namespace Dalrenor.Media.Transcription;

/// <summary>
/// Picks the transcription provider: the override when one is set (tests, demos), else cloud transcription through the
/// hosted gateway when asked for, else Whisper on this machine. Owns the lifetime of cloud requests: stopping cancels
/// the running ones, resuming picks up the requests a previous run left pending.
/// </summary>
public static class TranscriptionServices
{
    private static readonly object Gate = new();
    private static CancellationTokenSource _cloudLifetime = new();

    /// <summary>When set, every <see cref="Resolve()"/> returns it.</summary>
    public static ITranscriptionProvider? Override { get; set; }

    /// <summary>Whether the override is the sample-transcript provider (demo captions).</summary>
    public static bool UseFakeProvider => Override is FakeTranscriptionProvider;

    public static ITranscriptionProvider Resolve() => Resolve(cloud: false, progress: null);

    public static ITranscriptionProvider Resolve(bool cloud, IProgress<string>? progress)
    {
        if (Override is { } chosen) return chosen;
        if (!cloud) return new WhisperNetTranscriptionProvider();
        CancellationToken lifetime;
        lock (Gate) lifetime = _cloudLifetime.Token;
        return new CloudTranscriptionProvider(new FfmpegPcmWavPreparer(), CreateCloudClient, progress, lifetime);
    }

    /// <summary>Cancels every running cloud request (on shutdown or sign-out) and waits briefly for them to settle.</summary>
    public static async Task StopCloudRequestsAsync()
    {
        lock (Gate) _cloudLifetime.Cancel();
        await HostedTranscriptionClient.CancelActiveAsync().ConfigureAwait(false);
    }

    /// <summary>Allows cloud requests again and, when signed in, resumes the ones left pending.</summary>
    public static void ResumeCloudRequests()
    {
        CancellationToken lifetime;
        lock (Gate)
        {
            if (_cloudLifetime.IsCancellationRequested) _cloudLifetime = new CancellationTokenSource();
            lifetime = _cloudLifetime.Token;
        }
        if (!HostedEndpoints.GatewayConfigured() || !HostedRuntime.IsSignedIn) return;
        _ = Task.Run(async () =>
        {
            try { await CreateCloudClient().ResumePendingAsync(new FfmpegPcmWavPreparer(), lifetime).ConfigureAwait(false); }
            catch (Exception) when (lifetime.IsCancellationRequested) { }
            catch (HostedApiException) { }
            catch (HttpRequestException) { }
        }, CancellationToken.None);
    }

    private static HostedTranscriptionClient CreateCloudClient() =>
        new(HostedEndpoints.ResolveGatewayUrl(), () => HostedRuntime.AccessToken);

    /// <summary>Any media to a 16 kHz mono 16-bit PCM WAV through ffmpeg.</summary>
    private sealed class FfmpegPcmWavPreparer : IPcmWavPreparer
    {
        public async Task<PreparedPcmWav> PrepareAsync(string mediaPath, CancellationToken cancellationToken = default)
        {
            var psi = new ProcessStartInfo(FFmpegResolver.GetFFmpegPath())
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-i", mediaPath, "-vn", "-ac", "1", "-ar", "16000",
                         "-c:a", "pcm_s16le", "-f", "wav", "pipe:1" })
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start FFmpeg for audio preparation.");
            using var kill = ProcessCancellation.KillOnCancellation(process, cancellationToken);
            using var wav = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(wav, cancellationToken);
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await copy.ConfigureAwait(false);
            string stderr = await errors.ConfigureAwait(false);
            if (process.ExitCode != 0) throw new InvalidOperationException($"Audio preparation failed ({process.ExitCode}): {stderr.Trim()}");
            byte[] bytes = wav.ToArray();
            // Written to a pipe, the header could not be rewound to its final sizes: set them now.
            int data = bytes.AsSpan().IndexOf("data"u8);
            if (bytes.Length < 12 || data < 0 || data + 8 > bytes.Length) throw new InvalidDataException("FFmpeg did not write a WAV file.");
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(data + 4), bytes.Length - data - 8);
            return new PreparedPcmWav(bytes);
        }
    }
}
