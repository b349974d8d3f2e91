/*
 * Minimal HTML element tree: each element has a name, an attribute map, a child list and a parent
 * link, and renders itself and its children as markup. Void elements hold no children and render
 * without a closing tag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace bralatra.templates.html {
	public class Element {
	
		public string Name { get; }
		public Element Parent { get; private set; }
		
		private List<Element> children = new List<Element>();
		
		private Dictionary<string, string> attributes = new Dictionary<string, string>();
		
		/// <summary>
		/// Matching is case-sensitive, so "BR" is not treated as void.
		/// </summary>
		private static HashSet<string> voidElementNames = new HashSet<string> { "!doctype", "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"};
		
		public bool IsVoid => IsVoidElement(Name);
		public IEnumerable<KeyValuePair<string, string>> Attributes => attributes;
		
		public Element(string elementName) {
			this.Name = elementName;
		}

		/// <summary>
		/// A repeated key keeps its last value.
		/// </summary>
		public Element(string elementName, IEnumerable<KeyValuePair<string, string>> attributes) : this(elementName) {
			foreach(var kv in attributes)
				this.attributes[kv.Key] = kv.Value;
		}

		public virtual bool HasAttribute(string attributeName) =>  attributes.ContainsKey(attributeName);
		/// <summary>
		/// Throws KeyNotFoundException for a missing attribute.
		/// </summary>
		public virtual string GetAttribute(string attributeName) => attributes[attributeName];
		public virtual void SetAttribute(string attributeName, string attributeValue) => attributes[attributeName] = attributeValue;
		
		public IEnumerable<Element> Children => children;
			
		/// <summary>
		/// Moves the element: it is first detached from any current parent. Appending to a void
		/// element appends to that element's parent instead, so the new element becomes a later
		/// sibling.
		/// </summary>
		public void AppendChild(Element element) {
			if (element.Parent!=null)
				element.Parent.RemoveChild(element);
		
			if (IsVoid) {
				Parent.AppendChild(element);
			} else {
				children.Add(element);
				element.Parent = this;
			}
		}
		
		/// <summary>
		/// Throws unless this is the element's parent.
		/// </summary>
		public void RemoveChild(Element element) {
			if (element.Parent != this)
				throw new KeyNotFoundException();
			
			children.Remove(element);
			element.Parent = null;
		}
		
		/// <summary>
		/// Attribute values are written as stored, with no escaping, e.g. name "a" with href "x"
		/// gives &lt;a href="x"&gt;, then the children and &lt;/a&gt;.
		/// </summary>
		public virtual void Render(TextWriter writer) {
			writer.Write("<{0}", Name);
			
			foreach(var kv in attributes)
				writer.Write(" {0}=\"{1}\"", kv.Key, kv.Value);
				
			writer.Write(">");
			
			if (!IsVoid) {
				foreach(var child in children)
					child.Render(writer);
	
				writer.Write("</{0}>", Name);
			
			}
		}
		
		public override string ToString() {
			var writer = new StringWriter();
			Render(writer);
			return writer.ToString();
		}
		
		/// <summary>
		/// Returns a new array on each call.
		/// </summary>
		public static string[] VoidElementNames => voidElementNames.ToArray();
		public bool IsVoidElement(string elementName) => voidElementNames.Contains(elementName);
	}
}
