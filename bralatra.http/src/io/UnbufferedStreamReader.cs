/*
 * A TextReader that pulls one byte at a time from a stream, so it never consumes bytes past what
 * it returns. This leaves the stream positioned at the message body after a header has been read.
 * Each byte becomes one char, so bytes above 0x7F are not decoded as UTF-8.
 */
using System.IO;
using System.Text;

namespace bralatra.http.io
{
    public class UnbufferedStreamReader : TextReader
    {
        public Stream Stream { get; }

        public UnbufferedStreamReader(Stream stream)
        {
            Stream = stream;
        }

        public override int Read() => Stream.ReadByte();

        public override string ReadLine()
        {
            var sb = new StringBuilder();
            int n = 0;
            while ((n = Stream.ReadByte()) != -1)
            {
                var c = (char)n;
                // Only CR LF ends a line. A bare LF stays in the line, and a CR followed by
                // anything else keeps both characters, so "a\rb" gives "a\rb".
                if (c == '\r')
                {
                    c = (char) Stream.ReadByte();
                    if (c == '\n')
                        break;  // done, ignore \r
                    else
                        sb.Append('\r');  // illegal \r, add it to the string
                }
                sb.Append(c);
            }
            // Returns null only when the stream ended before any byte of a line; a last line
            // without CR LF is still returned.
            if (n == -1 && sb.Length == 0)
                return null;
            return sb.ToString();
        }

        public string ReadToken()
        {
            var tokenBuilder = new StringBuilder();
            int n = Stream.ReadByte();
            while (n != -1 && char.IsWhiteSpace((char)n))
                n = Stream.ReadByte();  // skip padding
            // Stops at the first whitespace byte, which is consumed. At end of stream the result
            // is an empty string.
            while (n != -1 && !char.IsWhiteSpace((char)n))
            {
                tokenBuilder.Append((char)n);  // read token
                n = Stream.ReadByte();
            }
            
            return tokenBuilder.ToString();
        }
    }
}
