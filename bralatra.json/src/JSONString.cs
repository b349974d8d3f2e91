using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace bralatra.json
{
    public class JSONString : JSONValue
    {
        /// <summary>
        /// Pairs of (character after backslash, character it stands for).
        /// </summary>
        private static Tuple<char, char>[] escapeCharacters = {
            Tuple.Create('\\', '\\'),
            Tuple.Create('/', '/'),
            Tuple.Create('"', '"'),
            Tuple.Create('b', '\b'),
            Tuple.Create('f', '\f'),
            Tuple.Create('n', '\n'),
            Tuple.Create('r', '\r'),
            Tuple.Create('t', '\t')
        };

        /// <summary>
        /// Raw characters that Escape must write as a backslash pair.
        /// </summary>
        private static HashSet<char> escapeSet = new HashSet<char>(escapeCharacters.Select(x => x.Item2));

        /// <summary>
        /// Holds the unescaped text exactly as the constructor received it; escaping happens only
        /// when ToString is called.
        /// </summary>
        public string Value { get; private set; }

        public override object ToNative()
        {
            return Value;
        }

        public JSONString(string value)
            : base(JSONValueType.STRING)
        {
            Value = value;
        }

        public override string ToString()
        {
            return string.Format("\"{0}\"", Escape(Value));
        }

        public static string Escape(string source)
        {
            var stringBuilder = new StringBuilder();

            foreach (var chr in source)
            {
                // '/' is in the set too, so "a/b" is written as "a\/b".
                if (escapeSet.Contains(chr))
                {
                    // escapeSet only tells whether the character has a pair; this scan finds which
                    // letter to write, so a newline becomes \n.
                    foreach (var escapeCharacter in escapeCharacters)
                    {
                        if (escapeCharacter.Item2 == chr)
                        {
                            stringBuilder.Append(@"\");
                            stringBuilder.Append(escapeCharacter.Item1);
                            break;
                        }
                    }
                }
                else if (chr >= 32 && chr < 128)
                {
                    stringBuilder.Append(chr);
                }
                else
                {
                    byte[] bytes = BitConverter.GetBytes((int)chr);
                    stringBuilder.Append(@"\u");
                    stringBuilder.AppendFormat("{0:x2}{1:x2}", bytes[1], bytes[0]);
                }
            }

            return stringBuilder.ToString();
        }

        public static string Unescape(string jsonString)
        {
            var stringBuilder = new StringBuilder();
            var charEnumerator = jsonString.GetEnumerator();
            var hex = new char[4];

            while (charEnumerator.MoveNext())
            {
                // An unknown escape such as \x is dropped entirely, with both characters lost.
                if (charEnumerator.Current == '\\')
                {
                    charEnumerator.MoveNext();

                    if (charEnumerator.Current == 'u')
                    {
                        for (var i = 0; i < 4; i++)
                        {
                            charEnumerator.MoveNext();
                            hex[i] = charEnumerator.Current;
                        }

                        stringBuilder.Append((char)Convert.ToInt16(new string(hex), 16));
                    }
                    else
                    {
                        foreach (var escapeCharacter in escapeCharacters)
                        {
                            if (escapeCharacter.Item1 == charEnumerator.Current)
                            {
                                stringBuilder.Append(escapeCharacter.Item2);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    stringBuilder.Append(charEnumerator.Current);
                }
            }
            return stringBuilder.ToString();
        }

    }
}
