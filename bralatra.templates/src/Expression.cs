/*
 * Compiles a small path-expression language once, then evaluates it by reflection against an
 * object or a context of named values. The constructor tokenizes the source, builds a tree of
 * private Eval nodes by recursive descent and keeps its root. Each Evaluate call walks that tree
 * again, so one compiled expression can be reused with different contexts. The language has names,
 * dotted member access, bracketed indexers, method calls with argument lists, integer or float
 * numbers and double-quoted strings. Compile wraps any exception it meets in one exception that
 * names the source.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace bralatra.templates {
	public class Expression {
	
		public string Source { get; }
	
		/// <summary>
		/// Token kinds produced by ReadToken; OPENLIST and ENDLIST are the parentheses of a call,
		/// OPENINDEXER and ENDINDEXER the brackets of an index.
		/// </summary>
		private enum TokenType { NAME, DOT, NUMBER, STRING, OPENINDEXER, ENDINDEXER, OPENLIST, ENDLIST, COMMA }
		private class Token {
			public TokenType TokenType;
			public string Value;
			
			public Token(TokenType tokenType, string value) {
				this.TokenType = tokenType;
				this.Value = value;
			}
			
			public override string ToString() {
				return string.Format("[Token TokenType={0:8} Value={1}]", TokenType, Value);
			}
		}
		
		/// <summary>
		/// Name scope for evaluation: a lookup checks MappedValues first, then public fields and
		/// properties of This.
		/// </summary>
		public class Context {
		
			public object This { get; }
			public Dictionary<string, object> MappedValues { get; }
			
			/// <summary>
			/// Copies the source's entries into a new dictionary, so adding or removing names on
			/// the copy leaves the source unchanged, though the values themselves are shared.
			/// </summary>
			public Context(Context source) : this(source.This, source.MappedValues){
			
			}
		
			/// <summary>
			/// A null mappedValues gives an empty map; a key repeated in the sequence makes
			/// Dictionary.Add throw.
			/// </summary>
			public Context(object o, IEnumerable<KeyValuePair<string, object>> mappedValues) {
				this.This = o;
				this.MappedValues = new Dictionary<string, object>();
				if (mappedValues!=null) {
					foreach(var kv in mappedValues)
						this.MappedValues.Add(kv.Key, kv.Value);
				}
			}
			
			/// <summary>
			/// Throws if the name is already mapped; SetMappedValue overwrites instead.
			/// </summary>
			public void AddMappedValue(string name, object value) {
				MappedValues.Add(name, value);
			}
			public void SetMappedValue(string name, object value) {
				MappedValues[name] = value;
			}
			
			public void RemoveMappedValue(string name) {
				MappedValues.Remove(name);
			}
			
			/// <summary>
			/// Mapped values win over members of This with the same name, and a field is tried
			/// before a property. With a null This only mapped names resolve, and any other name
			/// throws KeyNotFoundException.
			/// </summary>
			public object Evaluate(string name) {
				if (MappedValues.ContainsKey(name)) return MappedValues[name];
				
				if (This!=null) {
					var field = This.GetType().GetField(name);
					if (field!=null) {
						return field.GetValue(This);
					}
					
					var property = This.GetType().GetProperty(name);
					if (property!=null) {
						return property.GetValue(This);
					}
				}
				
				throw new KeyNotFoundException(name);
			}
		}

		/// <summary>
		/// Node of the compiled tree; Parent is the node whose value this one reads from, or null
		/// when the node starts a path.
		/// </summary>
		private abstract class Eval {
		
			public Eval Parent { get; }
			
			public Eval(Eval parent) {
				this.Parent = parent;
			}
			
			public abstract object Evaluate(Context context);
		
		}
		
		private class Name : Eval {
		
			public string name;
		
			public Name(Eval parent, string name) : base(parent) {
				this.name = name;
			}
			
			/// <summary>
			/// A name without a parent is looked up in the context; otherwise it reads a public
			/// field, or failing that a property, of the parent's runtime value. For "a.b", the
			/// node for b evaluates a first and then reads b from the result.
			/// </summary>
			public override object Evaluate(Context context) {
				if (Parent==null) {
					return context.Evaluate(name);
				}
			
				var parent = Parent.Evaluate(context);
				if (parent != null) {
					var field = parent.GetType().GetField(name);
					if (field!=null) {
						return field.GetValue(parent);
					}
					
					var property = parent.GetType().GetProperty(name);
					if (property!=null) {
						return property.GetValue(parent);
					}
					
					throw new KeyNotFoundException(name);
				}
				
				// A null parent value ends evaluation with NullReferenceException rather than
				// yielding null.
				throw new NullReferenceException();
			}

		}
		
		private class Indexer : Eval {
		
			private Eval index;
			
			public Indexer(Eval parent, Eval index) : base(parent) {
				this.index = index;
			}
			
			/// <summary>
			/// The index is evaluated before the parent. Arrays are read with the index cast to
			/// int; for other objects the first property from GetProperties that takes one
			/// parameter assignable from the index's runtime type is used, e.g. a string key on a
			/// Dictionary&lt;string, T&gt; selects its Item indexer.
			/// </summary>
			public override object Evaluate(Context context) {
				var indexEvaluated = index.Evaluate(context);
				var type = indexEvaluated.GetType();
				var parent = Parent.Evaluate(context);
				if (parent is Array) {
					var array = parent as Array;
					return array.GetValue((int)indexEvaluated);
				}
				else {
					foreach(var property in parent.GetType().GetProperties()) {
						var parameters = property.GetIndexParameters();
						if (parameters.Length == 1) {
							if (parameters[0].ParameterType.IsAssignableFrom(type)) {
								return property.GetValue(parent, new object[] { indexEvaluated } );
							}
						}
					}
					
					throw new KeyNotFoundException();
				}
			}
		}
		
		private class MethodCall : Eval {
		
			private Eval[] Parameters;
			private string Name;
		
			public MethodCall(Eval parent, string name, params Eval[] parameters) : base(parent) {
				this.Name = name;
				this.Parameters = parameters;
			}
			
			/// <summary>
			/// Evaluates the target first, then each argument left to right, and lets reflection
			/// choose a public instance or static method of that name by the argument types.
			/// </summary>
			public override object Evaluate(Context context) {
				var parent = Parent.Evaluate(context);
				var args = new object[Parameters.Length];
				for(int i=0; i<args.Length; i++) {
					args[i] = Parameters[i].Evaluate(context);
				}
				
				// The default binder matches a null argument to any parameter of reference type.
				return parent.GetType().InvokeMember(Name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, parent, args);
			}
		}
		
		/// <summary>
		/// Integer text becomes an int, e.g. "42" gives 42. Text that int.Parse rejects, such as
		/// "1.5" or the overflowing "3000000000", is parsed as a float with the invariant culture;
		/// text neither accepts, such as "1.2.3", throws here and so fails Compile.
		/// </summary>
		private class Number : Eval {
			private object value;
			
			public Number(string sourceValue) : base(null) {
				try {
					value = int.Parse(sourceValue);
				}
				catch {
					value = float.Parse(sourceValue, System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			
			public override object Evaluate(Context context) {
				return value;
			}
		}
		
		/// <summary>
		/// String literal node; escapes were already resolved by ReadString.
		/// </summary>
		private class CString : Eval {
			private string value;
			
			public CString(string sourceValue) : base(null){
				value = sourceValue;
			}
			
			public override object Evaluate(Context context) {
				return value;
			}
		}
		

		/// <summary>
		/// Root of the compiled tree, set by Compile.
		/// </summary>
		private Eval TopEval { get;set; }

		public Expression(string expr) {
			Source = expr;
			
			Compile();
		}
		
		/// <summary>
		/// Wraps o in a context with no mapped values, so names resolve only to o's public fields
		/// and properties.
		/// </summary>
		public object Evaluate(object o) {
			var context = new Context(o, null);
			return TopEval.Evaluate(context);
		}
		
		public object Evaluate(Context context) {
			return TopEval.Evaluate(context);
		}
		
		/// <summary>
		/// True for the bool true, a non-empty string and a non-zero int; any other result,
		/// including null, floats and other numeric types, is false, and so is any exception thrown
		/// while evaluating.
		/// </summary>
		public bool IsTrue(Context context) {
			try {
				var result = Evaluate(context);
				if (result is bool && (bool)result == true)
					return true;
				else if (result is string && !string.Empty.Equals(result))
					return true;
				else if (result is int && ((int)result)!=0)
					return true;
				return false;
			}
			catch (Exception) {
				return false;
			}
		}
		
		/// <summary>
		/// Tokenizes the whole source before parsing; each ReadToken call consumes at least one
		/// character or throws, so the loop ends.
		/// </summary>
		private void Compile() {
			try {
				var reader = new StringReader(Source);
				var tokens = new List<Token>();
				while (reader.Peek()!=-1) {
					ReadToken(reader, tokens);
				}
				var queue = new Queue<Token>(tokens);
				TopEval = BuildExpression(queue);
			}
			
			catch (Exception e) {
				throw new Exception(string.Format("Failed to compile expression: {0}", Source), e);
			}
		}
		
		/// <summary>
		/// An opening parenthesis after a name turns it into a call: arguments are full expressions
		/// separated by commas up to the closing parenthesis, and "f()" gives zero arguments.
		/// Without a parenthesis the name is a plain member or context lookup.
		/// </summary>
		private Eval BuildName(Token nameToken, Eval parent, Queue<Token> tokens) {
			if (tokens.Count>0 && tokens.Peek().TokenType == TokenType.OPENLIST) {
				tokens.Dequeue();
				
				var parameters = new List<Eval>();
				
				while (tokens.Peek().TokenType!=TokenType.ENDLIST) {
					parameters.Add(BuildExpression(tokens));
					if (tokens.Peek().TokenType == TokenType.ENDLIST)
						break;
					if (tokens.Peek().TokenType != TokenType.COMMA) 
						throw new FormatException("Expected ',' between parameters to call statement");
					tokens.Dequeue();
				}
				
				// Consumes the closing parenthesis.
				tokens.Dequeue();
				
				return new MethodCall(parent, nameToken.Value, parameters.ToArray());
			}
			
			return new Name(parent, nameToken.Value);
			
		}
		
		/// <summary>
		/// Builds a left-to-right chain in which each node's parent is the previous one, e.g.
		/// "items[0].Title" becomes Name items, then an Indexer with Number 0, then Name Title. Any
		/// token other than a dot or an opening bracket ends the path and stays in the queue for
		/// the caller, such as a comma or closing parenthesis of an argument list.
		/// </summary>
		private Eval BuildPath(Queue<Token> tokens) {
			var eval = BuildName(tokens.Dequeue(), null, tokens);
			while (tokens.Count > 0) {
				var nextToken = tokens.Peek();
				switch (nextToken.TokenType) {
					case TokenType.DOT: {
						tokens.Dequeue();
						// The token after the dot is taken as the member name.
						eval = BuildName(tokens.Dequeue(), eval, tokens);
					}; break;
					case TokenType.OPENINDEXER: {
						tokens.Dequeue();
						var indexEval = BuildExpression(tokens);
						nextToken = tokens.Dequeue();
						if (nextToken.TokenType!=TokenType.ENDINDEXER)
							throw new FormatException("Expected ']'");
						eval = new Indexer(eval, indexEval);
					}; break;
					default: return eval;
				}
			}
			return eval;
		}
		
		/// <summary>
		/// An expression is a path starting with a name, a number or a string; any other leading
		/// token is a format error.
		/// </summary>
		private Eval BuildExpression(Queue<Token> tokens) {
			var token = tokens.Peek();
			switch (token.TokenType) {
				case TokenType.NAME: {
					return BuildPath(tokens);
				}
				case TokenType.NUMBER: {
					return new Number(tokens.Dequeue().Value);
				}
				case TokenType.STRING: {
					return new CString(tokens.Dequeue().Value);
				}
				default: throw new FormatException(string.Format("unexpected Token: {0}", token.Value));
			}
			
		}
		
		/// <summary>
		/// Reads one token, or a single whitespace character, from the reader. Names start with a
		/// letter or underscore, numbers with a digit.
		/// </summary>
		private void ReadToken(TextReader reader, List<Token> tokens) {
			if (reader.Peek()==-1) return;
			
			char c = (char)reader.Peek();
			
			if (char.IsWhiteSpace(c)) {
				reader.Read();
			
			} else if (char.IsLetter(c) || c == '_') {
				ReadName(reader, tokens);
			
			} else if (char.IsDigit(c)) {
				ReadNumber(reader, tokens);
			
			} else if (c == '\"') {
				ReadString(reader, tokens);
			
			} else if (c == '.') {
				reader.Read();
				tokens.Add(new Token(TokenType.DOT, "."));
			} else if (c == '[') {
				reader.Read();
				tokens.Add(new Token(TokenType.OPENINDEXER, new string (c, 1)));
			} else if (c == ']') {
				reader.Read();
				tokens.Add(new Token(TokenType.ENDINDEXER, new string (c, 1)));
			
			
			} else if (c == '(') {
				reader.Read();
				tokens.Add(new Token(TokenType.OPENLIST, new string (c, 1)));
			} else if (c == ')') {
				reader.Read();
				tokens.Add(new Token(TokenType.ENDLIST, new string (c, 1)));
			
			
			} else if (c == ',') {
				reader.Read();
				tokens.Add(new Token(TokenType.COMMA, new string (c, 1)));
			
			} else {
				throw new FormatException(string.Format("Unexpected character: {0}", (char)reader.Peek()));
			}
		}
	
		/// <summary>
		/// Continues over letters, digits and underscores, e.g. "item_2.x" yields the name "item_2"
		/// and leaves ".x".
		/// </summary>
		private void ReadName(TextReader reader, List<Token> tokens) {
			var name = new System.Text.StringBuilder();
			while (char.IsLetterOrDigit((char)reader.Peek()) || reader.Peek() == '_')
				name.Append((char)reader.Read());
			
			tokens.Add(new Token(TokenType.NAME, name.ToString()));
		}
	
		/// <summary>
		/// Collects digits and dots into one token, so "1.5" is a single NUMBER whose form is
		/// checked only later by Number.
		/// </summary>
		private void ReadNumber(TextReader reader, List<Token> tokens) {
			var number = new System.Text.StringBuilder();
			while (char.IsDigit((char)reader.Peek()) | reader.Peek()=='.')
				number.Append((char)reader.Read());
			
			tokens.Add(new Token(TokenType.NUMBER, number.ToString()));
		}
	

		/// <summary>
		/// Reads to the next unescaped double quote; \n, \r and \t become control characters and
		/// any other escaped character is kept as is, so \" and \\ give a quote and a backslash.
		/// End of input before the closing quote throws.
		/// </summary>
		private void ReadString(TextReader reader, List<Token> tokens) {
			var text = new System.Text.StringBuilder();
			int c = 0;
			
			reader.Read(); // consume opening "
			
			while ((c=reader.Peek())!= '\"') {
				if (c == -1)
					throw new FormatException("Unterminated string literal");
				if (c == '\\') {
					reader.Read(); // consume \
					var escaped = (char)reader.Read();
					switch (escaped) {
						case 'n': text.Append('\n'); break;
						case 'r': text.Append('\r'); break;
						case 't': text.Append('\t'); break;
						default: text.Append(escaped); break;
					}
				}
				else {
					text.Append((char)reader.Read());
				}
			}
			
			reader.Read(); // consume closing "
			
			tokens.Add(new Token(TokenType.STRING, text.ToString()));
		}
	
	
	
	}
}
