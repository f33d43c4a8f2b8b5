/*
 * Plays a timeline's mixed audio through a shared-mode WASAPI output. A nested provider feeds it
 * the program's interleaved float samples from a movable read position. TryLoad must succeed
 * before any playback call; until then every call returns without doing anything. Seeks move the
 * provider's position. A scrub sets a sample limit so that only a short burst plays. Errors the
 * device reports when playback stops are passed on through DeviceError as message text.
 */
using NAudio.Wave;
using Dalrenor.Media.Audio;

namespace Dalrenor.App.Audio;

internal sealed class TimelineAudioPlayback : IDisposable
{
    /// <summary>
    /// Set together in TryLoad and cleared together in Clear, so IsReady depends on both.
    /// </summary>
    private WasapiOut? _output;
    private TimelinePcmWaveProvider? _provider;

    public bool IsReady => _output is not null && _provider is not null;

    public event Action<string>? DeviceError;

    public bool TryLoad(TimelineAudioProgram program, out string? error)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Drops any earlier output first, so a failed load leaves the player not ready rather than
        // still holding the old program.
        Clear();
        try
        {
            _provider = new TimelinePcmWaveProvider(program);
            // Shared mode with event-driven buffer filling and an 80 ms latency request.
            _output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync: true, latency: 80);
            // Hooked before Init so that stops caused by device errors are always reported; Clear
            // unhooks it before disposing.
            _output.PlaybackStopped += Output_PlaybackStopped;
            _output.Init(_provider);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // Releases whatever was built before the failure, so IsReady stays false.
            Clear();
            return false;
        }
    }

    public void PlayFromFrame(int frame)
    {
        if (_output is null || _provider is null) return;
        _provider.ClearLimit();
        _provider.SeekToFrame(frame);
        _output.Play();
    }

    public void PauseAtFrame(int frame)
    {
        if (_output is null || _provider is null) return;
        // Pauses before moving the position, so the next Play continues from the given frame and
        // not from the old one.
        _output.Pause();
        _provider.SeekToFrame(frame);
    }

    public void SeekToFrame(int frame, bool resume)
    {
        if (_output is null || _provider is null) return;
        // Stops the output before moving the read position, so no buffered audio from the old
        // position keeps playing.
        _output.Stop();
        _provider.ClearLimit();
        _provider.SeekToFrame(frame);
        if (resume) _output.Play();
    }

    public void PlayScrubAtFrame(int frame, TimeSpan? duration = null)
    {
        if (_output is null || _provider is null) return;
        _output.Stop();
        _provider.SeekToFrame(frame);
        // Burst length in sample frames, rounded up and never below 1. For example, the default 80
        // ms at 48000 Hz gives 0.08 × 48000 = 3840 frames. The limit is set after the seek because
        // SeekToFrame clears it.
        _provider.LimitToSampleFrames(Math.Max(1, (int)Math.Ceiling((duration ?? TimeSpan.FromMilliseconds(80)).TotalSeconds * _provider.WaveFormat.SampleRate)));
        _output.Play();
    }

    public void StopScrub()
    {
        if (_output is null || _provider is null) return;
        _output.Stop();
        _provider.ClearLimit();
    }

    public void Clear()
    {
        if (_output is not null)
        {
            _output.PlaybackStopped -= Output_PlaybackStopped;
            _output.Stop();
            _output.Dispose();
        }

        _output = null;
        _provider = null;
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Only stops that carry an exception are reported; a normal end of data raises nothing.
    /// </summary>
    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
            DeviceError?.Invoke(e.Exception.Message);
    }

    /// <summary>
    /// Serves the program's float samples as raw bytes. Positions and limits count interleaved
    /// samples, not bytes or frames.
    /// </summary>
    private sealed class TimelinePcmWaveProvider : IWaveProvider
    {
        private readonly TimelineAudioProgram _program;
        private readonly object _sync = new();
        private int _position;
        /// <summary>
        /// Exclusive end index into Samples; null means read to the end of the program.
        /// </summary>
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
            // Converts frames to interleaved samples, for example 3840 frames × 2 channels = 7680.
            // checked throws on overflow instead of wrapping. The limit is clamped to the length
            // of the sample array.
            var sampleCount = checked(sampleFrames * WaveFormat.Channels);
            _limit = Math.Min(_program.Samples.Length, checked(_position + sampleCount));
        }

        public void ClearLimit() => _limit = null;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Reads up to the nearer of the limit and the array end. For example, a 4096-byte
            // request asks for 1024 floats and is cut down to the samples left. Returning 0 tells
            // NAudio there is no more data.
            lock (_sync)
            {
                var end = Math.Min(_program.Samples.Length, _limit ?? _program.Samples.Length);
                var available = Math.Max(0, end - _position);
                var sampleCount = Math.Min(count / sizeof(float), available);
                if (sampleCount == 0) return 0;
                Buffer.BlockCopy(_program.Samples, _position * sizeof(float), buffer, offset, sampleCount * sizeof(float));
                _position += sampleCount;
                return sampleCount * sizeof(float);
            }
        }
    }
}
