namespace bralatra.http.websocket
{
    public enum WebSocketEventType
    {
        OPEN,
        CLOSE,
        MESSAGE,
        ERROR
    }
    
    public delegate void WebSocketEventDelegate(WebSocket sender, WebSocketEventArgs e);

    // SKELETON (to be implemented)
    public class WebSocketEventArgs : System.EventArgs
    {
    }
}
