/*
 * Wraps a script 32-bit integer. With the Constructor flag set, getValue returns the object
 * itself, otherwise a boxed integer. setValue converts input through ScriptConvert.toInt and needs
 * Writable, otherwise TypeError. call converts its first argument and returns 0 when there is
 * none, while construct builds a new wrapper.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal class ScriptInteger : ScriptObject
	{
		#region Fields
		public Int32 value;
		#endregion
		#region Constructors
		public ScriptInteger(Int32 value) { this.value = value; }

		public ScriptInteger(Int32 value, Flags flags) : base(flags) { this.value = value; }
		#endregion
		#region Properties
		public override Object getValue()
		{
			if ((flags & Flags.Constructor) != 0)
			{
				return this;
			}
			return ScriptConvert.toIntegerObject(value);
		}

		public override void setValue(Object o)
		{		
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);

			value = ScriptConvert.toInt(o);
		}
		#endregion
		#region Methods
		public override Object call(Object [] args)
		{
			if (args.Length == 0)
			{
				return 0;
			}
			return ScriptConvert.toIntegerObject(args[0]);
		}

		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new ScriptInteger(0);
			else
				return new ScriptInteger(ScriptConvert.toInt(arg[0]));
		}
		#endregion
		#region internal methods
		/// <summary>
		/// No built-in constructor is linked to this type, so null is returned.
		/// </summary>
		protected override ScriptObject getConstructor()
		{
			return null;
		}
		#endregion
	}
}
