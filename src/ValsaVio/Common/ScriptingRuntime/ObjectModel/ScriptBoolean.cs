/*
 * Wraps a script boolean value. When the Constructor flag is set, getValue returns the object
 * itself; otherwise it returns the boolean boxed through ScriptConvert. setValue converts any
 * input to a boolean and needs the Writable flag, otherwise TypeError.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal class ScriptBoolean : ScriptObject
	{
		#region Fields
		public Boolean value;
		#endregion
		#region Constructors
		public ScriptBoolean(Boolean value)
		{
			this.value = value;
		}

		public ScriptBoolean(Boolean value, Flags flags) : base(flags)
		{
			this.value = value;
		}
		#endregion

		#region Overriden Methods
		public override String getTypeName()
		{
			return "boolean";				
		}

		public override Object getValue()
		{
			if ((flags & Flags.Constructor) != 0)
				return this;

			return ScriptConvert.toBooleanObject(value);
		}

		public override void setValue(Object o)
		{		
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);

			value = ScriptConvert.toBoolean(o);
		}
		#endregion

		#region Script Methods
		/// <summary>
		/// Calling Boolean as a function converts its first argument without creating an object,
		/// and gives false with no argument; construct builds a new wrapper instead.
		/// </summary>
		public override Object call(Object [] args)
		{
			if (args.Length == 0)
				return false;

			return ScriptConvert.toBooleanObject(args[0]);
		}

		public override Object construct(Object [] args)
		{
			if (args.Length == 0)
				return new ScriptBoolean(false);

			return new ScriptBoolean(ScriptConvert.toBoolean(args[0]));
		}
		#endregion
		#region Internal Methods
		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.Boolean);
		}
		#endregion
	}
}
