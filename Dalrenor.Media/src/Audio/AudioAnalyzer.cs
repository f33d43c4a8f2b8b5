/*
 * Measures loudness, clipping, silence and optional dialogue-to-bed balance for a range of
 * timeline frames. AnalyzeSourceAsync decodes a source file's audio through an ffmpeg process and
 * supplies it, zero-filled where it starts before the audio stream, as the mix reader for
 * AnalyzeAsync. AnalyzeAsync pulls PCM in chunks of about one second, in ascending frame order. It
 * records per-frame clipping and silence and writes the same bytes into ExportAudioMaster's scan
 * stream. It parses the meter lines the scan prints for momentary, short-term and range values,
 * and combines them with the scan's integrated loudness and true peak.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Conforms exported audio and turns its PCM into frame-accurate inspection results.</summary>
public static class AudioAnalyzer
{
    const int SampleRate = 48000;
    const int Channels = 2;
    /// <summary>
    /// Limit on separate spans per collector; extending the last span by an adjacent frame does not
    /// count against it.
    /// </summary>
    const int MaxSpans = 128;
    const double SilenceMeanSquare = 0.000001d; // -60 dBFS.
    const double DialogueMeanSquare = 0.00001d; // -50 dBFS.
    /// <summary>Streams bounded source PCM without storing whole-feature arrays.</summary>
    public static async Task<AudioAnalysisResult> AnalyzeSourceAsync(string path, MediaProbeResult info, FrameRate rate, int startFrame, int endFrame, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfNegative(startFrame);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(endFrame, startFrame);
        if (!info.HasAudio) throw new InvalidOperationException("Source has no audio stream.");
        // Both values are in 48 kHz sample frames, not interleaved samples.
        long offset = rate.SampleOffset(startFrame, SampleRate);
        long count = rate.SampleOffset(endFrame, SampleRate) - offset;
        AudioReadPlan plan = FfmpegAudioSource.PlanRead(info.AudioStartSeconds, offset / (double)SampleRate, count / (double)SampleRate, SampleRate);
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using Process? decoder = plan.DecodeSeconds is > 0 ? FfmpegAudioSource.StartDecoder(path, SampleRate, Channels, plan.SeekSeconds, plan.DecodeSeconds) : null;
        using var kill = decoder is null ? default : ProcessCancellation.KillOnCancellation(decoder, lifetime.Token);
        // Standard error is read concurrently so a full error pipe cannot stall the decoder while
        // stdout is being consumed.
        Task<string>? errors = decoder?.StandardError.ReadToEndAsync();
        // Sample frames at the start of the range that come before the decoded audio; they are
        // left as zeros and never read from the decoder.
        long leading = Math.Min(count, plan.LeadFrames);
        try
        {
            // The callback keeps state in leading and in the decoder's stream position, so it only
            // works because AnalyzeAsync asks for ranges once each, in ascending order.
            AudioAnalysisResult analysis = await AnalyzeAsync(rate, startFrame, endFrame, (start, frames) =>
            {
                // Sample frames covered by this request, using the same frame-to-sample mapping as
                // AnalyzeAsync so the chunk length passes its alignment check.
                int value = checked((int)(rate.SampleOffset(start + frames, SampleRate) - rate.SampleOffset(start, SampleRate)));
                int read = (int)Math.Min(value, leading);
                leading -= read;
                // The new array starts zeroed, which supplies the silent lead frames and any tail
                // the decoder did not deliver.
                var chunk = new float[checked(value * Channels)];
                if (decoder is not null && read < value)
                {
                    Span<byte> bytes = MemoryMarshal.AsBytes(chunk.AsSpan(read * Channels));
                    // A short read at end of stream is allowed and leaves zeros, but a byte count
                    // that is not a whole stereo float frame is rejected.
                    if (decoder.StandardOutput.BaseStream.ReadAtLeast(bytes, bytes.Length, false) % (Channels * sizeof(float)) != 0)
                        throw new InvalidDataException("Incomplete audio sample frame.");
                }
                return chunk;
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (decoder is not null)
            {
                // Any decoder output past the requested range is drained so the process can finish
                // writing and exit before its exit code is checked.
                await decoder.StandardOutput.BaseStream.CopyToAsync(Stream.Null, cancellationToken).ConfigureAwait(false);
                await decoder.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                if (decoder.ExitCode != 0) throw new InvalidOperationException($"Audio decode failed ({decoder.ExitCode}): {await errors!.ConfigureAwait(false)}");
            }
            return analysis;
        }
        finally
        {
            // Cancelling the linked source triggers the kill registration, so a decoder still
            // running after an exception is stopped; the waits then ensure the process and its
            // error reader have finished before disposal.
            lifetime.Cancel();
            if (decoder is not null) { await decoder.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); await errors!.ConfigureAwait(false); }
        }
    }
    /// <summary>Analyzes exactly the supplied frames with the export mastering chain.</summary>
    /// <param name="rate">Timeline rate used to conform frame spans to 48 kHz PCM.</param>
    /// <param name="startFrame">Inclusive first timeline frame.</param>
    /// <param name="endFrame">Exclusive last timeline frame.</param>
    /// <param name="readMix">Streams float stereo PCM for requested frame ranges.</param>
    /// <param name="readBed">Optional same-range stereo PCM used only for comparison.</param>
    public static async Task<AudioAnalysisResult> AnalyzeAsync(FrameRate rate, int startFrame, int endFrame,
        Func<int, int, float[]> readMix, Func<int, int, float[]>? readBed = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(readMix);
        ArgumentOutOfRangeException.ThrowIfNegative(startFrame);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(endFrame, startFrame);
        long offset = rate.SampleOffset(startFrame, SampleRate);
        // Interleaved sample total, used as the divisor for the overall RMS.
        long sampleCount = (rate.SampleOffset(endFrame, SampleRate) - offset) * Channels;
        var clipping = new SpanCollector();
        var silence = new SpanCollector();
        var comparison = readBed is null ? null : new DialogueComparison();
        long clippedSamples = 0;
        double sumSquares = 0;
        int? quietStart = null;
        double? maxMomentary = null;
        double? maxShort = null;
        var rangeWindows = new List<double>();
        int meterTicks = 0;
        // Closes an open quiet run at end and keeps it only if it spans at least SampleRate / 2
        // sample frames, half a second.
        void CompleteSilence(int end)
        {
            if (quietStart is { } start && rate.SampleOffset(end, SampleRate) - rate.SampleOffset(start, SampleRate) >= SampleRate / 2)
                silence.Add(start, end);
            quietStart = null;
        }
        ExportAudioMeasurement measurement = ExportAudioMaster.ReadMeasurement(await ExportAudioMaster.ScanAsync(
            FFmpegResolver.GetFFmpegPath(), new ExportAudioSettings { SampleRate = SampleRate, Channels = Channels }, null,
            async (stream, ct) =>
            {
                int start = startFrame;
                while (start < endFrame)
                {
                    ct.ThrowIfCancellationRequested();
                    // Chunks are rate.Nominal frames, at least one, and the last chunk is cut at
                    // endFrame.
                    int frames = Math.Min(Math.Max(1, rate.Nominal), endFrame - start);
                    long at = rate.SampleOffset(start, SampleRate);
                    int count = checked((int)((rate.SampleOffset(start + frames, SampleRate) - at) * Channels));
                    float[] mix = readMix(start, frames);
                    float[]? bed = readBed?.Invoke(start, frames);
                    // The && binds tighter than ||, so the bed length is checked only when a bed
                    // reader was supplied.
                    if (mix.Length != count || readBed is not null && bed?.Length != count)
                        throw new InvalidDataException("Audio inspection requires aligned stereo PCM for the requested frame range.");
                    int sample = 0;
                    for (int frame = start; frame < start + frames; frame++)
                    {
                        // Frame boundaries are recomputed per frame relative to the chunk start,
                        // because frames may cover different sample counts.
                        int next = checked((int)((rate.SampleOffset(frame + 1, SampleRate) - at) * Channels));
                        int frameSamples = next - sample;
                        double energy = 0;
                        long clipsBefore = clippedSamples;
                        for (; sample < next; sample++)
                        {
                            double value = mix[sample];
                            if (!double.IsFinite(value))
                                throw new InvalidDataException("Audio inspection received non-finite PCM.");
                            double square = value * value;
                            energy += square;
                            if (Math.Abs(value) >= 1) clippedSamples++;
                            if (bed is not null) comparison!.Add(square, bed[sample]);
                        }
                        sumSquares += energy;
                        // A frame joins the clipping spans if any of its samples reached full
                        // scale; consecutive frames merge into one span.
                        if (clippedSamples != clipsBefore) clipping.Add(frame, frame + 1);
                        // Comparing total energy with threshold × sample count is the same as
                        // comparing the frame's mean square with SilenceMeanSquare; ??= keeps the
                        // first quiet frame of a run.
                        if (energy <= SilenceMeanSquare * frameSamples) quietStart ??= frame;
                        else CompleteSilence(frame);
                    }
                    // The float samples are written as raw bytes in the machine's byte order, so
                    // the scan reads exactly the PCM that was measured here.
                    byte[] sourceBytes = new byte[checked(mix.Length * sizeof(float))];
                    Buffer.BlockCopy(mix, 0, sourceBytes, 0, sourceBytes.Length);
                    await stream.WriteAsync(sourceBytes, ct).ConfigureAwait(false);
                    start += frames;
                }
                // Closes a quiet run that lasts to the end of the range.
                CompleteSilence(endFrame);
            }, cancellationToken, line =>
            {
                // Returns false for lines not from the ametadata filter, and true for all other
                // lines whether or not a value was read.
                if (!line.StartsWith("[Parsed_ametadata_", StringComparison.Ordinal)) return false;
                int value = line.IndexOf("] lavfi.r128.", StringComparison.Ordinal);
                if (value < 0) return true;
                ReadOnlySpan<char> reading = line.AsSpan(value + "] lavfi.r128.".Length);
                // The first character picks the meter and the number is parsed from the third
                // character on.
                if (reading.Length < 3 || !double.TryParse(reading[2..], CultureInfo.InvariantCulture, out double db)) return true;
                // The first few momentary readings are skipped so the meter's warm-up does not set
                // the maximum; silent windows read nan and are skipped too.
                if (reading[0] == 'M' && ++meterTicks >= 4 && double.IsFinite(db)) maxMomentary = Math.Max(maxMomentary ?? double.NegativeInfinity, db);
                // Short-term readings count only after 30 momentary ticks; windows below -70 are
                // left out of the range calculation as an absolute gate.
                if (reading[0] == 'S' && meterTicks >= 30 && double.IsFinite(db))
                {
                    maxShort = Math.Max(maxShort ?? double.NegativeInfinity, db);
                    if (db >= -70) rangeWindows.Add(db);
                }
                return true;
            }).ConfigureAwait(false));
        // Overall RMS in dB from every interleaved sample; all-zero input gives null, and the peak
        // momentary and short-term values are then reported as null too.
        double? rms = sumSquares > 0 ? 10 * Math.Log10(sumSquares / sampleCount) : null;
        return new AudioAnalysisResult(measurement.IntegratedLufs, rms is null ? null : maxShort, rms is null ? null : maxMomentary,
            LoudnessRange(rangeWindows), rms, measurement.TruePeakDbtp, clippedSamples, clipping.Spans, silence.Spans,
            comparison?.Median(), clipping.Truncated, silence.Truncated);
    }
    /// <summary>
    /// Relative-gated spread of short-term readings: windows more than 20 dB below their power mean
    /// are dropped, then the 10th percentile is subtracted from the 95th. For readings -30 and -20
    /// the power mean is about -22.6, the gate is about -42.6, both remain, and indices 1 and 0
    /// give 10. The loudest window is never below the power mean, so the list cannot end up empty.
    /// The list is modified in place.
    /// </summary>
    static double? LoudnessRange(List<double> windows)
    {
        if (windows.Count == 0) return null;
        double gate = 10 * Math.Log10(windows.Average(db => Math.Pow(10, db / 10))) - 20;
        windows.RemoveAll(db => db < gate);
        windows.Sort();
        int Index(double fraction) => (int)Math.Round((windows.Count - 1) * fraction, MidpointRounding.AwayFromZero);
        return windows[Index(.95)] - windows[Index(.10)];
    }
    sealed class SpanCollector
    {
        public List<AudioAnalysisSpan> Spans { get; } = [];
        public bool Truncated { get; private set; }
        public void Add(int start, int end)
        {
            // A span starting where the previous one ended extends it, even after the cap is
            // reached; only a new separate span past MaxSpans sets Truncated.
            if (Spans.Count > 0 && Spans[^1].EndFrame == start) Spans[^1] = Spans[^1] with { EndFrame = end };
            else if (Spans.Count < MaxSpans) Spans.Add(new(start, end));
            else Truncated = true;
        }
    }
    sealed class DialogueComparison
    {
        /// <summary>
        /// Counts interleaved values, so 9600 means 4800 stereo sample frames, a tenth of a second.
        /// </summary>
        const int Window = SampleRate / 5;
        readonly List<double> _differences = [];
        int _samples;
        double _voiceEnergy, _bedEnergy;
        public void Add(double voiceSquare, double bed)
        {
            if (!double.IsFinite(bed)) throw new InvalidDataException("Comparison audio contains non-finite PCM.");
            _voiceEnergy += voiceSquare;
            _bedEnergy += bed * bed;
            if (++_samples != Window) return;
            // A window is kept only if the mix's mean square exceeds DialogueMeanSquare and the
            // bed has energy; the entry is the mix-to-bed energy ratio in dB. A partial window at
            // the end is discarded.
            if (_voiceEnergy > DialogueMeanSquare * Window && _bedEnergy > 0) _differences.Add(10 * Math.Log10(_voiceEnergy / _bedEnergy));
            _samples = 0;
            _voiceEnergy = _bedEnergy = 0;
        }
        public double? Median()
        {
            if (_differences.Count == 0) return null;
            _differences.Sort();
            int upper = _differences.Count / 2;
            // For an odd count both indices point to the middle entry; for 4 entries they are 2
            // and 1, so their average is taken.
            return (_differences[upper] + _differences[(_differences.Count - 1) / 2]) / 2;
        }
    }
}
