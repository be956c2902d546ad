/*
 * Represents the script undefined value, whose text form is always "undefined".
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	public class Undefined
	{
		#region Methods
		public String toString()
		{
			return "undefined";
		}

		public override String ToString()
		{
			return toString();
		}
		#endregion
	}
}
