namespace Dalrenor.Mcp;

/// <summary>The last MCP request and how many came since start, for the Settings → MCP health line.</summary>
public static class McpActivity
{
    public sealed record Entry(DateTimeOffset At, string? Client, string? Tool, string Method, string Outcome);

    private static readonly object Gate = new();
    private static string? _client;
    private static Entry? _last;
    private static int _count;

    public static event EventHandler? Changed;

    public static Entry? Last { get { lock (Gate) return _last; } }

    public static int Count { get { lock (Gate) return _count; } }

    /// <summary>Remembers the client that introduced itself in initialize, for the requests that follow.</summary>
    public static void RecordClient(string name)
    {
        lock (Gate) _client = name;
    }

    public static void Record(string method, string? tool, string outcome)
    {
        lock (Gate)
        {
            _last = new Entry(DateTimeOffset.Now, _client, tool, method, outcome);
            _count++;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
