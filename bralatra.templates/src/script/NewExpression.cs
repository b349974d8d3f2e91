/*
 * Evaluates an expression as JavaScript with the Jint engine, exposing each named object of the
 * script context as a global, and converts the result to a CLR value.
 */
using System;
using Jint;
using Jint.Native;

namespace bralatra.templates.script {
	public class NewExpression {
		public string ExpressionText { get; }
		
		public NewExpression(string expression) {
			this.ExpressionText = expression;
		}
		
		public virtual object Resolve(IScriptContext scriptContext) {
			// A fresh engine per call, so no script state carries over between resolves.
			var engine = new Engine();
			
			foreach (var name in scriptContext.ScriptObjectNames)
				engine.SetValue(name, scriptContext.GetScriptObject(name));
				
			return engine.Evaluate(ExpressionText).ToObject();
		}
		
		/// <summary>
		/// Null, false, empty strings and zero numbers are false; a float or double is false only
		/// at zero, at plus or minus Epsilon, or for NaN, which fails the comparison; a value of
		/// any other type is true.
		/// </summary>
		public virtual bool IsTrue(IScriptContext scriptContext) {
			var value = Resolve(scriptContext);
			
			if (value == null) return false;
			
			if (value is bool)
				return (bool)value;
			
			if (value is string)
				return ((string)value).Length > 0;

			if (value is int)
				return (int)value != 0;
				
			if (value is long)
				return (long)value != 0L;
				
			if (value is short)
				return (short)value != 0;
				
			if (value is byte)
				return (byte)value != 0;
				
			if (value is float)
				return Math.Abs((float)value) > float.Epsilon;
				
			if (value is double)
				return Math.Abs((double)value) > double.Epsilon;
				
			return true;
		}
	}
}
