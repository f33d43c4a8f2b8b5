/*
 * Plays a timeline's pre-rendered float samples through a shared-mode WASAPI output, covering
 * normal playback, seeking and short scrub bursts. TryLoad wires a nested provider that reads
 * straight from the program's interleaved sample array. Each other public method returns early
 * until a load has succeeded. Callers reposition the provider between Stop or Pause and Play.
 */
using NAudio.Wave;
using Dalrenor.Media.Audio;

namespace Dalrenor.App.Audio;

internal sealed class TimelineAudioPlayback : IDisposable
{
    private WasapiOut? _output;
    private TimelinePcmWaveProvider? _provider;

    public bool IsReady => _output is not null && _provider is not null;
    public event Action<string>? DeviceError;

    public bool TryLoad(TimelineAudioProgram program, out string? error)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Disposes any previous output first, so a reload never leaves two devices open.
        Clear();

        try
        {
            _provider = new TimelinePcmWaveProvider(program);
            _output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 80);
            _output.PlaybackStopped += Output_PlaybackStopped;
            _output.Init(_provider);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // Drops whatever was built before the failure, so IsReady stays false.
            Clear();
            return false;
        }
    }

    public void PlayFromFrame(int frame)
    {
        if (_output is null || _provider is null)
            return;

        _provider.ClearLimit();
        _provider.SeekToFrame(frame);
        _output.Play();
    }

    public void PauseAtFrame(int frame)
    {
        if (_output is null || _provider is null)
            return;

        // Pausing first halts further reads, so the seek sets where the next Play starts.
        _output.Pause();
        _provider.SeekToFrame(frame);
    }

    public void SeekToFrame(int frame, bool resume)
    {
        if (_output is null || _provider is null)
            return;

        _output.Stop();
        _provider.ClearLimit();
        _provider.SeekToFrame(frame);
        if (resume)
            _output.Play();
    }

    public void PlayScrubAtFrame(int frame, TimeSpan? duration = null)
    {
        if (_output is null || _provider is null)
            return;

        _output.Stop();
        _provider.SeekToFrame(frame);
        // The limit must follow the seek, because it is measured from the new position and
        // SeekToFrame clears any limit. The default 80 ms at 48 kHz gives ceil(0.08 × 48000) =
        // 3840 sample frames, and a zero duration still plays one frame.
        _provider.LimitToSampleFrames(Math.Max(1, (int)Math.Ceiling((duration ?? TimeSpan.FromMilliseconds(80)).TotalSeconds * _provider.WaveFormat.SampleRate)));
        _output.Play();
    }

    public void StopScrub()
    {
        if (_output is null || _provider is null)
            return;

        _output.Stop();
        _provider.ClearLimit();
    }

    public void Clear()
    {
        if (_output is not null)
        {
            // Unhooked before Stop, so a PlaybackStopped raised by teardown never reaches
            // DeviceError.
            _output.PlaybackStopped -= Output_PlaybackStopped;
            _output.Stop();
            _output.Dispose();
        }

        _output = null;
        _provider = null;
    }

    public void Dispose() => Clear();

    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Only stops that carry an exception are forwarded; ordinary stops stay silent.
        if (e.Exception is not null)
            DeviceError?.Invoke(e.Exception.Message);
    }

    private sealed class TimelinePcmWaveProvider : IWaveProvider
    {
        private readonly TimelineAudioProgram _program;
        private readonly object _sync = new();
        /// <summary>
        /// Index into the interleaved sample array, counted in floats rather than frames.
        /// </summary>
        private int _position;
        private int? _limit;

        public TimelinePcmWaveProvider(TimelineAudioProgram program)
        {
            _program = program;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(program.SampleRate, program.ChannelCount);
        }

        public WaveFormat WaveFormat { get; }

        public void SeekToFrame(int frame)
        {
            lock (_sync)
            {
                _position = _program.InterleavedSampleOffsetForFrame(frame);
                _limit = null;
            }
        }

        public void LimitToSampleFrames(int sampleFrames)
        {
            var sampleCount = checked(sampleFrames * WaveFormat.Channels);
            // Frames are converted to samples and the result is capped at the array length. For
            // example, 3840 stereo frames from position 1000 give 1000 + 7680 = 8680.
            _limit = Math.Min(_program.Samples.Length, checked(_position + sampleCount));
        }

        public void ClearLimit() => _limit = null;

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                // Copies as many whole floats as fit in count bytes and remain before the limit. A
                // count of 4096 allows 1024 floats, but with only 300 left it copies 1200 bytes,
                // and at the limit it returns 0.
                var end = Math.Min(_program.Samples.Length, _limit ?? _program.Samples.Length);
                var available = Math.Max(0, end - _position);
                var readableSamples = Math.Min(count / sizeof(float), available);
                if (readableSamples == 0)
                    return 0;

                Buffer.BlockCopy(_program.Samples, _position * sizeof(float), buffer, offset, readableSamples * sizeof(float));
                _position += readableSamples;
                return readableSamples * sizeof(float);
            }
        }
    }
}
