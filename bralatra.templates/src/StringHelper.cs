/*
 * Extension helpers for scanning text: finding the first character that matches a predicate, and
 * reading whitespace-separated words from a TextReader.
 */
using System;
using System.IO;
using System.Text;

namespace bralatra.templates {
	internal static class StringHelper {
		public static int IndexOf(this string s, Func<char, bool> predicate) {
			for(int i=0; i<s.Length; i++)
				if (predicate(s[i]))
					return i;
			return -1;
		}
		
		public static void SkipWhiteSpace(this TextReader reader) {
			while (Char.IsWhiteSpace((char)reader.Peek()))
				reader.Read();
		}

		/// <summary>
		/// Reads up to whitespace or end, then skips the whitespace after it so the next read
		/// starts at the next word; leading whitespace yields an empty word.
		/// </summary>
		public static string PopWord(this TextReader reader) {
			var b = new StringBuilder();
			while (reader.Peek() != -1 && !Char.IsWhiteSpace((char)reader.Peek()))
				b.Append((char)reader.Read());
			
			SkipWhiteSpace(reader);
			
			return b.ToString();
		}
		
	}
}
