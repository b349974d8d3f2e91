/*
 * Carries rendering state. This is the writer that output goes to and the source used to look up
 * included templates by path. It also holds a name-to-object map that serves as the script
 * variables read and written during rendering, which is how the IScriptContext members are
 * provided.
 */
using bralatra.templates.script;
using System.Collections.Generic;
using System.IO;

namespace bralatra.templates.html
{
    public class RenderContext : IScriptContext
    {
        public TextWriter ContentWriter { get; }
        /// <summary>
        /// Left null by the single-argument constructor. An include that yields a path string needs
        /// it set.
        /// </summary>
        public ITemplateSource TemplateSource { get; set; }

        public IEnumerable<string> ScriptObjectNames => scriptObjects.Keys;

        Dictionary<string, object> scriptObjects = new Dictionary<string, object>();
        Dictionary<string, object> values = new Dictionary<string, object>();

        public RenderContext(TextWriter contentWriter)
        {
            ContentWriter = contentWriter;
        }

        public RenderContext(TextWriter contentWriter,ITemplateSource templateSource)
        :this(contentWriter)
        {
            TemplateSource = templateSource;
        }
        
        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public object GetScriptObject(string itemName) => scriptObjects[itemName];
        /// <summary>
        /// Setting an existing name overwrites its value.
        /// </summary>
        public void SetScriptObject(string itemName, object value) => scriptObjects[itemName] = value;
    }
}
