/*
 * Collects headers keyed by uppercased name. Every accessor uppercases its argument, so
 * "content-type" and "Content-Type" reach the same entry. Set replaces an existing header by
 * removing it before adding the new one.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using bralatra.collections;

namespace bralatra.http
{
	public class HttpHeaders : IEnumerable<HttpHeader>
	{
		/// <summary>
		/// The key is taken from each header's Name, which HttpHeader already stores uppercased.
		/// </summary>
		MappingBTree<string, HttpHeader> headers = new MappingBTree<string, HttpHeader>((value) => value.Name);

		public HttpHeaders()
		{ }

		public HttpHeader this[string headerName]
		{
			get
			{
				return headers[headerName.ToUpper()];
			}
		}

		public bool Contains(string headerName)
		{
			return headers.ContainsKey(headerName.ToUpper());
		}

		public void Add(string headerName, string headerValue)
		{
			Add(new HttpHeader(headerName, headerValue));
		}

		public void Add(HttpHeader httpHeader)
		{
			headers.Add(httpHeader);
		}

		public void Remove(HttpHeader httpHeader)
		{
			headers.Remove(httpHeader);
		}

		public void Remove(string headerName)
		{
			headers.RemoveKey(headerName.ToUpper());
		}

		/// <summary>
		/// Checks first so that a new name skips the removal; the new header is always added.
		/// </summary>
		public void Set(string headerName, string headerValue)
		{
			if (headers.ContainsKey(headerName.ToUpper()))
				Remove(headerName);
			Add(new HttpHeader(headerName, headerValue));
		}

		public IEnumerator<HttpHeader> GetEnumerator()
		{
			return headers.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
			=> headers.Values.GetEnumerator();
	}
}
