/*
 * ITemplateSource maps a path to a TemplateDocument. A TemplateDocument renders its top-level
 * children in order: TemplateElements go through directive rendering, and other elements are
 * written with ToString.
 */
using System.IO;

namespace bralatra.templates.html
{
    public interface ITemplateSource
    {
        public TemplateDocument GetTemplateByPath(string path);

    } 

    public class TemplateDocument : DocumentElement
    {
        public long TemplateVersion { get; set; }


        public TemplateDocument() { }
        
        /// <summary>
        /// Uses a fresh context with no template source and no script objects.
        /// </summary>
        public void RenderTemplate(TextWriter contentWriter) => RenderTemplate(new RenderContext(contentWriter),false);

        public void RenderTemplate(RenderContext renderContext, bool withoutDocType = false)
        {
            // Includes pass true here so a nested document adds no second doctype.
            if (!withoutDocType)
                renderContext.ContentWriter.Write("<!DOCTYPE html>");

            foreach(Element element in Children)
            {
                if (element is TemplateElement templateElement)
                    templateElement.RenderTemplate(renderContext);
                else
                    renderContext.ContentWriter.Write(element.ToString());             
            }

            // Flushes after every render, including nested includes that share the writer.
            renderContext.ContentWriter.Flush();
        }

    }
}
