/*
 * Defines the script URIError type on top of Error. construct takes the first argument, converted
 * to text, as the message, or none without arguments; getErrorName and getConstructor identify the
 * type and its constructor.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	public class URIError : Error
	{
		public URIError() : base() {}

		public URIError(Flags flags) : base(flags) {}

		public URIError(String message) : base(message) {}
		
		#region Methods
		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new URIError();
			else
				return new URIError(ScriptConvert.toString(arg[0]));
		}
		#endregion
		#region Internal Methods
		protected override String getErrorName()
		{
			return "URIError";
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.URIError);			
		}
		#endregion
	}
}
