namespace Dalrenor.Core.Generation;

/// <summary>
/// Whether the account's event connection is live with job events confirmed by the server. The app
/// sets it from that connection; while it is false, hosted job watchers rely on polling alone.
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
