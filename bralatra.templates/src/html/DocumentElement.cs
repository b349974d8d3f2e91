/*
 * Root of an HTML element tree: writes the HTML5 doctype, then renders each child, with no tag of
 * its own.
 */
using System.IO;

namespace bralatra.templates.html {
	public class DocumentElement : Element {
		public DocumentElement() : base("#document") {
		}
		
		public override void Render(TextWriter writer) {
			writer.Write("<!DOCTYPE html>");
			foreach(var child in Children)
				child.Render(writer);
		}
	}
}
