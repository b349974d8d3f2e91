/*
 * Builds an element tree from the tag, attribute and text callbacks of HtmlReader. A stack holds
 * the open elements with the document at its bottom; each new element is appended to the top
 * element and pushed, and a closing tag pops, so attributes and text always go to the innermost
 * open element.
 */
using System;
using System.Collections.Generic;

namespace bralatra.templates.html {
	public class ElementReader : HtmlReader {
	
		private Stack<Element> elements = new Stack<Element>();
	
		public Element CurrentElement => elements.Peek();
		
		public virtual DocumentElement Document { get; }
		
		public ElementReader() {
			this.Document = CreateDocument();
			elements.Push(Document);
		}
		
		public virtual DocumentElement CreateDocument()
			=> new DocumentElement();
		
		public virtual Element CreateElement(string tagName) {
			switch (tagName.ToUpper()) {
				
			}
			return new Element(tagName);
		}
		
		public virtual Element CreateTextElement(string text)
			=> new TextElement(text);
		
		/// <summary>
		/// A void element stays on the stack until the next push or pop removes it, so it never
		/// receives children.
		/// </summary>
		private void Push(Element element) {
			if (CurrentElement.IsVoid)
				elements.Pop();
			CurrentElement.AppendChild(element);
			elements.Push(element);
		}
		
		private void Pop(string tagName) {
			// A void top is popped first; when it has the closing tag's name, that pop is the
			// whole close, otherwise its parent is popped too, e.g. for <br> followed by </p>.
			if (CurrentElement.IsVoid && elements.Pop().Name.Equals(tagName))
				return;
			elements.Pop();
		}
		
		public override void OpenTag(string tagName) {
			Push(CreateElement(tagName));
		}
		
		public override void CloseTag(string tagName) {
			Pop(tagName);
		}
		
		public override void Attribute(string attributeName, string attributeValue) {
			CurrentElement.SetAttribute(attributeName, attributeValue);
		}
		
		public override void Text(string text) {
			CurrentElement.AppendChild(CreateTextElement(text));
		}
	}
}
