/*
 * Defines the script RangeError type on top of Error. construct returns a RangeError whose message
 * is the first argument converted to text, or one without a message when no argument is given;
 * getErrorName and getConstructor identify the type and its built-in constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// Range Error
	/// </summary>
	public class RangeError : Error
	{
		public RangeError() : base() {}

		public RangeError(Flags flags) : base(flags){}

		public RangeError(String message) : base(message) {}
		
		#region Methods
		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new RangeError();
			else
				return new RangeError(ScriptConvert.toString(arg[0]));
		}
		#endregion
		#region Internal Methods
		protected override String getErrorName()
		{
			return "RangeError";
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.RangeError);			
		}
		#endregion
	}
}
