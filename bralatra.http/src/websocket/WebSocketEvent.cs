namespace bralatra.http.websocket
{
    public enum WebSocketEventType
    {
        OPEN,
        CLOSE,
        MESSAGE,
        ERROR
    }
    
    /// <summary>
    /// Raised on the thread that runs WebSocket.Run.
    /// </summary>
    public delegate void WebSocketEventDelegate(WebSocket sender, WebSocketEventArgs e);

    public class WebSocketEventArgs : System.EventArgs
    {
        public WebSocketEventType EventType { get; }
        /// <summary>
        /// The text of a MESSAGE, the reason of an ERROR, null otherwise.
        /// </summary>
        public string Text { get; }

        public WebSocketEventArgs(WebSocketEventType eventType, string text)
        {
            EventType = eventType;
            Text = text;
        }
    }
}
