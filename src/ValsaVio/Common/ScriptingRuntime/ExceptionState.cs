namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// Snapshot of the virtual machine where a script error happened: bytecode position and
	/// opcode, the two top stack entries and the source location.
	/// </summary>
	public class ExceptionState
	{
		public byte[] bytecode;
		public int bytecodePos;
		public int opcode;
		public object topStackObject;
		public object secondStackObject;
		public int topStackInt;
		public int secondStackInt;
		public double topStackDouble;
		public double secondStackDouble;
		public string sourceFile;
		public int lineNumber;
	}
}
