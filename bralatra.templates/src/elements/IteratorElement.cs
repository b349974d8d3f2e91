/*
 * Repeats its children once for each item of the enumerable its expression yields, binding each
 * item under IterName in a context derived from the current one. A null result or an empty
 * sequence renders the alternative container with the original context. A non-null value that is
 * not enumerable renders nothing.
 */
using System.Collections;
using System.IO;

namespace bralatra.templates.elements
{
    public class IteratorElement: ConditionalElement
    {
        public string IterName { get; private set; }

        public IteratorElement(ContainerElement container,string iterName, Expression expression)
        :base(container,expression)
        {
            IterName = iterName;
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            object listObject = this.Expression.Evaluate(context.ExpressionContext);
            if (listObject == null)
                AlternativeContainer.Generate(writer, context);
            else if (listObject is IEnumerable)
            {
                // One derived context serves every pass, so each item overwrites the previous
                // binding. For items 1, 2, 3 the children run three times, seeing 1, then 2, then
                // 3.
                Template.Context tempContext = new Template.Context(context, null);
                bool ran = false;
                IEnumerable list = listObject as IEnumerable;
                foreach (object obj in list)
                {
                    ran = true;
                    tempContext.ExpressionContext.SetMappedValue(IterName, obj);
                    GenerateChildren(writer, tempContext);
                }
                // ran stays false only when the sequence produced no items.
                if (!ran)
                    AlternativeContainer.Generate(writer, context);
            }
        }
    }
}
