/*
 * Defines the script TypeError type on top of Error. construct uses the first argument, converted
 * to text, as the message, or none when no argument is given; getErrorName and getConstructor name
 * the type and fetch its built-in constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// Type error
	/// </summary>
	
	public class TypeError : Error
	{
		public TypeError() : base() {}

		public TypeError(Flags flags) : base(flags) {}

		public TypeError(String message) : base(message) {}
		
		#region Methods
		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new TypeError();
			else
				return new TypeError(ScriptConvert.toString(arg[0]));
		}
		#endregion
		
		#region Internal Methods
		protected override String getErrorName()
		{
			return "TypeError";
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.TypeError);			
		}
		#endregion
	}
}
