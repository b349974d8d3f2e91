using System.IO;

namespace bralatra.http.websocket
{
    public delegate void WebSocketStateChanged(WebSocketResponse sender, WebSocketState newState);

    // SKELETON (to be implemented): RFC 6455 handshake and frame loop.
    public class WebSocketResponse : HttpResponse
    {
        public WebSocketState State { get; private set; } = WebSocketState.HANDSHAKE;
        public event WebSocketStateChanged OnWebSocketStateChanged;

        public void Send(string textMessage) { }
        public virtual void Received(string textMessage) { }

        /// <summary>
        /// Takes the connection over after the request that gave this response.
        /// </summary>
        public void Run(Stream stream) { }
    }
}
