/*
 * A text node named "#text" whose Render writes the stored text exactly as given, without
 * escaping.
 */
using System.IO;

namespace bralatra.templates.html
{
    public class TextElement : Element
    {
        public string Text { get; }
        public TextElement(string text)
        : base("#text")
        {
            Text = text;
        }

        public override void Render(TextWriter writer)
        {
            writer.Write(Text);
        }
    }
}
