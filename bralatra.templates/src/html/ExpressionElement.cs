/*
 * Template element holding a script expression: Render writes it back as its source text in
 * braces, and RenderTemplate evaluates it against the render context and writes the result's
 * string form, or nothing for null.
 */
using System.IO;
using bralatra.templates.script;

namespace bralatra.templates.html {
	public class ExpressionElement : TemplateElement {
		public string ExpressionText { get; }
		
		public NewExpression Expression { get; }
		
		public ExpressionElement(string expression) : base("#expression") {
			this.ExpressionText = expression;
			this.Expression = new NewExpression(ExpressionText);
		}
		
		public override void Render(TextWriter writer) {
			// The doubled braces in the format string are literal braces, e.g. "a.b" writes
			// "{{a.b}}".
			writer.Write("{{{{{0}}}}}", ExpressionText);
		}
		
		public override void RenderTemplate(RenderContext renderContext) {
			var expressionResult = Expression.Resolve(renderContext);
			
			renderContext.ContentWriter.Write(expressionResult != null ? expressionResult.ToString() : null);
		}
	}
}
