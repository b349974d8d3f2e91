/*
 * WebSocket framing over an already upgraded stream. Run is a blocking read loop that unmasks
 * incoming frames, answers control frames and reassembles fragmented messages, reporting through
 * OnWebSocketEvent. Send writes single frames. Events are raised on the thread that calls Run, so
 * a slow handler delays reading the next frame. Run's automatic PONG and CLOSE replies go through
 * Send and share its lock on the stream with writes from other threads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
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

    /// <summary>
    /// The RFC 6455 frame protocol on a stream whose handshake is done: raises OPEN, MESSAGE for
    /// each text message (continuation frames joined), CLOSE when the peer's CLOSE frame arrives
    /// (answered before Run returns), ERROR when the stream fails; PING is answered with PONG.
    /// </summary>
    public class WebSocket
    {
        public Stream Stream { get; }
        public event WebSocketEventDelegate OnWebSocketEvent;

        public WebSocket(Stream stream)
        {
            Stream = stream;
        }

        public void Send(string textMessage) => Send(WebSocketOpcode.TEXT, Encoding.UTF8.GetBytes(textMessage));

        /// <summary>
        /// One unmasked frame; safe to call from other threads while Run reads.
        /// </summary>
        public void Send(WebSocketOpcode opcode, byte[] payload)
        {
            // Length encoding follows RFC 6455. Payloads under 126 bytes have their length inline,
            // those under 65536 use 126 plus 2 bytes, and larger ones use 127 plus 8 bytes, all
            // big-endian.
            int lengthSize = payload.Length < 126 ? 0 : payload.Length < 65536 ? 2 : 8;
            byte[] header = new byte[2 + lengthSize];
            // FIN is always set, so each Send is one complete, unfragmented message. The mask bit
            // in header[1] stays 0, so the payload goes out unmasked.
            header[0] = (byte)(0x80 | (int)opcode);
            header[1] = (byte)(lengthSize == 0 ? payload.Length : lengthSize == 2 ? 126 : 127);
            // Fills the length from its last byte backwards; for example, 300 bytes give
            // header[1]=126, header[2]=0x01 and header[3]=0x2C.
            for (int i = 0; i < lengthSize; i++)
                header[1 + lengthSize - i] = (byte)((long)payload.Length >> (8 * i));
            // Header and payload are written under one lock, so frames from concurrent senders
            // cannot interleave.
            lock (Stream)
            {
                Stream.Write(header);
                Stream.Write(payload);
                Stream.Flush();
            }
        }

        /// <summary>
        /// Reads frames until the peer's CLOSE frame or the end of the stream.
        /// </summary>
        public void Run()
        {
            Raise(WebSocketEventType.OPEN, null);
            try
            {
                MemoryStream message = new MemoryStream();
                bool isText = false;
                while (true)
                {
                    byte[] header = Read(2);
                    WebSocketOpcode opcode = (WebSocketOpcode)(header[0] & 0x0F);
                    // The mask bit is stripped from the length byte. A value of 126 or 127
                    // announces a 16-bit or 64-bit extended length that follows.
                    long length = header[1] & 0x7F;
                    if (length == 126)
                        length = BinaryPrimitives.ReadUInt16BigEndian(Read(2));
                    else if (length == 127)
                        length = (long)BinaryPrimitives.ReadUInt64BigEndian(Read(8));
                    // Without the mask bit a zero mask is used, so the XOR below leaves the
                    // payload unchanged.
                    byte[] mask = (header[1] & 0x80) != 0 ? Read(4) : new byte[4];
                    byte[] payload = Read((int)length);
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] ^= mask[i % 4];

                    // Control frames are handled without touching the message buffer, so a PING
                    // between fragments does not disturb a message being assembled.
                    if (opcode == WebSocketOpcode.PING)
                        Send(WebSocketOpcode.PONG, payload);
                    else if (opcode == WebSocketOpcode.CLOSE)
                    {
                        Raise(WebSocketEventType.CLOSE, null);
                        // The peer's payload, normally its status code and reason, is echoed back
                        // before Run returns.
                        Send(WebSocketOpcode.CLOSE, payload);
                        return;
                    }
                    else if (opcode != WebSocketOpcode.PONG)
                    {
                        // Continuation frames keep the type of the frame that started the message.
                        // For example, TEXT "Hel" without FIN followed by CONTINUATION "lo" with
                        // FIN raises one MESSAGE "Hello".
                        if (opcode != WebSocketOpcode.CONTINUATION)
                            isText = opcode == WebSocketOpcode.TEXT;
                        message.Write(payload);
                        if ((header[0] & 0x80) != 0)
                        {
                            // Binary messages are collected but not raised. The buffer is emptied
                            // at every final frame either way.
                            if (isText)
                                Raise(WebSocketEventType.MESSAGE, Encoding.UTF8.GetString(message.ToArray()));
                            message.SetLength(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // End of stream surfaces as EndOfStreamException from ReadExactly, which is an
                // IOException, so a dropped connection raises ERROR without being logged.
                if (!(e is IOException))
                    Logging.Log(e);
                Raise(WebSocketEventType.ERROR, e.Message);
            }
        }

        /// <summary>
        /// Blocks until exactly length bytes arrive, so a frame split over several TCP reads is
        /// still read whole.
        /// </summary>
        byte[] Read(int length)
        {
            byte[] buffer = new byte[length];
            Stream.ReadExactly(buffer);
            return buffer;
        }

        void Raise(WebSocketEventType eventType, string text) => OnWebSocketEvent?.Invoke(this, new WebSocketEventArgs(eventType, text));
    }

}
