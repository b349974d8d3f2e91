using System.Net.Sockets;
using System.IO.Compression;

using bralatra.http.exceptions;

using bralatra.type;
using bralatra.logging;
using bralatra.http.connections;

namespace bralatra.http.websocket
{
    public enum WebSocketOpcode : int
    { 
        CONTINUATION    = 0x00,
        TEXT            = 0x01,
        BINARY          = 0x02,
        CLOSE           = 0x08,
        PING            = 0x09,
        PONG            = 0x0A,
        INVALIDOPCODE   = -1
    };
    
    public enum WebSocketState
    {
        HANDSHAKE,
        OPEN,
        CLOSING,
        CLOSED,
        ERROR
    }

    // SKELETON (to be implemented)
    public class WebSocket
    {
    }

}
