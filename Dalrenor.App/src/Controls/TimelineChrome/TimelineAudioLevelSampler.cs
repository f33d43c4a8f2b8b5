namespace Dalrenor.App.Controls.TimelineChrome;

/// <summary>
/// Decides whether the playhead audio meter should draw peak levels in a given
/// window state. Sampling the engine's live peak (the editor's existing audio
/// bridge) is gated to an open session while playing, or explicitly forced (a
/// deterministic headless snapshot), so the meter surfaces real audio without
/// continuously polling the engine when nothing is playing. A pure class driven
/// by injected delegates so it is unit-testable headlessly.
/// </summary>
public sealed class TimelineAudioLevelSampler
{
    private readonly Func<bool> _hasSession;
    private readonly Func<int, (float Left, float Right)> _readLevels;

    /// <summary>
    /// Both delegates are kept as given and called on every read, so session state is checked live.
    /// </summary>
    public TimelineAudioLevelSampler(Func<bool> hasSession, Func<int, (float Left, float Right)> readLevels)
    {
        _hasSession = hasSession;
        _readLevels = readLevels;
    }

    /// <summary>
    /// A window should sample the engine's live peak only when a session is open
    /// and the transport is playing, or when the caller explicitly forces a
    /// sample (a deterministic headless snapshot). Otherwise it draws silence.
    /// </summary>
    public (float Left, float Right) ReadLevels(int playheadFrame, bool isPlaying, bool force = false)
    {
        // Without a session nothing is read even when forced; with one, force reads while paused.
        if (!_hasSession() || (!isPlaying && !force))
            return (0f, 0f);
        // The read delegate gets only the frame, so it alone decides what level that frame has.
        return _readLevels(playheadFrame);
    }
}
