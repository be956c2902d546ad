/*
 * Maps a Constructors number to one shared constructor object; the whole table is built on the
 * first lookup and reused afterwards.
 */
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// Numbers of the built-in constructors, as the BuiltIn opcode names them.
	/// </summary>
	public enum Constructors
	{
		Array,
		Boolean,
		Double,
		/// <summary>
		/// Pinned to 11, so numbers 3 to 10 have null slots that getConstructor rejects; the
		/// members after it run from 12 to 17.
		/// </summary>
		Error = 11,
		RangeError,
		ReferenceError,
		RegExp,
		SyntaxError,
		TypeError,
		URIError
	}

	/// <summary>
	/// The built-in constructor objects, one shared instance each.
	/// </summary>
	public static class BuiltIns
	{
		private static ScriptObject[] constructors;

		public static ScriptObject getConstructor(int index)
		{
			if (constructors == null)
			{
				// URIError + 1 = 18 slots, indices 0 to 17.
				ScriptObject[] c = new ScriptObject[(int)Constructors.URIError + 1];
				c[(int)Constructors.Array] = new ScriptArray(0, ScriptObject.Flags.Constructor);
				c[(int)Constructors.Boolean] = new ScriptBoolean(false, ScriptObject.Flags.Constructor);
				c[(int)Constructors.Double] = new ScriptDouble(0, ScriptObject.Flags.Constructor);
				c[(int)Constructors.Error] = new Error(ScriptObject.Flags.Constructor);
				c[(int)Constructors.RangeError] = new RangeError(ScriptObject.Flags.Constructor);
				c[(int)Constructors.ReferenceError] = new ReferenceError(ScriptObject.Flags.Constructor);
				c[(int)Constructors.RegExp] = new RegExp(ScriptObject.Flags.Constructor);
				c[(int)Constructors.SyntaxError] = new SyntaxError(ScriptObject.Flags.Constructor);
				c[(int)Constructors.TypeError] = new TypeError(ScriptObject.Flags.Constructor);
				c[(int)Constructors.URIError] = new URIError(ScriptObject.Flags.Constructor);
				// Set only after every slot is filled, so a throwing constructor leaves it null
				// and the next call rebuilds the table.
				constructors = c;
			}
			// For example, 5 (an empty slot) and 18 (past the end) both raise
			// UnimplementedBuiltIn.
			if (index < 0 || index >= constructors.Length || constructors[index] == null)
				throw new ScriptingRuntimeException(ScriptingRuntimeException.Code.UnimplementedBuiltIn, index);
			return constructors[index];
		}
	}
}
