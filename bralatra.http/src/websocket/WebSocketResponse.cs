/*
 * Lets a route answer with a WebSocket. HTTPServer recognizes this response type and hands it the
 * raw connection stream instead of sending it. Subclasses override Received to handle text
 * messages and call Send to reply. State changes are raised as events on the connection's thread.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using bralatra.http.connections;

namespace bralatra.http.websocket
{
    public delegate void WebSocketStateChanged(WebSocketResponse sender, WebSocketState newState);

    /// <summary>
    /// Answers the RFC 6455 handshake of its request and runs a WebSocket on the connection.
    /// </summary>
    public class WebSocketResponse : HttpResponse
    {
        public WebSocketState State { get; private set; } = WebSocketState.HANDSHAKE;
        public event WebSocketStateChanged OnWebSocketStateChanged;

        WebSocket webSocket;

        public void Send(string textMessage) => webSocket.Send(textMessage);
        public virtual void Received(string textMessage) { }

        /// <summary>
        /// Takes the connection over after the request that gave this response.
        /// </summary>
        public void Run(Stream stream)
        {
            StatusCode = 101;
            SetHeader("Upgrade", "websocket");
            SetHeader("Connection", "Upgrade");
            // The accept value is the Base64 of the SHA-1 of the client's key joined with the
            // fixed GUID from RFC 6455.
            SetHeader("Sec-WebSocket-Accept", Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(HttpRequest.GetRequestHeader("Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))));
            // The response goes straight to the stream before any frame, so the client reads the
            // 101 first.
            Connection.SendResponse(stream, this);

            webSocket = new WebSocket(stream);
            webSocket.OnWebSocketEvent += (sender, e) =>
            {
                // Messages go to Received; OPEN maps to OPEN, CLOSE to CLOSING, and any other
                // event type to ERROR.
                if (e.EventType == WebSocketEventType.MESSAGE)
                    Received(e.Text);
                else
                    SetState(e.EventType == WebSocketEventType.OPEN ? WebSocketState.OPEN : e.EventType == WebSocketEventType.CLOSE ? WebSocketState.CLOSING : WebSocketState.ERROR);
            };
            webSocket.Run();
            // Only once Run returns does CLOSING move to CLOSED; an ERROR state is left as it is.
            if (State == WebSocketState.CLOSING)
                SetState(WebSocketState.CLOSED);
        }

        void SetState(WebSocketState newState)
        {
            State = newState;
            OnWebSocketStateChanged?.Invoke(this, newState);
        }
    }
}
