/*
 * Push-style HTML tokenizer. Read looks at the next character, sends '<' to ReadTag and anything
 * else to ReadText, and reports what it finds through virtual callbacks that do nothing here. A
 * subclass overrides them to build a result. For each opening tag, OpenTag comes first, then one
 * Attribute call per attribute in source order, then CloseTag if the tag ends in "/>". Token
 * readers consume trailing whitespace, so each step starts on a significant character. Malformed
 * input raises FormatException.
 */
using System;
using System.IO;
using System.Text;

namespace bralatra.templates.html
{
    public class HtmlReader
    {
        public HtmlReader()
        {
        }

        public void Read(string source) => Read(new StringReader(source));

        /// <summary>
        /// Disposing the StreamReader also closes the stream that was passed in.
        /// </summary>
        public void Read(Stream sourceStream)
        {
            using (StreamReader streamReader = new StreamReader(sourceStream))
            {
                Read(streamReader);
            }
        }

        public void Read(TextReader textReader)
        {
            while (textReader.Peek() != -1)
            {
                switch (textReader.Peek())
                {
                    case '<': ReadTag(textReader); break;
                    default: ReadText(textReader); break;
                }
            }
        }

        public void ReadTag(TextReader textReader)
        {
            if (textReader.Read() != '<')
                throw new FormatException("Expected <");

            bool isClosing = false;
            if (textReader.Peek() == '/')
            {
                textReader.Read();
                isClosing = true;
            }

            // Only "<!DOCTYPE ...>" is accepted after "<!". Any other "<!" form, such as a
            // comment, gives an empty or different tag name and raises FormatException.
            if (textReader.Peek() == '!')
            {
                textReader.Read();
                string tagType = ReadTagName(textReader);
                if (!tagType.Equals("DOCTYPE", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("Expected DOCTYPE");

                // The doctype value is read with the attribute-name rule, so "<!DOCTYPE html>"
                // reports "html".
                string doctype = ReadAttributeName(textReader);

                DOCTYPE(doctype);

                if (textReader.Read() != '>')
                    throw new FormatException("Expected >");
            }
            else
            {
                string tagName = ReadTagName(textReader);
                // For a closing tag such as "</p>", CloseTag fires and then only '>' may follow.
                // Attributes there would fail the '>' check.
                if (isClosing)
                {
                    CloseTag(tagName);
                }
                else
                {
                    OpenTag(tagName);
                    // Loops while the next character can start an attribute name. Example: <a
                    // href="x" hidden> reports OpenTag("a"), Attribute("href","x"),
                    // Attribute("hidden","").
                    while ( textReader.Peek() != -1 && TestChar((char)textReader.Peek(), (ch) => !Char.IsWhiteSpace(ch) &&
                        ch != '\0' && ch != '"' && ch != '\'' && ch != '>' && ch != '/' && ch != '=') )
                    {
                        string attributeName = ReadAttributeName(textReader);
                        string attributeValue = "";
                        if (textReader.Peek() == '=')
                        {
                            textReader.Read();
                            attributeValue = ReadAttributeValue(textReader);
                        }
                        Attribute(attributeName, attributeValue);
                    }

                    // "<br/>" reports OpenTag("br") then CloseTag("br") before the final '>' is
                    // consumed.
                    if (textReader.Peek() == '/')
                    {
                        textReader.Read();
                        CloseTag(tagName);
                    }
                }

                if (textReader.Read() != '>')
                    throw new FormatException("Expected >");
            }
        }

        private bool TestChar(char ch, Func<char, bool> condition) => condition(ch);

        /// <summary>
        /// Reads characters while the condition holds and the input has not ended. With
        /// clearFinalChar set, it also consumes the character that stopped it, such as a closing
        /// quote.
        /// </summary>
        public string ReadToken(TextReader textReader, Func<char, bool> condition, bool clearFinalChar = false)
        {
            StringBuilder sb = new StringBuilder();
            while ( condition((char)textReader.Peek()) &&
                textReader.Peek() != -1 ) 
            {
                sb.Append((char)textReader.Read());
            }
            if ( (textReader.Peek()!=-1) && clearFinalChar) textReader.Read();
            return sb.ToString();
        }

        public string ReadTokenLWS(TextReader textReader, Func<char, bool> condition, bool clearFinalChar = false)
        {
            string token = ReadToken(textReader, condition, clearFinalChar);
            ReadToken(textReader, Char.IsWhiteSpace, false);
            return token;
        }
        private void ReadLWS(TextReader textReader) => ReadToken(textReader, Char.IsWhiteSpace, false);

        /// <summary>
        /// Only letters and digits count, so a tag name stops at the first other character, such as
        /// '-' or ':'.
        /// </summary>
        public string ReadTagName(TextReader textReader)
            => ReadTokenLWS(textReader, (ch) => Char.IsLetterOrDigit(ch),false);

        /// <summary>
        /// Everything up to whitespace, a quote, '&gt;', '/' or '=' counts, so names like
        /// "v-for:item" or ":href" are read whole.
        /// </summary>
        public string ReadAttributeName(TextReader textReader)
            => ReadTokenLWS(textReader, (ch) => !Char.IsWhiteSpace(ch) &&
                                                ch != '\0' &&
                                                ch != '"' &&
                                                ch != '\'' &&
                                                ch != '>' &&
                                                ch != '/' &&
                                                ch != '=',false );

        // http://w3c.github.io/html-reference/syntax.html#attribute-value
        public string ReadAttributeValue(TextReader textReader)
        {
            // Quoted values drop both quotes and keep everything between them. Unquoted values
            // stop at whitespace, quotes, '<', '>' or '`'. Entities are returned as written, not
            // decoded.
            switch (textReader.Peek())
            {
                case '"':
                    textReader.Read();
                    return ReadTokenLWS(textReader, (ch) => ch != '"', true);

                case '\'':
                    textReader.Read();
                    return ReadTokenLWS(textReader, (ch) => ch != '\'', true);

                default:
                    return ReadTokenLWS(textReader, (ch) => !Char.IsWhiteSpace(ch) &&
                                                             ch != '"' &&
                                                             ch != '\'' && ch != '<' && ch != '>' && ch!='`',false );


            }
        }

        /// <summary>
        /// Collects everything up to the next '&lt;' or the end, including whitespace between tags.
        /// It is called from Read only when at least one character is available.
        /// </summary>
        public void ReadText(TextReader textReader)
        {
            StringBuilder stringBuilder = new StringBuilder();
            while (textReader.Peek() != '<' && textReader.Peek() != -1) stringBuilder.Append((char)textReader.Read());
            Text(stringBuilder.ToString());
        }

        /// <summary>
        /// Default callbacks ignore the events. Subclasses override the ones they need.
        /// </summary>
        public virtual void DOCTYPE(string type) { }
        public virtual void OpenTag(string tagName) { }
        public virtual void CloseTag(string tagName) { }
        public virtual void Attribute(string attributeName, string attributeValue) { }
        public virtual void Text(string text) { }

    }
}
