/*
 * Parses a URL query string into a read-only dictionary of decoded names and values. The
 * constructor does all the work. Afterwards only the lookup and enumeration members work, and
 * every mutator throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace bralatra.http
{
	public class QueryStringParameters : IDictionary<string, string>
	{
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		public string this[string key] { get => parameters[key]; set => throw new NotSupportedException(); }

		public ICollection<string> Keys => parameters.Keys;

		public ICollection<string> Values => parameters.Values;

		public int Count => parameters.Count;

		public bool IsReadOnly => true;

		/// <summary>
		/// For example, "?a=1&amp;b=x+y&amp;c&amp;a=2" gives a="2", b="x y" and c="". A later
		/// duplicate overwrites an earlier one, and entries whose decoded key is empty are dropped.
		/// </summary>
		public QueryStringParameters(string query)
		{
			if (query.StartsWith("?"))
				query = query.Substring(1);

			string[] parameterEntries = query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var entry in parameterEntries)
			{
				// Splitting into at most two parts keeps any further '=' in the value, so "k=a=b"
				// gives "a=b".
				string[] kvp = entry.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
				// Plus signs become spaces before unescaping, so an encoded "%2B" still decodes to
				// a literal plus.
				string key = Uri.UnescapeDataString(kvp[0].Replace('+',' '));
				string value = kvp.Length == 2 ? Uri.UnescapeDataString( kvp[1].Replace('+',' ')) : "";
				if (!key.Equals(string.Empty))
					parameters[key] = value;
			}
			
		}

		public void Add(string key, string value)
		{
			throw new NotSupportedException();
		}

		public void Add(KeyValuePair<string, string> item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Remove(string key)
		{
			throw new NotSupportedException();
		}

		public bool Remove(KeyValuePair<string, string> item)
		{
			throw new NotSupportedException();
		}

		public bool Contains(KeyValuePair<string, string> item)
			=> parameters.Contains(item);

		public bool ContainsKey(string key)
		{
			return parameters.ContainsKey(key);
		}

		public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, string>>)parameters).CopyTo(array, arrayIndex);
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<string,string>>)parameters).GetEnumerator();
		}

		public bool TryGetValue(string key, out string value)
		{
			return parameters.TryGetValue(key, out value);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)parameters).GetEnumerator();
		}
		/// <summary>
		/// Returns defaultValue instead of throwing when the key is absent.
		/// </summary>
		public string GetValue(string key, string defaultValue)
		{
			if (!ContainsKey(key))
				return defaultValue;
			return parameters[key];
		}
		/// <summary>
		/// Produces text such as "[Query a=2 c=]" with the decoded values.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("[Query");
			foreach (string key in parameters.Keys)
			{
				builder.AppendFormat(" {0}={1}", key, parameters[key]);
			}
			builder.Append("]");
			return builder.ToString();
		}
	}
}
