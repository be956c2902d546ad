using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// A call frame and scope. Its indexed properties are its locals, so an inner function reaches
	/// a variable of an enclosing scope through the caller chain. A closure's caller is the scope
	/// the function was created in, not the frame that calls it. The inherited target is the
	/// function or object called.
	/// </summary>
	public class ExecutionContext : ScriptObject
	{
		public enum Type
		{
			FunctionCall,
			Construction,
			NewScope
		}

		public Type type;
		public object[] args;
		public ExecutionContext caller;
		public ScriptModule invokingModule;
		public ExecutionContext moduleScope;
		public object thisContext;
		public ScriptObject[] locals;
		public int lineNumber;
		public int bytecodePosition;
		public int tryDepth;
		private bool isClosure;

		public ExecutionContext(Type type, ExecutionContext caller, object thisContext, ScriptObject target, object[] args, bool isClosure)
		{
			this.type = type;
			this.caller = caller;
			this.thisContext = thisContext;
			this.target = target;
			this.args = args;
			this.isClosure = isClosure;

			ModuleFunction function = target as ModuleFunction;
			ExecutionContext scope = function != null ? function.ec : caller;
			if (function != null)
			{
				this.bytecodePosition = function.bytecodePosition;
				if (thisContext == null)
					this.thisContext = function.thisContext;
			}
			if (scope != null)
			{
				this.invokingModule = scope.invokingModule;
				this.moduleScope = scope.moduleScope;
			}
		}

		public bool IsClosure
		{
			get { return isClosure; }
		}

		public static ExecutionContext CreateFunctionCall(ScriptObject function, ExecutionContext caller, object[] args)
		{
			return new ExecutionContext(Type.FunctionCall, caller, null, function, args, false);
		}

		internal override ScriptObject getProperty(int index)
		{
			if (locals != null && index >= 0 && index < locals.Length)
				return locals[index];
			return base.getProperty(index);
		}
	}
}
