using System.Collections;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// A loaded script: its entry module, its virtual machine and the host events its handlers
	/// are bound to.
	/// </summary>
	public class Program
	{
		public string name;
		internal Stats.ProgramStats stats;
		public bool enableBindings = true;
		public ArrayList boundEvents;
		public ScriptModule entryModule;
		private VirtualMachine vm;

		internal Program(string name, byte[] bytecode, ScriptObject host)
		{
			this.name = name;
			this.entryModule = new ScriptModule(bytecode, host);
			this.vm = new VirtualMachine(this);
		}

		/// <summary>
		/// Runs the module from its start; its scope is the module scope and 'this' is the host.
		/// </summary>
		public object Execute()
		{
			ExecutionContext ec = new ExecutionContext(ExecutionContext.Type.NewScope, null, entryModule.host, null, new object[0], false);
			ec.invokingModule = entryModule;
			ec.moduleScope = ec;
			return Execute(ec);
		}

		/// <summary>
		/// Calls a script function, e.g. an event handler, from the host.
		/// </summary>
		public object Execute(ScriptObject fn, object[] args)
		{
			return Execute(ExecutionContext.CreateFunctionCall(fn, vm.currentEc, args));
		}

		private object Execute(ExecutionContext ec)
		{
			ExecutionContext caller = vm.currentEc;
			try
			{
				return vm.Execute(ec);
			}
			finally
			{
				vm.currentEc = caller;
			}
		}
	}
}
