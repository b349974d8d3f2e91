/*
 * Parses one header line of the form name, colon, value into an uppercased name, a trimmed value
 * and any text in parentheses gathered apart as comments. For names starting with CONTENT- it also
 * splits off the semicolon-separated parameters into a dictionary keyed by uppercased parameter
 * name. Equality and hashing use the name alone, so two headers with the same name and different
 * values are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace bralatra.http.message
{
	public class Header
	{
		private string name;
		/// <summary>
		/// Keeps the text after the colon exactly as given, untrimmed and with its comments.
		/// </summary>
		private string rawvalue;
		private string comments;
		private string value;
		/// <summary>
		/// Stays null until ParseParameters runs, which only happens for CONTENT- headers.
		/// </summary>
		private Dictionary<string, string> parameters;

		public string Name => name;
		public string RawValue
		{
			get { return rawvalue;  }
			set { SetValue(value); }
		}
		public string Comments => comments;
		public string Value
		{
			get { return value; }
			set { SetValue(value); }
		}

		/// <summary>
		/// Only the first colon splits the line, so a value may contain further colons.
		/// </summary>
		public Header(string headerLine)
		{
			int colonIndex = headerLine.IndexOf(':');
			if (colonIndex == -1)
			{
				throw new FormatException("expected to find :");
			}
			// The name is not trimmed, so a space before the colon stays part of the name.
			name = headerLine.Substring(0, colonIndex).ToUpper();
			SetValue(headerLine.Substring(colonIndex + 1));
		}
		public Header(string name, string value)
		{
			this.name = name.ToUpper();
			SetValue(value);
		}

		public void SetValue(string newValue)
		{
			rawvalue = newValue;
			// Comments are pulled out before the value is stored, so ParseParameters sees the
			// value without them.
			value = ParseValue(new StringReader(newValue.Trim()), out comments);
			if (Name.StartsWith("CONTENT-", StringComparison.InvariantCulture))
			{
				ParseParameters();
			}
		}
		public bool ContainsParameter(string parameterName)
		{
			return parameters.ContainsKey(parameterName.ToUpper());
		}
		/// <summary>
		/// Unlike the overload with a default, this throws when the parameter is absent.
		/// </summary>
		public string GetParameter(string parameterName)
		{
			return parameters[parameterName.ToUpper()];
		}
		public string GetParameter(string parameterName, string defaultValue)
		{
			if (parameters != null && parameters.TryGetValue(parameterName.ToUpper(), out string parameterValue))
			{
				return parameterValue;
			}
			return defaultValue;
		}

		private string ParseComment(TextReader reader)
		{
			StringBuilder commentBuilder = new StringBuilder();
			ParseComment(reader, commentBuilder);
			return commentBuilder.ToString();
		}
		/// <summary>
		/// Reads up to and consumes the closing parenthesis; the parenthesis itself is not
		/// appended.
		/// </summary>
		private void ParseComment(TextReader reader, StringBuilder commentBuilder)
		{
			for (int c = reader.Read(); c != -1 && c != ')'; c = reader.Read())
			{
				commentBuilder.Append((char)c);
			}
		}

		/// <summary>
		/// For "a (b) c" the value is "a  c", keeping both spaces, and the comments are "b"; text
		/// from several comments is joined with nothing between.
		/// </summary>
		public virtual string ParseValue(TextReader reader, out string parsedComments)
		{
			StringBuilder valueBuilder = new StringBuilder();
			StringBuilder commentBuilder = new StringBuilder();

			int c;
			while ((c = reader.Read()) != -1)
			{
				if (c.Equals('('))
				{
					commentBuilder.Append(ParseComment(reader));
				}
				else
				{
					valueBuilder.Append((char)c);
				}
			}
			parsedComments = commentBuilder.ToString().Trim();
			return valueBuilder.ToString().Trim();
		}

		public void ParseParameters()
		{
			if (parameters == null)
			{
				parameters = new Dictionary<string,string>();
				// For "text/plain;charset=x" the index is 10, so the parameters are read from
				// ";charset=x" and the value shrinks to "text/plain".
				int index = value.IndexOf(';');
				if (index > 0)
				{
					TokenReader reader = new TokenReader(new StringReader(value.Substring(index)));
					while (reader.Peek() != -1)
					{
						if ( reader.Read() != ';' )
						{
							throw new FormatException();
						}
						string token = reader.ReadToken().ToUpper();
						if (reader.Read() != '=')
						{
							throw new FormatException("expected =");
						}
						string parameterValue;
						if (reader.Peek() == '"')
						{
							parameterValue = reader.ReadQuotedString();
						}
						else
						{
							parameterValue = reader.ReadToken();
						}
						parameters.Add(token, parameterValue);
					}
					value = value.Substring(0, index).Trim();
				}
			}
		}
		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			Header header = obj as Header;
			return header != null && Name.Equals(header.Name);
		}
	}
}
