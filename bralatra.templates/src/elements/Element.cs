/*
 * Element tree for the templates namespace. Each element adds itself to its parent's children list
 * when it is constructed, so children render in construction order. ContainerElement walks that
 * list, and the leaf types write text, write an evaluated value, store a value under a name, or
 * pull in other templates through the context's provider. Because SetElement only writes into the
 * shared expression context, its effect reaches siblings generated after it but not those
 * generated before.
 */
using System.Collections.Generic;
using System.IO;

namespace bralatra.templates.elements
{

    public abstract class Element
    {

        public abstract void Generate(TextWriter writer, Template.Context context);

        public ContainerElement Container
        {
            get;
            // Changing Container later does not move the element between children lists. Only the
            // constructor registers it.
            internal set;
        }

        public Element(ContainerElement container)
        {
            Container = container;
            // Passing null makes a detached root that nothing will render unless a caller does so
            // directly.
            if (Container != null) Container.children.Add(this);
        }
    }

    public class ContainerElement : Element
    {
        internal List<Element> children { get; } = new List<Element>();

        public ContainerElement(ContainerElement container)
        : base(container)
        {
        }

        public void GenerateChildren(TextWriter writer, Template.Context context)
        {
            foreach (Element element in children)
                element.Generate(writer, context);
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            GenerateChildren(writer, context);
        }

        /// <summary>
        /// Returns a copy, so changing the array does not change the tree.
        /// </summary>
        public Element[] Children => children.ToArray();

       
    }


    public class TextElement : Element
    {
        public string Text { get; }

        public TextElement(ContainerElement container, string text)
        : base(container)
        {
            Text = text;
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            writer.Write(Text);
        }
    }

    public class ExpressionElement : Element
    {
        public Expression Expression { get; }
        public ExpressionElement(ContainerElement container, Expression expression)
        : base(container)
        {
            this.Expression = expression;
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            object v = Expression.Evaluate(context.ExpressionContext);
            // A null value writes nothing at all, not an empty string or "null".
            if (v!=null)
                writer.Write(v.ToString());
        }

    }

    public class SetElement : Element
    {
        public string SetName { get; }
        public Expression Expression { get; }
        public SetElement(ContainerElement container, string setName, Expression expression)
        : base(container)
        {
            SetName = setName;
            Expression = expression;
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            // Produces no output. The value stays in the expression context for every element
            // generated afterwards.
            context.ExpressionContext.SetMappedValue(SetName, Expression.Evaluate(context.ExpressionContext));
        }
    }

    public class IncludeElement : Element
    {
        Expression TargetExpression { get; set; }

        public IncludeElement(ContainerElement container, Expression targetExpression)
        : base(container)
        {
            this.TargetExpression = targetExpression;
        }

        public void Generate(TextWriter writer, Template.Context context, string templatePath)
        {
            Template template = context.Provider.FindTemplate(templatePath);
            // The included template gets a new Context built from the current one, not the current
            // one itself. Its output is written as a single string.
            Template.Context includeContext = new Template.Context(context, null);
            writer.Write(template.Generate(includeContext));
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
            object v = TargetExpression.Evaluate(context.ExpressionContext);
            // A single string is IEnumerable<char>, not IEnumerable<string>, so "a.html" takes the
            // else branch. A string list such as { "a", "b" } includes two templates in order.
            if (v is IEnumerable<string> e)
            {
                foreach (string templatePath in e)
                {
                    Generate(writer, context, templatePath);
                }
            }
            else
            {
                // A non-string value becomes a null path through the as-cast.
                Generate(writer,context,v as string);
            }
        }
    }
}
