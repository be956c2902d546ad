/*
 * Defines the script ReferenceError type on top of Error. construct uses the first argument,
 * converted to text, as the message, or none when no argument is given; getErrorName and
 * getConstructor name the type and fetch its built-in constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	public class ReferenceError : Error
	{
		public ReferenceError() : base() {}

		public ReferenceError(Flags flags) : base(flags) {}

		public ReferenceError(String message) : base(message) {}
		
		#region Methods
		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new ReferenceError();
			else
				return new ReferenceError(ScriptConvert.toString(arg[0]));
		}
		#endregion
		#region Internal Methods
		protected override String getErrorName()
		{
			return "ReferenceError";
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.ReferenceError);			
		}
		#endregion
	}
}
