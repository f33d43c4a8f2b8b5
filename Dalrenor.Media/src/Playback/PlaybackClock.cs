/*
 * Tracks a playback position in frames by storing an anchor (a frame plus the time-source reading
 * taken when it was set) and deriving the current frame from the time elapsed since then, scaled
 * by rate and frame rate. Play, Pause, SeekToFrame and the setters that change timing reset the
 * anchor, so the position stays continuous across changes. The host calls Tick once per UI tick.
 * Tick handles loop wraps and end stops. FrameChanged is raised only when the frame differs from
 * the last one published.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

public sealed class PlaybackClock
{
    private readonly ITimeSource _timeSource;

    private FrameRate _fps;
    private int _durationFrames;
    private FrameRange? _loopRange;

    private int _anchorFrame;
    /// <summary>
    /// Time-source reading taken when _anchorFrame was set; ComputeFrame measures elapsed time from
    /// here.
    /// </summary>
    private double _anchorElapsed;
    /// <summary>
    /// Starts at 0, so publishing frame 0 on a fresh clock raises no FrameChanged.
    /// </summary>
    private int _lastPublishedFrame;
    private double _rate = 1d;

    public event Action<int>? FrameChanged;
    public event Action<bool>? IsPlayingChanged;

    public PlaybackClock(ITimeSource timeSource, FrameRate fps, int durationFrames)
    {
        ArgumentNullException.ThrowIfNull(timeSource);
        if (fps.Numerator <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "Fps must be positive.");
        if (durationFrames < 0)
            throw new ArgumentOutOfRangeException(nameof(durationFrames), "Duration cannot be negative.");

        _timeSource = timeSource;
        _fps = fps;
        _durationFrames = durationFrames;
    }

    public FrameRate Fps
    {
        get => _fps;
        set
        {
            if (value.Numerator <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), "Fps must be positive.");
            // Reanchors under the old fps first, so time already played is counted at the old rate
            // before the new one applies.
            Reanchor();
            _fps = value;
        }
    }

    public int DurationFrames
    {
        get => _durationFrames;
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "Duration cannot be negative.");
            Reanchor();
            _durationFrames = value;
            // Keeps a paused position inside a shortened duration: an anchor of 120 with a new
            // duration of 100 becomes 100.
            _anchorFrame = Math.Min(_anchorFrame, value);
        }
    }

    /// <summary>Signed playback rate: negative plays backwards. Zero would never advance the position,
    /// so it is rejected.</summary>
    public double Rate
    {
        get => _rate;
        set
        {
            if (!double.IsFinite(value) || value == 0d)
                throw new ArgumentOutOfRangeException(nameof(value), "Rate must be finite and non-zero.");
            Reanchor();
            _rate = value;
        }
    }

    public FrameRange? LoopRange
    {
        get => _loopRange;
        set
        {
            if (value is { } range && (range.Start < 0 || range.End <= range.Start))
                throw new ArgumentOutOfRangeException(nameof(value), "Loop range must satisfy 0 <= Start < End.");
            _loopRange = value;
        }
    }

    public bool IsPlaying { get; private set; }
    public int CurrentFrame => ComputeFrame(out _, out _);

    public void Play()
    {
        if (IsPlaying) return;
        // If resuming now would stop immediately at the boundary again, restart from the other end first.
        if (_rate > 0 && _anchorFrame >= EffectiveEnd())
        {
            _anchorFrame = EffectiveStart();
        }
        else if (_rate < 0 && _anchorFrame <= EffectiveStart())
        {
            // Reverse play restarts from the last frame inside the loop, or from the duration when
            // no loop is set.
            _anchorFrame = _loopRange is { Length: > 0 } range ? range.End - 1 : EffectiveEnd();
        }

        _anchorElapsed = _timeSource.ElapsedSeconds;
        IsPlaying = true;
        PublishFrame(_anchorFrame);
        IsPlayingChanged?.Invoke(true);
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        Reanchor();
        IsPlaying = false;
        PublishFrame(_anchorFrame);
        IsPlayingChanged?.Invoke(false);
    }

    public void Stop()
    {
        var wasPlaying = IsPlaying;
        IsPlaying = false;
        _anchorFrame = 0;
        _anchorElapsed = _timeSource.ElapsedSeconds;
        PublishFrame(0);
        if (wasPlaying)
            IsPlayingChanged?.Invoke(false);
    }

    public void TogglePlay()
    {
        if (IsPlaying) Pause();
        else Play();
    }

    public void SeekToFrame(int frame)
    {
        // Resetting the anchor time as well means that, while playing, motion continues from the
        // sought frame instead of jumping by the time already elapsed.
        _anchorFrame = Math.Clamp(frame, 0, _durationFrames);
        _anchorElapsed = _timeSource.ElapsedSeconds;
        PublishFrame(_anchorFrame);
    }

    /// <summary>Advances the clock to the current instant and publishes the resulting frame.
    /// Call once per UI tick; a loop wrap or a boundary stop reanchors the clock.</summary>
    public int Tick()
    {
        var frame = ComputeFrame(out var hitBoundary, out var wrapped);
        // The wrapped frame becomes the new anchor, so later ticks count from inside the loop.
        if (wrapped)
        {
            _anchorFrame = frame;
            _anchorElapsed = _timeSource.ElapsedSeconds;
        }

        // Only reachable without a loop range: reaching either end pauses the clock on that frame
        // and raises IsPlayingChanged once.
        if (hitBoundary && IsPlaying)
        {
            _anchorFrame = frame;
            _anchorElapsed = _timeSource.ElapsedSeconds;
            IsPlaying = false;
            PublishFrame(frame);
            IsPlayingChanged?.Invoke(false);
            return frame;
        }

        PublishFrame(frame);
        return frame;
    }

    private int ComputeFrame(out bool hitBoundary, out bool wrapped)
    {
        hitBoundary = false;
        wrapped = false;
        if (!IsPlaying)
            return _anchorFrame;

        var elapsed = _timeSource.ElapsedSeconds - _anchorElapsed;
        // Elapsed seconds are scaled by the signed rate, converted to frames and added to the
        // anchor; rounding away from zero turns 2.5 into 3 and -2.5 into -3.
        var raw = (int)Math.Round(
            _anchorFrame + _fps.FramesForSeconds(elapsed * _rate),
            MidpointRounding.AwayFromZero);

        if (_loopRange is { Length: > 0 } range)
        {
            if (_rate > 0 && raw >= range.End || _rate < 0 && raw < range.Start)
            {
                // With Start 10 and Length 10, a raw 23 maps to 13, and a raw 8 in reverse maps to
                // 18.
                raw = range.Start + Mod(raw - range.Start, range.Length);
                wrapped = true;
            }
            // A loop range that reaches past the duration still yields a frame within 0..duration.
            return Math.Clamp(raw, 0, _durationFrames);
        }

        if (_rate > 0 && raw >= _durationFrames)
        {
            hitBoundary = true;
            return _durationFrames;
        }
        if (_rate < 0 && raw <= 0)
        {
            hitBoundary = true;
            return 0;
        }

        return raw;
    }

    private int EffectiveStart()
    {
        return _loopRange is { Length: > 0 } range ? range.Start : 0;
    }

    private int EffectiveEnd()
    {
        return _loopRange is { Length: > 0 } range ? range.End : _durationFrames;
    }

    private void Reanchor()
    {
        _anchorFrame = ComputeFrame(out _, out _);
        _anchorElapsed = _timeSource.ElapsedSeconds;
    }

    private void PublishFrame(int frame)
    {
        if (frame == _lastPublishedFrame)
            return;
        _lastPublishedFrame = frame;
        FrameChanged?.Invoke(frame);
    }

    private static int Mod(int value, int modulus)
    {
        // Adding the modulus keeps negative inputs non-negative: Mod(-3, 10) is (-3 + 10) % 10 =
        // 7.
        return (value % modulus + modulus) % modulus;
    }
}
