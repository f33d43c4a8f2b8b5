using System.Net.WebSockets;
using System.Text;

namespace Dalrenor.Core.Account;

/// <summary>
/// The account events line over a plain WebSocket: https and http addresses are dialled as wss
/// and ws, each subprotocol is offered as given, and every request names the environment this
/// build is for.
/// </summary>
public sealed class ClientWebSocketTransport(string environment) : IAccountEventsTransport
{
    public async Task<IAccountEventsSocket> ConnectAsync(Uri url, IReadOnlyList<string> subprotocols,
        CancellationToken cancellationToken)
    {
        var target = new UriBuilder(url) { Scheme = url.Scheme == Uri.UriSchemeHttp ? "ws" : url.Scheme == Uri.UriSchemeHttps ? "wss" : url.Scheme };
        var socket = new ClientWebSocket();
        try
        {
            foreach (var protocol in subprotocols) socket.Options.AddSubProtocol(protocol);
            socket.Options.SetRequestHeader("X-Dalrenor-Environment", environment);
            await socket.ConnectAsync(target.Uri, cancellationToken).ConfigureAwait(false);
            return new Line(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed class Line(ClientWebSocket socket) : IAccountEventsSocket
    {
        public int? CloseCode => (int?)socket.CloseStatus;

        /// <summary>One whole text message, or null once the server has closed the line.</summary>
        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, part.Count);
                if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        public Task SendAsync(string text, CancellationToken cancellationToken) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            socket.Dispose();
        }
    }
}
