using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Account;

namespace Dalrenor.App.Services;

/// <summary>
/// The account events socket as the app opens it: a <see cref="ClientWebSocket"/> that names this
/// build's environment in the X-Dalrenor-Environment header, as the hosted HTTP calls do.
/// </summary>
public sealed class ClientWebSocketTransport(string environment) : IAccountEventsTransport
{
    public async Task<IAccountEventsSocket> ConnectAsync(Uri url, IReadOnlyList<string> subprotocols, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            socket.Options.SetRequestHeader("X-Dalrenor-Environment", environment);
            foreach (var protocol in subprotocols) socket.Options.AddSubProtocol(protocol);
            await socket.ConnectAsync(url, cancellationToken).ConfigureAwait(false);
            return new Socket(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed class Socket(ClientWebSocket socket) : IAccountEventsSocket
    {
        public int? CloseCode => (int?)socket.CloseStatus;

        /// <summary>The next whole text message, or null once the server has closed the socket.</summary>
        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        public Task SendAsync(string text, CancellationToken cancellationToken) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
            socket.Dispose();
        }
    }
}
