/*
 * An HTML element whose attributes can carry template directives. "v-for:name" adds a loop, "v-if"
 * adds a condition, "v-include" sets a template to include, and ":attr" binds an attribute value
 * to an expression. Other attributes are kept as plain ones. Rendering first nests the loops, then
 * checks every condition within each iteration, then either renders the included document or
 * writes the tag, its attributes, its children and its closing tag. A tag named "template" writes
 * only its content.
 */
using bralatra.templates.script;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace bralatra.templates.html
{
    public class TemplateElement : Element
    {
        NewExpression includeExpression = null;
        /// <summary>
        /// The comparison lowercases the tag name first, so "TEMPLATE" also hides its tags.
        /// </summary>
        bool hideTag = false;

        /// <summary>
        /// Dictionary.Add throws ArgumentException for duplicates, such as two ":href" attributes
        /// or two loops with the same variable name.
        /// </summary>
        Dictionary<string, NewExpression> expressions = new Dictionary<string, NewExpression>();
        Dictionary<string, NewExpression> loops = new Dictionary<string, NewExpression>();
        List<NewExpression> conditions = new List<NewExpression>();

        public TemplateElement(string tagName)
        : base(tagName)
        {
            hideTag = "template".Equals(tagName.ToLower());
        }

        public override void SetAttribute(string attributeName, string attributeValue)
        {
            // "v-for:item" becomes the key "item", since the prefix is six characters long.
            if (attributeName.StartsWith("v-for:", StringComparison.InvariantCultureIgnoreCase))
                loops.Add(attributeName.Substring(6), new NewExpression(attributeValue));
            else if (attributeName.Equals("v-if", StringComparison.InvariantCultureIgnoreCase))
                conditions.Add(new NewExpression(attributeValue));
            else if (attributeName.Equals("v-include", StringComparison.InvariantCultureIgnoreCase))
                includeExpression = new NewExpression(attributeValue);
            else if (attributeName[0] == ':')
                expressions.Add(attributeName.Substring(1), new NewExpression(attributeValue) );
            else
                base.SetAttribute(attributeName, attributeValue);
        }

        public virtual void RenderTemplate(RenderContext renderContext)
        {
            if (loops.Count == 0)
            {
                RenderElement(renderContext);
            }
            else
            {
                // The stack is built from the reversed sequence, so Pop returns loops in the
                // dictionary's enumeration order, with the first one outermost.
                Stack<KeyValuePair<string, NewExpression>> loopStack = new Stack<KeyValuePair<string, NewExpression>>(loops.Reverse());
                DoLoop(renderContext, loopStack);
            }
        }

        private void DoLoop(RenderContext renderContext, Stack<KeyValuePair<string, NewExpression>> loopStack)
        {
            if (loopStack.Count == 0)
            {
                RenderElement(renderContext);
                return;
            }

            // Pop, iterate, then push the same entry back, so the stack is whole again for the
            // outer loop's next item. If loop a yields 1,2 and loop b yields x,y, the element
            // renders for (1,x), (1,y), (2,x) and (2,y).
            KeyValuePair<string, NewExpression> loopValues = loopStack.Pop();

            // A non-enumerable result throws InvalidCastException, and a null result throws when
            // foreach starts.
            IEnumerable objectList = (IEnumerable)loopValues.Value.Resolve(renderContext);
            foreach (object itemObject in objectList)
            {
                // The binding is not removed afterwards, so after the loop the name keeps its last
                // item in the shared context.
                renderContext.SetScriptObject(loopValues.Key, itemObject);
                DoLoop(renderContext, loopStack);
            }
            
            loopStack.Push(loopValues);
        }

        private void RenderElement(RenderContext renderContext)
        {
            // Conditions run inside the loops, once per iteration, so they can test the current
            // loop variables.
            if (!CheckConditions(renderContext))
                return;

            // An include replaces the whole element, so its own tag, attributes and children are
            // not written.
            if (includeExpression!=null)
            {
                object sourceObj = includeExpression.Resolve(renderContext);
                TemplateDocument source = sourceObj as TemplateDocument;
                if (source == null)
                {
                    // Anything that is not a TemplateDocument is cast to a path string, and other
                    // types throw InvalidCastException.
                    source = renderContext.TemplateSource.GetTemplateByPath((string)sourceObj);
                }
                source.RenderTemplate(renderContext, true);
            }
            else
            {
                if (!hideTag)
                {
                    renderContext.ContentWriter.Write("<{0}", Name);
                    // Static attribute values are written as stored, without HTML encoding.
                    foreach (KeyValuePair<string, string> attribute in Attributes)
                        renderContext.ContentWriter.Write(" {0}=\"{1}\"", attribute.Key, attribute.Value);
                    foreach (KeyValuePair<string, NewExpression> expression in expressions)
                    {
                        object output = expression.Value.Resolve(renderContext);
                        // A null binding leaves the attribute out entirely. Other values are
                        // formatted with the writer's format provider and then HTML-encoded.
                        if (output!=null)
                        {
                            string outputText = Convert.ToString(output, renderContext.ContentWriter.FormatProvider);
                            renderContext.ContentWriter.Write(" {0}=\"{1}\"", expression.Key, WebUtility.HtmlEncode(outputText));
                        }
                    }
                    renderContext.ContentWriter.Write(">");
                }
                // When IsVoid is true, no children and no closing tag are written.
                if (!IsVoid)
                {
                    foreach (Element element in Children)
                    {
                        if (element is TemplateElement templateElement)
                            templateElement.RenderTemplate(renderContext);
                        else
                            renderContext.ContentWriter.Write(element.ToString());
                    }

                    if (!hideTag)
                        renderContext.ContentWriter.Write("</{0}>", Name);
                }
            }
        }

        /// <summary>
        /// An empty condition list passes, and the first false condition stops the check.
        /// </summary>
        private bool CheckConditions(RenderContext renderContext)
        {
            foreach (NewExpression conditionExpression in conditions)
                if (!conditionExpression.IsTrue(renderContext))
                    return false;

            return true;
        }

    }
}
