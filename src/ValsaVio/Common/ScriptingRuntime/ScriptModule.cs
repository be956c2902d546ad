using System.Text;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// One loaded bytecode module and the host object its scripts see. The VM fills sourceFile,
	/// codepage, encoding and stringTablePosition from the module's records as it runs them.
	/// </summary>
	public class ScriptModule
	{
		public byte[] bytecode;
		public ScriptObject host;
		public string sourceFile;
		public string codepage;
		public Encoding encoding;
		public int stringTablePosition;

		public ScriptModule(byte[] bytecode, ScriptObject host)
		{
			this.bytecode = bytecode;
			this.host = host;
		}
	}
}
