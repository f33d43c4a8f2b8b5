/*
 * Runs each audio analyser on a signal built with ffmpeg and checks its output against ranges
 * worked out from how the signal was made. The analysers covered are waveform peaks, silence
 * ranges, beat tempo, EBU R128 loudness, a denoise effect and loudness-jump moments. The waveform
 * and silence tests share the tone–gap–tone file from ToneGapTone. The denoise test sends its file
 * through TimelineAudioDecoder and AudioMixer the way a timeline is played. Rms measures that
 * test's dry and wet output over one-second windows.
 */
using Dalrenor.Core.Models;
using Dalrenor.Media.Audio;
using Xunit;

namespace Dalrenor.Tests.Media;

public class AudioAnalysisTests
{
    // One second of 440 Hz tone, 1.5 s of silence, one second of tone.
    internal static string ToneGapTone() => TestMedia.Make("tone-gap-tone.wav",
        "-f lavfi -i sine=frequency=440:duration=1 -f lavfi -i anullsrc=r=44100:cl=mono -f lavfi -i sine=frequency=440:duration=1 " +
        "-filter_complex \"[1]atrim=duration=1.5[gap];[0][gap][2]concat=n=3:v=0:a=1\" -ar 44100 -ac 1");

    [Fact]
    public async Task WaveformPeaksFollowTheSignal()
    {
        // The file is 3.5 s long, so an even split gives seven buckets of 0.5 s each. Bucket 3
        // then covers 1.5–2.0 s, wholly inside the 1.0–2.5 s gap. Buckets 0 and 6 cover 0–0.5 s
        // and 3.0–3.5 s, which are both tone.
        float[] peaks = await new WaveformExtractor().ExtractAsync(ToneGapTone(), 7);

        Assert.Equal(7, peaks.Length);
        // The sine source's amplitude is 1/8.
        Assert.InRange(peaks[0], 0.1f, 0.15f);
        // Bucket 3 should hold true silence, so the limit is far below the tone's 0.125 peak; the
        // message reports the value that was found.
        Assert.True(peaks[3] < 0.001f, $"gap bucket {peaks[3]}");
        Assert.InRange(peaks[6], 0.1f, 0.15f);
    }

    [Fact]
    public async Task SilenceDetectorFindsTheGapInsideItsPadding()
    {
        // The true gap runs from 1.0 s to 2.5 s. The test expects the reported range to sit about
        // 0.1–0.2 s inside each edge, at 1.1–1.2 s and 2.3–2.4 s.
        var ranges = await new SilenceDetector().DetectAsync(ToneGapTone());

        // Single fails if the tones on either side of the gap produce a range of their own.
        var gap = Assert.Single(ranges);
        Assert.InRange(gap.Start, 1.1, 1.2);
        Assert.InRange(gap.End, 2.3, 2.4);
    }

    [Fact]
    public async Task BeatDetectorFindsTheClickTempo()
    {
        // A 20 ms click every half second: 120 BPM.
        string clicks = TestMedia.Make("clicks-120.wav",
            "-f lavfi -i \"aevalsrc='if(lt(mod(t,0.5),0.02),0.8*sin(2*PI*1000*t),0)':s=44100:d=10\"");

        // Ten seconds at one click per 0.5 s gives 20 clicks, at 0, 0.5, … 9.5 s.
        var analysis = await new EnergyFluxBeatDetector().DetectAsync(clicks);

        // 60 s / 0.5 s = 120 BPM; the range allows 2 BPM either way.
        Assert.InRange(analysis.Bpm, 118, 122);
        Assert.InRange(analysis.Beats.Length, 18, 21);
        // Zip pairs each beat with the next one, so every gap between neighbouring beats must be
        // within 50 ms of the 0.5 s click period.
        Assert.All(analysis.Beats.Zip(analysis.Beats.Skip(1)), pair => Assert.InRange(pair.Second - pair.First, 0.45, 0.55));
        // The range brackets 5, which is one downbeat for every four of the 20 clicks.
        Assert.InRange(analysis.Downbeats.Length, 4, 6);
    }

    [Fact]
    public async Task LoudnessOfAKnownSineMatchesR128()
    {
        // A full-scale 1 kHz sine in one channel reads -3.01 LUFS, so one at amplitude 1/8 (-18.06 dBFS) reads -21.07.
        string sine = TestMedia.Make("sine-1k.wav", "-f lavfi -i sine=frequency=1000:duration=4 -ar 48000");
        // The file is decoded at 48 kHz with one channel, matching the rate the sine was generated
        // at.
        var audio = await new FfmpegAudioSource().ReadAudioAsync(sine, 48000, 1);

        var series = EbuR128LoudnessMeter.Measure(audio.Samples, audio.SampleRate, audio.ChannelCount);

        // Both ranges sit about half an LU either side of the expected -21.07 LUFS.
        Assert.InRange(series.MomentaryLufs[20], -21.6, -20.6);
        Assert.InRange(series.ShortTermLufs[35], -21.6, -20.6);
    }

