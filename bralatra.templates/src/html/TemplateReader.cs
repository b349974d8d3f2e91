/*
 * Turns parsed HTML into a template tree by splitting each text run at {{ ... }} markers into
 * plain text nodes and expression elements, both appended to CurrentElement, while the overrides
 * make the document and its elements template types.
 */
using System;

namespace bralatra.templates.html
{
    public class TemplateReader:ElementReader
    {
      
        public virtual TemplateDocument TemplateDocument => Document as TemplateDocument;

        public TemplateReader():base()
        {
        }

        public override DocumentElement CreateDocument() => new TemplateDocument();

        public override Element CreateElement(string tagName) => new TemplateElement(tagName);

        public override void Text(string text)
        {
            if ( text.Contains("{{"))
            {
                int trackStart = 0;
                int pos = 0;
                while (pos < text.Length)
                {

                    // trackStart sits just past the previous "}}"; with no further "{{", the rest
                    // of the text is taken as trailing text.
                    pos = text.IndexOf("{{", trackStart);
                    if (pos == -1) pos = text.Length;
                    string trackText = text.Substring(trackStart, pos - trackStart);
                    // Empty runs, such as the one between adjacent "}}{{", add no node.
                    if (trackText.Length > 0)
                    {
                        CurrentElement.AppendChild(CreateTextElement(trackText));
                    }

                    if (pos == text.Length) break; 

                    pos += 2;
                    // An unclosed "{{" throws. For "a {{x}} b" this yields text "a ", expression
                    // "x", then text " b".
                    trackStart = text.IndexOf("}}", pos);
                    if (trackStart == -1) throw new FormatException("missing }}");
                    string inner = text.Substring(pos, trackStart - pos);
                    trackStart += 2;

                    CurrentElement.AppendChild(new ExpressionElement(inner));
                }
            }
            else
            {
                CurrentElement.AppendChild(CreateTextElement(text));
            }
        }

    }
}
