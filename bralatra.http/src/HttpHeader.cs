/*
 * Stores one header as a name/value pair, with the name uppercased so that lookups can ignore
 * case.
 */
using System;

namespace bralatra.http
{

	public class HttpHeader
	{
		public string Name { get; }
		public string Value { get; }
		

		public HttpHeader(string rawHeader)
		{
			// Splits at the first colon only, so "Host: a:80" yields Name "HOST" and Value "a:80".
			int divider = rawHeader.IndexOf(':');
			if (divider < 0)
				throw new FormatException("rawHeader must contain at least one colon");
			Name = rawHeader.Substring(0, divider).Trim().ToUpper();
			Value = rawHeader.Substring(divider + 1).Trim();
		}

		public HttpHeader(string headerName, string headerValue)
		{
			// Only the exact empty string is rejected here; names made of whitespace pass.
			if (String.Empty.Equals(headerName))
				throw new ArgumentException("headerName needs to contain at least one character",nameof(headerName));
			Name = headerName.ToUpper();
			Value = headerValue;
		}
	}

}
