/*
 * Defines the script SyntaxError type on top of Error. construct returns a SyntaxError whose
 * message is the first argument converted to text, or one with no message when no argument is
 * given; getErrorName and getConstructor identify the type and its built-in constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// Syntax Error
	/// </summary>
	public class SyntaxError : Error
	{
		public SyntaxError() : base() {}

		public SyntaxError(Flags flags) : base(flags){}

		public SyntaxError(String message) : base(message) {}
		
		#region Methods
		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new SyntaxError();
			else
				return new SyntaxError(ScriptConvert.toString(arg[0]));
		}
		#endregion
		#region Internal Methods
		protected override String getErrorName()
		{
			return "SyntaxError";
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.SyntaxError);			
		}
		#endregion
	}
}
