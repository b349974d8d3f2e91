/*
 * Loads a template from a file or a string, parses it with TemplateReader into a root element and
 * an optional frame expression, and renders it to a string. A file-backed template is parsed again
 * whenever the file's last write time has moved past the recorded one. When a frame expression is
 * present, the rendered text is handed as __frame__ to another template found through the
 * provider, which may itself be framed again.
 */
using System;
using System.IO;
using bralatra.templates;
using bralatra.templates.elements;

namespace bralatra.templates {
	public class Template {
	
		public TemplateProvider Provider { get; private set; } = null;
	
		public string SourceFilename { get; private set; } = null;
		public string PseudoFilename { get; private set; } = null;
		
		public DateTime SourceTimeStamp { get; private set; }
		
		public Element RootElement { get; private set; }
		
		public Expression FrameExpression { get; private set; } = null;
		
		public Template(string sourceFilename) {
			this.SourceFilename = sourceFilename;
			this.PseudoFilename = sourceFilename;
			LoadSource(null);
		}

		public Template(string sourceFilename, TemplateProvider provider) {
			this.Provider = provider;
			this.SourceFilename = sourceFilename;
			this.PseudoFilename = sourceFilename;
			LoadSource(null);
		}

		/// <summary>
		/// SourceFilename stays null, so this template is never reloaded; pseudoFilename is only
		/// stored.
		/// </summary>
		public Template(string source, string pseudoFilename, TemplateProvider provider) {
			this.Provider = provider;
			this.PseudoFilename = pseudoFilename;
			LoadSource(source);
		}

		
		/// <summary>
		/// A null source means read the file: its bytes are decoded as UTF-8 and its last write
		/// time in UTC is recorded for the reload check in Generate.
		/// </summary>
		private void LoadSource(string source) {
			if (source==null) {
				using (var finStream = new FileStream(SourceFilename, FileMode.Open, FileAccess.Read)) {
					var content = new byte[finStream.Length];
					finStream.Read(content, 0, content.Length);
					finStream.Close();
					source = System.Text.Encoding.UTF8.GetString(content);
					
					SourceTimeStamp = File.GetLastWriteTimeUtc(SourceFilename);
				}
			}

			var templateReader = new TemplateReader(source);
			
			RootElement = templateReader.RootElement;
			FrameExpression = templateReader.FrameExpression;
		}
		
		public string Generate() {
			return Generate(false);
		}
		
		public string Generate(bool unframed) {
			return Generate(new Context(this), unframed);
		}
		
		public string Generate(Context context) {
			return Generate(context, false);
		}
		
		/// <summary>
		/// The root element writes into a buffer first, because a framed template must pass its
		/// whole text to the frame. The frame expression must yield a template name string; any
		/// other result becomes null before the lookup, and a null from FindTemplate throws.
		/// </summary>
		public string Generate(Context context, bool unframed) {
			if (this.SourceFilename != null) {
				var timeStamp = File.GetLastWriteTimeUtc(SourceFilename);
				if (timeStamp > SourceTimeStamp)
					LoadSource(null);
			}
			
		
			var writer = new StringWriter();
			RootElement.Generate(writer, context);
			if (!unframed && FrameExpression != null) {
				var frame = context.Provider.FindTemplate(FrameExpression.Evaluate(context.ExpressionContext) as string);
				if (frame == null) {
					throw new NullReferenceException(string.Format("FindTemplate() returned null for {0}", FrameExpression.Source));
				}
				// The child context shares the template and copies the mapped names, adding the
				// rendered text as __frame__.
				return frame.Generate(new Context(context, writer.ToString()));
			}
			return writer.ToString();
		}
		
		/// <summary>
		/// Carries the expression context and the chain of frames through one render.
		/// </summary>
		public class Context {
		
			public Context Parent { get; }
			
			public Template Template { get; }
			public TemplateProvider Provider
				=> Template.Provider;
		
			public string FramedContent { get; }
		
			public Expression.Context ExpressionContext { get; }
		
			/// <summary>
			/// Root context: expressions can read the source file name as __template__ and the
			/// provider as __provider__; with no This, only mapped names resolve.
			/// </summary>
			public Context(Template template) {
				this.Template = template;
				
				ExpressionContext = new Expression.Context(null, null);
				ExpressionContext.AddMappedValue("__template__", template.SourceFilename);
				ExpressionContext.AddMappedValue("__provider__", template.Provider);
			}
			
			/// <summary>
			/// Copies the parent's mapped values, so names set while rendering the frame do not
			/// reach the parent; a null framedContent keeps any inherited __frame__.
			/// </summary>
			public Context(Context parent, string framedContent) {
				this.Parent = parent;
				this.Template = parent.Template;
				this.FramedContent = framedContent;
				
				ExpressionContext = new Expression.Context(parent.ExpressionContext);
				if (framedContent != null)
					ExpressionContext.SetMappedValue("__frame__", framedContent);
			}
		}
	}
}
