using Dalrenor.Core.Audio;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Beat tracking from the energy flux of the decoded audio: the rise in log energy from one short frame to the next
/// marks onsets; the tempo is the strongest autocorrelation lag of that onset curve between 60 and 200 BPM; beats
/// are laid on the best-fitting phase of that period and snapped to the nearest onset peak; every fourth beat,
/// starting where onsets are strongest, is a downbeat.
/// </summary>
public sealed class EnergyFluxBeatDetector : IBeatDetector
{
    public const int SampleRate = 22050;
    private const int Hop = 441; // 20 ms frames
    private const double MinBpm = 60, MaxBpm = 200;
    private readonly IAudioSource _audioSource;

    public EnergyFluxBeatDetector(IAudioSource? audioSource = null) => _audioSource = audioSource ?? new FfmpegAudioSource();

    public async Task<BeatAnalysis> DetectAsync(string mediaPath, CancellationToken cancellationToken = default)
    {
        var audio = await _audioSource.ReadAudioAsync(mediaPath, SampleRate, 1, cancellationToken: cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return Analyze(audio.Samples, audio.SampleRate);
    }

    /// <summary>Beats in mono samples; silence or too little audio gives <see cref="BeatAnalysis.Empty"/>.</summary>
    public static BeatAnalysis Analyze(float[] mono, int sampleRate)
    {
        int hop = Math.Max(1, sampleRate * Hop / SampleRate);
        int frames = mono.Length / hop;
        double frameSeconds = hop / (double)sampleRate;
        if (frames < 8) return BeatAnalysis.Empty;

        var energy = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int i = f * hop; i < (f + 1) * hop; i++) sum += mono[i] * (double)mono[i];
            energy[f] = Math.Log10(1e-10 + sum / hop);
        }
        var flux = new double[frames];
        for (int f = 1; f < frames; f++) flux[f] = Math.Max(0, energy[f] - energy[f - 1]);
        if (flux.Max() <= 0.1) return BeatAnalysis.Empty;

        // Tempo: the autocorrelation lag with the most weight inside the allowed range.
        int minLag = Math.Max(1, (int)Math.Round(60.0 / MaxBpm / frameSeconds));
        int maxLag = Math.Min(frames / 2, (int)Math.Round(60.0 / MinBpm / frameSeconds));
        if (maxLag <= minLag) return BeatAnalysis.Empty;
        int bestLag = minLag;
        double bestScore = double.MinValue;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            double score = Correlate(flux, lag);
            if (score > bestScore * 1.0001)
            {
                bestScore = score;
                bestLag = lag;
            }
        }
        // Refine the period to a fraction of a frame with a parabola through the neighbouring lags.
        double period = bestLag;
        if (bestLag > minLag && bestLag < maxLag)
        {
            double a = Correlate(flux, bestLag - 1), b = Correlate(flux, bestLag), c = Correlate(flux, bestLag + 1);
            double denominator = a - 2 * b + c;
            if (denominator < 0) period = bestLag + 0.5 * (a - c) / denominator;
        }

        // Phase: the offset whose beat grid collects the most onset energy.
        int bestPhase = 0;
        double bestPhaseScore = double.MinValue;
        for (int phase = 0; phase < bestLag; phase++)
        {
            double score = 0;
            for (double t = phase; t < frames; t += period) score += flux[Math.Min(frames - 1, (int)Math.Round(t))];
            if (score > bestPhaseScore)
            {
                bestPhaseScore = score;
                bestPhase = phase;
            }
        }

        var beats = new List<double>();
        int window = Math.Max(1, bestLag / 4);
        for (double t = bestPhase; t < frames; t += period)
        {
            int center = (int)Math.Round(t), peak = Math.Min(center, frames - 1);
            for (int f = Math.Max(0, center - window); f <= Math.Min(frames - 1, center + window); f++)
                if (flux[f] > flux[peak]) peak = f;
            double seconds = peak * frameSeconds;
            if (beats.Count == 0 || seconds > beats[^1]) beats.Add(seconds);
        }

        int downbeatOffset = 0;
        double strongest = double.MinValue;
        for (int offset = 0; offset < Math.Min(4, beats.Count); offset++)
        {
            double sum = 0;
            for (int i = offset; i < beats.Count; i += 4) sum += flux[Math.Min(frames - 1, (int)Math.Round(beats[i] / frameSeconds))];
            if (sum > strongest)
            {
                strongest = sum;
                downbeatOffset = offset;
            }
        }

        return new BeatAnalysis
        {
            Bpm = 60.0 / (period * frameSeconds),
            Beats = beats.ToArray(),
            Downbeats = beats.Where((_, i) => i >= downbeatOffset && (i - downbeatOffset) % 4 == 0).ToArray(),
        };
    }

    private static double Correlate(double[] flux, int lag)
    {
        double score = 0;
        for (int f = lag; f < flux.Length; f++) score += flux[f] * flux[f - lag];
        return score / (flux.Length - lag);
    }
}
