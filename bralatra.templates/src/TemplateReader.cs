/*
 * Splits template source at <% ... %> tags into a tree of elements. Text between tags becomes text
 * elements in the current container, and each tag body is dispatched by its leading word: some add
 * a leaf, if and iterate open a new current container, else and elseif switch branch, end returns
 * to the enclosing container, and frame only records an expression. Parsing runs in the
 * constructor and consumes Source, which is empty afterwards.
 */
using System;
using System.IO;
using bralatra.templates.elements;

namespace bralatra.templates {
	public class TemplateReader {
	
		public ContainerElement RootElement { get;private set; } = new ContainerElement(null);
		public ContainerElement CurrentElement { get; private set; } = null;
		
		public Expression FrameExpression { get; private set; } = null;
		
		public string Source { get; private set; } = null;
		public TemplateReader(string source) {
			this.Source = source;
			Parse();
		}
		
		
		
		private void Parse() {
		
			// Each round removes the text and one tag from the front of Source; a text element is
			// added even when the text before a tag is empty.
			this.CurrentElement = RootElement;
			while (Source.Length > 0) {
				
				var indexOpenTag = Source.IndexOf("<%");
				
				string text;
				string op;
				
				if (indexOpenTag==-1) {
					text = Source;
					op = null;
					
					Source = "";
				} else {
				
					text = Source.Substring(0, indexOpenTag);
					
					int indexCloseTag = Source.IndexOf("%>", indexOpenTag+1);
					
					if (indexCloseTag==-1) {
						// The message shows at most 64 characters starting at the unclosed tag.
						throw new FormatException(string.Format("missing '%>' in {0}", Source.Substring(indexOpenTag, Math.Min(64, Source.Length - indexOpenTag))));
					}
					
					// The op is the text between the delimiters, e.g. "<%if x%>" gives "if x".
					op = Source.Substring(indexOpenTag+2, indexCloseTag - indexOpenTag - 2);
				
					Source = Source.Substring(indexCloseTag+2);
				}
				
				new TextElement(CurrentElement, text);
				
				if (op!=null)
					ParseOP(op);
			}
		}
		
		/// <summary>
		/// The op name is the word right after &lt;%, so a space before it yields an empty name and
		/// the default case throws; "=" alone may be followed directly by the expression, as in
		/// &lt;%=x%&gt;.
		/// </summary>
		private void ParseOP(string op) {
			var reader = new StringReader(op);
			
			string opName;
			if (reader.Peek() == '=') {
				reader.Read();
				opName = "=";
			} else {
				opName = reader.PopWord();
			}
			
			
			switch (opName) {
				case "=": {
					new ExpressionElement(CurrentElement, new Expression(reader.ReadToEnd()));
				} break;
				
				// A later frame tag replaces an earlier one.
				case "frame": {
					FrameExpression = new Expression(reader.ReadToEnd());
				} break;
				
				case "iterate": {
					// The first word is the loop variable name; the rest of the tag is the
					// collection expression.
					var name = reader.PopWord();
					CurrentElement = new IteratorElement(CurrentElement, name, new Expression(reader.ReadToEnd()));
				} break;
				
				case "if": {
					CurrentElement = new ConditionalElement(CurrentElement, new Expression(reader.ReadToEnd()));
				} break;
				
				// Ignored unless the current container is a conditional.
				case "else": {
					if (CurrentElement is ConditionalElement) {
						 var parent = CurrentElement as ConditionalElement;
						 CurrentElement = parent.AlternativeContainer;
					}
				} break;
				
				case "elseif": {
					if (CurrentElement is ConditionalElement) {
						 var parent = CurrentElement as ConditionalElement;
						 // The new conditional is added to no container; it becomes the previous
						 // conditional's alternative, and its own alternative branch is pointed at
						 // the previous conditional's container so that an end after a following
						 // else returns there.
						 CurrentElement = new ConditionalElement(null, new Expression(reader.ReadToEnd()));
						 parent.AlternativeContainer = CurrentElement;
						 (CurrentElement as ConditionalElement).AlternativeContainer.Container = parent.Container;
					}
				} break;
				
				case "include": {
					new IncludeElement(CurrentElement, new Expression(reader.ReadToEnd()));
				} break;
				
				case "set": {
					var name = reader.PopWord();
					new SetElement(CurrentElement, name, new Expression(reader.ReadToEnd()));
				} break;
				
				case "end": {
					// Returns to the container that holds the current one.
					CurrentElement = CurrentElement.Container;
				} break;
				
				// An unknown op name throws with that name as the message.
				default: throw new NotImplementedException(opName);
			}
		}
		
	}
}