    [Fact]
    public async Task DenoiseEffectQuietsTheNoiseBedAndKeepsTheTone()
    {
        // Two seconds of a faint noise bed with a tone over its second half.
        string noisy = TestMedia.Make("noisy-tone.wav",
            "-f lavfi -i anoisesrc=a=0.01:c=white:d=2:r=48000 -f lavfi -i sine=frequency=300:duration=1:sample_rate=48000 " +
            "-filter_complex \"[1]adelay=1000,volume=3[t];[0][t]amix=inputs=2:normalize=0\" -ac 1");
        // Builds a one-clip, 2 s timeline with the given effects, decodes it through a resolver
        // that maps every ref to the noisy file, and mixes frames 0–50 at 48 kHz mono. With no
        // effects, the call gives the dry reference.
        async Task<float[]> Timeline(params Effect[] effects)
        {
            var timeline = new Timeline
            {
                Fps = 25,
                Tracks = [new Track { Type = ClipType.audio, Clips = [new Clip
                {
                    // 50 frames at 25 fps is 2 s, the noise file's full length.
                    MediaRef = "noisy", MediaType = ClipType.audio, SourceClipType = ClipType.audio, DurationFrames = 50, Effects = [.. effects],
                }] }],
            };
            var decoded = await new TimelineAudioDecoder().DecodeAsync(timeline, _ => noisy, 48000, 1);
            return AudioMixer.Mix(decoded.Segments, 0, 50, timeline.Rate, 48000, 1, false);
        }

        float[] dry = await Timeline();
        // Only the effect's amount is set; the noise and tone readings below show how strongly it
        // acts.
        float[] wet = await Timeline(new Effect { Type = "audio.denoise", Params = { ["amount"] = new EffectParam { Value = 1.0 } } });

        // The first 48000 samples are the first second, which is noise only because the tone is
        // delayed by 1000 ms. Samples 48000–96000 are the second second, where the tone plays over
        // the noise.
        double noiseBefore = Rms(dry, 0, 48000), noiseAfter = Rms(wet, 0, 48000);
        double toneBefore = Rms(dry, 48000, 96000), toneAfter = Rms(wet, 48000, 96000);
        // The denoiser must at least halve the noise RMS while keeping at least 80 % of the tone's
        // RMS.
        Assert.True(noiseAfter < noiseBefore * 0.5, $"noise {noiseBefore} -> {noiseAfter}");
        Assert.True(toneAfter > toneBefore * 0.8, $"tone {toneBefore} -> {toneAfter}");
    }

    /// <summary>
    /// Computes the RMS over the half-open range [start, end). When start equals end, 0/0 gives
    /// NaN, and so does the square root.
    /// </summary>
    private static double Rms(float[] samples, int start, int end)
    {
        double sum = 0;
        // Each square is formed in double, which keeps precision while summing tens of thousands
        // of small float values.
        for (int i = start; i < end; i++) sum += samples[i] * (double)samples[i];
        return Math.Sqrt(sum / (end - start));
    }

    [Fact]
    public async Task AudioMomentsMarkTheLoudnessJump()
    {
        // A quiet bed for six seconds, three loud seconds, then quiet again.
        string bed = TestMedia.Make("quiet-loud-quiet.wav",
            "-f lavfi -i \"aevalsrc='if(between(t,6,9),0.5,0.02)*sin(2*PI*500*t)':s=48000:d=12\"");

        // The detector keeps its results in a moment cache under a temp directory.
        var result = await new AudioMomentDetector(new Dalrenor.Media.Analysis.MomentAnalysisCache(TestMedia.TempPath("audio-moments")))
            .DetectAsync(bed, "bed", new AudioMomentDetectionOptions());

        // The only moment expected is the rise at 6 s. The loud part is 0.5 against 0.02, 25 times
        // the amplitude, and the fall at 9 s must not produce a second moment.
        var jump = Assert.Single(result.Moments);
        // The start may fall up to 0.2 s before or 0.3 s after the true 6 s edge.
        Assert.InRange(jump.StartSeconds, 5.8, 6.3);
        Assert.InRange(jump.Score, 0.9, 1.0);
    }
}
