/*
 * Holds one cookie's attributes and renders them as a header value string.
 */
using System;
using System.Text;

namespace bralatra.http
{
	public class HttpCookie
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public bool Secure { get; set; }
		public DateTime Expires { get; set; }
		public string Path { get; set; }
		public string Domain { get; set; }

		public HttpCookie(string name)
		{
			Name = name;
		}

		public HttpCookie(string name,string value)
		{
			Name = name;
			Value = value;
		}

		/// <summary>
		/// Writes name=value, then ";SECURE" and ";Path=..." when they are set. For example, Name
		/// "id", Value "7" and Path "/" give "id=7;Path=/".
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("{0}={1}", Name, Value);
			if (Secure)
				builder.Append(";SECURE");
			if (Path != null)
				builder.AppendFormat(";Path={0}", Path);
			return builder.ToString();
		}
	}
}
