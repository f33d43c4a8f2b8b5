using System.Net;
using System.Net.Sockets;

namespace Dalrenor.Tests;

/// <summary>Free loopback ports for tests that play a server. Kept apart from McpTools, whose static constructor points
/// the process-wide projects folder and registry at its own, so that tests outside its collection don't move them.</summary>
internal static class Loopback
{
    /// <summary>An HttpListener started on a free loopback port, for tests that play a server.</summary>
    public static HttpListener Listen(out int port)
    {
        port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return listener;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
