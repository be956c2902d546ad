/*
 * Registers a script RegExp object whose construction is disabled: construct always throws
 * ScriptingRuntimeException with ErrorCode.Disabled, while getConstructor still resolves the
 * built-in RegExp constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal class RegExp : ScriptObject
	{
		#region Constructors
		public RegExp()
		{			
		}

		public RegExp(Flags flags) : base(flags) {}

		public override Object construct(Object [] arg)
		{
			throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.Disabled);			
		}
		#endregion
		#region Internal Methods
		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.RegExp);
		}
		#endregion
	}
}
