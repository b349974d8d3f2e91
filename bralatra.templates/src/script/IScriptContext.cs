/*
 * A named object store used during rendering. RenderContext implements it, and loops write their
 * current items into it.
 */
using System.Collections.Generic;

namespace bralatra.templates.script
{
    public interface IScriptContext
    {
        IEnumerable<string> ScriptObjectNames { get; }
        object GetScriptObject(string itemName);
        void SetScriptObject(string itemName, object value);
    }
}
