/*
 * Renders its children only when its expression is true against the context's expression context,
 * and otherwise renders a separate alternative container. The alternative starts as an empty
 * ContainerElement built with no parent, so it is not in any children list and renders nothing.
 * The setter can replace it or set it to null.
 */
using System;
using System.IO;

namespace bralatra.templates.elements
{
    public class ConditionalElement : ContainerElement
    {
        ContainerElement alternativeContainer;

        public Expression Expression { get; private set; }
        public ConditionalElement(ContainerElement container, Expression expression)
        : base(container)
        {
            this.Expression = expression;
            AlternativeContainer = new ContainerElement(null);
        }

        /// <summary>
        /// Truth rule: a nonzero int or double, a true bool, or a non-empty string is true. Null
        /// and every other type are false, so "0" and "false" as strings are true.
        /// </summary>
        private bool IsTrue(object value)
        {
            return (value is int && ((int)value) != 0) ||
                   (value is double && ((double)value) != 0) ||
                   (value is bool && ((bool)value)) ||
                   (value is string && !String.Empty.Equals(value));
        }

        public override void Generate(TextWriter writer, Template.Context context)
        {
             if (Expression.IsTrue(context.ExpressionContext))
            {
                GenerateChildren(writer, context);
            }
            else
            {
                // The setter accepts null, so the alternative may be absent.
                if (AlternativeContainer != null)
                {
                    AlternativeContainer.Generate(writer, context);
                }
            }
        }

        public ContainerElement AlternativeContainer
        {
            get
            {
                return alternativeContainer;
            }
            set
            {
                // Remove the child from the existing if it exists
                if (alternativeContainer != null)
                {
                    alternativeContainer.Container = null;
                }

                // Assign the new container to the child
                if (value != null)
                {
                    // The new alternative reports this element's parent as its Container but is
                    // not added to that parent's children. Only this element renders it.
                    value.Container = this.Container;
                }

                alternativeContainer = value;
            }
        }
    }
}
