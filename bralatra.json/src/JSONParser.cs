/*
 * Reads JSON text from a string, a TextReader or a file into a JSONValue tree by recursive descent
 * over one TextReader, using only Peek and Read. ParseValue looks at the next character to pick a
 * sub-parser, and arrays and objects call ParseValue again for each element. Every sub-parser
 * consumes its token and then skips trailing whitespace, so its caller can peek straight at the
 * next comma, colon or closing bracket. Malformed input mostly surfaces as FormatException, and a
 * string cut off by end of input raises EndOfStreamException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using bralatra.type;

namespace bralatra.json
{
    public class JSONParser
    {
        /// <summary>
        /// Expected spellings of the three literals, compared with the characters read by
        /// parseNull, parseTrue and parseFalse.
        /// </summary>
        private static char[] chNull = { 'n', 'u', 'l', 'l' };
        private static char[] chTrue = { 't', 'r', 'u', 'e' };
        private static char[] chFalse = { 'f', 'a', 'l', 's', 'e' };

        /// <summary>
        /// Returns after the first complete value; text following it is not read or checked.
        /// </summary>
        public static JSONValue Parse(string jsonSource)
        {
            return ParseValue(new StringReader(jsonSource));
        }

        public static JSONValue Parse(TextReader reader)
        {
            return ParseValue(reader);
        }

        /// <summary>
        /// The StreamReader is disposed once the top-level value is built.
        /// </summary>
        public static JSONValue ParseFile(string filename)
        {
            using (StreamReader streamReader = new StreamReader(filename))
            {
                return ParseValue(streamReader);
            }
        }

        private static void SkipWhitespace(TextReader reader)
        {
            for (; char.IsWhiteSpace((char)reader.Peek()) && reader.Peek() != -1;)
                reader.Read();
        }

        /// <summary>
        /// Appends characters while condition holds for the peeked one, leaving the first
        /// non-matching character unread for the caller.
        /// </summary>
        private static void Read(TextReader reader, StringBuilder stringBuilder, Func<char, bool> condition)
        {
            while (condition((char)reader.Peek()) && reader.Peek() != -1)
                stringBuilder.Append((char)reader.Read());
        }

        private static JSONValue ParseValue(TextReader reader)
        {
            SkipWhitespace(reader);
            
            // Chooses the sub-parser from the first character alone without consuming it; 'f'
            // always goes to parseFalse, '+' or '.' is not a number start, and end of input (-1)
            // also reaches the default branch, whose message shows the code in decimal and hex.
            switch (reader.Peek())
            {
                case '"':
                    return parseString(reader);
                case 't':
                    return parseTrue(reader);
                case 'f':
                    return parseFalse(reader);
                case 'n':
                    return parseNull(reader);
                case '[':
                    return parseArray(reader);
                case '{':
                    return parseObject(reader);
                case '-':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    return parseNumber(reader);
                default:
                    throw new FormatException(string.Format("Unexpected character: {0} [ 0x{0:x4} ]", reader.Peek()));
            }
        }

        private static JSONString parseString(TextReader reader)
        {
            if (reader.Peek() != '"')
                throw new FormatException("Unexpected character");

            var sb = new StringBuilder();
            reader.Read();
            int chr;
            // Collects the raw text up to the closing quote, escapes included, and decodes it with
            // JSONString.Unescape only at the end.
            while ((chr = reader.Read()) != '"')
            {
                if (chr == -1)
                    throw new EndOfStreamException();
                sb.Append((char)chr);

                if (chr == '\\')    //keep escaped character, it does not end the string
                    sb.Append((char)reader.Read());
            }
            
            // Skipping whitespace here lets parseObject peek for the colon right after a key.
            SkipWhitespace(reader);
            return new JSONString(JSONString.Unescape(sb.ToString()));
        }

        /// <summary>
        /// Copies the number's characters into a buffer and lets decimal.Parse validate them:
        /// -12.5E+3 is collected as -12.5e+3 and parsed to -12500, while a lone '-' leaves a buffer
        /// decimal.Parse rejects with FormatException.
        /// </summary>
        private static JSONNumber parseNumber(TextReader reader)
        {
            StringBuilder sb = new StringBuilder();

            //minus
            if (reader.Peek() == '-')
            {
                sb.Append((char)reader.Read());
            }

            //digits
            Read(reader, sb, char.IsDigit);

            //point
            if (reader.Peek() == '.')
            {
                sb.Append('.');
                reader.Read();

                Read(reader, sb, char.IsDigit);
            }

            //scientific
            if (reader.Peek() == 'e' || reader.Peek() == 'E')
            {
                sb.Append('e');
                reader.Read();
                if (reader.Peek() == '-' || reader.Peek() == '+')
                    sb.Append((char)reader.Read());

                Read(reader, sb, char.IsDigit);
            }

            //parse number
            SkipWhitespace(reader);
            return new JSONNumber(decimal.Parse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private static JSONArray parseArray(TextReader reader)
        {
            if (reader.Peek() != '[')
                throw new FormatException("Unexpected character");

            JSONArray jsonArray = new JSONArray();

            reader.Read();
            SkipWhitespace(reader);

            // Each pass parses one element and consumes a following comma if present; end of input
            // reaches ParseValue, whose default branch throws FormatException.
            while (reader.Peek() != ']')
            {
                var value = ParseValue(reader);
                jsonArray.Add(value);

                if (reader.Peek() == ',')
                {
                    reader.Read();
                    SkipWhitespace(reader);
                }
            }
            // Consumes the closing bracket; for [] the loop never runs because whitespace after
            // '[' was already skipped.
            reader.Read();
            SkipWhitespace(reader);

            return jsonArray;
        }

        private static JSONObject parseObject(TextReader reader)
        {
            if (reader.Peek() != '{')
                throw new FormatException("Unexpected character");

            JSONObject jsonObject = new JSONObject();

            reader.Read();
            SkipWhitespace(reader);

            // Each pass reads a quoted key, a colon and a value; a key not starting with a double
            // quote throws from parseString.
            while (reader.Peek() != '}')
            {
                //parse key
                var name = parseString(reader);

                // :
                if (reader.Peek() != ':')
                    throw new FormatException("expected :");
                reader.Read();

                // value
                JSONValue value = ParseValue(reader);

                jsonObject.Add(name.Value, value);

                if (reader.Peek() == ',')
                {
                    reader.Read();
                    SkipWhitespace(reader);
                }
            }
            reader.Read();
            SkipWhitespace(reader);

            return jsonObject;
        }

        private static JSONTrue parseTrue(TextReader reader)
        {
            // Reads exactly four characters whatever they are and compares them with true; a
            // mismatch, including early end of input, throws FormatException.
            char[] word = new char[4];

            for (int i = 0; i < word.Length; i++)
                word[i] = (char)reader.Read();

            if (word.AreEqual(chTrue))
            {
                SkipWhitespace(reader);
                return JSONTrue.Instance;
            }

            throw new FormatException();
        }

        private static JSONFalse parseFalse(TextReader reader)
        {
            char[] word = new char[5];

            for (int i = 0; i < word.Length; i++)
                word[i] = (char)reader.Read();

            if (word.AreEqual(chFalse))
            {
                SkipWhitespace(reader);
                return JSONFalse.Instance;
            }

            throw new FormatException();
        }

        private static JSONNull parseNull(TextReader reader)
        {
            char[] word = new char[4];

            for (int i = 0; i < word.Length; i++)
                word[i] = (char)reader.Read();

            if (word.AreEqual(chNull))
            {
                SkipWhitespace(reader);
                return JSONNull.Instance;
            }

            throw new FormatException();
        }


    }
}
