/*
 * Its two ToString overloads return empty text for any input; DebugBreak does nothing when called.
 */
namespace ValsaVio.Common.ScriptingRuntime
{
	public class Utility
	{
		
		internal static string ToString(byte[] bytes, int pos)
		{
			return "";
		}

		internal static string ToString(VirtualMachine.StackSegment s, int top)
		{
			return "";
		}
		
		internal static void DebugBreak()
		{
		}
	}
}
