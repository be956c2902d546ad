using System.Collections;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// Loads bytecode into programs. EventType decides which delegate type the Binder subscribes
	/// to host events: EventHandler for Default, ClientEventHandler for WelretoClient and Buffered.
	/// </summary>
	public class Runtime
	{
		public enum EventTypes
		{
			Default,
			WelretoClient,
			Buffered
		}

		public static EventTypes EventType = EventTypes.Default;

		/// <summary>
		/// When false the Binder also exposes host members without [ScriptExport].
		/// </summary>
		public static bool OnlyBindToScriptExport = true;

		public ArrayList programs = new ArrayList();

		public Program LoadProgram(byte[] bytecode, ScriptObject host, string name)
		{
			Program program = new Program(name, bytecode, host);
			programs.Add(program);
			return program;
		}
	}
}
