namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// A callable script value; the subclasses supply call. Its value is the function itself.
	/// </summary>
	public class Function : ScriptObject
	{
		public string name;

		public Function(string name, object target, Flags flags) : base(target, flags)
		{
			this.name = name;
		}

		public override object getValue()
		{
			return this;
		}

		public override string getTypeName()
		{
			return "function";
		}

		public override string getClassName()
		{
			return "Function";
		}
	}

	/// <summary>
	/// A function whose body is bytecode of a module, closed over the scope it was created in:
	/// a call runs the body in a new scope whose caller is that scope.
	/// </summary>
	public class ModuleFunction : Function
	{
		private VirtualMachine vm;
		internal ExecutionContext ec;
		internal object thisContext;
		internal int bytecodePosition;

		internal ModuleFunction(VirtualMachine vm, ExecutionContext ec, object thisContext, int bytecodePosition) : base(null, null, Flags.None)
		{
			this.vm = vm;
			this.ec = ec;
			this.thisContext = thisContext;
			this.bytecodePosition = bytecodePosition;
		}

		public override object call(object[] args)
		{
			return vm.Execute(new ExecutionContext(ExecutionContext.Type.NewScope, ec, thisContext, this, args, true));
		}
	}
}
