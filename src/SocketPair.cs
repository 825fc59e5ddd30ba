/*
 * Holds an accepted WebSocket together with an outgoing ClientWebSocket, and records the UTC time
 * at which the pair was created.
 */
using System;
using System.Net.WebSockets;

namespace QopsProxy.Controllers
{
    public class SocketPair
    {
        public SocketPair(WebSocket clientSocket, ClientWebSocket qlikSocket)
        {
            ClientSocket = clientSocket;
            QlikSocket = qlikSocket;
        }

        public WebSocket ClientSocket { get; }
        public ClientWebSocket QlikSocket { get; }
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
    }
}
