namespace Dalrenor.Core.Generation;

/// <summary>
/// Whether hosted job changes are pushed over the account events line right now. The app sets it
/// as that line connects and drops; while it is false, job watchers keep polling.
/// </summary>
public static class HostedJobPush
{
    private static volatile bool _live;

    public static bool Live
    {
        get => _live;
        set => _live = value;
    }
}
