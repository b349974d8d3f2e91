/*
 * Reads a header section line by line up to the first empty line or the end of input, and stores
 * each header under its uppercased name. A line that starts with whitespace is appended, leading
 * whitespace included, to the line before it, so folded headers are joined before parsing. All
 * lookups uppercase the given name, so names match regardless of case.
 */
using System;
using System.Collections.Generic;
using bralatra.http.io;

namespace bralatra.http.message
{
	public class HeaderContainer
	{
		private Dictionary<string, Header> headers = new Dictionary<string,Header>();

		public HeaderContainer()
		{
		}
		public HeaderContainer(System.IO.Stream stream)
			: this(new UnbufferedStreamReader(stream))
		{
		}
		public HeaderContainer(System.IO.TextReader reader)
		{
			List<string> headerLines = new List<string>();
			// An empty line ends the loop, so a line here always has at least one character for
			// the check below.
			for (string line = reader.ReadLine(); line != null && !line.Equals(string.Empty); line = reader.ReadLine())
			{
				if (char.IsWhiteSpace(line[0]))
				{
					if (headerLines.Count == 0)
					{
						throw new FormatException("continuation line without preceding header");
					}
					headerLines[headerLines.Count - 1] = headerLines[headerLines.Count - 1] + line;
				}
				else
				{
					headerLines.Add(line);
				}
			}
			// Lines are parsed only after all folding, so a header is never built from part of its
			// value.
			foreach (string headerLine in headerLines)
			{
				Header h = new Header(headerLine);
				if (headers.ContainsKey(h.Name))
				{
					// A repeated name, in any case, rejects the whole section.
					throw new FormatException("duplicate header " + h.Name);
				}
				headers.Add(h.Name, h);
			}
		}

		public Header this[string name] => headers[name.ToUpper()];

		public void Add(Header header)
		{
			// No uppercasing is needed here, since Header already uppercases its name; an existing
			// name throws.
			headers.Add(header.Name, header);
		}

		public bool ContainsKey(string name) => headers.ContainsKey(name.ToUpper());
		public bool Contains(string name) => headers.ContainsKey(name.ToUpper());
		public string Get(string name) => this[name].Value;

		public void Set(string name, string value)
		{
			name = name.ToUpper();
			if (headers.TryGetValue(name, out Header h))
			{
				// Going through the Value setter reparses comments and, for CONTENT- headers,
				// parameters.
				h.Value = value;
			}
			else
			{
				h = new Header(name, value);
				headers.Add(name, h);
			}
		}

		public void Remove(string name) => headers.Remove(name.ToUpper());

		public IEnumerable<string> Keys => headers.Keys;
	}
}
