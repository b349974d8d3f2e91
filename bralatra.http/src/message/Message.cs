using bralatra.http.io;
using bralatra.http.message.parser;
using bralatra.type;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace bralatra.http.message
{
	public class Message
	{
		private byte[] bodyData;
		private int bodyOffset;
		private int bodyLength;

		private List<Message> parts;
		private bool isMultipart;

		public HeaderContainer Headers { get; private set; }
		public bool IsMultipart => isMultipart;

		public Message()
		{
			Setup(new HeaderContainer(), new byte[] { }, 0, 0);
		}
		public Message(HeaderContainer headers, byte[] body)
			: this(headers, body, 0, body.Length)
		{
		}
		public Message(HeaderContainer headers, byte[] body, int offset, int length)
		{
			Setup(headers, body, offset, length);
		}

		public Message(byte[] body, int offset, int length)
		{
			MemoryStream memStream = new MemoryStream(body, offset, length);

			HeaderContainer headers = MIME.ReadHeader(new UnbufferedStreamReader(memStream));
			// A part's body may be empty, so the header section may end with the slice; it cannot
			// run past it.
			if (memStream.Position > length)
			{
				throw new FormatException("MIME header section too long");
			}
			// The body slice starts where header parsing stopped, relative to the original array.
			Setup(headers, body, offset + (int)memStream.Position, length - (int)memStream.Position);
		}

		public Message(Stream stream)
		{
			HeaderContainer headers = MIME.ReadHeader(new UnbufferedStreamReader(stream));
			byte[] payload = stream.ReadToEnd();
			Setup(headers, payload, 0, payload.Length);
		}

		private void Setup(HeaderContainer headers, byte[] body, int offset, int length)
		{
			this.Headers = headers;
			this.bodyData = body;
			this.bodyOffset = offset;
			this.bodyLength = length;

			// Only multipart/ content types are split into parts by a boundary; a message/ type
			// encapsulates one message and has no boundary.
			string contentType = Headers.Contains("Content-Type") ? Headers["Content-Type"].Value : string.Empty;
			isMultipart = contentType.StartsWith("multipart/", StringComparison.InvariantCulture);
		}

		public void ReadParts()
		{
			parts = new List<Message>();
			if (isMultipart)
			{
				// A multipart message without a boundary parameter makes this lookup throw.
				string boundary = Headers["Content-Type"].GetParameter("boundary");
				string boundaryHeader = "--" + boundary;

				int[] indices = FindIndices(bodyData, bodyOffset, bodyLength, Encoding.ASCII.GetBytes(boundaryHeader));

				// Each boundary gives its start (with the CRLF before it) and the end of its line; a
				// part runs from the end of one boundary line to the start of the next, so n
				// boundaries give n - 1 parts, each parsed for its own headers.
				for (int i = 2; i < indices.Length; i += 2)
				{
					Message m = new Message(bodyData, indices[i - 1], indices[i] - indices[i - 1]);
					parts.Add(m);
				}
			}
		}

		private int[] FindIndices(byte[] data, int offset, int length, byte[] pattern)
		{
			List<int> foundIndices = new List<int>();

			for (int i = offset; i < offset + length - pattern.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
				{
					j++;
				}
				if (j == pattern.Length)
				{
					// A boundary counts only at the start of the data or right after CRLF, so the
					// same bytes inside a body line are skipped.
					if (i == offset || (i >= offset + 2 && data[i - 2] == 0x0D && data[i - 1] == 0x0A))
					{
						foundIndices.Add(i == offset ? i : i - 2);
						i += pattern.Length;
						while (i < offset + length && (data[i - 2] != 0x0D && data[i - 1] != 0x0A))
						{
							i++;
						}
						foundIndices.Add(i);
						// A "--" right after a boundary line marks the closing boundary and ends
						// the search.
						if (offset + length > i + 1 && data[i] == 0x2D && data[i + 1] == 0x2D)
						{
							break;
						}
					}
				}
			}
			return foundIndices.ToArray();
		}

		public Stream OpenBodyStream()
		{
			return new MemoryStream(bodyData, bodyOffset, bodyLength);
		}

		/// <summary>
		/// Parts are split on first access and cached; later reads return the same list.
		/// </summary>
		public IEnumerable<Message> Parts { get {
				if (parts == null)
				{
					ReadParts();
				}
				return parts;
			} }

		public bool HasHeader(string name)
		{
			 return Headers.Contains(name);
		}
		public Header GetHeader(string name)
		{
			return Headers [name];
		}
		public void SetHeader(string name, string value)
		{
			Headers.Set(name, value);
		}
		public void RemoveHeader(string name)
		{
			Headers.Remove(name);
		}
		public override string ToString()
		{
			return base.ToString();
		}

	}
}
