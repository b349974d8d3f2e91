/*
 * Splits header values into tokens and quoted strings over any TextReader. It reads character by
 * character with Peek, so the delimiter after a token is left for the caller to inspect.
 */
using System;
using System.Linq;

namespace bralatra.http.message
{
    public class TokenReader : System.IO.TextReader
    {
        public System.IO.TextReader BaseReader { get; }

        public TokenReader(string text) : this(new System.IO.StringReader(text))
        {
        }

        public TokenReader(System.IO.TextReader baseReader)
        {
            this.BaseReader = baseReader;
        }

        public override int Read() => BaseReader.Read();

        public override int Peek() => BaseReader.Peek();

        public string ReadToken()
        {
            while (BaseReader.Peek() is int c && c != -1 && char.IsWhiteSpace((char)c))  // Skip paddding
                BaseReader.Read();
            
            var tokenBuilder = new System.Text.StringBuilder();
            do
            {
                var first = BaseReader.Peek();
                // Control characters, space and any of specialChars end the token without being
                // read. For example, " charset=utf-8" yields "charset" with '=' still next. An
                // empty reader gives an empty string, because Peek's -1 is below 0x20.
                if (first <= 0x20 || specialChars.Contains((char)first))
                    return tokenBuilder.ToString();
                tokenBuilder.Append((char)BaseReader.Read());
            } while (BaseReader.Peek() != -1);
            return tokenBuilder.ToString();
        }

        public string ReadQuotedString()
        {
            var sb = new System.Text.StringBuilder();

            // The opening quote is required and consumed. The closing quote is consumed but not
            // returned, and reading also stops at end of input. Backslashes are copied unchanged,
            // and "\"a b\"c" yields "a b" with 'c' still next.
            if (BaseReader.Read() != '"')
                throw new FormatException("quoted string must start with \"");

            while (true)
            {
                if (BaseReader.Read() is int c && c != '"' && c != -1)
                    sb.Append((char)c);
                else
                    break;
            }
            return sb.ToString();
        }

        public static char[] specialChars = new char[]{  '(', ')', '<', '>',  '@',  ',', ';', ':', '\\', '"', '/', '[', ']', '?', '='  };
    }
}
